namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A text link that draws itself in the accent red, underlined while hovered or focused. Click, Enter and Space
    /// raise Click; a focused link also gets a focus rectangle. Its text is its accessible name unless one is given.
    /// </summary>
    public sealed class GsLink : Control
    {
        private bool _hover;

        public GsLink()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.Link;
            Font = Theme.Body;
        }

        public override string Text
        {
            get { return base.Text; }
            set
            {
                if (AccessibleName == null || AccessibleName == base.Text) AccessibleName = value;
                base.Text = value;
                Invalidate();
            }
        }

        /// <summary>Sizes the link to its text with 2dp around it for the focus rectangle, 26dp tall at least.</summary>
        public void FitToText()
        {
            int h = TextRenderer.MeasureText("Ag", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            Size = new Size(Theme.TextWidth(Text, Font) + Theme.P(4), Math.Max(Theme.P(26), h + Theme.P(4)));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Enabled && e.Button == MouseButtons.Left) Focus();
            base.OnMouseDown(e);
        }

        protected override void OnClick(EventArgs e)
        {
            // A disabled control gets no clicks from WinForms, but a click raised in code is dropped too.
            if (Enabled) base.OnClick(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Space || keyData == Keys.Return || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            bool line = Enabled && (_hover || Focused);
            Font f = line ? Theme.Font(Font.SizeInPoints / Theme.FontScale, Font.Style | FontStyle.Underline) : Font;
            TextRenderer.DrawText(g, Text, f, new Rectangle(Theme.P(2), 0, Width - Theme.P(4), Height),
                !Enabled ? Theme.Disabled : _hover ? Theme.RedDown : Theme.RedHover,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 0, Width, Height));
        }
    }
}
