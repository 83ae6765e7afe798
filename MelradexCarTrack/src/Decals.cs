/*
 * Loads the top decal textures from a content directory into shared static fields, with the
 * numbered decals going into an array and decal0 kept apart as the background.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    public class Decals
    {
        public static Texture2D[] TexturesTop;
        public static Texture2D Background;

        public static void LoadContent(string directory, int countTop, int countHood)
        {
            // With countTop 4, this gives three slots holding decal1 to decal3.
            TexturesTop = new Texture2D[countTop - 1];

            for (int i=0; i<countTop-1; i++)
                TexturesTop[i] = MelradexGame.ContentManager.Load<Texture2D>(directory + "/top/decal" + (i+1).ToString("0"));

            Background = MelradexGame.ContentManager.Load<Texture2D>(directory + "/top/decal0");
        }
    }
}
