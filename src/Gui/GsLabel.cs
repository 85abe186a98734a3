namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A text label that draws itself on its parent's colour: one line (cut with an ellipsis when Ellipsis is
    /// set) or word-wrapped lines when Wrap is set, placed by Align. It never takes focus; its text is its
    /// accessible name.
    /// </summary>
    public sealed class GsLabel : Control
    {
        private ContentAlignment _align = ContentAlignment.TopLeft;
        private bool _ellipsis, _wrap;

        public GsLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            Font = Theme.Body;
            ForeColor = Theme.Ink;
        }

        public ContentAlignment Align
        {
            get { return _align; }
            set { _align = value; Invalidate(); }
        }

        public bool Ellipsis
        {
            get { return _ellipsis; }
            set { _ellipsis = value; Invalidate(); }
        }

        public bool Wrap
        {
            get { return _wrap; }
            set { _wrap = value; Invalidate(); }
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

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Drawn in the order added, each over the ones before, so a slot wider than its text hides only
            // the empty start of a neighbour added earlier.
            if (Parent != null) BringToFront();
        }

        protected override void OnFontChanged(EventArgs e) { Invalidate(); base.OnFontChanged(e); }
        protected override void OnForeColorChanged(EventArgs e) { Invalidate(); base.OnForeColorChanged(e); }

        private TextFormatFlags Flags()
        {
            TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            f |= _wrap ? TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl : TextFormatFlags.SingleLine;
            if (_ellipsis) f |= TextFormatFlags.EndEllipsis;
            int a = (int)_align;
            // ContentAlignment packs three bits per row (top, middle, bottom), one per column.
            if ((a & 0x444) != 0) f |= TextFormatFlags.Right;
            else if ((a & 0x222) != 0) f |= TextFormatFlags.HorizontalCenter;
            if ((a & 0x700) != 0) f |= TextFormatFlags.Bottom;
            else if ((a & 0x070) != 0) f |= TextFormatFlags.VerticalCenter;
            return f;
        }

        /// <summary>The height the text needs when wrapped at the given width.</summary>
        public int MeasureHeight(int width)
        {
            string t = Text;
            if (string.IsNullOrEmpty(t)) return 0;
            return TextRenderer.MeasureText(t, Font, new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? ForeColor : Theme.Disabled, Flags());
        }
    }
}
