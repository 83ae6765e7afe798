using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Melradex
{
    /// <summary>
    /// An object the game updates each frame (with auto-update) and draws each frame (with
    /// auto-draw), from MelradexGame.Update and Draw. Objects register themselves when made, from
    /// any thread.
    /// </summary>
    public abstract class ObjDrawUpdate
    {
        static readonly List<ObjDrawUpdate> items = new List<ObjDrawUpdate>();
        static ObjDrawUpdate[] snapshot = new ObjDrawUpdate[0];

        readonly bool useAutoUpdate, useAutoDraw;

        protected ObjDrawUpdate() : this(true, true) { }

        protected ObjDrawUpdate(bool useAutoUpdate, bool useAutoDraw)
        {
            this.useAutoUpdate = useAutoUpdate;
            this.useAutoDraw = useAutoDraw;
            lock (items)
            {
                items.Add(this);
                snapshot = null;
            }
        }

        public abstract void Update(GameTime gameTime);
        public abstract void Draw(GameTime gameTime);

        static ObjDrawUpdate[] Items
        {
            get
            {
                lock (items)
                {
                    if (snapshot == null)
                        snapshot = items.ToArray();
                    return snapshot;
                }
            }
        }

        internal static void UpdateAll(GameTime gameTime)
        {
            foreach (ObjDrawUpdate o in Items)
                if (o.useAutoUpdate)
                    o.Update(gameTime);
        }

        internal static void DrawAll(GameTime gameTime)
        {
            foreach (ObjDrawUpdate o in Items)
                if (o.useAutoDraw)
                    o.Draw(gameTime);
        }
    }

    /// <summary>
    /// A 0..1 Transition that moves towards Shown (1) or hidden (0) over the transition time,
    /// standing still while gameplay is paused if PauseWithGameplay.
    /// </summary>
    public class ObjDrawUpdateWithTransition : ObjDrawUpdate
    {
        readonly float transitionTime;

        public ObjDrawUpdateWithTransition(float transitionTime, bool shown, bool useAutoUpdate, bool useAutoDraw)
            : base(useAutoUpdate, useAutoDraw)
        {
            this.transitionTime = transitionTime;
            this.PauseWithGameplay = true;
            this.Shown = shown;
            this.Transition = shown ? 1f : 0f;
        }

        public bool PauseWithGameplay { get; set; }
        public virtual bool Shown { get; set; }
        public float Transition { get; protected set; }

        /// <summary>Whether the transition advances this frame.</summary>
        protected bool Running { get { return !this.PauseWithGameplay || MelradexGame.UpdateGameplay; } }

        public override void Update(GameTime gameTime)
        {
            if (!this.Running)
                return;
            float step = this.transitionTime <= 0f ? 1f : (float)gameTime.ElapsedGameTime.TotalSeconds / this.transitionTime;
            this.Transition = Utils.clampRatio(this.Transition + (this.Shown ? step : -step));
        }

        public override void Draw(GameTime gameTime) { }
    }

    /// <summary>A transition that hides itself once shown for its lifetime (in seconds of running time).</summary>
    public class ObjDrawUpdateWithTransitionAutoHide : ObjDrawUpdateWithTransition
    {
        readonly double lifetime;
        double shownSeconds;

        public ObjDrawUpdateWithTransitionAutoHide(float transitionTime, double lifetime)
            : base(transitionTime, false, true, false)
        {
            this.lifetime = lifetime;
        }

        /// <summary>Showing it starts its lifetime again.</summary>
        public override bool Shown
        {
            get { return base.Shown; }
            set
            {
                if (value)
                    this.shownSeconds = 0d;
                base.Shown = value;
            }
        }

        public override void Update(GameTime gameTime)
        {
            if (this.Shown && this.Running)
            {
                this.shownSeconds += gameTime.ElapsedGameTime.TotalSeconds;
                if (this.shownSeconds >= this.lifetime)
                    base.Shown = false;
            }
            base.Update(gameTime);
        }

        /// <summary>Jumps to shown or hidden at once.</summary>
        public void ForceResetWithoutTransition(bool shown)
        {
            this.Shown = shown;
            this.Transition = shown ? 1f : 0f;
        }
    }
}
