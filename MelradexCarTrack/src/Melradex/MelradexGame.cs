using System;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Melradex.Threading;

namespace Melradex
{
    /// <summary>
    /// Base class of the games: window, graphics, content, camera, the 2D drawing helpers and the
    /// content load that runs on a worker thread while the splash screen shows.
    /// </summary>
    public class MelradexGame : Game
    {
        public enum ID { Stockcar }

        /// <summary>Seconds the splash takes to fade out once everything is loaded.</summary>
        const double SplashFadeSeconds = 0.5d;

        readonly ThreadTaskDelegate contentLoadTask;
        ExceptionDispatchInfo contentLoadException;
        double splashFadeStart = -1d;

        /// <summary>
        /// width is the backbuffer's width, its height is 9/16 of it. contentLoadTask runs on a worker
        /// thread once LoadContent has loaded the fonts and the splash. The seven flags are options of
        /// the library that this game leaves at their defaults.
        /// </summary>
        public MelradexGame(ID id, int width, string title, ThreadTaskDelegate contentLoadTask, float aspectRatio,
            bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, Camera3D.Setup cameraSetup)
        {
            Instance = this;
            this.contentLoadTask = contentLoadTask;

            GraphicsDeviceManager graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = width;
            graphics.PreferredBackBufferHeight = width * 9 / 16;
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            graphics.GraphicsProfile = GraphicsProfile.HiDef;

            this.Window.Title = title;
            this.Content.RootDirectory = "Content";
            ContentManager = this.Content;
            this.Camera = new Camera3D(cameraSetup);
        }

        public static MelradexGame Instance { get; protected set; }
        /// <summary>1920x1080 output (HD ready) is not offered: the games draw at 1280x720.</summary>
        public static bool SupportHDReady { get { return false; } }
        public static ContentManager ContentManager { get; protected set; }
        public static Drawing2D Draw2D { get; protected set; }
        /// <summary>The game time of the current frame (set by StartOfFrame).</summary>
        public static GameTime gameTime { get; protected set; }
        /// <summary>The stage the content load is at, shown while loading.</summary>
        public static string ContentLoadString { get; set; }
        public static bool ContentLoadFinished { get; set; }
        /// <summary>Whether gameplay (race, cars, gameplay timers) advances this frame.</summary>
        public static bool UpdateGameplay { get; set; }
        /// <summary>Seconds of game time during which gameplay updated (GameplayTimer counts on it).</summary>
        public static double GameplaySeconds { get; protected set; }
        public bool PreviousFrameWasUpdateGameplay { get; protected set; }
        public static int CurrentFrame { get; protected set; }
        public static Texture2D splashTex { get; protected set; }
        public Camera3D Camera { get; protected set; }
        public bool DebugInfoOverrideSpriteBatch { get; set; }
        /// <summary>Seconds from the start of Update to the end of Draw in the last frame.</summary>
        public double TimeIntoFrameAtEndDraw { get; set; }

        /// <summary>
        /// Loads what the splash screen needs (fonts, blank texture, splash), then starts the content
        /// load on a worker thread. MonoGame creates that thread's GPU resources on this thread
        /// between frames, so the main loop keeps running while it loads.
        /// </summary>
        protected override void LoadContent()
        {
            base.LoadContent();
            Draw2D = new Drawing2D(this.GraphicsDevice, this.Content);
            splashTex = this.Content.Load<Texture2D>("Textures/splash");

            ManagedThread loader = new ManagedThread();
            loader.AddTask(new ThreadTask(delegate
            {
                try
                {
                    this.contentLoadTask();
                }
                catch (Exception e)
                {
                    this.contentLoadException = ExceptionDispatchInfo.Capture(e);
                }
                loader.Kill();
            }));
        }

        /// <summary>
        /// Called first in each Update: the frame's game time, the frame count and the gameplay
        /// clock, which advances when the previous frame updated gameplay.
        /// </summary>
        protected void StartOfFrame(GameTime gameTime)
        {
            MelradexGame.gameTime = gameTime;
            CurrentFrame++;
            this.PreviousFrameWasUpdateGameplay = UpdateGameplay;
            if (UpdateGameplay)
                GameplaySeconds += gameTime.ElapsedGameTime.TotalSeconds;
        }

        /// <summary>
        /// Shows the camera of the last world step while the window is active (the display buffers
        /// are swapped only then) and updates the registered objects. A failure of the content load
        /// is raised here, on the game's thread.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            if (this.contentLoadException != null)
                this.contentLoadException.Throw();
            base.Update(gameTime);
            if (this.IsActive)
                this.Camera.StartOfDraw();
            ObjDrawUpdate.UpdateAll(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            ObjDrawUpdate.DrawAll(gameTime);
        }

        /// <summary>
        /// The splash centred on the screen with a progress bar under it while loading; once loaded
        /// it fades out over half a second.
        /// </summary>
        protected void DrawSplashScreenV2(bool loaded, float readyRatio)
        {
            double now = gameTime == null ? 0d : gameTime.TotalGameTime.TotalSeconds;
            if (loaded && this.splashFadeStart < 0d)
                this.splashFadeStart = now;
            float alpha = loaded ? 1f - (float)Utils.clampRatio((now - this.splashFadeStart) / SplashFadeSeconds) : 1f;
            if (alpha <= 0f)
                return;

            Viewport vp = this.GraphicsDevice.Viewport;
            float scale = Math.Min(1f, vp.Height * 0.6f / splashTex.Height);
            Vector2 center = new Vector2(vp.Width / 2, vp.Height / 2);
            Rectangle bar = new Rectangle(vp.Width / 4, (int)(center.Y + splashTex.Height * scale / 2f) + 20, vp.Width / 2, 12);

            Draw2D.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            Draw2D.SpriteBatch.Draw(splashTex, center, null, Color.White * alpha, 0f,
                new Vector2(splashTex.Width / 2, splashTex.Height / 2), scale, SpriteEffects.None, 0f);
            if (!loaded)
            {
                Draw2D.SpriteBatch.Draw(Draw2D.BlankTex, bar, Color.Black * 0.6f);
                bar.Width = (int)(bar.Width * Utils.clampRatio(readyRatio));
                Draw2D.SpriteBatch.Draw(Draw2D.BlankTex, bar, Color.White);
            }
            Draw2D.SpriteBatch.End();
        }

        public void Debug_TimeRuler_BeginMark(int bar, string markName, Color color) { }
        public void Debug_TimeRuler_BeginMark(string markName, Color color) { }
        public void Debug_TimeRuler_EndMark(int bar, string markName) { }
        public void Debug_TimeRuler_EndMark(string markName) { }
    }
}
