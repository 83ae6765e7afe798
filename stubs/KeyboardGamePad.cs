// Stand-in for the Xbox 360 controller, which the game is played with: when MonoGame sees no game pad
// on pad one, the game reads this pad built from the keyboard instead. Real pads keep working.
// Keys: arrows = left stick and D-pad, Enter = A, Escape = B, X = X, Y = Y, Space = Start,
// Backspace = Back, Q / E = left / right shoulder, Z / C = left / right trigger.
// A key pressed and let go between two reads (a tap while a frame draws slowly) counts as held for one read.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Input
{
    public static class KeyboardGamePad
    {
        static readonly Keys[] keys = { Keys.Enter, Keys.Escape, Keys.X, Keys.Y, Keys.Space, Keys.Back, Keys.Q, Keys.E,
            Keys.Up, Keys.Down, Keys.Left, Keys.Right };
        static readonly Buttons[] buttons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back,
            Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };

        static readonly List<Keys> tapped = new List<Keys>();

        /// <summary>Listens to the window's key presses, so that a tap shorter than a frame is not lost.</summary>
        public static void Watch(GameWindow window)
        {
            window.KeyDown += delegate(object sender, InputKeyEventArgs e)
            {
                lock (tapped)
                {
                    if (tapped.Count < 16)
                        tapped.Add(e.Key);
                }
            };
        }

        /// <summary>The state of a connected pad whose buttons, sticks and triggers are keys held now.</summary>
        public static GamePadState GetState()
        {
            KeyboardState k;
            lock (tapped)
            {
                tapped.AddRange(Keyboard.GetState().GetPressedKeys());
                k = new KeyboardState(tapped.ToArray());
                tapped.Clear();
            }
            List<Buttons> down = new List<Buttons>();
            for (int i = 0; i < keys.Length; i++)
            {
                if (k.IsKeyDown(keys[i]))
                    down.Add(buttons[i]);
            }

            return new GamePadState(Axes(k, Keys.Left, Keys.Right, Keys.Down, Keys.Up), Vector2.Zero,
                k.IsKeyDown(Keys.Z) ? 1f : 0f, k.IsKeyDown(Keys.C) ? 1f : 0f, down.ToArray());
        }

        static Vector2 Axes(KeyboardState k, Keys left, Keys right, Keys down, Keys up)
        {
            return new Vector2((k.IsKeyDown(right) ? 1f : 0f) - (k.IsKeyDown(left) ? 1f : 0f), (k.IsKeyDown(up) ? 1f : 0f) - (k.IsKeyDown(down) ? 1f : 0f));
        }
    }
}
