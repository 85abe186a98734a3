namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// A push button that draws itself: 36dp tall with round corners, red and white when Primary, otherwise white
    /// with an outline. Hover and press darken it; a focused button gets an inner dark ring. It stays a Button, so
    /// Enter, Space, AcceptButton, CancelButton and DialogResult work as usual.
    /// </summary>
    public sealed class GsButton : Button
    {
        private bool _primary, _hover, _down;

        public GsButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Button;
            Cursor = Cursors.Hand;
            Height = Theme.P(36);
        }

        public bool Primary
        {
            get { return _primary; }
            set { _primary = value; Invalidate(); }
        }

        public override string Text
        {
            get { return base.Text; }
            set
            {
                // An accessible name given on purpose is kept; one that only mirrored the text follows it.
                if (AccessibleName == null || AccessibleName == base.Text) AccessibleName = value;
                base.Text = value;
                Invalidate();
            }
        }

        /// <summary>Sizes the button to its text plus 16dp each side, at least minLogical wide and 36dp tall.</summary>
        public void FitToText(int minLogical)
        {
            Size = new Size(Math.Max(Theme.P(minLogical), Theme.TextWidth(Text, Theme.Button) + Theme.P(32)), Theme.P(36));
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Drawn in the order added, like the labels, so a button edge that reaches into the row of a label
            // added before it stays visible.
            if (Parent != null) BringToFront();
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            Color fill, border, text;
            if (!Enabled)
            {
                fill = Theme.Panel; border = Theme.Line; text = Theme.Disabled;
            }
            else if (_primary)
            {
                fill = _down ? Theme.RedDown : _hover ? Theme.RedHover : Theme.Red;
                border = fill; text = Theme.White;
            }
            else
            {
                fill = _down ? Theme.Line : _hover ? Theme.Panel : Theme.White;
                border = Theme.Outline; text = Theme.Ink;
            }
            var box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Theme.RoundRect(box, Theme.PF(6)))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, p);
                using (var pen = new Pen(border, 1f)) g.DrawPath(pen, p);
            }
            if (Focused && ShowFocusCues && Enabled)
            {
                // A ring inside the edge: white on red, ink on white, at least 2 px.
                float w = Math.Max(2f, Theme.PF(2));
                float inset = Theme.PF(3);
                using (GraphicsPath p = Theme.RoundRect(new RectangleF(inset, inset, Width - 1 - 2 * inset, Height - 1 - 2 * inset), Theme.PF(4)))
                using (var pen = new Pen(_primary ? Theme.White : Theme.Ink, w))
                    g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding |
                (UseMnemonic ? TextFormatFlags.Default : TextFormatFlags.NoPrefix));
        }
    }
}
