/*
 * Draws a row of text tabs laid out left to right from x = 0, each as wide as its text in the
 * strong font plus padding. HitTest and OnPaint walk the same running widths, so a tab's clickable
 * area always matches its drawn area. Mouse, arrow, Home and End input all go through Selected,
 * which ignores out-of-range or unchanged values and raises SelectedChanged otherwise.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Segmented tabs: each item's text sits above a 3dp red indicator under the selected one, and the whole strip
    /// has a thin rule along its bottom. Arrow keys, Home and End move the selection.
    /// </summary>
    public sealed class GsTabs : Control
    {
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// Starts at 0 even before any items exist; the Selected setter is the only path that
        /// changes it.
        /// </summary>
        private int _sel;
        /// <summary>
        /// -1 means the pointer is over no tab.
        /// </summary>
        private int _hover = -1;

        public GsTabs()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.PageTabList;
            AccessibleName = "Sections";
        }

        public event EventHandler SelectedChanged;

        /// <summary>
        /// Replacing the items repaints, but leaves the current index as it is and raises no event.
        /// </summary>
        public void SetItems(params string[] items)
        {
            _items.Clear();
            _items.AddRange(items);
            Invalidate();
        }

        public int Selected
        {
            get { return _sel; }
            set
            {
                // Because out-of-range values are rejected, a key handler can pass -1 on an empty
                // strip without effect.
                if (value < 0 || value >= _items.Count || value == _sel) return;
                _sel = value;
                Invalidate();
                EventHandler h = SelectedChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Every tab is measured in the strong font, so a tab keeps its width when it becomes
        /// selected and switches to that font.
        /// </summary>
        private int TabWidth(int i)
        {
            // 20dp horizontal padding each side around the text.
            return Theme.TextWidth(_items[i], Theme.Strong) + Theme.P(40);
        }

        /// <summary>
        /// Walks the tabs adding up widths: with widths 100 and 80, x = 120 hits tab 1, and x = 200
        /// lies past the strip and returns -1.
        /// </summary>
        private int HitTest(Point p)
        {
            int x = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                int w = TabWidth(i);
                if (p.X >= x && p.X < x + w) return i;
                x += w;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            // The cursor and repaint are updated only when the hovered tab changes, so moving
            // within one tab does no work.
            if (h != _hover)
            {
                _hover = h;
                Cursor = (h >= 0 && Enabled) ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Enabled && e.Button == MouseButtons.Left)
            {
                int h = HitTest(e.Location);
                // A click outside every tab does nothing, not even take focus.
                if (h >= 0) { Focus(); Selected = h; }
            }
            base.OnMouseDown(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claiming these keys stops arrows from moving focus away and lets them reach
            // OnKeyDown.
            if (keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Home || keyData == Keys.End)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!Enabled) return;
            // Right and Left stop at the ends; with no items, Right and End both compute -1, which
            // Selected rejects.
            if (e.KeyCode == Keys.Right) { Selected = Math.Min(_items.Count - 1, _sel + 1); e.Handled = true; }
            else if (e.KeyCode == Keys.Left) { Selected = Math.Max(0, _sel - 1); e.Handled = true; }
            else if (e.KeyCode == Keys.Home) { Selected = 0; e.Handled = true; }
            else if (e.KeyCode == Keys.End) { Selected = _items.Count - 1; e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            // The baseline rule spans the full control width, past the last tab.
            using (var line = new Pen(Theme.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            int x = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                int w = TabWidth(i);
                bool sel = (i == _sel);
                // Disabled takes priority; otherwise selected or hovered text is drawn dark and
                // the rest muted.
                Color c = !Enabled ? Theme.Disabled : (sel || i == _hover) ? Theme.Ink : Theme.Muted;
                // The text area stops Theme.P(3) above the bottom, so labels centre in the space
                // above the indicator.
                TextRenderer.DrawText(g, _items[i], sel ? Theme.Strong : Theme.Body,
                    new Rectangle(x, 0, w, Height - Theme.P(3)), c,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (sel)
                {
                    using (var red = new SolidBrush(Enabled ? Theme.Red : Theme.Disabled))
                    {
                        g.FillRectangle(red, x + Theme.P(12), Height - Theme.P(3), w - Theme.P(24), Theme.P(3));   // section indicator = 3dp tall, 12dp inset each side
                    }
                }
                // The focus rectangle is drawn only around the selected tab.
                if (sel && Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(g, new Rectangle(x + Theme.P(6), Theme.P(6), w - Theme.P(12), Height - Theme.P(14)));
                x += w;
            }
        }
    }
}
