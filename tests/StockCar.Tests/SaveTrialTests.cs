/*
 * Tests saving and loading, car unlocks, the garage and trial rules by calling the game's own
 * code, often through reflection on private members of UI.Menus and SaveLoad. Each instance points
 * XDG_CONFIG_HOME at its own temporary folder and re-initialises Storage, so saves land in a fresh
 * place. It also records the progression and title focus and resets progression to a new player's.
 * Dispose undoes all of this in reverse: progression, menus, garage choice and focus first, then
 * trial mode, the environment variable and Storage, and last the folder. Menu actions are
 * triggered with Activate, which calls the item callback directly instead of navigating to the
 * item.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ItemID = StockCar.UI.Menus.ItemID;

namespace StockCar.Tests
{
    /// <summary>
    /// Saving and loading, unlocking cars, the garage and the trial rules, through the game's own
    /// code. Each test starts as a new player (only the first car, unlocked and taken) with the
    /// save file in a temporary folder (XDG_CONFIG_HOME); afterwards the unlocked cars, the trial
    /// stand-in and the title screen are put back.
    /// </summary>
    [Collection("Game")]
    public class SaveTrialTests : IDisposable
    {
        /// <summary>
        /// Binding flags for the private static members of UI.Menus and SaveLoad read by
        /// reflection.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        readonly GameFixture fixture;
        /// <summary>
        /// A new GUID per test instance, so no two tests share or inherit a save folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "stockcar-save-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read once, before the constructor changes it, so Dispose can put the original value
        /// back.
        /// </summary>
        readonly string configHome = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly int titleFocus;
        readonly byte[] progression;

        public SaveTrialTests(GameFixture fixture)
        {
            this.fixture = fixture;
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.folder);
            // Storage is re-initialised so it picks up the new XDG_CONFIG_HOME.
            Storage.Initialize("save-data");
            this.titleFocus = fixture.Run(() => Menu3DManager.Instance.FocusID);
            // The current progression bytes, given back to ResetWithLoadData in Dispose.
            this.progression = fixture.Run(() => Progression.Instance.SaveData);
            fixture.Run(() =>
            {
                Progression.Instance.ResetWithLoadData(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
                // Makes the first car the player's chosen car, matching the reset progression.
                Garage.ValidatedChoice(0);
            });
        }

        public void Dispose()
        {
            this.fixture.Run(() =>
            {
                Progression.Instance.ResetWithLoadData(this.progression);
                RaceLogic.Instance.JustUnlockedCar = null;
                // Returns to the main menu, with JustUnlockedCar already cleared so the paint shop
                // is not opened.
                UI.Menus.CallMainMenuAfterTransition();
                Garage.ValidatedChoice(0);
                Menu3DManager.Instance.ChangeFocus(this.titleFocus);
            });
            // Two frames let the game apply the focus and menu changes before trial mode and
            // storage change under it.
            this.fixture.Frames(2);
            // MenusTests expect trial mode, so it is switched back on for them.
            Guide.SimulateTrialMode = true;
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.configHome);
            Storage.Initialize("save-data");
            if (Directory.Exists(this.folder))
                Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// The path Storage builds under the folder: a StockCar subfolder holding save-data.sav.
        /// </summary>
        string SaveFile { get { return Path.Combine(this.folder, "StockCar", "save-data.sav"); } }

        /// <summary>SaveLoad.Save writes on its own thread: waits until it has.</summary>
        void SaveAndWait()
        {
            FieldInfo saving = typeof(SaveLoad).GetField("saving", Private);
            // Deleting any earlier file first means that finding the file afterwards proves this
            // save wrote it.
            if (File.Exists(this.SaveFile))
                File.Delete(this.SaveFile);
            SaveLoad.Save();
            // Waits up to 5000 ms until the file exists and the private saving flag is false, so
            // the writer thread has finished.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(this.SaveFile) && !(bool)saving.GetValue(null), 5000));
        }

        static void Activate(int itemID)
        {
            // Calls the private item callback with the given ID, as the menu would on A, without
            // moving the selection there.
            typeof(UI.Menus).GetMethod("ItemActivatedCallback", Private).Invoke(null, new object[] { itemID });
        }

        /// <summary>What the fade after GARAGE in the main menu calls.</summary>
        static void CallGarage()
        {
            typeof(UI.Menus).GetMethod("CallGarage", Private).Invoke(null, null);
        }

        /// <summary>The "MY CAR" icon's pixels.</summary>
        static Color[] PlayerIcon()
        {
            // X of PlayerCarIDs is the ID whose icon shows the player's own car.
            return MenusTests.Pixels(CarIcons.Instance.Texture(Car.PlayerCarIDs.X));
        }

        static int MenuID(string name)
        {
            // Menu focus IDs are private static int fields of UI.Menus, read here by name.
            return (int)typeof(UI.Menus).GetField(name, Private).GetValue(null);
        }

        [Fact]
        public void SettingsPaintAndUnlockedCarsComeBackOnLoad()
        {
            // Trial mode saves nothing, so it is switched off here.
            Guide.SimulateTrialMode = false;
            this.fixture.Run(() =>
            {
                RaceLogic race = RaceLogic.Instance;
                // Kept so the finally block can restore the live settings and paint even if an
                // assertion fails.
                byte[] settings = race.SaveDataSettings, paint = race.SaveDataPaintCustoms;
                try
                {
                    Progression.Instance.ResetWithLoadData(new byte[] { 1, 0, 0, 1, 0, 0, 0, 0 });
                    Garage.ValidatedChoice(3);
                    race.SettingGridPos.Value = 3;
                    race.SettingCautionFlags.Value = 1;
                    race.SettingDifficulty.Value = 2;
                    race.SettingLapCount.Value = 4;
                    race.SettingPlayerNumber().Value = 42;
                    race.SettingDecalRoof().Value = 5;
                    race.SettingPlayerColor().Value = 0.5f;
                    this.SaveAndWait();

                    // What a new start has before loading.
                    Progression.Instance.ResetWithLoadData(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
                    // Zeroed arrays of the right sizes stand for a start with no settings, so only
                    // Load can bring the values back.
                    race.ResetWithLoadData(new byte[RaceLogic.SizeOfSettingsInBytes], new byte[paint.Length]);

                    SaveLoad.Load();
                    Assert.False(Progression.Instance.IsLocked(3));
                    Assert.True(Progression.Instance.IsLocked(2));
                    Assert.Equal(3, Garage.Choice);
                    // The values are checked in the order they were set: grid position 3, caution
                    // flags 1, difficulty 2, laps 4.
                    Assert.Equal(new[] { 3, 1, 2, 4 }, new[] { race.SettingGridPos.Value, race.SettingCautionFlags.Value, race.SettingDifficulty.Value, race.SettingLapCount.Value });
                    Assert.Equal(42, race.SettingPlayerNumber().Value);
                    Assert.Equal(5, race.SettingDecalRoof().Value);
                    Assert.Equal(0.5f, race.SettingPlayerColor().Value);
                }
                finally
                {
                    race.ResetWithLoadData(settings, paint);
                }
            });
        }

        [Fact]
        public void ASaveAskedForTwiceRunsOnceAndAFailedSaveLetsTheNextOneWrite()
        {
            Guide.SimulateTrialMode = false;
            FieldInfo saving = typeof(SaveLoad).GetField("saving", Private), thread = typeof(SaveLoad).GetField("thread", Private);
            // A file where the save folder goes makes the save fail.
            Directory.CreateDirectory(this.folder);
            // A file named StockCar takes the place of the save folder, so every save in the loop
            // fails.
            File.WriteAllText(Path.Combine(this.folder, "StockCar"), "");
            // The second save is asked for before or after the first thread takes up its work.
            for (int i = 0; i < 20; i++)
            {
                object first;
                // Both saves are asked for while this thread holds the lock on typeof(Storage).
                // The second call must keep the same object in the thread field rather than start
                // another save.
                lock (typeof(Storage))
                {
                    SaveLoad.Save();
                    first = thread.GetValue(null);
                    SaveLoad.Save();
                    Assert.Same(first, thread.GetValue(null));
                }
                // The worker Thread sits in a private instance field of that object; waiting on it
                // shows each failed save ends and clears the saving flag.
                Thread worker = (Thread)first.GetType().GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(first);
                Assert.True(SpinWait.SpinUntil(() => !worker.IsAlive && !(bool)saving.GetValue(null), 5000));
            }

            File.Delete(Path.Combine(this.folder, "StockCar"));
            // With the blocking file gone, a save must now write, so an earlier failure has not
            // left the saving flag stuck.
            this.SaveAndWait();
        }

        [Fact]
        public void WinningWithTheChallengeSettingsUnlocksTheCarAndOpensThePaintShopWithIt()
        {
            Guide.SimulateTrialMode = false;
            // UNLOCK then UNLOCK CHALLENGE on the second car starts its race.
            this.fixture.Run(() =>
            {
                CallGarage();
                // GarageNext from the first car shows the second (ID 1). On this locked car, USE
                // THIS CAR asks to confirm the unlock challenge.
                Activate((int)ItemID.GarageNext);
                Activate((int)ItemID.GarageUseThisCar);
                Assert.Equal(MenuID("IDConfirmLaunchChallenge"), Menu3DManager.Instance.FocusID);
                Activate((int)ItemID.ConfirmChallengeYes);
            });
            // The challenge race starts after a fade; waits up to 300 frames for it to be running
            // with the menus off.
            Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.PlayingFadeToBlack && !Menu3DManager.Instance.Active, 300));

            this.fixture.Run(() =>
            {
                // A first place with another setting unlocks nothing.
                RaceLogic.Instance.SettingDifficulty.Value++;
                Assert.Null(Progression.Instance.CheckNewCarJustUnlocked());
                RaceLogic.Instance.SettingDifficulty.Value--;
                Assert.True(Progression.Instance.IsLocked(1));

                // With the difficulty back, the check returns car 1 and unlocks it.
                Assert.Equal(1, Progression.Instance.CheckNewCarJustUnlocked());
                Assert.False(Progression.Instance.IsLocked(1));
            });
            // Unlocking writes a save, which the test waits up to 5000 ms to see on disk.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(this.SaveFile), 5000));

            // After the results, the paint shop opens with the new car.
            this.fixture.Run(() =>
            {
                RaceLogic.Instance.JustUnlockedCar = 1;
                // With JustUnlockedCar set, the return to the menus opens the paint shop instead
                // of the main menu, and clears the field.
                UI.Menus.CallMainMenuAfterTransition();
                Assert.Equal(MenuID("IDPaintShop"), Menu3DManager.Instance.FocusID);
                Assert.Null(RaceLogic.Instance.JustUnlockedCar);
            });
            // One frame lets the game swap the player's car to the new one.
            this.fixture.Frames(1);
            Assert.Equal(1, this.fixture.Run(() => Car.PlayerCar0.Specs.ID));
        }

        [Fact]
        public void TrialSavesNothingAndRefusesLaterCarsAndTracks()
        {
            this.fixture.Run(() =>
            {
                SaveLoad.Save();
                // The sleep gives a save thread, had one started, time to create the folder before
                // the check.
                Thread.Sleep(200);
                Assert.False(Directory.Exists(this.folder));

                Menu3DManager.Instance.ChangeFocus(MenuID("IDChooseTrack"));
                // The second track (1001) is refused in trial and focus stays in the track list,
                // while the first (1000) goes on to the race settings.
                Activate(1001);
                Assert.Equal(MenuID("IDChooseTrack"), Menu3DManager.Instance.FocusID);
                Activate(1000);
                Assert.Equal(MenuID("IDRace"), Menu3DManager.Instance.FocusID);

                CallGarage();
                Activate((int)ItemID.GarageNext);
                Activate((int)ItemID.GarageNext);
                // Two steps on from the first car, USE THIS CAR keeps the garage open; one step
                // back, the next car asks to confirm its challenge.
                Activate((int)ItemID.GarageUseThisCar);
                Assert.Equal(MenuID("IDGarage"), Menu3DManager.Instance.FocusID);
                Activate((int)ItemID.GaragePrevious);
                Activate((int)ItemID.GarageUseThisCar);
                Assert.Equal(MenuID("IDConfirmLaunchChallenge"), Menu3DManager.Instance.FocusID);
            });
        }

        [Fact]
        public void GarageShowsTheModelsOnTheStandAndUseThisCarMakesItThePlayers()
        {
            this.fixture.Run(() =>
            {
                Progression.Instance.ResetWithLoadData(new byte[] { 1, 0, 0, 1, 0, 0, 0, 0 });
                CallGarage();
                // GaragePrevious from the first car wraps to the last model, which the stand shows
                // as the player's car after a frame.
                Activate((int)ItemID.GaragePrevious);
            });
            this.fixture.Frames(1);
            Assert.Equal(Car.NumberOfDifferentCarModels - 1, this.fixture.Run(() => Car.PlayerCar0.Specs.ID));

            // Leaving without taking it puts the player's car back.
            this.fixture.Run(() => Menu3DManager.Instance.HandleInput(Buttons.B, Utils.Input.PressOrRelease.Press));
            // B leaves the garage without taking the car; waits up to 300 frames until the garage
            // is gone and car 0 is back.
            Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.ShowingGarageOrPaintShop && Car.PlayerCar0.Specs.ID == 0, 300));
            // The icon before choosing, compared with the one after taking car 3.
            Color[] icon = this.fixture.Run(() => PlayerIcon());

            this.fixture.Run(() =>
            {
                CallGarage();
                // Three steps on from car 0 give car 3, which this progression leaves unlocked, so
                // USE THIS CAR takes it and goes back to the main menu.
                for (int i = 0; i < 3; i++)
                    Activate((int)ItemID.GarageNext);
                Activate((int)ItemID.GarageUseThisCar);
            });
            Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.ShowingGarageOrPaintShop && Menu3DManager.Instance.FocusID == MenuID("IDMain"), 300));
            Assert.Equal(3, this.fixture.Run(() => Car.PlayerCar0.Specs.ID));
            Assert.NotEqual(icon, this.fixture.Run(() => PlayerIcon()));
        }
    }
}
