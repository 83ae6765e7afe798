using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Melradex;
using Melradex.CarTrack;
using Microsoft.Xna.Framework;
using Xunit;

namespace StockCar.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>
    /// The one game of the test run. MonoGame allows one Game per process and its GL context
    /// belongs to the thread that made it, so a dedicated thread owns StockCar.Main and runs every
    /// piece of test code that touches it. A frame is what the game's own loop does: window events,
    /// Game.RunOneFrame, then the GPU work other threads asked for (the content load needs it).
    /// The fixture starts the game, runs frames until loading finished and leaves it on the title
    /// screen (demo race, PRESS A).
    /// </summary>
    public class GameFixture : IDisposable
    {
        /// <summary>Frames the load may take before the fixture gives up.</summary>
        const int LoadFrameLimit = 6000;

        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread thread;
        Action pumpWindowEvents, runQueuedGpuWork;

        public GameFixture()
        {
            this.thread = new Thread(this.Loop);
            this.thread.IsBackground = true;
            this.thread.Name = "Game";
            this.thread.Start();
            this.Run(this.Start);
            if (!this.FramesUntil(() => MelradexGame.ContentLoadFinished && AvatarCrowd.Ready && CarNumber.Ready, LoadFrameLimit))
                throw new TimeoutException("the game did not finish loading in " + LoadFrameLimit + " frames: at " + MelradexGame.ContentLoadString);
            // Two more frames: the first loaded frame starts the world step and the demo race.
            this.Frames(2);
        }

        public Main Game { get; private set; }

        /// <summary>Runs code on the game's thread, between frames.</summary>
        public void Run(Action action)
        {
            this.Run<object>(() => { action(); return null; });
        }

        public T Run<T>(Func<T> func)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                this.work.Add(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                error.Throw();
            return result;
        }

        /// <summary>Runs n frames.</summary>
        public void Frames(int n)
        {
            this.Run(() => { for (int i = 0; i < n; i++) this.Frame(); });
        }

        /// <summary>Runs frames until cond (checked on the game's thread after each) is true; false if max frames did not do it.</summary>
        public bool FramesUntil(Func<bool> cond, int max)
        {
            return this.Run(() =>
            {
                for (int i = 0; i < max; i++)
                {
                    if (cond())
                        return true;
                    this.Frame();
                }
                return cond();
            });
        }

        void Loop()
        {
            foreach (Action action in this.work.GetConsumingEnumerable())
                action();
        }

        void Start()
        {
            this.Game = new Main();
            // Main roots its content at "Content" beside the program. When the test's output has no
            // built content, the game project's output is used.
            string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(Path.Combine(baseDir, "Content")))
            {
                string tfm = Path.GetFileName(baseDir), config = Path.GetFileName(Path.GetDirectoryName(baseDir));
                this.Game.Content.RootDirectory = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..",
                    "StockCar", "bin", config, tfm, "Content"));
            }

            // What MonoGame's SDL loop does around each frame; those members are internal.
            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Assembly monoGame = typeof(Game).Assembly;
            object platform = typeof(Game).GetField("Platform", Any).GetValue(this.Game);
            this.pumpWindowEvents = (Action)Delegate.CreateDelegate(typeof(Action), platform, platform.GetType().GetMethod("SdlRunLoop", Any));
            this.runQueuedGpuWork = (Action)Delegate.CreateDelegate(typeof(Action), monoGame.GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", Any));
            Delegate showWindow = (Delegate)monoGame.GetType("Sdl+Window").GetField("Show", Any).GetValue(null);
            showWindow.DynamicInvoke(this.Game.Window.Handle);
        }

        void Frame()
        {
            this.pumpWindowEvents();
            this.Game.RunOneFrame();
            this.runQueuedGpuWork();
        }

        public void Dispose()
        {
            this.work.CompleteAdding();
        }
    }
}
