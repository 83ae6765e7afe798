using System;
using Microsoft.Xna.Framework;

namespace Melradex.CarTrack
{
    /// <summary>
    /// Car against car: each car is a box on the road; touching boxes are pushed apart and the
    /// cars trade speed along the hit. The player's car feels the hit (CollisionVibration).
    /// Creating it registers it for the world step.
    /// </summary>
    public class CarCollisions
    {
        internal static CarCollisions Instance { get; private set; }

        /// <summary>How much of the closing speed comes back out of a hit.</summary>
        const float Bounce = 0.3f;
        static readonly Vector3[] axes = new Vector3[4];

        public CarCollisions()
        {
            Instance = this;
        }

        internal void Update()
        {
            int count = Car.Items.Count;
            for (int i = 0; i < count; i++)
            {
                Car a = Car.Items[i];
                for (int j = i + 1; j < count; j++)
                {
                    Car b = Car.Items[j];
                    float reach = (a.Specs.Length + b.Specs.Length) / 2f;
                    if (Math.Abs(a.TrackDistanceTo(b)) < reach && Vector3.DistanceSquared(a.position, b.position) < reach * reach)
                        Collide(a, b);
                }
            }
        }

        /// <summary>Separating-axis test of the two boxes in the road plane, then the push and the speed trade.</summary>
        static void Collide(Car a, Car b)
        {
            Vector3 d = b.position - a.position;
            axes[0] = a.forward;
            axes[1] = a.right;
            axes[2] = b.forward;
            axes[3] = b.right;
            float depth = float.MaxValue;
            Vector3 normal = Vector3.Zero;
            foreach (Vector3 axis in axes)
            {
                float overlap = Extent(a, axis) + Extent(b, axis) - Math.Abs(Vector3.Dot(d, axis));
                if (overlap <= 0f)
                    return;
                if (overlap < depth)
                {
                    depth = overlap;
                    normal = Vector3.Dot(d, axis) < 0f ? -axis : axis;
                }
            }

            a.position -= normal * depth / 2f;
            b.position += normal * depth / 2f;

            Vector3 va = a.forward * a.speed + a.right * a.slide;
            Vector3 vb = b.forward * b.speed + b.right * b.slide;
            float closing = Vector3.Dot(va - vb, normal);
            if (closing > 0f)
            {
                Vector3 impulse = normal * closing * (1f + Bounce) / 2f;
                va -= impulse;
                vb += impulse;
                float hit = MathHelper.Clamp(closing / (0.3f * a.Specs.MaxSpeed), 0f, 1f);
                if (a.IsPlayer)
                    a.CollisionVibration = Math.Max(a.CollisionVibration, hit);
                if (b.IsPlayer)
                    b.CollisionVibration = Math.Max(b.CollisionVibration, hit);
            }
            a.speed = Vector3.Dot(va, a.forward);
            a.slide = Vector3.Dot(va, a.right);
            b.speed = Vector3.Dot(vb, b.forward);
            b.slide = Vector3.Dot(vb, b.right);
            a.UpdateTrackPosition(0f, true);
            b.UpdateTrackPosition(0f, true);
        }

        /// <summary>Half the car's box measured along an axis.</summary>
        static float Extent(Car c, Vector3 axis)
        {
            return Math.Abs(Vector3.Dot(c.forward, axis)) * c.Specs.Length / 2f + Math.Abs(Vector3.Dot(c.right, axis)) * c.Specs.Width / 2f;
        }
    }
}
