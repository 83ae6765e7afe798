/*
 * These are panels that Menu3DManager draws over the screen during play: a current/best number
 * panel, a button prompt, and a captioned picture. Game code creates each panel with a Callback
 * object and then only writes to that callback. The manager polls Shown and NeedsPreRender and
 * calls DrawLabel to draw the panel into its texture. Constructing an overlay registers it with
 * the manager. Constructing a prompt also adds it to a static list, which HandleInput scans when a
 * button is pressed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Melradex.Menus3D
{
    /// <summary>
    /// A panel that Menu3DManager draws over everything, at its own height, while it is shown
    /// (gameplay indicators and prompts).
    /// </summary>
    public abstract class Menu3DOverlay : Menu3DItem
    {
        /// <summary>
        /// Registration happens under a lock on the shared list, so creating the object is all it
        /// takes for the manager to draw it.
        /// </summary>
        protected Menu3DOverlay(int callbackID, string name, float y)
            : base(callbackID, name)
        {
            this.PositionY = y;
            lock (Menu3DManager.Overlays)
                Menu3DManager.Overlays.Add(this);
        }

        /// <summary>
        /// Polled by the manager to decide whether to draw the panel.
        /// </summary>
        internal abstract bool Shown { get; }
    }

    /// <summary>A "label value" panel shown while the value changes, with the best value under it.</summary>
    public class GameplayIndicator : Menu3DOverlay
    {
        /// <summary>
        /// The values game code writes through Update, which the panel reads when it is polled and
        /// drawn.
        /// </summary>
        public class Callback
        {
            internal readonly string MaxLabel, CurrentLabel;
            internal readonly int MaxValue;
            internal bool Show;
            internal int Current, Max;

            /// <param name="maxValue">The highest value shown.</param>
            public Callback(string maxLabel, string currentLabel, int maxValue)
            {
                this.MaxLabel = maxLabel;
                this.CurrentLabel = currentLabel;
                this.MaxValue = maxValue;
            }

            public bool Changing { get; private set; }

            /// <summary>Called each frame: the panel shows while show and changing.</summary>
            public void Update(bool show, bool changing, int current, int max)
            {
                this.Show = show;
                this.Changing = changing;
                this.Current = current;
                this.Max = max;
            }
        }

        readonly Callback callback;
        /// <summary>
        /// Starting at -1 differs from any non-negative value, so the first poll asks for a draw.
        /// </summary>
        int drawnCurrent = -1, drawnMax = -1;

        public GameplayIndicator(float y, Callback callback)
            : base(-1, "", y)
        {
            this.callback = callback;
            // The panel is three quarters of an item wide and one and a half items high.
            this.settings.Width = Menu3DManager.ItemWidth * 3 / 4;
            this.settings.Height = Menu3DManager.ItemHeight * 3 / 2;
            this.settings.Scale = new Vector3(this.settings.Width, 8, this.settings.Height);
        }

        internal override bool Shown { get { return this.callback.Show && this.callback.Changing; } }

        internal override bool NeedsPreRender
        {
            // The texture is drawn again only when the current or best value differs from the last
            // drawn one.
            get { return base.NeedsPreRender || this.drawnCurrent != this.callback.Current || this.drawnMax != this.callback.Max; }
        }

        protected override void DrawLabel()
        {
            // The drawn values are recorded first, so NeedsPreRender stays false until the
            // callback changes again.
            this.drawnCurrent = this.callback.Current;
            this.drawnMax = this.callback.Max;
            int h = this.settings.Height;
            // Values are capped at MaxValue: with a MaxValue of 999, a current value of 1200 shows
            // as 999. The current line fills the top three fifths and the best line the bottom
            // half.
            this.DrawText(this.callback.CurrentLabel + Math.Min(this.drawnCurrent, this.callback.MaxValue), MelradexGame.Draw2D.Font,
                new Rectangle(0, 0, this.settings.Width, h * 3 / 5), Color.White, false);
            this.DrawText(this.callback.MaxLabel + Math.Min(this.drawnMax, this.callback.MaxValue), MelradexGame.Draw2D.Font,
                new Rectangle(0, h / 2, this.settings.Width, h / 2), Color.Gold, false);
        }
    }

    /// <summary>A text with a button picture; pressing that button while shown activates it.</summary>
    public class GameplayPrompt : Menu3DOverlay
    {
        public class Callback
        {
            internal readonly int CallbackID;
            internal readonly string Text;
            internal readonly Texture2D ButtonTexture;
            internal readonly Buttons Button;
            /// <summary>
            /// Set and cleared through Shown, which records a Restart when the prompt is hidden.
            /// </summary>
            bool shown;

            /// <param name="callbackID">Given to the menus' activated callback when the button is pressed.</param>
            public Callback(int callbackID, string text, Texture2D buttonTexture, Buttons button)
            {
                this.CallbackID = callbackID;
                this.Text = text;
                this.ButtonTexture = buttonTexture;
                this.Button = button;
            }

            /// <summary>Hiding it and showing it again plays its transition again.</summary>
            public bool Shown
            {
                get { return this.shown; }
                set
                {
                    // Only a change from shown to hidden sets Restart. The next read of the
                    // panel's Shown resets the transition, so it plays again when shown.
                    if (this.shown && !value)
                        this.Restart = true;
                    this.shown = value;
                }
            }

            internal bool Restart;
        }

        /// <summary>
        /// Every prompt created, kept so the static HandleInput can find the one bound to a pressed
        /// button.
        /// </summary>
        static readonly List<GameplayPrompt> prompts = new List<GameplayPrompt>();
        readonly Callback callback;

        public GameplayPrompt(float y, Callback callback)
            : base(callback.CallbackID, callback.Text, y)
        {
            this.callback = callback;
            lock (prompts)
                prompts.Add(this);
        }

        internal override bool Shown
        {
            get
            {
                // This getter has a side effect: it consumes the Restart flag and resets the
                // item's transition before reporting visibility.
                if (this.callback.Restart)
                {
                    this.callback.Restart = false;
                    this.ResetTransition();
                }
                return this.callback.Shown;
            }
        }

        protected override void DrawLabel()
        {
            int h = this.settings.Height, pictureWidth = 0;
            // BlankTex stands for no picture. In that case pictureWidth stays 0 and the text uses
            // the whole width.
            if (this.callback.ButtonTexture != MelradexGame.Draw2D.BlankTex)
            {
                // The picture reserves a width of one height, and the button image is drawn at
                // three quarters of the height.
                pictureWidth = h;
                MelradexGame.Draw2D.SpriteBatch.Draw(this.callback.ButtonTexture, new Rectangle(h / 2, h / 8, h * 3 / 4, h * 3 / 4), Color.White);
            }
            this.DrawText(this.Name, MelradexGame.Draw2D.Font, new Rectangle(pictureWidth, 0, this.settings.Width - pictureWidth, h), Color.White, false);
        }

        /// <summary>A press of a shown prompt's button activates it; true if one took the press.</summary>
        public static bool HandleInput(Buttons button, Utils.Input.PressOrRelease pressOrRelease)
        {
            // Releases are never taken, so the caller can pass them on.
            if (pressOrRelease != Utils.Input.PressOrRelease.Press)
                return false;
            lock (prompts)
            {
                // Prompts are checked in creation order, and only the first shown prompt with a
                // matching button is activated.
                foreach (GameplayPrompt prompt in prompts)
                {
                    if (prompt.callback.Shown && prompt.callback.Button == button)
                    {
                        Menu3DManager.Instance.Activate(prompt.callback.CallbackID);
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>A text over a texture (the player's car icon), on the right of the screen, shown while asked.</summary>
    public class IndicatorTexture : Menu3DOverlay
    {
        public class Callback
        {
            internal readonly string Text;
            internal readonly Texture2D Texture;

            public Callback(string text, Texture2D texture)
            {
                this.Text = text;
                this.Texture = texture;
            }

            public bool Shown { get; set; }
        }

        readonly Callback callback;

        public IndicatorTexture(float y, Callback callback)
            : base(-1, callback.Text, y)
        {
            this.callback = callback;
            // The panel is half an item wide and three items high, with its left edge placed so
            // its right edge sits GapStartX from the screen's right side.
            this.settings.Width = Menu3DManager.ItemWidth / 2;
            this.settings.Height = Menu3DManager.ItemHeight * 3;
            this.settings.Scale = new Vector3(this.settings.Width, 8, this.settings.Height);
            this.settings.GapPixelStartX = Menu3DManager.ScreenSize.X - Menu3DManager.GapStartX - this.settings.Width;
            this.settings.PosLeftMax = -600;
        }

        internal override bool Shown { get { return this.callback.Shown; } }

        /// <summary>Drawn again every frame: the texture may be a render target drawn again later.</summary>
        internal override bool NeedsPreRender { get { return true; } }

        protected override void DrawLabel()
        {
            int w = this.settings.Width, h = this.settings.Height;
            this.DrawText(this.Name, MelradexGame.Draw2D.Font, new Rectangle(0, 0, w, h / 3), Color.White, false);
            Texture2D t = this.callback.Texture;
            // The texture is fitted into the lower two thirds, less margins, keeping its aspect
            // ratio. For w 200, h 300 and a 256×128 texture, the scale is min(180/256, 190/128) =
            // 0.703.
            float scale = Math.Min((w - 20f) / t.Width, (h * 2 / 3 - 10f) / t.Height);
            // The texture's centre sits at height 2h/3 - 5. With the fitted height at most 2h/3 -
            // 10, the picture stays between h/3 and h - 10, below the text.
            MelradexGame.Draw2D.SpriteBatch.Draw(t, new Vector2(w / 2, h * 2 / 3 - 5), null, Color.White, 0, new Vector2(t.Width / 2, t.Height / 2), scale, SpriteEffects.None, 0);
        }
    }
}
