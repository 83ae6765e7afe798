/*
 * Builds 100 textures showing the numbers 0 to 99 for cars and drivers. LoadContent creates one
 * pre-render target per slot, all sharing DrawCarNumber as their draw callback, and keeps each
 * target's texture in Textures. Each callback run prints the next value of a shared counter, and
 * Ready turns true after 100 runs.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Melradex.CarTrack
{
    // a bunch of car/driver numbers
    public class CarNumber
    {
        static bool ready = false;
        public static bool Ready { get { return ready; } }

        public static readonly Point Size = new Point(121, 56);

        const float factor = 1.875f;

        public static Texture2D[] Textures;
        static PreRenderTargetOnce[] Renders;
        static int drawnCount;

        public static void LoadContent()
        {
            // Resetting the flag and counter makes a reload start again from 0.
            ready = false;
            CarNumber.drawnCount = 0;
            Renders = new PreRenderTargetOnce[100];
            Textures = new Texture2D[Renders.Length];

            for (int i = 0; i < Renders.Length; i++)
            {
                Renders[i] = new PreRenderTargetOnce(DrawCarNumber, CarNumber.Size.X, CarNumber.Size.Y);
                Textures[i] = Renders[i].Texture;
            }
        }

        static void DrawCarNumber()
        {
            MelradexGame.Draw2D.Device.Clear(Color.Transparent);

            // Post-increment: the first run prints "0" and the hundredth prints "99".
            String nameToPrint = CarNumber.drawnCount++.ToString("0");

            MelradexGame.Draw2D.SpriteBatch.Begin();

            MelradexGame.Draw2D.DrawStringOutlined(nameToPrint,
             MelradexGame.Draw2D.FontTitle,
             Utils.PointToVec2(MelradexGame.Draw2D.Device.Viewport.Bounds.Center) - Vector2.UnitY * 5,
             Color.White);

            MelradexGame.Draw2D.SpriteBatch.End();

            // Fires only when the counter reaches 100.
            if (CarNumber.drawnCount == Renders.Length) ready = true;
        }
    }
}
