/*
 * Each world step, every car gets a slipstream strength from the nearest car close ahead of it in
 * its lane. While the player's car has some draft, translucent streaks are drawn flowing along it.
 * Update loops over every pair of cars and passes the best strength to Car.UpdateDraft, including
 * zero when no car is near. DrawEffect reads the player's draft and car matrix from the display
 * buffer being drawn. It draws nothing until LoadContent has created the effect and vertex array.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// The slipstream: a car close behind another in its lane gets a push (Car driving reads
    /// draftRatio); DrawEffect shows wind streaks along the drafting player's car.
    /// </summary>
    public static class Drafting
    {
        /// <summary>How far behind the car ahead (gap between bumpers) the slipstream reaches.</summary>
        const float Reach = 0.9f;
        /// <summary>
        /// Each streak is one quad of two triangles, so it takes six vertices.
        /// </summary>
        const int Streaks = 8;

        /// <summary>
        /// Stays null until LoadContent runs, and DrawEffect returns early while it is null.
        /// </summary>
        static BasicEffect effect;
        static VertexPositionColor[] vertices;

        public static void LoadContent()
        {
            effect = new BasicEffect(MelradexGame.Draw2D.Device);
            effect.VertexColorEnabled = true;
            vertices = new VertexPositionColor[Streaks * 6];
        }

        public static void Reset()
        {
            foreach (Car c in Car.Items)
                c.draftRatio = 0f;
        }

        /// <summary>
        /// Cost grows with the square of the car count, since every car checks every other car.
        /// </summary>
        internal static void Update(float dt)
        {
            foreach (Car c in Car.Items)
            {
                float best = 0f;
                foreach (Car o in Car.Items)
                {
                    // This is a cheap check on track distance that skips cars clearly out of reach
                    // before doing the vector maths.
                    if (o == c || Math.Abs(c.TrackDistanceTo(o)) > Reach + c.Specs.Length * 2f)
                        continue;
                    Vector3 d = o.position - c.position;
                    // The gap is the distance along c's heading between c's nose and o's tail: the
                    // centre distance minus the two half lengths.
                    float gap = Vector3.Dot(d, c.forward) - (c.Specs.Length + o.Specs.Length) / 2f;
                    // A slight overlap of 0.02 is still accepted. The car must be ahead within
                    // Reach, with a sideways offset under 0.9 of c's width.
                    if (gap < -0.02f || gap > Reach || Math.Abs(Vector3.Dot(d, c.right)) > c.Specs.Width * 0.9f)
                        continue;
                    // The strength falls linearly from 1 at gap 0 to 0 at Reach. For example, a
                    // gap of 0.45 gives 1 - 0.45/0.9 = 0.5, and a negative gap counts as 1.
                    best = Math.Max(best, 1f - Math.Max(0f, gap) / Reach);
                }
                c.UpdateDraft(best, dt);
            }
        }

        public static void DrawEffect()
        {
            Car.DisplayData.Buffer b = Car.DisplayData.CurrentDraw;
            if (effect == null || b == null || b.PlayerDraft <= 0f)
                return;
            Car car = Car.PlayerCar0;
            Matrix w = b.WorldNotSuspended[car.ID];
            float length = car.Specs.Length, halfWidth = car.Specs.Width / 2f, height = car.Specs.boundingBoxData.OriginalBox.Max.Z;
            float time = (float)MelradexGame.gameTime.TotalGameTime.TotalSeconds;
            Vector3 across = w.Right * 0.006f;
            int n = 0;
            for (int i = 0; i < Streaks; i++)
            {
                // Streaks flow from the nose to well behind the car, beside it and over its roof.
                float phase = (time * 2.5f + i * 0.37f) % 1f;
                float head = MathHelper.Lerp(0.7f, -2.2f, phase) * length;
                // Even streaks run beside the car at half its height, and odd ones run over the
                // roof. Indices 0, 1, 4 and 5 go on one side and the rest on the other.
                bool side = i % 2 == 0;
                Vector3 start = w.Translation + w.Right * ((i % 4 < 2 ? -1f : 1f) * (side ? halfWidth + 0.012f : halfWidth * 0.4f))
                    + w.Up * (side ? height * 0.5f : height + 0.012f);
                Vector3 p0 = start + w.Forward * head, p1 = start + w.Forward * (head - 0.6f * length);
                // The head fades with draft strength and as the phase advances, and the tail is
                // transparent, so each streak tapers off.
                Color c0 = Color.White * (0.9f * b.PlayerDraft * (1f - phase)), c1 = Color.Transparent;
                // The across offset gives each quad a width of 0.012.
                vertices[n++] = new VertexPositionColor(p0 - across, c0);
                vertices[n++] = new VertexPositionColor(p0 + across, c0);
                vertices[n++] = new VertexPositionColor(p1 - across, c1);
                vertices[n++] = new VertexPositionColor(p0 + across, c0);
                vertices[n++] = new VertexPositionColor(p1 + across, c1);
                vertices[n++] = new VertexPositionColor(p1 - across, c1);
            }
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            // Alpha blending reads depth without writing it, so streaks hide behind geometry but
            // not behind each other. The states are put back to the defaults after the draw.
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            effect.World = Matrix.Identity;
            effect.View = MelradexGame.Instance.Camera.View;
            effect.Projection = MelradexGame.Instance.Camera.Proj;
            effect.CurrentTechnique.Passes[0].Apply();
            // Eight streaks at two triangles each gives Streaks * 2 primitives.
            device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, Streaks * 2);
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
        }
    }
}
