using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    /// <summary>
    /// A render target redrawn by RenderAll on the frames it asks for, then drawn as a sprite.
    /// </summary>
    public abstract class PreRenderTarget
    {
        protected PreRenderTarget(int width, int height) { throw new NotImplementedException(); }

        public virtual bool RenderThisFrame { get; set; }
        public RenderTarget2D Texture { get; protected set; }
        protected abstract void Render();
        public virtual void Draw2D(Vector2 centerPos, float transition) { throw new NotImplementedException(); }
        public static void RenderAll() { throw new NotImplementedException(); }
    }

    /// <summary>A render target whose callback is drawn once.</summary>
    public class PreRenderTargetOnce : PreRenderTarget
    {
        public PreRenderTargetOnce(Action drawCallback, int width, int height) : base(width, height) { throw new NotImplementedException(); }

        protected override void Render() { throw new NotImplementedException(); }
    }
}
