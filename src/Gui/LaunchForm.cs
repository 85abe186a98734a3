/*
 * Runs a fixed-size window through four views: a package chooser for offline installs, live
 * progress, success and failure. A background thread runs either the offline flow or the user
 * launch flow. It reports through the sink methods, which only store snapshots under a lock, and a
 * 50 ms UI timer copies those snapshots into the step list. When the worker ends it posts its
 * outcome back with BeginInvoke, and OnFinished picks the success or failure view or closes the
 * window. Closing during a run asks for confirmation, cancels the shared process control, and a 20
 * s timer forces the close if stopping stalls. Layout is written in unscaled units passed through
 * Theme.P, and BuildUi recreates all controls when the scale changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Garsania.Setup.Gui {

    // The "Start Garsania" window. 720 x 520.
    public sealed class LaunchForm : Form, ILaunchSink, IOfflineSink {
        /// <summary>
        /// Client area before scaling; BuildUi passes both values through Theme.P and FitToScreen
        /// compares the scaled result with the screen.
        /// </summary>
        const int W = 720, H = 520;
        /// <summary>
        /// Both are positions inside a view panel, which starts at 180. The separator therefore
        /// lies at window y 452 and the footer buttons 16 units below it, at 468.
        /// </summary>
        const int FooterLine = 272;
        const int FooterBtnY = 288;

        public const string AdminNeededText = "Administrator rights are needed to install. Start the Garsania window as administrator.";

        // states
        enum View { Progress, Success, Failure, Package }

        /// <summary>
        /// Set for image rendering: OnShown then skips the foreground handling and never starts the
        /// worker, and the step list is created with Frozen set.
        /// </summary>
        readonly bool _preview;
        /// <summary>
        /// A fixed scale. It disables Rescale and FitToScreen, and makes Theme.FontScale the ratio
        /// of the override to the real DPI scale.
        /// </summary>
        readonly float? _scaleOverride;
        /// <summary>
        /// True exactly when offline options were passed. It selects the offline flow, the offline
        /// step list, the package view and the offline texts.
        /// </summary>
        readonly bool _offline;
        /// <summary>
        /// Filled by StartInstall with the chosen package and kit before each offline run, then
        /// read by the worker.
        /// </summary>
        readonly OfflineOptions _offlineOpt;
        readonly Logger _log;

        /// <summary>
        /// Guards the live fields below. The worker thread writes them through the sink methods,
        /// and the UI thread reads them in OnUiTick and LiveSubtitle.
        /// </summary>
        readonly object _sync = new object();
        StepList _stepsLive = new StepList();
        PullSnapshot _pullLive;
        ServicesSnapshot _svcLive;
        /// <summary>
        /// -1 means that no verify count has been reported; StartWork resets it to this value
        /// before each run.
        /// </summary>
        int _verifyRunning = -1, _verifyExpected;
        OfflineProgress _filesLive;

        /// <summary>
        /// The view on screen. SetView and SetViewForPreview are the paths that change it, and both
        /// reapply the header, texts and default buttons.
        /// </summary>
        View _view = View.Progress;
        SuccessModel _success;
        GsLabel _successNotice;
        FailureModel _failure;
        /// <summary>
        /// Outcome of the last finished run, cleared by StartWork. FillFailure and TryAgain read
        /// its NoRetry and OfflineError to decide what the retry button does.
        /// </summary>
        LaunchOutcome _outcome;
        System.Threading.Thread _worker;
        /// <summary>
        /// Cancellation handle shared with the worker. StartWork creates a new one for each run, so
        /// a cancelled handle is never handed to a later run.
        /// </summary>
        ProcControl _ctl;
        /// <summary>
        /// Volatile because the worker clears it on its own thread while the UI thread reads it in
        /// OnFormClosing, ConfirmAndStop and TryAgain.
        /// </summary>
        volatile bool _running;
        /// <summary>
        /// _confirming prevents a second confirmation dialog. _stopping switches the progress texts
        /// to the stopping wording. _allowClose, set only by ForceClose, lets OnFormClosing pass
        /// even while a run is active.
        /// </summary>
        bool _confirming, _stopping, _allowClose;
        Timer _uiTimer, _copyTimer, _stopTimer;
        Image _logo;
        /// <summary>
        /// Taken from the outcome of the last run or from ShowCrash; it stays 0 if no outcome ever
        /// arrives.
        /// </summary>
        int _exitCode;

        // widgets
        Panel _root, _accent, _vProgress, _vSuccess, _vFailure;
        CardPanel _failCard;
        LogoControl _logoBox;
        GsLabel _tagline, _title, _subtitle;
        BadgeControl _badge;
        StepListControl _list;
        GsLink _linkProgress, _linkFailure;
        GsButton _btnCloseProgress;
        GsButton _btnOpen, _btnCopy, _btnFolder, _btnCloseSuccess;
        GsButton _btnLogs, _btnCopyError, _btnRetry, _btnCloseFailure;
        TextBox _failText;
        GsLabel _failCode, _failInfo, _failMsg;
        GsLink _linkControl;
        /// <summary>
        /// Value labels of the success card, in the order address, username, password, install
        /// folder, desktop shortcut.
        /// </summary>
        GsLabel[] _rowValue = new GsLabel[5];

        // the package view
        Panel _vPackage;
        GsLabel _pkgWarning;
        GsButton _btnInstall, _btnClosePackage;
        GsLabel[] _fileLabel = new GsLabel[2];
        GsLabel[] _fileName = new GsLabel[2];
        GsLabel[] _fileInfo = new GsLabel[2];
        GsButton[] _fileButton = new GsButton[2];
        PackageInfo _pkgModel;
        KitInfo _kitModel;
        string _pkgPath = "", _kitPath = "";
        /// <summary>
        /// Result of InstallPlan.Evaluate for the current two files. Its CanInstall enables Install
        /// and its Warning fills the warning line.
        /// </summary>
        InstallPlan _plan;
        /// <summary>
        /// Set only by PreviewPackage. While null, RefreshPackageView asks Docker for the engine
        /// and docker-compose on every refresh.
        /// </summary>
        bool? _dockerOverride, _composeOverride;
        /// <summary>
        /// Nonzero only after PreviewPackage; ActualBuild then uses it instead of the operating
        /// system build.
        /// </summary>
        int _buildOverride;

        /// <summary>
        /// Win32 entry points used to set the failure box margins and to pull the window into the
        /// foreground.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

        /// <summary>
        /// Maps a port warning to a notice by the code it contains. GS-CTL-011 is checked first,
        /// then GS-CTL-010 gets the firewall text, and anything else is reported as GS-CTL-009. For
        /// example, a warning reading only "timeout" still produces the GS-CTL-009 sentence with
        /// "choose Fix".
        /// </summary>
        static string PortNoticeText(string warning) {
            if (warning.Contains("GS-CTL-011"))
                return "Security software probably blocks the Garsania ports (GS-CTL-011). Open Garsania Control for what to ask your security team.";
            string code = warning.Contains("GS-CTL-010") ? "GS-CTL-010" : "GS-CTL-009";
            return (code == "GS-CTL-010" ? "Windows Firewall blocks the Garsania ports" : "A Garsania port does not answer on this server") + " (" + code + "). Open Garsania Control and choose Fix.";
        }

        public int ExitCode { get { return _exitCode; } }

        /// <summary>
        /// Set by the caller. While true, RefreshPackageView shows AdminNeededText instead of the
        /// plan warning and keeps Install disabled, and StartInstall refuses to run. Setting it
        /// does not refresh the view by itself.
        /// </summary>
        public bool AdminNeeded { get; set; }

        /// <summary>
        /// Offline mode starts on the package view with the offline step list; online mode starts
        /// on progress. The scale is the override or DPI/96, never below 1, so 120 DPI gives 1.25
        /// and 72 DPI gives 1. With an override of 2, FontScale is 2/1 at 96 DPI and 2/2 = 1 at 192
        /// DPI.
        /// </summary>
        public LaunchForm(bool preview, float? scaleOverride, OfflineOptions offline = null) {
            _preview = preview;
            _scaleOverride = scaleOverride;
            _offlineOpt = offline;
            _offline = (offline != null);
            if (_offline) {
                _view = View.Package;
                _stepsLive = OfflineSteps.NewList();
            }
            _log = new Logger(Paths.Log("user-launch.log"), "ps", false);
            Theme.Scale = _scaleOverride ?? Math.Max(1f, DeviceDpi / 96f);
            Theme.FontScale = _scaleOverride.HasValue ? _scaleOverride.Value / Math.Max(1f, DeviceDpi / 96f) : 1f;

            // Scaling is done by hand through Theme.P, so WinForms automatic scaling is turned off
            // to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            // Lets the content scroll when FitToScreen makes the window smaller than the designed
            // client size.
            AutoScroll = true;
            Text = _offline ? "Garsania platform: install from a package" : "Garsania platform";
            Font = Theme.Font(9, FontStyle.Regular);
            BackColor = Theme.White;
            ForeColor = Theme.Ink;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            KeyPreview = false;
            DoubleBuffered = true;
            AccessibleName = "Garsania platform launch";
            // Logo and icon come from embedded resources. A missing stream is skipped and any load
            // error is swallowed, which leaves no logo or the default icon.
            try {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("Garsania.Launch.logo.png"))
                    if (st != null) _logo = new Bitmap(st);
            } catch { }
            try {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("Garsania.Launch.glyph.ico"))
                    if (st != null)
                        using (Icon ico = new Icon(st))
                            Icon = new Icon(ico, SystemInformation.SmallIconSize);
            } catch { }

            // Controls must exist before the timers can tick, since every tick handler touches
            // widgets.
            BuildUi();
            // Polls the live snapshots every 50 ms. StartWork starts it, and OnFinished, ShowCrash
            // and ForceClose stop it.
            _uiTimer = new Timer { Interval = 50 };
            _uiTimer.Tick += delegate { OnUiTick(); };
            // Two seconds after a copy, restores the button label that CopyText changed to
            // "Copied".
            _copyTimer = new Timer { Interval = 2000 };
            _copyTimer.Tick += delegate { _copyTimer.Stop(); RestoreCopyText(); };
            // Armed by StopWork. If the worker has not reported an outcome within 20 s, the window
            // closes regardless.
            _stopTimer = new Timer { Interval = 20000 };
            _stopTimer.Tick += delegate {
                _stopTimer.Stop();
                _log.Write("The launch did not stop within 20 s; closing anyway.");
                ForceClose();
            };
        }

        /// <summary>
        /// Same formula as the constructor. It is read again once the handle exists and after a DPI
        /// change, when the DPI may differ.
        /// </summary>
        float CurrentScale() { return _scaleOverride ?? Math.Max(1f, DeviceDpi / 96f); }
        /// <summary>
        /// Handle creation can place the window on a monitor with another DPI; the UI is rebuilt
        /// only if the scale moved by more than 0.01.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (Math.Abs(CurrentScale() - Theme.Scale) > 0.01f) Rescale(); }
        // WM_DPICHANGED, after the base handling (Form.OnDpiChanged, which Mono lacks and so cannot be overridden).
        protected override void WndProc(ref Message m) { base.WndProc(ref m); if (m.Msg == 0x02E0) Rescale(); }
        // Control.DeviceDpi, which Mono lacks; there the system DPI.
        new int DeviceDpi { get { return Theme.Dpi(this); } }
        /// <summary>
        /// With a fixed override nothing changes. Otherwise every control is rebuilt; the models
        /// (_success, _failure, paths, _view) live in fields, so ApplyView and RefreshPackageView
        /// refill the new controls.
        /// </summary>
        void Rescale() {
            if (_scaleOverride.HasValue) return;
            Theme.Scale = CurrentScale();
            BuildUi();
        }

        // ---------------------------------------------------------------- layout
        static Rectangle R(int x, int y, int w, int h) { return new Rectangle(Theme.P(x), Theme.P(y), Theme.P(w), Theme.P(h)); }

        /// <summary>
        /// Creates a label and adds it to the parent. Ellipsis shortens text that does not fit, and
        /// wrap breaks it over several lines.
        /// </summary>
        GsLabel MakeLabel(Control parent, string text, Font f, Color c, Rectangle r, ContentAlignment align = ContentAlignment.TopLeft, bool ellipsis = false, bool wrap = false) {
            GsLabel l = new GsLabel { Text = text, Font = f, ForeColor = c, Bounds = r, Align = align, Ellipsis = ellipsis, Wrap = wrap };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Passes a minimum width of 150 for primary buttons and 96 for the others to FitToText.
        /// UseMnemonic is off, so an ampersand in the text is shown as typed.
        /// </summary>
        GsButton MakeButton(Control parent, string text, bool primary, EventHandler click, string accessibleName = null) {
            GsButton b = new GsButton { Text = text, Primary = primary, UseMnemonic = false };
            if (accessibleName != null) b.AccessibleName = accessibleName;
            b.FitToText(primary ? 150 : 96);
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        // The footer's buttons sit on the right edge, 12px apart, the last
        // one flush with the content's right edge (x = 688).
        static void RightAlign(int y, params Button[] buttons) {
            // In unscaled units, buttons of width 150 and 96 land at x 538 and 430: the first
            // argument is the rightmost button.
            int right = Theme.P(688);
            foreach (Button b in buttons) {
                right -= b.Width;
                b.Location = new Point(right, Theme.P(y));
                right -= Theme.P(12);
            }
        }

        /// <summary>
        /// The old controls are copied out before Clear so they can still be disposed after the
        /// collection is emptied; otherwise they would stay alive after being detached.
        /// </summary>
        void BuildUi() {
            SuspendLayout();
            List<Control> old = new List<Control>();
            foreach (Control c in Controls) old.Add(c);
            Controls.Clear();
            foreach (Control c in old) c.Dispose();

            // ClientSize is set first because FitToScreen measures the border as Width minus
            // ClientSize.
            ClientSize = new Size(Theme.P(W), Theme.P(H));
            FitToScreen();

            _root = new Panel { Bounds = R(0, 0, W, H), BackColor = Theme.White, TabStop = false };
            Controls.Add(_root);
            _accent = new Panel { Bounds = R(0, 0, W, 4), BackColor = Theme.Red, TabStop = false };
            _root.Controls.Add(_accent);

            _logoBox = new LogoControl { Logo = _logo, Bounds = R(32, 26, 140, 26), AccessibleName = "Garsania", AccessibleRole = AccessibleRole.Graphic };
            _root.Controls.Add(_logoBox);
            _tagline = MakeLabel(_root, "Platform setup", Theme.Small, Theme.Muted, R(400, 26, 288, 26), ContentAlignment.MiddleRight);

            _badge = new BadgeControl { Bounds = R(32, 86, 56, 56), Visible = false, AccessibleName = "Status" };
            _root.Controls.Add(_badge);

            _title = MakeLabel(_root, "", Theme.Title, Theme.Ink, R(32, 84, 656, 40), ContentAlignment.MiddleLeft, true);
            _subtitle = MakeLabel(_root, "", Theme.Body, Theme.Muted, R(32, 128, 656, 44), wrap: true);

            // view container area: y 180..520 (footer line at 272 within the view area => 452).
            BuildPackageView();
            // ApplyView must run after all four builders, because it sets the visibility of every
            // view panel and the header bounds.
            BuildProgressView();
            BuildSuccessView();
            BuildFailureView();
            ApplyView();
            ResumeLayout(false);
        }

        /// <summary>
        /// Each view is a hidden panel from y 180 to the bottom of the 520-high window (340 tall);
        /// ApplyView shows exactly one of them.
        /// </summary>
        Panel NewView() {
            Panel p = new Panel { Bounds = R(0, 180, W, 340), BackColor = Theme.White, Visible = false, TabStop = false };
            _root.Controls.Add(p);
            return p;
        }

        void AddFooterLine(Panel v) {
            v.Controls.Add(new Panel { Bounds = R(0, FooterLine, W, 1), BackColor = Theme.Line, TabStop = false });
        }

        /// <summary>
        /// Two file rows 96 apart, the package at y 0 and the kit at 96. Each row has a caption, a
        /// file name, an info line and an Open button right-aligned to x 688.
        /// </summary>
        void BuildPackageView() {
            _vPackage = NewView();
            string[] names = { "Platform package", "Kit file" };
            for (int i = 0; i < 2; i++) {
                int y = i * 96;
                _fileLabel[i] = MakeLabel(_vPackage, names[i], Theme.Small, Theme.Muted, R(32, y, 560, 20), ContentAlignment.MiddleLeft);
                _fileName[i] = MakeLabel(_vPackage, "No file selected", Theme.Body, Theme.Muted, R(32, y + 22, 544, 26), ContentAlignment.MiddleLeft, true);
                _fileInfo[i] = MakeLabel(_vPackage, "", Theme.Small, Theme.Muted, R(32, y + 50, 656, 38), wrap: true);
                // A copy of the loop variable, because every handler would otherwise share i and
                // see 2 once the loop ends.
                int idx = i;
                _fileButton[i] = MakeButton(_vPackage, "Open file...", false, delegate { ChooseFile(idx == 1); }, "Open file: " + names[i].ToLowerInvariant());
                _fileButton[i].Location = new Point(Theme.P(688) - _fileButton[i].Width, Theme.P(y + 14));
            }
            _pkgWarning = MakeLabel(_vPackage, "", Theme.Body, Theme.Ink, R(32, 192, 656, 44), wrap: true);
            AddFooterLine(_vPackage);
            _btnInstall = MakeButton(_vPackage, "Install", true, delegate { StartInstall(); });
            _btnClosePackage = MakeButton(_vPackage, "Close", false, delegate { Close(); });
            RightAlign(FooterBtnY, _btnInstall, _btnClosePackage);
            // The tab order puts Close before Install, although Install is drawn as the rightmost
            // button.
            _fileButton[0].TabIndex = 0;
            _fileButton[1].TabIndex = 1;
            _btnClosePackage.TabIndex = 2;
            _btnInstall.TabIndex = 3;
            // Evaluates the plan at once, so Install starts disabled until both files are usable.
            RefreshPackageView();
        }

        void BuildProgressView() {
            _vProgress = NewView();

            // The list is told whether the run is offline so it uses the offline step layout;
            // Frozen follows _preview.
            _list = new StepListControl { Bounds = R(32, 0, 656, 262), Frozen = _preview, Offline = _offline };
            _vProgress.Controls.Add(_list);

            AddFooterLine(_vProgress);
            _linkProgress = MakeLink(_vProgress, "Show details", 32, 292);
            _btnCloseProgress = MakeButton(_vProgress, "Close", false, delegate { Close(); });
            RightAlign(FooterBtnY, _btnCloseProgress);
            _list.TabIndex = 0;
            _linkProgress.TabIndex = 1;
            _btnCloseProgress.TabIndex = 2;
        }

        /// <summary>
        /// Every link made here opens the log through OpenDetails. The Control link in the success
        /// view is built separately with its own handler.
        /// </summary>
        GsLink MakeLink(Control parent, string text, int x, int y) {
            GsLink l = new GsLink { Text = text, Font = Theme.Body };
            l.FitToText();
            l.Location = new Point(Theme.P(x), Theme.P(y));
            l.AccessibleName = text + ": open the launch log";
            l.Click += delegate { OpenDetails(); };
            parent.Controls.Add(l);
            return l;
        }

        void BuildSuccessView() {
            _vSuccess = NewView();
            // The card holds five rows 35 apart, starting at y 14. Captions sit at x 20 and values
            // at 150, and the address row uses the strong font.
            CardPanel card = new CardPanel { Bounds = R(32, 0, 656, 204), TabStop = false };
            _vSuccess.Controls.Add(card);
            string[] labels = { "Address", "Username", "Password", "Install folder", "Desktop" };
            for (int i = 0; i < labels.Length; i++) {
                int y = 14 + i * 35;
                MakeLabel(card, labels[i], Theme.Small, Theme.Muted, R(20, y, 120, 28), ContentAlignment.MiddleLeft);
                _rowValue[i] = MakeLabel(card, "", i == 0 ? Theme.Strong : Theme.Body, Theme.Ink, R(150, y, 486, 28), ContentAlignment.MiddleLeft, true);
            }
            // Default text; FillSuccess replaces it with an amber port notice when the success
            // model carries a port warning.
            _successNotice = MakeLabel(_vSuccess, "You can open this address from any computer that can reach this server.", Theme.Small, Theme.Muted, R(32, 210, 440, 40), ContentAlignment.MiddleLeft, false, true);
            _linkControl = new GsLink { Text = "Open Garsania Control", Font = Theme.Body, AccessibleName = "Open Garsania Control: start, stop and update Garsania" };
            _linkControl.FitToText();
            _linkControl.Location = new Point(Theme.P(688) - _linkControl.Width, Theme.P(216));
            // Without a success model the target is empty, and ShellOpen ignores empty targets.
            _linkControl.Click += delegate { ShellOpen(_success != null ? ControlShortcut.ExePath(_success.InstallFolder) : ""); };
            _vSuccess.Controls.Add(_linkControl);
            AddFooterLine(_vSuccess);
            _btnCopy = MakeButton(_vSuccess, "Copy details", false, delegate { CopyText(_btnCopy, _success != null ? _success.CopyText() : ""); });
            _btnFolder = MakeButton(_vSuccess, "Open install folder", false, delegate { ShellOpen(_success != null ? _success.InstallFolder : ""); });
            _btnCloseSuccess = MakeButton(_vSuccess, "Close", false, delegate { Close(); });
            _btnOpen = MakeButton(_vSuccess, "Open Garsania", true, delegate { if (_success != null) ShellOpen(_success.Url); });
            // Copy and folder buttons sit on the left, the folder button 12 units right of the
            // copy button; Open and Close sit on the right, with Open rightmost.
            _btnCopy.Location = new Point(Theme.P(32), Theme.P(FooterBtnY));
            _btnFolder.Location = new Point(_btnCopy.Right + Theme.P(12), Theme.P(FooterBtnY));
            RightAlign(FooterBtnY, _btnOpen, _btnCloseSuccess);
            _btnCopy.TabIndex = 0;
            _btnFolder.TabIndex = 1;
            _linkControl.TabIndex = 2;
            _btnCloseSuccess.TabIndex = 3;
            _btnOpen.TabIndex = 4;
        }

        /// <summary>
        /// The card holds two controls with the same text and bounds. A wrapping label is used for
        /// text that fits, and a read-only TextBox that scrolls is shown by FillFailure only when
        /// the text overflows.
        /// </summary>
        void BuildFailureView() {
            _vFailure = NewView();
            _failCard = new CardPanel { Bounds = R(32, 0, 656, 150), TabStop = false };
            _vFailure.Controls.Add(_failCard);

            _failCode = MakeLabel(_failCard, "", Theme.Font(9.5f, FontStyle.Regular, true), Theme.Ink, R(20, 12, 616, 22), ContentAlignment.MiddleLeft, true);
            _failText = new TextBox {
                Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = Theme.Panel, ForeColor = Theme.Ink, Font = Theme.Body,
                ScrollBars = ScrollBars.None, Bounds = R(20, 40, 616, 96), TabStop = true,
                ShortcutsEnabled = true
            };
            _failText.AccessibleName = "Error details";
            _failText.Visible = false;
            _failCard.Controls.Add(_failText);
            // The details are selectable: both Ctrl+C and the copy button copy
            // the full text (message plus hint), not just the short message.
            _failMsg = MakeLabel(_failCard, "", Theme.Body, Theme.Ink, R(20, 40, 616, 96), wrap: true);
            _failMsg.AccessibleName = "Error details";
            _failInfo = MakeLabel(_vFailure, "", Theme.Small, Theme.Muted, R(32, 162, 656, 24), ContentAlignment.MiddleLeft, true);

            AddFooterLine(_vFailure);
            _linkFailure = MakeLink(_vFailure, "Show details", 32, 190);
            _btnLogs = MakeButton(_vFailure, "Open logs folder", false, delegate { ShellOpen(Paths.SupportLogDir); });
            _btnCopyError = MakeButton(_vFailure, "Copy error details", false, delegate { CopyText(_btnCopyError, _failure != null ? _failure.CopyText() : ""); });
            _btnRetry = MakeButton(_vFailure, "Try again", true, delegate { TryAgain(); });
            _btnCloseFailure = MakeButton(_vFailure, "Close", false, delegate { Close(); });
            RightAlign(FooterBtnY, _btnRetry, _btnCloseFailure, _btnCopyError, _btnLogs);
            // EM_SETMARGINS with wParam 3 (left and right) and lParam zero sets both inner margins
            // to 0. It runs on HandleCreated because a recreated handle would lose the margins.
            _failText.HandleCreated += delegate { SendMessage(_failText.Handle, 0x00D3, (IntPtr)3, IntPtr.Zero); }; // EM_SETMARGINS
            _failText.TabIndex = 0;
            _linkFailure.TabIndex = 1;
            _btnLogs.TabIndex = 2;
            _btnCopyError.TabIndex = 3;
            _btnCloseFailure.TabIndex = 4;
            _btnRetry.TabIndex = 5;
        }

        /// <summary>
        /// Shows only the current panel and lays out the header. Progress and package have no
        /// badge, so the text starts at 32. Success and failure leave room for the 56-wide badge
        /// plus a 16 gap, so the text starts at 104 and is 584 wide.
        /// </summary>
        void ApplyView() {
            _vProgress.Visible = _view == View.Progress;
            _vSuccess.Visible = _view == View.Success;
            _vFailure.Visible = _view == View.Failure;
            _vPackage.Visible = _view == View.Package;
            bool noHeader = _view == View.Progress || _view == View.Package;
            _badge.Visible = !noHeader;
            int textX = noHeader ? 32 : (32 + 56 + 16);
            _title.Bounds = R(textX, noHeader ? 84 : 88, 688 - textX, 40);
            _subtitle.Bounds = R(textX, noHeader ? 128 : 132, 688 - textX, 44);

            switch (_view) {
            case View.Package:
                _title.Text = "Install from a package";
                _subtitle.Text = "Choose the platform package and your kit file. Nothing is downloaded.";
                // Enter triggers Install only while it is enabled; RefreshPackageView updates this
                // as files change.
                AcceptButton = _btnInstall.Enabled ? (IButtonControl)_btnInstall : null;
                CancelButton = _btnClosePackage;
                ActiveControl = null;
                break;
            case View.Progress:
                if (_offline) {
                    _title.Text = _stopping ? "Stopping" : "Installing Garsania";
                    // LiveSubtitle reads the live step list under the lock, because the worker may
                    // be writing it.
                    _subtitle.Text = _stopping ? "Stopping the installation. This window closes in a moment." : LiveSubtitle();
                } else {
                    _title.Text = _stopping ? "Stopping" : "Starting Garsania";
                    _subtitle.Text = _stopping ? "Stopping the download. This window closes in a moment." : LiveSubtitle();
                }
                AcceptButton = null;
                CancelButton = _btnCloseProgress;
                ActiveControl = null;
                break;
            case View.Success:
                _badge.Success = true;
                _badge.AccessibleDescription = "Success";
                _title.Text = "Garsania is ready";
                _subtitle.Text = "The platform is up and running. Open it in your browser and sign in with the details below.";
                FillSuccess();
                AcceptButton = _btnOpen;
                CancelButton = _btnCloseSuccess;
                ActiveControl = _btnOpen;
                break;
            case View.Failure:
                _badge.Success = false;
                _badge.AccessibleDescription = "Failed";
                _title.Text = _failure != null ? _failure.Title : "Garsania could not start";
                _subtitle.Text = (_failure != null && _failure.OfflineInstall)
                    ? "Something stopped the installation. The details below help support find the cause."
                    : "Something stopped the platform from starting. The details below help support find the cause.";
                // FillFailure runs first because it decides whether the retry button is visible,
                // which the Enter key and focus choice below depend on.
                FillFailure();
                AcceptButton = _btnRetry.Visible ? (IButtonControl)_btnRetry : _btnCloseFailure;
                CancelButton = _btnCloseFailure;
                ActiveControl = _btnRetry.Visible ? (Control)_btnRetry : _btnCloseFailure;
                break;
            }
            _badge.Invalidate();
        }

        /// <summary>
        /// Does nothing without a model. A host-derived address is shown bare, while any other
        /// address gets "(this computer)". The Control link appears in preview or when its
        /// executable exists in the install folder.
        /// </summary>
        void FillSuccess() {
            if (_success == null) return;
            _rowValue[0].Text = _success.Url;
            _rowValue[1].Text = _success.Username;
            _rowValue[2].Text = _success.Password + "     Change it after your first sign-in.";
            _rowValue[3].Text = _success.InstallFolder;
            _rowValue[4].Text = _success.ShortcutCreated ? "Shortcut \"Garsania Control Plane\" created" : "No shortcut created";
            if (!_success.AddressFromHost) _rowValue[0].Text = _success.Url + "   (this computer)";
            _linkControl.Visible = _preview || File.Exists(ControlShortcut.ExePath(_success.InstallFolder));
            // Any non-empty port warning turns the notice amber and strong, with the coded text
            // from PortNoticeText.
            bool warning = _success.PortWarning.Length > 0;
            _successNotice.Text = warning ? PortNoticeText(_success.PortWarning) : "You can open this address from any computer that can reach this server.";
            _successNotice.ForeColor = warning ? Theme.Amber : Theme.Muted;
            _successNotice.Font = warning ? Theme.Strong : Theme.Small;
        }

        /// <summary>
        /// The text height decides between the label and the scrolling box. The box top is 40 with
        /// a code line and 14 without; its height is capped at 190 - top - 14 and floored at 44.
        /// With a code line and text needing 200, the cap is 136, so the TextBox shows 136 high and
        /// the card is 40+136+14 = 190.
        /// </summary>
        void FillFailure() {
            if (_failure == null) return;
            bool hasCode = _failure.CodeLine.Length > 0;
            _failCode.Visible = hasCode;
            _failCode.Text = _failure.CodeLine;
            string body = _failure.MessageShort;
            if (_failure.Hint.Length > 0) body += "\r\n\r\nWhat to try: " + _failure.Hint;
            _failText.Text = body;
            _failMsg.Text = body;
            int pad = 14, col = 616;
            int top = hasCode ? 40 : pad;
            int needed = _failMsg.MeasureHeight(Theme.P(col)) + Theme.P(4);
            int max = Theme.P(190 - top - pad);
            int minH = Theme.P(44);
            bool overflow = needed > max;                // the box scrolls, it never grows
            int boxH = Math.Max(minH, Math.Min(needed, max));
            // The scroll bar is always set, but the TextBox carrying it is only visible when the
            // text overflows.
            _failText.ScrollBars = ScrollBars.Vertical;
            _failText.Bounds = new Rectangle(Theme.P(20), Theme.P(top), Theme.P(col), boxH);
            _failMsg.Bounds = _failText.Bounds;
            _failText.Visible = overflow;
            _failMsg.Visible = !overflow;
            // Places the caret at the start with nothing selected, so the first line is in view
            // and nothing is highlighted.
            _failText.Select(0, 0);
            _failCard.Height = Theme.P(top) + boxH + Theme.P(pad);

            int rowY = _failCard.Bottom + Theme.P(10);
            _failInfo.Text = "Log: " + _failure.LogFile;
            // True only for an offline run whose outcome forbids a retry; the primary button then
            // leads back to the file choice instead of restarting.
            bool offline = _offline && _outcome != null && _outcome.NoRetry;
            // This outcome hides the primary button altogether and closes up the remaining three
            // footer buttons.
            if (_outcome != null && _outcome.OfflineError == OfflineErrors.NotSupportedOn2019) {
                _btnRetry.Visible = false;
                RightAlign(FooterBtnY, _btnCloseFailure, _btnCopyError, _btnLogs);
                AcceptButton = _btnCloseFailure;
            } else if (_btnRetry.Text != (offline ? "Choose files again" : "Try again") || !_btnRetry.Visible) {
                _btnRetry.Visible = true;
                _btnRetry.Text = offline ? "Choose files again" : "Try again";
                _btnRetry.FitToText(150);
                RightAlign(FooterBtnY, _btnRetry, _btnCloseFailure, _btnCopyError, _btnLogs);
            }
            // The details link follows right after the log path.
            _failInfo.Bounds = new Rectangle(Theme.P(32), rowY, Theme.TextWidth(_failInfo.Text, Theme.Small) + Theme.P(8), Theme.P(24));
            _linkFailure.Location = new Point(_failInfo.Right + Theme.P(8), rowY - Theme.P(2));
        }

        /// <summary>
        /// Focus moves only once the handle exists; before that, the ActiveControl set by ApplyView
        /// decides it.
        /// </summary>
        void SetView(View v) {
            _view = v;
            ApplyView();
            if (!IsHandleCreated) return;
            if (v == View.Success) _btnOpen.Focus();
            else if (v == View.Failure) (_btnRetry.Visible ? (Control)_btnRetry : _btnCloseFailure).Focus();
        }

        // ------------------------------------------------------------- updates
        public void StepChanged(LaunchStep step, StepState state, string note) {
            lock (_sync) _stepsLive.Set(step, state, note);
        }
        public void StepChanged(OfflineStep step, StepState state, string note) {
            lock (_sync) _stepsLive.Set(step, state, note);
        }
        /// <summary>
        /// Each snapshot replaces the previous one, so only the latest value of each kind reaches
        /// the screen.
        /// </summary>
        public void FilesProgress(OfflineProgress p) {
            lock (_sync) _filesLive = p;
        }
        public void PullProgress(PullSnapshot s) {
            lock (_sync) _pullLive = s;
        }
        public void ServicesProgress(ServicesSnapshot s) {
            lock (_sync) _svcLive = s;
        }
        public void VerifyProgress(int running, int expected) {
            lock (_sync) { _verifyRunning = running; _verifyExpected = expected; }
        }

        /// <summary>
        /// Copies all live state under one lock so the list sees a consistent set. The step list is
        /// cloned because the worker keeps changing it, and drawing happens outside the lock. While
        /// stopping, the subtitle is left alone so the stopping text stays.
        /// </summary>
        void OnUiTick() {
            if (_view != View.Progress) return;
            StepList steps; PullSnapshot pull; ServicesSnapshot svc; int vr, ve; OfflineProgress files;
            lock (_sync) { steps = _stepsLive.Clone(); pull = _pullLive; svc = _svcLive; vr = _verifyRunning; ve = _verifyExpected; files = _filesLive; }
            _list.SetFiles(files);
            _list.SetData(steps, pull, svc, vr, ve);
            _list.Tick();
            if (!_stopping) {
                string sub = Subtitle(steps, pull);
                if (_subtitle.Text != sub) _subtitle.Text = sub;
            }
        }

        /// <summary>
        /// Offline wording follows the active step index: 0 is checking, 2 is loading images,
        /// anything else is generic. Online, the download text appears only when step 1 is running
        /// and the pull has reported bytes or is extracting. Step 1 running with KnownBytes 0 while
        /// still downloading keeps the starting text.
        /// </summary>
        string Subtitle(StepList steps, PullSnapshot pull) {
            if (_offline) {
                int active = steps.ActiveIndex;
                if (active == 0) return "Checking the package files. This can take several minutes.";
                if (active == 2) return "Loading the platform images. This can take several minutes.";
                return "Setting up Garsania from the package. This can take a few minutes.";
            }
            bool pulling = steps.Steps[1].State == StepState.Running && (pull != null && (pull.KnownBytes > 0 || pull.Phase == PullPhase.Extracting));
            if (!pulling) return "Starting the Garsania platform. This can take a few minutes.";
            return "Downloading the platform images. This can take several minutes.";
        }

        string LiveSubtitle() {
            lock (_sync) return Subtitle(_stepsLive, _pullLive);
        }

        // The launch must start as soon as the window has come up: put the window in the
        // foreground, and retry a few seconds later, when Windows is settled.
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            if (!_preview) {
                BringToForeground();
                StartForegroundRetries();
            }
            if (!_preview) {
                // An offline run on a supported build first waits for the file choice; otherwise
                // the run starts at once.
                if (_offline && OfflineSupport.Supported(Os.Build())) {
                    ShowPackageView();
                } else {
                    StartWork();
                }
            }
        }

        // WinForms gives no guarantee that a window opened by a non-interactive process
        // comes to the front, so the window is brought forward deliberately: the input of
        // the thread that owns the current foreground window is attached to this thread
        // while the request is made, then detached again. TopMost flips only raise it
        // above the other windows, without keeping it there. Any exception here is
        // logged and otherwise ignored.
        void BringToForeground() {
            try {
                IntPtr fg = GetForegroundWindow();
                uint pid;
                uint fgThread = fg != IntPtr.Zero ? GetWindowThreadProcessId(fg, out pid) : 0;
                uint thisThread = GetCurrentThreadId();
                // Attaching is skipped when there is no foreground window or it already belongs to
                // this thread; the finally block detaches only what was attached.
                bool attached = fgThread != 0 && fgThread != thisThread && AttachThreadInput(thisThread, fgThread, true);
                try {
                    // 9 is SW_RESTORE: a minimized window is restored before being raised.
                    if (WindowState == FormWindowState.Minimized) ShowWindow(Handle, 9);
                    BringWindowToTop(Handle);
                    SetForegroundWindow(Handle);
                } finally {
                    if (attached) AttachThreadInput(thisThread, fgThread, false);
                }
                TopMost = true;
                TopMost = false;
                Activate();
            } catch (Exception ex) {
                _log.Write("could not bring the window to the front: " + ex.Message);
            }
        }

        // Two quiet retries, 1.5s then 2.5s later, only when the window is not in
        // the foreground. They never run again.
        int _fgRetry;
        Timer _fgTimer;
        /// <summary>
        /// Timeline: the first check runs at 1.5 s. If the window is not in front, retry 1 runs and
        /// the next check follows 2.5 s later, at 4 s. If it is still not in front, retry 2 runs
        /// and the timer is disposed. A check that finds the window in front, minimized, disposed
        /// or without a handle ends the retries at once.
        /// </summary>
        void StartForegroundRetries() {
            _fgRetry = 0;
            _fgTimer = new Timer { Interval = 1500 };
            _fgTimer.Tick += delegate {
                _fgTimer.Stop();
                bool inFront;
                // Without user32's GetForegroundWindow (Mono) nothing can be told: counted as in front.
                try { inFront = !IsHandleCreated || IsDisposed || WindowState == FormWindowState.Minimized || GetForegroundWindow() == Handle; }
                catch (EntryPointNotFoundException) { inFront = true; }
                if (!inFront) {
                    _fgRetry++;
                    _log.Write("window not in the foreground; retry " + _fgRetry + " of 2");
                    BringToForeground();
                }
                if (inFront || _fgRetry >= 2) {
                    _fgTimer.Dispose();
                    _fgTimer = null;
                } else {
                    _fgTimer.Interval = 2500;
                    _fgTimer.Start();
                }
            };
            _fgTimer.Start();
        }

        /// <summary>
        /// Resets the live state under the lock before the worker exists, so the first tick shows a
        /// clean list. The worker receives the new ProcControl through a local, so replacing _ctl
        /// later does not change the handle of a running worker. The background thread does not
        /// keep the process alive.
        /// </summary>
        void StartWork() {
            lock (_sync) {
                _stepsLive = _offline ? OfflineSteps.NewList() : new StepList();
                _pullLive = null; _svcLive = null; _filesLive = null;
                _verifyRunning = -1; _verifyExpected = 0;
            }
            _outcome = null;
            _stopping = false;
            _ctl = new ProcControl();
            _running = true;
            SetView(View.Progress);
            _uiTimer.Start();
            ProcControl ctl = _ctl;
            _worker = new System.Threading.Thread(delegate() { Work(ctl); }) { IsBackground = true, Name = "garsania-launch" };
            _worker.Start();
        }

        /// <summary>
        /// Runs on the worker thread, and any exception becomes a failure outcome. _running is
        /// cleared before the result is posted. If the window handle is gone, BeginInvoke throws
        /// InvalidOperationException and only the exit code is kept.
        /// </summary>
        void Work(ProcControl ctl) {
            LaunchOutcome o;
            try {
                o = _offline
                    ? OfflineFlow.Execute(this, ctl, _log, Application.ExecutablePath, _offlineOpt)
                    : UserLaunchFlow.Execute(this, ctl, _log, Application.ExecutablePath);
            } catch (Exception ex) {
                o = UserLaunchFlow.FromException(ex, _log);
            }
            _running = false;
            try {
                BeginInvoke((Action)(delegate { OnFinished(o); }));
            } catch (InvalidOperationException) {
                // The window is gone; the result is in the logs and the exit code.
                _exitCode = o.ExitCode;
            }
        }

        /// <summary>
        /// Stops both timers so a pending forced close is cancelled. Any outcome kind other than
        /// success or failure closes the window.
        /// </summary>
        void OnFinished(LaunchOutcome o) {
            _outcome = o;
            _exitCode = o.ExitCode;
            _stopTimer.Stop();
            _uiTimer.Stop();
            switch (o.Kind) {
            case LaunchKind.Succeeded: _success = o.Success; SetView(View.Success); break;
            case LaunchKind.Failed: _failure = o.Failure; SetView(View.Failure); break;
            default: ForceClose(); break;
            }
        }

        // Unhandled exception or a dead worker: always end in this window.
        public void ShowCrash(Exception ex) {
            // Cancels the current run's control so the worker stops. Any exception inside is
            // swallowed, so reporting a crash cannot raise another one.
            try {
                LaunchOutcome o = UserLaunchFlow.FromException(ex, _log);
                _exitCode = o.ExitCode;
                _failure = o.Failure;
                if (_ctl != null) _ctl.Cancel();
                _running = false;
                _uiTimer.Stop();
                SetView(View.Failure);
            } catch { }
        }

        /// <summary>
        /// Ignored while a run is active. For an offline outcome marked NoRetry the user goes back
        /// to the package view, which keeps the chosen files; otherwise the same run starts again.
        /// </summary>
        void TryAgain() {
            if (_running) return;
            if (_offline && _outcome != null && _outcome.NoRetry) {
                _log.Write("Choose files again clicked; back to the file choice.");
                SetView(View.Package);
                return;
            }
            _log.Write("Try again clicked; starting the launch again.");
            StartWork();
        }

        /// <summary>
        /// While a run is active, user closes are cancelled and a confirmation is posted;
        /// BeginInvoke shows the dialog after this event has returned. Shutdown, Task Manager and
        /// Application.Exit stop the work and wait up to 8 s for the worker. ForceClose sets
        /// _allowClose so its Close passes through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (_running && !_allowClose) {
                if (e.CloseReason == CloseReason.WindowsShutDown
                    || e.CloseReason == CloseReason.TaskManagerClosing
                    || e.CloseReason == CloseReason.ApplicationExitCall) {
                    // A system shutdown cannot wait for a dialog: stop the launch.
                    _log.Write("Window closed by " + e.CloseReason + " while the launch was running; stopping it.");
                    StopWork(false);
                    try { if (_worker != null) _worker.Join(8000); } catch { }
                } else {
                    e.Cancel = true;
                    if (!_confirming && !_stopping) BeginInvoke((Action)ConfirmAndStop);
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs later than the close request, so it checks the state again: if the run has already
        /// ended, the window just closes. The default button is No, so Enter does not stop the run.
        /// </summary>
        void ConfirmAndStop() {
            if (_confirming || !_running) {
                if (!_running && !_allowClose) ForceClose();
                return;
            }
            _confirming = true;
            DialogResult r;
            try {
                r = _offline
                    ? MessageBox.Show(this,
                        "Garsania is still being installed. If you close this window now, the installation stops and Garsania does not start yet."
                        + "\r\n\r\nThis window opens again the next time you sign in, and the steps that are already done are not repeated."
                        + "\r\n\r\nStop and close?",
                        "Garsania is still being installed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                    : MessageBox.Show(this,
                        "Garsania is still starting. If you close this window now, the download stops and Garsania does not start yet."
                        + "\r\n\r\nThis window opens again the next time you sign in, and the download continues from where it stopped."
                        + "\r\n\r\nStop and close?",
                        "Garsania is still starting", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            } finally { _confirming = false; }
            if (r != DialogResult.Yes) return;
            // The worker may have finished while the dialog was open. The window then closes only
            // if it is still on progress, so a success or failure view stays visible.
            if (!_running) {
                if (_view == View.Progress) ForceClose();
                return;
            }
            StopWork(true);
        }

        /// <summary>
        /// Shutdown passes false, which only cancels the run. The user path also shows the stopping
        /// texts, disables Close and the link, and arms the 20 s forced close.
        /// </summary>
        void StopWork(bool showStopping) {
            _log.Write("The user chose to stop the launch; stopping docker-compose.");
            _stopping = true;
            if (showStopping) {
                ApplyView();
                _btnCloseProgress.Enabled = false;
                _linkProgress.Enabled = false;
                _stopTimer.Start();
            }
            if (_ctl != null) _ctl.Cancel();
        }

        /// <summary>
        /// Setting _allowClose first lets OnFormClosing pass even though _running may still be
        /// true. Close is skipped once the window is disposed.
        /// </summary>
        void ForceClose() {
            _allowClose = true;
            _stopTimer.Stop();
            _uiTimer.Stop();
            if (IsHandleCreated && !IsDisposed) Close();
        }

        /// <summary>
        /// Prefers the failure's log, then the offline log in offline mode when it exists, then the
        /// launch log. If the chosen file is missing, the support log folder opens instead.
        /// </summary>
        void OpenDetails() {
            try {
                string file = _failure != null && _failure.LogFile.Length > 0 ? _failure.LogFile
                    : (_offline && File.Exists(Paths.OfflineLog) ? Paths.OfflineLog : Paths.LaunchLog);
                ShellOpen(File.Exists(file) ? file : Paths.SupportLogDir);
            } catch { }
        }

        /// <summary>
        /// Opens the target through explorer.exe in the system folder with the path quoted, without
        /// shell execute. Empty targets are ignored and failures are only logged.
        /// </summary>
        void ShellOpen(string target) {
            if (string.IsNullOrEmpty(target)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Paths.SystemRoot, "explorer.exe"), Proc.Quote(target)) { UseShellExecute = false }); }
            catch (Exception ex) { _log.Write("could not open " + target + ": " + ex.Message); }
        }

        string _copyOriginal;
        GsButton _copyButton;
        /// <summary>
        /// Up to three attempts, 80 ms apart, while the clipboard is busy (ExternalException); any
        /// other error is logged and ends the attempts. The button shows "Copied" in every case.
        /// The original label is stored only if none is held, so a second click within 2 s does not
        /// save "Copied" as the label to restore.
        /// </summary>
        void CopyText(GsButton button, string text) {
            if (text.Length == 0) return;
            for (int tries = 0; tries < 3; tries++) {
                try { Clipboard.SetText(text); }
                catch (ExternalException) { System.Threading.Thread.Sleep(80); continue; }
                catch (Exception ex) { _log.Write("clipboard: " + ex.Message); }
                break;
            }
            if (_copyOriginal == null) _copyOriginal = button.Text;
            _copyButton = button;
            button.Text = "Copied";
            _copyTimer.Stop();
            _copyTimer.Start();
        }

        /// <summary>
        /// Puts back the label saved by CopyText and forgets both, so the next copy stores a fresh
        /// original.
        /// </summary>
        void RestoreCopyText() {
            if (_copyButton != null && _copyOriginal != null) _copyButton.Text = _copyOriginal;
            _copyOriginal = null;
            _copyButton = null;
        }

        // The platform package view: nothing is detected until the user chooses the files.
        // A file given on the command line, or one already recorded in the saved setup state
        // from an earlier run, is offered as the starting point; the other file is
        // found on its own when it sits next to the chosen one.
        static string Prefill(string given, JObj state, string key) {
            // The command line value wins over the saved state. Spaces, then quotes, are trimmed,
            // so '  "pkg.tar.gz"  ' becomes pkg.tar.gz.
            if (!string.IsNullOrWhiteSpace(given)) return given.Trim().Trim('"');
            if (state == null) return "";
            return (state.Str(key) ?? "").Trim().Trim('"');
        }

        /// <summary>
        /// Prefilled files are selected without autoOther; afterwards at most one folder search
        /// runs, for whichever of the two paths is still empty.
        /// </summary>
        void ShowPackageView() {
            JObj state = Status.ReadState();
            string pkg = Prefill(_offlineOpt.PackagePath, state, "packagePath");
            string kit = Prefill(_offlineOpt.KitFile, state, "kitFile");
            if (pkg.Length > 0 && File.Exists(pkg)) SelectFile(false, pkg, false);
            if (kit.Length > 0 && File.Exists(kit)) SelectFile(true, kit, false);
            if (_pkgPath.Length == 0 && _kitPath.Length > 0) {
                string f = OfflineFiles.FindPackageIn(Path.GetDirectoryName(_kitPath));
                if (f.Length > 0) SelectFile(false, f, false);
            } else if (_kitPath.Length == 0 && _pkgPath.Length > 0) {
                string f = OfflineFiles.FindKitIn(Path.GetDirectoryName(_pkgPath));
                if (f.Length > 0) SelectFile(true, f, false);
            }
            RefreshPackageView();
            SetView(View.Package);
        }

        /// <summary>
        /// Build number used to judge the kit and the plan; PreviewPackage can fix it.
        /// </summary>
        int ActualBuild() { return _buildOverride > 0 ? _buildOverride : Os.Build(); }

        /// <summary>
        /// The dialog opens in the folder of this row's current file, or else in the other file's
        /// folder. A bad path leaves the default folder, and a cancelled dialog changes nothing.
        /// </summary>
        void ChooseFile(bool kit) {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = kit ? "Choose the kit file" : "Choose the platform package";
                dlg.Filter = kit
                    ? "Garsania kit (*-trial-kit.zip)|*-trial-kit.zip|All files (*.*)|*.*"
                    : "Garsania offline package (*.tar.gz)|*.tar.gz|All files (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                string otherPath = kit ? _pkgPath : _kitPath;
                try {
                    string dir = Path.GetDirectoryName((kit ? _kitPath : _pkgPath).Length > 0 ? (kit ? _kitPath : _pkgPath) : otherPath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.InitialDirectory = dir;
                } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                SelectFile(kit, dlg.FileName, true);
            }
        }

        /// <summary>
        /// Inspects the file (a kit is checked against the build), logs it, and with autoOther
        /// fills the other row from the same folder only when that row lacks a valid model. The
        /// nested call passes false, so the search goes one level deep.
        /// </summary>
        void SelectFile(bool kit, string path, bool autoOther) {
            Cursor prev = Cursor; Cursor = Cursors.WaitCursor; // reading a package takes a moment
            try {
                if (kit) { _kitPath = path; _kitModel = KitInfo.Inspect(path, ActualBuild()); }
                else { _pkgPath = path; _pkgModel = PackageInfo.Inspect(path); }
            } finally { Cursor = prev; }
            _log.Write((kit ? "Kit file chosen: " : "Package chosen: ") + path);
            if (autoOther) {
                string dir = Path.GetDirectoryName(path);
                if (kit && (_pkgModel == null || !_pkgModel.Valid)) { string f = OfflineFiles.FindPackageIn(dir); if (f.Length > 0) SelectFile(false, f, false); }
                else if (!kit && (_kitModel == null || !_kitModel.Valid)) { string f = OfflineFiles.FindKitIn(dir); if (f.Length > 0) SelectFile(true, f, false); }
            }
            RefreshPackageView();
        }

        /// <summary>
        /// With no path the row reads "No file selected" with an empty info line. An invalid file's
        /// info gets the "cannot be used" prefix in ink instead of muted.
        /// </summary>
        void FillFileRow(int i, string path, string info, bool valid) {
            bool has = path.Length > 0;
            _fileName[i].Text = has ? Path.GetFileName(path) : "No file selected";
            _fileName[i].Font = has ? Theme.Strong : Theme.Body;
            _fileName[i].ForeColor = has ? Theme.Ink : Theme.Muted;
            _fileInfo[i].Text = !has ? "" : (valid ? info : "This file cannot be used. " + info);
            _fileInfo[i].ForeColor = (has && !valid) ? Theme.Ink : Theme.Muted;
        }

        /// <summary>
        /// Recomputes the plan from both models, Docker and docker-compose presence and the build.
        /// AdminNeeded takes precedence over the plan warning and keeps Install disabled.
        /// </summary>
        void RefreshPackageView() {
            bool docker = _dockerOverride ?? Docker.EngineInstalled();
            bool compose = _composeOverride ?? (Docker.Exe("docker-compose") != null);
            _plan = InstallPlan.Evaluate(_pkgModel, _kitModel, docker, compose, ActualBuild());
            FillFileRow(0, _pkgPath, _pkgModel != null ? _pkgModel.Summary : "", _pkgModel != null && _pkgModel.Valid);
            FillFileRow(1, _kitPath, _kitModel != null ? _kitModel.Summary : "", _kitModel != null && _kitModel.Valid);
            _pkgWarning.Text = AdminNeeded ? AdminNeededText : (_plan.Blocker != null ? _plan.Warning : "");
            _btnInstall.Enabled = _plan.CanInstall && !AdminNeeded;
            if (_view == View.Package) AcceptButton = _btnInstall.Enabled ? (IButtonControl)_btnInstall : null;
        }

        // Install clicked: hands the chosen files to the offline install.
        void StartInstall() {
            // Repeats the conditions that enable the button, so a click that arrives after the
            // state changed starts nothing.
            if (_running || _plan == null || !_plan.CanInstall || AdminNeeded) return;
            _offlineOpt.PackagePath = _pkgPath;
            _offlineOpt.KitFile = _kitPath;
            _offlineOpt.Gui = true;
            _log.Write("Install clicked: package '" + _pkgPath + "', kit '" + _kitPath + "'");
            StartWork();
        }

        // ------------------------------------------------------------- preview
        public void PreviewProgress(bool extracting) {
            StepList steps = new StepList();
            steps.Set(LaunchStep.Docker, StepState.Done, "");
            steps.Set(LaunchStep.Images, StepState.Running, "");
            PullSnapshot pull = extracting
                ? new PullSnapshot { Phase = PullPhase.Extracting, Determinate = false, Headline = "Extracting (this can take several minutes)", Detail = "garsania-hub · extracting layer 5c3b2f1d · 99%" }
                : new PullSnapshot { Phase = PullPhase.Downloading, Determinate = true, Fraction = 0.41, Headline = "1.4 GB of 3.4 GB so far", Detail = "garsania-hub · layer 5c3b2f1d · 212.4 MB of 508.1 MB (+2 more)" };
            lock (_sync) { _stepsLive = steps; _pullLive = pull; }
            _list.ShowStatic(extracting ? 1.0 : 0.41);
            _list.SetData(steps, pull, null, -1, 0);
            SetViewForPreview(View.Progress);
        }

        public void PreviewSuccess() {
            // Preview only: fixed address and install folder with a created shortcut, built
            // through the same SuccessModel path as a real run.
            _success = SuccessModel.Build("10.20.30.40", @"C:\Program Files\Garsania", true);
            SetViewForPreview(View.Success);
        }

        public void PreviewFailure() {
            // Preview only: a fixed failed launch status, turned into a model the same way real
            // status results are.
            StatusArgs a = new StatusArgs {
                Phase = "launch", Step = "user-launch", Result = "Failed", LastExitCode = 1L,
                Message = "Platform launch failed (exit 1). See " + Paths.LaunchLog + ".",
                ErrorCode = "GS-RUN-050", ErrorName = "LAUNCH_FAILED",
                Hint = "Check that the Docker service is running (Get-Service docker) and that this computer can reach Docker Hub, then choose Try again."
            };
            _failure = FailureModel.FromStatus(a, Paths.LaunchLog, Paths.SupportLogDir);
            SetViewForPreview(View.Failure);
        }

        // The platform package view in one of three preview scenarios: 0 has no files chosen,
        // 1 and 2 have both files chosen; in scenario 2 Docker and Docker Compose are missing.
        public void PreviewPackage(int scenario) {
            // A fixed build and fixed Docker answers, so the preview plan does not depend on the
            // machine that renders it.
            _buildOverride = 20348;
            _dockerOverride = scenario != 2;
            _composeOverride = scenario != 2;
            _pkgPath = ""; _kitPath = ""; _pkgModel = null; _kitModel = null;
            if (scenario >= 1) {
                _pkgPath = @"D:\Garsania\garsania-platform-windows-amd64.tar.gz";
                _kitPath = @"D:\Garsania\a1b2c3d4e5f6-trial-kit.zip";
                _pkgModel = scenario == 1
                    ? new PackageInfo { Path = _pkgPath, FileName = Path.GetFileName(_pkgPath), Valid = true, FormatVersion = 2, GarsaniaVersion = "2.3.0", SizeBytes = 8420000000L, HasEngine = true, HasCompose = true, EngineVersions = "29.2.1", ImageCount = 7 }
                    : new PackageInfo { Path = _pkgPath, FileName = Path.GetFileName(_pkgPath), Valid = true, FormatVersion = 1, SizeBytes = 8420000000L, ImageCount = 0 };
                _kitModel = new KitInfo { Path = _kitPath, FileName = Path.GetFileName(_kitPath), Valid = true, KitId = "a1b2c3d4e5f6", SizeBytes = 15200000L, FolderName = "garsania-docker-windows" };
            }
            RefreshPackageView();
            SetViewForPreview(View.Package);
        }

        // The offline install running, checking the package or after Docker is in place.
        public void PreviewOfflineProgress(bool checking) {
            // Preview only: either the check step running at 1.9 of 8.42 GB, or images running
            // with Docker skipped at 3.45 of 8.42 GB.
            StepList steps = OfflineSteps.NewList();
            OfflineProgress files;
            if (checking) {
                steps.Set(OfflineStep.Check, StepState.Running, "");
                files = OfflineProgress.Bytes(1900000000L, 8420000000L, "Checking garsania-core-hub.tar.gz");
                _list.ShowStatic(0.23);
            } else {
                steps.Set(OfflineStep.Check, StepState.Done, "");
                steps.Set(OfflineStep.Docker, StepState.Skipped, "already installed");
                steps.Set(OfflineStep.Images, StepState.Running, "");
                files = OfflineProgress.Bytes(3450000000L, 8420000000L, "Image 3 of 7: garsania-core-hub.tar.gz");
                _list.ShowStatic(0.41);
            }
            lock (_sync) { _stepsLive = steps; _filesLive = files; }
            _list.SetFiles(files);
            _list.SetData(steps, null, null, -1, 0);
            SetViewForPreview(View.Progress);
        }

        // Preview only: set the view without moving the focus.
        void SetViewForPreview(View v) {
            _view = v;
            ApplyView();
        }

        // Preview only: draw the current view to a PNG without showing the window.
        public void SaveImage(string path) {
            // CreateControl makes the handles, so DrawToBitmap can render the panel without the
            // window being shown.
            if (!IsHandleCreated) CreateControl();
            using (Bitmap bmp = new Bitmap(_root.Width, _root.Height)) {
                _root.DrawToBitmap(bmp, new Rectangle(0, 0, _root.Width, _root.Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Shrinks the window to the monitor's working area when the scaled size plus border is
        /// larger; AutoScroll then reaches the rest. It is skipped with a fixed scale, and any
        /// error leaves the size unchanged.
        /// </summary>
        void FitToScreen() {
            if (_scaleOverride.HasValue) return;
            try {
                Rectangle work = Screen.FromControl(this).WorkingArea;
                Size chrome = new Size(Width - ClientSize.Width, Height - ClientSize.Height);
                Size want = new Size(Theme.P(W) + chrome.Width, Theme.P(H) + chrome.Height);
                if (want.Width > work.Width || want.Height > work.Height)
                    Size = new Size(Math.Min(want.Width, work.Width), Math.Min(want.Height, work.Height));
            } catch { }
        }

        /// <summary>
        /// Disposes the timers and the logo that the form created itself; _fgTimer may already be
        /// null once its retries have ended.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_uiTimer != null) _uiTimer.Dispose();
                if (_copyTimer != null) _copyTimer.Dispose();
                if (_stopTimer != null) _stopTimer.Dispose();
                if (_fgTimer != null) _fgTimer.Dispose();
                if (_logo != null) _logo.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
