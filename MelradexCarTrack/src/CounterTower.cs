using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// The leaderboard tower of the race HUD: a stack of 3D panels (lap, the player's position, the
    /// leading cars with their numbers) drawn into render targets for the edge pass.
    /// </summary>
    public class CounterTower
    {
        public static CounterTower Instance { get; private set; }

        /// <summary>Panels: the lap, the player's position, then the leaders.</summary>
        const int Leaders = 10, Panels = Leaders + 2;
        /// <summary>Pixel height of one panel's label in the label texture; the last rows of it are the panels' side colour.</summary>
        const int LabelHeight = 80;
        static readonly Point Size = new Point(512, 1024);
        static readonly Vector3 Light = Vector3.Normalize(new Vector3(-0.5f, 0.6f, 1f));
        static readonly Color PanelColor = new Color(20, 30, 70), PlayerColor = new Color(230, 170, 20), SideColor = new Color(90, 100, 130);

        readonly Effect effect;
        readonly RenderTarget2D labels;
        readonly Matrix view = Matrix.CreateLookAt(new Vector3(0, 0, 20), Vector3.Zero, Vector3.Up);
        readonly Matrix proj = Matrix.CreateOrthographic(4.6f, 9.2f, 1f, 40f);
        /// <summary>The panels' faces: fronts (textured with their label) and the other sides.</summary>
        readonly VertexPositionNormalTexture[] fronts, sides;

        public static void LoadContent(Effect effect)
        {
            Instance = new CounterTower(effect);
        }

        CounterTower(Effect effect)
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            this.effect = effect;
            this.TargetScene = new RenderTarget2D(device, Size.X, Size.Y, false, SurfaceFormat.Color, DepthFormat.Depth24);
            this.TargetNormalDepth = new RenderTarget2D(device, Size.X, Size.Y, false, SurfaceFormat.Color, DepthFormat.Depth24);
            this.labels = new RenderTarget2D(device, Size.X, Size.Y);
            this.Background = MelradexGame.ContentManager.Load<Texture2D>("Textures/towerBackground");
            this.SortedIndexes = new int[Car.Items.Count];

            this.fronts = new VertexPositionNormalTexture[Panels * 6];
            this.sides = new VertexPositionNormalTexture[Panels * 30];
            Vector2 sideUV = new Vector2(0.5f, 1 - 0.5f * (Size.Y - Panels * LabelHeight) / Size.Y);
            for (int p = 0; p < Panels; p++)
            {
                // Panels go down from the top, a gap after the two headers, each turned a little
                // to show its left side.
                float y = 4.2f - p * 0.7f - (p >= 2 ? 0.2f : 0);
                Matrix world = Matrix.CreateRotationY(0.35f) * Matrix.CreateTranslation(0.1f, y, 0);
                float v0 = (float)(p * LabelHeight) / Size.Y, v1 = (float)((p + 1) * LabelHeight) / Size.Y;
                Box(world, p, new Vector2(0, v0), new Vector2(1, v1), sideUV);
            }
        }

        /// <summary>A 4 x 0.6 x 0.3 box: its front shows the label from uv0 to uv1, its other faces sideUV.</summary>
        void Box(Matrix world, int p, Vector2 uv0, Vector2 uv1, Vector2 sideUV)
        {
            Vector3 h = new Vector3(2f, 0.3f, 0.15f);
            Vector3[] axes = { Vector3.UnitZ, -Vector3.UnitZ, Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY };
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = axes[f];
                Vector3 u = f < 4 ? Vector3.Cross(Vector3.UnitY, n) : Vector3.UnitX;
                Vector3 v = Vector3.Cross(n, u);
                Vector3 c = n * h;
                u *= Math.Abs(Vector3.Dot(u, h));
                v *= Math.Abs(Vector3.Dot(v, h));
                Vector3[] corners = { c - u + v, c + u + v, c - u - v, c - u - v, c + u + v, c + u - v };
                Vector2[] uvs = { uv0, new Vector2(uv1.X, uv0.Y), new Vector2(uv0.X, uv1.Y), new Vector2(uv0.X, uv1.Y), new Vector2(uv1.X, uv0.Y), uv1 };
                for (int k = 0; k < 6; k++)
                {
                    VertexPositionNormalTexture vertex = new VertexPositionNormalTexture(Vector3.Transform(corners[k], world),
                        Vector3.TransformNormal(n, world), f == 0 ? uvs[k] : sideUV);
                    if (f == 0)
                        this.fronts[p * 6 + k] = vertex;
                    else
                        this.sides[p * 30 + (f - 1) * 6 + k] = vertex;
                }
            }
        }

        /// <summary>The lap shown (Main clamps it to the race's lap count).</summary>
        public int LapCount { get; set; }
        /// <summary>The player's zero-based rank.</summary>
        public int PlayerRank { get; set; }
        /// <summary>Car ids by rank, filled by the game each frame.</summary>
        public int[] SortedIndexes { get; private set; }
        public RenderTarget2D TargetNormalDepth { get; private set; }
        public RenderTarget2D TargetScene { get; private set; }
        /// <summary>Drawn by the HUD behind the tower.</summary>
        public Texture2D Background { get; private set; }

        /// <summary>
        /// Draws the tower into TargetNormalDepth (normal-depth pass: the labels are redrawn first) or
        /// TargetScene (colour pass), the sides with sideTechnique and the fronts with frontTechnique, and
        /// leaves that target set for the edge pass.
        /// </summary>
        public void Draw(bool isColorPass, string sideTechnique, string frontTechnique)
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            if (!isColorPass)
                this.DrawLabels(device);

            device.SetRenderTarget(isColorPass ? this.TargetScene : this.TargetNormalDepth);
            device.Clear(Color.Transparent);
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullNone;

            EffectParameter light = this.effect.Parameters["LightDirection"];
            Vector3 previousLight = light.GetValueVector3();
            light.SetValue(Light);
            this.effect.Parameters["World"].SetValue(Matrix.Identity);
            this.effect.Parameters["View"].SetValue(this.view);
            this.effect.Parameters["Projection"].SetValue(this.proj);
            this.effect.Parameters["Texture"].SetValue(this.labels);
            this.DrawFaces(device, this.sides, sideTechnique);
            this.DrawFaces(device, this.fronts, frontTechnique);
            light.SetValue(previousLight);
            this.effect.Parameters["Texture"].SetValue(Car.PaletteTexture);
        }

        void DrawFaces(GraphicsDevice device, VertexPositionNormalTexture[] vertices, string technique)
        {
            this.effect.CurrentTechnique = this.effect.Techniques[technique];
            foreach (EffectPass pass in this.effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3);
            }
        }

        /// <summary>The panels' texts, one LabelHeight row each, and the side colour under them.</summary>
        void DrawLabels(GraphicsDevice device)
        {
            SpriteBatch batch = MelradexGame.Draw2D.SpriteBatch;
            SpriteFont font = MelradexGame.Draw2D.Font;
            float scale = LabelHeight * 0.6f / font.LineSpacing;
            device.SetRenderTarget(this.labels);
            device.Clear(SideColor);
            batch.Begin();
            string[] headers = { "LAP " + Math.Max(1, this.LapCount) + "/" + RaceLogic.Instance.LapCount, "POS " + (this.PlayerRank + 1) + "/" + Car.Items.Count };
            for (int p = 0; p < Panels; p++)
            {
                int rank = p - 2;
                bool player = rank >= 0 && this.SortedIndexes[rank] == Car.PlayerCarIDs.X;
                Rectangle row = new Rectangle(0, p * LabelHeight, Size.X, LabelHeight);
                batch.Draw(MelradexGame.Draw2D.BlankTex, row, player ? PlayerColor : PanelColor);
                Vector2 textPos = new Vector2(24, row.Y + (LabelHeight - font.LineSpacing * scale) / 2);
                if (rank < 0)
                {
                    batch.DrawString(font, headers[p], textPos, Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                    continue;
                }
                Car car = Car.Items[this.SortedIndexes[rank]];
                batch.DrawString(font, (rank + 1).ToString(), textPos, Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                batch.Draw(CarNumber.Textures[car.DriverNumber], new Rectangle(90, row.Y + 4, (LabelHeight - 8) * CarNumber.Size.X / CarNumber.Size.Y, LabelHeight - 8), Color.White);
                batch.DrawString(font, car.DriverName, textPos + Vector2.UnitX * 230, Color.White, 0, Vector2.Zero, scale * 0.8f, SpriteEffects.None, 0);
            }
            batch.End();
        }
    }
}
