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
        /// <summary>The buttons whose presses and releases go to the button callback.</summary>
        static readonly Buttons[] reportedButtons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back,
            Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.LeftStick, Buttons.RightStick };

        protected PlayerIndex playerIndex;

        readonly Action<GameTime> endFindPadCallback;
        readonly Action<GameTime, Buttons, PressOrRelease> buttonActionCallback;
        GamePadState current, previous;
        /// <summary>Whether the player's pad is the keyboard (no pad was connected).</summary>
        bool keyboardPad;

        public InputV3(Action<GameTime> endFindPadCallback, Action<GameTime, Buttons, PressOrRelease> buttonActionCallback)
        {
            this.endFindPadCallback = endFindPadCallback;
            this.buttonActionCallback = buttonActionCallback;
            KeyboardGamePad.Watch(MelradexGame.Instance.Window);
        }

        /// <summary>
        /// Until a pad is found, looks for A or Start on pads one to four; then compares the pad
        /// with the last frame and reports each change of a button.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {
            if (!this.PadIndexFound)
            {
                this.FindPad(gameTime);
                return;
            }

            this.previous = this.current;
            this.current = this.keyboardPad ? KeyboardGamePad.GetState() : GamePad.GetState(this.playerIndex);
            this.SinglePadDisconnected = !this.current.IsConnected;
            // GamePad.GetState already applies the stick dead zone.
            this.StickLeft = this.current.ThumbSticks.Left;
            this.DPad = new Vector2(Axis(this.current.DPad.Right, this.current.DPad.Left), Axis(this.current.DPad.Up, this.current.DPad.Down));
            this.Triggers = new Vector2(this.current.Triggers.Left, this.current.Triggers.Right);

            foreach (Buttons b in reportedButtons)
            {
                bool down = this.current.IsButtonDown(b);
                if (down != this.previous.IsButtonDown(b))
                    this.buttonActionCallback(gameTime, b, down ? PressOrRelease.Press : PressOrRelease.Release);
            }
        }

        void FindPad(GameTime gameTime)
        {
            for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; i++)
            {
                GamePadState state = GamePad.GetState(i);
                bool keyboard = !state.IsConnected && i == PlayerIndex.One;
                if (keyboard)
                    state = KeyboardGamePad.GetState();

                if (state.IsButtonDown(Buttons.A) || state.IsButtonDown(Buttons.Start))
                {
                    this.playerIndex = i;
                    this.keyboardPad = keyboard;
                    // The press that chose the pad is not reported as a button press.
                    this.current = state;
                    this.PadIndexFound = true;
                    this.endFindPadCallback(gameTime);
                    return;
                }
            }
        }

        static float Axis(ButtonState positive, ButtonState negative)
        {
            return (positive == ButtonState.Pressed ? 1f : 0f) - (negative == ButtonState.Pressed ? 1f : 0f);
        }

        public bool PadIndexFound { get; protected set; }
        /// <summary>The player's pad went away (the keyboard never does).</summary>
        public bool SinglePadDisconnected { get; protected set; }
        public PlayerIndex PlayerIndex { get { return this.playerIndex; } }
        public Vector2 StickLeft { get; protected set; }
        /// <summary>The D-pad as -1..1 on each axis, Y up.</summary>
        public Vector2 DPad { get; protected set; }
        /// <summary>X the left trigger, Y the right one.</summary>
        public Vector2 Triggers { get; protected set; }

        public bool isPressedV3(Buttons button)
        {
            return this.current.IsButtonDown(button);
        }

        /// <summary>Each axis from whichever of the two has it pushed further.</summary>
        public Vector2 MergeSticks(Vector2 a, Vector2 b)
        {
            return new Vector2(Math.Abs(a.X) >= Math.Abs(b.X) ? a.X : b.X, Math.Abs(a.Y) >= Math.Abs(b.Y) ? a.Y : b.Y);
        }
    }
}
