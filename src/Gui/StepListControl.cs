namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// The animated step list of a running operation: one row per step with a state mark (a ring for waiting, a
    /// turning arc for running, a tick, a dash for skipped, a cross for failed), its title and note. Under the
    /// running step it shows that step's detail by its kind: a headline, a progress bar and a detail line for bytes
    /// (a download or files), services started or services found running. The caller drives Tick; a frozen list
    /// (preview) does not move, and ShowStatic pins the bar for a still picture.
    /// </summary>
    public sealed class StepListControl : Control
    {
        /// <summary>What one step's row shows.</summary>
        public sealed class Row
        {
            public StepState State;
            public string Title = "";
            /// <summary>Shown after the title; a skipped or failed step without a note says so in words.</summary>
            public string Note = "";
            /// <summary>Only a running step has a detail block under it.</summary>
            public bool Active;
            public string Headline = "";
            public string Detail = "";
            public bool Bar;
            public bool Determinate;
            public double Fraction;
        }

        // The launch's own steps (LaunchStep) and the offline install's (OfflineStep), when no kinds are set.
        private static readonly StepKind[] LaunchKinds = { StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify };
        private static readonly StepKind[] OfflineKinds = { StepKind.Bytes, StepKind.Plain, StepKind.Bytes, StepKind.Plain, StepKind.Services, StepKind.Verify };

        public bool Frozen;
        /// <summary>The offline install's steps: its byte steps report files, not a download.</summary>
        public bool Offline;
        /// <summary>Byte steps report files (an update from a package, a log collection), not a download.</summary>
        public bool FilesBytes;
        /// <summary>Shorter rows, for lists of many steps.</summary>
        public bool Compact;
        /// <summary>The kind of each step by index; missing entries are Plain.</summary>
        public StepKind[] Kinds;
        /// <summary>The headline under a running Plain step by index; null entries show none.</summary>
        public string[] PlainHeadlines;

        private OfflineProgress _files;
        private List<Row> _rows = new List<Row>();
        private int _active = -1;
        private int _phase;
        private double _shown;
        private bool _static;

        public StepListControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Progress";
            Font = Theme.Body;
        }

        /// <summary>The rows for these steps and the latest progress of each kind.</summary>
        public static List<Row> Rows(StepList steps, StepKind[] kinds, string[] plainHeadlines, bool offline, bool filesBytes,
                                     PullSnapshot pull, ServicesSnapshot svc, int verifyRunning, int verifyExpected, OfflineProgress files)
        {
            var rows = new List<Row>();
            if (steps == null) return rows;
            StepKind[] k = kinds ?? (offline ? OfflineKinds : LaunchKinds);
            for (int i = 0; i < steps.Steps.Length; i++)
            {
                StepInfo s = steps.Steps[i];
                var r = new Row { State = s.State, Title = s.Title ?? "", Note = s.Note ?? "" };
                if (r.Note.Length == 0 && (s.State == StepState.Skipped || s.State == StepState.Failed)) r.Note = StepList.Word(s.State);
                if (s.State == StepState.Running)
                {
                    r.Active = true;
                    switch (i < k.Length ? k[i] : StepKind.Plain)
                    {
                        case StepKind.Bytes:
                            r.Bar = true;
                            // Files first for file-based runs, the download otherwise; either stands in for the other.
                            bool useFiles = (offline || filesBytes) ? files != null : pull == null && files != null;
                            if (useFiles) { r.Headline = files.Headline; r.Detail = files.Detail; r.Determinate = files.Determinate; r.Fraction = files.Fraction; }
                            else if (pull != null) { r.Headline = pull.Headline; r.Detail = pull.Detail; r.Determinate = pull.Determinate; r.Fraction = pull.Fraction; }
                            break;
                        case StepKind.Services:
                            r.Bar = true;
                            if (svc != null) { r.Headline = svc.Headline; r.Detail = svc.Detail; r.Determinate = svc.Determinate; r.Fraction = svc.Fraction; }
                            break;
                        case StepKind.Verify:
                            r.Bar = true;
                            if (verifyRunning >= 0 && verifyExpected > 0)
                            {
                                r.Headline = verifyRunning + " of " + verifyExpected + " services running";
                                r.Determinate = true;
                                r.Fraction = (double)verifyRunning / verifyExpected;
                            }
                            break;
                        default:
                            string h = plainHeadlines != null && i < plainHeadlines.Length ? plainHeadlines[i] : null;
                            if (!string.IsNullOrEmpty(h)) { r.Headline = h; r.Bar = true; }
                            break;
                    }
                    r.Headline = r.Headline ?? "";
                    r.Detail = r.Detail ?? "";
                    r.Fraction = Math.Max(0, Math.Min(1, r.Fraction));
                }
                rows.Add(r);
            }
            return rows;
        }

        public void SetFiles(OfflineProgress files)
        {
            _files = files;
        }

        public void SetData(StepList steps, PullSnapshot pull, ServicesSnapshot svc, int verifyRunning, int verifyExpected)
        {
            _rows = Rows(steps, Kinds, PlainHeadlines, Offline, FilesBytes, pull, svc, verifyRunning, verifyExpected, _files);
            int active = _rows.FindIndex(r => r.Active);
            // A new running step starts its bar from the left; a still picture keeps what ShowStatic set.
            if (active != _active && !_static) _shown = 0;
            _active = active;
            if (Frozen && !_static && active >= 0) _shown = _rows[active].Fraction;
            string text = steps != null ? steps.Summary() : "";
            if (active >= 0 && _rows[active].Headline.Length > 0) text += ". " + _rows[active].Headline;
            if (AccessibleDescription != text) AccessibleDescription = text;
            Invalidate();
        }

        /// <summary>One animation step: the running mark turns and the bar moves toward its value.</summary>
        public void Tick()
        {
            if (Frozen || _static) return;
            _phase++;
            if (_active >= 0) _shown += (_rows[_active].Fraction - _shown) * 0.25;
            Invalidate();
        }

        /// <summary>Holds the bar at this fraction and stops the animation, for a still picture.</summary>
        public void ShowStatic(double fraction)
        {
            _static = true;
            _shown = Math.Max(0, Math.Min(1, fraction));
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        private static bool HasDetail(Row r)
        {
            return r.Active && (r.Bar || r.Headline.Length > 0 || r.Detail.Length > 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.White);
            Theme.Smooth(g);
            if (_rows.Count == 0) return;
            int detailH = Theme.P(66);
            bool anyDetail = _rows.Exists(HasDetail);
            int rowH = Math.Max(Theme.P(24), Math.Min(Theme.P(Compact ? 32 : 40), (Height - (anyDetail ? detailH : 0)) / _rows.Count));
            int textX = Theme.P(34);
            int y = 0;
            foreach (Row r in _rows)
            {
                DrawMark(g, r.State, new RectangleF(Theme.PF(1), y + (rowH - Theme.PF(20)) / 2f, Theme.PF(20), Theme.PF(20)));
                Font tf = r.State == StepState.Running ? Theme.Strong : Theme.Body;
                Color tc = r.State == StepState.Pending || r.State == StepState.Skipped ? Theme.Muted : Theme.Ink;
                int tw = Math.Min(Width - textX, Theme.TextWidth(r.Title, tf) + Theme.P(2));
                TextRenderer.DrawText(g, r.Title, tf, new Rectangle(textX, y, tw, rowH), tc,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                if (r.Note.Length > 0 && textX + tw + Theme.P(12) < Width)
                    TextRenderer.DrawText(g, r.Note, Theme.Small, new Rectangle(textX + tw + Theme.P(12), y, Width - textX - tw - Theme.P(12), rowH),
                        r.State == StepState.Failed ? Theme.RedDown : Theme.Muted,
                        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                y += rowH;
                if (HasDetail(r))
                {
                    DrawDetail(g, r, new Rectangle(textX, y, Width - textX - Theme.P(4), detailH));
                    y += detailH;
                }
            }
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, ClientRectangle);
        }

        private void DrawDetail(Graphics g, Row r, Rectangle box)
        {
            int lineH = Theme.P(22);
            TextRenderer.DrawText(g, r.Headline, Theme.Body, new Rectangle(box.X, box.Y, box.Width, lineH), Theme.Ink,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            float barY = box.Y + lineH + Theme.PF(6), barH = Theme.PF(6);
            if (r.Bar)
            {
                var track = new RectangleF(box.X, barY, box.Width, barH);
                using (GraphicsPath p = Theme.RoundRect(track, barH / 2))
                using (var b = new SolidBrush(Theme.Line))
                    g.FillPath(b, p);
                RectangleF fill;
                if (r.Determinate || _static) fill = new RectangleF(box.X, barY, (float)(box.Width * _shown), barH);
                else
                {
                    // A segment of a third of the track slides across and wraps, one pass in 40 ticks (2 s).
                    float seg = box.Width / 3f;
                    float x = box.X - seg + (box.Width + seg) * ((_phase % 40) / 40f);
                    float left = Math.Max(box.X, x), right = Math.Min(box.Right, x + seg);
                    fill = new RectangleF(left, barY, Math.Max(0, right - left), barH);
                }
                if (fill.Width >= 1)
                    using (GraphicsPath p = Theme.RoundRect(fill, barH / 2))
                    using (var b = new SolidBrush(Theme.Red))
                        g.FillPath(b, p);
            }
            TextRenderer.DrawText(g, r.Detail, Theme.Small, new Rectangle(box.X, (int)(barY + barH + Theme.PF(6)), box.Width, Theme.P(20)), Theme.Muted,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        }

        private void DrawMark(Graphics g, StepState state, RectangleF c)
        {
            float w = Math.Max(1.5f, Theme.PF(2));
            switch (state)
            {
                case StepState.Running:
                    using (var pen = new Pen(Theme.Line, w)) g.DrawEllipse(pen, Inset(c, w / 2));
                    using (var pen = new Pen(Theme.Red, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(pen, Inset(c, w / 2), (_phase * 24) % 360 - 90, 100);
                    break;
                case StepState.Done:
                case StepState.Failed:
                    Theme.ResultMark(g, c, state == StepState.Done, w);
                    break;
                case StepState.Skipped:
                    using (var b = new SolidBrush(Theme.Disabled)) g.FillEllipse(b, c);
                    using (var pen = new Pen(Theme.White, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(pen, c.X + c.Width * 0.3f, c.Y + c.Height / 2, c.X + c.Width * 0.7f, c.Y + c.Height / 2);
                    break;
                default:
                    using (var pen = new Pen(Theme.Outline, Math.Max(1f, Theme.PF(1.5)))) g.DrawEllipse(pen, Inset(c, w / 2));
                    break;
            }
        }

        private static RectangleF Inset(RectangleF r, float by)
        {
            return new RectangleF(r.X + by, r.Y + by, r.Width - 2 * by, r.Height - 2 * by);
        }
    }
}
