using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;
using ItemID = StockCar.UI.Menus.ItemID;

namespace StockCar.Tests
{
    /// <summary>
    /// Saving and loading, unlocking cars, the garage and the trial rules, through the game's own
    /// code. The save file goes to a temporary folder (XDG_CONFIG_HOME), and the trial stand-in is
    /// put back to trial after each test.
    /// </summary>
    [Collection("Game")]
    public class SaveTrialTests : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        readonly GameFixture fixture;
        readonly string folder = Path.Combine(Path.GetTempPath(), "stockcar-save-" + Guid.NewGuid().ToString("N"));
        readonly string configHome = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly int titleFocus;

        public SaveTrialTests(GameFixture fixture)
        {
            this.fixture = fixture;
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.folder);
            Storage.Initialize("save-data");
            this.titleFocus = fixture.Run(() => Menu3DManager.Instance.FocusID);
        }

        public void Dispose()
        {
            Guide.SimulateTrialMode = true;
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.configHome);
            Storage.Initialize("save-data");
            if (Directory.Exists(this.folder))
                Directory.Delete(this.folder, true);
        }

        string SaveFile { get { return Path.Combine(this.folder, "StockCar", "save-data.sav"); } }

        /// <summary>SaveLoad.Save writes on its own thread: waits until it has.</summary>
        void SaveAndWait()
        {
            FieldInfo saving = typeof(SaveLoad).GetField("saving", Private);
            if (File.Exists(this.SaveFile))
                File.Delete(this.SaveFile);
            SaveLoad.Save();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(this.SaveFile) && !(bool)saving.GetValue(null), 5000));
        }

        static void Activate(int itemID)
        {
            typeof(UI.Menus).GetMethod("ItemActivatedCallback", Private).Invoke(null, new object[] { itemID });
        }

        /// <summary>What the fade after GARAGE in the main menu calls.</summary>
        static void CallGarage()
        {
            typeof(UI.Menus).GetMethod("CallGarage", Private).Invoke(null, null);
        }

        static int MenuID(string name)
        {
            return (int)typeof(UI.Menus).GetField(name, Private).GetValue(null);
        }

        /// <summary>Back to the title screen the fixture leaves the game on, with the first car.</summary>
        void BackToTitle()
        {
            this.fixture.Run(() =>
            {
                RaceLogic.Instance.JustUnlockedCar = null;
                UI.Menus.CallMainMenuAfterTransition();
                Garage.ValidatedChoice(0);
                Menu3DManager.Instance.ChangeFocus(this.titleFocus);
            });
            this.fixture.Frames(2);
        }

        [Fact]
        public void SettingsPaintAndUnlockedCarsComeBackOnLoad()
        {
            Guide.SimulateTrialMode = false;
            this.fixture.Run(() =>
            {
                RaceLogic race = RaceLogic.Instance;
                byte[] progression = Progression.Instance.SaveData, settings = race.SaveDataSettings, paint = race.SaveDataPaintCustoms;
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
                    race.ResetWithLoadData(new byte[5], new byte[paint.Length]);

                    SaveLoad.Load();
                    Assert.False(Progression.Instance.IsLocked(3));
                    Assert.True(Progression.Instance.IsLocked(2));
                    Assert.Equal(3, Garage.Choice);
                    Assert.Equal(3, Car.PlayerCar0.Specs.ID);
                    Assert.Equal(new[] { 3, 1, 2, 4 }, new[] { race.SettingGridPos.Value, race.SettingCautionFlags.Value, race.SettingDifficulty.Value, race.SettingLapCount.Value });
                    Assert.Equal(42, race.SettingPlayerNumber().Value);
                    Assert.Equal(5, race.SettingDecalRoof().Value);
                    Assert.Equal(0.5f, race.SettingPlayerColor().Value);
                }
                finally
                {
                    Progression.Instance.ResetWithLoadData(progression);
                    race.ResetWithLoadData(settings, paint);
                }
            });
        }

        [Fact]
        public void WinningWithTheChallengeSettingsUnlocksTheCarAndOpensThePaintShopWithIt()
        {
            Guide.SimulateTrialMode = false;
            byte[] progression = this.fixture.Run(() => Progression.Instance.SaveData);
            try
            {
                // UNLOCK then UNLOCK CHALLENGE on the second car starts its race.
                this.fixture.Run(() =>
                {
                    CallGarage();
                    Activate((int)ItemID.GarageNext);
                    Activate((int)ItemID.GarageUseThisCar);
                    Assert.Equal(MenuID("IDConfirmLaunchChallenge"), Menu3DManager.Instance.FocusID);
                    Activate((int)ItemID.ConfirmChallengeYes);
                });
                Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.PlayingFadeToBlack && !Menu3DManager.Instance.Active, 300));

                this.fixture.Run(() =>
                {
                    // A first place with another setting unlocks nothing.
                    RaceLogic.Instance.SettingDifficulty.Value++;
                    Assert.Null(Progression.Instance.CheckNewCarJustUnlocked());
                    RaceLogic.Instance.SettingDifficulty.Value--;
                    Assert.True(Progression.Instance.IsLocked(1));

                    Assert.Equal(1, Progression.Instance.CheckNewCarJustUnlocked());
                    Assert.False(Progression.Instance.IsLocked(1));
                });
                Assert.True(SpinWait.SpinUntil(() => File.Exists(this.SaveFile), 5000));

                // After the results, the paint shop opens with the new car.
                this.fixture.Run(() =>
                {
                    RaceLogic.Instance.JustUnlockedCar = 1;
                    UI.Menus.CallMainMenuAfterTransition();
                    Assert.Equal(1, Garage.Choice);
                    Assert.Equal(1, Car.PlayerCar0.Specs.ID);
                    Assert.Equal(MenuID("IDPaintShop"), Menu3DManager.Instance.FocusID);
                    Assert.Null(RaceLogic.Instance.JustUnlockedCar);
                });
            }
            finally
            {
                this.fixture.Run(() => Progression.Instance.ResetWithLoadData(progression));
                this.BackToTitle();
            }
        }

        [Fact]
        public void TrialSavesNothingAndRefusesLaterCarsAndTracks()
        {
            try
            {
                this.fixture.Run(() =>
                {
                    SaveLoad.Save();
                    Thread.Sleep(200);
                    Assert.False(Directory.Exists(this.folder));

                    Menu3DManager.Instance.ChangeFocus(MenuID("IDChooseTrack"));
                    Activate(1001);
                    Assert.Equal(MenuID("IDChooseTrack"), Menu3DManager.Instance.FocusID);
                    Activate(1000);
                    Assert.Equal(MenuID("IDRace"), Menu3DManager.Instance.FocusID);

                    CallGarage();
                    Activate((int)ItemID.GarageNext);
                    Activate((int)ItemID.GarageNext);
                    Activate((int)ItemID.GarageUseThisCar);
                    Assert.Equal(MenuID("IDGarage"), Menu3DManager.Instance.FocusID);
                    Activate((int)ItemID.GaragePrevious);
                    Activate((int)ItemID.GarageUseThisCar);
                    Assert.Equal(MenuID("IDConfirmLaunchChallenge"), Menu3DManager.Instance.FocusID);
                });
            }
            finally
            {
                this.BackToTitle();
            }
        }

        [Fact]
        public void GarageShowsTheModelsOnTheStandAndUseThisCarMakesItThePlayers()
        {
            byte[] progression = this.fixture.Run(() => Progression.Instance.SaveData);
            try
            {
                this.fixture.Run(() =>
                {
                    Progression.Instance.ResetWithLoadData(new byte[] { 1, 0, 0, 1, 0, 0, 0, 0 });
                    CallGarage();
                    Activate((int)ItemID.GaragePrevious);
                    Assert.Equal(7, Car.PlayerCar0.Specs.ID);
                    Assert.Equal(0, Garage.Choice);
                });
                // Leaving without taking it puts the player's car back.
                this.fixture.Run(() => Menu3DManager.Instance.HandleInput(Microsoft.Xna.Framework.Input.Buttons.B, Utils.Input.PressOrRelease.Press));
                Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.ShowingGarageOrPaintShop && Car.PlayerCar0.Specs.ID == 0, 300));

                this.fixture.Run(() =>
                {
                    CallGarage();
                    for (int i = 0; i < 3; i++)
                        Activate((int)ItemID.GarageNext);
                    CarIcons.PlayerIconMustBeRedrawn = false;
                    Activate((int)ItemID.GarageUseThisCar);
                    Assert.Equal(3, Garage.Choice);
                    Assert.True(CarIcons.PlayerIconMustBeRedrawn);
                });
                Assert.True(this.fixture.FramesUntil(() => !RaceLogic.Instance.ShowingGarageOrPaintShop && Menu3DManager.Instance.FocusID == MenuID("IDMain"), 300));
                Assert.Equal(3, this.fixture.Run(() => Car.PlayerCar0.Specs.ID));
            }
            finally
            {
                this.fixture.Run(() => Progression.Instance.ResetWithLoadData(progression));
                this.BackToTitle();
            }
        }
    }
}
