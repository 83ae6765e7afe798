using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melradex;
using System.Threading;
using System.Diagnostics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Melradex.Menus3D;
using Melradex.CarTrack;
using Melradex.Threading;

namespace StockCar
{
    /// <summary>
    /// A complete clone of the wii's Stock Car Racer game,  with some fixes.
    /// Full source committed here to serve as an example of a complex game using LibMelradex. 
    /// </summary>
    public class Main : MelradexGame
    {
        // globals
        public static readonly Vector3 LightDir = Vector3.Normalize(new Vector3(.2f, 1f, .2f));
        public static readonly Vector3 LightDiffuse = Vector3.One*.75f;
        public static readonly Vector3 LightAmbient = Vector3.One*.75f;
        public static List<ModelMesh> MeshesWithChangingParameters = new List<ModelMesh>();


        public static readonly string TechniqueNormalDepth = "NormalDepth";
        public static readonly string TechniqueToon = "Toon";
        public static readonly string TechniqueLambert = "Lambert";

        private Stopwatch watch;
        private Effect postProcessEdgesEffect;

        private RenderTarget2D normalDepthRenderTarget;
        private RenderTarget2D UIrenderTarget;
        private Rectangle screenDestRect;


        public Main() : 
            base(ID.Stockcar, 
            SupportHDReady ? 1920 : 1280, "Stock Car Racer", 
            // Content load task
            new ThreadTaskDelegate(ContentLoad.Callback), 
            16.0f / 9.0f, false, true, false, false,false,false,false, new Camera3D.Setup(MathHelper.ToRadians(70f), 16.0f / 9.0f, 0.01f, 600f))
        {
            Content.RootDirectory = "Content";

            watch = new Stopwatch();
            
            // 33.3667 ms is 1/29.97 s, so frames are paced at NTSC's 29.97 Hz rather than exactly
            // 30.
            TargetElapsedTime = TimeSpan.FromMilliseconds(33.3667);
        }

        protected override void Initialize()
        {
            DebugInfoOverrideSpriteBatch = false;
            base.Initialize();

            Thread currentThread = Thread.CurrentThread;
            // Pins the game thread to hardware thread 5 so that it stays apart from the physics
            // worker.
            currentThread.SetProcessorAffinity(new int[] { 5 });
        }

        protected override void LoadContent()
        {
            base.LoadContent();
        }

        protected override void UnloadContent()
        {
        }

        private bool endOfFirstLoad = false;
        /// <summary>
        /// Main game loop, called at once every frame.
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Update(GameTime gameTime)
        {
            // this runs always at 30 fps even if game doesn't
            watch.Reset();
            watch.Start();
            StartOfFrame(gameTime);            
            
            // Call this ASAP after startOfFrame and before any UpdateGameplayAndPhysics.Update()
            // otherwise you flicker.
            // This is because when it plays a sfx, we miss a mix call (I think)
            bool assetsLoaded = ContentLoadFinished && AvatarCrowd.Ready && CarNumber.Ready;

            if (assetsLoaded) {

                // The fixed 30 Hz step is turned on only once every asset is ready. Until then the
                // step is variable, so the loading splash is not held to the target frame rate.
                if (!IsFixedTimeStep)
                    IsFixedTimeStep = true;

                // Plays the start sound once, on the first frame where everything is loaded.
                if (!endOfFirstLoad) {
                    endOfFirstLoad = true;
                    CarAudio.PlaySFX(CarAudio.SFXID.PressStart);
                }

                Statics.input.Update(gameTime);

               // normal input
               UpdateGameplay = !Menu3DManager.Instance.Active || Menu3DManager.Instance.ModeDemo;
               // Gameplay is also frozen while the upsell screen shows, except in demo mode, where
               // it keeps running behind the menus.
               UpdateGameplay &= !UI.ShowingUpSell || Menu3DManager.Instance.ModeDemo;

                // Wait for physics to finish
                while (UpdateThread.UpdateWorldWorking){}

                    UpdateSerial();

                    // Display buffers are swapped only while the window is active. Swapping while
                    // paused would hand already computed values back to the physics thread and
                    // restart the same frame's computation over and over.
                    if (IsActive)
                        // if we update Car.DisplayData even in paused state, it takes already computed
                        // values and start new iterations of same computation leading it to 
                        // computing a zillion times the same frame values.
                        Car.DisplayData.SwitchBuffers();

            } else
                IsFixedTimeStep = false;

            

            if (assetsLoaded)
                Debug_TimeRuler_BeginMark(1, "UPDATE BASE", Color.Red);

            base.Update(gameTime);


            if (assetsLoaded) {
                Debug_TimeRuler_EndMark(1, "UPDATE BASE");
                // Lets the physics thread start the next world step only after base.Update has
                // run; without this set, the spin-wait at the top of the next frame's Update would
                // see the flag from a step that never began.
                UpdateThread.WaitHandleUpdateWorldStart.Set();
            }
        }

        private void UpdateSerial() {
            RaceLogic.Instance.CheckAndDoDeferredReset();

            foreach (Car c in Car.Items) {
                // Runs skid info for one more frame after gameplay stops, so skid state can settle
                // instead of freezing partway.
                if (UpdateGameplay || PreviousFrameWasUpdateGameplay)
                    c.Update_SkidInfo();
            }           

                Tachometer.Instance.Value = Car.PlayerCar0.SpeedRatio;
            
                // Clamped to the race lap count, so the tower never shows, for example, lap 4 of 3
                // once the player has crossed the finish line.
                CounterTower.Instance.LapCount = Math.Min(RaceLogic.Instance.LapCount, Car.PlayerCar0.Lap);
                CounterTower.Instance.PlayerRank = Car.PlayerCar0.Rank;

                // Fills one slot per car. SortedIndexes must be at least Car.Items.Count long.
                for (int c = 0; c < Car.Items.Count; c++)
                    CounterTower.Instance.SortedIndexes[c] = RaceLogic.Instance.CarAtRank(c);

                RaceLogic.Instance.SwitchBuffers();

                UI.Menus.Update();

                // Update vibration. Only if we're updating gameplay (but we're updating some vibration when menus are up in HomeGaragePaintShop)
                if (Statics.input.PadIndexFound) {
                    bool showVibration = UpdateGameplay && !Menu3DManager.Instance.ModeDemo;
                    // Collision vibration decays each frame through Utils.decrementRatio with a
                    // factor of 12 while it is shown. Otherwise it is zeroed, so it cannot resume
                    // when gameplay comes back.
                    Car.PlayerCar0.CollisionVibration = showVibration ? Utils.decrementRatio(Car.PlayerCar0.CollisionVibration, 12) : 0;
                    GamePad.SetVibration(Statics.input.PlayerIndex, showVibration ? Car.PlayerCar0.CollisionVibration : 0, 0);
                }
        }

        /// <summary>
        /// An RTARD situation - if we turn on/off MSAA, the game crashes notifying a 
        /// mismatch from a backbuffer with MSAA to a texture without
        /// To solve this, supersampling does: SampleState.PointClamp post processing
        /// before any other post processing is made.
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Draw(GameTime gameTime)
        {

            Debug_TimeRuler_BeginMark("DEFERRED1", Color.Gold);

            // deferring the initialization of avatars is much much faster than doing it in load
            if(AvatarCrowd.DeferredRender)
                AvatarCrowd.Initialize();

            // only needed for those renders that are deferred initialized
            if (CarIcons.Instance != null)
                CarIcons.Instance.RedrawPlayerIfNecessary();
            if (CarIcons.Instance != null && CarIcons.Instance.DeferredRender)
                CarIcons.Instance.Render();
            if (Menu3DManager.DeferredRender)
                Menu3DManager.Instance.PreRender();
            if (Progression.DeferredRender)
                Progression.Instance.PreRender();

            Debug_TimeRuler_EndMark("DEFERRED1");

            // clear main backbuffer
            GraphicsDevice.Clear(Color.CornflowerBlue);
            // we are in 720p here

            // begin my code
            if (ContentLoadFinished && AvatarCrowd.Ready) {

                // Tower and tachometer are each drawn twice, normal-depth first and then colour,
                // because DrawEdges reads the normal-depth target that the first pass filled.
                if (UI.GameplayUItransition.Transition > 0) {
                    // 3D avatars already handled in their own DeferredInitialize

                    // counter rendering that are 2D but need 3D from LambertRenderTarget
                    // before post processing edges pass
                    Environment.overrideEffect.Parameters["Texture"].SetValue(Car.PaletteTexture);
                    Debug_TimeRuler_BeginMark("DEFERRED2", Color.Red);
                    CounterTower.Instance.Draw(false, TechniqueNormalDepth, TechniqueNormalDepth);
                    CounterTower.Instance.Draw(true, TechniqueLambert, TechniqueLambert);
                    DrawEdges(CounterTower.Instance.TargetNormalDepth, 0.6f, 50f);
                    Debug_TimeRuler_EndMark("DEFERRED2");

                    Debug_TimeRuler_BeginMark("DEFERRED3", Color.White);
                    Tachometer.Instance.Render(false, TechniqueNormalDepth);
                    Tachometer.Instance.Render(true, TechniqueToon);
                    DrawEdges(Tachometer.Instance.RenderNormalDepth, 0.6f, 0.1f);
                    Debug_TimeRuler_EndMark("DEFERRED3");
                }

                Debug_TimeRuler_BeginMark("DEFERRED4", Color.Blue);
                // Must be rendered with normal spritebatch as still uses non-premultiplied alpha.
                // Therefore they cannot be made into a static texture
                PreRenderTarget.RenderAll();
                Debug_TimeRuler_EndMark("DEFERRED4");
                

                // 3D Menus can be made fully in 2D 
                // and then made Premultiplied and saved into one of PreRenderTarget
                // to save draw time
                Debug_TimeRuler_BeginMark("MENUS", Color.ForestGreen);
                Menu3DManager.Instance.Render(true, TechniqueLambert);
                Debug_TimeRuler_EndMark("MENUS");
               
                // supersampling
                SuperSamplingDynamic.Update(gameTime);

                // 3D Gameplay scene
                Draw2D.Device.RasterizerState = RasterizerState.CullCounterClockwise;

                Draw2D.Device.SetRenderTarget(normalDepthRenderTarget);
                // The viewport is shrunk to the current dynamic supersampling size, so only part
                // of the full-size target is filled. The final blit reads just SourceRectangle.
                Draw2D.Device.Viewport = new Viewport(0, 0, SuperSamplingDynamic.CurrentWidth, SuperSamplingDynamic.CurrentHeight);
                Draw2D.Device.Clear(Color.Transparent);
                
                // The normal-depth pass must come before the colour pass. DrawEdges then overlays
                // outlines computed from this target onto the colour scene.
                Draw3DItems_EdgeDetect(false);

                SuperSamplingDynamic.SetRenderTarget();
                Draw2D.SpriteBatch.Begin();
                // The sky is a flat sprite under the 3D scene, so it is drawn first and gets no
                // edges.
                Draw2D.SpriteBatch.Draw(Environment.TextureSky, Draw2D.Device.Viewport.Bounds, Color.White);
                Draw2D.SpriteBatch.End();

                Draw3DItems_EdgeDetect(true);
                // Edge width scales with RatioToMaxSize, so outlines keep the same on-screen
                // thickness at every supersampling size.
                DrawEdges(normalDepthRenderTarget, SuperSamplingDynamic.RatioToMaxSize, 0.1f);

                // Draw VFX - except drifting yellow marks
                // because would be seen floating in the air
                Debug_TimeRuler_BeginMark("VFX", Color.IndianRed);
                // Marks and effects are drawn after the edge pass so they are not outlined.
                Skidmarks.Draw();
                Drafting.DrawEffect();

                AvatarCrowd.Draw();
                Debug_TimeRuler_EndMark("VFX");

                Debug_TimeRuler_BeginMark("DRAW UI SUPER", Color.Red);
                Draw2D.Device.SetRenderTarget(UIrenderTarget);
                Draw2D.Device.Clear(Color.Transparent);

                if(!QuakeCam.Enabled)
                    UI.DrawFixedResolution();
                    
                Debug_TimeRuler_EndMark("DRAW UI SUPER");

            
                // UI - Supersampling must revert and PointClamp so not to have UI pixelated

                Draw2D.Device.SetRenderTarget(null);
                // The scene is scaled onto the backbuffer with the supersampling sampler. The UI
                // is drawn at its own fixed resolution on top.
                Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate, null, SuperSamplingDynamic.Sampler, null, null, null);

                Draw2D.SpriteBatch.Draw(SuperSamplingDynamic.SceneTarget, screenDestRect, SuperSamplingDynamic.SourceRectangle, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f);
                Draw2D.SpriteBatch.Draw(UIrenderTarget, screenDestRect, Color.White);
                Draw2D.SpriteBatch.End();
            
                Draw2D.PrepareFor3D();    

                base.Draw(gameTime);
            }

            Debug_TimeRuler_BeginMark("Draw UI", Color.Gold);
            UI.DrawDebug(gameTime);
            Debug_TimeRuler_EndMark("Draw UI");

            // Runs outside the load check, so the splash keeps drawing while assets load, using
            // the crowd's progress ratio.
            DrawSplashScreenV2(ContentLoadFinished && AvatarCrowd.Ready, AvatarCrowd.ReadyRatio);
            
            watch.Stop();
            TimeIntoFrameAtEndDraw = watch.Elapsed.TotalSeconds;
        }

        public void SaveRenderTarget()
        {
        }

        // it's ok to have duplicated code from MenuTournamentAndModes
        // it's rendered against MelradexGame.backBuffer and not RenderTarget
        // in order to avoid other render resolution problems.
        // In main menu. This method can be called twice: once to draw lambert in morphTarget,
        // and other to draw normalDepth in morphTarget2
        private void DrawAvatar(int? renderIndex, float rotY, Matrix avatarWorld)
        {
            // Crowd index wraps with modulo, so any number of crowd avatars can share the
            // available renderers. A null index means the player's avatar.
            AvatarRenderer renderer = renderIndex == null ? AvatarCrowd.PlayerRender : AvatarCrowd.aRenders[renderIndex.Value % AvatarCrowd.aRenders.Length];

            Matrix transform = RaceLogic.Instance.ShowingResults ? Car.PlayerCar0.ShowingResultsTransform 
                                                : RaceLogic.Instance.ShowingGarageOrPaintShop ? Car.PlayerCar0.GarageTransform : Matrix.Identity;

            // The 0.04 scale brings avatar model units down to track units. The order is scale,
            // then spin, then the results or garage car transform, then the per-avatar offset.
            renderer.World = Matrix.CreateScale(0.04f) * Matrix.CreateRotationY(rotY) * transform * avatarWorld;
            renderer.View = MelradexGame.Instance.Camera.View;
            renderer.Projection = MelradexGame.Instance.Camera.Proj;
            renderer.LightDirection = Vector3.Normalize(transform.Backward);
            AvatarAnimation anim = renderIndex == null ? AvatarCrowd.aAnim : AvatarCrowd.AnimClap;

            int animOffsetIndex = renderIndex == null ? 0 : renderIndex.Value;

            // Each crowd avatar is phase-shifted by index/renders seconds and wrapped to the clip
            // length, so clapping is out of step. With 20 renders, avatar 5 starts 0.25 s ahead.
            anim.CurrentPosition = TimeSpan.FromSeconds((gameTime.TotalGameTime.TotalSeconds + (float)animOffsetIndex / (float)AvatarCrowd.aRenders.Length) % anim.Length.TotalSeconds);

            renderer.Draw(anim);
        }


        // Drawing routine specifically for edge detection.
        // No sun lit areas go over extreme black lined.
        private void Draw3DItems_EdgeDetect(bool isColorPass)
        {
            MeshInstance.PrimitiveCount = 0;
            Car.DrawCountersStartOfFrame();
            

            // entities shaded based on sun direction passed to shader.
            // entities shaded with toon shader don't have a sun direction - they are fully uniform shadow and lit
            string techniqueToon = isColorPass ? TechniqueToon : TechniqueNormalDepth;
            string techniqueLambert = isColorPass ? TechniqueLambert : TechniqueNormalDepth;


            // always do opaque pass here because the blending transaparent is done on a final alpha texture.
            // blending into main backbuffer would cause double blending artefacting.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;          


            if (RaceLogic.Instance.ShowingResults && AvatarCrowd.PlayerRender != null)
            {
                Debug_TimeRuler_BeginMark("AVATARS", Color.Chocolate);

                DrawAvatar(null, 0, Matrix.CreateTranslation(Car.PlayerCar0.ShowingResultsTransform.Up * Car.PlayerCar0.Specs.boundingBoxData.OriginalBox.Max.Z));

                // Random AI crowd
                for (int av = 0; av < 20; av++)
                {                
                    // avatars which have an even offset - stagger back and front from the start windsor. Even rows have the same offset.
                    // Odd avatarRows stay equidistant from other avatarRows.
                    float rotY = (2 * av + 2 * (av % 2)) / 80f;

                    // Even avatars stand at 0.9 and odd ones at 1.1 of the longest car length,
                    // giving a front and a back row.
                    Vector2 avatarOffset = Utils.MoveInCircle(rotY) * Car.MaxLengthOfEveryCar * (av % 2 == 0 ? 0.9f : 1.1f);

                    DrawAvatar(av, MathHelper.PiOver2 + MathHelper.TwoPi * rotY, Matrix.CreateTranslation(
                        Car.PlayerCar0.ShowingResultsTransform.Forward * Car.MaxLengthOfEveryCar * .35f +
                        Vector3.Normalize(Car.PlayerCar0.ShowingResultsTransform.Right) * avatarOffset.X +
                        -Vector3.Normalize(Car.PlayerCar0.ShowingResultsTransform.Backward) * avatarOffset.Y));
                }
                Debug_TimeRuler_EndMark("AVATARS");
            }

            // do road
            RoadTrack.overrideEffectTechnique = techniqueLambert;
            RoadTrack.Instance.Draw(gameTime);

            // fix the texture back to cars (needed for a different texture)
            Environment.overrideEffect.Parameters["Texture"].SetValue(Car.PaletteTexture);

            // do barrier vertexes
            RoadTrack.overrideEffectTechnique = techniqueLambert;
            RoadTrack.Instance.DrawBarrierVertices();

            // do background
            Environment.overrideEffectTechnique = techniqueLambert;
            Environment.Instance.Draw_NoEdges();

            // All passes including: environment, cars, tower counters, Tachometers, Menu3D
            string techniqueRoad = "BODY";
            string techniqueWheelsHigh = "WHEEL HIGHP";
            string techniqueWheelsLow = "WHEEL LOWP";
            string techniqueGarniture = "GARNITURE";
            string techniqueLights = "LIGHTS";
            string techniqueInfieldObjects = "INFIELD OBJ ";
            string techniqueInfield = "INFIELD ";
            string techniqueSuffix = " " + (isColorPass ? "SHADING" : "NORM-DEPTH");

            // sky's the limit here
            Debug_TimeRuler_BeginMark(techniqueInfieldObjects + techniqueSuffix, Color.Gold);

            Environment.overrideEffectTechnique = techniqueToon;
            Environment.Instance.DrawClouds();

            // Only the colour pass blends the stands. The normal-depth pass stays opaque so its
            // normals and depths are not mixed.
            if(isColorPass)
                GraphicsDevice.BlendState = BlendState.AlphaBlend;

            Environment.overrideEffectTechnique = techniqueLambert;
            Environment.overrideEffect.Parameters["LightDirection"].SetValue(LightDir);
            Environment.Instance.DrawGradins();

            GraphicsDevice.BlendState = BlendState.Opaque;
            Debug_TimeRuler_EndMark(techniqueInfieldObjects + techniqueSuffix);
            // tunnels and infield
            Debug_TimeRuler_BeginMark(techniqueInfield + techniqueSuffix, Color.CornflowerBlue);

            Environment.overrideEffectTechnique = techniqueToon;
            Environment.Instance.DrawInFieldObjects();

            Debug_TimeRuler_EndMark(techniqueInfield + techniqueSuffix);

            Environment.overrideEffect.Parameters["LightDirection"].SetValue(LightDir);

            // don't change the textures back, active for everything else
            ResetModelEffects(true);

            Debug_TimeRuler_BeginMark(techniqueGarniture + techniqueSuffix, Color.Lavender);

            // if not active, some models aren't correct (windsors)
            // draw garniture
            foreach (MeshInstance g in Car.DisplayData.CurrentDraw.GarnitureOfEveryModel)
                g?.Draw(techniqueToon);

            foreach (MeshInstance g in Car.DisplayData.CurrentDraw.GarnitureLowPolyOfEveryModel)
                g?.Draw(techniqueToon);

            Debug_TimeRuler_EndMark(techniqueGarniture + techniqueSuffix);

            // draw wheels - NOTES
            // 1 - wheels must be drawn once, this is why they're drawn only for car 0
            // 2 - they read all DisplayData values from the player's models
            // blue wheels from other vehicles will show the problem
            Debug_TimeRuler_BeginMark(techniqueWheelsHigh + techniqueSuffix, Color.DeepPink);
            // Wheels are drawn once for every car, in a single call, using the display data.
            Car.DisplayData.CurrentDraw.Wheel.Draw(techniqueToon);
            Debug_TimeRuler_EndMark(techniqueWheelsHigh + techniqueSuffix);

            Debug_TimeRuler_BeginMark(techniqueWheelsLow + techniqueSuffix, Color.DeepPink);
            Car.DisplayData.CurrentDraw.WheelLowPoly.Draw(techniqueToon);
            Debug_TimeRuler_EndMark(techniqueWheelsLow + techniqueSuffix);

            // normal pass for lightsrear is ending it up with highlighted edges
            if (isColorPass) {
                Debug_TimeRuler_BeginMark(techniqueLights + techniqueSuffix, Color.SeaGreen);
                foreach (MeshInstance l in Car.DisplayData.CurrentDraw.LightsRearOfEveryModel)
                    l?.Draw(techniqueToon, true, -MelradexGame.Instance.Camera.LookDirection * new Vector3(1f, 0f, 1f));
                Debug_TimeRuler_EndMark(techniqueLights + techniqueSuffix);
            }

            // draw each car body
            Debug_TimeRuler_BeginMark(techniqueRoad + techniqueSuffix, Color.BlueViolet);
            for (int b = 0; b < Car.Items.Count; b++)
                Car.Items[b].DrawMainBody(isColorPass, techniqueToon);
            Debug_TimeRuler_EndMark(techniqueRoad + techniqueSuffix);

            // draw decals at the rear of body (before car numbers - dec 5th 2011)
            // not needed for normalDepth pass - numbers are drawn at color pass
            if (isColorPass) {
                Debug_TimeRuler_BeginMark("DECALS" + techniqueSuffix, Color.BurlyWood);
                for (int p = 0; p < Car.Items.Count; p++) {
                    // there's an optimization in Car.Update_TransformAndModel()
                    // that defines what cars decals are not shown.
                    if (Car.DisplayData.CurrentDraw.IsVisible[p] && !Car.DisplayData.CurrentDraw.IsFarAwayLowPoly[p])
                        Car.Items[p].DrawNumberAndDecals(Car.DisplayData.CurrentDraw.WorldSuspended[p], techniqueToon);
                }
                Debug_TimeRuler_EndMark("DECALS" + techniqueSuffix);
            }

            
          
        }

        private void ResetModelEffects(bool resetTex)
        {
            foreach (ModelMesh modelMesh in MeshesWithChangingParameters)
            {
                if (resetTex)
                    modelMesh.Effects[0].Parameters["Texture"].SetValue(Car.PaletteTexture);
            }
        }

        private void DrawEdges(Texture2D normalDepthTex, float edgeWidth, float depthThreshold) {
            EffectParameterCollection edgesParams = postProcessEdgesEffect.Parameters;

            // calculate
            Vector2 screenRes = new Vector2(normalDepthTex.Width, normalDepthTex.Height);

            // shader params for edge detection
            edgesParams["EdgeWidth"].SetValue(edgeWidth);
            edgesParams["ScreenResolution"].SetValue(screenRes);
            edgesParams["NormalDepthTexture"].SetValue(normalDepthTex);
            // Fixed sensitivities. Only width and depth threshold vary per call, for example 50
            // for the tower against 0.1 for the scene.
            edgesParams["NormalSensitivity"].SetValue(15.0f);
            edgesParams["DepthSensitivity"].SetValue(5.0f);
            edgesParams["DepthThreshold"].SetValue(depthThreshold);

            postProcessEdgesEffect.CurrentTechnique = postProcessEdgesEffect.Techniques["EdgeDetect"];

            // edge-detected passes:
            Draw2D.SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, postProcessEdgesEffect);
            Draw2D.SpriteBatch.Draw(normalDepthTex, Vector2.Zero, null, Color.White);
            Draw2D.SpriteBatch.End();
        }

        public void LoadContentCustom() {
            postProcessEdgesEffect = ContentManager.Load<Effect>("Effects/PostProcessEdgesEffect");
            PresentationParameters pp = Draw2D.Device.PresentationParameters;

            // Base size 1280x720 with a maximum factor of 2. The normal-depth target below takes
            // its size from the scene target, so the two always match.
            SuperSamplingDynamic.LoadContent(new Point(1280, 720), 2.0f);

            normalDepthRenderTarget = new RenderTarget2D(Draw2D.Device, SuperSamplingDynamic.SceneTarget.Width, SuperSamplingDynamic.SceneTarget.Height, false, pp.BackBufferFormat, pp.DepthStencilFormat, 0, RenderTargetUsage.DiscardContents);
            
            UIrenderTarget = new RenderTarget2D(Draw2D.Device, UI.UISize.X, UI.UISize.Y, false, pp.BackBufferFormat, pp.DepthStencilFormat, 0, RenderTargetUsage.DiscardContents);
            // Captured once at load, so the final blit keeps this viewport size if the viewport
            // changes later.
            screenDestRect = new Rectangle(0, 0, Draw2D.Device.Viewport.Width, Draw2D.Device.Viewport.Height);
        }
    }
}
