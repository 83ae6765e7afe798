/*
 * Computes the camera pose for the stock-car game each frame and cycles through the selectable
 * camera modes. Init must run first: it builds the orbit timer and enters the default chase mode,
 * and SwitchTo writes into that timer. Update checks the screens in a fixed order: garage or paint
 * shop, then results, then the menu demo. Each of those returns its own orbit or demo pose. Only
 * when none of them is showing does it build a pose around the focused car from the stored mode.
 * The Demo class keeps its own clock, which advances only while gameplay updates.
 */
using System;
using Microsoft.Xna.Framework;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;

namespace StockCar
{
    public class CameraStockCar
    {
        /// <summary>
        /// The declaration order matters: Switch steps to the next value numerically, so a new mode
        /// added at the end joins the cycle automatically.
        /// </summary>
        public enum Type
        {
            Chase1, LookAroundMyCarManual, LookAroundMyCarAutomatic, FixedZoom,
            ChaseHigh, Top, TrackTop, 
        }

        static CameraStockCar.Type type;

        public class Demo
        {
            /// <summary>
            /// StartTime stays -1 until Start is called, which is what Started tests; TotalTime
            /// counts only gameplay-updated seconds.
            /// </summary>
            static double StartTime = -1, TotalTime;

            public static bool Started { get { return StartTime >= 0; } }
            public static void Start()
            {
                StartTime = MelradexGame.gameTime.TotalGameTime.TotalSeconds;
                TotalTime = 0;
            }
            /// <summary>
            /// Maps TotalTime onto an 8-second sine cycle between 0 and 1, then inverts it: at 0 s
            /// sin is 0, giving 0.5; at 2 s sin is 1, giving 0; at 6 s it gives 1.
            /// </summary>
            public static float RatioLeft
            {
                get
                {
                    double r = TotalTime / 8f;
                    r %= 1;

                    r = Math.Sin(r * 2 * Math.PI);
                    r++;
                    r /= 2f;

                    return 1 - (float)r;
                }
            }
            public static void Update()
            {
                if (MelradexGame.UpdateGameplay)
                    TotalTime += MelradexGame.gameTime.ElapsedGameTime.TotalSeconds;
            }
            /// <summary>
            /// Loops from 0 to 1 over a period that grows with the number of top spline points N.
            /// For N = 100, offset is 0.18 and the period is about 35.7 s, so at time 0 the result
            /// is 0.82.
            /// </summary>
            public static float Ratio
            {
                get
                {
                    float offset = 18f / RoadTrack.CameraPath.SplinePointsTop.Length;
                    float speed = 0.35714287f * RoadTrack.CameraPath.SplinePointsTop.Length;

                    return ((float)TotalTime / speed + 1 - offset) % 1;
                }
            }
            /// <summary>
            /// Returns the ID of the first car in Car.Items whose Rank equals rank; the outer loop
            /// repeats the scan until one matches.
            /// </summary>
            public static int FindCarIdAtRank(int rank)
            {
                while (true)
                {
                    foreach (var c in Car.Items)
                    {
                        if (c.Rank == rank)
                            return c.ID;
                    }
                }
            }
        }

        static Melradex.RatioAutoUpdate CamRatio;

        static readonly Vector3 FixedZoomPos = Vector3.UnitY * 1.65f;

        public static void Init()
        {
            // Must be created before SwitchTo runs, because SwitchTo sets its SkipInstance.
            CamRatio = new RatioAutoUpdate(15f);
            SwitchTo(Type.Chase1);
            MelradexGame.Instance.Camera.Control = Camera3D.ControlMode.Custom;
        }

        static void SwitchTo(CameraStockCar.Type newType)
        {
            type = newType;
            // SkipInstance is false only in the automatic look-around mode, the one mode whose
            // pose reads CamRatio.Ratio.
            CamRatio.SkipInstance = (type != CameraStockCar.Type.LookAroundMyCarAutomatic);

            // The manual look-around is given 0.65 and 20 times the focused car's bounding-sphere
            // radius; every other mode uses the custom camera with zero vectors.
            if (type == CameraStockCar.Type.LookAroundMyCarManual)
                MelradexGame.Instance.Camera.EnableLookAround(Car.FocusOfCameraCar.Specs.BoundingSphereRadius * 0.65f, Car.FocusOfCameraCar.Specs.BoundingSphereRadius * 10f * 2f);
            else
                MelradexGame.Instance.Camera.EnableCustom(Vector3.Zero, Vector3.Zero);
        }
        public static string Current
        {
            get
            {
                switch (type)
                {
                    case CameraStockCar.Type.Chase1:
                        return "Chase 1";
                    case CameraStockCar.Type.FixedZoom:
                        return "Fixed Zoom";
                    case CameraStockCar.Type.LookAroundMyCarManual:
                        return "Look Around Manual";
                    case CameraStockCar.Type.LookAroundMyCarAutomatic:
                        return "Look Around Automatic";
                    case CameraStockCar.Type.ChaseHigh:
                        return "Chase High";
                    case CameraStockCar.Type.Top:
                        return "TOP";
                    case CameraStockCar.Type.TrackTop:
                        return "TRACK TOP";
                }

                // Reached only when type holds a value outside the cases above.
                throw new InvalidOperationException();
            }
        }

        public static void Switch()
        {
            // Steps to the next enum value; past TrackTop the value is undefined, so it wraps back
            // to Chase1.
            type++;
            if (Enum.IsDefined(typeof(Type), type) == false)
                type = Type.Chase1;

            SwitchTo(type);
        }

        /// <summary>
        /// Goes from 0 to 1 every 15 seconds of total game time; both the garage and results orbits
        /// use it.
        /// </summary>
        public static float CamResultsRotRatio { get { return (float)(MelradexGame.gameTime.TotalGameTime.TotalSeconds / 15d) % 1; } }

        public static Camera3D.PosLookAtUp Update()
        {
            if (RaceLogic.Instance.ShowingGarageOrPaintShop)
            {
                // The sine is shifted into 0..1 so that Lerp swings the circle argument back and
                // forth between 0.35 and -0.25.
                double w = Math.Sin(CamResultsRotRatio * (float)Math.PI * 2);
                w++;
                w /= 2f;

                Vector2 planeOffset = Utils.MoveInCircle(MathHelper.Lerp(0.175f * 2, -0.125f * 2, (float)w)) * Car.MaxLengthOfEveryCar * 2.2f;
                // A separate 10-second sine, also mapped to 0..1, adds up to 0.3 units of height
                // bob.
                float heightSin = (float)(MelradexGame.gameTime.TotalGameTime.TotalSeconds / 10) % 1;

                heightSin = (float)Math.Sin(heightSin * Math.PI * 2);
                heightSin++;
                heightSin /= 2;

                Vector3 carCenterPos = Car.PlayerCar0.GarageTransform.Translation + Vector3.Up * Car.MaxLengthOfEveryCar * 0.5f;
                Vector3 camPos = carCenterPos + Vector3.Normalize(Car.PlayerCar0.GarageTransform.Forward) * planeOffset.X +
                                Vector3.Normalize(Car.PlayerCar0.GarageTransform.Right) * planeOffset.Y +
                                Vector3.Up * (Car.MaxLengthOfEveryCar * 0.05f + heightSin * 0.3f);

                Vector3 camLook0 = (carCenterPos - camPos);
                // The view direction turned 90 degrees in the horizontal plane, (x, z) becoming
                // (z, -x), so the look target can be moved sideways from the car centre.
                Vector3 camLookRight = new Vector3(camLook0.Z, 0, -camLook0.X);
                // Aiming half a car length to the side places the car off-centre in the frame
                // instead of straight ahead.
                Vector3 camLook = carCenterPos + Vector3.Normalize(camLookRight) * Car.MaxLengthOfEveryCar * 0.5f;

                return new Camera3D.PosLookAtUp(camPos, camLook);
            }

            if (RaceLogic.Instance.ShowingResults)
            {
                double w = Math.Sin(CamResultsRotRatio * (float)Math.PI * 2);
                w++;
                w /= 2f;

                // Same oscillation as the garage orbit, but over a narrower range, at 3.5 car
                // lengths, with the camera one car length above the centre.
                Vector2 planeOffset = Utils.MoveInCircle(MathHelper.Lerp(-0.2f, 0.3f / 12, (float)w)) * Car.MaxLengthOfEveryCar * 3.5f;

                Vector3 carCenterPos = Car.PlayerCar0.ShowingResultsTransform.Translation + Vector3.Up * Car.MaxLengthOfEveryCar * 0.33f;
                Vector3 camPos = carCenterPos + Vector3.Normalize(Car.PlayerCar0.ShowingResultsTransform.Forward) * planeOffset.X +
                                Vector3.Normalize(Car.PlayerCar0.ShowingResultsTransform.Right) * planeOffset.Y +
                                Vector3.UnitY * Car.MaxLengthOfEveryCar * 1;

                Vector3 camLook0 = (carCenterPos - camPos);
                Vector3 camLookRight = new Vector3(camLook0.Z, 0, -camLook0.X);
                // The look target moves the opposite way and 1.75 car lengths off, which pushes
                // the car further toward one side of the frame.
                Vector3 camLook = carCenterPos - Vector3.Normalize(camLookRight) * Car.MaxLengthOfEveryCar * 1.75f;

                return new Camera3D.PosLookAtUp(camPos, camLook);
            }

            if (Menu3DManager.Instance.ModeDemo)
            {
                if (!Demo.Started)
                    Demo.Start();

                Demo.Update();

                Vector3 pos = Vector3.Zero;
                Vector3 posRight = Vector3.Zero;
                Vector3 posUp = Vector3.Zero;
                float percentage = 0;

                int numberOfCars = 0;
                float totalWeight = 0;

                // Averages 20 consecutive ranks centred on the middle of the field, e.g. 30 cars
                // gives ranks 5 to 24; a field of fewer than 20 cars gives every rank.
                int startRank = Math.Max(0, Car.Items.Count / 2 - 10);

                while (numberOfCars < 20 && startRank < Car.Items.Count)
                {
                    // Weight falls off linearly with distance from the middle rank: with 30 cars,
                    // rank 15 weighs 1, rank 24 weighs 0.1 and rank 5 weighs 0.
                    float weight = 1f - Math.Abs(Car.Items.Count / 2 - startRank) / 10f;
                    totalWeight += weight;
                    int idOfCar = Demo.FindCarIdAtRank(startRank);

                    pos += Car.DisplayData.CurrentUpdate.Positions[idOfCar];
                    posRight += Car.DisplayData.CurrentUpdate.WorldNotSuspended[idOfCar].Forward * weight;
                    posUp += Car.DisplayData.CurrentUpdate.WorldNotSuspended[idOfCar].Up * weight;
                    percentage += Car.Items[idOfCar].RatioLow * weight;

                    numberOfCars++;
                    startRank++;
                }
                // The position is a plain mean over the cars visited, while the directions and the
                // RatioLow value below use the weights.
                pos /= numberOfCars;

                percentage /= totalWeight;
                posRight /= totalWeight;
                posUp /= totalWeight;

                posRight.Normalize();
                posUp.Normalize();

                // Cross product of the averaged forward and up directions, giving a sideways axis
                // for the group.
                Vector3 posForward2Right = Vector3.Normalize(Vector3.Cross(posRight, posUp));

                pos += posUp * 0.2f;

                // Moves the camera sideways by a share of the distance between the starts of area
                // 0's low and top splines. That share shrinks as RatioLeft rises and as the
                // group's average RatioLow nears 1.
                pos += posForward2Right * (1 - Demo.RatioLeft) * 0.85f * (0.5f - percentage + 0.5f) * Vector3.Distance(RoadTrack.Instance.GetArea(0).splineLow.GetByRatio(0), RoadTrack.Instance.GetArea(0).splineTop.GetByRatio(0));
                // The camera sits one unit behind the group. It looks down by one car length and
                // to the side, 1.5 units when RatioLeft is 0 and 0.6 units when it is 1.
                return new Camera3D.PosLookAtUp(pos - posRight, pos - posForward2Right * 1.5f * MathHelper.Lerp(1f, 0.4f, Demo.RatioLeft) - posUp * Car.MaxLengthOfEveryCar * 1, posUp);
            }

            int camCarId = Car.FocusOfCameraCar.ID;
            Vector3 featurePos = Car.DisplayData.CurrentUpdate.Positions[camCarId];
            // Centre and front points lie along the unsuspended forward axis, at the model's
            // pitch-pivot and front-axle offsets.
            Vector3 center = featurePos + Car.DisplayData.CurrentUpdate.WorldNotSuspended[camCarId].Forward * Car.Items[camCarId].Specs.Offset_CenterModel_to_PitchPivot;
            Vector3 centerFront = featurePos + Car.DisplayData.CurrentUpdate.WorldNotSuspended[camCarId].Forward * Car.Items[camCarId].Specs.Offset_CenterModel_to_FrontAxisPivot;
            Matrix world = Car.DisplayData.CurrentUpdate.WorldNotSuspended[camCarId];

            switch (type)
            {
                case CameraStockCar.Type.ChaseHigh:
                case CameraStockCar.Type.Chase1:
                    // Input turns the camera around the car's up axis by up to 0.85 pi either way.
                    float rotation = Statics.input.CameraControlValue;

                    Vector3 chasePos = Car.FocusOfCameraCar.Specs.CamChase1Pos;
                    // ChaseHigh scales the car's chase offset by 5 in height and width and by 2 in
                    // length.
                    if (type == Type.ChaseHigh)
                        chasePos *= new Vector3(5f, 5f, 2f);

                    Vector3 pos = featurePos + world.Up * chasePos.Y;
                    // The backward offset is rotated and then stretched by 1 + 1.5 r squared. At
                    // rotation 1 it turns about 153 degrees and becomes 2.5 times longer.
                    Vector3 subPos = Vector3.Transform(world.Forward * chasePos.Z,
                        Matrix.CreateFromAxisAngle(world.Up, MathHelper.Pi * 0.85f * rotation)) *
                        (1f + (float)Math.Pow(Math.Abs(rotation), 2) * 1.5f);

                    return new Camera3D.PosLookAtUp(pos - subPos + world.Up * Math.Abs(rotation) * 0.03f,
                        pos + world.Down * (type == Type.ChaseHigh ? 0.2f : 0.01f), world.Up);

                case CameraStockCar.Type.Top:

                    // Looks straight down from 0.35 units above the pitch-pivot centre; the car's
                    // right axis serves as screen up.
                    return new Camera3D.PosLookAtUp(center + world.Up * 0.35f, center, world.Right);

                case CameraStockCar.Type.FixedZoom:

                    // Places the camera 0.6 units from the car, toward the world point (0, 1, 0),
                    // and aims it back at the car.
                    return new Camera3D.PosLookAtUp(featurePos + Vector3.Normalize(Vector3.UnitY * 1f - featurePos) * 0.6f, featurePos);

                case CameraStockCar.Type.LookAroundMyCarManual:

                    return MelradexGame.Instance.Camera.UpdateLookAroundPosition(center, Vector3.Forward, Vector3.Right, Vector3.Up);

                case CameraStockCar.Type.LookAroundMyCarAutomatic:

                    Vector2 v2 = Utils.MoveInCircle(CamRatio.Ratio);

                    // The direction is mostly the circle term (0.1 scale) with a fixed upward tilt
                    // (0.0955). After normalising, the camera orbits at 5 bounding radii as
                    // CamRatio advances.
                    return new Camera3D.PosLookAtUp(centerFront + Car.FocusOfCameraCar.Specs.BoundingSphereRadius * 5f * Vector3.Normalize(world.Up * 0.0955f + (world.Right * v2.X + world.Forward * v2.Y) * 0.1f)
                        , centerFront, world.Up);

                case Type.TrackTop:

                    // A fixed overhead view from 20 units up, with world Z as screen up,
                    // independent of any car.
                    return new Camera3D.PosLookAtUp(Vector3.UnitY * 20, new Vector3(0.0001f, 0, 0), Vector3.UnitZ);
            }

            // Reached only when type is a value the switch above does not handle.
            throw new InvalidOperationException();
        }
    }
}
