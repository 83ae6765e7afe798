using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    public enum SpriteFontOutlineType { QuadCross, EightFold }

    /// <summary>
    /// The 2D drawing helpers of a MelradexGame: device, sprite batch, fonts and outlined text.
    /// </summary>
    public class Drawing2D
    {
        public GraphicsDevice Device { get; protected set; }
        public SpriteBatch SpriteBatch { get; protected set; }
        public SpriteFont Font { get; protected set; }
        public SpriteFont FontTitle { get; protected set; }
        public Texture2D BlankTex { get; protected set; }

        public void PrepareFor3D() { throw new NotImplementedException(); }
        public void DrawString(string text, Vector2 position, Color color) { throw new NotImplementedException(); }
        public void DrawString(string text, Vector2 position, Color color, Vector2 scale) { throw new NotImplementedException(); }
        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color) { throw new NotImplementedException(); }
        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, int outlineWidth) { throw new NotImplementedException(); }
        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, int outlineWidth, SpriteEffects effects) { throw new NotImplementedException(); }
        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, SpriteFontOutlineType outline) { throw new NotImplementedException(); }
    }
}
