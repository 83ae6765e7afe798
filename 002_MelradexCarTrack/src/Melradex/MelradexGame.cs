using System;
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

        public MelradexGame(ID id, int width, string title, ThreadTaskDelegate contentLoadTask, float aspectRatio,
            bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, Camera3D.Setup cameraSetup)
        {
            throw new NotImplementedException();
        }

        public static MelradexGame Instance { get; protected set; }
        public static bool SupportHDReady { get { return false; } }
        public static ContentManager ContentManager { get; protected set; }
        public static Drawing2D Draw2D { get; protected set; }
        public static GameTime gameTime { get; protected set; }
        public static string ContentLoadString { get; set; }
        public static bool ContentLoadFinished { get; set; }
        public static bool UpdateGameplay { get; set; }
        /// <summary>Seconds of game time during which gameplay updated (GameplayTimer counts on it).</summary>
        public static double GameplaySeconds { get; protected set; }
        public bool PreviousFrameWasUpdateGameplay { get; protected set; }
        public static int CurrentFrame { get; protected set; }
        public static Texture2D splashTex { get; protected set; }
        public Camera3D Camera { get; protected set; }
        public bool DebugInfoOverrideSpriteBatch { get; set; }
        public double TimeIntoFrameAtEndDraw { get; set; }

        protected void StartOfFrame(GameTime gameTime) { throw new NotImplementedException(); }
        protected void DrawSplashScreenV2(bool loaded, float readyRatio) { throw new NotImplementedException(); }
        public void Debug_TimeRuler_BeginMark(int bar, string markName, Color color) { }
        public void Debug_TimeRuler_BeginMark(string markName, Color color) { }
        public void Debug_TimeRuler_EndMark(int bar, string markName) { }
        public void Debug_TimeRuler_EndMark(string markName) { }
    }
}
