using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Melradex.Menus3D
{
    /// <summary>A "label value" panel shown during gameplay, with the best value.</summary>
    public class GameplayIndicator
    {
        public class Callback
        {
            public Callback(string maxLabel, string currentLabel, int maxValue) { throw new NotImplementedException(); }

            public bool Changing { get; protected set; }
            public void Update(bool show, bool changing, int current, int max) { throw new NotImplementedException(); }
        }

        public GameplayIndicator(float y, Callback callback) { throw new NotImplementedException(); }
    }

    /// <summary>A text with a button picture; pressing that button activates it.</summary>
    public class GameplayPrompt
    {
        public class Callback
        {
            public Callback(int callbackID, string text, Texture2D buttonTexture, Buttons button) { throw new NotImplementedException(); }

            public bool Shown { get; set; }
        }

        public GameplayPrompt(float y, Callback callback) { throw new NotImplementedException(); }

        public Menu3DItemSettings settings { get; protected set; }

        public static bool HandleInput(Buttons button, Utils.Input.PressOrRelease pressOrRelease) { throw new NotImplementedException(); }
    }

    /// <summary>A text with a texture, shown while asked.</summary>
    public class IndicatorTexture
    {
        public class Callback
        {
            public Callback(string text, Texture2D texture) { throw new NotImplementedException(); }

            public bool Shown { get; set; }
        }

        public IndicatorTexture(float y, Callback callback) { throw new NotImplementedException(); }
    }
}
