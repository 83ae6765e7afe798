using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Melradex
{
    public static class MyMath
    {
        /// <summary>The n-th square root: n = 1 is the square root, n = 2 the fourth root.</summary>
        public static float SqrtN(float value, int n)
        {
            double r = value;
            for (int i = 0; i < n; i++)
                r = Math.Sqrt(r);
            return (float)r;
        }

        /// <summary>A rotation of angle radians around an axis that goes through center.</summary>
        public static Matrix MatrixRotationAxisCenter(Vector3 center, Vector3 axis, float angle)
        {
            return Matrix.CreateTranslation(-center) * Matrix.CreateFromAxisAngle(Vector3.Normalize(axis), angle) * Matrix.CreateTranslation(center);
        }

        /// <summary>
        /// How much two unit vectors turn from one to the other, from 0 (same direction) to
        /// PiOver2 (opposite): (1 - dot) / 2 * PiOver2.
        /// </summary>
        public static float DotProducts_MultipliedByPiOver2_BetweenVectors(Vector3 a, Vector3 b)
        {
            return (1f - MathHelper.Clamp(Vector3.Dot(a, b), -1f, 1f)) / 2f * MathHelper.PiOver2;
        }

        /// <summary>The angle of a unit vector from the X axis, in radians.</summary>
        public static float AngleRadFromVectorNorm(Vector2 v)
        {
            return (float)Math.Atan2(v.Y, v.X);
        }
    }

    public static class Units
    {
        /// <summary>World units per second for one mile per hour.</summary>
        public const float GameSpeedPerMPH = 0.02f;

        public static float MPH2GameSpeed(float mph) { return mph * GameSpeedPerMPH; }
    }

    /// <summary>
    /// A curve sampled once at a fixed step over 0..1 and read back by linear interpolation.
    /// </summary>
    public class CurveRelationship
    {
        readonly float[] samples;
        readonly float step;

        public CurveRelationship(Func<float, float> curve, float step)
        {
            this.step = step;
            int count = (int)Math.Ceiling(1f / step) + 1;
            this.samples = new float[count];
            for (int i = 0; i < count; i++)
                this.samples[i] = curve(Math.Min(1f, i * step));
        }

        /// <summary>The curve at x (clamped to 0..1).</summary>
        public float Get(float x)
        {
            float f = MathHelper.Clamp(x, 0f, 1f) / this.step;
            int i = Math.Min((int)f, this.samples.Length - 2);
            return MathHelper.Lerp(this.samples[i], this.samples[i + 1], Math.Min(1f, f - i));
        }
    }

    /// <summary>
    /// A Catmull-Rom path through its points: ratio 0 is the second point and ratio 1 the
    /// next-to-last, so the first and last points only shape the ends.
    /// </summary>
    public class SplineTraj
    {
        readonly Vector3[] points;
        readonly float[] cumulated;
        const int SamplesPerSegment = 8;

        public SplineTraj(List<Vector3> points)
        {
            this.points = points.ToArray();
            int segments = Math.Max(1, this.points.Length - 3);
            this.cumulated = new float[segments * SamplesPerSegment + 1];
            Vector3 previous = this.GetByRatio(0f);
            for (int i = 1; i < this.cumulated.Length; i++)
            {
                Vector3 p = this.GetByRatio(i / (float)(this.cumulated.Length - 1));
                this.cumulated[i] = this.cumulated[i - 1] + Vector3.Distance(previous, p);
                previous = p;
            }
        }

        public float Length { get { return this.cumulated[this.cumulated.Length - 1]; } }

        public Vector3 GetByRatio(float ratio)
        {
            int segments = Math.Max(1, this.points.Length - 3);
            float f = ratio * segments;
            int s = MathHelper.Clamp((int)Math.Floor(f), 0, segments - 1);
            int i = Math.Min(s, this.points.Length - 4);
            return Vector3.CatmullRom(this.points[i], this.points[i + 1], this.points[i + 2], this.points[i + 3], f - s);
        }

        /// <summary>The direction of the path at ratio, by a difference over delta.</summary>
        public Vector3 Tangente(float ratio, float delta)
        {
            return this.GetByRatio(ratio + delta) - this.GetByRatio(ratio - delta);
        }
    }

    public class ImpossibleException : Exception
    {
        public ImpossibleException() : base("Impossible case") { }
    }
}

namespace Melradex.Extensions
{
    public static class FloatExtensions
    {
        public static float clampRatio(this float value) { return Melradex.Utils.clampRatio(value); }
    }
}
