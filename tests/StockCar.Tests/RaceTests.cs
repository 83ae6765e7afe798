using System.Collections.Generic;
using System.Linq;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;
using Microsoft.Xna.Framework;
using Xunit;

namespace StockCar.Tests
{
    [Collection("Game")]
    public class RaceTests
    {
        readonly GameFixture fixture;

        public RaceTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Waits for the world step the last frame started (the game's own wait).</summary>
        internal static void WaitForWorldStep()
        {
            while (UpdateThread.UpdateWorldWorking) { }
        }

        /// <summary>Back to the demo race behind the title, as the main menu does.</summary>
        void BackToDemo()
        {
            this.fixture.Run(() =>
            {
                WaitForWorldStep();
                Menu3DManager.Instance.Active = true;
                RaceLogic.Instance.StartRaceDemo();
            });
            this.fixture.Frames(2);
            Assert.True(this.fixture.Run(() => Menu3DManager.Instance.ModeDemo));
        }

        /// <summary>The player's inputs: full throttle, steering for the middle of the road ahead.</summary>
        static void DrivePlayer()
        {
            Car p = Car.PlayerCar0;
            Car.DisplayData.CarInfo info = Car.DisplayData.CurrentUpdate.CarInfos[p.ID];
            Vector3 low, top;
            float sharpness;
            RoadTrack.Instance.GetTrackInfoAheadOfUs(info.timingArea, info.timingRatio, 0.6f, out low, out top, out sharpness);
            Vector3 aim = Vector3.Normalize((low + top) / 2f - p.position);
            p.WantedInput.Steer = MathHelper.Clamp(Vector3.Dot(aim, p.right) * 4f, -1f, 1f);
            p.WantedInput.Throttle = 1f;
        }

        static void StartRace(int cautionSetting)
        {
            RaceLogic race = RaceLogic.Instance;
            race.SettingLapCount.Value = 0;
            race.SettingCautionFlags.Value = cautionSetting;
            race.SettingGridPos.Value = 1;
            race.SettingDifficulty.Value = 0;
            race.StartRaceGameplay();
        }

        /// <summary>
        /// A race from the rolling start (grid order from the start position setting, cars
        /// in their lanes) through the laps to the checkered flag, ranks and laps consistent. The
        /// world steps run between frames, as many as the frames would run, so the laps go quickly.
        /// </summary>
        [Fact]
        public void RaceRunsFromTheRollingStartToTheCheckeredFlag()
        {
            this.fixture.Run(() => { WaitForWorldStep(); StartRace(2); });
            this.fixture.Frames(2);
            this.fixture.Run(() =>
            {
                WaitForWorldStep();
                RaceLogic race = RaceLogic.Instance;
                Assert.False(Menu3DManager.Instance.ModeDemo);
                Assert.True(race.RollingStart);
                Assert.Equal(RaceLogic.StartPosChoices[0] - 1, Car.PlayerCar0.Rank);
                Car.DisplayData.CarInfo[] infos = Car.DisplayData.CurrentUpdate.CarInfos;
                for (int r = 0; r < Car.Items.Count; r++)
                {
                    Car c = Car.Items[race.CarAtRank(r)];
                    Assert.Equal(-1, c.Lap);
                    float lane = r % 2 == 0 ? race.RollRatioLow : race.RollRatioHigh;
                    Assert.InRange(c.RatioLow, lane - 0.01f, lane + 0.01f);
                    // Each row stands behind the one before it.
                    if (r >= 2)
                    {
                        Car.DisplayData.CarInfo ahead = infos[race.CarAtRank(r - 2)], me = infos[c.ID];
                        Assert.True(me.timingArea < ahead.timingArea || (me.timingArea == ahead.timingArea && me.timingRatio < ahead.timingRatio));
                    }
                }
            });
            Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.RollingStart, 600));

            int lastLap = -1;
            for (int i = 0; i < 80 && !this.fixture.Run(() => Car.PlayerCar0.FinishedRacingLaps); i++)
            {
                this.fixture.Run(() =>
                {
                    WaitForWorldStep();
                    for (int s = 0; s < 150 && !Car.PlayerCar0.FinishedRacingLaps; s++)
                    {
                        DrivePlayer();
                        UpdateThread.Step();
                        // Laps go up one at a time: 1 after the start line, up to the finish.
                        int lap = Car.PlayerCar0.Lap;
                        Assert.True(lap == lastLap || lap == (lastLap < 0 ? 1 : lastLap + 1), "lap " + lastLap + " then " + lap);
                        lastLap = lap;
                    }
                });
                this.fixture.Frames(1);
            }

            this.fixture.Run(() =>
            {
                WaitForWorldStep();
                RaceLogic race = RaceLogic.Instance;
                Assert.True(Car.PlayerCar0.FinishedRacingLaps);
                Assert.Equal(race.LapCount + 1, Car.PlayerCar0.Lap);
                Assert.True(Car.PlayerCar0.IsBot);
                UpdateThread.Step();
                Assert.True(race.CheckeredFlag.RenderThisFrame);
                // Ranks from where the cars are now.
                race.Update();
                Car.DisplayData.CarInfo[] infos = Car.DisplayData.CurrentUpdate.CarInfos;
                HashSet<int> seen = new HashSet<int>();
                for (int r = 0; r < Car.Items.Count; r++)
                {
                    Car c = Car.Items[race.CarAtRank(r)];
                    Assert.True(seen.Add(c.ID));
                    Assert.Equal(r, c.Rank);
                    Assert.Equal(c.FinishedRacingLaps, c.FinishGap != "--");
                    if (r > 0)
                    {
                        Car ahead = Car.Items[race.CarAtRank(r - 1)];
                        // Finished cars first; the others by lap, area, then ratio.
                        Assert.True(ahead.FinishedRacingLaps || !c.FinishedRacingLaps);
                        Car.DisplayData.CarInfo a = infos[ahead.ID], b = infos[c.ID];
                        if (!c.FinishedRacingLaps && !ahead.FinishedRacingLaps)
                            Assert.True(ahead.Lap > c.Lap || (ahead.Lap == c.Lap && (a.timingArea > b.timingArea
                                || (a.timingArea == b.timingArea && a.timingRatio >= b.timingRatio))));
                    }
                }
                Assert.StartsWith(Car.PlayerCar0.Rank == 0 ? "" : "+", Car.PlayerCar0.FinishGap);
            });

            // The finished cars drive on over the line; their finish times stay those of their finish.
            this.fixture.Run(() =>
            {
                RaceLogic race = RaceLogic.Instance;
                string winner = Car.Items[race.CarAtRank(0)].FinishGap;
                int half = RoadTrack.Instance.AreaCount / 2;
                Dictionary<Car, int> crossing = Car.Items.Where(c => c.FinishedRacingLaps).ToDictionary(c => c, c => c.area);
                for (int s = 0; s < 20000 && crossing.Count > 0; s++)
                {
                    UpdateThread.Step();
                    foreach (Car c in crossing.Keys.ToList())
                        if (crossing[c] > half && c.area < half)
                            crossing.Remove(c);
                        else
                            crossing[c] = c.area;
                }
                Assert.Empty(crossing);
                Assert.Equal(winner, Car.Items[race.CarAtRank(0)].FinishGap);
                double previous = 0d;
                for (int r = 0; r < Car.Items.Count && Car.Items[race.CarAtRank(r)].FinishedRacingLaps; r++)
                {
                    string gap = Car.Items[race.CarAtRank(r)].FinishGap;
                    Assert.Equal(r > 0, gap.StartsWith("+"));
                    double seconds = r > 0 ? double.Parse(gap.Substring(1)) : 0d;
                    Assert.True(seconds >= previous, "rank " + r + " " + gap);
                    previous = seconds;
                }
            });
            this.BackToDemo();
        }

        /// <summary>
        /// The chase camera: each drawn frame's camera sits at the Chase1 offset from the player's
        /// car as that frame draws it, also at the speed of the rolling start.
        /// </summary>
        [Fact]
        public void TheChaseCameraOfADrawnFrameSitsAtTheChase1OffsetFromThePlayersCar()
        {
            this.fixture.Run(() => { WaitForWorldStep(); StartRace(2); });
            Assert.True(this.fixture.FramesUntil(() => Car.PlayerCar0.SpeedRatio > 0.5f, 600));
            this.fixture.Run(() =>
            {
                WaitForWorldStep();
                Car p = Car.PlayerCar0;
                Matrix world = Car.DisplayData.CurrentDraw.WorldNotSuspended[p.ID];
                Vector3 chase = p.Specs.CamChase1Pos;
                Vector3 expected = world.Translation + world.Up * chase.Y - world.Forward * chase.Z;
                Assert.InRange(Vector3.Distance(expected, MelradexGame.Instance.Camera.Pos), 0f, chase.Length() * 0.05f);
            });
            this.BackToDemo();
        }

        /// <summary>
        /// The caution: the player's car stopping while the car ahead races on brings the yellow
        /// flag, then a rolling restart with every car on the player's lap.
        /// </summary>
        [Fact]
        public void StoppingBehindAFasterCarBringsTheCautionAndARollingRestart()
        {
            this.fixture.Run(() => { WaitForWorldStep(); StartRace(0); });
            Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.RollingStart, 600));
            int lap = 0;
            Assert.True(this.fixture.FramesUntil(() =>
            {
                WaitForWorldStep();
                Car.PlayerCar0.WantedInput.Throttle = 0f;
                Car.PlayerCar0.WantedInput.Brakes = 1f;
                lap = Car.PlayerCar0.Lap;
                return RaceLogic.Instance.CautionFlagOut;
            }, 600));
            Assert.True(this.fixture.FramesUntil(() => RaceLogic.Instance.RollingStart, 900));
            this.fixture.Run(() =>
            {
                WaitForWorldStep();
                Assert.False(RaceLogic.Instance.CautionFlagOut);
                Assert.All(Car.Items, c => Assert.Equal(lap, c.Lap));
            });
            this.BackToDemo();
        }
    }
}
