using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    /// <summary>A 1x1 texture of one colour.</summary>
    public class SolidTexture
    {
        public SolidTexture(Color color) { throw new NotImplementedException(); }
        public Texture2D Texture { get; private set; }
        public static void Initialize() { throw new NotImplementedException(); }
    }

    public static class Drawing3D_V2
    {
        public static void ChangeEffectUsedByModel(Model model, Effect effect) { throw new NotImplementedException(); }
        public static void DrawModelMesh_CustomEffect(Effect effect, ModelMesh mesh, Matrix world, string technique) { throw new NotImplementedException(); }
        public static RenderTarget2D NewRenderTarget(int width, int height) { throw new NotImplementedException(); }
    }

    /// <summary>The free debug camera: off in this game.</summary>
    public class QuakeCam
    {
        public static bool Enabled { get { return false; } }
        public static QuakeCam Instance { get { return null; } }
        public BoundingFrustum Frustum { get { return null; } }
    }

    /// <summary>
    /// The 3D scene's render target, up to maxFactor times the base size, whose drawn part
    /// shrinks when frames run late.
    /// </summary>
    public static class SuperSamplingDynamic
    {
        public static void LoadContent(Point baseSize, float maxFactor) { throw new NotImplementedException(); }
        public static void Update(GameTime gameTime) { throw new NotImplementedException(); }
        public static void SetRenderTarget() { throw new NotImplementedException(); }
        public static int CurrentWidth { get; private set; }
        public static int CurrentHeight { get; private set; }
        public static float RatioToMaxSize { get; private set; }
        public static SamplerState Sampler { get; private set; }
        public static RenderTarget2D SceneTarget { get; private set; }
        public static Rectangle SourceRectangle { get; private set; }
    }
}
