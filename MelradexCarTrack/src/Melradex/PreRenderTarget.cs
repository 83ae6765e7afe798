using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    /// <summary>
    /// A render target redrawn by RenderAll on the frames it asks for (RenderThisFrame), then drawn
    /// as a sprite. Its content is premultiplied alpha and kept between frames.
    /// </summary>
    public abstract class PreRenderTarget
    {
        static readonly List<PreRenderTarget> items = new List<PreRenderTarget>();

        protected PreRenderTarget(int width, int height)
        {
            this.Texture = new RenderTarget2D(MelradexGame.Draw2D.Device, width, height, false, SurfaceFormat.Color,
                DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);
            lock (items)
                items.Add(this);
        }

        public virtual bool RenderThisFrame { get; set; }
        public RenderTarget2D Texture { get; protected set; }

        /// <summary>Draws the content; the target is set, Render clears it itself.</summary>
        protected abstract void Render();

        /// <summary>The texture centred on centerPos, scaled by transition (inside the caller's SpriteBatch.Begin).</summary>
        public virtual void Draw2D(Vector2 centerPos, float transition)
        {
            MelradexGame.Draw2D.SpriteBatch.Draw(this.Texture, centerPos, null, Color.White, 0f,
                new Vector2(this.Texture.Width / 2, this.Texture.Height / 2), transition, SpriteEffects.None, 0f);
        }

        /// <summary>Renders, in the order they were made, every target that asks for it this frame.</summary>
        public static void RenderAll()
        {
            PreRenderTarget[] all;
            lock (items)
                all = items.ToArray();

            GraphicsDevice device = MelradexGame.Draw2D.Device;
            foreach (PreRenderTarget p in all)
            {
                if (!p.RenderThisFrame)
                    continue;
                device.SetRenderTarget(p.Texture);
                p.Render();
            }
            device.SetRenderTarget(null);
        }
    }

    /// <summary>A render target whose callback is drawn once, on the first RenderAll after it is made.</summary>
    public class PreRenderTargetOnce : PreRenderTarget
    {
        readonly Action drawCallback;

        public PreRenderTargetOnce(Action drawCallback, int width, int height) : base(width, height)
        {
            this.drawCallback = drawCallback;
            this.RenderThisFrame = true;
        }

        protected override void Render()
        {
            this.drawCallback();
            this.RenderThisFrame = false;
        }
    }
}
