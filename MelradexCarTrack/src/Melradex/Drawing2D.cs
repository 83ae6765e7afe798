using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    /// <summary>The outline patterns of DrawStringOutlined: 4 or 8 copies around the text.</summary>
    public enum SpriteFontOutlineType { QuadCross, EightFold }

    /// <summary>
    /// The 2D drawing helpers of a MelradexGame: device, sprite batch, fonts and outlined text.
    /// The Draw methods draw inside the caller's SpriteBatch.Begin / End.
    /// </summary>
    public class Drawing2D
    {
        /// <summary>Outline width in pixels of the forms that do not give one.</summary>
        const int DefaultOutlineWidth = 2;

        static readonly Point[] QuadCross = { new Point(-1, 0), new Point(1, 0), new Point(0, -1), new Point(0, 1) };
        static readonly Point[] EightFold = { new Point(-1, 0), new Point(1, 0), new Point(0, -1), new Point(0, 1),
            new Point(-1, -1), new Point(1, -1), new Point(-1, 1), new Point(1, 1) };

        public Drawing2D(GraphicsDevice device, ContentManager content)
        {
            this.Device = device;
            this.SpriteBatch = new SpriteBatch(device);
            Texture2D blank = new Texture2D(device, 1, 1);
            blank.SetData(new Color[] { Color.White });
            this.BlankTex = blank;
            this.Font = content.Load<SpriteFont>("Fonts/font");
            this.FontTitle = content.Load<SpriteFont>("Fonts/fontTitle");
        }

        public GraphicsDevice Device { get; protected set; }
        public SpriteBatch SpriteBatch { get; protected set; }
        public SpriteFont Font { get; protected set; }
        public SpriteFont FontTitle { get; protected set; }
        /// <summary>A 1x1 white texture.</summary>
        public Texture2D BlankTex { get; protected set; }

        /// <summary>Puts back the states 3D drawing expects after a SpriteBatch changed them.</summary>
        public void PrepareFor3D()
        {
            this.Device.BlendState = BlendState.Opaque;
            this.Device.DepthStencilState = DepthStencilState.Default;
            this.Device.SamplerStates[0] = SamplerState.LinearWrap;
            this.Device.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>Plain text in Font, from its top left corner.</summary>
        public void DrawString(string text, Vector2 position, Color color)
        {
            this.SpriteBatch.DrawString(this.Font, text, position, color);
        }

        public void DrawString(string text, Vector2 position, Color color, Vector2 scale)
        {
            this.SpriteBatch.DrawString(this.Font, text, position, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        /// <summary>Text centred on position, outlined in black.</summary>
        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color)
        {
            this.DrawStringOutlined(text, font, position, color, 1f, DefaultOutlineWidth, SpriteEffects.None);
        }

        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, int outlineWidth)
        {
            this.DrawStringOutlined(text, font, position, color, scale, outlineWidth, SpriteEffects.None);
        }

        /// <summary>
        /// Text centred on position, with a black outline outlineWidth pixels wide around it.
        /// </summary>
        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, int outlineWidth, SpriteEffects effects)
        {
            this.DrawOutlined(text, font, position, color, scale, EightFold, outlineWidth, effects);
        }

        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, SpriteFontOutlineType outline)
        {
            this.DrawOutlined(text, font, position, color, scale, outline == SpriteFontOutlineType.QuadCross ? QuadCross : EightFold,
                DefaultOutlineWidth, SpriteEffects.None);
        }

        void DrawOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, Point[] directions, int outlineWidth, SpriteEffects effects)
        {
            Vector2 origin = font.MeasureString(text) / 2f;
            // The outline fades with the text.
            Color outlineColor = Color.Black * (color.A / 255f);
            foreach (Point d in directions)
                this.SpriteBatch.DrawString(font, text, position + new Vector2(d.X, d.Y) * outlineWidth, outlineColor, 0f, origin, scale, effects, 0f);
            this.SpriteBatch.DrawString(font, text, position, color, 0f, origin, scale, effects, 0f);
        }
    }
}
