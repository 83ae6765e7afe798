using Melradex;
using Melradex.CarTrack;
using Xunit;

namespace StockCar.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        readonly GameFixture fixture;

        public StartTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The start job: the fixture drove Main frame by frame until loading finished (within its
        /// frame limit); the load built the track, the 43 cars and the race logic.
        /// </summary>
        [Fact]
        public void LoadingBuildsTrackCarsAndRace()
        {
            this.fixture.Run(() =>
            {
                Assert.True(MelradexGame.ContentLoadFinished);
                Assert.NotNull(RoadTrack.Instance);
                Assert.Equal(43, Car.Items.Count);
                Assert.NotNull(RaceLogic.Instance);
            });
        }
    }
}
