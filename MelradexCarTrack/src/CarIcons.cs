/*
 * Renders 3D car icons into offscreen render targets and draws them as half-scale outlined
 * sprites. LoadContent stores the technique and creates the shared instance, whose constructor
 * sizes the atlas from Car.Items.Count and builds a fixed camera. Render fills the atlas cell of
 * each non-player car. RedrawPlayerIfNecessary composites an outlined player icon while the static
 * flag is set. Both do nothing until CarNumber.Ready. Texture and SourceRectangle map a car ID to
 * its target and cell, and Draw uses them at any screen position.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// Non-player cars are drawn into one atlas of 300x75 cells, five per row. The player car gets
    /// its own target with a baked black outline.
    /// </summary>
    public class CarIcons
    {
        #region static data
        // Static
        readonly static Point carSize = new Point(300, 75);
        /// <summary>
        /// Integer division gives (150, 37), the cell centre, which Draw uses as the sprite origin.
        /// </summary>
        readonly public static Vector2 Origin = new Vector2(carSize.X / 2, carSize.Y / 2);

        readonly static int carsInOneRow = 5;
        /// <summary>
        /// Rotates the model -90 degrees about X, then half a turn about Y, then shifts it
        /// slightly. Every icon, player or not, uses this same world matrix with view and proj.
        /// </summary>
        readonly static Matrix world = 
            Matrix.CreateRotationX(MathHelper.ToRadians(-90)) *
            Matrix.CreateRotationY((float)Math.PI) *
            Matrix.CreateTranslation(new Vector3(0.05f, -0.0275f, 0));

        public static CarIcons Instance;
        private static string Technique;
        #endregion

        #region data
        RenderTarget2D render;
        RenderTarget2D renderPlayer;
        RenderTarget2D renderPlayerTMP;

        public bool DeferredRender;
        public static bool PlayerIconMustBeRedrawn = false;

        readonly private Matrix view, proj;

        #endregion

        #region constructor and LoadContent
        public static void LoadContent(string technique) { Technique = technique; Instance = new CarIcons(); }

        public CarIcons()
        {
            int width = carSize.X * carsInOneRow;
            // One row per five cars, plus one: 12 cars give 3 rows, 225 pixels high. A count that
            // is a multiple of 5 leaves an empty row.
            int height = ((Car.Items.Count / carsInOneRow) + 1) * carSize.Y;

            render = Drawing3D_V2.NewRenderTarget(width, height);
            renderPlayer = Drawing3D_V2.NewRenderTarget(carSize.X, carSize.Y);
            renderPlayerTMP = Drawing3D_V2.NewRenderTarget(carSize.X, carSize.Y);

            // The aspect ratio 300/75 = 4 matches one cell. The camera sits 0.095 units out,
            // inside the 0.01 to 0.5 depth range.
            proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45), (float)carSize.X / (float)carSize.Y, 0.01f, 0.5f);
            view = Matrix.CreateLookAt(Vector3.Backward * 0.095f, Vector3.Zero, Vector3.Up);

            DeferredRender = true;
        }
        #endregion

        #region Externals
        public RenderTarget2D Texture(int carID) { return (carID == Car.PlayerCarIDs.X) ? renderPlayer : render; }

        public Rectangle SourceRectangle(int carID)
        {
            return (carID == Car.PlayerCarIDs.X) ?
                renderPlayer.Bounds :
                new Rectangle((carID % carsInOneRow) * (carSize.X), ((carID / carsInOneRow) ) * (carSize.Y) + ((DeferredRender) ? 0 : 1), carSize.X, carSize.Y);
        }
        #endregion

        #region Render
        public void DrawDebug()
        {
            if (!PlayerIconMustBeRedrawn)
            {
                // Scales the 1500-pixel-wide atlas to the viewport width. The player icon is then
                // drawn at the top-left corner with the same ratio.
                float ratio = (float)MelradexGame.Draw2D.Device.Viewport.Width / render.Width;
                MelradexGame.Draw2D.SpriteBatch.Draw(render, 0 * Vector2.One * 200, null, Color.White, 0, Vector2.Zero, ratio, SpriteEffects.None, 0);
                MelradexGame.Draw2D.SpriteBatch.Draw(renderPlayer, Vector2.Zero, null, Color.White, 0, Vector2.Zero, ratio, SpriteEffects.None, 0);
            }
        }

        private void SetRender(RenderTarget2D renderParam)
        {
            // Clearing to transparent keeps uncovered pixels empty, so the icons and their
            // outlines blend over whatever lies beneath.
            MelradexGame.Draw2D.Device.SetRenderTarget(renderParam);
            MelradexGame.Draw2D.Device.RasterizerState = RasterizerState.CullCounterClockwise;
            MelradexGame.Draw2D.Device.BlendState = BlendState.AlphaBlend;
            MelradexGame.Draw2D.Device.DepthStencilState = DepthStencilState.Default;
            MelradexGame.Draw2D.Device.Clear(Color.Transparent);
        }

        public void RedrawPlayerIfNecessary()
        {
            if (PlayerIconMustBeRedrawn)
            {
                // The flag stays set, so the redraw is retried on a later call.
                if (!CarNumber.Ready)
                    return;

                // The model goes to a scratch target first, because the outline pass below samples
                // it 25 times.
                SetRender(renderPlayerTMP);

                Car.Items[Car.PlayerCarIDs.X].DrawIcon(Technique, world, view, proj);

                SetRender(renderPlayer);

                MelradexGame.Draw2D.SpriteBatch.Begin();

                // 24 black copies shifted up to 2 pixels each way (only 0,0 is skipped), with the
                // white copy on top, give a 2-pixel outline.
                for (int i = -2; i <= 2; i++)
                    for (int j = -2; j <= 2; j++)
                    {
                        if (i != j || i != 0)
                            MelradexGame.Draw2D.SpriteBatch.Draw(renderPlayerTMP, new Vector2(i,j), Color.Black);
                    }
                
                MelradexGame.Draw2D.SpriteBatch.Draw(renderPlayerTMP, Vector2.Zero, Color.White);
                
                MelradexGame.Draw2D.SpriteBatch.End();

                // Unbinding returns later drawing to the back buffer.
                MelradexGame.Draw2D.Device.SetRenderTarget(null);

                // Cleared only after a finished redraw, so a call made before CarNumber.Ready
                // leaves the request pending.
                PlayerIconMustBeRedrawn = false;
            }
        }

        public void Render()
        {
            if (!CarNumber.Ready)
                return;

            SetRender(render);
            
            for (int i=0; i<Car.Items.Count; i++)
                if (i != Car.PlayerCarIDs.X)
                {
                    //Draw
                    MelradexGame.Draw2D.Device.Viewport = new Viewport(SourceRectangle(i));

                    Car.Items[i].DrawIcon(Technique, world, view, proj);
                }

            MelradexGame.Draw2D.Device.SetRenderTarget(null);

            // From now on, SourceRectangle adds the one-pixel vertical offset.
            DeferredRender = false;
        }
        #endregion

        #region drawing externals
        public void Draw(Vector2 screenPos, int carID)
        {
            // Atlas icons get a 1-pixel black outline here at half scale; the player icon already
            // carries its own.
            for (int i=-1; i<=1; i++)
                for (int j=-1; j<=1; j++)
                    if (i != j || i != 0)
                        if (carID != Car.PlayerCarIDs.X)
                            MelradexGame.Draw2D.SpriteBatch.Draw(Texture(carID), screenPos + new Vector2(i, j), SourceRectangle(carID), Color.Black, 0, Origin, .5f, SpriteEffects.None, 0);
                        

            // At scale 0.5 a 300x75 cell appears as 150x37.5 pixels, centred on screenPos because
            // Origin is given in texture pixels.
            MelradexGame.Draw2D.SpriteBatch.Draw(Texture(carID), screenPos, SourceRectangle(carID), Color.White, 0, Origin, .5f, SpriteEffects.None, 0);
        }
        #endregion
    }
}
