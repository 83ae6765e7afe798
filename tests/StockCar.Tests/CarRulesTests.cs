/*
 * These tests check race rules on the running game's cars. Each test runs inside OnTheGrid, which
 * waits for a world step, resets every car and hands control to the test on the game thread. The
 * tests advance the world with UpdateThread.Step or call Drafting, CarCollisions and per-car
 * updates directly, then assert on laps, ranks, split times, positions and speeds. The demo race
 * is restarted after each test. The display buffer read by Info is the one updated by those steps.
 */
using System.Linq;
using System.Reflection;
using Melradex.CarTrack;
using Microsoft.Xna.Framework;
using Xunit;

namespace StockCar.Tests
{
    /// <summary>
    /// The rules the race rests on, through the cars of the running game (on the demo race behind
    /// the title): every car is put back on the grid first, then world steps run between frames.
    /// </summary>
    [Collection("Game")]
    public class CarRulesTests
    {
        /// <summary>
        /// A fixed step of one thirtieth of a second for the tests that drive cars directly.
        /// </summary>
        const float Dt = 1f / 30f;
        readonly GameFixture fixture;

        public CarRulesTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The test body runs inside fixture.Run. Waiting for a world step first keeps the resets
        /// from overlapping a running step. The demo is restarted afterwards, and two frames pass
        /// before the next test.
        /// </summary>
        void OnTheGrid(System.Action test)
        {
            this.fixture.Run(() =>
            {
                RaceTests.WaitForWorldStep();
                foreach (Car c in Car.Items)
                    c.Reset(false, 2);
                test();
                RaceLogic.Instance.StartRaceDemo();
            });
            this.fixture.Frames(2);
        }

        /// <summary>
        /// Timing data from the display buffer being updated, indexed by car ID.
        /// </summary>
        static Car.DisplayData.CarInfo Info(Car c)
        {
            return Car.DisplayData.CurrentUpdate.CarInfos[c.ID];
        }

        /// <summary>A car in the middle of an area, along the road, at a part of the road's width.</summary>
        static void Place(Car c, int area, float lane, float speed)
        {
            Vector3 low, top, tangent;
            RoadTrack.Instance.GetInfo(area, 0.5f, out low, out top, out tangent);
            c.position = Vector3.Lerp(low, top, lane);
            c.forward = Vector3.Normalize(tangent);
            c.speed = speed;
            c.slide = 0f;
            c.area = area;
            c.UpdateTrackPosition(0f, false);
        }

        [Fact]
        public void LapsCountAtTheStartLineAndRanksGoByLapAreaThenRatio()
        {
            this.OnTheGrid(() =>
            {
                int count = RoadTrack.Instance.AreaCount;
                // Resetting the last-ranked car with 3 instead of 2 must move it straight to rank
                // 0.
                Car last = Car.Items[RaceLogic.Instance.CarAtRank(Car.Items.Count - 1)];
                last.Reset(false, 3);
                RaceLogic.Instance.Update();
                Assert.Equal(0, last.Rank);

                for (int s = 0; s < 300; s++)
                {
                    int[] areas = Car.Items.Select(c => Info(c).timingArea).ToArray();
                    int[] laps = Car.Items.Select(c => c.Lap).ToArray();
                    Melradex.CarTrack.UpdateThread.Step();
                    foreach (Car c in Car.Items)
                        Assert.Equal(laps[c.ID] + (areas[c.ID] == count - 1 && Info(c).timingArea == 0 ? 1 : 0), c.Lap);

                    RaceLogic.Instance.Update();
                    // Each rank must come before the next by lap, then timing area, then timing
                    // ratio.
                    for (int r = 1; r < Car.Items.Count; r++)
                    {
                        Car ahead = Car.Items[RaceLogic.Instance.CarAtRank(r - 1)], c = Car.Items[RaceLogic.Instance.CarAtRank(r)];
                        Assert.True(ahead.Lap > c.Lap || (ahead.Lap == c.Lap && (Info(ahead).timingArea > Info(c).timingArea
                            || (Info(ahead).timingArea == Info(c).timingArea && Info(ahead).timingRatio >= Info(c).timingRatio))));
                    }
                }
                // At the end, the car reset with 3 is on lap 4 and every other car is on lap 3.
                Assert.All(Car.Items, c => Assert.Equal(c == last ? 4 : 3, c.Lap));
            });
        }

        [Fact]
        public void SplitGapIsTheTimeBetweenTwoCarsCrossingTheSameLine()
        {
            this.OnTheGrid(() =>
            {
                // Compares the leader with the car in third place.
                Car leader = Car.Items[RaceLogic.Instance.CarAtRank(0)], follower = Car.Items[RaceLogic.Instance.CarAtRank(2)];
                float stepSeconds = (float)Melradex.MelradexGame.gameTime.ElapsedGameTime.TotalSeconds;
                int leaderStep = -1, followerStep = -1, split = -1;
                // The loop stops as soon as both cars have reached area 2, or after 600 steps.
                for (int s = 0; s < 600 && (leaderStep < 0 || followerStep < 0); s++)
                {
                    Melradex.CarTrack.UpdateThread.Step();
                    if (leaderStep < 0 && Info(leader).timingArea == 2)
                        leaderStep = s;
                    if (followerStep < 0 && Info(follower).timingArea == 2)
                    {
                        followerStep = s;
                        // The split index is taken when the follower arrives, so both times refer
                        // to the same line.
                        follower.GetCurrentSplitTimeInfo(out split);
                    }
                }
                double gap = follower.GetThisSplitTimeInfo(split) - leader.GetThisSplitTimeInfo(split);
                // Each car crosses somewhere inside a step, so the gap may be up to one step
                // either side of the step difference. Leader at step 40 and follower at step 52
                // give a range from 11/30 to 13/30 seconds.
                Assert.InRange(gap, (followerStep - leaderStep - 1) * stepSeconds, (followerStep - leaderStep + 1) * stepSeconds);
            });
        }

        [Fact]
        public void BotsKeepTheirCarsOnTheRoadAroundALap()
        {
            this.OnTheGrid(() =>
            {
                // Runs until every car is on lap 4, or for 1800 steps. Each car's RatioLow must
                // stay between 0.1 and 0.9 throughout.
                for (int s = 0; s < 1800 && Car.Items.Any(c => c.Lap < 4); s++)
                {
                    Melradex.CarTrack.UpdateThread.Step();
                    Assert.All(Car.Items, c => Assert.InRange(c.RatioLow, 0.1f, 0.9f));
                }
                Assert.All(Car.Items, c => Assert.Equal(4, c.Lap));
            });
        }

        [Fact]
        public void OverlappingCarsArePushedApartAndTradeSpeed()
        {
            this.OnTheGrid(() =>
            {
                Car a = Car.PlayerCar0, b = Car.Items[1];
                // Both cars are placed in the middle lane of the same spot. a then moves back 0.8
                // of b's length, so the cars overlap by about 0.2 of that length.
                Place(b, RoadTrack.Instance.AreaCount / 2, 0.5f, 1f);
                Place(a, RoadTrack.Instance.AreaCount / 2, 0.5f, 3f);
                a.position -= b.forward * b.Specs.Length * 0.8f;
                a.UpdateTrackPosition(0f, false);
                // Cleared so the assertion below shows the collision raised it.
                a.CollisionVibration = 0f;

                CarCollisions.Instance.Update();

                // After one collision update, the cars' centres must be at least half their
                // combined length apart along b's heading.
                Assert.True(Vector3.Dot(b.position - a.position, b.forward) >= (a.Specs.Length + b.Specs.Length) / 2f - 0.001f);
                Assert.True(a.speed < 3f && b.speed > 1f);
                // Speed is only traded between the cars: together they keep 3 + 1 = 4.
                Assert.Equal(4f, a.speed + b.speed, 3);
                Assert.True(a.CollisionVibration > 0f);
            });
        }

        [Fact]
        public void DraftingRaisesTheFollowersSpeedAndDraftCurrent()
        {
            this.OnTheGrid(() =>
            {
                Car follower = Car.Items[1], leader = Car.Items[2];
                float v = 0.8f * follower.Specs.MaxSpeed;
                // Returns the follower's speed gain over 30 steps at full throttle. It is run once
                // with the leader half the track away and once with the leader just ahead.
                System.Func<bool, float> gain = drafting =>
                {
                    Place(follower, 4, 0.5f, v);
                    Place(leader, drafting ? 4 : RoadTrack.Instance.AreaCount / 2, 0.5f, v);
                    if (drafting)
                    {
                        // The leader sits 0.3 beyond the follower's length ahead. With equal car
                        // lengths, that is a bumper gap of 0.3, giving a draft of 1 - 0.3/0.9 ≈
                        // 0.67.
                        leader.position = follower.position + follower.forward * (follower.Specs.Length + 0.3f);
                        leader.UpdateTrackPosition(0f, false);
                    }
                    // Clears the follower's draft before each run.
                    follower.UpdateDraft(0f, 0f);
                    foreach (Car c in new[] { follower, leader })
                    {
                        c.WantedInput.Throttle = 1f;
                        c.WantedInput.Steer = c.WantedInput.SteerDigital = c.WantedInput.Brakes = 0f;
                    }
                    for (int s = 0; s < 30; s++)
                    {
                        Drafting.Update(Dt);
                        follower.UpdateDriving(Dt, false);
                        leader.UpdateDriving(Dt, false);
                    }
                    return follower.speed - v;
                };

                float alone = gain(false), behind = gain(true);
                Assert.True(behind > alone + 0.05f, "alone " + alone + ", drafting " + behind);
                // These values are read after the drafting run, which ran second.
                Assert.True(follower.DraftCurrent > 0f && follower.DraftMax >= follower.DraftCurrent);
            });
        }

        [Fact]
        public void SlidingSidewaysRaisesDriftAndLeavesSkidMarks()
        {
            this.OnTheGrid(() =>
            {
                Car p = Car.PlayerCar0;
                Place(p, 6, 0.5f, 0.8f * p.Specs.MaxSpeed);
                // Starts the car already sliding sideways.
                p.slide = 1.2f;
                p.WantedInput.Throttle = 1f;
                // Steering into the slide keeps it going.
                p.WantedInput.Steer = -1f;
                Skidmarks.Reset();
                // Reads Skidmarks' private triangle count through reflection to see whether marks
                // were added.
                FieldInfo primitiveCount = typeof(Skidmarks).GetField("primitiveCount", BindingFlags.NonPublic | BindingFlags.Static);

                for (int s = 0; s < 10; s++)
                {
                    p.UpdateDriving(Dt, false);
                    p.Update_SkidInfo();
                }

                Assert.True(p.DriftCurrent > 0f && p.DriftMax >= p.DriftCurrent);
                int triangleCount = (int)primitiveCount.GetValue(null);
                Assert.True(triangleCount > 0);

                // A slide after a stretch without one starts a new mark: its first frame joins
                // onto nothing.
                p.slide = 0f;
                p.Update_SkidInfo();
                Place(p, 12, 0.5f, 0.8f * p.Specs.MaxSpeed);
                p.slide = 1.2f;
                p.Update_SkidInfo();
                // The new slide's first frame must add no triangles.
                Assert.Equal(triangleCount, (int)primitiveCount.GetValue(null));
            });
        }
    }
}
