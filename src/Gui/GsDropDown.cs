/*
 * Draws a single-selection drop list that holds its items in a private list, with _sel as the
 * chosen index. The selection changes either through SelectedIndex, which validates the value and
 * raises SelectionChanged, or through a ContextMenuStrip that ShowList builds fresh on each open
 * and disposes after it closes. SetItems replaces the list and clamps the index without raising
 * the event. The Up and Down arrows step through the items directly, without opening the list.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// A drop-list box that draws itself: a 36dp-tall rounded box with the current value in the leading slot and a
    /// chevron trailing. The item list opens as a context menu below the box.
    /// </summary>
    public sealed class GsDropDown : Control
    {
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// -1 means nothing is selected; SelectedText then returns an empty string.
        /// </summary>
        private int _sel = -1;
        /// <summary>
        /// _open stops ShowList from stacking a second menu while one is already showing.
        /// </summary>
        private bool _hover, _open;

        public GsDropDown()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.DropList;
            Height = Theme.P(36);
        }

        public event EventHandler SelectionChanged;

        public void SetItems(IEnumerable<string> items, int selected)
        {
            _items.Clear();
            _items.AddRange(items);
            // Clamps the requested index into range without raising SelectionChanged: with three
            // items, 5 becomes 2 and -1 becomes 0; an empty list gives -1.
            _sel = _items.Count == 0 ? -1 : Math.Max(0, Math.Min(selected, _items.Count - 1));
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return _sel; }
            set
            {
                // Out-of-range values are ignored rather than thrown; -1 is accepted and clears
                // the selection.
                if (value == _sel || value < -1 || value >= _items.Count) return;
                _sel = value;
                Invalidate();
                EventHandler h = SelectionChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public string SelectedText
        {
            get { return (_sel >= 0 && _sel < _items.Count) ? _items[_sel] : ""; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The list opens on mouse-down rather than on click, after focus is taken so the ring
            // shows on this control.
            if (e.Button == MouseButtons.Left) { Focus(); ShowList(); }
            base.OnMouseDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Up and Down are claimed as input keys so they reach OnKeyDown instead of being used
            // for focus navigation.
            if (keyData == Keys.Down || keyData == Keys.Up)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!Enabled) return;
            // Space, Enter, Alt+Down and F4 open the list; plain Down and Up step the selection
            // and stop at either end. With an empty list, Down computes -1, which equals _sel and
            // is ignored; Up from index 0 stays at 0.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || (e.Alt && e.KeyCode == Keys.Down) || e.KeyCode == Keys.F4)
            { ShowList(); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { SelectedIndex = Math.Min(_items.Count - 1, _sel + 1); e.Handled = true; }
            else if (e.KeyCode == Keys.Up) { SelectedIndex = Math.Max(0, _sel - 1); e.Handled = true; }
            base.OnKeyDown(e);
        }

        private void ShowList()
        {
            // Shows no menu when the control is disabled, the list is empty, or a menu is already
            // open.
            if (!Enabled || _items.Count == 0 || _open) return;
            // MinimumSize keeps the menu at least as wide as the box.
            var menu = new ContextMenuStrip { Font = Theme.Body, ShowImageMargin = false,
                                              MinimumSize = new Size(Width, 0) };
            for (int i = 0; i < _items.Count; i++)
            {
                // A fresh copy is needed on each pass because a for loop shares one i; capturing i
                // directly would make every item select _items.Count.
                int idx = i;
                var mi = new ToolStripMenuItem(_items[i])
                {
                    Checked = (i == _sel),
                    Padding = new Padding(Theme.P(6), Theme.P(4), Theme.P(6), Theme.P(4))
                };
                mi.Click += delegate { SelectedIndex = idx; };
                menu.Items.Add(mi);
            }
            // The flag is set before Show, so any attempt to reopen while the menu is being shown
            // is turned away.
            _open = true;
            menu.Closed += delegate
            {
                _open = false;
                // Disposal is posted with BeginInvoke so the menu is not disposed from inside its
                // own Closed event.
                BeginInvoke(new Action(delegate { menu.Dispose(); }));
            };
            // Anchors the menu at the box's bottom-left corner, directly beneath it.
            menu.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            // When focus cues show, the outline is replaced by a dark ring at least 2 wide;
            // otherwise a 1-wide outline is drawn.
            bool focused = Focused && ShowFocusCues;
            Color border = focused ? Theme.Ink : Theme.Outline;
            float w = focused ? Math.Max(2f, Theme.PF(2)) : 1f;
            // The rectangle is inset by half the pen width because strokes are centred on the
            // path; with w = 2 it starts at 1,1 and is Width - 3 wide.
            using (GraphicsPath p = Theme.RoundRect(new RectangleF(w / 2, w / 2, Width - w - 1, Height - w - 1), Theme.PF(6)))
            {
                // Disabled and hover share the same panel fill.
                using (var bg = new SolidBrush(!Enabled ? Theme.Panel : _hover ? Theme.Panel : Theme.White))
                    g.FillPath(bg, p);
                using (var pen = new Pen(border, w))
                    g.DrawPath(pen, p);
            }
            // chev is the width kept free at the right for the chevron, so long text is ellipsised
            // before reaching it.
            int chev = Theme.P(34);
            TextRenderer.DrawText(g, SelectedText, Theme.Body,
                new Rectangle(Theme.P(12), 0, Width - chev - Theme.P(12), Height), Enabled ? Theme.Ink : Theme.Disabled,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (var a = new Pen(Enabled ? Theme.Muted : Theme.Disabled, Math.Max(1.6f, Theme.PF(1.6))))
            {
                a.StartCap = LineCap.Round; a.EndCap = LineCap.Round; a.LineJoin = LineJoin.Round;
                // The chevron is a V centred Theme.PF(18) from the right edge: its two outer
                // points sit h/2 above the midline and its tip h/2 below.
                float x = Width - Theme.PF(18), y = Height / 2f, h = Theme.PF(4.5);
                g.DrawLines(a, new[] { new PointF(x - h, y - h / 2), new PointF(x, y + h / 2), new PointF(x + h, y - h / 2) });
            }
        }
    }
}
