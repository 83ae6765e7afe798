using System;
using Microsoft.Xna.Framework;

namespace Melradex
{
    /// <summary>
    /// The game camera: view and projection from a position, a look-at point and an up vector.
    /// </summary>
    public class Camera3D
    {
        public class Setup
        {
            public readonly float FieldOfView, AspectRatio, NearPlane, FarPlane;

            public Setup(float fieldOfView, float aspectRatio, float nearPlane, float farPlane)
            {
                this.FieldOfView = fieldOfView;
                this.AspectRatio = aspectRatio;
                this.NearPlane = nearPlane;
                this.FarPlane = farPlane;
            }
        }

        public enum ControlMode { Custom, LookAround }

        public struct PosLookAtUp
        {
            public Vector3 Pos, LookAt, Up;

            public PosLookAtUp(Vector3 pos, Vector3 lookAt) : this(pos, lookAt, Vector3.Up) { }

            public PosLookAtUp(Vector3 pos, Vector3 lookAt, Vector3 up)
            {
                this.Pos = pos;
                this.LookAt = lookAt;
                this.Up = up;
            }
        }

        public Matrix View { get; protected set; }
        public Matrix Proj { get; protected set; }
        public Vector3 LookDirection { get; protected set; }
        public Vector3 Pos { get; protected set; }
        public Matrix OrientationMatrix { get; protected set; }
        public bool UseLessFOV { get; set; }
        public bool DoHandleInput { get; protected set; }
        public ControlMode Control { get; set; }

        /// <summary>Places the camera (the world step hands it the game camera's choice each step).</summary>
        public void Update(PosLookAtUp posLookAtUp) { throw new NotImplementedException(); }

        public void EnableLookAround(float minDistance, float maxDistance) { throw new NotImplementedException(); }
        public void EnableCustom(Vector3 a, Vector3 b) { throw new NotImplementedException(); }
        public PosLookAtUp UpdateLookAroundPosition(Vector3 center, Vector3 forward, Vector3 right, Vector3 up) { throw new NotImplementedException(); }
    }
}
