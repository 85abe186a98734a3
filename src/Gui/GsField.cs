/*
 * Wraps a borderless TextBox in a control that paints a rounded frame around it and keeps it
 * centred. The frame never holds focus itself: focus and mouse-downs are forwarded to the inner
 * box. The inner box's focus changes trigger a repaint, because the border style depends on
 * Input.Focused. Text changes are raised as ValueChanged, and the enabled state and colours are
 * copied onto the inner box.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>A bordered text input that draws its own rounded edge: a thin outline normally, a 2dp dark ring
    /// when focused and a red one when invalid.</summary>
    public sealed class GsField : Control
    {
        public readonly TextBox Input;
        /// <summary>
        /// This flag is read only at paint time; setting it does not repaint, so it takes effect on
        /// the next paint.
        /// </summary>
        public bool Invalid;

        public GsField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The wrapper stays out of the tab order; the inner TextBox is the tab stop.
            TabStop = false;
            Input = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Body,
                                  BackColor = Theme.White, ForeColor = Theme.Ink, TabStop = true };
            // The frame's look depends on the inner box's focus, so its focus changes must repaint
            // the wrapper.
            Input.GotFocus += delegate { Invalidate(); };
            Input.LostFocus += delegate { Invalidate(); };
            Input.TextChanged += delegate { if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            Controls.Add(Input);
            Height = Theme.P(36);
        }

        /// <summary>Fires on the inner TextBox's TextChanged (the event name is taken by Control.Text).</summary>
        public event EventHandler ValueChanged;

        public string Value
        {
            get { return Input.Text; }
            // Null is stored as an empty string.
            set { Input.Text = value ?? ""; }
        }

        public string FieldName
        {
            set { AccessibleName = value; Input.AccessibleName = value; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutInput();
        }

        private void LayoutInput()
        {
            // Input is null until the constructor body assigns it, so a resize raised before then
            // is skipped.
            if (Input == null) return;
            int h = Theme.P(10);
            // Leaves a margin of Theme.P(10) on each side and centres the box vertically: with
            // Height 36 and a 20-pixel TextBox it sits at y 8; the width never drops below 10.
            Input.Width = Math.Max(10, Width - h * 2);
            Input.Location = new Point(h, Math.Max(0, (Height - Input.Height) / 2));
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Input.Enabled = Enabled;
            // The TextBox paints its own background, so its colour is switched to match the fill
            // drawn around it.
            Input.BackColor = Enabled ? Theme.White : Theme.Panel;
            Input.ForeColor = Enabled ? Theme.Ink : Theme.Disabled;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Input.Focus();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Input.Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            bool focused = Input.Focused;
            // Invalid outranks focus for the border colour, and either one widens the stroke.
            Color border = Invalid ? Theme.Red : focused ? Theme.Ink : Theme.Outline;
            float w = (focused || Invalid) ? Math.Max(2f, Theme.PF(2)) : 1f;
            using (GraphicsPath p = Theme.RoundRect(new RectangleF(w / 2, w / 2, Width - w - 1, Height - w - 1), Theme.PF(6)))
            {
                using (var bg = new SolidBrush(Enabled ? Theme.White : Theme.Panel))
                    g.FillPath(bg, p);
                using (var pen = new Pen(border, w))
                    g.DrawPath(pen, p);
            }
            // Placing the input again on each paint keeps it positioned between resizes as well.
            LayoutInput();
        }
    }
}
