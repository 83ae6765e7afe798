/*
 * Checks the race HUD and the car drawing inside the running game, through the shared fixture. The
 * first test steps frames until the counter tower's order matches the race ranks, then bounds the
 * tower's lap count. The second fills its own display buffer with a hand-built camera and car
 * layout, then checks which cars are culled, drawn in low poly, or given full wheels.
 */
using System.Linq;
using Melradex.CarTrack;
using Microsoft.Xna.Framework;
using Xunit;

namespace StockCar.Tests
{
    [Collection("Game")]
    public class HudTests
    {
        readonly GameFixture fixture;

        public HudTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TowerFollowsTheRaceOrderAndNeverShowsALapPastTheRace()
        {
            // Read between world steps: the step reorders the ranks, the next frame copies them.
            Assert.True(this.fixture.FramesUntil(() =>
            {
                // Spins until the world step has finished, so the ranks are never compared in the
                // middle of a reorder.
                while (UpdateThread.UpdateWorldWorking) { }
                return Enumerable.Range(0, Car.Items.Count).All(r => CounterTower.Instance.SortedIndexes[r] == RaceLogic.Instance.CarAtRank(r));
            }, 60));
            // The tower's lap may be any value up to the race's lap count, but never above it.
            this.fixture.Run(() => Assert.InRange(CounterTower.Instance.LapCount, int.MinValue, RaceLogic.Instance.LapCount));
        }

        [Fact]
        public void FarCarIsLowPolyAndCarBehindTheCameraIsNotDrawn()
        {
            this.fixture.Run(() =>
            {
                while (UpdateThread.UpdateWorldWorking) { }
                int n = Car.Items.Count;
                Car.DisplayData.Buffer buffer = new Car.DisplayData.Buffer(n, Car.NumberOfDifferentCarModels);
                // The camera at the origin looks down -Z: car 1 far ahead, car 2 behind, the others just ahead.
                buffer.CamInfo.Frustum = new BoundingFrustum(Matrix.CreateLookAt(Vector3.Zero, Vector3.Forward, Vector3.Up)
                    * Matrix.CreatePerspectiveFieldOfView(1.2f, 16f / 9f, 0.01f, 600f));
                for (int i = 0; i < n; i++)
                {
                    // Forward is -Z, so car 1 sits 50 units ahead, car 2 sits at +3 behind the
                    // camera, and the rest sit 1 unit ahead. This needs at least three cars.
                    buffer.Positions[i] = Vector3.Forward * (i == 1 ? 50 : i == 2 ? -3 : 1);
                    buffer.WorldSuspended[i] = buffer.WorldNotSuspended[i] = Matrix.CreateTranslation(buffer.Positions[i]);
                }

                Car.FillDisplayBuffer(buffer);

                Assert.True(buffer.IsVisible[0] && !buffer.IsFarAwayLowPoly[0]);
                Assert.True(buffer.IsVisible[1] && buffer.IsFarAwayLowPoly[1]);
                Assert.False(buffer.IsVisible[2]);
                // Only car 1 is far away, so it gets the four low-poly wheels. The n - 2 near
                // visible cars get four full wheels each, and the hidden car 2 gets none.
                Assert.Equal(4, buffer.WheelLowPoly.Worlds.Count);
                Assert.Equal(4 * (n - 2), buffer.Wheel.Worlds.Count);
            });
        }
    }
}
