using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    public partial class Car
    {
        public static Texture2D PaletteTexture { get; private set; }

        /// <summary>
        /// Called by the world step at the end of each step, once the buffer holds every car's
        /// transforms and the camera: fills what drawing needs (visibility, low-poly choice, mesh instances).
        /// </summary>
        internal static void FillDisplayBuffer(DisplayData.Buffer buffer) { }

        public static void DrawCountersStartOfFrame() { }
        public void DrawMainBody(bool isColorPass, string technique) { }
        public void DrawNumberAndDecals(Matrix world, string technique) { }
        public void DrawIcon(string technique, Matrix world, Matrix view, Matrix proj) { }
    }

    /// <summary>One mesh drawn at the transform of every car that shows it.</summary>
    public class MeshInstance
    {
        public static int PrimitiveCount { get; set; }

        public void Draw(string technique) { }
        public void Draw(string technique, bool b, Vector3 v) { }
    }
}
