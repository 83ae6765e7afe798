/*
 * This draws the race HUD speed dial as a small 3D model: a textured disc and a red needle, lit by
 * the shared effect. The dial face, with ticks and numbers, is drawn once into a render target on
 * the first Render and reused as the disc's texture. Render is called once for the normal/depth
 * pass and once for the colour pass, each time into its own 512-pixel target, which is left set
 * for the edge pass. The needle angle comes from Value, clamped to 0 to 1.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// The speed dial of the race HUD: a disc with its scale and a needle, drawn in 3D into render
    /// targets for the edge pass.
    /// </summary>
    public class Tachometer
    {
        /// <summary>
        /// Null until LoadContent has run.
        /// </summary>
        public static Tachometer Instance { get; private set; }

        /// <summary>
        /// Segments sets the number of triangles around the disc, and FaceSize sets the pixel size
        /// of the face texture.
        /// </summary>
        const int Segments = 48, FaceSize = 256;
        /// <summary>The needle's angle at Value 0; it turns clockwise through twice this angle up to Value 1.</summary>
        static readonly float Sweep = MathHelper.ToRadians(135);
        /// <summary>The top speed on the scale, in mph, for Value 1.</summary>
        const int TopMph = 212;

        readonly Effect effect;
        readonly RenderTarget2D face;
        readonly Texture2D red;
        bool faceDrawn;
        /// <summary>
        /// The dial is tilted back about X and seen from 3.4 units away on +Z with a 45-degree
        /// square view.
        /// </summary>
        readonly Matrix world = Matrix.CreateRotationX(-0.35f);
        readonly Matrix view = Matrix.CreateLookAt(new Vector3(0, 0, 3.4f), Vector3.Zero, Vector3.Up);
        readonly Matrix proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.5f, 10f);
        readonly VertexPositionNormalTexture[] disc, needle;

        public static void LoadContent(Effect effect)
        {
            Instance = new Tachometer(effect);
        }

        Tachometer(Effect effect)
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            this.effect = effect;
            // Both pass targets have a depth buffer, so the needle and disc sort correctly.
            this.RenderScene = new RenderTarget2D(device, 512, 512, false, SurfaceFormat.Color, DepthFormat.Depth24);
            this.RenderNormalDepth = new RenderTarget2D(device, 512, 512, false, SurfaceFormat.Color, DepthFormat.Depth24);
            this.face = new RenderTarget2D(device, FaceSize, FaceSize);
            // A one-pixel red texture that colours the needle.
            this.red = new Texture2D(device, 1, 1);
            this.red.SetData(new Color[] { Color.Red });

            // The disc: its face (radius 1, at z 0) and its rim down to z -0.2, the face texture's
            // dark border giving the rim its colour.
            List<VertexPositionNormalTexture> discVertices = new List<VertexPositionNormalTexture>();
            // Samples the face texture near its top edge, which lies outside the ticks and so
            // keeps the clear colour.
            Vector2 rimUV = new Vector2(0.5f, 0.005f);
            for (int s = 0; s < Segments; s++)
            {
                // Corner a is at the segment's start and b at its end on the unit circle.
                Vector3 a = PointOnCircle(MathHelper.TwoPi * s / Segments), b = PointOnCircle(MathHelper.TwoPi * (s + 1) / Segments);
                // A fan triangle from the centre, textured with the matching part of the face.
                discVertices.Add(new VertexPositionNormalTexture(Vector3.Zero, Vector3.UnitZ, new Vector2(0.5f)));
                discVertices.Add(new VertexPositionNormalTexture(a, Vector3.UnitZ, FaceUV(a)));
                discVertices.Add(new VertexPositionNormalTexture(b, Vector3.UnitZ, FaceUV(b)));
                Vector3 down = -0.2f * Vector3.UnitZ;
                // The rim quad for this segment is two triangles, with normals pointing straight
                // outward.
                foreach (Vector3 p in new Vector3[] { a, b, a + down, a + down, b, b + down })
                    discVertices.Add(new VertexPositionNormalTexture(p, new Vector3(p.X, p.Y, 0), rimUV));
            }
            this.disc = discVertices.ToArray();
            // The needle, pointing up along +Y from the centre, a little above the face, and its hub.
            List<VertexPositionNormalTexture> needleVertices = new List<VertexPositionNormalTexture>();
            // The shaft runs from just behind the centre to 0.85 along +Y and floats 0.02 above
            // the face. The hub is a square 0.2 wide that rises higher, to 0.12.
            Prism(needleVertices, new Vector3(-0.04f, -0.15f, 0.02f), new Vector3(0.04f, 0.85f, 0.08f));
            Prism(needleVertices, new Vector3(-0.1f, -0.1f, 0.02f), new Vector3(0.1f, 0.1f, 0.12f));
            this.needle = needleVertices.ToArray();
        }

        static Vector3 PointOnCircle(float a)
        {
            // Sine for X and cosine for Y put angle 0 at the top and turn clockwise as seen from
            // +Z, matching the dial's angles.
            return new Vector3((float)Math.Sin(a), (float)Math.Cos(a), 0);
        }

        static Vector2 FaceUV(Vector3 p)
        {
            // Maps the unit circle onto the texture, flipping Y because texture v grows downward.
            // For example, the top point (0, 1) maps to (0.5, 0).
            return new Vector2(0.5f + p.X / 2, 0.5f - p.Y / 2);
        }

        /// <summary>A box from min to max, its faces' vertices added to vertices.</summary>
        static void Prism(List<VertexPositionNormalTexture> vertices, Vector3 min, Vector3 max)
        {
            Vector3 c = (min + max) / 2, h = (max - min) / 2;
            // Only five sides are built; the -Z side is not.
            foreach (Vector3 n in new Vector3[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ })
            {
                // The top face uses X as its first edge. For side faces, Z × n gives a horizontal
                // edge. The second edge is n × u.
                Vector3 u = Math.Abs(n.Z) > 0 ? Vector3.UnitX : Vector3.Cross(Vector3.UnitZ, n);
                Vector3 v = Vector3.Cross(n, u);
                Vector3 f = c + n * h;
                // Each edge is stretched to the half extent along its own axis. For +X, u is +Y
                // scaled by h.Y and v is +Z scaled by h.Z.
                u *= Math.Abs(Vector3.Dot(u, h));
                v *= Math.Abs(Vector3.Dot(v, h));
                foreach (Vector3 p in new Vector3[] { f - u - v, f + u - v, f - u + v, f - u + v, f + u - v, f + u + v })
                    vertices.Add(new VertexPositionNormalTexture(p, n, Vector2.Zero));
            }
        }

        /// <summary>The player's speed ratio (0 to 1) the needle shows.</summary>
        public float Value { get; set; }
        public RenderTarget2D RenderNormalDepth { get; private set; }
        public RenderTarget2D RenderScene { get; private set; }

        /// <summary>Draws the dial into RenderNormalDepth or RenderScene and leaves that target set for the edge pass.</summary>
        public void Render(bool isColorPass, string technique)
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            // The face is drawn before the pass target is set, because DrawFace switches the
            // render target itself.
            if (!this.faceDrawn)
                this.DrawFace(device);

            device.SetRenderTarget(isColorPass ? this.RenderScene : this.RenderNormalDepth);
            // The background is transparent, so only the dial covers the HUD.
            device.Clear(Color.Transparent);
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullNone;

            // The effect is shared with other drawing, so the light direction is saved here and
            // restored afterwards.
            EffectParameter light = this.effect.Parameters["LightDirection"];
            Vector3 previousLight = light.GetValueVector3();
            light.SetValue(Vector3.Normalize(new Vector3(-0.3f, 0.5f, 1f)));
            this.effect.Parameters["View"].SetValue(this.view);
            this.effect.Parameters["Projection"].SetValue(this.proj);
            this.effect.CurrentTechnique = this.effect.Techniques[technique];

            this.DrawPart(device, this.disc, this.face, this.world);
            // Value 0 gives +135° (lower left), 0.5 gives 0 (straight up, 106 mph), and 1 gives
            // -135° (lower right), in step with the face's ticks.
            float angle = Sweep - 2 * Sweep * MathHelper.Clamp(this.Value, 0, 1);
            this.DrawPart(device, this.needle, this.red, Matrix.CreateRotationZ(angle) * this.world);

            light.SetValue(previousLight);
            // The effect's texture is left as Car.PaletteTexture for the draws that follow.
            this.effect.Parameters["Texture"].SetValue(Car.PaletteTexture);
        }

        void DrawPart(GraphicsDevice device, VertexPositionNormalTexture[] vertices, Texture2D texture, Matrix partWorld)
        {
            this.effect.Parameters["World"].SetValue(partWorld);
            this.effect.Parameters["Texture"].SetValue(texture);
            foreach (EffectPass pass in this.effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The arrays are triangle lists, so every three vertices make one primitive.
                device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3);
            }
        }

        /// <summary>The dial's face: a dark disc, ticks every 10 mph, numbered every 20, once.</summary>
        void DrawFace(GraphicsDevice device)
        {
            SpriteBatch batch = MelradexGame.Draw2D.SpriteBatch;
            SpriteFont font = MelradexGame.Draw2D.Font;
            Vector2 center = new Vector2(FaceSize / 2f);
            device.SetRenderTarget(this.face);
            device.Clear(new Color(25, 25, 30));
            batch.Begin();
            // Scales the font so the numbers are 7% of the face's height.
            float textScale = FaceSize * 0.07f / font.LineSpacing;
            for (int mph = 0; mph <= TopMph; mph += 10)
            {
                // The same mapping as the needle: 0 mph at -135° and TopMph at +135°. Here dir
                // points with screen Y growing downward.
                float a = -Sweep + 2 * Sweep * mph / TopMph;
                Vector2 dir = new Vector2((float)Math.Sin(a), -(float)Math.Cos(a));
                bool major = mph % 20 == 0;
                float length = major ? 0.14f : 0.07f;
                // The origin at the top of the one-pixel texture and the rotation make each tick
                // extend inward from 0.46 of the face size. Major ticks are 4 pixels wide and 0.14
                // long, minor ones 2 pixels and 0.07. Ticks above 160 mph are red.
                batch.Draw(MelradexGame.Draw2D.BlankTex, center + dir * FaceSize * 0.46f, null, mph > 160 ? Color.Red : Color.White, a,
                    new Vector2(0.5f, 0), new Vector2(major ? 4 : 2, FaceSize * length), SpriteEffects.None, 0);
                if (major)
                {
                    string text = mph.ToString();
                    // Centred on their point, 0.27 of the face size from the middle.
                    batch.DrawString(font, text, center + dir * FaceSize * 0.27f, Color.White, 0, font.MeasureString(text) / 2, textScale, SpriteEffects.None, 0);
                }
            }
            batch.DrawString(font, "MPH", center + new Vector2(0, FaceSize * 0.25f), Color.Orange, 0, font.MeasureString("MPH") / 2, textScale, SpriteEffects.None, 0);
            batch.End();
            // Marks the face as drawn, so later Render calls reuse the texture.
            this.faceDrawn = true;
        }
    }
}
