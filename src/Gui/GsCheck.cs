/*
 * Draws a checkbox entirely in OnPaint from its own checked and hover flags. Mouse clicks and the
 * Space key both go through the Checked setter, which repaints and raises CheckedChanged only when
 * the value actually changes. Hover, focus and enabled changes only invalidate, so every visual
 * state is worked out again from the flags at paint time.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// An accessible checkbox that draws itself: a rounded box with a drawn check mark and a label beside it.
    /// It keeps toggle semantics (Space/click) and shows a focus rectangle around the label.
    /// </summary>
    public sealed class GsCheck : Control
    {
        /// <summary>
        /// OnPaint is the only reader of both flags; _hover is set by mouse enter and leave, and
        /// _checked is changed only through Checked.
        /// </summary>
        private bool _checked, _hover;

        public GsCheck()
        {
            // Selectable lets the control take focus and be a Tab stop; OptimizedDoubleBuffer with
            // AllPaintingInWmPaint avoids flicker, because OnPaint clears the whole surface
            // itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
            Font = Theme.Body;
        }

        public event EventHandler CheckedChanged;

        public override string Text
        {
            get { return base.Text; }
            // Copies the label into AccessibleName so screen readers announce the same wording
            // that is drawn.
            set { base.Text = value; AccessibleName = value; Invalidate(); }
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the current value does nothing, so CheckedChanged never fires without
                // a real change, even when a handler sets Checked again.
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                // The handler is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot leave a null delegate to invoke.
                EventHandler h = CheckedChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnClick(EventArgs e)
        {
            // Focus is taken before the toggle so the focus rectangle appears on the clicked
            // control; a disabled control still passes the click on to the base.
            if (Enabled) { Focus(); Checked = !_checked; }
            base.OnClick(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Space is claimed as an input key so it reaches OnKeyDown instead of being consumed
            // by dialog key processing.
            return keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A disabled control ignores Space; when enabled, the key is marked handled after
            // toggling so nothing further treats it.
            if (Enabled && e.KeyCode == Keys.Space) { Checked = !_checked; e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Key-up for Space is marked handled as well, whether or not the control is enabled.
            if (e.KeyCode == Keys.Space) e.Handled = true;
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's background makes the area around the rounded box and the
            // label blend with the container.
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            int sz = Theme.P(20);
            // The box is sz - 2 square, starts one pixel in and is centred vertically: with Height
            // 30 and sz 20 it spans y 5 to 23.
            var box = new RectangleF(1, (Height - sz) / 2f, sz - 2, sz - 2);
            using (GraphicsPath p = Theme.RoundRect(box, Theme.PF(5)))
            {
                // Fill precedence is disabled, then checked, then hover, then the plain default;
                // the outline follows the same order but has no hover case.
                using (var bg = new SolidBrush(!Enabled ? Theme.Line : _checked ? Theme.Red : _hover ? Theme.Panel : Theme.White))
                    g.FillPath(bg, p);
                using (var pen = new Pen(!Enabled ? Theme.Line : _checked ? Theme.Red : Theme.Outline, 1f))
                    g.DrawPath(pen, p);
            }
            if (_checked)
            {
                // The stroke width scales with the box at 12% of its width, never below 1.8: an
                // 18-pixel box gives 2.16.
                using (var pen = new Pen(Theme.White, Math.Max(1.8f, box.Width * 0.12f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // All three points are fractions of the box, so the tick keeps its shape at
                    // any size.
                    g.DrawLines(pen, new[]
                    {
                        new PointF(box.X + box.Width * 0.24f, box.Y + box.Height * 0.52f),
                        new PointF(box.X + box.Width * 0.42f, box.Y + box.Height * 0.70f),
                        new PointF(box.X + box.Width * 0.76f, box.Y + box.Height * 0.32f),
                    });
                }
            }
            // The label starts Theme.P(10) past the box, takes the remaining width, and is
            // ellipsised on a single line.
            var textBounds = new Rectangle(sz + Theme.P(10), 0, Width - sz - Theme.P(10), Height);
            TextRenderer.DrawText(g, this.Text, Font, textBounds, Enabled ? Theme.Ink : Theme.Disabled,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // ShowFocusCues limits the rectangle to times when the system asks for keyboard cues
            // to be shown.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, new Rectangle(sz + Theme.P(6), Theme.P(3), Width - sz - Theme.P(6), Height - Theme.P(6)));   // around the label, not the box
        }
    }
}
