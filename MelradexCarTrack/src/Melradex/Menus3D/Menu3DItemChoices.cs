using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.Menus3D
{
    /// <summary>An item showing its name and a value that left and right change.</summary>
    public abstract class Menu3DItemWithValue : Menu3DItem
    {
        /// <summary>Part of the panel's width, at its right, given to the value.</summary>
        readonly float valueWidth;

        protected Menu3DItemWithValue(int callbackID, string name, float valueWidth)
            : base(callbackID, name)
        {
            this.valueWidth = valueWidth;
        }

        protected Rectangle ValueArea
        {
            get
            {
                int w = (int)(this.settings.Width * this.valueWidth);
                return new Rectangle(this.settings.Width - w - Menu3DManager.BorderWidth * 2, 0, w, this.settings.Height);
            }
        }

        protected override void DrawLabel()
        {
            Rectangle value = this.ValueArea;
            this.DrawText(this.Name, MelradexGame.Draw2D.Font, new Rectangle(0, 0, value.X, this.settings.Height), Color.White, false);
            this.DrawText("<", MelradexGame.Draw2D.Font, new Rectangle(value.X, 0, 24, value.Height), Color.Gold, false);
            this.DrawText(">", MelradexGame.Draw2D.Font, new Rectangle(value.Right - 24, 0, 24, value.Height), Color.Gold, false);
            value.Inflate(-24, 0);
            this.DrawValue(value);
        }

        protected abstract void DrawValue(Rectangle area);
    }

    /// <summary>A choice among strings, held by its Callback object.</summary>
    public class Menu3DItemChoice : Menu3DItemWithValue
    {
        /// <summary>Holds the chosen index of a choice item.</summary>
        public class Callback
        {
            public int Value { get; set; }
        }

        readonly List<string> choices;
        readonly Callback callback;
        int drawnValue;

        public Menu3DItemChoice(int callbackID, string name, List<string> choices, Callback callback)
            : base(callbackID, name, 0.45f)
        {
            this.choices = choices;
            this.callback = callback;
        }

        internal override bool NeedsPreRender { get { return base.NeedsPreRender || this.drawnValue != this.callback.Value; } }

        internal override bool Change(int direction)
        {
            this.callback.Value = Utils.Modulo(this.callback.Value + direction, this.choices.Count);
            return true;
        }

        protected override void DrawValue(Rectangle area)
        {
            this.drawnValue = this.callback.Value;
            this.DrawText(this.choices[Utils.clamp(this.drawnValue, 0, this.choices.Count - 1)], MelradexGame.Draw2D.Font, area, Color.Gold, false);
        }
    }

    /// <summary>A colour taken along the palette, held by a CallbackColor.</summary>
    public class Menu3DItemChoiceColor : Menu3DItemWithValue
    {
        /// <summary>How far along the palette one step of left or right goes.</summary>
        const float Step = 1f / 48f;

        /// <summary>
        /// A colour chosen as a ratio along the palette: greys from black to white over the first
        /// part (LoadContent), then the hues from red round to red.
        /// </summary>
        public class CallbackColor
        {
            static float greyPart = 0.2f;

            /// <param name="greyPart">The part of the ratios (from 0) that goes from black to white.</param>
            public static void LoadContent(float greyPart)
            {
                CallbackColor.greyPart = greyPart;
            }

            public static Color ColorByRatioStatic(float ratio)
            {
                ratio = Utils.clampRatio(ratio);
                if (ratio <= greyPart)
                    return new Color(Vector3.One * ratio / greyPart);

                float hue = (ratio - greyPart) / (1f - greyPart) * 6f;
                float rising = hue % 1f;
                switch ((int)hue)
                {
                    case 0: return new Color(1f, rising, 0f);
                    case 1: return new Color(1f - rising, 1f, 0f);
                    case 2: return new Color(0f, 1f, rising);
                    case 3: return new Color(0f, 1f - rising, 1f);
                    case 4: return new Color(rising, 0f, 1f);
                    case 5: return new Color(1f, 0f, 1f - rising);
                    default: return Color.Red;
                }
            }

            /// <summary>The ratio whose colour is nearest to that colour.</summary>
            public static float FindColorRatio(Color color)
            {
                float best = 0f;
                int bestDistance = int.MaxValue;
                for (int i = 0; i <= 1000; i++)
                {
                    Color c = ColorByRatioStatic(i / 1000f);
                    int r = c.R - color.R, g = c.G - color.G, b = c.B - color.B;
                    int distance = r * r + g * g + b * b;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = i / 1000f;
                    }
                }
                return best;
            }

            Texture2D texture;
            float textureValue = -1;

            public float Value { get; set; }

            /// <summary>Sets Value to the ratio whose colour is nearest.</summary>
            public Color ValueColor { set { this.Value = FindColorRatio(value); } }

            /// <summary>
            /// A 1x1 texture of the colour. MonoGame makes and fills it on the drawing thread: read it
            /// while drawing, not from a thread the drawing thread waits for.
            /// </summary>
            public Texture2D TextureColor
            {
                get
                {
                    if (this.texture == null)
                        this.texture = new Texture2D(MelradexGame.Draw2D.Device, 1, 1);
                    if (this.textureValue != this.Value)
                    {
                        this.textureValue = this.Value;
                        this.texture.SetData(new Color[] { ColorByRatioStatic(this.Value) });
                    }
                    return this.texture;
                }
            }
        }

        readonly Func<CallbackColor> callback;
        float drawnValue = -1;

        /// <param name="valueWidth">The part of the panel's width, at its right, showing the colour.</param>
        /// <param name="callback">Gives the colour object to change (the player's current car).</param>
        public Menu3DItemChoiceColor(int callbackID, string name, float valueWidth, Func<CallbackColor> callback)
            : base(callbackID, name, valueWidth)
        {
            this.callback = callback;
        }

        internal override bool NeedsPreRender { get { return base.NeedsPreRender || this.drawnValue != this.callback().Value; } }

        internal override bool Change(int direction)
        {
            CallbackColor color = this.callback();
            float value = color.Value + direction * Step;
            color.Value = value - (float)Math.Floor(value);
            return true;
        }

        protected override void DrawValue(Rectangle area)
        {
            this.drawnValue = this.callback().Value;
            area.Inflate(-4, -area.Height / 5);
            MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.Draw2D.BlankTex, area, Color.Black);
            area.Inflate(-2, -2);
            MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.Draw2D.BlankTex, area, CallbackColor.ColorByRatioStatic(this.drawnValue));
        }
    }

    /// <summary>A choice among textures (car numbers, roof decals), held by its Callback object.</summary>
    public class Menu3DItemChoiceList : Menu3DItemWithValue
    {
        /// <summary>Holds the chosen index into a list of textures.</summary>
        public class Callback
        {
            public readonly Texture2D[] Textures;

            public Callback(Texture2D[] textures)
            {
                this.Textures = textures;
            }

            public int Value { get; set; }
        }

        readonly Func<Callback> callback;
        readonly bool keepAspect;
        readonly float pictureScale;

        /// <param name="valueWidth">The part of the panel's width, at its right, showing the texture.</param>
        /// <param name="keepAspect">Draw the texture with its own width to height ratio (else square).</param>
        /// <param name="pictureScale">Size of the texture against the panel's height.</param>
        /// <param name="callback">Gives the object to change (the player's current car).</param>
        public Menu3DItemChoiceList(int callbackID, string name, float valueWidth, bool keepAspect, float pictureScale, Func<Callback> callback)
            : base(callbackID, name, valueWidth)
        {
            this.keepAspect = keepAspect;
            this.pictureScale = pictureScale;
            this.callback = callback;
        }

        /// <summary>Drawn again every frame: the textures may be render targets drawn late.</summary>
        internal override bool NeedsPreRender { get { return true; } }

        internal override bool Change(int direction)
        {
            Callback list = this.callback();
            list.Value = Utils.Modulo(list.Value + direction, list.Textures.Length);
            return true;
        }

        protected override void DrawValue(Rectangle area)
        {
            Callback list = this.callback();
            Texture2D texture = list.Textures[Utils.clamp(list.Value, 0, list.Textures.Length - 1)];
            float height = area.Height * 0.9f * this.pictureScale;
            float width = this.keepAspect ? height * texture.Width / texture.Height : height;
            float scale = Math.Min(1f, area.Width / width);
            Vector2 size = new Vector2(width, height) * scale;
            MelradexGame.Draw2D.SpriteBatch.Draw(texture, new Rectangle((int)(area.Center.X - size.X / 2), (int)(area.Center.Y - size.Y / 2), (int)size.X, (int)size.Y), Color.White);
        }
    }
}
