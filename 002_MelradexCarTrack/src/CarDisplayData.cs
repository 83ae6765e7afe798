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
                public int timingArea;
                public float timingRatio;
            }

            public class CameraInfo
            {
                public BoundingFrustum Frustum { get; set; }
            }

            public class Buffer
            {
                public Vector3[] Positions { get; set; }
                public Matrix[] WorldSuspended { get; set; }
                public Matrix[] WorldNotSuspended { get; set; }
                public bool[] IsVisible { get; set; }
                public bool[] IsFarAwayLowPoly { get; set; }
                public CarInfo[] CarInfos { get; set; }
                public CameraInfo CamInfo { get; set; }
                public MeshInstance[] GarnitureOfEveryModel { get; set; }
                public MeshInstance[] GarnitureLowPolyOfEveryModel { get; set; }
                public MeshInstance[] LightsRearOfEveryModel { get; set; }
                public MeshInstance Wheel { get; set; }
                public MeshInstance WheelLowPoly { get; set; }
            }

            public static Buffer CurrentDraw { get; private set; }
            public static Buffer CurrentUpdate { get; private set; }
            public static float WheelWidth { get; set; }

            public static void SwitchBuffers() { throw new NotImplementedException(); }
        }
    }
}
