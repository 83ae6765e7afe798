/*
 * Drives the menus in the running game, one frame batch at a time. Keys are pushed into MonoGame's
 * private keyboard list and held across frames. Pad buttons and stick moves go straight to
 * Menu3DManager.HandleInput. After each step the tests read the selected item's callback ID, or
 * game state such as settings, textures and the pause flag. The constructor switches trial mode on
 * and makes sure a player pad is bound, so every test starts on RACE in the main menu.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ItemID = StockCar.UI.Menus.ItemID;
using PressOrRelease = Melradex.Utils.Input.PressOrRelease;

namespace StockCar.Tests
{
    /// <summary>
    /// The menus as the player goes through them: keys held on the keyboard stand-in for the pad,
    /// and pad presses handed to Menu3DManager as Input does. Each test ends on the main menu.
    /// </summary>
    [Collection("Game")]
    public class MenusTests
    {
        readonly GameFixture fixture;

        public MenusTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // Trial mode is on for every test here; the trial test relies on it to refuse the
            // second track.
            this.fixture.Run(() => Microsoft.Xna.Framework.GamerServices.Guide.SimulateTrialMode = true);
            // Only the first test run finds no pad bound. It is still on the title screen (focus
            // 0), where Enter binds the keyboard as player one.
            if (!this.fixture.Run(() => Statics.input.PadIndexFound))
            {
                Assert.Equal(0, this.fixture.Run(() => Menu3DManager.Instance.FocusID));
                this.Hold(Keys.Enter);
                Assert.True(this.fixture.Run(() => Statics.input.PadIndexFound && Statics.input.PlayerIndex == PlayerIndex.One));
            }
            Assert.Equal((int)ItemID.MainRace, this.Selected);
        }

        /// <summary>The keys MonoGame reads for Keyboard.GetState (what the window's key events fill).</summary>
        static List<Keys> KeysDown
        {
            // Reflection on the private static list that Keyboard.GetState reads. Adding or
            // removing a key here acts like a key event from the window.
            get { return (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        /// <summary>Holds the key down for two frames, then lets it go for two.</summary>
        void Hold(Keys key)
        {
            this.fixture.Run(() => KeysDown.Add(key));
            // Two frames down, then two up, so the game sees both the press and the release edge.
            // Without the frames in between, a key added and removed in one go could be missed.
            this.fixture.Frames(2);
            this.fixture.Run(() => KeysDown.Remove(key));
            this.fixture.Frames(2);
        }

        void Press(Buttons button)
        {
            this.fixture.Run(() => Menu3DManager.Instance.HandleInput(button, PressOrRelease.Press));
        }

        void Stick(float x, float y)
        {
            this.fixture.Run(() =>
            {
                // The zero vector after the move re-centres the stick. That way the next Stick
                // call counts as a new push, not the same held one.
                Menu3DManager.Instance.HandleInput(new Vector2(x, y));
                Menu3DManager.Instance.HandleInput(Vector2.Zero);
            });
        }

        /// <summary>
        /// Reads the callback ID of the highlighted item, which is how every assertion tells where
        /// the player is.
        /// </summary>
        int Selected { get { return this.fixture.Run(() => Menu3DManager.Instance.CurrentMenuSelectionCallbackID); } }

        [Fact]
        public void TrackListThenRaceSettingsThenBackWithB()
        {
            this.Press(Buttons.A);
            // 1000 is the callback ID of the first entry in the track list.
            Assert.Equal(1000, this.Selected);
            this.Press(Buttons.A);
            Assert.Equal((int)ItemID.RaceLaunch, this.Selected);

            // Down past the separator and START POSITION to LAPS; right changes it, left brings it back.
            int laps = this.fixture.Run(() => RaceLogic.Instance.SettingLapCount.Value);
            this.Stick(0, -1);
            this.Stick(0, -1);
            this.Stick(1, 0);
            // Lap count choices wrap, so one step right from the last choice goes back to 0.
            Assert.Equal((laps + 1) % RaceLogic.LapCountChoices.Count, this.fixture.Run(() => RaceLogic.Instance.SettingLapCount.Value));
            this.Stick(-1, 0);
            Assert.Equal(laps, this.fixture.Run(() => RaceLogic.Instance.SettingLapCount.Value));

            this.Press(Buttons.B);
            Assert.Equal(1000, this.Selected);
            this.Press(Buttons.B);
            Assert.Equal((int)ItemID.MainRace, this.Selected);
            // B on the main menu has nowhere to go back to, and the selection stays on RACE.
            this.Press(Buttons.B);
            Assert.Equal((int)ItemID.MainRace, this.Selected);
        }

        [Fact]
        public void OnlyTheFirstTrackInTrial()
        {
            this.Press(Buttons.A);
            this.Stick(0, -1);
            // One step down in the track list selects 1001, the second track.
            Assert.Equal(1001, this.Selected);
            this.Press(Buttons.A);
            // In trial the second track cannot be taken: A leaves the selection where it was and
            // the race track setting stays 0.
            Assert.Equal(1001, this.Selected);
            Assert.Equal(0, this.fixture.Run(() => RaceLogic.Instance.SettingRaceTrack.Value));
            // Backs out to the main menu so the next test starts where the constructor expects.
            this.Press(Buttons.B);
        }

        [Fact]
        public void ExitThenNoBackToTheMainMenu()
        {
            // Up from the first item goes round to the last: EXIT.
            this.Stick(0, 1);
            Assert.Equal((int)ItemID.MainExit, this.Selected);
            this.Press(Buttons.A);
            Assert.Equal((int)ItemID.ConfirmQuitYes, this.Selected);
            // The quit confirmation shows with the menus in demo mode.
            Assert.True(this.fixture.Run(() => Menu3DManager.Instance.ModeDemo));
            this.Stick(0, -1);
            this.Press(Buttons.A);
            // The other confirmation choice leads back to the main menu with RACE selected.
            Assert.Equal((int)ItemID.MainRace, this.Selected);
        }

        internal static Color[] Pixels(Texture2D texture)
        {
            // GetData fills the whole array, so its length must be exactly width times height.
            Color[] pixels = new Color[texture.Width * texture.Height];
            texture.GetData(pixels);
            return pixels;
        }

        [Fact]
        public void AboutShowsTheSplashAndTextPanelThenBGoesBack()
        {
            // Up from RACE TRACK: EXIT, then ABOUT.
            this.Stick(0, 1);
            this.Stick(0, 1);
            Assert.Equal((int)ItemID.MainAbout, this.Selected);
            this.Press(Buttons.A);
            Assert.Equal((int)ItemID.AboutOK, this.Selected);
            // Ten frames give the panel time to be drawn into the menu texture before its pixels
            // are read.
            this.fixture.Frames(10);
            this.fixture.Run(() =>
            {
                // The panel holds the text (white, brighter than the border) and is drawn 11 items tall.
                Menu3DItem about = (Menu3DItem)typeof(UI.Menus).GetField("aboutItem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Contains(Pixels(about.Texture), c => c.R == 255 && c.G == 255 && c.B == 255);
                // More visible pixels than six items' worth shows the menu texture holds the tall
                // panel, not a single row of items.
                Assert.True(Pixels(Menu3DManager.Instance.Texture).Count(c => c.A > 0) > 6 * Menu3DManager.ItemWidth * Menu3DManager.ItemHeight);
            });
            this.Press(Buttons.B);
            Assert.Equal((int)ItemID.MainRace, this.Selected);
        }

        [Fact]
        public void PaintShopChangesTheColorNumberAndRoofOfThePlayersCar()
        {
            RaceLogic race = RaceLogic.Instance;
            // The player's paint settings are saved here so the end of the test can put them back
            // for later tests.
            float color = this.fixture.Run(() => race.SettingPlayerColor().Value);
            int number = this.fixture.Run(() => race.SettingPlayerNumber().Value), roof = this.fixture.Run(() => race.SettingDecalRoof().Value);
            this.Stick(0, -1);
            this.Stick(0, -1);
            Assert.Equal((int)ItemID.MainPaintShop, this.Selected);
            this.Press(Buttons.A);
            // The paint shop opens after a fade, so the test waits up to 300 frames for it to show
            // and the fade to finish.
            Assert.True(this.fixture.FramesUntil(() => race.GarageOrPaintShop == RaceLogic.GaragePaintShop.PaintShop && !race.PlayingFadeToBlack, 300));
            // COLOR, NUMBER and ROOF, one step right each.
            this.Stick(1, 0);
            this.Stick(0, -1);
            this.Stick(1, 0);
            this.Stick(0, -1);
            this.Stick(1, 0);
            this.fixture.Run(() =>
            {
                Car p = Car.PlayerCar0;
                Assert.NotEqual(color, race.SettingPlayerColor().Value);
                // The number wraps over the number textures, so a step right from the last one
                // gives 0.
                Assert.Equal((number + 1) % CarNumber.Textures.Length, race.SettingPlayerNumber().Value);
                Assert.NotEqual(roof, race.SettingDecalRoof().Value);
                // BodyColor is a private property on Car; its first pixel must be the colour the
                // slider ratio maps to.
                Texture2D body = (Texture2D)typeof(Car).GetProperty("BodyColor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
                Assert.Equal(Menu3DItemChoiceColor.CallbackColor.ColorByRatioStatic(race.SettingPlayerColor().Value), Pixels(body)[0]);
                Assert.Equal(race.SettingPlayerNumber().Value, p.DriverNumber);
                // The garage must show the same number texture object the car now carries.
                Assert.Same(CarNumber.Textures[p.DriverNumber], race.GarageNumber(p.Specs.ID));
            });
            this.Press(Buttons.B);
            // Going back also fades, so the test waits up to 600 frames for the main menu to be
            // shown with the fade over.
            Assert.True(this.fixture.FramesUntil(() => Menu3DManager.Instance.CurrentMenuSelectionCallbackID == (int)ItemID.MainRace
                && !race.PlayingFadeToBlack, 600));
            this.fixture.Run(() =>
            {
                // Restores the paint settings recorded at the start.
                race.SettingPlayerColor().Value = color;
                race.SettingPlayerNumber().Value = number;
                race.SettingDecalRoof().Value = roof;
            });
        }

        [Fact]
        public void PauseAndResumeDuringARace()
        {
            // Three A presses go from RACE to the track list, then to the first track's settings,
            // then to RACE LAUNCH.
            this.Press(Buttons.A);
            this.Press(Buttons.A);
            this.Press(Buttons.A);
            // The race starts after a fade; menus off and the fade over mean the race is live and
            // out of demo mode.
            Assert.True(this.fixture.FramesUntil(() => !Menu3DManager.Instance.Active && !RaceLogic.Instance.PlayingFadeToBlack, 600));
            Assert.False(this.fixture.Run(() => Menu3DManager.Instance.ModeDemo));

            this.Hold(Keys.Space);
            // Space opens the pause menu, which stops gameplay updates.
            Assert.True(this.fixture.Run(() => Menu3DManager.Instance.Active && UI.Menus.FocusIsOnPauseMenu && !MelradexGame.UpdateGameplay));
            this.Hold(Keys.Escape);
            // Escape closes the pause menu and resumes the race.
            Assert.False(this.fixture.Run(() => Menu3DManager.Instance.Active));

            // Back to the main menu: pause, MAIN MENU, and the fade.
            this.Hold(Keys.Space);
            this.Stick(0, -1);
            this.Stick(0, -1);
            // Two steps down the pause menu reach MAIN MENU.
            Assert.Equal((int)ItemID.PauseMainMenu, this.Selected);
            this.Press(Buttons.A);
            Assert.True(this.fixture.FramesUntil(() => Menu3DManager.Instance.CurrentMenuSelectionCallbackID == (int)ItemID.MainRace
                && !RaceLogic.Instance.PlayingFadeToBlack, 600));
        }
    }
}
