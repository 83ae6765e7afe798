using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.Menus3D
{
    /// <summary>How one item panel is laid out and drawn.</summary>
    public class Menu3DItemSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public Vector3 Scale;
        public float ScaleSelected { get; set; }
        public bool RotateLeft { get; set; }
        public float PosLeftMax { get; set; }
        public int GapPixelStartX { get; set; }
        public Vector3 ColorOverriden { get; set; }
        public Action<Menu3DItem> CustomPreRenderCallback { get; set; }
    }

    /// <summary>One entry of a menu: a panel with its label drawn into a texture.</summary>
    public class Menu3DItem
    {
        public Menu3DItem(int callbackID, string name) { throw new NotImplementedException(); }

        public static Menu3DItem Separator { get { throw new NotImplementedException(); } }
        public Menu3DItemSettings settings { get; protected set; }
        public string Name { get; protected set; }
        public float PositionY { get; set; }
        public float Transition { get; protected set; }

        public void copyBorderTexture(bool b) { throw new NotImplementedException(); }
        public void DrawPass(float parentTransition, float itemTransition, bool b) { throw new NotImplementedException(); }
        public void Update(bool shown) { throw new NotImplementedException(); }
        public void PreRender() { throw new NotImplementedException(); }
    }

    public class Menu3DItemWithAdditionalDrawCallback : Menu3DItem
    {
        public Menu3DItemWithAdditionalDrawCallback(int callbackID, string name, Action<int, float, float, Vector3> drawCallback, int callbackCode)
            : base(callbackID, name) { throw new NotImplementedException(); }
    }

    public class Menu3DItemIndexedName : Menu3DItem
    {
        public Menu3DItemIndexedName(int callbackID, List<string> names, Func<int, int> indexCallback, int callbackCode)
            : base(callbackID, names[0]) { throw new NotImplementedException(); }
    }

    public class Menu3DItemChoice : Menu3DItem
    {
        /// <summary>Holds the chosen index of a choice item.</summary>
        public class Callback
        {
            public int Value { get; set; }
        }

        public Menu3DItemChoice(int callbackID, string name, List<string> choices, Callback callback)
            : base(callbackID, name) { throw new NotImplementedException(); }
    }

    public class Menu3DItemChoiceColor : Menu3DItem
    {
        /// <summary>A colour chosen as a ratio along the palette.</summary>
        public class CallbackColor
        {
            public static void LoadContent(float f) { throw new NotImplementedException(); }
            public static Color ColorByRatioStatic(float ratio) { throw new NotImplementedException(); }
            public static float FindColorRatio(Color color) { throw new NotImplementedException(); }

            public float Value { get; set; }
            public Color ValueColor { set { throw new NotImplementedException(); } }
            public Texture2D TextureColor { get { throw new NotImplementedException(); } }
        }

        public Menu3DItemChoiceColor(int callbackID, string name, float f, Func<CallbackColor> callback)
            : base(callbackID, name) { throw new NotImplementedException(); }
    }

    public class Menu3DItemChoiceList : Menu3DItem
    {
        /// <summary>Holds the chosen index into a list of textures.</summary>
        public class Callback
        {
            public readonly Texture2D[] Textures;

            public Callback(Texture2D[] textures) { this.Textures = textures; }

            public int Value { get; set; }
        }

        public Menu3DItemChoiceList(int callbackID, string name, float f0, bool b, float f1, Func<Callback> callback)
            : base(callbackID, name) { throw new NotImplementedException(); }
    }

    /// <summary>A table of text columns drawn into a texture.</summary>
    public class Menu3DDynamicScreen
    {
        public Menu3DDynamicScreen(int columns, int maxLines, int width, int height) { throw new NotImplementedException(); }

        public int[] ColumnsWidth { get; protected set; }
        public bool[] AlignLeft { get; protected set; }
        public List<string>[] Data { get; protected set; }
        public int maxLines { get; protected set; }
        public int Selection { get; set; }
        public bool UpToDate { get; set; }
    }

    public class Menu3DItemDynamicScreen : Menu3DItem
    {
        public Menu3DItemDynamicScreen(int callbackID, string name, Menu3DDynamicScreen screen) : base(callbackID, name) { throw new NotImplementedException(); }
    }
}
