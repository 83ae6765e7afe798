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
        /// Loading: the fixture drove Main frame by frame until loading finished (within its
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

        /// <summary>
        /// A transition runs to 1 over its time once shown and back to 0 once hidden, in frames of
        /// the game's loop (gameplay runs in the demo race, so a paused-with-gameplay one moves too).
        /// </summary>
        [Fact]
        public void TransitionFollowsShownOverItsTime()
        {
            ObjDrawUpdateWithTransition t = this.fixture.Run(() => new ObjDrawUpdateWithTransition(0.2f, false, true, false));
            double shownAt = this.fixture.Run(() => { t.Shown = true; return MelradexGame.gameTime.TotalGameTime.TotalSeconds; });
            Assert.True(this.fixture.FramesUntil(() => t.Transition == 1f, 30));
            Assert.InRange(this.fixture.Run(() => MelradexGame.gameTime.TotalGameTime.TotalSeconds) - shownAt, 0.19d, 1d);
            this.fixture.Run(() => t.Shown = false);
            Assert.True(this.fixture.FramesUntil(() => t.Transition == 0f, 30));
        }

        /// <summary>A flag's transition hides itself once shown for its lifetime, and can be shown again.</summary>
        [Fact]
        public void AutoHideTransitionHidesAfterItsLifetime()
        {
            ObjDrawUpdateWithTransitionAutoHide t = this.fixture.Run(() => new ObjDrawUpdateWithTransitionAutoHide(0.1f, 0.5d));
            this.fixture.Run(() => t.Shown = true);
            Assert.True(this.fixture.FramesUntil(() => t.Transition == 1f, 30));
            Assert.True(this.fixture.FramesUntil(() => !t.Shown, 30));
            Assert.True(this.fixture.FramesUntil(() => t.Transition == 0f, 30));
            this.fixture.Run(() => t.ForceResetWithoutTransition(true));
            Assert.Equal(1f, this.fixture.Run(() => t.Transition));
        }
    }
}
