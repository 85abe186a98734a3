namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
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
            Theme.ResultMark(g, new RectangleF(0, 0, d, d), _success, Math.Max(2f, d * 0.08f));
        }
    }
}
