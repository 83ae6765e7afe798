using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    /// <summary>
    /// A 1x1 texture of one colour. Its texture exists once SolidTexture.Initialize has run (those
    /// made later get theirs at once).
    /// </summary>
    public class SolidTexture
    {
        static readonly List<SolidTexture> waiting = new List<SolidTexture>();
        static bool initialized;

        public SolidTexture(Color color)
        {
            this.Color = color;
            lock (waiting)
            {
                if (!initialized)
                {
                    waiting.Add(this);
                    return;
                }
            }
            this.CreateTexture();
        }

        public Color Color { get; private set; }
        public Texture2D Texture { get; private set; }

        /// <summary>Creates the textures of the solid textures made so far.</summary>
        public static void Initialize()
        {
            SolidTexture[] made;
            lock (waiting)
            {
                initialized = true;
                made = waiting.ToArray();
                waiting.Clear();
            }
            foreach (SolidTexture s in made)
                s.CreateTexture();
        }

        void CreateTexture()
        {
            Texture2D texture = new Texture2D(MelradexGame.Draw2D.Device, 1, 1);
            texture.SetData(new Color[] { this.Color });
            this.Texture = texture;
        }
    }

    public static class Drawing3D_V2
    {
        /// <summary>Every part of every mesh of the model draws with that effect (the same instance).</summary>
        public static void ChangeEffectUsedByModel(Model model, Effect effect)
        {
            foreach (ModelMesh mesh in model.Meshes)
                foreach (ModelMeshPart part in mesh.MeshParts)
                    part.Effect = effect;
        }

        /// <summary>
        /// Draws every part of the mesh with the effect at world, with the camera's view and
        /// projection, in technique unless it is empty. The other parameters (texture, light) stay as set.
        /// </summary>
        public static void DrawModelMesh_CustomEffect(Effect effect, ModelMesh mesh, Matrix world, string technique)
        {
            Camera3D camera = MelradexGame.Instance.Camera;
            effect.Parameters["World"].SetValue(world);
            effect.Parameters["View"].SetValue(camera.View);
            effect.Parameters["Projection"].SetValue(camera.Proj);
            if (!string.IsNullOrEmpty(technique))
                effect.CurrentTechnique = effect.Techniques[technique];

            GraphicsDevice device = MelradexGame.Draw2D.Device;
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                if (part.PrimitiveCount == 0)
                    continue;
                device.SetVertexBuffer(part.VertexBuffer);
                device.Indices = part.IndexBuffer;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
                }
            }
        }

        /// <summary>A colour target with a depth buffer whose content is kept between frames.</summary>
        public static RenderTarget2D NewRenderTarget(int width, int height)
        {
            return new RenderTarget2D(MelradexGame.Draw2D.Device, width, height, false, SurfaceFormat.Color,
                DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);
        }
    }

    /// <summary>The free debug camera: off in this game.</summary>
    public class QuakeCam
    {
        public static bool Enabled { get { return false; } }
        public static QuakeCam Instance { get { return null; } }
        public BoundingFrustum Frustum { get { return null; } }
    }

    /// <summary>
    /// The 3D scene's render target, maxFactor times the base size, of which only the top left
    /// CurrentWidth x CurrentHeight is drawn: that size follows the frame time, between 3/4 of the
    /// base size when frames run late and the whole target when there is time to spare.
    /// </summary>
    public static class SuperSamplingDynamic
    {
        const float MinFactor = 0.75f, FactorStep = 0.05f;
        /// <summary>Busy share of the frame time above which the size goes down, and below which it goes up.</summary>
        const double LateShare = 0.9d, SpareShare = 0.6d;

        static Point baseSize;
        static float maxFactor, factor;
        static double averageBusySeconds;

        public static void LoadContent(Point baseSize, float maxFactor)
        {
            SuperSamplingDynamic.baseSize = baseSize;
            SuperSamplingDynamic.maxFactor = maxFactor;
            SceneTarget = new RenderTarget2D(MelradexGame.Draw2D.Device, (int)(baseSize.X * maxFactor), (int)(baseSize.Y * maxFactor),
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.DiscardContents);
            Sampler = SamplerState.LinearClamp;
            averageBusySeconds = MelradexGame.Instance.TargetElapsedTime.TotalSeconds * (LateShare + SpareShare) / 2d;
            SetFactor(1f);
        }

        /// <summary>Follows the busy time of the last frames (MelradexGame.TimeIntoFrameAtEndDraw).</summary>
        public static void Update(GameTime gameTime)
        {
            double target = MelradexGame.Instance.TargetElapsedTime.TotalSeconds;
            averageBusySeconds += (MelradexGame.Instance.TimeIntoFrameAtEndDraw - averageBusySeconds) * 0.1d;
            if (averageBusySeconds > target * LateShare)
                SetFactor(factor - FactorStep);
            else if (averageBusySeconds < target * SpareShare)
                SetFactor(factor + FactorStep);
        }

        /// <summary>Sets the scene target (cleared) with the viewport of the drawn size.</summary>
        public static void SetRenderTarget()
        {
            MelradexGame.Draw2D.Device.SetRenderTarget(SceneTarget);
            MelradexGame.Draw2D.Device.Viewport = new Viewport(SourceRectangle);
        }

        static void SetFactor(float newFactor)
        {
            factor = MathHelper.Clamp(newFactor, MinFactor, maxFactor);
            CurrentWidth = Math.Min(SceneTarget.Width, (int)(baseSize.X * factor));
            CurrentHeight = Math.Min(SceneTarget.Height, (int)(baseSize.Y * factor));
            RatioToMaxSize = CurrentWidth / (float)SceneTarget.Width;
            SourceRectangle = new Rectangle(0, 0, CurrentWidth, CurrentHeight);
        }

        public static int CurrentWidth { get; private set; }
        public static int CurrentHeight { get; private set; }
        /// <summary>The drawn width's share of the target's width.</summary>
        public static float RatioToMaxSize { get; private set; }
        public static SamplerState Sampler { get; private set; }
        public static RenderTarget2D SceneTarget { get; private set; }
        /// <summary>The drawn part of SceneTarget.</summary>
        public static Rectangle SourceRectangle { get; private set; }
    }
}
