using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// A car of the race: driving, position on the track, laps and timing.
    /// </summary>
    public partial class Car
    {
        /// <summary>What the driver (pad or bot) asks of the car.</summary>
        public class InputState
        {
            public float Steer { get; set; }
            public float SteerDigital { get; set; }
            public float Brakes { get; set; }
            public float Throttle { get; set; }
        }

        /// <summary>Model axes (+X front, +Y left, +Z up) to the car's frame (Forward, Up, Right).</summary>
        public static readonly Matrix ModelBase = Matrix.CreateRotationX(-MathHelper.PiOver2) * Matrix.CreateRotationY(MathHelper.PiOver2);

        /// <summary>Shared by every car: the effect and the wheels (InitializeStatic).</summary>
        protected static Effect effect;
        protected static ModelMesh wheelMesh, wheelLowPolyMesh;
        /// <summary>The specifications of every car model, by model id.</summary>
        protected internal static CarSpecifications[] allSpecs;

        /// <summary>The car's body colour, and where its textures are.</summary>
        protected SolidTexture bodySolidColor;
        protected string texturePath;

        static readonly List<Car> items = new List<Car>();
        public static List<Car> Items { get { return items; } }
        public static Point PlayerCarIDs { get; set; }
        public static Car PlayerCar0 { get { return Items[PlayerCarIDs.X]; } }
        public static Car FocusOfCameraCar { get { return PlayerCar0; } }
        public static float MaxLengthOfEveryCar { get; private set; }
        public static int NumberOfDifferentCarModels { get; private set; }

        public Car(CarSpecifications specs, string texturePath, SolidTexture bodySolidColor, int id)
        {
            throw new NotImplementedException();
        }

        public static void InitializeStatic(int numberOfModels, int carCount, float f0, float f1, Effect effect, ModelMesh wheel, ModelMesh wheelLowPoly, CarSpecifications[] specs)
        {
            throw new NotImplementedException();
        }

        public static void ResetSplitData() { }

        public CarSpecifications Specs { get; internal set; }
        public int ID { get; protected set; }
        public int Rank { get; set; }
        public int Lap { get; protected set; }
        public bool IsBot { get { throw new NotImplementedException(); } }
        public bool FinishedRacingLaps { get { throw new NotImplementedException(); } }
        public float SpeedRatio { get { throw new NotImplementedException(); } }
        public float VeloRatio { get { throw new NotImplementedException(); } }
        public float RatioLow { get { throw new NotImplementedException(); } }
        public float CollisionVibration { get; set; }
        public Matrix GarageTransform { get { throw new NotImplementedException(); } }
        public Matrix ShowingResultsTransform { get { throw new NotImplementedException(); } }
        public InputState WantedInput { get; private set; }
        public int DriverNumber { get { throw new NotImplementedException(); } }
        public string DriverName { get { throw new NotImplementedException(); } }
        public string FinishGap { get { throw new NotImplementedException(); } }
        public float DraftCurrent { get; protected set; }
        public float DraftMax { get; protected set; }
        public float DriftCurrent { get; protected set; }
        public float DriftMax { get; protected set; }

        public void Update_SkidInfo() { }
        public double GetCurrentSplitTimeInfo(out int splitIndex) { throw new NotImplementedException(); }
        public double GetThisSplitTimeInfo(int splitIndex) { throw new NotImplementedException(); }
        public void Reset(bool startOfRace, int lap) { throw new NotImplementedException(); }
    }
}
