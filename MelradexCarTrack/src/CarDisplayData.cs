using System;
using Microsoft.Xna.Framework;

namespace Melradex.CarTrack
{
    public partial class Car
    {
        /// <summary>
        /// Every car's display data in two buffers: the world step fills CurrentUpdate while
        /// drawing reads CurrentDraw; the game swaps them once a frame.
        /// </summary>
        public static class DisplayData
        {
            public struct CarInfo
            {
                /// <summary>The area the car is in, and how far along it (0 at its start line, 1 at its end).</summary>
                public int timingArea;
                public float timingRatio;
            }

            public class CameraInfo
            {
                public BoundingFrustum Frustum { get; set; }
            }

            public class Buffer
            {
                public Buffer(int carCount, int modelCount)
                {
                    this.Positions = new Vector3[carCount];
                    this.WorldSuspended = new Matrix[carCount];
                    this.WorldNotSuspended = new Matrix[carCount];
                    this.IsVisible = new bool[carCount];
                    this.IsFarAwayLowPoly = new bool[carCount];
                    this.CarInfos = new CarInfo[carCount];
                    this.WheelSpin = new float[carCount];
                    this.WheelSteer = new float[carCount];
                    this.CamInfo = new CameraInfo();
                    this.GarnitureOfEveryModel = new MeshInstance[modelCount];
                    this.GarnitureLowPolyOfEveryModel = new MeshInstance[modelCount];
                    this.LightsRearOfEveryModel = new MeshInstance[modelCount];
                }

                public Vector3[] Positions { get; private set; }
                public Matrix[] WorldSuspended { get; private set; }
                public Matrix[] WorldNotSuspended { get; private set; }
                public bool[] IsVisible { get; private set; }
                public bool[] IsFarAwayLowPoly { get; private set; }
                public CarInfo[] CarInfos { get; private set; }
                public CameraInfo CamInfo { get; private set; }
                public MeshInstance[] GarnitureOfEveryModel { get; set; }
                public MeshInstance[] GarnitureLowPolyOfEveryModel { get; set; }
                public MeshInstance[] LightsRearOfEveryModel { get; set; }
                public MeshInstance Wheel { get; set; }
                public MeshInstance WheelLowPoly { get; set; }
                /// <summary>
                /// Per car, ready for the wheel mesh in model axes: a wheel turns by
                /// Matrix.CreateRotationY(WheelSpin) (rolling forward) and a front wheel is
                /// steered by Matrix.CreateRotationZ(WheelSteer) (positive to the left).
                /// </summary>
                public float[] WheelSpin { get; private set; }
                public float[] WheelSteer { get; private set; }
                /// <summary>How strongly the player's car drafts (0..1); Drafting.DrawEffect reads it.</summary>
                public float PlayerDraft { get; set; }

                /// <summary>Copies what the world step wrote about the cars from another buffer.</summary>
                internal void CopyCarsFrom(Buffer other)
                {
                    Array.Copy(other.Positions, this.Positions, this.Positions.Length);
                    Array.Copy(other.WorldSuspended, this.WorldSuspended, this.WorldSuspended.Length);
                    Array.Copy(other.WorldNotSuspended, this.WorldNotSuspended, this.WorldNotSuspended.Length);
                    Array.Copy(other.CarInfos, this.CarInfos, this.CarInfos.Length);
                    Array.Copy(other.WheelSpin, this.WheelSpin, this.WheelSpin.Length);
                    Array.Copy(other.WheelSteer, this.WheelSteer, this.WheelSteer.Length);
                }
            }

            public static Buffer CurrentDraw { get; private set; }
            public static Buffer CurrentUpdate { get; private set; }
            /// <summary>The wheel mesh's width (along its axle).</summary>
            public static float WheelWidth { get; internal set; }

            internal static void Initialize(int carCount, int modelCount)
            {
                CurrentDraw = new Buffer(carCount, modelCount);
                CurrentUpdate = new Buffer(carCount, modelCount);
            }

            /// <summary>
            /// Hands the last world step's buffer to drawing. The other buffer then starts as a copy
            /// of it, so the next step (camera, ranks) reads the latest car data.
            /// </summary>
            public static void SwitchBuffers()
            {
                Buffer b = CurrentDraw;
                CurrentDraw = CurrentUpdate;
                CurrentUpdate = b;
                CurrentUpdate.CopyCarsFrom(CurrentDraw);
            }
        }
    }
}
