/*
 * Defines the form's frame. The constructor sets scale and fonts from the DPI or a fixed override,
 * builds every view in BuildUi and creates the timers that drive progress polling, status reads,
 * the Copied label and the stop watchdog. BuildUi disposes and rebuilds all controls, also after a
 * DPI change, so state lives in fields and ApplyAll redraws from them; ApplyMode then shows one
 * view: a tab's view when idle, the progress view during an operation or the result view. Layout
 * values are in dp and pass through Theme.P, and nested types hold the running operation, the
 * thread-safe progress sink its worker writes into, and a fixed disk host for previews.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using Garsania.Setup.Core;
    using Microsoft.Win32;

    /// <summary>The Garsania Control window: status, updates, advanced options, support logs and settings.</summary>
    public sealed partial class ControlForm : Form
    {
        /// <summary>
        /// Overview row labels; _ovValue has one value label per entry, and OvPortsRow and
        /// OvFolderRow index the Ports and Folder rows.
        /// </summary>
        private static readonly string[] OvRows = { "Address", "Version", "Services", "Docker", "Disk", "Ports", "Folder" };
        private const int OvPortsRow = 5;
        private const int OvFolderRow = 6;

        /// <summary>
        /// Client size in dp; every view starts at ContentY under the tabs and fills the rest.
        /// </summary>
        private const int W = 760;
        private const int H = 620;
        private const int ContentY = 140;
        /// <summary>
        /// FooterLine and FooterBtnY are offsets inside a view, for the hairline and the button
        /// bar.
        /// </summary>
        private const int FooterLine = 410;
        private const int FooterBtnY = 424;
        private const int SubTabH = 40;
        /// <summary>
        /// Height of one row in the Advanced service list, in dp.
        /// </summary>
        private const int AdvRowH = 44;
        /// <summary>
        /// Last entry of every Advanced version drop-down; picking it opens the version dialog.
        /// </summary>
        private const string OtherVersion = "Other version...";
        /// <summary>
        /// Shared by the online and the file update questions.
        /// </summary>
        private const string UpdateWarning = "Garsania restarts during the update, so it is not available for a few minutes.\r\n\r\nDatabase migrations are one-way: after the update there is no way back to the previous version.";

        /// <summary>
        /// Win32 EM_SETMARGINS with both margin flags; sent with zero widths, it removes the error
        /// TextBox's inner margins so it lines up with the label it swaps with.
        /// </summary>
        private const int EM_SETMARGINS = 0xD3;
        private const int EC_LEFTMARGIN = 0x1;
        private const int EC_RIGHTMARGIN = 0x2;

        /// <summary>
        /// Used by RestoreAndActivate to bring the window to the front.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Used only to send EM_SETMARGINS to the error TextBox.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A preview form shows sample screens and runs nothing.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// A fixed scale, when set, replaces the DPI-based one and disables rescaling on DPI
        /// changes.
        /// </summary>
        private readonly float? _scaleOverride;
        private readonly Logger _log;
        private readonly string _folder;
        private readonly IControlHost _host;
        private readonly object _sync = new object();

        private System.Drawing.Image _logo;
        private System.Windows.Forms.Timer _uiTimer;
        private System.Windows.Forms.Timer _statusTimer;
        private System.Windows.Forms.Timer _copyTimer;
        private System.Windows.Forms.Timer _stopTimer;
        private int _tick;

        private Panel _root;
        private Panel _accent;
        private Panel _vOverview;
        private Panel _vUpdate;
        private Panel _vAdvanced;
        private GsButton _btnFixPorts;
        private Panel _vSupport;
        private Panel _vSettings;
        private Panel _vProgress;
        private Panel _vResult;
        /// <summary>
        /// Disk host for status reads: LinuxHost on Linux, the system one elsewhere.
        /// </summary>
        private readonly IDiskHost _disk = Platform.IsLinux ? new LinuxHost() : new SystemDiskHost();

        // Overview.
        private LogoControl _logoBox;
        private StatusPill _pill;
        private GsLabel _versionLabel;
        private GsLink _openLink;
        private GsTabs _tabs;
        private CardPanel _ovCard;
        private GsLabel _ovTitle;
        private GsLabel _ovSub;
        /// <summary>
        /// One value label per OvRows entry.
        /// </summary>
        private readonly GsLabel[] _ovValue = new GsLabel[7];
        private GsLabel _ovHint;
        private GsLabel _ovNote;
        private GsButton _btnStart;
        private GsButton _btnStop;
        private GsButton _btnRestart;
        private GsButton _btnOpen;

        // Update.
        private int _subTab;
        /// <summary>
        /// True while SetUpdateSub mirrors the index onto the other sub-tab strip.
        /// </summary>
        private bool _syncingTabs;
        private GsTabs _upTabs;
        private CardPanel _upCard;
        private CardPanel _upFileCard;
        private GsLabel _upTitle;
        private GsLabel _upSub;
        private GsLabel _upToLabel;
        private GsLabel _upFileTitle;
        private GsLabel _upFileSub;
        private GsDropDown _upDrop;
        private GsButton _btnUpdate;
        private GsButton _btnUpdateFile;
        private GsLink _upAgain;
        private GsLabel _upFoot;
        private GsLabel _upFileNote;
        /// <summary>
        /// NotLoaded until the first check starts.
        /// </summary>
        private UpState _upState = UpState.NotLoaded;
        private string _upMessage = "";
        private string _upHint = "";
        private UpdateListing _listing;
        /// <summary>
        /// Offered versions in drop-down order, newest first.
        /// </summary>
        private List<GsVersion> _upVersions = new List<GsVersion>();
        private bool _upLoaded;
        private bool _upLoading;
        /// <summary>
        /// A positive value replaces the system build; set by the preview.
        /// </summary>
        private int _buildOverride;

        // Advanced options.
        private GsTabs _advTabs;
        private CardPanel _advCoreCard;
        private CardPanel _advListCard;
        private GsLabel _advCoreTitle;
        private GsLabel _advCoreNote;
        private GsLabel _advStatus;
        private GsLabel _advFoot;
        private GsLabel _advEmpty;
        private GsDropDown _advCoreDrop;
        private GsButton _btnPinCore;
        private GsButton _btnUnpinCore;
        private GsButton _btnUpdateCore;
        private GsLink _advRefresh;
        private Panel _advList;
        private ToolTip _tip;
        private AdvancedOverview _adv;
        /// <summary>
        /// _advLoading and _advLoaded gate loading; _advBusy is true while StartTarget resolves a
        /// target.
        /// </summary>
        private bool _advLoading;
        private bool _advLoaded;
        private bool _advBusy;

        // Support logs.
        private CardPanel _supCard;
        private GsField _supDays;
        private GsField _supMax;
        private GsField _supVoucher;
        private GsField _supTicket;
        private GsField _supEmail;
        private GsCheck _supLocal;
        private GsCheck _supLegacy;
        private GsLabel _supVoucherLabel;
        private GsLabel _supVoucherHelp;
        private GsLabel _supTicketLabel;
        private GsLabel _supEmailLabel;
        private GsLabel _supErr;
        private GsLabel _supNote;
        private GsButton _btnCollect;
        /// <summary>
        /// Text copies of the Support fields, updated on each edit; validation reads these.
        /// </summary>
        private string _supDaysText = "3";
        private string _supMaxText = "1024";
        private string _supVoucherText = "";
        private string _supTicketText = "";
        private string _supEmailText = "";
        private bool _supLocalOnly;
        private bool _supLegacyOn;
        /// <summary>
        /// The voucher text as last settled, the baseline for spotting a paste.
        /// </summary>
        private string _supVoucherLast = "";
        /// <summary>
        /// A re-entrancy guard. Writing _supVoucher.Value raises ValueChanged again, and without
        /// the guard VoucherTyped would call itself.
        /// </summary>
        private bool _supVoucherBusy;

        // Settings.
        private CardPanel _setCard;
        private GsField _setHttp;
        private GsField _setHttps;
        private GsLabel _setErr;
        private GsLabel _setSaved;
        private GsButton _btnSave;
        private GsButton _btnRestartNow;
        private GsLink _setFolderLink;
        private GsLink _setLogsLink;
        private string _setHttpText = "";
        private string _setHttpsText = "";
        /// <summary>
        /// Set after the first read; later visits to Settings do not read the file again.
        /// </summary>
        private ProxySettings _setLoaded;
        /// <summary>
        /// True after a save in this session; enables the saved notice and the restart offer.
        /// </summary>
        private bool _setSavedOnce;

        // Working.
        private GsLabel _progTitle;
        private GsLabel _progSub;
        private StepListControl _list;
        private GsLink _progDetails;
        private GsButton _btnCancel;

        // Result.
        private BadgeControl _badge;
        private GsLabel _resTitle;
        private GsLabel _resSub;
        /// <summary>
        /// Five result rows; a result with more rows shows only five.
        /// </summary>
        private readonly GsLabel[] _resRowName = new GsLabel[5];
        private readonly GsLabel[] _resRowValue = new GsLabel[5];
        private GsLabel _resCode;
        private GsLabel _resMsg;
        private GsLabel _resNote;
        private CardPanel _resCard;
        private TextBox _resText;
        private GsButton _rbCopy;
        private GsButton _rbFolder;
        private GsButton _rbRetry;
        private GsButton _rbOpen;
        private GsButton _rbClose;

        /// <summary>
        /// Idle shows a tab view, Busy the progress view and Result the result view.
        /// </summary>
        private Mode _mode = Mode.Idle;
        private ResultModel _result;
        /// <summary>
        /// Progress title and subtitle of the current operation, restored by ApplyAll after a
        /// rebuild.
        /// </summary>
        private string _curTitle = "";
        private string _curSub = "";
        private GsButton _copyButton;
        /// <summary>
        /// Label of the button now showing Copied, restored by the copy timer.
        /// </summary>
        private string _copyOriginal;

        // One operation at a time.
        private OpState _op;
        /// <summary>
        /// One of "start", "stop", "restart", "ports", "update" or "collect". It picks the log that
        /// Show details opens, the cancel question, and whether the result offers Open Garsania.
        /// </summary>
        private string _opKind = "start";
        /// <summary>
        /// Pill text during the operation, shown by ApplyStatus.
        /// </summary>
        private string _opPillText = "";
        /// <summary>
        /// What Try again runs; set by each BeginOp.
        /// </summary>
        private Action _retry;
        /// <summary>
        /// _confirming is true while a cancel or close question is open, _allowClose lets
        /// OnFormClosing close, and _closeWhenDone closes the window when the operation ends.
        /// </summary>
        private bool _confirming;
        private bool _allowClose;
        private bool _closeWhenDone;
        /// <summary>
        /// Step-list settings of the current operation, kept for ConfigureList after a rebuild.
        /// </summary>
        private StepKind[] _lstKinds;
        private string[] _lstPlain;
        private bool _lstFiles;
        private bool _lstCompact;

        /// <summary>
        /// Last status applied; null before the first read.
        /// </summary>
        private ControlStatus _status;
        private bool _statusBusy;
        private PortReport _ports;
        private DateTime _portsAt = DateTime.MinValue;
        /// <summary>
        /// Volatile because the start and restart workers set it from their threads; true at first
        /// so the first read measures ports.
        /// </summary>
        private volatile bool _portsDue = true;
        /// <summary>
        /// Minimum seconds between port measurements.
        /// </summary>
        private const int PortsEverySeconds = 30;
        private GsLabel[] _advHeads = new GsLabel[4];
        /// <summary>
        /// Version lists per service name, compared ordinally. A missing key means the versions are
        /// still loading; entries arrive through Post, and typed versions are inserted into the
        /// stored lists.
        /// </summary>
        private readonly Dictionary<string, List<ServiceTag>> _advTags = new Dictionary<string, List<ServiceTag>>(StringComparer.Ordinal);
        /// <summary>
        /// The tag picked per service. LoadAdvanced does not clear it, so a pick survives reloads
        /// and row rebuilds, and FillDrop selects it again while it is still listed.
        /// </summary>
        private readonly Dictionary<string, string> _advSel = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _advError = "";
        private readonly List<AdvRow> _advRows = new List<AdvRow>();
        /// <summary>
        /// Controls of one Advanced row, with the row data they were built from.
        /// </summary>
        private sealed class AdvRow { public ServiceRow Row; public GsLabel Name, Installed, Pinned; public GsDropDown Drop; public GsButton Pin, Update; public List<ServiceTag> Tags; }

        public ControlForm(bool preview, float? scaleOverride, string folder, IControlHost host = null)
        {
            _preview = preview;
            _scaleOverride = scaleOverride;
            _folder = folder;
            // host defaults to the system control host.
            _host = host ?? new SystemControlHost();
            // The support log folder is created first; a failure is ignored.
            try { Directory.CreateDirectory(Paths.SupportLogDir); } catch { }
            _log = new Logger(ControlInfo.LogFile, "iso");
            // Scale is the override or DPI/96, never below 1: 144 DPI gives 1.5.
            Theme.Scale = scaleOverride ?? Math.Max(1f, DeviceDpi / 96f);
            // With an override, fonts get the ratio of the override to the DPI scale, so override
            // 2 at 144 DPI gives 1.33; without one the ratio is 1.
            Theme.FontScale = _scaleOverride.HasValue ? _scaleOverride.Value / Math.Max(1f, DeviceDpi / 96f) : 1f;
            // Sizes go through Theme.P, so WinForms autoscaling is off.
            AutoScaleMode = AutoScaleMode.None;
            AutoScroll = true;
            Text = "Garsania Control";
            Font = Theme.Font(9f, FontStyle.Regular);
            BackColor = Theme.White;
            ForeColor = Theme.Ink;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            DoubleBuffered = true;
            AccessibleName = "Garsania Control";

            try
            {
                // Logo and icon come from embedded resources; a missing or broken resource leaves
                // the default.
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("Garsania.Launch.logo.png"))
                    if (st != null) _logo = new Bitmap(st);
            }
            catch { }
            try
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("Garsania.Launch.glyph.ico"))
                    if (st != null)
                        using (Icon ico = new Icon(st))
                            Icon = new Icon(ico, SystemInformation.SmallIconSize);
            }
            catch { }

            BuildUi();

            // Timers: 50 ms progress polling, 5 s status reads, 2 s before Copied reverts, and a
            // 20 s stop watchdog that closes the window if a stopping operation has not ended.
            _uiTimer = new System.Windows.Forms.Timer { Interval = 50 };
            _uiTimer.Tick += delegate { OnUiTick(); };
            _statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _statusTimer.Tick += delegate { RefreshStatus(); };
            _copyTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _copyTimer.Tick += delegate { _copyTimer.Stop(); RestoreCopyText(); };
            _stopTimer = new System.Windows.Forms.Timer { Interval = 20000 };
            _stopTimer.Tick += delegate { _stopTimer.Stop(); _log.Write("The operation did not stop within 20 s; closing anyway."); ForceClose(); };
        }

        private float CurrentScale()
        {
            return _scaleOverride ?? Math.Max(1f, DeviceDpi / 96f);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The DPI known once the handle exists may differ from the constructor's; the UI is
            // rebuilt when the scale differs by more than 0.01.
            if (Math.Abs(CurrentScale() - Theme.Scale) > 0.01f) Rescale();
        }

        /// <summary>
        /// WM_DPICHANGED: after the base handling (Form.OnDpiChanged on .NET Framework) the UI is built again.
        /// Mono's WinForms has no OnDpiChanged to override, and a form that overrides it does not load there.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x02E0) Rescale();
        }

        /// <summary>Control.DeviceDpi, which Mono lacks; there the system DPI.</summary>
        private new int DeviceDpi { get { return Theme.Dpi(this); } }

        private void Rescale()
        {
            // A fixed scale ignores DPI changes; otherwise the new scale is stored and the whole
            // UI rebuilt.
            if (_scaleOverride.HasValue) return;
            Theme.Scale = CurrentScale();
            BuildUi();
        }

        private static Rectangle R(int x, int y, int w, int h)
        {
            // Converts a dp rectangle to pixels through Theme.P.
            return new Rectangle(Theme.P(x), Theme.P(y), Theme.P(w), Theme.P(h));
        }

        private GsLabel MakeLabel(Control parent, string text, Font f, Color c, Rectangle r, ContentAlignment align = ContentAlignment.TopLeft, bool ellipsis = false, bool wrap = false)
        {
            GsLabel l = new GsLabel { Text = text, Font = f, ForeColor = c, Bounds = r, Align = align, Ellipsis = ellipsis, Wrap = wrap };
            parent.Controls.Add(l);
            return l;
        }

        private GsButton MakeButton(Control parent, string text, bool primary, EventHandler click, int minLogical = 96)
        {
            GsButton b = new GsButton { Text = text, Primary = primary, UseMnemonic = false };
            // Primary buttons are at least 120 dp wide, others at least minLogical.
            b.FitToText(primary ? Math.Max(minLogical, 120) : minLogical);
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        private GsLink MakeLink(Control parent, string text, int x, int y, EventHandler click)
        {
            GsLink l = new GsLink { Text = text, Font = Theme.Body };
            l.FitToText();
            l.Location = new Point(Theme.P(x), Theme.P(y));
            l.Click += click;
            parent.Controls.Add(l);
            return l;
        }

        // 12 dp between buttons, right edge at 728 dp.
        private static void RightAlign(int y, params Button[] buttons)
        {
            int[] xs = ControlLayout.RightToLeft(Theme.P(728), Theme.P(12), buttons.Select(b => b.Width).ToArray());
            for (int i = 0; i < buttons.Length; i++) buttons[i].Location = new Point(xs[i], Theme.P(y));
        }

        // Same rhythm as RightAlign, anchored left at 32 dp.
        private static void LeftAlign(int y, params Button[] buttons)
        {
            int[] xs = ControlLayout.LeftToRight(Theme.P(32), Theme.P(12), buttons.Select(b => b.Width).ToArray());
            for (int i = 0; i < buttons.Length; i++) buttons[i].Location = new Point(xs[i], Theme.P(y));
        }

        private Panel NewView()
        {
            // Every view gets the same 760 by 480 dp area under the tabs and starts hidden;
            // ApplyMode shows one at a time.
            Panel p = new Panel { BackColor = Theme.White, Bounds = R(0, ContentY, W, 480), Visible = false, TabStop = false };
            _root.Controls.Add(p);
            return p;
        }

        // The hairline above the button bar, drawn as a 1 dp panel inside the view.
        private void AddFooterLine(Panel v)
        {
            v.Controls.Add(new Panel { BackColor = Theme.Line, Bounds = R(0, FooterLine, W, 1), TabStop = false });
        }

        /// <summary>
        /// Rebuilds the entire window: disposes every control, sizes the client area for the
        /// current scale, builds all views and redraws from fields.
        /// </summary>
        private void BuildUi()
        {
            SuspendLayout();
            List<Control> old = new List<Control>();
            foreach (Control c in Controls) old.Add(c);
            Controls.Clear();
            foreach (Control c in old) c.Dispose();

            ClientSize = new Size(Theme.P(W), Theme.P(H));
            // Shrinks the window only when the scaled size does not fit the screen.
            FitToScreen();

            _root = new Panel { BackColor = Theme.White, Bounds = R(0, 0, W, H), TabStop = false };
            Controls.Add(_root);

            _accent = new Panel { BackColor = Theme.Red, Bounds = R(0, 0, W, 4), TabStop = false };
            _root.Controls.Add(_accent);

            _logoBox = new LogoControl { Logo = _logo, Bounds = R(32, 24, 140, 26), AccessibleName = "Garsania", AccessibleRole = AccessibleRole.Graphic };
            _root.Controls.Add(_logoBox);

            _pill = new StatusPill { Frozen = _preview };
            _pill.Bounds = R(608, 22, 120, 30);
            _root.Controls.Add(_pill);

            _versionLabel = MakeLabel(_root, "", Theme.Body, Theme.Muted, R(32, 62, 420, 24), ContentAlignment.MiddleLeft, true);

            _openLink = new GsLink { Font = Theme.Body, Text = "Open Garsania" };
            _openLink.FitToText();
            _openLink.Click += delegate { OpenGarsania(); };
            _root.Controls.Add(_openLink);
            _openLink.Location = new Point(Theme.P(728) - _openLink.Width, Theme.P(60));

            _tabs = new GsTabs { Bounds = R(20, 96, 720, 42) };
            _tabs.SetItems(new[] { "Overview", "Update", "Support", "Settings" });
            _tabs.SelectedChanged += delegate { OnTabChanged(); };
            _root.Controls.Add(_tabs);

            BuildOverview();
            BuildUpdate();
            // BuildAdvanced follows BuildUpdate; SetUpdateSub does nothing until both views exist.
            BuildAdvanced();
            BuildSupport();
            BuildSettings();
            BuildProgress();
            BuildResult();

            // ApplyAll restores texts, selections and the current mode from fields.
            ApplyAll();
            ResumeLayout(false);
        }

        private void BuildOverview()
        {
            _vOverview = NewView();
            _ovCard = new CardPanel { Bounds = R(32, 16, 696, 302), TabStop = false };
            _vOverview.Controls.Add(_ovCard);
            _ovTitle = MakeLabel(_ovCard, "", Theme.Font(15f, FontStyle.Regular, true), Theme.Ink, R(24, 14, 470, 30), ContentAlignment.MiddleLeft, true);
            _ovSub = MakeLabel(_ovCard, "", Theme.Body, Theme.Muted, R(24, 44, 648, 24), ContentAlignment.MiddleLeft, true);
            for (int i = 0; i < OvRows.Length; i++)
            {
                // Rows are 30 dp apart from 80 dp, so the Ports row, index 5, is at 230 dp, where
                // the Fix button is centred.
                int y = 80 + i * 30;
                MakeLabel(_ovCard, OvRows[i], Theme.Small, Theme.Muted, R(24, y, 110, 28), ContentAlignment.MiddleLeft);
                _ovValue[i] = MakeLabel(_ovCard, "", i == 0 ? Theme.Strong : Theme.Body, Theme.Ink, R(144, y, 528, 28), ContentAlignment.MiddleLeft, true);
            }
            _btnStart = MakeButton(_vOverview, "Start", true, delegate { RunStart(); });
            _btnStop = MakeButton(_vOverview, "Stop", false, delegate { ConfirmStop(); });
            _btnRestart = MakeButton(_vOverview, "Restart", false, delegate { ConfirmRestart(); });
            _btnOpen = MakeButton(_ovCard, "Open Garsania", false, delegate { OpenGarsania(); }, 150);
            _btnFixPorts = MakeButton(_ovCard, "Fix", false, delegate { ConfirmFixPorts(); }, 72);
            _btnFixPorts.AccessibleName = "Fix the Garsania ports";
            _btnFixPorts.Location = new Point(Theme.P(648 + 24) - _btnFixPorts.Width, ControlLayout.CenterTop(Theme.P(80 + OvPortsRow * 30), Theme.P(28), _btnFixPorts.Height));
            _btnFixPorts.Visible = false;
            // Open sits in the card's title row, centred on its 30 dp height.
            _btnOpen.Location = new Point(Theme.P(648 + 24) - _btnOpen.Width, ControlLayout.CenterTop(Theme.P(14), Theme.P(30), _btnOpen.Height));
            int by = 338;
            _btnStart.Location = new Point(Theme.P(32), Theme.P(by));
            _btnStop.Location = new Point(_btnStart.Right + Theme.P(12), Theme.P(by));
            _btnRestart.Location = new Point(_btnStop.Right + Theme.P(12), Theme.P(by));
            _ovHint = MakeLabel(_vOverview, "Stop removes the containers and keeps your data. Start brings Garsania back.", Theme.Small, Theme.Muted, R(32, 386, 696, 22), ContentAlignment.MiddleLeft, true);
            _ovNote = MakeLabel(_vOverview, "", Theme.Body, Theme.Ink, R(32, 412, 696, 48), ContentAlignment.TopLeft, false, true);

            _btnStart.TabIndex = 0;
            _btnStop.TabIndex = 1;
            _btnRestart.TabIndex = 2;
            _btnOpen.TabIndex = 3;
            _btnFixPorts.TabIndex = 4;
        }

        private void BuildUpdate()
        {
            _vUpdate = NewView();
            _upTabs = NewSubTabs(_vUpdate);

            _upCard = new CardPanel { Bounds = R(32, 56, 696, 196), TabStop = false };
            _vUpdate.Controls.Add(_upCard);
            _upTitle = MakeLabel(_upCard, "", Theme.Font(15f, FontStyle.Regular, true), Theme.Ink, R(24, 14, 648, 30), ContentAlignment.MiddleLeft, true);
            _upSub = MakeLabel(_upCard, "", Theme.Body, Theme.Muted, R(24, 48, 648, 44), ContentAlignment.TopLeft, false, true);
            _upToLabel = MakeLabel(_upCard, "Update to", Theme.Small, Theme.Muted, R(24, 112, 90, 36), ContentAlignment.MiddleLeft);
            _upDrop = new GsDropDown { Bounds = R(120, 112, 250, 36), AccessibleName = "Version to update to" };
            _upDrop.SelectionChanged += delegate { UpdateButtonText(); };
            _upCard.Controls.Add(_upDrop);
            _btnUpdate = MakeButton(_upCard, "Update", true, delegate { ConfirmUpdate(); }, 130);
            _btnUpdate.Location = new Point(_upDrop.Right + Theme.P(16), Theme.P(112));
            // Check again starts a new listing directly.
            _upAgain = MakeLink(_upCard, "Check again", 24, 160, delegate { LoadUpdates(); });

            _upFileCard = new CardPanel { Bounds = R(32, 268, 696, 112), TabStop = false };
            _vUpdate.Controls.Add(_upFileCard);
            _upFileTitle = MakeLabel(_upFileCard, "Update from a file", Theme.Strong, Theme.Ink, R(24, 14, 450, 26), ContentAlignment.MiddleLeft, true);
            _upFileSub = MakeLabel(_upFileCard, "No internet on this server? Choose the update package you downloaded.", Theme.Small, Theme.Muted, R(24, 42, 450, 40), ContentAlignment.TopLeft, false, true);
            _btnUpdateFile = MakeButton(_upFileCard, "Update from file...", false, delegate { ChooseUpdateFile(); }, 150);
            _btnUpdateFile.Location = new Point(Theme.P(648 + 24) - _btnUpdateFile.Width, Theme.P(18));
            _upFileNote = MakeLabel(_upFileCard, "", Theme.Small, Theme.Muted, R(24, 84, 648, 22), ContentAlignment.MiddleLeft, true);

            _upFoot = MakeLabel(_vUpdate, "Garsania restarts during an update. An update only goes forward and leaves pinned services as they are; going back to an older version is in Advanced options.", Theme.Small, Theme.Muted, R(32, 392, 696, 40), ContentAlignment.TopLeft, false, true);

            _upTabs.TabIndex = 0;
            _upDrop.TabIndex = 1;
            _btnUpdate.TabIndex = 2;
            _upAgain.TabIndex = 3;
            _btnUpdateFile.TabIndex = 4;
            // The banner is created last on this view; LayoutUpdateView moves the cards below it.
            BuildControlBanner();
        }

        private void BuildSupport()
        {
            _vSupport = NewView();

            _supCard = new CardPanel { Bounds = R(32, 16, 696, 290), TabStop = false };
            _vSupport.Controls.Add(_supCard);
            MakeLabel(_supCard, "Days of logs", Theme.Small, Theme.Muted, R(24, 16, 300, 20), ContentAlignment.MiddleLeft);
            _supDays = NewField(_supCard, 24, 38, 140, "Days of logs", _supDaysText, delegate(string v) { _supDaysText = v; });
            MakeLabel(_supCard, "1 to 30", Theme.Small, Theme.Muted, R(176, 38, 120, 36), ContentAlignment.MiddleLeft);
            MakeLabel(_supCard, "Size limit (MB)", Theme.Small, Theme.Muted, R(372, 16, 300, 20), ContentAlignment.MiddleLeft);
            _supMax = NewField(_supCard, 372, 38, 140, "Size limit in megabytes", _supMaxText, delegate(string v) { _supMaxText = v; });
            MakeLabel(_supCard, "newest files first", Theme.Small, Theme.Muted, R(524, 38, 150, 36), ContentAlignment.MiddleLeft);

            _supLocal = new GsCheck { Text = "Keep the bundle on this server only (do not upload)", Bounds = R(24, 88, 648, 28), Checked = _supLocalOnly };
            _supLocal.CheckedChanged += delegate { _supLocalOnly = _supLocal.Checked; ApplySupportEnabled(); };
            _supCard.Controls.Add(_supLocal);

            _supVoucherLabel = MakeLabel(_supCard, "Voucher of your support ticket", Theme.Small, Theme.Muted, R(24, 124, 300, 20), ContentAlignment.MiddleLeft);
            // The ticket field takes the same place; ApplySupportEnabled shows one or the other.
            _supVoucher = NewField(_supCard, 24, 146, 308, "Voucher of the support ticket", _supVoucherText, delegate(string v) { _supVoucherText = v; });
            // Input is capped at 60 characters; edits are reformatted as typed and settled when
            // focus leaves.
            _supVoucher.Input.MaxLength = 60;
            _supVoucher.ValueChanged += delegate { VoucherTyped(); };
            _supVoucher.Input.LostFocus += delegate { VoucherLeft(); };
            _supVoucherHelp = MakeLabel(_supCard, "On the ticket page of the support portal and in the ticket e-mail. It looks like GSV-XXXX-XXXX-XXXX.", Theme.Small, Theme.Muted, R(348, 146, 324, 40), ContentAlignment.TopLeft, false, true);

            _supTicketLabel = MakeLabel(_supCard, "Ticket number", Theme.Small, Theme.Muted, R(24, 124, 300, 20), ContentAlignment.MiddleLeft);
            _supTicket = NewField(_supCard, 24, 146, 308, "Support ticket number", _supTicketText, delegate(string v) { _supTicketText = v; });
            _supEmailLabel = MakeLabel(_supCard, "E-mail address of the ticket", Theme.Small, Theme.Muted, R(372, 124, 300, 20), ContentAlignment.MiddleLeft);
            _supEmail = NewField(_supCard, 372, 146, 300, "E-mail address of the support ticket", _supEmailText, delegate(string v) { _supEmailText = v; });

            _supErr = MakeLabel(_supCard, "", Theme.Small, Theme.RedDown, R(24, 190, 648, 22), ContentAlignment.MiddleLeft, true);

            _supLegacy = new GsCheck { Text = "Legacy: ticket number and e-mail address instead of a voucher", Bounds = R(24, 214, 648, 28), Checked = _supLegacyOn };
            _supLegacy.CheckedChanged += delegate { _supLegacyOn = _supLegacy.Checked; _supErr.Text = ""; ApplySupportEnabled(); };
            _supCard.Controls.Add(_supLegacy);
            _supNote = MakeLabel(_supCard, "", Theme.Small, Theme.Muted, R(24, 246, 648, 36), ContentAlignment.TopLeft, false, true);

            _btnCollect = MakeButton(_vSupport, "Collect logs", true, delegate { StartCollect(); }, 150);
            RightAlign(326, _btnCollect);
            MakeLabel(_vSupport, "The bundle is saved in C:\\ProgramData\\CALVEBEX\\Garsania\\support", Theme.Small, Theme.Muted, R(32, 326, 520, 36), ContentAlignment.MiddleLeft, true);

            _supDays.Input.TabIndex = 0;
            _supMax.Input.TabIndex = 1;
            _supLocal.TabIndex = 2;
            _supVoucher.Input.TabIndex = 3;
            _supLegacy.TabIndex = 4;
            _supTicket.Input.TabIndex = 5;
            _supEmail.Input.TabIndex = 6;
            _btnCollect.TabIndex = 7;
            ApplySupportEnabled();
        }

        private void VoucherTyped()
        {
            // Reformats the voucher while typing; the guard keeps the ValueChanged raised by
            // writing Value from running this again.
            if (_supVoucherBusy) return;
            _supVoucherBusy = true;
            try
            {
                string before = _supVoucher.Value;
                string text = SupportVoucher.Typing(before);
                // A paste is a jump of more than one character over the last settled text: 4 to 19
                // characters counts, 4 to 5 does not. A paste is settled at once with the caret at
                // the end; typing keeps the caret, clamped to the new length.
                bool paste = text.Length - _supVoucherLast.Length > 1;
                if (paste) text = SupportVoucher.Settle(text);
                if (text != before)
                {
                    int caret = paste ? text.Length : _supVoucher.Input.SelectionStart;
                    _supVoucher.Value = text;
                    _supVoucher.Input.SelectionStart = Math.Min(caret, _supVoucher.Input.TextLength);
                }
                ShowVoucherProblem(text);
            }
            finally
            {
                _supVoucherBusy = false;
            }
        }

        private void VoucherLeft()
        {
            if (_supVoucherBusy) return;
            _supVoucherBusy = true;
            try
            {
                // Settles the text when focus leaves, writing it back only when it changed.
                string text = SupportVoucher.Settle(_supVoucher.Value);
                if (text != _supVoucher.Value) _supVoucher.Value = text;
                ShowVoucherProblem(text);
            }
            finally
            {
                _supVoucherBusy = false;
            }
        }

        private void ShowVoucherProblem(string text)
        {
            // The text becomes both the field copy and the paste baseline, and any live problem is
            // shown.
            _supVoucherText = text;
            _supVoucherLast = text;
            string problem = SupportVoucher.LiveProblem(text);
            _supVoucher.Invalid = problem != null;
            _supVoucher.Invalidate();
            _supErr.Text = problem ?? "";
        }

        private GsField NewField(Control parent, int x, int y, int w, string name, string text, Action<string> changed)
        {
            // Edits are copied out through changed, and any edit clears the field's error mark.
            GsField f = new GsField { Bounds = R(x, y, w, 36), FieldName = name };
            f.Value = text;
            f.ValueChanged += delegate { changed(f.Value); if (f.Invalid) { f.Invalid = false; f.Invalidate(); } };
            parent.Controls.Add(f);
            return f;
        }

        private void BuildSettings()
        {
            _vSettings = NewView();

            _setCard = new CardPanel { Bounds = R(32, 16, 696, 262), TabStop = false };
            _vSettings.Controls.Add(_setCard);
            MakeLabel(_setCard, "Proxy", Theme.Font(15f, FontStyle.Regular, true), Theme.Ink, R(24, 14, 648, 30), ContentAlignment.MiddleLeft);
            MakeLabel(_setCard, "Garsania services use this proxy to reach the internet. Leave a field empty for no proxy.", Theme.Body, Theme.Muted, R(24, 46, 648, 24), ContentAlignment.MiddleLeft, true);
            MakeLabel(_setCard, "HTTP proxy", Theme.Small, Theme.Muted, R(24, 84, 300, 20), ContentAlignment.MiddleLeft);
            _setHttp = NewField(_setCard, 24, 106, 308, "HTTP proxy", _setHttpText, delegate(string v) { _setHttpText = v; });
            MakeLabel(_setCard, "HTTPS proxy", Theme.Small, Theme.Muted, R(372, 84, 300, 20), ContentAlignment.MiddleLeft);
            _setHttps = NewField(_setCard, 372, 106, 300, "HTTPS proxy", _setHttpsText, delegate(string v) { _setHttpsText = v; });
            MakeLabel(_setCard, "For example http://proxy.example.com:8080", Theme.Small, Theme.Muted, R(24, 148, 648, 22), ContentAlignment.MiddleLeft);
            _setErr = MakeLabel(_setCard, "", Theme.Body, Theme.RedDown, R(24, 172, 648, 24), ContentAlignment.MiddleLeft, true);
            _setSaved = MakeLabel(_setCard, "", Theme.Body, Theme.Ink, R(24, 204, 450, 44), ContentAlignment.TopLeft, false, true);
            _btnSave = MakeButton(_setCard, "Save", true, delegate { SaveSettings(); }, 110);
            _btnSave.Location = new Point(Theme.P(648 + 24) - _btnSave.Width, Theme.P(204));
            _btnRestartNow = MakeButton(_setCard, "Restart Garsania", false, delegate { ConfirmRestart(); }, 150);
            _btnRestartNow.Location = new Point(_btnSave.Left - Theme.P(12) - _btnRestartNow.Width, Theme.P(204));
            // Restart appears only after a save while the platform runs; see ApplySettingsState.
            _btnRestartNow.Visible = false;
            BuildControlSettings();
            _setFolderLink = MakeLink(_vSettings, "Open the Garsania folder", 32, 408, delegate { ShellOpen(_folder); });
            _setLogsLink = MakeLink(_vSettings, "Open the log folder", 32, 438, delegate { ShellOpen(Paths.SupportLogDir); });

            _setHttp.Input.TabIndex = 0;
            _setHttps.Input.TabIndex = 1;
            _btnSave.TabIndex = 2;
            _btnRestartNow.TabIndex = 3;
            _setFolderLink.TabIndex = 4;
            _setLogsLink.TabIndex = 5;
        }

        private void BuildProgress()
        {
            _vProgress = NewView();
            _progTitle = MakeLabel(_vProgress, "", Theme.Title, Theme.Ink, R(32, 6, 696, 40), ContentAlignment.MiddleLeft, true);
            _progSub = MakeLabel(_vProgress, "", Theme.Body, Theme.Muted, R(32, 48, 696, 26), ContentAlignment.TopLeft, true);
            // The list is frozen in preview so samples do not animate.
            _list = new StepListControl { Bounds = R(32, 88, 696, 312), Frozen = _preview };
            _vProgress.Controls.Add(_list);
            AddFooterLine(_vProgress);
            _progDetails = MakeLink(_vProgress, "Show details", 32, FooterBtnY + 4, delegate { OpenDetails(); });
            _progDetails.AccessibleName = "Show details: open the log";
            _btnCancel = MakeButton(_vProgress, "Cancel", false, delegate { ConfirmCancel(); });
            RightAlign(FooterBtnY, _btnCancel);

            _list.TabIndex = 0;
            _progDetails.TabIndex = 1;
            _btnCancel.TabIndex = 2;
        }

        private void BuildResult()
        {
            _vResult = NewView();
            _badge = new BadgeControl { Bounds = R(32, 12, 56, 56), AccessibleName = "Result" };
            _vResult.Controls.Add(_badge);
            _resTitle = MakeLabel(_vResult, "", Theme.Title, Theme.Ink, R(104, 14, 624, 40), ContentAlignment.MiddleLeft, true);
            _resSub = MakeLabel(_vResult, "", Theme.Body, Theme.Muted, R(104, 56, 624, 44), ContentAlignment.TopLeft, false, true);

            _resCard = new CardPanel { Bounds = R(32, 112, 696, 150), TabStop = false };
            _vResult.Controls.Add(_resCard);
            for (int i = 0; i < _resRowName.Length; i++)
            {
                int y = 12 + i * 30;
                _resRowName[i] = MakeLabel(_resCard, "", Theme.Small, Theme.Muted, R(20, y, 120, 28), ContentAlignment.MiddleLeft);
                _resRowValue[i] = MakeLabel(_resCard, "", i == 0 ? Theme.Strong : Theme.Body, Theme.Ink, R(150, y, 526, 28), ContentAlignment.MiddleLeft, true);
            }
            // The error code line shares the card with the rows; ShowResult shows one set or the
            // other.
            _resCode = MakeLabel(_resCard, "", Theme.Font(9.5f, FontStyle.Regular, true), Theme.Ink, R(20, 12, 656, 22), ContentAlignment.MiddleLeft, true);
            _resText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Panel,
                ForeColor = Theme.Ink,
                Font = Theme.Body,
                ScrollBars = ScrollBars.None,
                Bounds = R(20, 40, 656, 96),
                TabStop = true,
                ShortcutsEnabled = true,
                Visible = false,
                AccessibleName = "Error details"
            };
            // Margins are set whenever a handle is created, so a recreated handle gets them too.
            _resText.HandleCreated += delegate { SendMessage(_resText.Handle, EM_SETMARGINS, (IntPtr)(EC_LEFTMARGIN | EC_RIGHTMARGIN), IntPtr.Zero); };
            _resCard.Controls.Add(_resText);

            // Takes the same bounds as the TextBox; ShowResult shows one of the two.
            _resMsg = MakeLabel(_resCard, "", Theme.Body, Theme.Ink, R(20, 40, 656, 96), ContentAlignment.TopLeft, false, true);

            _resNote = MakeLabel(_vResult, "", Theme.Body, Theme.Muted, R(32, 272, 696, 64), ContentAlignment.TopLeft, false, true);
            AddFooterLine(_vResult);

            // Copy details and Open folder read the current result at click time.
            _rbCopy = MakeButton(_vResult, "Copy details", false, delegate { CopyText(_rbCopy, _result != null ? _result.CopyText() : ""); }, 96);
            _rbFolder = MakeButton(_vResult, "Open folder", false, delegate { ShellOpen(_result != null ? _result.Folder : ""); });
            _rbRetry = MakeButton(_vResult, "Try again", true, delegate { TryAgain(); });
            _rbOpen = MakeButton(_vResult, "Open Garsania", true, delegate { OpenGarsania(); }, 150);
            _rbClose = MakeButton(_vResult, "Close", false, delegate { CloseResult(); });

            _rbCopy.TabIndex = 0;
            _rbFolder.TabIndex = 1;
            _rbClose.TabIndex = 2;
            _rbOpen.TabIndex = 3;
            _rbRetry.TabIndex = 4;
        }

        private void ApplyAll()
        {
            // Redraws every view from fields, then restores the progress texts or the result view
            // for the current mode; called at the end of each BuildUi.
            ApplyStatus(_status);
            ApplyUpdateState();
            ApplyAdvanced();
            ApplySupportEnabled();
            ApplySettingsState();
            ApplyControlSettings();
            ApplyControlBanner();
            if (_mode == Mode.Busy) { _progTitle.Text = _curTitle; _progSub.Text = _curSub; ConfigureList(); }
            else if (_mode == Mode.Result && _result != null) ShowResult(_result);
            ApplyMode();
        }

        private void ApplyMode()
        {
            bool idle = _mode == Mode.Idle;
            // Only idle shows a tab view; on the Update tab _subTab picks Updates or Advanced. The
            // tabs are disabled outside idle.
            _vOverview.Visible = idle && _tabs.Selected == 0;
            _vUpdate.Visible = idle && _tabs.Selected == 1 && _subTab == 0;
            _vAdvanced.Visible = idle && _tabs.Selected == 1 && _subTab == 1;
            _vSupport.Visible = idle && _tabs.Selected == 2;
            _vSettings.Visible = idle && _tabs.Selected == 3;
            _vProgress.Visible = _mode == Mode.Busy;
            _vResult.Visible = _mode == Mode.Result;
            _tabs.Enabled = idle;
            if (idle)
            {
                // Enter and Esc are cleared when idle so they cannot press the hidden result
                // buttons.
                ActiveControl = null;
                AcceptButton = null;
                CancelButton = null;
            }
        }

        private void OnTabChanged()
        {
            ApplyMode();
            // Opening the Update tab loads its current sub-view; Settings loads the proxy once.
            if (_tabs.Selected == 1) LoadForSub();
            if (_tabs.Selected == 3) LoadSettings();
        }

        /// <summary>Opens a file, folder or URL through Explorer.</summary>
        private void ShellOpen(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            try
            {
                // Starts explorer.exe from the system root with the quoted target, without the
                // shell; failures are only logged.
                Process.Start(new ProcessStartInfo(Path.Combine(Paths.SystemRoot, "explorer.exe"), Proc.Quote(target)) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                _log.Write("could not open " + target + ": " + ex.Message);
            }
        }

        private void OpenGarsania()
        {
            ControlStatus st = _status;
            // Uses the status URL with a trailing slash, or a fixed local address before any
            // status.
            ShellOpen(st != null ? st.Url + "/" : "https://localhost/");
        }

        private void OpenDetails()
        {
            try
            {
                // update opens the update log; collect, stop and ports the control log; start and
                // restart the launch log. A missing file opens the log folder.
                string target = _opKind == "update" ? UpdatePaths.UpdateLog : _opKind == "collect" || _opKind == "stop" || _opKind == "ports" ? ControlInfo.LogFile : Paths.LaunchLog;
                ShellOpen(File.Exists(target) ? target : Paths.SupportLogDir);
            }
            catch { }
        }

        /// <summary>Copies the text, retrying briefly while another program holds the clipboard.</summary>
        private void CopyText(GsButton button, string text)
        {
            if (text.Length == 0) return;
            // Up to three attempts 80 ms apart while another program holds the clipboard; other
            // errors are logged and end the loop. The button shows Copied either way.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    break;
                }
                catch (ExternalException)
                {
                    // Clipboard busy; another program holds it for a moment.
                    Thread.Sleep(80);
                }
                catch (Exception ex)
                {
                    _log.Write("clipboard: " + ex.Message);
                    break;
                }
            }
            // The original label is saved only once, so clicks within the 2 s still restore the
            // real label.
            if (_copyOriginal == null) _copyOriginal = button.Text;
            _copyButton = button;
            button.Text = "Copied";
            _copyTimer.Stop();
            _copyTimer.Start();
        }

        private void RestoreCopyText()
        {
            if (_copyButton != null && _copyOriginal != null) _copyButton.Text = _copyOriginal;
            _copyOriginal = null;
            _copyButton = null;
        }

        /// <summary>Shrinks the window to the working area of its screen when it does not fit.</summary>
        private void FitToScreen()
        {
            // A fixed scale keeps the window size as it is.
            if (_scaleOverride.HasValue) return;
            try
            {
                Rectangle work = Screen.FromControl(this).WorkingArea;
                // Chrome is the border and title bar: outer size minus client size.
                Size chrome = new Size(Width - ClientSize.Width, Height - ClientSize.Height);
                Size wanted = new Size(Theme.P(W) + chrome.Width, Theme.P(H) + chrome.Height);
                // Only an oversized side shrinks; the form's AutoScroll lets the content scroll.
                if (wanted.Width > work.Width || wanted.Height > work.Height)
                    Size = new Size(Math.Min(wanted.Width, work.Width), Math.Min(wanted.Height, work.Height));
            }
            catch { }
        }

        public void RestoreAndActivate()
        {
            try
            {
                // Restores a minimised window, then activates it and brings it to the front;
                // failures are ignored.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                SetForegroundWindow(Handle);
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the timers and the logo that the form created.
                if (_uiTimer != null) _uiTimer.Dispose();
                if (_statusTimer != null) _statusTimer.Dispose();
                if (_copyTimer != null) _copyTimer.Dispose();
                if (_stopTimer != null) _stopTimer.Dispose();
                if (_logo != null) _logo.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Progress sink shared by the worker, which writes, and the UI timer, which reads; every
        /// field is accessed under _lock.
        /// </summary>
        private sealed class OpSink : ILaunchSink, IUpdateSink, ISupportSink
        {
            private readonly StepList _steps;
            private readonly object _lock = new object();
            private PullSnapshot _pull;
            private ServicesSnapshot _svc;
            /// <summary>
            /// _vr and _ve hold the verify counts of running and expected services.
            /// </summary>
            private int _vr = -1;
            private int _ve;
            private OfflineProgress _files;
            /// <summary>
            /// Added to LaunchStep indices; restart sets 1 so launch steps follow its stop step.
            /// </summary>
            public int LaunchOffset;

            public OpSink(StepList steps)
            {
                _steps = steps;
            }

            public void Snapshot(out StepList steps, out PullSnapshot pull, out ServicesSnapshot svc, out int vr, out int ve, out OfflineProgress files)
            {
                lock (_lock)
                {
                    // The steps are cloned so the UI works on a copy the worker cannot change.
                    steps = _steps.Clone();
                    pull = _pull;
                    svc = _svc;
                    vr = _vr;
                    ve = _ve;
                    files = _files;
                }
            }

            public void Set(int index, StepState state, string note)
            {
                lock (_lock)
                {
                    // Indexes outside the list are ignored.
                    if (index >= 0 && index < _steps.Steps.Length) _steps.Set(index, state, note);
                }
            }

            public void StepChanged(LaunchStep step, StepState state, string note)
            {
                Set((int)step + LaunchOffset, state, note);
            }

            public void StepChanged(UpdateStep step, StepState state, string note)
            {
                Set((int)step, state, note);
            }

            public void StepChanged(SupportStep step, StepState state, string note)
            {
                Set((int)step, state, note);
            }

            public void PullProgress(PullSnapshot s)
            {
                lock (_lock) _pull = s;
            }

            public void FilesProgress(OfflineProgress p)
            {
                lock (_lock) _files = p;
            }

            public void ServicesProgress(ServicesSnapshot s)
            {
                lock (_lock) _svc = s;
            }

            public void VerifyProgress(int running, int expected)
            {
                lock (_lock)
                {
                    _vr = running;
                    _ve = expected;
                }
            }

            /// <summary>
            /// Log lines, warnings and messages are not shown in the progress view.
            /// </summary>
            public void Log(string line) { }

            public void Warning(string text) { }

            public void Progress(SupportProgress p)
            {
                lock (_lock)
                {
                    // Support progress is shown through the files line, so it is converted into
                    // OfflineProgress.
                    _files = new OfflineProgress { Determinate = p.Determinate, Fraction = p.Fraction, Headline = p.Headline, Detail = p.Item, DoneBytes = p.DoneBytes, TotalBytes = p.TotalBytes };
                }
            }

            public void Message(string line) { }
        }

        private sealed class OpState
        {
            /// <summary>
            /// State of the single running operation.
            /// </summary>
            public OpSink Sink;
            public Thread Worker;
            /// <summary>
            /// Volatile because the worker clears it while the UI thread reads it.
            /// </summary>
            public volatile bool Running;
            public bool Stopping;
            public string Kind = "";
            /// <summary>
            /// Ctl cancels running commands; Cts is the token source read by the support
            /// collection.
            /// </summary>
            public ProcControl Ctl = new ProcControl();
            public CancellationTokenSource Cts = new CancellationTokenSource();
            public bool Cancelable = true;
        }

        private sealed class PreviewDisk : IDiskHost
        {
            /// <summary>
            /// Preview disk host: fixed paths, a 250 GB total and the free space given to the
            /// constructor.
            /// </summary>
            private readonly long _free;

            public PreviewDisk(long free)
            {
                _free = free;
            }

            public string SystemDrivePath()
            {
                return "C:\\";
            }

            public string DockerDataRoot()
            {
                return "C:\\ProgramData\\docker";
            }

            public DiskSpace Space(string path)
            {
                return new DiskSpace { Mount = "C:\\", Free = _free, Total = 250000000000L };
            }
        }

        private enum Mode
        {
            Idle,
            Busy,
            Result,
        }

        private enum UpState
        {
            /// <summary>
            /// States of the Updates card; Unreachable is the unreachable-catalog error, Error any
            /// other failure.
            /// </summary>
            NotLoaded,
            Loading,
            Offered,
            UpToDate,
            Maintenance,
            Unreachable,
            Error,
        }
    }
}
