using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melradex.Menus3D;

namespace Melradex.CarTrack
{
    /// <summary>
    /// A car of the race: driving, position on the track, laps and timing. The world step
    /// (UpdateThread) moves every car; the game thread reads them between steps.
    /// </summary>
    public partial class Car
    {
        /// <summary>What the driver (pad or bot) asks of the car.</summary>
        public class InputState
        {
            /// <summary>Analogue steering, -1 (left) .. 1 (right).</summary>
            public float Steer { get; set; }
            /// <summary>Digital steering (D-pad), -1, 0 or 1; the larger of the two steers.</summary>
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
        /// <summary>The wheel mesh's radius.</summary>
        public static float WheelRadius { get; private set; }

        // Driving figures shared by every model (world units and seconds).
        const float BrakeDecel = 3.2f, ReverseAccel = 0.8f, ReverseMaxSpeed = 0.5f, EngineBraking = 0.25f;
        /// <summary>Speed at which the steering lock has fallen to half.</summary>
        const float SteerFalloffSpeed = 0.65f;
        /// <summary>How much faster than the grip allows the car may turn: the rest becomes a slide.</summary>
        const float YawOverGrip = 1.5f;
        /// <summary>Speed lost per second for each unit of sideways speed.</summary>
        const float SlideScrub = 0.6f;
        const float DriftMinSlide = 0.2f;
        const float DraftAccel = 0.35f, DraftMaxSpeedRatio = 1.06f;
        /// <summary>The rolling start's pace, as a part of MaxSpeed, and the gear it is driven in.</summary>
        const float RollingSpeedRatio = 0.75f;
        const int RollingGear = 3;

        public Car(CarSpecifications specs, string texturePath, SolidTexture bodySolidColor, int id)
        {
            this.Specs = specs;
            this.texturePath = texturePath;
            this.bodySolidColor = bodySolidColor;
            this.ID = id;
            this.Rank = id;
            this.Lap = -1;
            this.WantedInput = new InputState();
            this.forward = Vector3.Forward;
            this.up = Vector3.Up;
            this.right = Vector3.Right;
            this.skidInfo = new Skidmarks.Info(this);
            MaxLengthOfEveryCar = Math.Max(MaxLengthOfEveryCar, specs.Length);
            items.Add(this);
        }

        /// <param name="carLength">The length of a car until the models tell theirs.</param>
        /// <param name="f1">Not used here.</param>
        public static void InitializeStatic(int numberOfModels, int carCount, float carLength, float f1, Effect effect, ModelMesh wheel, ModelMesh wheelLowPoly, CarSpecifications[] specs)
        {
            NumberOfDifferentCarModels = numberOfModels;
            Car.effect = effect;
            wheelMesh = wheel;
            wheelLowPolyMesh = wheelLowPoly;
            allSpecs = specs;
            MaxLengthOfEveryCar = carLength;
            MelradexDataTypes.BoundingBoxes tag = wheel.Tag as MelradexDataTypes.BoundingBoxes;
            BoundingBox box = tag != null ? tag.BBoxOriginal : BoundingBox.CreateFromSphere(wheel.BoundingSphere);
            DisplayData.WheelWidth = box.Max.Y - box.Min.Y;
            WheelRadius = (box.Max.Z - box.Min.Z) / 2f;
            DisplayData.Initialize(carCount, numberOfModels);
        }

        #region State
        /// <summary>Footprint centre, and the car's axes (forward, up from the road, right).</summary>
        internal Vector3 position, forward, up, right;
        /// <summary>Speed along forward, and sideways speed (positive to the right).</summary>
        internal float speed, slide;
        /// <summary>The steering position (-1..1) and the front wheels' angle (positive to the right).</summary>
        float steering, wheelAngle;
        int gear;
        float roll, pitch, wheelSpin;
        internal int area;
        internal float areaRatio;
        float ratioLow;
        /// <summary>Distance along the lap (LengthMinSide of the areas) from the start line.</summary>
        internal float trackDistance;
        /// <summary>0..1, set by Drafting: how close behind another car in its lane this car is.</summary>
        internal float draftRatio;
        bool finished;
        double finishTime;
        readonly Skidmarks.Info skidInfo;

        double[] splitTimes;
        int[] splitIndexes;
        int lastSplitIndex = -1;
        double lastSplitTime;

        /// <summary>Seconds since the race (or demo race) started, and when its green flag came (-1 before).</summary>
        internal static double RaceTime;
        static double greenTime = -1;
        #endregion

        public CarSpecifications Specs { get; internal set; }
        public int ID { get; protected set; }
        public int Rank { get; set; }
        /// <summary>
        /// -1 on the grid at a start, 1 once the start line is crossed, LapCount on the final lap,
        /// above it (and no longer counting) once finished.
        /// </summary>
        public int Lap { get; protected set; }
        internal bool IsPlayer { get { return this.ID == PlayerCarIDs.X || this.ID == PlayerCarIDs.Y; } }
        /// <summary>Driven by CarBot: every car but the player's, and the player's in demo mode or once finished.</summary>
        public bool IsBot { get { return !this.IsPlayer || this.finished || Menu3DManager.Instance.ModeDemo; } }
        public bool FinishedRacingLaps { get { return this.finished; } }
        public float SpeedRatio { get { return (float)Math.Sqrt(this.speed * this.speed + this.slide * this.slide) / this.Specs.MaxSpeed; } }
        /// <summary>Speed along the road (negative when going backwards) over MaxSpeed.</summary>
        public float VeloRatio { get; private set; }
        /// <summary>Across the road: 0 on the low (left) edge, 1 on the top (right) edge.</summary>
        public float RatioLow { get { return this.ratioLow; } }
        public float CollisionVibration { get; set; }
        public Matrix GarageTransform { get { return Matrix.CreateWorld(RoadTrack.Instance.GaragePosition, Vector3.Forward, Vector3.Up); } }
        public Matrix ShowingResultsTransform { get { return Matrix.CreateWorld(RoadTrack.Instance.ResultsPosition, Vector3.Forward, Vector3.Up); } }
        public InputState WantedInput { get; private set; }
        public int DriverNumber
        {
            get { return this.ID == PlayerCarIDs.X ? RaceLogic.Instance.SettingPlayerNumber().Value : RaceLogic.Instance.NamesAndNumbers[this.ID].Number; }
        }
        public string DriverName { get { return RaceLogic.Instance.NamesAndNumbers[this.ID].Name; } }
        /// <summary>The winner's race time (m:ss.fff from the green flag), the others' gap to it (+s.fff).</summary>
        public string FinishGap
        {
            get
            {
                if (!this.finished)
                    return "--";
                double best = this.finishTime;
                foreach (Car c in items)
                    if (c.finished && c.finishTime < best)
                        best = c.finishTime;
                if (this.Rank > 0)
                    return "+" + (this.finishTime - best).ToString("0.000");
                TimeSpan t = TimeSpan.FromSeconds(Math.Max(0d, this.finishTime - Math.Max(0d, greenTime)));
                return t.Minutes.ToString("0") + ":" + t.Seconds.ToString("00") + "." + t.Milliseconds.ToString("000");
            }
        }
        /// <summary>Tenths of seconds spent drafting without a break, and the best such run.</summary>
        public float DraftCurrent { get; protected set; }
        public float DraftMax { get; protected set; }
        /// <summary>Tenths of seconds spent sliding sideways without a break, and the best such run.</summary>
        public float DriftCurrent { get; protected set; }
        public float DriftMax { get; protected set; }

        /// <summary>
        /// Leaves skid marks from the rear wheels while the car slides (game thread, between steps).
        /// </summary>
        public void Update_SkidInfo()
        {
            float skidRatio = MathHelper.Clamp((Math.Abs(this.slide) - 0.12f) / 0.4f, 0f, 1f);
            Vector3 velocity = this.forward * this.speed + this.right * this.slide;
            Vector3 across = Vector3.Cross(velocity, this.up);
            across = across.LengthSquared() > 1e-8f ? Vector3.Normalize(across) : this.right;
            this.skidInfo.Set(this.position + this.forward * this.Specs.Offset_CenterModel_to_RearAxisPivot, this.up, this.forward, this.right, across, skidRatio);
        }

        /// <summary>Drafting's finding for this step: the push, and the draft counters.</summary>
        internal void UpdateDraft(float ratio, float dt)
        {
            this.draftRatio = ratio;
            if (ratio > 0f && this.speed > 0.3f * this.Specs.MaxSpeed)
            {
                this.DraftCurrent += dt * 10f;
                this.DraftMax = Math.Max(this.DraftMax, this.DraftCurrent);
            }
            else
                this.DraftCurrent = 0f;
        }

        #region Splits
        public static void ResetSplitData()
        {
            foreach (Car c in items)
                c.ClearSplits();
        }

        void ClearSplits()
        {
            this.splitTimes = null;
            this.lastSplitIndex = -1;
        }

        /// <summary>The time this car crossed its latest split; splitIndex counts areas from the race start (-1: none yet).</summary>
        public double GetCurrentSplitTimeInfo(out int splitIndex)
        {
            splitIndex = this.lastSplitIndex;
            return this.lastSplitIndex < 0 ? -1d : this.lastSplitTime;
        }

        /// <summary>The time this car crossed the given split, or -1e6 if it has not (or no longer remembers it).</summary>
        public double GetThisSplitTimeInfo(int splitIndex)
        {
            if (this.splitTimes == null || splitIndex < 0)
                return -1e6;
            int slot = splitIndex % this.splitTimes.Length;
            return this.splitIndexes[slot] == splitIndex ? this.splitTimes[slot] : -1e6;
        }

        /// <summary>The car has just entered area a (going forward or backward): laps, splits and the finish.</summary>
        void EnterArea(int a, bool forwards, double time)
        {
            int count = RoadTrack.Instance.AreaCount;
            if (forwards && a == 0 && !this.finished)
                this.Lap = this.Lap < 0 ? 1 : this.Lap + 1;
            else if (!forwards && a == count - 1 && !this.finished)
                this.Lap = this.Lap <= 1 ? -1 : this.Lap - 1;
            this.area = a;
            if (!forwards)
                return;

            if (this.splitTimes == null || this.splitTimes.Length != count * 2)
            {
                this.splitTimes = new double[count * 2];
                this.splitIndexes = new int[count * 2];
                for (int i = 0; i < this.splitIndexes.Length; i++)
                    this.splitIndexes[i] = -1;
            }
            int index = Math.Max(0, this.Lap) * count + a;
            this.splitTimes[index % this.splitTimes.Length] = time;
            this.splitIndexes[index % this.splitTimes.Length] = index;
            this.lastSplitIndex = index;
            this.lastSplitTime = time;

            if (a == 0 && !this.finished && this.Lap > RaceLogic.Instance.LapCount && !Menu3DManager.Instance.ModeDemo)
            {
                this.finished = true;
                this.finishTime = time;
                // The race ranks cars that finish in one step by where they were before it, and keeps
                // a finished car's rank: the finish times follow those ranks, ahead meaning no later.
                foreach (Car c in items)
                    if (c.finished && c.Rank < this.Rank)
                        this.finishTime = Math.Max(this.finishTime, c.finishTime);
                foreach (Car c in items)
                    if (c.finished && c.Rank > this.Rank)
                        c.finishTime = Math.Max(c.finishTime, this.finishTime);
            }
        }
        #endregion

        #region Track geometry (per track, cached)
        static RoadTrack cachedTrack;
        static Plane[] startPlanes;
        static float[] areaStart, areaLength, areaReachSquared;
        static Vector3[] areaCentre;
        internal static float TrackLength;
        /// <summary>Whether the low edge is the inside of the turns (the shorter edge).</summary>
        internal static bool LowIsInside;

        internal static void CacheTrack()
        {
            RoadTrack track = RoadTrack.Instance;
            if (track == cachedTrack)
                return;
            int count = track.AreaCount;
            startPlanes = new Plane[count];
            areaStart = new float[count];
            areaLength = new float[count];
            areaCentre = new Vector3[count];
            areaReachSquared = new float[count];
            float total = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector3 low, top, low1, top1;
                track.GetInfo(i, 0f, out low, out top);
                track.GetInfo(i, 1f, out low1, out top1);
                areaCentre[i] = (low + top + low1 + top1) / 4f;
                // Twice the distance to the area's farthest corner, squared.
                areaReachSquared[i] = 4f * Math.Max(Math.Max(Vector3.DistanceSquared(areaCentre[i], low), Vector3.DistanceSquared(areaCentre[i], top)),
                    Math.Max(Vector3.DistanceSquared(areaCentre[i], low1), Vector3.DistanceSquared(areaCentre[i], top1)));
                // The same plane as the area's start line (RoadTrack.AreaSpline): inside is behind its normal.
                startPlanes[i] = new Plane(low, top, top + Vector3.Up);
                areaStart[i] = total;
                areaLength[i] = track.GetArea(i).LengthMinSide;
                total += areaLength[i];
            }
            TrackLength = total;
            float lowLength = 0f;
            for (int i = 0; i < count; i++)
                lowLength += track.GetArea(i).splineLow.Length;
            LowIsInside = lowLength <= total + 1e-3f;
            cachedTrack = track;
        }

        /// <summary>
        /// The area holding pos: the hint first, then areas further and further from it. An area
        /// holds the points between its start and end lines (as RoadTrack.AreaSpline.Contains, the
        /// lines themselves included) and near its road piece: lines of areas across the track
        /// can hold a point too.
        /// </summary>
        static int FindAreaNear(Vector3 pos, int hint)
        {
            int count = startPlanes.Length;
            hint = Utils.Modulo(hint, count);
            for (int d = 0; d <= count / 2; d++)
            {
                if (InArea(Utils.Modulo(hint + d, count), pos))
                    return Utils.Modulo(hint + d, count);
                if (InArea(Utils.Modulo(hint - d, count), pos))
                    return Utils.Modulo(hint - d, count);
            }
            return hint;
        }

        static bool InArea(int a, Vector3 pos)
        {
            return startPlanes[a].DotCoordinate(pos) <= 1e-4f && startPlanes[(a + 1) % startPlanes.Length].DotCoordinate(pos) >= -1e-4f
                && Vector3.DistanceSquared(pos, areaCentre[a]) < areaReachSquared[a];
        }

        /// <summary>Signed distance from one car to another along the lap, wrapped to half a lap.</summary>
        internal float TrackDistanceTo(Car other)
        {
            float d = other.trackDistance - this.trackDistance;
            if (d > TrackLength / 2f) d -= TrackLength;
            else if (d < -TrackLength / 2f) d += TrackLength;
            return d;
        }
        #endregion

        #region Reset
        public void Reset(bool startOfRace, int lap)
        {
            CacheTrack();
            Vector3 pos;
            Matrix orientation;
            RoadTrack.Instance.ResetCar_StartPosOrientation(this.Rank, out pos, out orientation);
            this.position = pos;
            this.forward = orientation.Forward;
            this.speed = this.slide = this.steering = this.wheelAngle = this.roll = this.pitch = 0f;
            this.gear = Math.Min(RollingGear, this.Specs.GearRatios.Length - 1);
            this.Lap = lap;
            this.finished = false;
            this.draftRatio = 0f;
            this.DraftCurrent = this.DriftCurrent = 0f;
            this.CollisionVibration = 0f;
            if (startOfRace)
            {
                this.DraftMax = this.DriftMax = 0f;
                RaceTime = 0d;
                greenTime = -1d;
            }
            this.WantedInput.Steer = this.WantedInput.SteerDigital = this.WantedInput.Brakes = this.WantedInput.Throttle = 0f;
            this.ClearSplits();
            this.skidInfo.Reset();
            this.area = FindAreaNear(pos, RoadTrack.Instance.AreaCount - 1);
            this.UpdateTrackPosition(0f, false);
            this.FillBuffer(DisplayData.CurrentUpdate);
        }
        #endregion

        #region World step
        /// <summary>
        /// One world step of driving for every car (UpdateThread, while gameplay updates): bots,
        /// driving, collisions, drafting.
        /// </summary>
        internal static void UpdateWorld(float dt)
        {
            CacheTrack();
            RaceTime += dt;
            bool rolling = RaceLogic.Instance.RollingStart;
            if (!rolling && greenTime < 0d)
                greenTime = RaceTime;
            CarBot.Update(dt);
            foreach (Car c in items)
                c.UpdateDriving(dt, rolling);
            if (!rolling)
            {
                if (CarCollisions.Instance != null)
                    CarCollisions.Instance.Update();
                Drafting.Update(dt);
            }
            if (Menu3DManager.Instance.ModeDemo)
                WrapDemoLaps();
        }

        /// <summary>
        /// A demo race never ends: once a car would start the final lap, every car is put one lap
        /// back, which keeps the order.
        /// </summary>
        static void WrapDemoLaps()
        {
            int max = -1;
            foreach (Car c in items)
                max = Math.Max(max, c.Lap);
            if (max < RaceLogic.Instance.LapCount)
                return;
            foreach (Car c in items)
                if (c.Lap > 1)
                    c.Lap--;
        }

        /// <summary>
        /// Writes every car into the update buffer, places the camera from them (cameraUpdate, when
        /// set), writes its frustum, then lets drawing fill its part.
        /// </summary>
        internal static void FillUpdateBuffer(Func<Camera3D.PosLookAtUp> cameraUpdate)
        {
            DisplayData.Buffer b = DisplayData.CurrentUpdate;
            foreach (Car c in items)
                c.FillBuffer(b);
            if (cameraUpdate != null)
                MelradexGame.Instance.Camera.Update(cameraUpdate());
            Matrix viewProj = MelradexGame.Instance.Camera.View * MelradexGame.Instance.Camera.Proj;
            if (b.CamInfo.Frustum == null)
                b.CamInfo.Frustum = new BoundingFrustum(viewProj);
            else
                b.CamInfo.Frustum.Matrix = viewProj;
            b.PlayerDraft = Menu3DManager.Instance.ModeDemo || RaceLogic.Instance.ShowingAnySpecialScreen ? 0f : PlayerCar0.draftRatio;
            FillDisplayBuffer(b);
        }

        void FillBuffer(DisplayData.Buffer b)
        {
            Matrix frame = Matrix.Identity;
            frame.Right = this.right;
            frame.Up = this.up;
            frame.Forward = this.forward;
            frame.Translation = this.position;
            if (this.ID == PlayerCarIDs.X && RaceLogic.Instance.ShowingGarageOrPaintShop)
                frame = this.GarageTransform;
            else if (this.ID == PlayerCarIDs.X && RaceLogic.Instance.ShowingResults)
                frame = this.ShowingResultsTransform;
            b.Positions[this.ID] = frame.Translation;
            b.WorldNotSuspended[this.ID] = frame;
            b.WorldSuspended[this.ID] = Matrix.CreateRotationZ(this.roll) * Matrix.CreateRotationX(this.pitch) * frame;
            b.CarInfos[this.ID].timingArea = this.area;
            b.CarInfos[this.ID].timingRatio = this.areaRatio;
            b.WheelSpin[this.ID] = this.wheelSpin;
            b.WheelSteer[this.ID] = -this.wheelAngle;
        }

        internal void UpdateDriving(float dt, bool rolling)
        {
            CarSpecifications s = this.Specs;
            int lastGear = s.GearRatios.Length - 1;
            float previousSpeed = this.speed;
            float latAcc;

            if (rolling)
            {
                // Held in the grid lane at the start pace, on rails along the road.
                this.steering = this.wheelAngle = this.slide = 0f;
                this.gear = Math.Min(RollingGear, lastGear);
                this.speed = MathHelper.Min(this.speed + 1.5f * dt, s.MaxSpeed * RollingSpeedRatio);
                this.MoveOnRails(this.speed * dt, this.Rank % 2 == 0 ? RaceLogic.Instance.RollRatioLow : RaceLogic.Instance.RollRatioHigh);
                latAcc = 0f;
            }
            else
            {
                InputState input = this.WantedInput;
                float steerInput = MathHelper.Clamp(Math.Abs(input.SteerDigital) > Math.Abs(input.Steer) ? input.SteerDigital : input.Steer, -1f, 1f);
                float throttle = MathHelper.Clamp(input.Throttle, 0f, 1f), brakes = MathHelper.Clamp(input.Brakes, 0f, 1f);

                // Steering: the position follows the input at the model's rate; the lock falls with speed.
                float rate = s.RotationSpeed * 50f * dt;
                this.steering += MathHelper.Clamp(steerInput - this.steering, -rate, rate);
                float v = this.speed;
                this.wheelAngle = this.steering * SteeringLock(s, v);

                // Automatic gears.
                if (this.gear < lastGear && v > s.GearTopSpeed(this.gear) * 0.92f)
                    this.gear++;
                else if (this.gear > 0 && v < s.GearTopSpeed(this.gear - 1) * 0.75f)
                    this.gear--;
                float rpm = MathHelper.Clamp(Math.Abs(v) / s.GearTopSpeed(this.gear), 0f, 1f);

                float accel = 0f;
                if (v >= -0.05f)
                {
                    accel += throttle * CarSpecifications.EngineAccel * s.TorqueCurve.Get(rpm) * (float)Math.Sqrt(s.GearRatios[lastGear] / s.GearRatios[this.gear]);
                    if (throttle > 0f)
                        accel += DraftAccel * this.draftRatio;
                }
                if (v > 0.05f)
                    accel -= brakes * BrakeDecel;
                else if (throttle <= 0f && v > -ReverseMaxSpeed)
                    accel -= brakes * ReverseAccel;
                else if (v < -0.05f)
                    accel += throttle * BrakeDecel;
                float resistance = s.DragCoefficient * v * v + CarSpecifications.RollingResistance + (throttle <= 0f ? EngineBraking : 0f)
                    + SlideScrub * Math.Abs(this.slide);
                float newSpeed = v + accel * dt;
                float loss = resistance * dt;
                // Resistance slows the car down to a stop, never backwards.
                newSpeed = newSpeed > 0f ? Math.Max(0f, newSpeed - loss) : Math.Min(0f, newSpeed + loss);
                this.speed = MathHelper.Min(newSpeed, s.MaxSpeed * DraftMaxSpeedRatio);

                // Turning: the body turns as the front wheels ask, up to a little more than the grip
                // holds; the tyres then pull the sideways speed back by at most the grip.
                float yawRate = this.speed * (float)Math.Tan(this.wheelAngle) / s.Wheelbase;
                float maxYaw = YawOverGrip * s.Grip / Math.Max(Math.Abs(this.speed), 0.3f);
                yawRate = MathHelper.Clamp(yawRate, -maxYaw, maxYaw);
                Vector3 velocity = this.forward * this.speed + this.right * this.slide;
                this.forward = Vector3.Transform(this.forward, Matrix.CreateFromAxisAngle(this.up, -yawRate * dt));
                this.right = Vector3.Cross(this.forward, this.up);
                this.speed = Vector3.Dot(velocity, this.forward);
                float slideBefore = Vector3.Dot(velocity, this.right);
                float gripStep = s.Grip * dt;
                this.slide = slideBefore - MathHelper.Clamp(slideBefore, -gripStep, gripStep);
                latAcc = (this.slide - slideBefore) / dt;
                this.position += (this.forward * this.speed + this.right * this.slide) * dt;
                this.UpdateTrackPosition(dt, true);

                if (Math.Abs(this.slide) > DriftMinSlide && Math.Abs(this.speed) > 0.5f)
                {
                    this.DriftCurrent += dt * 10f;
                    this.DriftMax = Math.Max(this.DriftMax, this.DriftCurrent);
                }
                else
                    this.DriftCurrent = 0f;
            }

            // Body roll and pitch, and the wheels turning.
            float longAcc = dt > 0f ? (this.speed - previousSpeed) / dt : 0f;
            float follow = Math.Min(1f, 8f * dt);
            this.roll += (MathHelper.Clamp(latAcc * 0.02f, -0.07f, 0.07f) - this.roll) * follow;
            this.pitch += (MathHelper.Clamp(longAcc * 0.015f, -0.05f, 0.05f) - this.pitch) * follow;
            this.wheelSpin = (this.wheelSpin + this.speed * dt / Math.Max(WheelRadius, 0.001f)) % MathHelper.TwoPi;
        }

        /// <summary>The front wheels' largest angle at a speed: it falls with speed, so that at top speed a full lock asks a little more than the grip.</summary>
        internal static float SteeringLock(CarSpecifications s, float speed)
        {
            return s.FrontWheelTurnMax / (1f + (speed / SteerFalloffSpeed) * (speed / SteerFalloffSpeed));
        }

        /// <summary>Moves the car along the road by a distance, at a ratio across it.</summary>
        void MoveOnRails(float distance, float lane)
        {
            int count = RoadTrack.Instance.AreaCount;
            float ratio = this.areaRatio + distance / areaLength[this.area];
            while (ratio >= 1f)
            {
                ratio = (ratio - 1f) * areaLength[this.area];
                int next = (this.area + 1) % count;
                // The time the line was crossed: the part of the step after it is taken off.
                this.EnterArea(next, true, RaceTime - (this.speed > 0f ? ratio / this.speed : 0f));
                ratio /= areaLength[next];
            }
            Vector3 low, top, tangent;
            RoadTrack.Instance.GetInfo(this.area, ratio, out low, out top, out tangent);
            this.position = Vector3.Lerp(low, top, lane);
            this.forward = Vector3.Normalize(tangent);
            this.areaRatio = ratio;
            this.ratioLow = lane;
            this.up = Vector3.Normalize(Vector3.Cross(top - low, this.forward));
            this.right = Vector3.Cross(this.forward, this.up);
            this.trackDistance = areaStart[this.area] + ratio * areaLength[this.area];
            this.VeloRatio = this.speed / this.Specs.MaxSpeed;
        }

        /// <summary>
        /// Finds the car's area and place on it (laps and splits as areas change), keeps it on the
        /// road plane and, with barriers, between the road's edges.
        /// </summary>
        internal void UpdateTrackPosition(float dt, bool barriers)
        {
            int count = RoadTrack.Instance.AreaCount;
            int a = FindAreaNear(this.position, this.area);
            int steps = Utils.Modulo(a - this.area, count);
            if (steps != 0 && steps <= 3)
                for (int i = 1; i <= steps; i++)
                {
                    int entered = (this.area + 1) % count;
                    float past = -startPlanes[entered].DotCoordinate(this.position);
                    this.EnterArea(entered, true, RaceTime - (this.speed > 0.01f ? past / this.speed : 0f));
                }
            else if (steps != 0 && steps >= count - 3)
                for (int i = steps; i < count; i++)
                    this.EnterArea(Utils.Modulo(this.area - 1, count), false, RaceTime);
            else
                this.area = a;

            float fromStart = -startPlanes[this.area].DotCoordinate(this.position);
            float toEnd = startPlanes[(this.area + 1) % count].DotCoordinate(this.position);
            this.areaRatio = MathHelper.Clamp(fromStart / Math.Max(fromStart + toEnd, 1e-5f), 0f, 1f);
            Vector3 low, top, tangent;
            RoadTrack.Instance.GetInfo(this.area, this.areaRatio, out low, out top, out tangent);
            Vector3 across = top - low;
            float width = across.Length();
            Vector3 acrossDir = across / width;
            this.up = Vector3.Normalize(Vector3.Cross(across, tangent));
            this.position -= this.up * Vector3.Dot(this.position - low, this.up);
            this.ratioLow = Vector3.Dot(this.position - low, acrossDir) / width;

            if (barriers)
            {
                float margin = MathHelper.Min(0.45f, (this.Specs.Width / 2f + 0.005f) / width);
                float over = this.ratioLow < margin ? margin - this.ratioLow : this.ratioLow > 1f - margin ? 1f - margin - this.ratioLow : 0f;
                if (over != 0f)
                {
                    // The barrier: back onto the road, the speed across the edge killed, the car
                    // turned away from it, and some speed lost scraping.
                    this.position += acrossDir * over * width;
                    this.ratioLow += over;
                    Vector3 outward = over > 0f ? -acrossDir : acrossDir;
                    Vector3 velocity = this.forward * this.speed + this.right * this.slide;
                    float into = Vector3.Dot(velocity, outward);
                    if (into > 0f)
                    {
                        velocity -= outward * into;
                        float along = velocity.Length();
                        if (along > 1e-4f)
                            velocity *= Math.Max(0f, along - into * 0.5f) / along;
                        if (this.IsPlayer)
                            this.CollisionVibration = Math.Max(this.CollisionVibration, MathHelper.Clamp(into / (0.5f * this.Specs.MaxSpeed), 0f, 1f));
                    }
                    float heading = Vector3.Dot(this.forward, outward);
                    if (heading > 0f)
                        this.forward -= outward * heading * Math.Min(1f, 8f * dt);
                    this.forward = Vector3.Normalize(this.forward - this.up * Vector3.Dot(this.forward, this.up));
                    this.right = Vector3.Cross(this.forward, this.up);
                    this.speed = Vector3.Dot(velocity, this.forward);
                    this.slide = Vector3.Dot(velocity, this.right);
                }
            }
            this.forward = Vector3.Normalize(this.forward - this.up * Vector3.Dot(this.forward, this.up));
            this.right = Vector3.Cross(this.forward, this.up);
            this.trackDistance = areaStart[this.area] + this.areaRatio * areaLength[this.area];
            Vector3 roadDir = Vector3.Normalize(tangent);
            this.VeloRatio = Vector3.Dot(this.forward * this.speed + this.right * this.slide, roadDir) / this.Specs.MaxSpeed;
        }
        #endregion
    }
}
