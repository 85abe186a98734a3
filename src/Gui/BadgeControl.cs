namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// The round result badge: a green disc with a white tick for success, a red disc with a white cross for a
    /// failure. It is a graphic for screen readers; the forms give it its name and description.
    /// </summary>
    public sealed class BadgeControl : Control
    {
        private bool _success;

        public BadgeControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
        }

        public bool Success
        {
            get { return _success; }
            set { _success = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            float d = Math.Min(Width, Height) - 1;
            var disc = new RectangleF(0, 0, d, d);
            using (var b = new SolidBrush(_success ? Theme.Green : Theme.Red)) g.FillEllipse(b, disc);
            using (var pen = new Pen(Theme.White, Math.Max(2f, d * 0.08f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                if (_success)
                    g.DrawLines(pen, new[]
                    {
                        new PointF(d * 0.28f, d * 0.52f), new PointF(d * 0.44f, d * 0.67f), new PointF(d * 0.72f, d * 0.36f),
                    });
                else
                {
                    g.DrawLine(pen, d * 0.35f, d * 0.35f, d * 0.65f, d * 0.65f);
                    g.DrawLine(pen, d * 0.65f, d * 0.35f, d * 0.35f, d * 0.65f);
                }
            }
        }
    }
}
