using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;

[assembly: InternalsVisibleTo("StockCar.Tests")]

namespace Melradex.CarTrack
{
    /// <summary>
    /// The world step on its own thread, started once a frame by the game (WaitHandleUpdateWorldStart.Set
    /// after its update) and awaited at the start of the next frame (UpdateWorldWorking).
    /// </summary>
    public static class UpdateThread
    {
        static Func<Camera3D.PosLookAtUp> cameraUpdate;
        static readonly ManualResetEvent start = new ManualResetEvent(false);
        static volatile bool working;
        static Exception failure;

        /// <summary>
        /// True while a step runs or has been asked for. A step that failed throws here, on the
        /// game thread.
        /// </summary>
        public static bool UpdateWorldWorking
        {
            get
            {
                if (failure != null)
                {
                    Exception e = failure;
                    failure = null;
                    throw new InvalidOperationException("The world step failed", e);
                }
                // The handle first: the worker sets working before it resets the handle, so a
                // step that has just been taken up is seen through one or the other.
                return start.WaitOne(0) || working;
            }
        }

        public static EventWaitHandle WaitHandleUpdateWorldStart { get { return start; } }

        public static void LoadContent(Func<Camera3D.PosLookAtUp> cameraUpdate)
        {
            UpdateThread.cameraUpdate = cameraUpdate;
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "UpdateWorld";
            thread.Start();
        }

        static void Run()
        {
            while (true)
            {
                start.WaitOne();
                working = true;
                start.Reset();
                try
                {
                    Step();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                working = false;
            }
        }

        /// <summary>
        /// One world step: the race logic, the cars' driving while gameplay updates and the window is
        /// active (Main swaps the display buffers only then), then the update buffer with the camera
        /// placed from the cars as drawing will show them.
        /// </summary>
        internal static void Step()
        {
            float dt = Math.Min(0.1f, (float)MelradexGame.gameTime.ElapsedGameTime.TotalSeconds);
            RaceLogic.Instance.Update();
            if (MelradexGame.UpdateGameplay && dt > 0f && MelradexGame.Instance.IsActive)
                Car.UpdateWorld(dt);
            Car.FillUpdateBuffer(cameraUpdate);
        }
    }
}
