using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Melradex.Menus3D
{
    /// <summary>
    /// The game's menus: panels of a 3D item model, one menu focused at a time, driven by the pad.
    /// </summary>
    public class Menu3DManager
    {
        public static Menu3DManager Instance { get; private set; }
        public static bool DeferredRender { get; set; }
        public static bool ReadyForInput { get { throw new NotImplementedException(); } }
        public static float PromptY { get { throw new NotImplementedException(); } }

        public static void LoadContent(Action<int> itemActivatedCallback, Point screenSize, Point p, Model itemModel, string pressStartText, Texture2D cursorTexture, Action sfxCallback)
        {
            throw new NotImplementedException();
        }

        public bool Active { get; set; }
        public bool ModeDemo { get { throw new NotImplementedException(); } }
        public Texture2D Texture { get { throw new NotImplementedException(); } }
        public int FocusID { get { throw new NotImplementedException(); } }
        public int CurrentMenuSelectionCallbackID { get { throw new NotImplementedException(); } }
        /// <summary>Each read creates a new empty menu and returns its id.</summary>
        public int NewEmptyMenu { get { throw new NotImplementedException(); } }

        public void PreRender() { throw new NotImplementedException(); }
        public void Render(bool isColorPass, string technique) { throw new NotImplementedException(); }
        public void HandleInput(Buttons button, Utils.Input.PressOrRelease pressOrRelease) { throw new NotImplementedException(); }
        public void HandleInput(Vector2 stick) { throw new NotImplementedException(); }
        public int NewMenu(List<Menu3DItem> items) { throw new NotImplementedException(); }
        public int NewMenu(string title, List<Menu3DItem> items) { throw new NotImplementedException(); }
        public int NewMenu(string title, List<Menu3DItem> items, int parentID) { throw new NotImplementedException(); }
        public int NewMenuPause(string title, List<Menu3DItem> items) { throw new NotImplementedException(); }
        public void ChangeFocus(int menuID) { throw new NotImplementedException(); }
        public void SetModeDemo(int menuID, bool modeDemo) { throw new NotImplementedException(); }
        public void SetAdditionalBackground(int menuID, float f) { throw new NotImplementedException(); }
        public void SetPositionY(int menuID, float y) { throw new NotImplementedException(); }
        public void SetVisible(int menuID, int itemCallbackID, bool visible) { throw new NotImplementedException(); }
    }
}
