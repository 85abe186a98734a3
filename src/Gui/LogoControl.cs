namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// The product logo, scaled to the control's height with its aspect kept and placed at the left. Without an
    /// image the box stays empty.
    /// </summary>
    public sealed class LogoControl : Control
    {
        private Image _logo;

        public LogoControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
        }

        /// <summary>Owned by the form, which disposes it.</summary>
        public Image Logo
        {
            get { return _logo; }
            set { _logo = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            if (_logo == null || _logo.Width <= 0 || _logo.Height <= 0) return;
            // The smaller of the two ratios keeps the whole image inside the box.
            float k = Math.Min((float)Height / _logo.Height, (float)Width / _logo.Width);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            float h = _logo.Height * k;
            g.DrawImage(_logo, new RectangleF(0, (Height - h) / 2f, _logo.Width * k, h));
        }
    }
}
