/*
 * Renders a flag texture onto a shared, waving grid mesh inside a per-instance render target, and
 * fades it in and out with a transition object. The first FlagAnimated builds the static vertex
 * buffer, index buffer and effect, and every later instance reuses them. FlagAnimatedWithLabel
 * adds a second render target that first draws the flag texture with one or two lines of text.
 * That labeled texture then feeds the waving mesh. A new label must be drawn by that inner target
 * before the flag itself is shown again.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Melradex.CarTrack
{
    /// <summary>
    /// A flag texture drawn on a waving 100×100 vertex grid into its own render target, then shown
    /// with a fade transition.
    /// </summary>
    public class FlagAnimated : PreRenderTarget
    {
        /// <summary>
        /// A null value here means the shared mesh and effect have not been built yet, and the
        /// constructor checks exactly that.
        /// </summary>
        static VertexBuffer vertices = null;
        static IndexBuffer indices;
        static Effect effect = null;
        RatioAutoUpdate waveRatio;
        /// <summary>
        /// Stays -1 until the first instance fills the index buffer.
        /// </summary>
        static int primitiveCount = -1;
        Texture2D flagTex;

        /// <summary>
        /// Keeps rendering while the fade-out is still running, after Shown has been set to false.
        /// </summary>
        public override bool RenderThisFrame
        {
            get
            {
                return this.Transition.Shown || this.Transition.Transition > 0;
            }
            set
            {
                // Writing both values means setting true also starts the fade-in, and setting
                // false starts the fade-out rather than stopping rendering at once.
                base.RenderThisFrame = value;
                this.Transition.Shown = value;
            }
        }

        /// <summary>
        /// Built with the lifetime passed to the constructor; its Transition value gates both
        /// drawing and rendering.
        /// </summary>
        ObjDrawUpdateWithTransitionAutoHide Transition;

        protected virtual Texture2D FlagTex
        {
            get { return this.flagTex; }
        }

        public FlagAnimated(Texture2D flagTex, double lifetime, int Width, int Height)
            : base(Width, Height)
        {
            this.Transition = new ObjDrawUpdateWithTransitionAutoHide(.25f, lifetime);
            this.waveRatio = new RatioAutoUpdate(1);
            this.flagTex = flagTex;

            // The grid mesh and effect are static and built by the first instance. The projection
            // aspect is taken from that instance's Width and Height, and later instances share it.
            if (FlagAnimated.vertices == null)
            {
                // preload
                var myvertices = new VertexPositionNormalTexture[100 * 100];
                int posInArrayM = 0;
                int posInArrayI = 0;
                FlagAnimated.vertices = new VertexBuffer(MelradexGame.Draw2D.Device, typeof(VertexPositionNormalTexture), myvertices.Length, BufferUsage.None);

                // Two triangles for each of the 99×99 grid cells: 19,602 triangles and 58,806
                // indices.
                FlagAnimated.indices = new IndexBuffer(MelradexGame.Draw2D.Device, IndexElementSize.ThirtyTwoBits, (100 - 1) * (100 - 1) * 2 * 3, BufferUsage.None);

                var myindices = new int[FlagAnimated.indices.IndexCount];
                // With 58,806 indices this gives 19,602 triangles.
                FlagAnimated.primitiveCount = FlagAnimated.indices.IndexCount / 3;

                for (int x = 0; x < 100; x++)
                {
                    for (int y = 0; y < 100; y++)
                    {
                        // Vertex (x, y) is at index x*100 + y, so subtracting 100 moves to the
                        // previous x column and subtracting 1 to the previous y row. Positions run
                        // from -10 to 9.8.
                        myvertices[posInArrayM++] = new VertexPositionNormalTexture(new Vector3(x - 50, y - 50, 0) / 5f, Vector3.Forward, new Vector2(x / (float)(100 - 1), y / (float)(100 - 1)));
                        // Cells are formed looking back from the current vertex, so column 0 and
                        // row 0 add none. At x = 1, y = 1 the current vertex is 101, giving
                        // triangles (101, 1, 0) and (101, 100, 0).
                        if (x > 0 && y > 0)
                        {
                            myindices[posInArrayI++] = posInArrayM - 1;
                            myindices[posInArrayI++] = posInArrayM - 1 - 100;
                            myindices[posInArrayI++] = posInArrayM - 1 - 100 - 1;

                            myindices[posInArrayI++] = posInArrayM - 1;
                            myindices[posInArrayI++] = posInArrayM - 1 - 1;
                            myindices[posInArrayI++] = posInArrayM - 1 - 100 - 1;
                        }
                    }
                }

                // The arrays are uploaded only after the loop has filled all 10,000 vertices and
                // 58,806 indices.
                FlagAnimated.indices.SetData(myindices);
                FlagAnimated.vertices.SetData(myvertices);

                // FlagLength is the last vertex X minus the first, 9.8 minus -10, which is 19.8.
                FlagAnimated.effect = MelradexGame.ContentManager.Load<Effect>("Effects/FlagWave");
                // parameter
                FlagAnimated.effect.Parameters["FlagLength"].SetValue(myvertices[myvertices.Length - 1].Position.X - myvertices[0].Position.X);

                // This gives (3, 0, -10.5). The view looks from the origin toward (1.5, 0, -10.5),
                // and the mesh is moved to (3.3, 0, -11.55).
                var cam = Vector3.Forward * 21f / 2f + Vector3.Right * 3;

                FlagAnimated.effect.Parameters["View"].SetValue(Matrix.CreateLookAt(Vector3.Zero, cam * new Vector3(.5f, 1, 1), Vector3.Up));
                FlagAnimated.effect.Parameters["Projection"].SetValue(Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver2, Width / (float)Height, 1, 50));
                FlagAnimated.effect.Parameters["World"].SetValue(Matrix.CreateTranslation(cam * 1.1f));
                FlagAnimated.effect.Parameters["LightDirection"].SetValue(Vector3.Forward);
            }
        }

        /// <summary>
        /// Draws nothing once the transition has reached 0.
        /// </summary>
        public void Draw2D(Vector2 centerPos)
        {
            if (this.Transition.Transition > 0)
            {
                this.Draw2D(centerPos, this.Transition.Transition);
            }
        }

        protected override void Render()
        {
            // Culling is off so the back of the flag also shows where the wave turns it away.
            MelradexGame.Draw2D.Device.RasterizerState = RasterizerState.CullNone;

            MelradexGame.Draw2D.Device.BlendState = BlendState.Opaque;

            MelradexGame.Draw2D.Device.Clear(Color.Transparent);

            // set effect paramters
            FlagAnimated.effect.Parameters["Texture"].SetValue(this.FlagTex);
            FlagAnimated.effect.Parameters["WaveRatio"].SetValue(this.waveRatio.Ratio);

            MelradexGame.Draw2D.Device.SetVertexBuffer(FlagAnimated.vertices);
            MelradexGame.Draw2D.Device.Indices = FlagAnimated.indices;
            FlagAnimated.effect.CurrentTechnique.Passes[0].Apply();
            // Uses every vertex of the grid with the primitive count worked out when the mesh was
            // built.
            MelradexGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, FlagAnimated.vertices.VertexCount, 0, FlagAnimated.primitiveCount);

            // Puts back counter-clockwise culling after the two-sided flag draw.
            MelradexGame.Draw2D.Device.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Hides the flag at once. The forced reset also clears the running fade, so
        /// RenderThisFrame then reads false.
        /// </summary>
        public void Reset()
        {
            this.RenderThisFrame = false;
            this.Transition.ForceResetWithoutTransition(false);
        }
    }

    /// <summary>
    /// A waving flag whose texture first gets text drawn onto it by the inner Renderer.
    /// </summary>
    public class FlagAnimatedWithLabel : FlagAnimated
    {
        // we need to redraw once after the text is set to a new value
        class Renderer : PreRenderTarget
        {
            string label;
            string labelSmall;
            Color LabelColor;

            /// <summary>
            /// False from construction and after each DrawLabel until Render has drawn the new
            /// text.
            /// </summary>
            bool upToDate;
            public bool UpToDate { get { return this.upToDate; } }
            Texture2D flagTex;

            public Renderer(Texture2D flagTex, int width, int height)
                : base(width, height)
            {
                this.flagTex = flagTex;
                this.label = "";
                this.labelSmall = "";
                this.LabelColor = Color.White;
                this.upToDate = false;
            }

            /// <summary>
            /// Stores the text and asks for one render. Until that render runs, the outer flag
            /// falls back to the plain texture.
            /// </summary>
            public void DrawLabel(string label, string labelSmall, Color labelColor)
            {
                this.label = label;
                this.labelSmall = labelSmall;
                this.LabelColor = labelColor;
                this.upToDate = false;
                this.RenderThisFrame = true;
            }

            protected override void Render()
            {
                // A non-empty labelSmall moves the main label up and adds a second line below it.
                bool isTwoLines = this.labelSmall.Length > 0;

                MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                MelradexGame.Draw2D.SpriteBatch.Begin();

                // Stretches the flag texture over the whole target before the text goes on top.
                MelradexGame.Draw2D.SpriteBatch.Draw(
                    this.flagTex, this.Texture.Bounds, Color.White);

                // Text scale is Width / 375, so a 375-wide target draws at scale 1. Text is
                // flipped vertically; the wave mesh maps texture v from 0 at its lowest y row to 1
                // at its highest.
                MelradexGame.Draw2D.DrawStringOutlined(this.label, RaceLogic.FontBig,
                    Utils.PointToVec2(this.Texture.Bounds.Center) + Vector2.UnitY * this.Texture.Height * (isTwoLines ? .15f : .05f)
                    - Vector2.UnitX * this.Texture.Width * .03f,
                    this.LabelColor, this.Texture.Width / 375f, 4, SpriteEffects.FlipVertically);

                if (isTwoLines)
                {
                    // The second line uses FontTitle at 1.6 times the main scale, 0.3 of the
                    // height below center.
                    MelradexGame.Draw2D.DrawStringOutlined(this.labelSmall, MelradexGame.Draw2D.FontTitle,
                    Utils.PointToVec2(this.Texture.Bounds.Center) - Vector2.UnitY * this.Texture.Height * .3f
                    - Vector2.UnitX * this.Texture.Width * .05f,
                    this.LabelColor, 1.6f * this.Texture.Width / 375f, 4, SpriteEffects.FlipVertically);
                }

                MelradexGame.Draw2D.SpriteBatch.End();
                // Clearing RenderThisFrame keeps the label from being redrawn until the next
                // DrawLabel.
                this.upToDate = true;
                this.RenderThisFrame = false;
            }
        }

        Renderer labelRenderer;

        public void DrawLabel(string label, string labelSmall, Color labelColor)
        {
            this.labelRenderer.DrawLabel(label, labelSmall, labelColor);
        }

        public override void Draw2D(Vector2 centerPos, float transition)
        {
            // Nothing is drawn while a new label is pending, so the old text or the bare flag
            // never shows.
            if (this.labelRenderer.UpToDate)
            {
                base.Draw2D(centerPos, transition);
            }
        }

        /// <summary>
        /// Falls back to the plain texture while the labeled copy is being redrawn.
        /// </summary>
        protected override Texture2D FlagTex
        {
            get
            {
                if (!this.labelRenderer.UpToDate)
                    return base.FlagTex;
                return this.labelRenderer.Texture;
            }
        }

        public FlagAnimatedWithLabel(Texture2D flagTex, double lifetime, int width, int height)
            : base(flagTex, lifetime, width, height)
        {
            // The label target takes the same size as the flag's own target, so the text layout
            // scales with it.
            this.labelRenderer = new Renderer(flagTex, width, height);
        }
    }
}
