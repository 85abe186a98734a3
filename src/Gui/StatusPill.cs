/*
 * Draws a rounded status chip whose colours come from its PillKind and whose width follows its
 * text. Setting Text resizes the control around the measured label while keeping its right edge in
 * place, so the chip grows leftward. For the Busy kind, each outside call to Blink flips whether
 * the dot is drawn, unless Frozen is set; other kinds always show the dot.
 */
namespace Garsania.Setup.Gui
{
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// The tinted, pill-shaped status chip: a coloured dot plus state wording. `Busy` blinks.
    /// </summary>
    public sealed class StatusPill : Control
    {
        private PillKind _kind;
        /// <summary>
        /// When this is true and the kind is Busy, OnPaint skips the dot.
        /// </summary>
        private bool _blink;
        /// <summary>
        /// While this is set, Blink leaves the dot in whatever phase it was in.
        /// </summary>
        public bool Frozen;
        /// <summary>
        /// Text is kept here rather than in base.Text, and the Text getter returns this field.
        /// </summary>
        private string _text = "";

        public StatusPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            Font = Theme.Strong;
        }

        public PillKind Kind
        {
            get { return _kind; }
            set
            {
                // Setting the same kind skips the repaint; changing kind leaves _blink untouched,
                // so a return to Busy resumes the previous phase.
                if (_kind == value) return;
                _kind = value;
                Invalidate();
            }
        }

        public override string Text
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                // The screen-reader name puts a prefix before the wording so it is read as a
                // status.
                AccessibleName = "Status: " + _text;
                FitToText();
                Invalidate();
            }
        }

        /// <summary>Toggles the dot while the pill is <c>Busy</c> and not frozen.</summary>
        public void Blink()
        {
            if (Frozen || _kind != PillKind.Busy) return;
            _blink = !_blink;
            Invalidate();
        }

        private void FitToText()
        {
            // Right is captured before the resize, and afterwards Left is moved so the right edge
            // stays put: Right 500 with a new width of 120 gives Left 380.
            int right = Right;
            Size = new Size(Theme.TextWidth(_text, Font) + Theme.P(42), Theme.P(30));
            // Without a parent, only the size changes.
            if (Parent != null) Left = right - Width;
        }

        private static void Colors(PillKind k, out Color fill, out Color text, out Color dot)
        {
            switch (k)
            {
                case PillKind.Running:         // soft green fill, dark-green text
                    fill = ColorTranslator.FromHtml("#DCFCE7");
                    text = ColorTranslator.FromHtml("#14532D");
                    dot = Theme.Green;
                    break;
                case PillKind.Busy:
                    fill = ColorTranslator.FromHtml("#FEF3C7");
                    text = ColorTranslator.FromHtml("#78350F");
                    dot = ColorTranslator.FromHtml("#D97706");
                    break;
                case PillKind.Problem:         // red fill / red-dark text / red dot
                    fill = ColorTranslator.FromHtml("#FEE2E2");
                    text = ColorTranslator.FromHtml("#7F1D1D");
                    dot = Theme.Red;
                    break;
                case PillKind.Stopped:         // grey fill, dark ink text
                    fill = Theme.Panel;
                    text = Theme.Ink;
                    dot = Theme.Outline;
                    break;
                // Any kind not listed above falls through to this muted look.
                default:
                    fill = Theme.Panel;
                    text = Theme.Muted;
                    dot = Theme.Outline;
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            Color fill, text, dot;
            Colors(_kind, out fill, out text, out dot);
            // A corner radius of half the height turns the ends into full semicircles.
            using (GraphicsPath p = Theme.RoundRect(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
            using (var b = new SolidBrush(fill))
            {
                g.FillPath(b, p);
            }
            float d = Theme.PF(10);
            // The dot is skipped only during the hidden phase of a Busy pill.
            if (_kind != PillKind.Busy || !_blink)
                using (var b = new SolidBrush(dot))
                {
                    g.FillEllipse(b, Theme.PF(14), (Height - d) / 2f, d, d);
                }
            // The label starts Theme.P(30) in, past the dot; FitToText makes the width Theme.P(42)
            // more than the text, so the text fits with room to spare at the right.
            TextRenderer.DrawText(g, _text, Font,
                new Rectangle(Theme.P(30), 0, Width - Theme.P(36), Height), text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
