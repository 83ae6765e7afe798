/*
 * Projects points onto the infinite line through two 3D points. The squared length is kept, so
 * each projection costs one dot product and one division, and the segment subclass also gives the
 * projection as a ratio along A to B.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melradex
{
    public class Line3D
    {
        protected Vector3 A, B;
        protected float lengthSquared;

        public Line3D(Vector3 a, Vector3 b) { Change(a,b); }
        
        public virtual void Change(Vector3 a, Vector3 b)
        {
            // Equal points would make lengthSquared zero, and every projection would divide by it.
            if (a == b)
                throw new ImpossibleException();

            A = a; B = b;

            lengthSquared = (A - B).LengthSquared();
        }

        public Vector3 ProjectPoint(Vector3 P) { return ProjectPoint(A, B, P, lengthSquared); }

        public static Vector3 ProjectPoint(Vector3 A, Vector3 B, Vector3 P) { return ProjectPoint(A, B, P, (A - B).LengthSquared()); }

        public static Vector3 ProjectPoint(Vector3 A, Vector3 B, Vector3 P, float lengthSquared)
        {
            // Ratio 0 gives A and 1 gives B; e.g. A=(0,0,0), B=(2,0,0), P=(1,5,0) gives 2/4=0.5
            // and the point (1,0,0).
            float ratio = Vector3.Dot(B - A, P - A) / lengthSquared;
            
            return A + ratio * (B - A);
        }
    }

    
    public class Segment3D : Line3D
    {
        private float length;

        public Segment3D(Vector3 a, Vector3 b) : base(a, b) { }

        public override void Change(Vector3 a, Vector3 b)
        {
            base.Change(a, b);
            length = (float)Math.Sqrt(lengthSquared);
        }

        /// <summary>
        /// Not clamped: points past B give values above 1, and points before A give values below 0.
        /// </summary>
        public float RatioOfProjectionIntoAB(Vector3 pointToProject) { return (Vector3.Dot(pointToProject - A, B - A) / lengthSquared); }
    }
}
