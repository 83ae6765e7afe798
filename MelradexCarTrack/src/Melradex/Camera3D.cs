using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Melradex
{
    /// <summary>
    /// The game camera: view and projection from a position, a look-at point and an up vector.
    /// The world step places it (Update) on its own thread while the game draws the previous step:
    /// that thread sees its placement at once, the others from the next frame's Update on, so a
    /// frame draws the camera of the same step as the cars.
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

        /// <summary>Custom: the game places the camera. LookAround: it orbits a centre, moved by the right stick.</summary>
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

        struct Placement
        {
            public Vector3 Pos, LookDirection;
            public Matrix View, OrientationMatrix;
        }

        /// <summary>The narrower field of view (garage, paint shop, results) is this part of the normal one.</summary>
        const float LessFOVFactor = 0.6f;
        /// <summary>Radians per second of orbit, and share of the distance range per second, at full stick.</summary>
        const float LookAroundTurnSpeed = 2f, LookAroundZoomSpeed = 0.5f;
        const float LookAroundPitch = 0.35f;

        readonly Matrix proj, projLessFOV;
        readonly object placementLock = new object();
        Placement drawn, updated;
        Thread updatingThread;
        float lookAroundMin, lookAroundMax, lookAroundDistance, lookAroundYaw;

        public Camera3D(Setup setup)
        {
            this.proj = Matrix.CreatePerspectiveFieldOfView(setup.FieldOfView, setup.AspectRatio, setup.NearPlane, setup.FarPlane);
            this.projLessFOV = Matrix.CreatePerspectiveFieldOfView(setup.FieldOfView * LessFOVFactor, setup.AspectRatio, setup.NearPlane, setup.FarPlane);
            this.Update(new PosLookAtUp(Vector3.Backward, Vector3.Zero));
            this.StartOfDraw();
        }

        Placement Current
        {
            get
            {
                lock (this.placementLock)
                    return Thread.CurrentThread == this.updatingThread ? this.updated : this.drawn;
            }
        }

        public Matrix View { get { return this.Current.View; } }
        public Matrix Proj { get { return this.UseLessFOV ? this.projLessFOV : this.proj; } }
        public Vector3 LookDirection { get { return this.Current.LookDirection; } }
        public Vector3 Pos { get { return this.Current.Pos; } }
        /// <summary>The camera's own frame: Forward = looking direction, Translation = position.</summary>
        public Matrix OrientationMatrix { get { return this.Current.OrientationMatrix; } }
        public bool UseLessFOV { get; set; }
        /// <summary>Whether the camera takes the pad's right stick and triggers (look-around mode).</summary>
        public bool DoHandleInput { get { return this.Control == ControlMode.LookAround; } }
        public ControlMode Control { get; set; }

        /// <summary>Places the camera (the world step hands it the game camera's choice each step).</summary>
        public void Update(PosLookAtUp posLookAtUp)
        {
            Placement p;
            p.Pos = posLookAtUp.Pos;
            p.LookDirection = Vector3.Normalize(posLookAtUp.LookAt - posLookAtUp.Pos);
            p.View = Matrix.CreateLookAt(posLookAtUp.Pos, posLookAtUp.LookAt, posLookAtUp.Up);
            p.OrientationMatrix = Matrix.Invert(p.View);
            lock (this.placementLock)
            {
                this.updated = p;
                this.updatingThread = Thread.CurrentThread;
            }
        }

        /// <summary>Makes the last placement the one every thread sees (MelradexGame.Update).</summary>
        internal void StartOfDraw()
        {
            lock (this.placementLock)
                this.drawn = this.updated;
        }

        /// <summary>Orbit mode, between the two distances from the centre.</summary>
        public void EnableLookAround(float minDistance, float maxDistance)
        {
            this.Control = ControlMode.LookAround;
            this.lookAroundMin = minDistance;
            this.lookAroundMax = maxDistance;
            this.lookAroundDistance = (minDistance + maxDistance) / 2f;
            this.lookAroundYaw = 0f;
        }

        /// <summary>The game places the camera; it is placed at pos looking at lookAt unless they are equal.</summary>
        public void EnableCustom(Vector3 pos, Vector3 lookAt)
        {
            this.Control = ControlMode.Custom;
            if (pos != lookAt)
                this.Update(new PosLookAtUp(pos, lookAt));
        }

        /// <summary>
        /// The orbit around center (axes forward, right, up): the right stick turns it (X) and brings
        /// it closer or further (Y) between the look-around distances.
        /// </summary>
        public PosLookAtUp UpdateLookAroundPosition(Vector3 center, Vector3 forward, Vector3 right, Vector3 up)
        {
            float dt = MelradexGame.gameTime == null ? 0f : (float)MelradexGame.gameTime.ElapsedGameTime.TotalSeconds;
            Vector2 stick = GamePad.GetState(PlayerIndex.One).ThumbSticks.Right;
            this.lookAroundYaw += stick.X * LookAroundTurnSpeed * dt;
            this.lookAroundDistance = MathHelper.Clamp(this.lookAroundDistance - stick.Y * (this.lookAroundMax - this.lookAroundMin) * LookAroundZoomSpeed * dt,
                this.lookAroundMin, this.lookAroundMax);

            Vector3 flat = forward * (float)Math.Cos(this.lookAroundYaw) + right * (float)Math.Sin(this.lookAroundYaw);
            Vector3 toCamera = -flat * (float)Math.Cos(LookAroundPitch) + up * (float)Math.Sin(LookAroundPitch);
            return new PosLookAtUp(center + toCamera * this.lookAroundDistance, center, up);
        }
    }
}
