using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Melradex
{
    /// <summary>
    /// Game pad input: finds the player's pad (the first on which A or Start is pressed), then
    /// reports that pad's button presses and releases and its sticks.
    /// </summary>
    public class InputV3 : Utils.Input
    {
        protected PlayerIndex playerIndex;

        public InputV3(Action<GameTime> endFindPadCallback, Action<GameTime, Buttons, PressOrRelease> buttonActionCallback)
        {
            throw new NotImplementedException();
        }

        public virtual void Update(GameTime gameTime) { throw new NotImplementedException(); }

        public bool PadIndexFound { get; protected set; }
        public bool SinglePadDisconnected { get; protected set; }
        public PlayerIndex PlayerIndex { get { return this.playerIndex; } }
        public Vector2 StickLeft { get; protected set; }
        public Vector2 DPad { get; protected set; }
        public Vector2 Triggers { get; protected set; }
        public bool isPressedV3(Buttons button) { throw new NotImplementedException(); }
        public Vector2 MergeSticks(Vector2 a, Vector2 b) { throw new NotImplementedException(); }
    }
}
