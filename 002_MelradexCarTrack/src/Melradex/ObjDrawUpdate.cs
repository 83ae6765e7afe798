using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Melradex
{
    /// <summary>
    /// An object the game updates each frame and, with auto-draw, draws each frame.
    /// </summary>
    public abstract class ObjDrawUpdate
    {
        protected ObjDrawUpdate() : this(true, false) { }

        protected ObjDrawUpdate(bool b0, bool useAutoDraw) { }

        public abstract void Update(GameTime gameTime);
        public abstract void Draw(GameTime gameTime);
    }

    /// <summary>A 0..1 Transition that moves towards Shown over the transition time.</summary>
    public class ObjDrawUpdateWithTransition : ObjDrawUpdate
    {
        public ObjDrawUpdateWithTransition(float transitionTime, bool b0, bool b1, bool b2) { throw new NotImplementedException(); }

        public bool PauseWithGameplay { get; set; }
        public bool Shown { get; set; }
        public float Transition { get; protected set; }

        public override void Update(GameTime gameTime) { throw new NotImplementedException(); }
        public override void Draw(GameTime gameTime) { }
    }

    /// <summary>A transition that hides itself once shown for its lifetime.</summary>
    public class ObjDrawUpdateWithTransitionAutoHide : ObjDrawUpdateWithTransition
    {
        public ObjDrawUpdateWithTransitionAutoHide(float transitionTime, double lifetime) : base(transitionTime, false, false, false) { throw new NotImplementedException(); }

        public void ForceResetWithoutTransition(bool shown) { throw new NotImplementedException(); }
    }
}
