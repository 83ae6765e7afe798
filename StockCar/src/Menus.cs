/*
 * Draws the fixed-resolution 2D HUD over the race and builds and drives the 3D menu system around
 * it. UI.LoadContent and UI.Menus.LoadContent must run before any draw or update, because they
 * create the transition objects, load the textures and assign every menu ID. Each frame,
 * Menus.Update sets the visibility of indicators and prompts and may start a fade-to-black.
 * ItemActivatedCallback, registered with the menu manager, turns an activated item ID into a focus
 * change or into a fade whose completion callback (CallMainMenuAfterTransition,
 * CallShowResultsMenu, CallGarage and others) switches menus and race state. State is shared
 * through the static menu IDs, the indicator callbacks and the RaceLogic singleton's flags.
 */
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Menus3D = Melradex.Menus3D;
using CarTrack = Melradex.CarTrack;
using RaceLogic = Melradex.CarTrack.RaceLogic;

namespace StockCar
{
    public class UI
    {
        /// <summary>
        /// Shorthand for the shared SpriteBatch; every draw method here wraps its calls in a single
        /// Begin/End pair.
        /// </summary>
        static SpriteBatch SB { get { return Melradex.MelradexGame.Draw2D.SpriteBatch; } }

        /// <summary>
        /// Virtual UI resolution, passed to Menu3DManager.LoadContent and used to place the game
        /// logo.
        /// </summary>
        public static readonly Point UISize = new Point(1920, 1080);

        /// <summary>
        /// Slides the HUD elements in and out. Its Transition value is the lerp factor in
        /// DrawFixedResolution: at 0 each element sits off screen, and at 1 it is in its final
        /// place. Null until LoadContent runs.
        /// </summary>
        public static Melradex.ObjDrawUpdateWithTransition GameplayUItransition = null;

        /// <summary>
        /// 8 minutes minus 30 seconds gives 450 seconds of total game time, after which the trial
        /// upsell appears.
        /// </summary>
        static readonly double upsellStartTime = (System.TimeSpan.FromMinutes(8) - System.TimeSpan.FromSeconds(30)).TotalSeconds;

        /// <summary>
        /// Both upsell textures stay null until LoadContent; they are only drawn once ShowingUpSell
        /// is true.
        /// </summary>
        static Texture2D Upsell = null;
        static Texture2D UpsellPrompt = null;

        public static void LoadContent()
        {
            // The HUD transition is created here, before DrawFixedResolution reads it, so
            // LoadContent has to be called first.
            GameplayUItransition = new Melradex.ObjDrawUpdateWithTransition(0.2f, false, true, false);
            // PauseWithGameplay is set to false, so this transition is not tied to the gameplay
            // pause state.
            GameplayUItransition.PauseWithGameplay = false;

            // Full-screen upsell image and, separately, the purchase prompt that is shown only
            // when the player can buy.
            Upsell = Melradex.MelradexGame.ContentManager.Load<Texture2D>(@"Textures/upsell");
            UpsellPrompt = Melradex.MelradexGame.ContentManager.Load<Texture2D>(@"Textures/upsellPurchasePrompt");
        }

        public static void DrawDebug(GameTime gameTime)
        {
            // BackToFront sorting with NonPremultiplied blending; this overlay uses its own
            // Begin/End pair, independent of DrawFixedResolution.
            SB.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);

            // Load stats are shown only until both the avatar crowd and the car numbers report
            // Ready. The ratio is truncated, not rounded: 0.567 shows as 56%.
            if (!Melradex.CarTrack.AvatarCrowd.Ready || !Melradex.CarTrack.CarNumber.Ready)
            {
                Melradex.MelradexGame.Draw2D.DrawString("AVATAR CROWD " + (int)(Melradex.CarTrack.AvatarCrowd.ReadyRatio * 100) + "%",
                    new Vector2(1300, 200), Color.White);
                // Bytes divided by 1024*1024 give megabytes to two decimals. Passing false means
                // the measurement does not force a collection.
                Melradex.MelradexGame.Draw2D.DrawString("MEM TOTAL " + (System.GC.GetTotalMemory(false) / (1024.0f * 1024.0f)).ToString("0.00") + " MB",
                    new Vector2(1300, 250), Color.White);
            }

            // Shows the current loading step in red, scaled horizontally by 1 and vertically by
            // 0.4, until content loading has finished.
            if (!Melradex.MelradexGame.ContentLoadFinished)
            {
                Melradex.MelradexGame.Draw2D.DrawString("LOADING " + Melradex.MelradexGame.ContentLoadString,
                    new Vector2(200, 50), Color.Red, new Vector2(1.0f, 0.4f));
            }

            SB.End();
        }

        /// <summary>
        /// True only if every condition holds: a pad index was found; no fade is playing; the menus
        /// are inactive or focused on the pause menu; the player car has not finished, or the
        /// checkered flag renders this frame; and no message is playing during a rolling start.
        /// </summary>
        public static bool GameplayIndicatorsShown
        {
            get
            {
                return Statics.input.PadIndexFound && !Melradex.CarTrack.RaceLogic.Instance.PlayingFadeToBlack
                && (!Melradex.Menus3D.Menu3DManager.Instance.Active || Menus.FocusIsOnPauseMenu)
                && (!Melradex.CarTrack.Car.PlayerCar0.FinishedRacingLaps || Melradex.CarTrack.RaceLogic.Instance.CheckeredFlag.RenderThisFrame)
                && (!Melradex.CarTrack.RaceLogic.Instance.RollingStart || !Melradex.CarTrack.RaceLogic.Instance.PlayingMessage);
            }
        }

        /// <summary>
        /// Draws everything in one deferred batch, so later draws cover earlier ones. The HUD goes
        /// first, then the menu texture and logo, then the fade-to-black over them, and last the
        /// upsell, which stays visible even during a fade.
        /// </summary>
        public static void DrawFixedResolution()
        {
            // Actual gameplay indicators for the player

            GameplayUItransition.Shown = GameplayIndicatorsShown;
            // Read once after Shown is updated, so every HUD element below slides by the same
            // amount this frame.
            float trans = GameplayUItransition.Transition;

            // Deferred mode draws in call order, which is what gives the layering described above.
            Melradex.MelradexGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            // Counter tower
            Color blackTransparentColor = Color.White * 0.6f;
            // vp.Width and Device.Viewport.Width below refer to the same viewport.
            var vp = Melradex.MelradexGame.Draw2D.Device.Viewport;
            // The counter x position moves from the right edge (off screen) at trans 0 to 70 plus
            // 80% of the viewport width at trans 1, for example 70 + 1536 = 1606 on a 1920-wide
            // viewport. The render target is drawn at half its size.
            Rectangle ShowScreenCounter = new Rectangle((int)MathHelper.Lerp(vp.Width, 70 + (Melradex.MelradexGame.Draw2D.Device.Viewport.Width * 8 / 10), trans),
                0, Melradex.CarTrack.CounterTower.Instance.TargetScene.Width / 2, Melradex.CarTrack.CounterTower.Instance.TargetScene.Height / 2);

            // The background slides in from the right: x = width - backgroundWidth * trans, so it
            // starts at the right edge and ends fully on screen. White scaled by 0.6 dims it to
            // 60%.
            Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Melradex.CarTrack.CounterTower.Instance.Background,
                Vector2.UnitX * (Melradex.MelradexGame.Draw2D.Device.Viewport.Width - Melradex.CarTrack.CounterTower.Instance.Background.Width * trans),
                blackTransparentColor);
            Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Melradex.CarTrack.CounterTower.Instance.TargetScene,
                ShowScreenCounter, Color.White);

            // Tachometer
            Vector2 TachometerPos = new Vector2(MathHelper.Lerp(-Melradex.CarTrack.Tachometer.Instance.RenderScene.Width / 2, 80, trans), 800);
            // The tachometer is drawn at scale 0.5, so its on-screen width is RenderScene.Width /
            // 2. Starting the lerp at minus that width keeps it just off the left edge at trans 0;
            // at trans 1 it sits at x = 80, with y fixed at 800.
            Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Melradex.CarTrack.Tachometer.Instance.RenderScene, TachometerPos,
                null, Color.White, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0.0f);
 
            // Racing position
            Melradex.CarTrack.RaceLogic.Instance.Draw2DUI(trans);

            // Non transition menusScreen
            Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Melradex.Menus3D.Menu3DManager.Instance.Texture, Vector2.Zero, Color.White);

            // The logo is skipped entirely while its own transition is at zero.
            if (Menus.GameLogoTransition.Transition > 0)
            {
                // The logo's x smoothsteps from minus half its width to the screen center.
                // Transition is scaled by 1.1 and clamped, so the logo reaches the center once the
                // transition passes about 0.91. The origin is the texture center, and y is 21% of
                // 1080, about 227.
                Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Menus.GameLogo,
                    new Vector2(MathHelper.SmoothStep(-Menus.GameLogo.Width / 2, UISize.X / 2, Melradex.Utils.clampRatio(Menus.GameLogoTransition.Transition * 1.1f)), UISize.Y * 0.21f),
                    null, Color.White,
                    0, new Vector2(Menus.GameLogo.Width / 2, Menus.GameLogo.Height / 2), 1.0f,
                    SpriteEffects.None, 0);
            }

            // Drawn after the HUD, menus and logo so the fade covers all of them.
            Melradex.CarTrack.RaceLogic.Instance.DrawTransitionFadeToBlack();

            // The value is -1 when no upsell is due, which skips the block. Otherwise it is the
            // smoothstep of the seconds elapsed since 450 s divided by 2 and clamped, so the
            // upsell grows over two seconds. For example, at 451 s the ratio is 0.5.
            float upsellTransition = !ShowingUpSell ? -1 : Melradex.Utils.SmoothStep((float)Melradex.Utils.clampRatio((Melradex.MelradexGame.gameTime.TotalGameTime.TotalSeconds - upsellStartTime) / 2));
            if (upsellTransition > 0)
            {
                // The value is used as the draw scale, so the image grows from the viewport
                // center, which is also its origin.
                Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Upsell, Melradex.Utils.PointToVec2(Melradex.MelradexGame.Draw2D.Device.Viewport.Bounds.Center), null, Color.White, 0,
                    new Vector2(Upsell.Width / 2, Upsell.Height / 2), upsellTransition, SpriteEffects.None, 0);

                // The prompt appears only when Trial reports that this pad's user can purchase.
                if (Melradex.Trial.UserCanPurchase(Statics.input.PlayerIndex))
                {
                    // Subtracting (25, -174) from the centered origin shifts the prompt 25 units
                    // right and 174 units up relative to the image. Because the shared scale
                    // applies, the offset grows along with the image.
                    Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(UpsellPrompt, Melradex.Utils.PointToVec2(Melradex.MelradexGame.Draw2D.Device.Viewport.Bounds.Center), null, Color.White, 0,
                        new Vector2(UpsellPrompt.Width / 2, UpsellPrompt.Height / 2) - new Vector2(25, -174), upsellTransition, SpriteEffects.None, 0);
                }
            }

            Melradex.MelradexGame.Draw2D.SpriteBatch.End();
        }

        /// <summary>
        /// True only in trial mode, and only once total game time exceeds upsellStartTime (450 s).
        /// </summary>
        public static bool ShowingUpSell
        {
            get
            {
                return Melradex.Trial.IsTrial && Melradex.MelradexGame.gameTime.TotalGameTime.TotalSeconds > upsellStartTime;
            }
        }

        /// <summary>
        /// Holds the menu IDs returned by the menu manager, the indicator callbacks and the
        /// handlers for menu actions. Everything is static, and every member depends on LoadContent
        /// having run.
        /// </summary>
        public class Menus
        {
            /// <summary>
            /// These values become the item codes handed to ItemActivatedCallback, running from 0
            /// to 21 in declaration order. Track items use TrackChoiceBase + index instead, and
            /// items that do nothing use -1.
            /// </summary>
            public enum ItemID
            {
                PressA = 0,
                MainRace, MainPaintShop, MainGarage, MainUnlock, MainAbout, MainExit,
                AboutOK,
                PauseResume, PauseRestart, PauseMainMenu, ConfirmQuitYes, ConfirmQuitNo,
                RaceLaunch, ShowResults, ResultsOK,
                GarageUseThisCar, ConfirmChallengeYes, ConfirmChallengeNo, GaragePrevious, GarageNext, PaintShopOK
            }

            /// <summary>
            /// Menu IDs are assigned in LoadContent; until then they are all 0. Update and the
            /// callbacks compare them with the manager's FocusID.
            /// </summary>
            static int IDMain, IDChooseTrack, IDRace, IDAbout, IDPause, IDShowResults, IDConfirmQuit, IDEmptyDemo, IDEmptyNoDemo, IDPaintShop, IDGarage, IDConfirmLaunchChallenge;

            /// <summary>
            /// Track items get IDs 1000 to 1000 + TrackCount - 1, well above the last ItemID value
            /// (21), so they fall to the default case.
            /// </summary>
            static readonly int TrackChoiceBase = 1000;

            /// <summary>
            /// Set by CallConfirmQuitMenu; decides whether answering NO resumes the race or returns
            /// to the main menu.
            /// </summary>
            static bool confirmQuitDuringGameplay = false;

            /// <summary>
            /// Created in LoadContent; Update sets their Shown flags and values every frame.
            /// </summary>
            static Menus3D.GameplayIndicator.Callback IndicatorDraft, IndicatorDrift;
            static Menus3D.GameplayPrompt.Callback IndicatorShowResults, IndicatorNewCarUnlocked, IndicatorNotAvailableInTrial;
            static Menus3D.IndicatorTexture.Callback IndicatorCurrentCar;

            /// <summary>
            /// Game time, in seconds, when the drift indicator last started counting. The initial
            /// -1 keeps the one-second hold window closed at startup, since elapsed time is always
            /// at least 1.
            /// </summary>
            static double driftChangingTime = -1.0f;
            /// <summary>
            /// Last positive drift value, shown while drift briefly drops to 0; -1 until the first
            /// drift.
            /// </summary>
            static int driftPrevious = -1;

            /// <summary>
            /// Filled by CopyResults just before the results menu gets focus.
            /// </summary>
            static Menus3D.Menu3DDynamicScreen ResultsScreen;

            public static Texture2D GameLogo;
            public static Melradex.ObjDrawUpdateWithTransition GameLogoTransition;

            /// <summary>
            /// Takes a menu item ID, not a track index. In trial mode only ID 1000 (the first
            /// track) is allowed: 1001 and above are restricted.
            /// </summary>
            static bool TrialLevelRestricted(int levelSelected)
            {
                return Melradex.Trial.IsTrial && levelSelected >= TrackChoiceBase + 1;
            }

            /// <summary>
            /// In trial mode only cars 0 and 1 are usable; car 2 and above are restricted.
            /// </summary>
            static bool TrialCarRestricted(int car)
            {
                return Melradex.Trial.IsTrial && car >= 2;
            }

            /// <summary>
            /// Paints the about panel's texture: the splash image centered at 48% of its width and
            /// 22% of its height, scaled by 0.77, then text lines starting at 47% of the height.
            /// </summary>
            static void AboutPreRenderCallback(Menus3D.Menu3DItem myself)
            {
                myself.copyBorderTexture(true);

                Melradex.MelradexGame.Draw2D.SpriteBatch.Draw(Melradex.MelradexGame.splashTex,
                    new Vector2(myself.settings.Width * 0.48f, myself.settings.Height * 0.22f),
                    null, Color.White, 0.0f, new Vector2(Melradex.MelradexGame.splashTex.Width / 2, Melradex.MelradexGame.splashTex.Height / 2), 0.77f,
                    SpriteEffects.None, 0.0f);

                float Pos = myself.settings.Height * 0.47f;
                // Empty entries act as spacers. The one entry matched in the color choice below is
                // drawn gold by exact text comparison, so changing that entry means changing the
                // comparison too.
                foreach (var line in new string[]
                    {
                        "I'M A ONE-MAN TEAM", "FROM GRENOBLE, FRANCE", "",
                        "EMAIL", "GAMES@STUDIO.EXAMPLE", "",
                        "DON'T HESITATE TO", "CONTACT ME FOR", "FEEDBACK OR COMMENTS",
                        "", "MUSIC : SAM PARKER", "@ MUSICSITE.EXAMPLE"
                    })
                {
                    Melradex.MelradexGame.Draw2D.DrawStringOutlined(line, Melradex.MelradexGame.Draw2D.Font,
                        new Vector2(myself.settings.Width * 0.5f, Pos),
                        line == "GAMES@STUDIO.EXAMPLE" ? Color.Gold : Color.White, 0.7f, 2);
                    // Text is drawn at scale 0.7. A non-empty line advances half a line spacing
                    // and an empty line advances 0.3, which gives smaller gaps.
                    Pos += Melradex.MelradexGame.Draw2D.Font.LineSpacing * (line.Length == 0 ? 0.3f : 0.5f);
                }
            }

            /// <summary>
            /// This item sits in no menu list. It is drawn only through AboutRenderCallback, which
            /// hangs off the about menu's BACK item.
            /// </summary>
            static Menus3D.Menu3DItem aboutItem;
            /// <summary>
            /// Ignores the code, item transition and color it receives. It draws the about panel
            /// using only the parent menu's transition, with a fixed item transition of 1.
            /// </summary>
            static void AboutRenderCallback(int callbackCode, float parentMenuTransition, float itemTransition, Vector3 selectedColor)
            {
                // This is hackish : call the DrawPass without any parameters, just the settings
                aboutItem.DrawPass(parentMenuTransition, 1.0f, false);
            }

            /// <summary>
            /// Passed to the menu manager in LoadContent; plays the Line sound.
            /// </summary>
            static void MenuSFXCallback()
            {
                Melradex.CarTrack.CarAudio.PlaySFX(Melradex.CarTrack.CarAudio.SFXID.Line);
            }

            /// <summary>
            /// Must run after the menu manager type and the RaceLogic, CarIcons and RoadTrack data
            /// are available. Menu3DManager.LoadContent has to come first, because Instance.NewMenu
            /// is used after it.
            /// </summary>
            public static void LoadContent()
            {
                GameLogo = Melradex.MelradexGame.ContentManager.Load<Texture2D>(@"Textures/gameLogo");
                GameLogoTransition = new Melradex.ObjDrawUpdateWithTransition(0.2f, false, true, false);
                GameLogoTransition.PauseWithGameplay = false;

                // Registers ItemActivatedCallback as the single handler for every activated item,
                // and UISize as the menu resolution.
                Menus3D.Menu3DManager.LoadContent(ItemActivatedCallback, UISize, new Point(3, 70),
                    Melradex.MelradexGame.ContentManager.Load<Model>(Statics.PathModelsEnv + @"menuItem"),
                    "PRESS A",
                    Melradex.MelradexGame.ContentManager.Load<Texture2D>(Statics.PathTextures + "menuCursor"),
                    MenuSFXCallback);

                // MAIN MENU
                var mm = Menus3D.Menu3DManager.Instance;
                // The same Separator object is reused at each spacing slot.
                var separator = Menus3D.Menu3DItem.Separator;
                // Kept in a local only for readability. Update shows or hides it by its ID
                // (MainUnlock) through SetVisible.
                var unlockItem = new Menus3D.Menu3DItem((int)ItemID.MainUnlock, "UNLOCK FULL GAME");

                // The six leading separators push the items down the screen.
                IDMain = mm.NewMenu(new System.Collections.Generic.List<Menus3D.Menu3DItem>()
                    {
                        separator, separator, separator, separator, separator, separator, // Add some space to better see the track
                        new Menus3D.Menu3DItem((int)ItemID.MainRace, "RACE TRACK"),
                        new Menus3D.Menu3DItem((int)ItemID.MainGarage, "GARAGE"),
                        new Menus3D.Menu3DItem((int)ItemID.MainPaintShop, "PAINT SHOP"),
                        Menus3D.Menu3DItem.Separator,
                        unlockItem,
                        new Menus3D.Menu3DItem((int)ItemID.MainAbout, "ABOUT"),
                        new Menus3D.Menu3DItem((int)ItemID.MainExit, "EXIT"),
                    });

                // A tall, non-rotating panel: the height and Z scale are multiplied by 11 and the
                // X scale by 1.1. The pre-render callback paints its content.
                aboutItem = new Menus3D.Menu3DItem(-1, " ");
                aboutItem.settings.RotateLeft = false;
                aboutItem.settings.PosLeftMax = 0;
                aboutItem.settings.Height *= 11;
                aboutItem.settings.Scale.Z *= 11;
                aboutItem.settings.Scale.X *= 1.1f;
                aboutItem.settings.CustomPreRenderCallback = AboutPreRenderCallback;

                // The BACK item carries AboutRenderCallback, so the about panel is drawn whenever
                // this item is drawn. ScaleSelected 0 turns off its selection scaling.
                var okItem = new Menus3D.Menu3DItemWithAdditionalDrawCallback((int)ItemID.AboutOK, "BACK",
                    AboutRenderCallback, -1);
                okItem.settings.ScaleSelected = 0.0f;
                // IDMain is passed as the third argument here, as it is for the track and race
                // menus with their own parents.
                IDAbout = Menus3D.Menu3DManager.Instance.NewMenu("ABOUT", new System.Collections.Generic.List<Menus3D.Menu3DItem>() { okItem }, IDMain);

                // TRACK CHOICE
                var TrackList = new System.Collections.Generic.List<Menus3D.Menu3DItem>();
                // Each track gets item ID TrackChoiceBase + i, plus RoadTrack.DrawAsMenu with i as
                // the callback code, so each item draws its own track.
                for (int i = 0; i < Melradex.CarTrack.RoadTrack.TrackCount; i++)
                {
                    TrackList.Add(new Menus3D.Menu3DItemWithAdditionalDrawCallback(TrackChoiceBase + i,
                        Melradex.CarTrack.RoadTrack.TrackNames[i], Melradex.CarTrack.RoadTrack.DrawAsMenu, i));
                }
                // The track menu is what MainRace opens; activating a track leads to the race
                // settings menu.
                IDChooseTrack = Menus3D.Menu3DManager.Instance.NewMenu("RACE TRACK", TrackList, IDMain);
                Menus3D.Menu3DManager.Instance.SetAdditionalBackground(IDChooseTrack, 8.0f);

                // PAUSE MENU
                IDPause = Menus3D.Menu3DManager.Instance.NewMenuPause(
                    "PAUSE",
                    new System.Collections.Generic.List<Menus3D.Menu3DItem>()
                    {
                        new Menus3D.Menu3DItem((int)ItemID.PauseResume, "RESUME"),
                        new Menus3D.Menu3DItem((int)ItemID.PauseRestart, "RESTART RACE"),
                        new Menus3D.Menu3DItem((int)ItemID.PauseMainMenu, "MAIN MENU"),
                    });

                // CONFIRM QUIT
                IDConfirmQuit = Menus3D.Menu3DManager.Instance.NewMenu("REALLY QUIT ?", new System.Collections.Generic.List<Menus3D.Menu3DItem>()
                    {
                        new Menus3D.Menu3DItem((int)ItemID.ConfirmQuitYes, "YES"),
                        new Menus3D.Menu3DItem((int)ItemID.ConfirmQuitNo, "NO"),
                    });

                // RACE SETTINGS
                var ChoiceStartPosition = new Menus3D.Menu3DItemChoice(-1, "START POSITION", RaceLogic.StartPosChoicesStrings,
                    RaceLogic.Instance.SettingGridPos);
                // The choice items use -1 as their ID, so activating them reaches the default case
                // and does nothing. Their values live in the RaceLogic settings they are given.
                var ChoiceLaps = new Menus3D.Menu3DItemChoice(-1, "LAPS", RaceLogic.LapCountChoices, RaceLogic.Instance.SettingLapCount);
                var ChoiceDifficulty = new Menus3D.Menu3DItemChoice(-1, "DIFFICULTY", RaceLogic.DifficultyNames, RaceLogic.Instance.SettingDifficulty);
                var ChoiceCautionFlags = new Menus3D.Menu3DItemChoice(-1, "CAUTION FLAGS", RaceLogic.CautionFlagNames, RaceLogic.Instance.SettingCautionFlags);
                IDRace = Menus3D.Menu3DManager.Instance.NewMenu("RACE SETTINGS", new System.Collections.Generic.List<Menus3D.Menu3DItem>()
                        {
                            new Menus3D.Menu3DItem((int)ItemID.RaceLaunch, "GO !"),
                            Menus3D.Menu3DItem.Separator,
                            ChoiceStartPosition, ChoiceLaps, ChoiceDifficulty, ChoiceCautionFlags
                        }, IDChooseTrack);
                    
                // Two empty menus serve as focus targets while fades run. The first keeps demo
                // mode; the second has demo mode turned off.
                IDEmptyDemo = Menus3D.Menu3DManager.Instance.NewEmptyMenu;
                IDEmptyNoDemo = Menus3D.Menu3DManager.Instance.NewEmptyMenu;
                // IDEmptyNoDemo is also the parent of the paint shop and garage menus. Update
                // treats focus on it, while the garage or paint shop is shown, as the signal to
                // save and fade out.
                Menus3D.Menu3DManager.Instance.SetModeDemo(IDEmptyNoDemo, false);

                // CopyResults fills columns 0 to 4 of this screen and reads its maxLines.
                ResultsScreen = new Menus3D.Menu3DDynamicScreen(5, 18, 1120, 800);

                IDShowResults = Menus3D.Menu3DManager.Instance.NewMenu(
                    new System.Collections.Generic.List<Menus3D.Menu3DItem>()
                    {
                        new Menus3D.Menu3DItemDynamicScreen((int)ItemID.ResultsOK, "RACE RESULTS", ResultsScreen)
                    });
                // Positioned at 0.45 vertically, with demo mode off.
                Menus3D.Menu3DManager.Instance.SetPositionY(IDShowResults, 0.45f);
                Menus3D.Menu3DManager.Instance.SetModeDemo(IDShowResults, false);

                // In Gameplay shown indicators
                IndicatorDraft = new Menus3D.GameplayIndicator.Callback("MAX DRAFT : ", "DRAFTING : ", 999);
                IndicatorDrift = new Menus3D.GameplayIndicator.Callback("MAX DRIFT : ", "DRIFTING : ", 999);
                // The results prompt carries ItemID.ShowResults and the Start button, so pressing
                // it reaches the ShowResults case.
                IndicatorShowResults = new Menus3D.GameplayPrompt.Callback((int)ItemID.ShowResults, " RESULTS", Melradex.MelradexGame.ContentManager.Load<Texture2D>(Statics.PathTextures + "buttonStart"), Buttons.Start);
                // Prompts with no button use ID -1 and the Buttons value -1, cast with unchecked.
                IndicatorNewCarUnlocked = new Menus3D.GameplayPrompt.Callback(-1, "NEW CAR UNLOCKED", Melradex.MelradexGame.Draw2D.BlankTex, unchecked((Buttons)(-1)));
                IndicatorNotAvailableInTrial = new Menus3D.GameplayPrompt.Callback(-1, "NOT AVAILABLE IN TRIAL", Melradex.MelradexGame.Draw2D.BlankTex, unchecked((Buttons)(-1)));

                // The icon texture is fetched once here, for the player's car ID at load time.
                IndicatorCurrentCar = new Menus3D.IndicatorTexture.Callback("MY CAR", CarTrack.CarIcons.Instance.Texture(Melradex.CarTrack.Car.PlayerCarIDs.X));

                // These objects are not stored. The callbacks above are what Update drives, and
                // the prompts are stacked below PromptY by 0, 0.2, 0.25 and 0.3.
                new Menus3D.GameplayIndicator(0.3f, IndicatorDraft);
                new Menus3D.GameplayIndicator(0.2f, IndicatorDrift);
                new Menus3D.GameplayPrompt(Menus3D.Menu3DManager.PromptY, IndicatorShowResults);
                new Menus3D.GameplayPrompt(Menus3D.Menu3DManager.PromptY - 0.2f, IndicatorNewCarUnlocked);

                // The trial notice is drawn in red, does not rotate left, and starts at a quarter
                // of the default horizontal gap.
                var notInTrialPrompt = new Menus3D.GameplayPrompt(Menus3D.Menu3DManager.PromptY - 0.25f, IndicatorNotAvailableInTrial);
                notInTrialPrompt.settings.RotateLeft = false;
                notInTrialPrompt.settings.PosLeftMax = 0;
                notInTrialPrompt.settings.ColorOverridden = Color.Red.ToVector3();
                notInTrialPrompt.settings.GapPixelStartX /= 4;

                new Menus3D.IndicatorTexture(Menus3D.Menu3DManager.PromptY - 0.3f, IndicatorCurrentCar);

                // PAINT SHOP
                IDPaintShop = Menus3D.Menu3DManager.Instance.NewMenu("PAINT SHOP",
                    new System.Collections.Generic.List<Menus3D.Menu3DItem>() {
                        new Menus3D.Menu3DItemChoiceColor(-1, "COLOR", 0.35f, Melradex.CarTrack.RaceLogic.Instance.SettingPlayerColor),
                        new Menus3D.Menu3DItemChoiceList(-1, "NUMBER", 0.35f, true, 1.0f, Melradex.CarTrack.RaceLogic.Instance.SettingPlayerNumber),
                        new Menus3D.Menu3DItemChoiceList(-1, "ROOF", 0.35f, false, 1.0f, Melradex.CarTrack.RaceLogic.Instance.SettingDecalRoof),
                        Menus3D.Menu3DItem.Separator,
                        new Menus3D.Menu3DItem((int)ItemID.PaintShopOK, "BACK"),
                    }, IDEmptyNoDemo);

                // Starts the garage at choice 0 before the garage menu is built.
                Melradex.CarTrack.Garage.Choice = 0;
                Menus3D.Menu3DManager.Instance.SetModeDemo(IDPaintShop, false);

                // GARAGE
                IDGarage = Menus3D.Menu3DManager.Instance.NewMenu("GARAGE", new System.Collections.Generic.List<Menus3D.Menu3DItem>()
                {
                    new Menus3D.Menu3DItemWithAdditionalDrawCallback((int)ItemID.GarageNext, "NEXT", Melradex.CarTrack.Progression.RenderCallback, -1),
                    new Menus3D.Menu3DItem((int)ItemID.GaragePrevious, "PREVIOUS"),
                    Menus3D.Menu3DItem.Separator, Menus3D.Menu3DItem.Separator, Menus3D.Menu3DItem.Separator,
                    new Menus3D.Menu3DItemIndexedName((int)ItemID.GarageUseThisCar,
                        new System.Collections.Generic.List<string>(new string[]{"USE THIS CAR", "UNLOCK"}),
                        GarageButtonCallback, -1),
                }, IDEmptyNoDemo);

                // Demo mode is off for the garage.
                Menus3D.Menu3DManager.Instance.SetModeDemo(IDGarage, false);

                // CONFIRM LAUNCH CHALLENGE
                IDConfirmLaunchChallenge = Menus3D.Menu3DManager.Instance.NewMenu("LOCKED",
                    new System.Collections.Generic.List<Menus3D.Menu3DItem>() {
                        new Menus3D.Menu3DItemWithAdditionalDrawCallback((int)ItemID.ConfirmChallengeYes, "UNLOCK CHALLENGE", Melradex.CarTrack.Progression.RenderCallback, -1),
                        new Menus3D.Menu3DItem((int)ItemID.ConfirmChallengeNo, "BACK"),
                    }, IDGarage);
                // Demo mode is off for the challenge confirmation.
                Menus3D.Menu3DManager.Instance.SetModeDemo(IDConfirmLaunchChallenge, false);
            }

            /// <summary>
            /// Returns the index into the item's name list: 1 ("UNLOCK") when the selected car is
            /// locked, otherwise 0 ("USE THIS CAR").
            /// </summary>
            static int GarageButtonCallback(int code)
            {
                return Melradex.CarTrack.Progression.Instance.IsLocked(Melradex.CarTrack.Garage.Selection) ? 1 : 0;
            }

            /// <summary>
            /// Runs once per frame. It refreshes visibility flags, starts the exit fade from the
            /// garage or paint shop, and feeds the draft and drift indicators.
            /// </summary>
            public static void Update()
            {
                // The logo shows on the main menu, and also whenever no pad index has been found.
                GameLogoTransition.Shown = (Menus3D.Menu3DManager.Instance.Active && Menus3D.Menu3DManager.Instance.FocusID == IDMain) || !Statics.input.PadIndexFound;

                // Player idle without any game running
                if (!Menus3D.Menu3DManager.Instance.Active && Statics.input.SinglePadDisconnected)
                {
                    // A disconnected pad with no menu open brings up the pause menu; CallPauseMenu
                    // ignores the request during a fade.
                    CallPauseMenu();
                }

                // In trial, update unlock item visibility
                if (Menus3D.Menu3DManager.Instance.Active && Menus3D.Menu3DManager.Instance.FocusID == IDMain)
                {
                    // Visibility is refreshed only while the main menu has focus, and the item is
                    // shown only in trial mode when purchase is possible.
                    Menus3D.Menu3DManager.Instance.SetVisible(IDMain, (int)ItemID.MainUnlock, Melradex.Trial.IsTrialAndCanPurchase(Statics.input.PlayerIndex));
                }

                // Garage or paint shop transition
                if (Melradex.CarTrack.RaceLogic.Instance.ShowingGarageOrPaintShop && (Menus3D.Menu3DManager.Instance.FocusID == IDEmptyNoDemo) && !Melradex.CarTrack.RaceLogic.Instance.PlayingFadeToBlack)
                {
                    // Saves before fading out. The !PlayingFadeToBlack guard keeps this block from
                    // starting a new fade, or saving again, on each frame while the fade is
                    // already playing.
                    CarTrack.SaveLoad.Save();
                    if (Melradex.CarTrack.RaceLogic.Instance.GarageOrPaintShop == RaceLogic.GaragePaintShop.PaintShop)
                    {
                        // Leaving the paint shop flags the player's car icon for a redraw, so the
                        // new paint shows in the icon.
                        CarTrack.CarIcons.PlayerIconMustBeRedrawn = true;
                    }
                    Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallMainMenuAfterTransition);
                }

                // The results prompt is shown once the player has finished, if no fade is playing
                // and no menu is open.
                IndicatorShowResults.Shown = CarTrack.Car.PlayerCar0.FinishedRacingLaps && !Melradex.CarTrack.RaceLogic.Instance.PlayingFadeToBlack && !Menus3D.Menu3DManager.Instance.Active;

                IndicatorNewCarUnlocked.Shown = Melradex.CarTrack.RaceLogic.Instance.JustUnlockedCar != null;

                // The trial notice is updated only while menus are active; otherwise it keeps its
                // last value.
                if (Menus3D.Menu3DManager.Instance.Active)
                {
                    if (Menus3D.Menu3DManager.Instance.FocusID == IDChooseTrack)
                    {
                        // On the track menu the current selection's callback ID is a
                        // TrackChoiceBase + index value, which is exactly the form
                        // TrialLevelRestricted expects.
                        IndicatorNotAvailableInTrial.Shown = TrialLevelRestricted(Menus3D.Menu3DManager.Instance.CurrentMenuSelectionCallbackID);
                    }
                    else if (Menus3D.Menu3DManager.Instance.FocusID == IDGarage)
                    {
                        IndicatorNotAvailableInTrial.Shown = TrialCarRestricted(Melradex.CarTrack.Garage.Selection);
                    }
                    else
                    {
                        IndicatorNotAvailableInTrial.Shown = false;
                    }
                }

                IndicatorCurrentCar.Shown = Menus3D.Menu3DManager.Instance.Active && Menus3D.Menu3DManager.Instance.FocusID == IDMain;

                // The draft and drift indicators appear only with no menu open and the HUD
                // transition set to shown.
                bool showGameplayIndicators = !Menus3D.Menu3DManager.Instance.Active && UI.GameplayUItransition.Shown;
                // The draft counts as active from a value of 1 upward; current and max are
                // truncated to int.
                IndicatorDraft.Update(showGameplayIndicators,
                    (CarTrack.Car.PlayerCar0.DraftCurrent >= 1.0f),
                    (int)Melradex.CarTrack.Car.PlayerCar0.DraftCurrent, (int)Melradex.CarTrack.Car.PlayerCar0.DraftMax);

                // Holds the drift display for about a second after the drift stops. Example: at t
                // = 10 the drift is 5 and the indicator is not Changing, so the time 10 is
                // recorded. At t = 10.5 the drift is 0, but isDrifting is still true and 5 is
                // shown again. Once 1 s passes without the time being refreshed, isDrifting
                // becomes false.
                int drift = (int)(CarTrack.Car.PlayerCar0.DriftCurrent);
                bool isDrifting = MelradexGame.gameTime.TotalGameTime.TotalSeconds - driftChangingTime < 1.0f || drift >= 1;
                if (isDrifting)
                {
                    if (!IndicatorDrift.Changing)
                    {
                        driftChangingTime = MelradexGame.gameTime.TotalGameTime.TotalSeconds;
                    }
                    // A zero reading during the hold window shows the last positive drift instead.
                    if (drift == 0)
                    {
                        drift = driftPrevious;
                    }
                }

                IndicatorDrift.Update(showGameplayIndicators, isDrifting, drift, (int)Melradex.CarTrack.Car.PlayerCar0.DriftMax);

                // Only positive values are remembered, so the hold always shows the last real
                // drift.
                if (drift > 0)
                {
                    driftPrevious = drift;
                }
            }

            /// <summary>
            /// Called by the menu manager with an item's code. Many cases start a fade and move
            /// focus to an empty menu at the same time. The fade's completion callback then opens
            /// the next menu or changes the race state.
            /// </summary>
            static void ItemActivatedCallback(int itemID)
            {
                ItemID id = (ItemID)itemID;
                switch (id)
                {
                    case ItemID.MainAbout:
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDAbout);
                        break;

                    case ItemID.AboutOK:
                        // BACK on the about menu sends a B press, the same input used to leave the
                        // menu.
                        Menus3D.Menu3DManager.Instance.HandleInput(Buttons.B, Melradex.Utils.Input.PressOrRelease.Press); // Send also the same key used to exit the game
                        break;

                    case ItemID.MainUnlock:
                        // Opens the marketplace for the current pad through a helper that does not
                        // raise exceptions.
                        Melradex.Utils.ShowMarketPlace_DontRaiseException(Statics.input.PlayerIndex);
                        break;

                    case ItemID.ConfirmChallengeNo:
                    // Both items leave their menu by sending a B press.
                    case ItemID.PaintShopOK:
                        Menus3D.Menu3DManager.Instance.HandleInput(Buttons.B, Melradex.Utils.Input.PressOrRelease.Press);
                        break;

                    case ItemID.GarageUseThisCar: // used as Unlock, also
                        // One item does two jobs. For a locked car in trial mode it plays the
                        // invalid sound; for any other locked car it asks to launch the unlock
                        // challenge. For an unlocked car it confirms the choice and backs out.
                        if (CarTrack.Progression.Instance.IsLocked(CarTrack.Garage.Selection))
                        {
                            if (TrialCarRestricted(Melradex.CarTrack.Garage.Selection))
                            {
                                Melradex.CarTrack.CarAudio.PlaySFX(Melradex.CarTrack.CarAudio.SFXID.MenuInvalidChoice);
                            }
                            else
                            {
                                Menus3D.Menu3DManager.Instance.ChangeFocus(IDConfirmLaunchChallenge);
                            }
                        }
                        else
                        {
                            Melradex.CarTrack.Garage.ValidatedChoice();
                            Menus3D.Menu3DManager.Instance.HandleInput(Buttons.B, Melradex.Utils.Input.PressOrRelease.Press);
                        }
                        break;

                    case ItemID.ConfirmChallengeYes:
                        // Starts the challenge and hands focus to the empty demo menu.
                        Melradex.CarTrack.Progression.Instance.LaunchChallenge();
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyDemo);
                        break;

                    case ItemID.GaragePrevious:
                        Melradex.CarTrack.Garage.ChangeSens(false);
                        break;

                    case ItemID.GarageNext:
                        Melradex.CarTrack.Garage.ChangeSens(true);
                        break;

                    case ItemID.PauseMainMenu:
                        // Main menu from pause and OK on results share this path: fade, then
                        // CallMainMenuAfterTransition.
                        Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallMainMenuAfterTransition);
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyNoDemo);
                        break;

                    case ItemID.ResultsOK:
                        Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallMainMenuAfterTransition);
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyNoDemo);
                        break;

                    case ItemID.PauseRestart:
                        // Restarts the race once the fade completes; the restart callback also
                        // closes the menus.
                        Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallRaceRestartAndDismissMenus);
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyNoDemo);
                        break;

                    case ItemID.ShowResults:
                        // The guard stops repeated presses of the Start prompt from starting a new
                        // fade while one is already playing.
                        if (!Melradex.CarTrack.RaceLogic.Instance.PlayingFadeToBlack)
                        {
                            Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallShowResultsMenu);
                        }
                        break;

                    case ItemID.MainPaintShop:
                        // The paint shop and garage open only after the fade, through
                        // CallPaintShop or CallGarage.
                        Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallPaintShop);
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyDemo);
                        break;

                    case ItemID.MainGarage:
                        Melradex.CarTrack.RaceLogic.Instance.FadeToBlack.Initiate(CallGarage);
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyDemo);
                        break;

                    case ItemID.MainExit:
                        // Quitting from the main menu passes false, so answering NO returns to the
                        // main menu.
                        CallConfirmQuitMenu(false);
                        break;

                    case ItemID.ConfirmQuitYes:
                        MelradexGame.Instance.Exit();
                        break;

                    case ItemID.ConfirmQuitNo:
                        if (confirmQuitDuringGameplay)
                        {
                            // Reuses the Resume handling, which closes the menus and returns to
                            // the race.
                            ItemActivatedCallback((int)ItemID.PauseResume);
                        }
                        else
                        {
                            Menus3D.Menu3DManager.Instance.ChangeFocus(IDMain);
                        }
                        break;

                    case ItemID.MainRace:
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDChooseTrack);
                        break;

                    case ItemID.PauseResume:
                        // Resuming just deactivates the menu manager.
                        Menus3D.Menu3DManager.Instance.Active = false;
                        break;

                    case ItemID.RaceLaunch:
                        // Saves the settings, starts the race with a transition, and parks focus
                        // on the empty demo menu.
                        CarTrack.SaveLoad.Save();
                        Melradex.CarTrack.RaceLogic.Instance.StartRaceWithTransition(true);
                        Menus3D.Menu3DManager.Instance.ChangeFocus(IDEmptyDemo);
                        break;

                    default:
                        // This accepts only track IDs. With 3 tracks that is 1000 to 1002: in
                        // trial, 1000 opens race settings with track 0, while 1001 plays the
                        // invalid sound.
                        if (itemID >= TrackChoiceBase && itemID < TrackChoiceBase + CarTrack.RoadTrack.TrackCount)
                        {
                            // No TrackChoice for trial
                            if (TrialLevelRestricted(itemID))
                            {
                                // Clearing the flag lets Update set it again on the next frame
                                // while the selection stays restricted, so the notice is shown
                                // again.
                                IndicatorNotAvailableInTrial.Shown = false; // Reset to display again
                                Melradex.CarTrack.CarAudio.PlaySFX(Melradex.CarTrack.CarAudio.SFXID.MenuInvalidChoice);
                            }
                            else
                            {
                                CarTrack.RaceLogic.Instance.SettingRaceTrack.Value = itemID - TrackChoiceBase;
                                Menus3D.Menu3DManager.Instance.ChangeFocus(IDRace);
                            }
                        }
                        else if (itemID != -1)
                        {
                            // Any other unhandled ID besides -1 breaks into the debugger.
                            Melradex.Utils.BreakDebugger();
                        }

                        break;
                }
            }

            /// <summary>
            /// Fills the results table with a window of maxLines ranks around the player, then
            /// marks it for rebuild.
            /// </summary>
            private static void CopyResults()
            {
                ResultsScreen.ColumnsWidth[0] = 100;
                ResultsScreen.ColumnsWidth[1] = 140;
                ResultsScreen.ColumnsWidth[2] = 140;
                ResultsScreen.ColumnsWidth[3] = 300;
                ResultsScreen.ColumnsWidth[4] = 300;
                ResultsScreen.AlignLeft[3] = true;
                ResultsScreen.AlignLeft[4] = true;

                foreach (var l in ResultsScreen.Data) l.Clear();

                // Ranks are 0-based. The window starts half a page above the player, clamped to
                // the range 0 to Count - maxLines. Example with maxLines 10 and 40 cars: player
                // rank 3 gives start 0, and player rank 25 gives start 20, with the player on row
                // 5.
                int start = Melradex.Utils.clamp(CarTrack.Car.PlayerCar0.Rank - ResultsScreen.maxLines / 2, 0, CarTrack.Car.Items.Count - ResultsScreen.maxLines);
                {
                    int i;

                    for (i = 0; i < ResultsScreen.maxLines; i++)
                    {
                        int rank = start + i;
                        // Selection is set to the row holding the player, if that rank falls
                        // inside the window.
                        if (rank == CarTrack.Car.PlayerCar0.Rank)
                        {
                            ResultsScreen.Selection = i;
                        }

                        // CarAtRank maps a rank to an index into Car.Items.
                        var car = CarTrack.Car.Items[CarTrack.RaceLogic.Instance.CarAtRank(rank)];
                        if (i < ResultsScreen.maxLines)
                        {
                            // The 0-based rank is displayed 1-based.
                            ResultsScreen.Data[0].Add((rank + 1).ToString("0"));
                            if (car.FinishedRacingLaps)
                            {
                                ResultsScreen.Data[1].Add(car.ID.ToString("0"));
                                ResultsScreen.Data[2].Add("#" + car.DriverNumber.ToString("0"));
                                string name = "";
                                // The player's row shows Statics.PlayerName instead of the car's
                                // driver name.
                                if (car.ID == Melradex.CarTrack.Car.PlayerCarIDs.X)
                                {
                                    name = Statics.PlayerName;
                                }
                                else
                                {
                                    name = car.DriverName;
                                }
                                // Names are cut to at most 10 characters, so a 14-letter name
                                // shows only its first 10.
                                char[] shortName = new char[Melradex.Utils.clampMax(name.Length, 10)];
                                name.CopyTo(0, shortName, 0, shortName.Length);
                                ResultsScreen.Data[3].Add(new string(shortName));
                                ResultsScreen.Data[4].Add(car.FinishGap);
                            }
                            else
                            {
                                // Cars that have not finished get "-1" in the second column and
                                // "--" in the others.
                                ResultsScreen.Data[1].Add("-1");
                                ResultsScreen.Data[2].Add("--");
                                ResultsScreen.Data[3].Add("--");
                                ResultsScreen.Data[4].Add("--");
                            }
                        }
                    }

                    // Clearing UpToDate makes the screen rebuild from the new data.
                    ResultsScreen.UpToDate = false;
                }
            }

            /// <summary>
            /// Fade completion callback for a restart: restarts the race gameplay, then closes the
            /// menus.
            /// </summary>
            static void CallRaceRestartAndDismissMenus()
            {
                CarTrack.RaceLogic.Instance.StartRaceGameplay();
                Menus3D.Menu3DManager.Instance.Active = false;
            }

            static void CallPaintShop()
            {
                CallGarageOrPaintShop(IDPaintShop);
            }

            static void CallGarage()
            {
                CallGarageOrPaintShop(IDGarage);
            }

            /// <summary>
            /// Switches the camera to the narrower field of view, records which screen is open,
            /// lets the garage prepare itself, then focuses the requested menu.
            /// </summary>
            static void CallGarageOrPaintShop(int newID)
            {
                MelradexGame.Instance.Camera.UseLessFOV = true;
                // Any ID other than the garage or paint shop IDs gives None.
                CarTrack.RaceLogic.Instance.GarageOrPaintShop = newID == IDGarage ? RaceLogic.GaragePaintShop.Garage : (newID == IDPaintShop ? RaceLogic.GaragePaintShop.PaintShop : RaceLogic.GaragePaintShop.None);
                if (Melradex.CarTrack.RaceLogic.Instance.GarageOrPaintShop == RaceLogic.GaragePaintShop.Garage)
                {
                    Melradex.CarTrack.Garage.OnShown();
                }
                Menus3D.Menu3DManager.Instance.ChangeFocus(newID);
            }

            /// <summary>
            /// Ignored while a fade is playing, so it cannot interrupt a transition.
            /// </summary>
            public static void CallPauseMenu()
            {
                if (CarTrack.RaceLogic.Instance.PlayingFadeToBlack)
                {
                    return;
                }
                Menus3D.Menu3DManager.Instance.Active = true;
                Menus3D.Menu3DManager.Instance.ChangeFocus(IDPause);
            }

            /// <summary>
            /// Resets the race track setting to the first track.
            /// </summary>
            static void SetDefaultTrack()
            {
                CarTrack.RaceLogic.Instance.SettingRaceTrack.Value = 0;
            }

            /// <summary>
            /// Fade completion callback for the results. It plays the end sound, resets the track,
            /// defers the level switch, narrows the FOV and fills the table. Only after that does
            /// it set ShowingResults and give focus to the results menu.
            /// </summary>
            static void CallShowResultsMenu()
            {
                CarTrack.CarAudio.PlaySFX(Melradex.CarTrack.CarAudio.SFXID.End);
                SetDefaultTrack();
                CarTrack.RaceLogic.Instance.DeferredSwitchLevelOnly = true;
                MelradexGame.Instance.Camera.UseLessFOV = true;
                CopyResults();
                Melradex.CarTrack.RaceLogic.Instance.ShowingResults = true;
                Menus3D.Menu3DManager.Instance.Active = true;
                Menus3D.Menu3DManager.Instance.ChangeFocus(IDShowResults);
            }

            /// <summary>
            /// Fade completion callback that ends a race or a garage/paint-shop visit. If a car was
            /// just unlocked, it selects that car, clears the unlock so the next call takes the
            /// normal path, and opens the paint shop. Otherwise it restores the wide FOV, starts
            /// the demo camera and demo race, clears the results and garage state, and opens the
            /// main menu.
            /// </summary>
            public static void CallMainMenuAfterTransition()
            {
                if (CarTrack.RaceLogic.Instance.JustUnlockedCar != null)
                {
                    Menus3D.Menu3DManager.Instance.Active = true;
                    CarTrack.Garage.ValidatedChoice(CarTrack.RaceLogic.Instance.JustUnlockedCar.Value);
                    CarTrack.RaceLogic.Instance.JustUnlockedCar = null;
                    CarTrack.RaceLogic.Instance.ShowingResults = false;
                    CallPaintShop();
                    return;
                }

                SetDefaultTrack();
                MelradexGame.Instance.Camera.UseLessFOV = false;

                CameraStockCar.Demo.Start();
                CarTrack.RaceLogic.Instance.StartRaceDemo();
                CarTrack.RaceLogic.Instance.ShowingResults = false;
                CarTrack.RaceLogic.Instance.GarageOrPaintShop = RaceLogic.GaragePaintShop.None;
                CallMainMenu();
            }

            /// <summary>
            /// Activates the menus and focuses the main menu.
            /// </summary>
            public static void CallMainMenu()
            {
                Menus3D.Menu3DManager.Instance.Active = true;
                Menus3D.Menu3DManager.Instance.ChangeFocus(IDMain);
            }

            /// <summary>
            /// Records where the quit came from, for the NO answer. Demo mode is enabled on the
            /// confirmation menu only when it is opened outside gameplay.
            /// </summary>
            public static void CallConfirmQuitMenu(bool duringGameplay)
            {
                confirmQuitDuringGameplay = duringGameplay;
                Menus3D.Menu3DManager.Instance.Active = true;
                Menus3D.Menu3DManager.Instance.ChangeFocus(IDConfirmQuit);

                Menus3D.Menu3DManager.Instance.SetModeDemo(IDConfirmQuit, !duringGameplay);
            }

            /// <summary>
            /// Lets GameplayIndicatorsShown keep the HUD up while the pause menu has focus.
            /// </summary>
            public static bool FocusIsOnPauseMenu
            {
                get { return Menus3D.Menu3DManager.Instance.FocusID == IDPause; }
            }
        }
    }
}
