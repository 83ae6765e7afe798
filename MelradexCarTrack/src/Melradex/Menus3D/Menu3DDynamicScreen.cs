/*
 * This builds a text table of parallel columns with one highlighted line, drawn as a menu item's
 * texture. Game code fills Data, sets Selection, and clears UpToDate after changing them.
 * Menu3DItemDynamicScreen then asks for a redraw and lays out the title, highlight band and cells
 * in DrawLabel.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.Menus3D
{
    /// <summary>A table of text columns drawn into a texture, its selected line highlighted.</summary>
    public class Menu3DDynamicScreen
    {
        /// <summary>
        /// The size in pixels of the item's texture, used for the item's width, height and scale.
        /// </summary>
        internal readonly int Width, Height;

        /// <summary>
        /// ColumnsWidth, AlignLeft and Data all get one entry per column, so an index is valid in
        /// all three.
        /// </summary>
        public Menu3DDynamicScreen(int columns, int maxLines, int width, int height)
        {
            this.ColumnsWidth = new int[columns];
            this.AlignLeft = new bool[columns];
            this.Data = new List<string>[columns];
            for (int i = 0; i < columns; i++)
                this.Data[i] = new List<string>();
            this.maxLines = maxLines;
            this.Width = width;
            this.Height = height;
        }

        /// <summary>Width in pixels of each column.</summary>
        public int[] ColumnsWidth { get; protected set; }
        /// <summary>Per column: text at the column's left instead of centred.</summary>
        public bool[] AlignLeft { get; protected set; }
        /// <summary>Per column, its lines.</summary>
        public List<string>[] Data { get; protected set; }
        /// <summary>
        /// The number of line slots in the layout. Lines past this count are not drawn.
        /// </summary>
        public int maxLines { get; protected set; }
        /// <summary>The highlighted line.</summary>
        public int Selection { get; set; }
        /// <summary>False when the data changed: the screen is drawn again.</summary>
        public bool UpToDate { get; set; }
    }

    /// <summary>An item showing its name over a Menu3DDynamicScreen.</summary>
    public class Menu3DItemDynamicScreen : Menu3DItem
    {
        readonly Menu3DDynamicScreen screen;

        public Menu3DItemDynamicScreen(int callbackID, string name, Menu3DDynamicScreen screen)
            : base(callbackID, name)
        {
            this.screen = screen;
            this.settings.Width = screen.Width;
            this.settings.Height = screen.Height;
            this.settings.Scale = new Vector3(screen.Width, 8, screen.Height);
            // There is no enlargement when selected. The colour override is white, and the item is
            // centred horizontally on the screen.
            this.settings.ScaleSelected = 0;
            this.settings.ColorOverridden = Vector3.One;
            this.settings.GapPixelStartX = (Menu3DManager.ScreenSize.X - screen.Width) / 2;
        }

        /// <summary>
        /// The item is drawn again when the base item asks or when the table's data has changed.
        /// </summary>
        internal override bool NeedsPreRender { get { return base.NeedsPreRender || !this.screen.UpToDate; } }

        protected override void DrawLabel()
        {
            // Marking it up to date before drawing means NeedsPreRender stays false until game
            // code clears UpToDate again.
            this.screen.UpToDate = true;
            int titleHeight = Menu3DManager.ItemHeight + 10;
            this.DrawText(this.Name, MelradexGame.Draw2D.FontTitle, new Rectangle(0, 10, this.screen.Width, titleHeight), Color.Gold, false);

            // The height left under the title, less 30 pixels, is split into maxLines rows, and
            // Math.Max avoids dividing by zero. For example, a height of 400 and an ItemHeight of
            // 40 give a title of 50 and rows of (400 - 50 - 30) / 8 = 40 when maxLines is 8.
            int lineHeight = (this.screen.Height - titleHeight - 30) / Math.Max(1, this.screen.maxLines);
            // The columns are centred as a block. If their widths add up to more than Width, x
            // becomes negative.
            int x = (this.screen.Width - Sum(this.screen.ColumnsWidth)) / 2;
            // The highlight band covers the block of columns at the Selection row. Selection is
            // not checked against the line count.
            Rectangle selected = new Rectangle(x, titleHeight + 20 + this.screen.Selection * lineHeight, this.screen.Width - 2 * x, lineHeight);
            MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.Draw2D.BlankTex, selected, Color.Gold * 0.35f);

            for (int c = 0; c < this.screen.Data.Length; c++)
            {
                List<string> column = this.screen.Data[c];
                for (int line = 0; line < column.Count && line < this.screen.maxLines; line++)
                {
                    // Each cell is inset 8 pixels on each side of its column.
                    Rectangle cell = new Rectangle(x + 8, titleHeight + 20 + line * lineHeight, this.screen.ColumnsWidth[c] - 16, lineHeight);
                    this.DrawText(column[line], MelradexGame.Draw2D.Font, cell, line == this.screen.Selection ? Color.Gold : Color.White, this.screen.AlignLeft[c]);
                }
                // Moves to the next column's left edge.
                x += this.screen.ColumnsWidth[c];
            }
        }

        static int Sum(int[] values)
        {
            int sum = 0;
            foreach (int v in values)
                sum += v;
            return sum;
        }
    }
}
