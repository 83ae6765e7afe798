using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex.CarTrack
{
    /// <summary>
    /// The crowd in the stands: a texture of one row of avatars rendered once (its bottom band, in
    /// groups that the stands' quads are cut along, transparent above), put on the quads of each
    /// step of every stand; and the avatars of the results screen.
    /// </summary>
    public static class AvatarCrowd
    {
        const int RendererCount = 20;

        static RenderTarget2D texture;
        static int avatarSize, groupsRendered;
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
        /// <summary>Width over height of the crowd texture, and of a stand step's quad.</summary>
        public static float RowRatio { get { return 4f; } }
        /// <summary>The crowd texture's avatars are in this many groups; a stand step's quad is cut between two groups.</summary>
        public static int AvatarGroupsPerRowCount { get { return 8; } }

        /// <summary>Makes the crowd texture (textureWidth wide, avatars avatarCellSize pixels wide) and the avatars; Initialize renders it.</summary>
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
            groupsRendered = 0;
            ReadyRatio = 0;
            Ready = false;
            DeferredRender = true;
        }

        /// <summary>
        /// Renders one group of avatars into the crowd texture (called each frame while
        /// DeferredRender): a figure in each avatar's cell under the avatar drawn there.
        /// </summary>
        public static void Initialize()
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            SpriteBatch batch = MelradexGame.Draw2D.SpriteBatch;
            int perGroup = texture.Width / avatarSize / AvatarGroupsPerRowCount;
            Random random = new Random(groupsRendered);
            device.SetRenderTarget(texture);
            if (groupsRendered == 0)
                device.Clear(Color.Transparent);

            int first = groupsRendered * perGroup, bandTop = texture.Height - 2 * avatarSize, u = avatarSize / 16;
            batch.Begin();
            for (int a = first; a < first + perGroup; a++)
            {
                // Head and shoulders in the bottom band, a little higher or lower.
                int x = a * avatarSize, y = bandTop + random.Next(avatarSize / 4);
                batch.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(x + 2 * u, y + 9 * u, 12 * u, texture.Height - y), new Color(random.Next(40, 256), random.Next(40, 256), random.Next(40, 256)));
                batch.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(x + 5 * u, y + 2 * u, 6 * u, 7 * u), Color.Lerp(new Color(255, 220, 180), new Color(110, 70, 40), (float)random.NextDouble()));
            }
            batch.End();

            for (int a = first; a < first + perGroup; a++)
            {
                device.Viewport = new Viewport(a * avatarSize, bandTop, avatarSize, 2 * avatarSize);
                AvatarRenderer renderer = aRenders[a % RendererCount];
                renderer.World = Matrix.Identity;
                renderer.View = Matrix.CreateLookAt(new Vector3(0, 1.2f, 2f), new Vector3(0, 1.2f, 0), Vector3.Up);
                renderer.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 0.5f, 0.1f, 10f);
                renderer.Draw(AnimClap);
            }
            device.SetRenderTarget(null);

            groupsRendered++;
            ReadyRatio = (float)groupsRendered / AvatarGroupsPerRowCount;
            if (groupsRendered == AvatarGroupsPerRowCount)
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
