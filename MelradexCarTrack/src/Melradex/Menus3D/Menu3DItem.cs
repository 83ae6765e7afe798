using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.Menus3D
{
    /// <summary>How one item panel is laid out and drawn.</summary>
    public class Menu3DItemSettings
    {
        /// <summary>Width in pixels of the item's label texture.</summary>
        public int Width { get; set; }
        /// <summary>Height in pixels of the item's label texture.</summary>
        public int Height { get; set; }
        /// <summary>Size of the panel on screen in UI pixels: X wide, Y thick, Z high.</summary>
        public Vector3 Scale;
        /// <summary>How much the panel grows when selected (0.1 = 10 % bigger).</summary>
        public float ScaleSelected { get; set; }
        /// <summary>Whether the panel turns in about its vertical axis as it appears.</summary>
        public bool RotateLeft { get; set; }
        /// <summary>How many pixels left of its place the panel starts as it appears.</summary>
        public float PosLeftMax { get; set; }
        /// <summary>Pixels from the left edge of the screen to the left edge of the panel.</summary>
        public int GapPixelStartX { get; set; }
        /// <summary>When set, the panel's colour whether selected or not.</summary>
        public Vector3? ColorOverridden { get; set; }
        /// <summary>Draws the item's texture instead of the border and label (inside SpriteBatch.Begin/End).</summary>
        public Action<Menu3DItem> CustomPreRenderCallback { get; set; }

        internal Menu3DItemSettings(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            this.Scale = new Vector3(width, 8, height);
            this.ScaleSelected = 0.1f;
            this.RotateLeft = true;
            this.PosLeftMax = 600;
            this.GapPixelStartX = Menu3DManager.GapStartX;
        }
    }

    /// <summary>
    /// One entry of a menu: a panel of the menu item model showing its label, drawn into a texture
    /// by PreRender.
    /// </summary>
    public class Menu3DItem
    {
        static readonly Color BorderColor = new Color(230, 230, 240);
        static readonly Color BackgroundColor = new Color(10, 20, 55) * 0.85f;
        const float TransitionSeconds = 0.15f;

        /// <summary>Every item made, so that PreRender can draw all their textures.</summary>
        static readonly List<Menu3DItem> all = new List<Menu3DItem>();
        static Menu3DItem separator;

        RenderTarget2D texture;
        bool rendered;

        public Menu3DItem(int callbackID, string name)
        {
            this.CallbackID = callbackID;
            this.Name = name;
            this.Visible = true;
            this.PositionY = 0.55f;
            this.settings = new Menu3DItemSettings(Menu3DManager.ItemWidth, Menu3DManager.ItemHeight);
            lock (all)
                all.Add(this);
        }

        /// <summary>An empty slot between items: never drawn nor selected.</summary>
        public static Menu3DItem Separator
        {
            get
            {
                if (separator == null)
                    separator = new Menu3DItem(-1, "");
                return separator;
            }
        }

        public Menu3DItemSettings settings { get; protected set; }
        public string Name { get; protected set; }
        /// <summary>Height of the panel's centre, as a ratio of the screen height.</summary>
        public float PositionY { get; set; }
        /// <summary>0..1, moved towards the last Update's shown state.</summary>
        public float Transition { get; protected set; }

        internal int CallbackID { get; private set; }
        internal bool Visible { get; set; }
        internal bool IsSeparator { get { return this == separator; } }
        internal Texture2D Texture { get { return this.texture; } }

        /// <summary>Whether the texture must be drawn again before the panel is.</summary>
        internal virtual bool NeedsPreRender { get { return !this.rendered; } }

        /// <summary>Left or right on the selected item; true if its value changed.</summary>
        internal virtual bool Change(int direction) { return false; }

        /// <summary>Draws what goes with the panel (see Menu3DItemWithAdditionalDrawCallback).</summary>
        internal virtual void DrawAdditional(float parentTransition, float itemTransition, Vector3 selectedColor) { }

        internal static void PreRenderAll()
        {
            Menu3DItem[] items;
            lock (all)
                items = all.ToArray();
            foreach (Menu3DItem item in items)
            {
                if (!item.IsSeparator)
                    item.PreRender();
            }
        }

        /// <summary>
        /// Draws the border and label (or the CustomPreRenderCallback) into the item's texture. The
        /// texture stays the render target: the caller sets its own afterwards.
        /// </summary>
        public void PreRender()
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            if (this.texture == null || this.texture.Width != this.settings.Width || this.texture.Height != this.settings.Height)
            {
                if (this.texture != null)
                    this.texture.Dispose();
                this.texture = new RenderTarget2D(device, this.settings.Width, this.settings.Height);
            }

            device.SetRenderTarget(this.texture);
            device.Clear(Color.Transparent);
            MelradexGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            if (this.settings.CustomPreRenderCallback != null)
            {
                this.settings.CustomPreRenderCallback(this);
            }
            else
            {
                this.copyBorderTexture(true);
                this.DrawLabel();
            }
            MelradexGame.Draw2D.SpriteBatch.End();
            this.rendered = true;
        }

        /// <summary>Draws the item's content inside its border.</summary>
        protected virtual void DrawLabel()
        {
            this.DrawText(this.Name, MelradexGame.Draw2D.Font, new Rectangle(0, 0, this.settings.Width, this.settings.Height), Color.White, false);
        }

        /// <summary>
        /// Draws the panel's border into the texture being rendered and, with fill, its background.
        /// </summary>
        public void copyBorderTexture(bool fill)
        {
            SpriteBatch sb = MelradexGame.Draw2D.SpriteBatch;
            Texture2D blank = MelradexGame.Draw2D.BlankTex;
            int w = this.settings.Width, h = this.settings.Height, b = Menu3DManager.BorderWidth;
            if (fill)
                sb.Draw(blank, new Rectangle(b, b, w - 2 * b, h - 2 * b), BackgroundColor);
            sb.Draw(blank, new Rectangle(0, 0, w, b), BorderColor);
            sb.Draw(blank, new Rectangle(0, h - b, w, b), BorderColor);
            sb.Draw(blank, new Rectangle(0, 0, b, h), BorderColor);
            sb.Draw(blank, new Rectangle(w - b, 0, b, h), BorderColor);
        }

        /// <summary>Outlined text as big as fits the area, centred or at its left.</summary>
        protected void DrawText(string text, SpriteFont font, Rectangle area, Color color, bool alignLeft)
        {
            if (string.IsNullOrEmpty(text))
                return;
            Vector2 size = font.MeasureString(text);
            float scale = Math.Min(area.Height * 0.75f / font.LineSpacing, area.Width * 0.9f / Math.Max(1f, size.X));
            scale = Math.Min(scale, 1f);
            float x = alignLeft ? area.X + size.X * scale / 2 : area.Center.X;
            MelradexGame.Draw2D.DrawStringOutlined(text, font, new Vector2(x, area.Center.Y), color, scale, 2);
        }

        /// <summary>Draws the panel (in its place at PositionY) while the menus are rendered.</summary>
        public void DrawPass(float parentTransition, float itemTransition, bool drawCursor)
        {
            if (parentTransition > 0 && this.texture != null)
                Menu3DManager.Instance.DrawPanel(this, parentTransition, itemTransition, drawCursor);
        }

        /// <summary>Moves Transition towards shown; call once a frame.</summary>
        public void Update(bool shown)
        {
            this.Transition = Utils.clampRatio(this.Transition + (shown ? 1 : -1) * Menu3DManager.FrameSeconds / TransitionSeconds);
        }

        /// <summary>Starts the transition again from hidden.</summary>
        internal void ResetTransition()
        {
            this.Transition = 0;
        }
    }

    /// <summary>An item that also calls a draw callback (a track preview, a panel) as it is drawn.</summary>
    public class Menu3DItemWithAdditionalDrawCallback : Menu3DItem
    {
        readonly Action<int, float, float, Vector3> drawCallback;
        readonly int callbackCode;

        /// <param name="drawCallback">Called with (callbackCode, parent transition, item transition, selected colour).</param>
        public Menu3DItemWithAdditionalDrawCallback(int callbackID, string name, Action<int, float, float, Vector3> drawCallback, int callbackCode)
            : base(callbackID, name)
        {
            this.drawCallback = drawCallback;
            this.callbackCode = callbackCode;
        }

        internal override void DrawAdditional(float parentTransition, float itemTransition, Vector3 selectedColor)
        {
            this.drawCallback(this.callbackCode, parentTransition, itemTransition, selectedColor);
        }
    }

    /// <summary>An item whose label is the name the callback's index picks.</summary>
    public class Menu3DItemIndexedName : Menu3DItem
    {
        readonly List<string> names;
        readonly Func<int, int> indexCallback;
        readonly int callbackCode;

        public Menu3DItemIndexedName(int callbackID, List<string> names, Func<int, int> indexCallback, int callbackCode)
            : base(callbackID, names[0])
        {
            this.names = names;
            this.indexCallback = indexCallback;
            this.callbackCode = callbackCode;
        }

        internal override bool NeedsPreRender
        {
            get { return base.NeedsPreRender || this.Name != this.names[this.indexCallback(this.callbackCode)]; }
        }

        protected override void DrawLabel()
        {
            this.Name = this.names[this.indexCallback(this.callbackCode)];
            base.DrawLabel();
        }
    }
}
