using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex.CarTrack
{
    /// <summary>The world step on its own thread, started once a frame by the game.</summary>
    public static class UpdateThread
    {
        public static bool UpdateWorldWorking { get; private set; }
        public static EventWaitHandle WaitHandleUpdateWorldStart { get; private set; }
        public static void LoadContent(Func<Camera3D.PosLookAtUp> cameraUpdate) { throw new NotImplementedException(); }
    }

    public static class CarBot
    {
        public static void LoadContent() { }
        public static void Reset() { }
    }

    public class CarCollisions
    {
        public CarCollisions() { }
    }

    public static class Drafting
    {
        public static void LoadContent() { }
        public static void Reset() { }
        public static void DrawEffect() { }
    }
}
