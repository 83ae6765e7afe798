using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex
{
    /// <summary>
    /// Small helpers shared by every part of the library and the games.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Holds what every input class shares: the press or release of a button.
        /// </summary>
        public class Input
        {
            public enum PressOrRelease { Press, Release }
        }

        static readonly Random random = new Random();
        public static Random Random { get { return random; } }

        public static readonly string newLine = "\n";
        public static readonly char newLineChar = '\n';

        public static float clampRatio(float value) { return MathHelper.Clamp(value, 0f, 1f); }
        public static double clampRatio(double value) { return Math.Min(1d, Math.Max(0d, value)); }
        public static int clamp(int value, int min, int max) { return Math.Min(max, Math.Max(min, value)); }
        public static int clampMax(int value, int max) { return Math.Min(value, max); }

        /// <summary>Smooth 0..1 ease in and out of a ratio.</summary>
        public static float SmoothStep(float value) { return MathHelper.SmoothStep(0f, 1f, clampRatio(value)); }

        /// <summary>
        /// Brings a ratio down towards 0: it loses 1/factor of itself each call.
        /// </summary>
        public static float decrementRatio(float value, float factor)
        {
            return clampRatio(value - value / factor);
        }

        public static Vector2 PointToVec2(Point p) { return new Vector2(p.X, p.Y); }

        /// <summary>
        /// The point of the unit circle at that ratio of a full turn (0 = (0,1), 0.25 = (1,0)).
        /// </summary>
        public static Vector2 MoveInCircle(float ratio)
        {
            double angle = ratio * MathHelper.TwoPi;
            return new Vector2((float)Math.Sin(angle), (float)Math.Cos(angle));
        }

        /// <summary>
        /// The axis-aligned box holding the eight corners of a box once transformed.
        /// </summary>
        public static BoundingBox BoundingBoxTransformed(BoundingBox box, Matrix transform)
        {
            Vector3[] corners = box.GetCorners();
            Vector3.Transform(corners, ref transform, corners);
            return BoundingBox.CreateFromPoints(corners);
        }

        public static Vector3 LerpVector3(Vector3 a, Vector3 b, float amount) { return Vector3.Lerp(a, b, amount); }

        /// <summary>A modulo that never returns a negative value.</summary>
        public static int Modulo(int value, int modulus)
        {
            int r = value % modulus;
            return r < 0 ? r + modulus : r;
        }

        [Conditional("DEBUG")]
        public static void BreakDebugger()
        {
            if (Debugger.IsAttached)
                Debugger.Break();
        }

        public static void DebugOut(object o)
        {
            Debug.WriteLine(o);
        }

        /// <summary>
        /// Opens the marketplace for that pad; a failure of the guide is not the game's concern.
        /// </summary>
        public static void ShowMarketPlace_DontRaiseException(PlayerIndex playerIndex)
        {
            try
            {
                Guide.ShowMarketplace(playerIndex);
            }
            catch (Exception e)
            {
                DebugOut(e);
            }
        }
    }
}
