using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Melradex.Menus3D
{
    /// <summary>
    /// The game's menus: panels of a 3D item model, one menu focused at a time, driven by the pad.
    /// Render draws the focused menu (and the gameplay overlays) into Texture, of the UI's size.
    /// </summary>
    public class Menu3DManager
    {
        /// <summary>One menu: its items down the screen, its parent (where B goes) and its demo flag.</summary>
        class Menu
        {
            public string Title;
            public List<Menu3DItem> Items;
            public int Parent = -1;
            public bool Demo = true;
            /// <summary>B and Start leave the pause menu to the game.</summary>
            public bool Pause;
            public float StartY = 0.15f;
            public float AdditionalBackground;
            public int Selection = -1;
            public float Transition;

            public Menu3DItem SelectedItem { get { return this.Selection >= 0 && this.Selection < this.Items.Count ? this.Items[this.Selection] : null; } }

            public bool Selectable(int i)
            {
                return this.Items[i].Visible && !this.Items[i].IsSeparator;
            }

            public void SelectFirst()
            {
                this.Selection = -1;
                for (int i = this.Items.Count - 1; i >= 0; i--)
                {
                    if (this.Selectable(i))
                        this.Selection = i;
                }
            }

            /// <summary>Moves to the next selectable item that way, round the ends; true if it moved.</summary>
            public bool Move(int direction)
            {
                int count = this.Items.Count;
                for (int step = 1; step < count; step++)
                {
                    int i = Utils.Modulo(this.Selection + direction * step, count);
                    if (this.Selectable(i))
                    {
                        this.Selection = i;
                        return true;
                    }
                }
                return false;
            }
        }

        // Layout in UI pixels (LoadContent sets the screen, border and slot from its arguments).
        internal static Point ScreenSize = new Point(1920, 1080);
        internal static int BorderWidth = 3;
        internal static int SlotHeight = 70;
        internal static int ItemHeight = 60;
        internal static int ItemWidth = 640;
        internal static int GapStartX = 120;
        /// <summary>Seconds since the last frame, for the transitions.</summary>
        internal static float FrameSeconds;
        internal static readonly List<Menu3DOverlay> Overlays = new List<Menu3DOverlay>();

        /// <summary>
        /// Turns the panel model to the screen (x right, y up, facing +z): its -Y face to the viewer,
        /// its X to the right and its Z up (the built model has the texture's top, V = 0, at Z = 0.5).
        /// </summary>
        static readonly Matrix PanelToScreen = Matrix.CreateRotationX(-MathHelper.PiOver2);
        static readonly Vector3 SelectedColor = new Vector3(1f, 0.8f, 0.3f);
        static readonly Vector3 NormalColor = new Vector3(0.85f);
        const float MenuTransitionSeconds = 0.35f;
        const double RepeatDelay = 0.5, RepeatInterval = 0.12;

        public static Menu3DManager Instance { get; private set; }
        /// <summary>Set when the items are made: the next Draw calls PreRender.</summary>
        public static bool DeferredRender { get; set; }
        /// <summary>The items have been drawn into their textures.</summary>
        public static bool ReadyForInput { get { return Instance != null && Instance.preRendered; } }
        /// <summary>Height (ratio of the screen) of the gameplay prompt; others go above it.</summary>
        public static float PromptY { get { return 0.9f; } }

        /// <param name="itemActivatedCallback">Called with an item's callback id when A activates it.</param>
        /// <param name="screenSize">Size of Texture, in UI pixels.</param>
        /// <param name="borderWidthAndSlotHeight">X: border width of the panels; Y: pixels from one item to the next.</param>
        /// <param name="itemModel">The panel: its first mesh, X and Z from -0.5 to 0.5, textured on its -Y face.</param>
        /// <param name="pressStartText">Shown until a pad is found (the first menu, focused at start).</param>
        /// <param name="cursorTexture">Marks the selected item.</param>
        /// <param name="sfxCallback">Called when the selection moves or a value changes.</param>
        public static void LoadContent(Action<int> itemActivatedCallback, Point screenSize, Point borderWidthAndSlotHeight, Model itemModel, string pressStartText, Texture2D cursorTexture, Action sfxCallback)
        {
            ScreenSize = screenSize;
            BorderWidth = borderWidthAndSlotHeight.X;
            SlotHeight = borderWidthAndSlotHeight.Y;
            ItemHeight = borderWidthAndSlotHeight.Y - 10;
            Instance = new Menu3DManager(itemActivatedCallback, itemModel, pressStartText, cursorTexture, sfxCallback);
        }

        readonly List<Menu> menus = new List<Menu>();
        readonly Action<int> activatedCallback;
        readonly Action sfxCallback;
        readonly ModelMeshPart panel;
        readonly Matrix panelBone;
        readonly Texture2D cursor;
        readonly RenderTarget2D texture;
        BasicEffect effect;
        int focus;
        bool preRendered;
        int heldDirection;
        double nextRepeat;
        Vector2 cursorPosition;
        float cursorAlpha;

        Menu3DManager(Action<int> itemActivatedCallback, Model itemModel, string pressStartText, Texture2D cursorTexture, Action sfxCallback)
        {
            this.activatedCallback = itemActivatedCallback;
            this.sfxCallback = sfxCallback;
            this.cursor = cursorTexture;
            ModelMesh mesh = itemModel.Meshes[0];
            this.panel = mesh.MeshParts[0];
            Matrix[] bones = new Matrix[itemModel.Bones.Count];
            itemModel.CopyAbsoluteBoneTransformsTo(bones);
            this.panelBone = bones[mesh.ParentBone.Index];
            this.texture = new RenderTarget2D(MelradexGame.Draw2D.Device, ScreenSize.X, ScreenSize.Y);

            Menu3DItem press = new Menu3DItem(0, pressStartText);
            press.settings.GapPixelStartX = (ScreenSize.X - ItemWidth) / 2;
            press.settings.RotateLeft = false;
            press.settings.PosLeftMax = 0;
            this.SetPositionY(this.NewMenu(new List<Menu3DItem>() { press }), 0.8f);
            this.Active = true;
        }

        /// <summary>Whether the menus are up (else the game runs without them).</summary>
        public bool Active { get; set; }
        /// <summary>A menu is up and its game runs behind it as a demo.</summary>
        public bool ModeDemo { get { return this.Active && this.menus[this.focus].Demo; } }
        public Texture2D Texture { get { return this.texture; } }
        public int FocusID { get { return this.focus; } }

        public int CurrentMenuSelectionCallbackID
        {
            get
            {
                Menu3DItem item = this.menus[this.focus].SelectedItem;
                return item == null ? -1 : item.CallbackID;
            }
        }

        /// <summary>Each read creates a new empty menu and returns its id.</summary>
        public int NewEmptyMenu { get { return this.NewMenu(new List<Menu3DItem>()); } }

        public int NewMenu(List<Menu3DItem> items)
        {
            return this.NewMenu(null, items, -1);
        }

        public int NewMenu(string title, List<Menu3DItem> items)
        {
            return this.NewMenu(title, items, -1);
        }

        /// <param name="parentID">The menu B goes back to.</param>
        public int NewMenu(string title, List<Menu3DItem> items, int parentID)
        {
            Menu menu = new Menu() { Title = title, Items = items, Parent = parentID };
            menu.SelectFirst();
            this.menus.Add(menu);
            return this.menus.Count - 1;
        }

        /// <summary>A menu over the paused game: B or Start resumes.</summary>
        public int NewMenuPause(string title, List<Menu3DItem> items)
        {
            int id = this.NewMenu(title, items, -1);
            this.menus[id].Pause = true;
            this.menus[id].Demo = false;
            return id;
        }

        /// <summary>Shows that menu, its first item selected.</summary>
        public void ChangeFocus(int menuID)
        {
            this.focus = menuID;
            this.menus[menuID].SelectFirst();
            this.menus[menuID].Transition = 0;
        }

        public void SetModeDemo(int menuID, bool modeDemo)
        {
            this.menus[menuID].Demo = modeDemo;
        }

        /// <summary>Puts a dark panel, that many items high, behind the right of the screen in that menu.</summary>
        public void SetAdditionalBackground(int menuID, float itemsHigh)
        {
            this.menus[menuID].AdditionalBackground = itemsHigh;
        }

        /// <summary>Where the menu's first item is, as a ratio of the screen height.</summary>
        public void SetPositionY(int menuID, float y)
        {
            this.menus[menuID].StartY = y;
        }

        /// <summary>Shows or hides (and takes out of the layout) the items of that callback id.</summary>
        public void SetVisible(int menuID, int itemCallbackID, bool visible)
        {
            Menu menu = this.menus[menuID];
            foreach (Menu3DItem item in menu.Items)
            {
                if (item.CallbackID == itemCallbackID && !item.IsSeparator)
                    item.Visible = visible;
            }
            if (menu.Selection < 0 || !menu.Selectable(menu.Selection))
                menu.SelectFirst();
        }

        internal void Activate(int callbackID)
        {
            this.activatedCallback(callbackID);
        }

        /// <summary>A presses the selected item; B goes back to the parent menu (resumes from a pause menu).</summary>
        public void HandleInput(Buttons button, Utils.Input.PressOrRelease pressOrRelease)
        {
            if (!this.Active || pressOrRelease != Utils.Input.PressOrRelease.Press)
                return;

            Menu menu = this.menus[this.focus];
            if (button == Buttons.A && menu.SelectedItem != null)
                this.activatedCallback(menu.SelectedItem.CallbackID);
            else if ((button == Buttons.B || button == Buttons.Start) && menu.Pause)
                this.Active = false;
            else if (button == Buttons.B && menu.Parent >= 0)
                this.ChangeFocus(menu.Parent);
        }

        /// <summary>
        /// The stick of this frame: up and down move the selection, left and right change the
        /// selected value; held, they repeat.
        /// </summary>
        public void HandleInput(Vector2 stick)
        {
            if (!this.Active)
                return;

            int dx = stick.X > 0.5f ? 1 : (stick.X < -0.5f ? -1 : 0);
            int dy = stick.Y > 0.5f ? -1 : (stick.Y < -0.5f ? 1 : 0);
            if (Math.Abs(stick.Y) >= Math.Abs(stick.X))
                dx = 0;
            else
                dy = 0;
            int direction = dy * 2 + dx;
            if (direction == 0)
            {
                this.heldDirection = 0;
                return;
            }

            double now = MelradexGame.gameTime == null ? 0 : MelradexGame.gameTime.TotalGameTime.TotalSeconds;
            if (direction == this.heldDirection && now < this.nextRepeat)
                return;
            this.nextRepeat = now + (direction == this.heldDirection ? RepeatInterval : RepeatDelay);
            this.heldDirection = direction;

            Menu menu = this.menus[this.focus];
            bool changed = dy != 0 ? menu.Move(dy) : (menu.SelectedItem != null && menu.SelectedItem.Change(dx));
            if (changed)
                this.sfxCallback();
        }

        /// <summary>Draws every item into its texture (on the drawing thread, once loading made them).</summary>
        public void PreRender()
        {
            Menu3DItem.PreRenderAll();
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            device.SetRenderTarget(this.texture);
            device.Clear(Color.Transparent);
            device.SetRenderTarget(null);
            this.effect = new BasicEffect(device) { TextureEnabled = true, LightingEnabled = true, AmbientLightColor = new Vector3(0.45f) };
            this.effect.DirectionalLight0.Enabled = true;
            this.effect.DirectionalLight0.Direction = new Vector3(0.3f, -0.2f, -1f);
            this.effect.DirectionalLight0.DiffuseColor = new Vector3(0.7f);
            this.effect.DirectionalLight0.SpecularColor = Vector3.Zero;
            this.effect.View = Matrix.Identity;
            this.effect.Projection = Matrix.CreateOrthographicOffCenter(0, ScreenSize.X, -ScreenSize.Y, 0, -4000, 4000);
            this.preRendered = true;
            DeferredRender = false;
        }

        /// <summary>
        /// Draws the menus (the focused one, and one still closing) and the shown overlays into
        /// Texture, then sets the back buffer as render target.
        /// </summary>
        public void Render(bool isColorPass, string technique)
        {
            if (!this.preRendered)
                return;
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            SpriteBatch sb = MelradexGame.Draw2D.SpriteBatch;
            FrameSeconds = MelradexGame.gameTime == null ? 0 : Math.Min(0.1f, (float)MelradexGame.gameTime.ElapsedGameTime.TotalSeconds);

            // Transitions, and the textures to draw again, before Texture becomes the target.
            for (int m = 0; m < this.menus.Count; m++)
            {
                Menu menu = this.menus[m];
                bool shown = this.Active && m == this.focus;
                menu.Transition = Utils.clampRatio(menu.Transition + (shown ? 1 : -1) * FrameSeconds / MenuTransitionSeconds);
                if (menu.Transition <= 0)
                    continue;
                float y = menu.StartY * ScreenSize.Y;
                for (int i = 0; i < menu.Items.Count; i++)
                {
                    Menu3DItem item = menu.Items[i];
                    if (!item.Visible)
                        continue;
                    item.PositionY = y / ScreenSize.Y;
                    y += SlotHeight;
                    if (item.IsSeparator)
                        continue;
                    item.Update(shown && i == menu.Selection);
                    if (item.NeedsPreRender)
                        item.PreRender();
                }
            }
            foreach (Menu3DOverlay overlay in Overlays)
            {
                overlay.Update(overlay.Shown);
                if (overlay.Transition > 0 && overlay.NeedsPreRender)
                    overlay.PreRender();
            }

            device.SetRenderTarget(this.texture);
            device.Clear(Color.Transparent);

            sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            foreach (Menu menu in this.menus)
            {
                if (menu.Transition > 0 && menu.AdditionalBackground > 0)
                {
                    Point size = new Point((int)(menu.AdditionalBackground * SlotHeight * 1.5f), (int)(menu.AdditionalBackground * SlotHeight * 1.25f));
                    Rectangle r = new Rectangle(ScreenSize.X * 79 / 100 - size.X / 2, (ScreenSize.Y - size.Y) / 2, size.X, size.Y);
                    r.X += (int)((1 - Utils.SmoothStep(menu.Transition)) * (ScreenSize.X - r.X));
                    sb.Draw(MelradexGame.Draw2D.BlankTex, r, Color.Black * 0.5f);
                }
            }
            sb.End();

            this.cursorAlpha = 0;
            for (int m = 0; m < this.menus.Count; m++)
            {
                Menu menu = this.menus[m];
                if (menu.Transition <= 0)
                    continue;
                // The panels come in one after the other over the first half of the transition.
                int drawn = 0;
                for (int i = 0; i < menu.Items.Count; i++)
                {
                    Menu3DItem item = menu.Items[i];
                    if (!item.Visible || item.IsSeparator)
                        continue;
                    float t = Utils.clampRatio(menu.Transition * 2 - drawn++ / (float)menu.Items.Count);
                    item.DrawPass(t, item.Transition, m == this.focus && i == menu.Selection);
                    item.DrawAdditional(t, item.Transition, SelectedColor);
                }
            }
            foreach (Menu3DOverlay overlay in Overlays)
                overlay.DrawPass(overlay.Transition, 0, false);

            sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            foreach (Menu menu in this.menus)
            {
                if (menu.Transition > 0 && menu.Title != null)
                {
                    float t = Utils.SmoothStep(menu.Transition);
                    MelradexGame.Draw2D.DrawStringOutlined(menu.Title, MelradexGame.Draw2D.FontTitle,
                        new Vector2(GapStartX + ItemWidth / 2 - (1 - t) * 600, menu.StartY * ScreenSize.Y - SlotHeight * 1.1f), Color.White * t, 1f, 3);
                }
            }
            if (this.cursorAlpha > 0)
            {
                float bob = (float)Math.Sin((MelradexGame.gameTime == null ? 0 : MelradexGame.gameTime.TotalGameTime.TotalSeconds) * 6) * 6;
                float scale = (float)ItemHeight / this.cursor.Height;
                sb.Draw(this.cursor, this.cursorPosition + new Vector2(bob, 0), null, Color.White * this.cursorAlpha, 0,
                    new Vector2(this.cursor.Width, this.cursor.Height / 2), scale, SpriteEffects.None, 0);
            }
            sb.End();

            device.SetRenderTarget(null);
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            device.SamplerStates[0] = SamplerState.LinearWrap;
        }

        /// <summary>
        /// Draws one item's panel with its texture: at its place when parentTransition is 1, coming
        /// from the left (and turning in) below; bigger and coloured as itemTransition goes to 1.
        /// </summary>
        internal void DrawPanel(Menu3DItem item, float parentTransition, float itemTransition, bool drawCursor)
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            Menu3DItemSettings s = item.settings;
            float t = Utils.SmoothStep(parentTransition);
            float scale = 1 + s.ScaleSelected * itemTransition;
            Vector2 centre = new Vector2(s.GapPixelStartX + s.Scale.X / 2 - (1 - t) * s.PosLeftMax, item.PositionY * ScreenSize.Y);
            float angle = s.RotateLeft ? (1 - t) * MathHelper.PiOver2 : 0;

            this.effect.World = this.panelBone * Matrix.CreateScale(s.Scale * scale) * PanelToScreen
                * Matrix.CreateRotationY(angle) * Matrix.CreateTranslation(centre.X, -centre.Y, 0);
            this.effect.Texture = item.Texture;
            this.effect.DiffuseColor = s.ColorOverridden ?? Vector3.Lerp(NormalColor, SelectedColor, itemTransition);
            this.effect.Alpha = t;

            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            device.SamplerStates[0] = SamplerState.LinearClamp;
            device.SetVertexBuffer(this.panel.VertexBuffer);
            device.Indices = this.panel.IndexBuffer;
            this.effect.CurrentTechnique.Passes[0].Apply();
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, this.panel.VertexOffset, this.panel.StartIndex, this.panel.PrimitiveCount);

            if (drawCursor)
            {
                this.cursorPosition = new Vector2(centre.X - s.Scale.X * scale / 2 - 10, centre.Y);
                this.cursorAlpha = t;
            }
        }
    }
}
