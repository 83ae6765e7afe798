using System;
using Microsoft.Xna.Framework;
using Melradex.Menus3D;

namespace Melradex.CarTrack
{
    /// <summary>
    /// Drives every car that is a bot through its WantedInput: follows its lane on the road,
    /// slows for the turns ahead, changes lane to pass slower cars, and paces by the difficulty.
    /// </summary>
    public static class CarBot
    {
        /// <summary>Top pace per difficulty (EASY, MEDIUM, HARD), as a part of MaxSpeed, and the part of the grip used in turns.</summary>
        static readonly float[] Pace = { 0.88f, 0.95f, 1f };
        static readonly float[] GripUse = { 0.8f, 0.88f, 0.95f };
        static readonly float[] Lanes = { 0.25f, 0.5f, 0.75f };
        const float BrakeUse = 2.2f, LaneChangeWait = 1.5f, FollowGap = 0.03f;
        /// <summary>How fast a bot moves across the road to its new lane (road widths per second).</summary>
        const float LaneSpeed = 0.3f;

        /// <summary>Per bot: the lane it wants, the lane it steers for (moving towards the wanted one), seconds before it may change again, its own pace.</summary>
        static float[] wantedLane, laneNow, laneWait, jitter;

        public static void LoadContent()
        {
            int count = Car.Items.Count;
            wantedLane = new float[count];
            laneNow = new float[count];
            laneWait = new float[count];
            jitter = new float[count];
            // Each bot's own pace: some are a little quicker than others.
            for (int i = 0; i < count; i++)
                jitter[i] = (float)Utils.Random.NextDouble() * 2f - 1f;
            Reset();
        }

        /// <summary>Forgets every bot's lane: each takes the lane it is in once the start has rolled.</summary>
        public static void Reset()
        {
            if (wantedLane == null)
                return;
            for (int i = 0; i < wantedLane.Length; i++)
            {
                wantedLane[i] = -1f;
                laneWait[i] = 0f;
            }
        }

        internal static void Update(float dt)
        {
            if (wantedLane == null)
                return;
            bool rolling = RaceLogic.Instance.RollingStart;
            bool demo = Menu3DManager.Instance.ModeDemo;
            int difficulty = demo ? 1 : MathHelper.Clamp(RaceLogic.Instance.SettingDifficulty.Value, 0, Pace.Length - 1);
            foreach (Car c in Car.Items)
            {
                if (!c.IsBot)
                    continue;
                int i = c.ID;
                if (rolling)
                {
                    wantedLane[i] = -1f;
                    continue;
                }
                // Out of the rolling start, the two grid columns spread to two lanes.
                if (wantedLane[i] < 0f)
                {
                    wantedLane[i] = c.Rank % 2 == 0 ? Lanes[1] : Lanes[2];
                    laneNow[i] = c.RatioLow;
                }
                laneWait[i] = Math.Max(0f, laneWait[i] - dt);
                laneNow[i] += MathHelper.Clamp(wantedLane[i] - laneNow[i], -LaneSpeed * dt, LaneSpeed * dt);
                float pace = (c.IsPlayer ? 0f : jitter[i]) * (demo ? 0.004f : 0.025f);
                // The demo race keeps its pack together: a bot left behind catches up.
                if (demo && GapAhead(c) > 0.6f)
                    pace += 0.03f;
                Drive(c, dt, difficulty, pace);
            }
        }

        static void Drive(Car c, float dt, int difficulty, float paceOffset)
        {
            CarSpecifications s = c.Specs;
            RoadTrack track = RoadTrack.Instance;
            float v = Math.Max(c.speed, 0f);
            float target = s.MaxSpeed * (Pace[difficulty] + paceOffset);

            // Slower cars ahead: change lane if another is clearer, otherwise follow.
            Car blocker = null;
            float blockerDistance = float.MaxValue;
            float myClear = Clearance(c, wantedLane[c.ID], out blocker, out blockerDistance);
            float gap = blockerDistance - (s.Length + (blocker != null ? blocker.Specs.Length : 0f)) / 2f;
            if (blocker != null && blocker.speed < target && gap < 0.6f)
            {
                if (laneWait[c.ID] <= 0f)
                {
                    float bestLane = wantedLane[c.ID], best = myClear;
                    foreach (float l in Lanes)
                    {
                        if (Math.Abs(l - wantedLane[c.ID]) > 0.3f)
                            continue;
                        Car other;
                        float d;
                        float clear = Clearance(c, l, out other, out d);
                        if (clear > best + 0.2f && SideIsFree(c, l))
                        {
                            best = clear;
                            bestLane = l;
                        }
                    }
                    if (bestLane != wantedLane[c.ID])
                    {
                        wantedLane[c.ID] = bestLane;
                        laneWait[c.ID] = LaneChangeWait;
                    }
                }
                // Stuck behind a car slower than this one (or too close to one): keep a short gap.
                if (gap < 0.2f && (blocker.speed < v || gap < FollowGap) && Math.Abs(blocker.RatioLow - c.RatioLow) * RoadWidth(c) < s.Width * 1.3f)
                    target = Math.Max(0f, Math.Min(target, blocker.speed + (gap - FollowGap) * 3f));
            }
            else if (laneWait[c.ID] <= 0f)
            {
                // Free: back towards the inside of the turns, the shorter way round.
                float inner = wantedLane[c.ID] + (Car.LowIsInside ? -0.25f : 0.25f);
                Car other;
                float d;
                if (inner >= Lanes[0] && inner <= Lanes[Lanes.Length - 1] && Clearance(c, inner, out other, out d) > 1f && SideIsFree(c, inner))
                {
                    wantedLane[c.ID] = inner;
                    laneWait[c.ID] = LaneChangeWait;
                }
            }

            // Slow for the turns ahead: the sharpness gives the turn's curvature over an area's
            // length, the grip a speed for it, the brakes how early to reach that speed.
            float meanAreaLength = Car.TrackLength / track.AreaCount;
            Vector3 low, top;
            float sharpness;
            int area = c.area;
            float ratio = c.areaRatio;
            for (float d = 0.25f; d < 3.2f; d += 0.7f)
            {
                track.GetTrackInfoAheadOfUs(area, ratio, d, out low, out top, out sharpness);
                float angle = (float)Math.Acos(MathHelper.Clamp(1f - 4f * sharpness / MathHelper.Pi, -1f, 1f));
                float curvature = angle / meanAreaLength;
                if (curvature < 1e-4f)
                    continue;
                float corner = (float)Math.Sqrt(s.Grip * GripUse[difficulty] / curvature);
                target = Math.Min(target, (float)Math.Sqrt(corner * corner + 2f * BrakeUse * Math.Max(0f, d - 0.3f)));
            }

            // Steer for a point of the lane ahead (pure pursuit): the wheel angle that curves onto it.
            float lookAhead = 0.35f + 0.25f * v;
            track.GetTrackInfoAheadOfUs(area, ratio, lookAhead, out low, out top, out sharpness);
            Vector3 aim = Vector3.Lerp(low, top, laneNow[c.ID]) - c.position;
            float along = Vector3.Dot(aim, c.forward), side = Vector3.Dot(aim, c.right);
            float distance = Math.Max((float)Math.Sqrt(along * along + side * side), 0.05f);
            float sinAlpha = side / distance;
            if (along < 0f)
                sinAlpha = Math.Sign(side);
            float wheel = (float)Math.Atan(2f * s.Wheelbase * sinAlpha / distance);
            // Never ask more of the tyres than they hold: beyond it the car only slides.
            float gripWheel = (float)Math.Atan(0.95f * s.Grip * s.Wheelbase / Math.Max(v * v, 0.01f));
            wheel = MathHelper.Clamp(wheel, -gripWheel, gripWheel);
            if (Math.Abs(c.slide) > 0.1f)
                target = Math.Min(target, v - Math.Abs(c.slide));
            float lockAngle = Car.SteeringLock(s, v);

            Car.InputState input = c.WantedInput;
            input.Steer = MathHelper.Clamp(wheel / lockAngle, -1f, 1f);
            input.SteerDigital = 0f;
            input.Throttle = MathHelper.Clamp((target - v) * 4f + 0.5f, 0f, 1f);
            input.Brakes = v > target + 0.08f ? MathHelper.Clamp((v - target) * 3f, 0f, 1f) : 0f;
        }

        static float RoadWidth(Car c)
        {
            Vector3 low, top;
            RoadTrack.Instance.GetInfo(c.area, c.areaRatio, out low, out top);
            return Vector3.Distance(low, top);
        }

        /// <summary>How far ahead a lane is free of cars, and the nearest car in it.</summary>
        static float Clearance(Car c, float laneRatio, out Car nearest, out float nearestDistance)
        {
            nearest = null;
            nearestDistance = 2f;
            float halfLane = 0.12f;
            foreach (Car o in Car.Items)
            {
                if (o == c)
                    continue;
                // Ahead of the car, not alongside it.
                float d = c.TrackDistanceTo(o);
                if (d > (c.Specs.Length + o.Specs.Length) * 0.45f && d < nearestDistance && Math.Abs(o.RatioLow - laneRatio) < halfLane)
                {
                    nearestDistance = d;
                    nearest = o;
                }
            }
            return nearestDistance;
        }

        static float GapAhead(Car c)
        {
            float gap = float.MaxValue;
            foreach (Car o in Car.Items)
            {
                float d = c.TrackDistanceTo(o);
                if (o != c && d > 0f && d < gap)
                    gap = d;
            }
            return gap;
        }

        /// <summary>Whether no car is alongside between the car's lane and another.</summary>
        static bool SideIsFree(Car c, float laneRatio)
        {
            float from = Math.Min(c.RatioLow, laneRatio) - 0.1f, to = Math.Max(c.RatioLow, laneRatio) + 0.1f;
            foreach (Car o in Car.Items)
                if (o != c && Math.Abs(c.TrackDistanceTo(o)) < 0.3f && o.RatioLow > from && o.RatioLow < to && Math.Abs(o.RatioLow - c.RatioLow) > 0.12f)
                    return false;
            return true;
        }
    }
}
