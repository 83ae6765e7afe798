using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex.CarTrack
{
    /// <summary>
    /// The crowd in the stands: a texture of avatars rendered once (rows of avatar cells, in groups
    /// that the stands' quads are cut along), put on quads in every stand; and the avatars of the
    /// results screen.
    /// </summary>
    public static class AvatarCrowd
    {
        const int RendererCount = 20;

        static RenderTarget2D texture;
        static int avatarSize, rowsRendered;
        static VertexPositionNormalTexture[] vertices;
        static VertexPositionNormalTexture[] verticesInBuffer;
        static VertexBuffer vertexBuffer;
        static BasicEffect effect;
        static PlayerIndex player;

        /// <summary>True once the crowd texture is rendered.</summary>
        public static bool Ready { get; private set; }
        /// <summary>How much of the crowd texture is rendered, 0 to 1.</summary>
        public static float ReadyRatio { get; private set; }
        /// <summary>True while the crowd texture waits to be rendered by Initialize on the drawing thread.</summary>
        public static bool DeferredRender { get; private set; }

        /// <summary>The player's pad: the player's avatar is made for it.</summary>
        public static PlayerIndex Player
        {
            get { return player; }
            set
            {
                player = value;
                if (PlayerRender != null)
                    PlayerRender.Dispose();
                PlayerRender = new AvatarRenderer(AvatarDescription.CreateRandom());
            }
        }

        public static AvatarRenderer PlayerRender { get; private set; }
        /// <summary>The crowd's avatars (shared by the texture's cells and the results screen).</summary>
        public static AvatarRenderer[] aRenders { get; private set; }
        /// <summary>The player's animation on the results screen.</summary>
        public static AvatarAnimation aAnim { get; private set; }
        /// <summary>The crowd's animation.</summary>
        public static AvatarAnimation AnimClap { get; private set; }
        /// <summary>Width over height of the crowd texture, and of a stand row's quad.</summary>
        public static float RowRatio { get { return 4f; } }
        /// <summary>The crowd texture's columns are in this many groups; stand rows are cut between groups.</summary>
        public static int AvatarGroupsPerRowCount { get { return 8; } }

        /// <summary>Makes the crowd texture (textureWidth wide, avatar cells of avatarCellSize pixels) and the avatars; Initialize renders it.</summary>
        public static void LoadContent(int textureWidth, int avatarCellSize)
        {
            texture = new RenderTarget2D(MelradexGame.Draw2D.Device, textureWidth, (int)(textureWidth / RowRatio), false,
                SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            avatarSize = avatarCellSize;
            aRenders = new AvatarRenderer[RendererCount];
            for (int i = 0; i < RendererCount; i++)
                aRenders[i] = new AvatarRenderer(AvatarDescription.CreateRandom());
            aAnim = new AvatarAnimation(AvatarAnimationPreset.Celebrate);
            AnimClap = new AvatarAnimation(AvatarAnimationPreset.Clap);
            rowsRendered = 0;
            ReadyRatio = 0;
            Ready = false;
            DeferredRender = true;
        }

        /// <summary>
        /// Renders one row of avatar cells into the crowd texture (called each frame while
        /// DeferredRender): a figure in each cell under the avatar drawn there.
        /// </summary>
        public static void Initialize()
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            SpriteBatch batch = MelradexGame.Draw2D.SpriteBatch;
            int rows = texture.Height / avatarSize, columns = texture.Width / avatarSize;
            Random random = new Random(rowsRendered);
            device.SetRenderTarget(texture);
            if (rowsRendered == 0)
                device.Clear(Color.Transparent);

            batch.Begin();
            for (int c = 0; c < columns; c++)
            {
                Rectangle cell = new Rectangle(c * avatarSize, rowsRendered * avatarSize, avatarSize, avatarSize);
                Color shirt = new Color(random.Next(40, 256), random.Next(40, 256), random.Next(40, 256));
                Color skin = Color.Lerp(new Color(255, 220, 180), new Color(110, 70, 40), (float)random.NextDouble());
                int s = avatarSize / 16;
                batch.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(cell.X + 3 * s, cell.Y + 9 * s, 10 * s, 7 * s), shirt);
                batch.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(cell.X + 5 * s, cell.Y + 3 * s, 6 * s, 6 * s), skin);
            }
            batch.End();

            for (int c = 0; c < columns; c++)
            {
                device.Viewport = new Viewport(c * avatarSize, rowsRendered * avatarSize, avatarSize, avatarSize);
                AvatarRenderer renderer = aRenders[(rowsRendered * columns + c) % RendererCount];
                renderer.World = Matrix.Identity;
                renderer.View = Matrix.CreateLookAt(new Vector3(0, 1f, 2.5f), Vector3.UnitY, Vector3.Up);
                renderer.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.1f, 10f);
                renderer.Draw(AnimClap);
            }
            device.SetRenderTarget(null);

            rowsRendered++;
            ReadyRatio = (float)rowsRendered / rows;
            if (rowsRendered == rows)
            {
                DeferredRender = false;
                Ready = true;
            }
        }

        /// <summary>The crowd quads of every stand, alpha blended over the scene.</summary>
        public static void Draw()
        {
            VertexPositionNormalTexture[] current = vertices;
            if (!Ready || current == null || current.Length == 0)
                return;
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            if (effect == null)
            {
                effect = new BasicEffect(device);
                effect.TextureEnabled = true;
                effect.Texture = texture;
            }
            if (current != verticesInBuffer)
            {
                if (vertexBuffer != null)
                    vertexBuffer.Dispose();
                vertexBuffer = new VertexBuffer(device, VertexPositionNormalTexture.VertexDeclaration, current.Length, BufferUsage.WriteOnly);
                vertexBuffer.SetData(current);
                verticesInBuffer = current;
            }
            effect.View = MelradexGame.Instance.Camera.View;
            effect.Projection = MelradexGame.Instance.Camera.Proj;

            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            device.SetVertexBuffer(vertexBuffer);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawPrimitives(PrimitiveType.TriangleList, 0, current.Length / 3);
            }
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// The crowd quads of every stand: the quads of one stand turned by each stand's yaw (W) and
        /// moved to its position (XYZ).
        /// </summary>
        public static void SetPositions(List<VertexPositionNormalTexture> verticesForOneGradin, List<Vector4> gradinPositionsRotations)
        {
            VertexPositionNormalTexture[] all = new VertexPositionNormalTexture[verticesForOneGradin.Count * gradinPositionsRotations.Count];
            int k = 0;
            foreach (Vector4 posRot in gradinPositionsRotations)
            {
                Matrix transform = Matrix.CreateRotationY(posRot.W) * Matrix.CreateTranslation(posRot.X, posRot.Y, posRot.Z);
                foreach (VertexPositionNormalTexture v in verticesForOneGradin)
                    all[k++] = new VertexPositionNormalTexture(Vector3.Transform(v.Position, transform), Vector3.TransformNormal(v.Normal, transform), v.TextureCoordinate);
            }
            vertices = all;
        }
    }
}
