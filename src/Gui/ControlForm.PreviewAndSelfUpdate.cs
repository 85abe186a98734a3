/*
 * Holds two parts of the window. Preview mode fills the form with sample data for a named state
 * through PreviewState, running nothing, and SaveImage renders it to a PNG. The rest handles
 * updates of the control program itself: a banner on the Updates view whose content follows
 * _cuState, a silent check when the window opens, a manual check and the automatic-update switch
 * in Settings, and the update run, which can hand off and close the window. Worker threads report
 * back through BeginInvoke, and _cuBusy keeps a manual check and an update from overlapping.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Garsania.Setup.Core;
    using Microsoft.Win32;

    public sealed partial class ControlForm
    {
        /// <summary>
        /// Initial banner height in dp; ApplyControlBanner replaces it with the measured height.
        /// </summary>
        private const int BannerStart = 64;
        /// <summary>
        /// Space between the banner and the update card, in dp.
        /// </summary>
        private const int BannerGap = 12;
        private CuState _cuState;
        /// <summary>
        /// Set once the form has closed; the update worker reads it from its own thread through the
        /// Cancelled callback.
        /// </summary>
        private volatile bool _cuClosed;
        /// <summary>
        /// True while a manual check or an update runs.
        /// </summary>
        private bool _cuBusy;
        private CardPanel _cuCard;
        private CardPanel _cuSetCard;
        private GsLabel _cuTitle;
        private GsLabel _cuSub;
        private GsLabel _cuSetTitle;
        private GsLabel _cuSetNote;
        private GsButton _cuButton;
        private GsLink _cuLink;
        private GsLink _cuSetCheck;
        private GsCheck _cuSetAuto;
        /// <summary>
        /// Whether the machine policy turns self-update off, read again by ApplyControlSettings.
        /// </summary>
        private bool _cuPolicy;
        /// <summary>
        /// _cuLatest, _cuMessage and _cuCode hold the banner texts for the current _cuState.
        /// </summary>
        private string _cuLatest = "";
        private string _cuMessage = "";
        private string _cuCode = "";

        // Preview mode: nothing is executed, the window is filled with sample screens.
        public static readonly string[] PreviewStates =
        {
            "running", "stopped", "update-list", "update-progress", "update-success", "update-failure",
            "logs-form", "logs-progress", "logs-done", "settings", "control-update", "control-updated", "advanced", "advanced-pinned", "ports-blocked", "ports-unreachable", "ports-progress", "ports-fixed", "ports-failed"
        };

        /// <summary>
        /// Builds a sample status with eight expected services: all running for Running, five for
        /// Partial, none otherwise. Docker's service counts as running unless DockerDown, free disk
        /// space is smaller for Stopped, and the sample ports are running only for Running.
        /// </summary>
        private static ControlStatus SampleStatus(ControlState state)
        {
            ControlStatus st = new ControlStatus { State = state, InstallFolder = "C:\\Program Files\\Garsania", ComposeFile = "C:\\Program Files\\Garsania\\docker-compose.yaml", Version = "2.3.0.1", CoreHubTag = "2.3.0.1-win-nanoserver-ltsc2022", Variant = "ltsc2022", DockerInstalled = true, DockerServiceRunning = state != ControlState.DockerDown, ComposeInstalled = true, Expected = 8 };
            st.Running = state == ControlState.Running ? 8 : state == ControlState.Partial ? 5 : 0;
            if (state == ControlState.Running || state == ControlState.Partial) st.HostIp = "10.20.30.40";
            st.Disk = DiskHealth.Measure(new PreviewDisk(state == ControlState.Stopped ? 14500000000L : 212000000000L), st.InstallFolder, Platform.IsLinux);
            st.Ports = SamplePorts(state == ControlState.Running, false, false);
            return st;
        }

        /// <summary>
        /// Builds a port report for every default port. A stopped sample answers nothing (null),
        /// unreachable makes only port 443 silent, and blocked sets every verdict to Blocked and
        /// adds two disabled container rules.
        /// </summary>
        private static PortReport SamplePorts(bool running, bool blocked, bool unreachable)
        {
            PortReport report = new PortReport { HostIp = "10.20.30.40", ActiveProfile = FwProfile.Domain, ProxyRunning = running };
            foreach (int port in ComposePorts.KitDefaults)
            {
                bool? answers = null;
                if (running) answers = !unreachable || port != 443;
                report.Ports.Add(new PortResult
                {
                    Port = port,
                    Service = "reverse-proxy",
                    ServiceRunning = running,
                    Local = answers,
                    Address = answers,
                    Firewall = blocked ? FwVerdict.Blocked : FwVerdict.Allowed,
                    FirewallRule = blocked ? "" : "Docker's container rules (HNS)"
                });
            }
            if (blocked) report.DisabledContainerRules.AddRange(new[] { "Compartment 4 - 2D2B55A6-A93B-48B1-AA6E-EF9432AA30EA", "Compartment 5 - 4FCFB74C-2D32-49E4-AACE-014773C43BA8" });
            return report;
        }

        /// <summary>
        /// Puts up the progress view as BeginOp does, but with no operation or worker: the list
        /// shows the given steps and snapshots frozen at fraction.
        /// </summary>
        private void PreviewBusy(string kind, string title, string sub, string pill, StepList steps, StepKind[] kinds, string[] plain, bool files, bool compact, bool cancelable, PullSnapshot pull, ServicesSnapshot svc, OfflineProgress fileProgress, double fraction)
        {
            _opKind = kind;
            _opPillText = pill;
            _lstKinds = kinds;
            _lstPlain = plain;
            _lstFiles = files;
            _lstCompact = compact;
            // Kept in fields like a real operation, so ApplyAll shows the same progress after a
            // rebuild.
            ConfigureList();
            _progTitle.Text = title;
            _progSub.Text = sub;
            _btnCancel.Visible = cancelable;
            _mode = Mode.Busy;
            ApplyMode();
            ApplyStatus(_status);
            _list.SetFiles(fileProgress);
            _list.SetData(steps, pull, svc, -1, 0);
            _list.ShowStatic(fraction);
        }

        /// <summary>
        /// Fills the Advanced view with a fixed sample: a core row and six other services, each
        /// with up to four versions marked latest, installed and, for the pinned variant, pinned.
        /// That variant also pins the core and chronos rows to their installed tags.
        /// </summary>
        private void SampleAdvanced(bool pinned)
        {
            InstalledStack old = new InstalledStack { Version = GsVersion.Parse("2.3.0.1"), Variant = "ltsc2022" };
            string sfx = "-win-nanoserver-ltsc2022";
            _adv = new AdvancedOverview { Installed = old, Recommended = "2.3.1.0" };
            // Builds one sample row; the core row is recognised by its ImageKind.
            Func<string, string, string, ImageKind, string, ServiceRow> row = delegate (string service, string repo, string tag, ImageKind kind, string latest)
                {
                    return new ServiceRow { Service = service, Repo = "calvebex/" + repo, Name = repo, InstalledTag = tag, Kind = kind, IsCoreHub = kind == ImageKind.CoreHub, Latest = latest };
                };
            ServiceRow core = row("garsania-core-hub", "garsania-core-hub", "2.3.0.1" + sfx, ImageKind.CoreHub, "2.3.1.0");
            if (pinned) core.Pin = new PinEntry { Service = core.Service, Tag = core.InstalledTag, Version = "2.3.0.1", PinnedAt = "2026-10-17T08:00:00.0000000Z", PinnedBy = "LAB\\operator" };
            _adv.Rows.Add(core);
            ServiceRow chronos = row("garsania-chronos", "garsania-chronos", "0.2.4" + sfx, ImageKind.Module, "0.2.5");
            if (pinned) chronos.Pin = new PinEntry { Service = chronos.Service, Tag = chronos.InstalledTag, Version = "0.2.4", PinnedAt = "2026-10-17T08:05:00.0000000Z", PinnedBy = "LAB\\operator" };
            _adv.Rows.Add(chronos);
            _adv.Rows.Add(row("garsania-conductor", "garsania-conductor", "1.4.0" + sfx, ImageKind.Module, "1.4.2"));
            _adv.Rows.Add(row("reverse-proxy", "traefik", "3.6.1" + sfx, ImageKind.ThirdParty, "3.6.2"));
            _adv.Rows.Add(row("prometheus", "prometheus", "3.5.0" + sfx, ImageKind.ThirdParty, "3.5.0"));
            _adv.Rows.Add(row("grafana", "grafana", "12.1.0.dashboard1" + sfx, ImageKind.ThirdParty, "12.1.0.dashboard2"));
            _adv.Rows.Add(row("portainer", "portainer", "2.37.0" + sfx, ImageKind.ThirdParty, "2.37.0"));
            _advTags.Clear();
            _advSel.Clear();
            // Turns up to four versions into tags with the shared suffix; empty strings are
            // skipped, so t2 gets three entries.
            Func<string, string, string, string, List<ServiceTag>> tags = delegate (string a, string b, string c, string d)
                {
                    List<ServiceTag> l = new List<ServiceTag>();
                    foreach (string v in new[] { a, b, c, d }.Where(x => x.Length > 0)) l.Add(new ServiceTag { Tag = v + sfx, Version = v });
                    return l;
                };
            List<ServiceTag> t1 = tags("2.4.0.0", "2.3.1.0", "2.3.0.1", "2.2.11.6");
            t1[0].Prerelease = true;
            t1[0].Note = "beta build";
            t1[1].Latest = true;
            t1[2].Installed = true;
            if (pinned) t1[2].Pinned = true;
            _advTags[core.Service] = t1;
            List<ServiceTag> t2 = tags("0.2.5", "0.2.4", "0.2.3", "");
            t2[0].Latest = true;
            t2[1].Installed = true;
            if (pinned) t2[1].Pinned = true;
            _advTags["garsania-chronos"] = t2;
            List<ServiceTag> t3 = tags("1.4.2", "1.4.1", "1.4.0", "");
            t3[0].Latest = true;
            t3[2].Installed = true;
            _advTags["garsania-conductor"] = t3;
            List<ServiceTag> t4 = tags("3.6.2", "3.6.1", "3.5.0", "");
            t4[0].Latest = true;
            t4[1].Installed = true;
            _advTags["reverse-proxy"] = t4;
            List<ServiceTag> t5 = tags("3.5.0", "3.4.0", "", "");
            t5[0].Latest = true;
            t5[0].Installed = true;
            _advTags["prometheus"] = t5;
            List<ServiceTag> t6 = tags("12.1.0.dashboard2", "12.1.0.dashboard1", "", "");
            t6[0].Latest = true;
            t6[1].Installed = true;
            _advTags["grafana"] = t6;
            List<ServiceTag> t7 = tags("2.37.0", "2.33.6", "", "");
            t7[0].Latest = true;
            t7[0].Installed = true;
            _advTags["portainer"] = t7;
            // Marks the sample as loaded, so nothing tries to load real data.
            _advLoaded = true;
            _advLoading = false;
            _advError = "";
        }

        /// <summary>
        /// Shows one named sample state; an unknown name throws with the list of valid names. Each
        /// call starts from a running sample status, idle mode and a fixed build override, then
        /// sets the tab and fields for the state and redraws.
        /// </summary>
        public void PreviewState(string state)
        {
            _buildOverride = 20348;
            _mode = Mode.Idle;
            _result = null;
            _status = SampleStatus(ControlState.Running);
            ApplyStatus(_status);
            switch (state)
            {
                case "running": _tabs.Selected = 0; ApplyAll(); break;
                case "stopped": _tabs.Selected = 0; _status = SampleStatus(ControlState.Stopped); ApplyAll(); break;
                case "update-list":
                    _tabs.Selected = 1;
                    _listing = new UpdateListing { Installed = new InstalledStack { Version = GsVersion.Parse("2.3.0.1"), Variant = "ltsc2022" } };
                    _listing.Offered.Add(GsVersion.Parse("2.3.0.2"));
                    _listing.Offered.Add(GsVersion.Parse("2.3.1.0"));
                    _upState = UpState.Offered;
                    _upLoaded = true;
                    ApplyAll();
                    break;
                case "update-progress":
                {
                    _tabs.Selected = 1;
                    StepList steps = UpdateSteps.NewList(false);
                    steps.Set(0, StepState.Done, "");
                    steps.Set(1, StepState.Done, "");
                    steps.Set(2, StepState.Running, "");
                    PullSnapshot pull = new PullSnapshot { Phase = PullPhase.Downloading, Determinate = true, Fraction = 0.41, Headline = "1.4 GB of 3.4 GB so far", Detail = "garsania-hub - layer 5c3b2f1d - 212.4 MB of 508.1 MB (+2 more)" };
                    PreviewBusy("update", "Updating Garsania", "Updating to 2.3.1.0. Keep this window open; Garsania restarts when the new images are ready.", "Updating", steps, new[] { StepKind.Plain, StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify }, new[] { null, "Saving the compose file and .env" }, false, false, true, pull, null, null, 0.41);
                    break;
                }
                case "update-success":
                {
                    _tabs.Selected = 1;
                    UpdateOutcome o = new UpdateOutcome { Kind = UpdateKind.Succeeded, ExitCode = 0, From = GsVersion.Parse("2.3.0.1"), To = GsVersion.Parse("2.3.1.0"), BackupDir = "C:\\ProgramData\\CALVEBEX\\Garsania\\backups\\20261016-093012", Message = "Garsania updated from 2.3.0.1 to 2.3.1.0." };
                    o.Warnings.Add("Core Hub migrates its database when it starts with a newer version, and that migration is one-way. If the update is rolled back, only the images and the compose file are restored; Core Hub keeps its own .bak copies of its data. Back up the data folder first if you need to be able to return to the old version.");
                    _opKind = "update";
                    ShowResult(ResultModel.FromUpdate(o, UpdatePaths.UpdateLog));
                    break;
                }
                case "update-failure":
                {
                    _tabs.Selected = 1;
                    UpdateOutcome o = new UpdateOutcome { Kind = UpdateKind.RolledBack, ExitCode = UpdateErrors.PullFailed.Exit, Error = UpdateErrors.PullFailed, RollbackAttempted = true, RollbackSucceeded = true, Message = "docker-compose pull exited 1: error pulling image configuration: unexpected EOF.", Hint = UpdateErrors.PullFailed.Hint, BackupDir = "C:\\ProgramData\\CALVEBEX\\Garsania\\backups\\20261016-093012" };
                    _opKind = "update";
                    // An empty retry action only makes the Try again button appear.
                    _retry = delegate { };
                    ShowResult(ResultModel.FromUpdate(o, UpdatePaths.UpdateLog));
                    break;
                }
                case "logs-form":
                    _tabs.Selected = 2;
                    _supDaysText = "3";
                    _supMaxText = "1024";
                    _supVoucherText = "GSV-0123-4567-89AB";
                    _supTicketText = "";
                    _supEmailText = "";
                    _supLocalOnly = false;
                    _supLegacyOn = false;
                    _supDays.Value = _supDaysText;
                    _supMax.Value = _supMaxText;
                    _supVoucher.Value = _supVoucherText;
                    _supTicket.Value = _supTicketText;
                    _supEmail.Value = _supEmailText;
                    _supLocal.Checked = false;
                    _supLegacy.Checked = false;
                    ApplyAll();
                    break;
                case "logs-progress":
                {
                    _tabs.Selected = 2;
                    StepList steps = SupportSteps.NewList();
                    steps.Set(0, StepState.Done, "");
                    steps.Set(1, StepState.Done, "");
                    steps.Set(2, StepState.Done, "");
                    steps.Set(3, StepState.Running, "");
                    StepKind[] kinds = new StepKind[SupportSteps.Titles.Length];
                    for (int i = 0; i < kinds.Length; i++) kinds[i] = StepKind.Bytes;
                    OfflineProgress fp = new OfflineProgress { Determinate = true, Fraction = 0.62, Headline = "412.0 MB of 664.0 MB", Detail = "garsania-hub/logs/hub-2026-10-15.log" };
                    PreviewBusy("collect", "Collecting logs", "Collecting the logs, then uploading them to your support ticket. This can take several minutes.", "Collecting logs", steps, kinds, null, true, true, true, null, null, fp, 0.62);
                    break;
                }
                case "logs-done":
                {
                    _tabs.Selected = 2;
                    SupportRequest req = new SupportRequest { Voucher = "GSV-0123-4567-89AB" };
                    SupportOutcome o = new SupportOutcome
                    {
                        Message = "Uploaded to CALVEBEX support.",
                        Bundle = new SupportBundleResult { ZipPath = "C:\\ProgramData\\CALVEBEX\\Garsania\\support\\garsania-support-20261016-093455.zip", ZipBytes = 84500000L, Entries = 412, FilesAdded = 398, FilesSkipped = 3 },
                        Upload = new UploadResult { Status = UploadStatus.Uploaded, Verified = true, Method = "Portal", TicketKey = "GSSD-1234", Message = "Uploaded." }
                    };
                    _opKind = "collect";
                    ShowResult(ResultModel.FromSupport(o, req));
                    break;
                }
                case "control-update":
                    _tabs.Selected = 1;
                    _listing = new UpdateListing { Installed = new InstalledStack { Version = GsVersion.Parse("2.3.0.1"), Variant = "ltsc2022" } };
                    _listing.Offered.Add(GsVersion.Parse("2.3.0.2"));
                    _upState = UpState.Offered;
                    _upLoaded = true;
                    _cuState = CuState.Available;
                    _cuLatest = "1.4.2";
                    ApplyAll();
                    break;
                case "control-updated":
                    _tabs.Selected = 1;
                    _upState = UpState.UpToDate;
                    _upLoaded = true;
                    _cuState = CuState.Updated;
                    _cuMessage = "Updated to Garsania Control 1.4.1.";
                    ApplyAll();
                    break;
                case "advanced":
                case "advanced-pinned":
                    _tabs.Selected = 1;
                    // The sample is filled before SetUpdateSub switches to it, so the first redraw
                    // already has data.
                    SampleAdvanced(state == "advanced-pinned");
                    SetUpdateSub(1);
                    ApplyAll();
                    break;
                case "ports-blocked":
                case "ports-unreachable":
                    _tabs.Selected = 0;
                    _status = SampleStatus(ControlState.Running);
                    _status.Ports = SamplePorts(true, state == "ports-blocked", state == "ports-unreachable");
                    ApplyAll();
                    break;
                case "ports-progress":
                {
                    _tabs.Selected = 0;
                    StepList steps = new StepList(PortRepair.StepTitles);
                    steps.Set(0, StepState.Done, "");
                    steps.Set(1, StepState.Failed, "still not answering");
                    steps.Set(2, StepState.Running, "");
                    PreviewBusy("ports", "Fixing the Garsania ports", "Turning Docker's Windows Firewall rules on again and making Docker publish its ports again.", "Fixing", steps, new StepKind[4], new[] { "netsh advfirewall firewall set rule", "docker-compose up --force-recreate", "Stopping Garsania, restarting hns and docker, starting Garsania", "Connecting to each port" }, false, false, false, null, null, null, 0);
                    break;
                }
                case "ports-fixed":
                case "ports-failed":
                {
                    _tabs.Selected = 0;
                    PortFixOutcome outcome = new PortFixOutcome { Before = SamplePorts(true, true, true) };
                    if (state == "ports-fixed")
                    {
                        outcome.After = SamplePorts(true, false, false);
                        outcome.Done.Add("Turned Docker's Windows Firewall rules for its containers on again (2).");
                        outcome.Done.Add("Restarted Docker's networking and Garsania: the port answers again.");
                    }
                    else
                    {
                        outcome.After = SamplePorts(true, false, true);
                        outcome.Done.Add("Turned Docker's Windows Firewall rules for its containers on again (2).");
                        outcome.Left.Add(outcome.After.UnreachableMessage + " " + ControlErrors.PortNotReachable.CodeLine + ".");
                        // As for update-failure, an empty retry only shows Try again.
                        _retry = delegate { };
                    }
                    _opKind = "ports";
                    ShowResult(ResultModel.FromPorts(outcome));
                    break;
                }
                case "settings":
                    _tabs.Selected = 3;
                    _setHttpText = "http://proxy.example.com:8080";
                    _setHttpsText = "http://proxy.example.com:8080";
                    _setHttp.Value = _setHttpText;
                    _setHttps.Value = _setHttpsText;
                    _setSavedOnce = true;
                    ApplyAll();
                    break;
                default:
                    throw new ArgumentException("unknown preview state '" + state + "'; use one of: " + string.Join(", ", PreviewStates));
            }
        }

        public void SaveImage(string path)
        {
            // Creates the handle first when the window was never shown, then renders the root
            // panel to a PNG at path.
            if (!IsHandleCreated) CreateControl();
            using (Bitmap bmp = new Bitmap(_root.Width, _root.Height))
            {
                _root.DrawToBitmap(bmp, new Rectangle(0, 0, _root.Width, _root.Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Folder of the running executable, or empty when it cannot be found.
        /// </summary>
        private string ExeFolder()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            }
            catch
            {
                return "";
            }
        }

        // The banner about Garsania Control's own updates, above the update cards.

        private void BuildControlBanner()
        {
            // The banner starts hidden at its initial height at the top of the Updates view;
            // LayoutUpdateView moves the cards below it once it shows.
            _cuCard = new CardPanel { Bounds = new Rectangle(Theme.P(32), Theme.P(56), Theme.P(696), Theme.P(BannerStart)), TabStop = false, Visible = false };
            _vUpdate.Controls.Add(_cuCard);
            _cuTitle = MakeLabel(_cuCard, "", Theme.Strong, Theme.Ink, R(20, 8, 520, 24), ContentAlignment.MiddleLeft, true);
            _cuSub = MakeLabel(_cuCard, "", Theme.Small, Theme.Muted, R(20, 32, 520, 28), ContentAlignment.TopLeft, false, true);
            _cuButton = MakeButton(_cuCard, "Update now", true, delegate { OnCuButton(); }, 120);
            _cuButton.Location = new Point(Theme.P(696 - 20) - _cuButton.Width, ControlLayout.CenterTop(0, Theme.P(BannerStart), _cuButton.Height));
            _cuLink = MakeLink(_cuCard, "Dismiss", 0, 0, delegate { OnCuLink(); });
            _cuButton.TabIndex = 0;
            _cuLink.TabIndex = 1;
        }

        private void BuildControlSettings()
        {
            // The self-update card sits in Settings below the proxy card; its check box starts
            // from the saved setting.
            _cuSetCard = new CardPanel { Bounds = R(32, 288, 696, 104), TabStop = false };
            _vSettings.Controls.Add(_cuSetCard);
            _cuSetTitle = MakeLabel(_cuSetCard, "Garsania Control", Theme.Font(12f, FontStyle.Regular, true), Theme.Ink, R(24, 10, 400, 28), ContentAlignment.MiddleLeft, true);
            _cuSetAuto = new GsCheck { Text = "Update Garsania Control automatically", Bounds = R(24, 42, 648, 26), Checked = LoadAutoSetting() };
            _cuSetAuto.CheckedChanged += delegate { OnAutoChanged(); };
            _cuSetCard.Controls.Add(_cuSetAuto);
            _cuSetNote = MakeLabel(_cuSetCard, "", Theme.Small, Theme.Muted, R(24, 70, 648, 32), ContentAlignment.TopLeft, false, true);
            _cuSetCheck = MakeLink(_cuSetCard, "Check for an update now", 0, 10, delegate { CheckControlNow(); });
            _cuSetCheck.Left = Theme.P(672) - _cuSetCheck.Width;
            _cuSetAuto.TabIndex = 0;
            _cuSetCheck.TabIndex = 1;
            ApplyControlSettings();
        }

        /// <summary>
        /// Moves the Updates view cards down by the banner height plus BannerGap while the banner
        /// shows: at scale 1 a 64 dp banner moves the update card from 56 to 132 dp and the file
        /// card from 268 to 344 dp.
        /// </summary>
        private void LayoutUpdateView()
        {
            if (_cuCard == null) return;
            bool show = _cuState != CuState.None;
            int extra = show ? _cuCard.Height + Theme.P(BannerGap) : 0;
            _cuCard.Visible = show;
            _upCard.Top = Theme.P(56) + extra;
            _upFileCard.Top = Theme.P(268) + extra;
            int viewBottom = Theme.P(H - ContentY);
            // The file card must end 4 dp above the view bottom, 480 dp at scale 1. With a 120 dp
            // banner it would span 400 to 512, so it moves up toward 476 - 112 = 364, but no
            // higher than 4 dp below the update card, which ends at 384: it lands at 388.
            if (_upFileCard.Bottom > viewBottom - Theme.P(4)) _upFileCard.Top = Math.Max(_upCard.Bottom + Theme.P(4), viewBottom - Theme.P(4) - _upFileCard.Height);
            _upFoot.Top = Theme.P(336 + 56);
            // The footer text is hidden while the banner shows.
            _upFoot.Visible = !show;
        }

        /// <summary>
        /// Fills the banner from _cuState and its texts and measures it. Each state picks a title,
        /// a subtitle, a button label and a link label; an empty label hides that control.
        /// </summary>
        private void ApplyControlBanner()
        {
            if (_cuCard == null) return;
            string title = "", sub = "", action = "", link = "";
            bool clickable = true;
            switch (_cuState)
            {
                case CuState.Available:
                    title = "Garsania Control " + _cuLatest + " is available";
                    sub = "You are on " + ControlInfo.Version() + ". The window closes while it updates, then opens again.";
                    action = "Update now";
                    break;
                case CuState.Working:
                    title = "Updating Garsania Control to " + _cuLatest + "...";
                    sub = "Downloading and checking it. The window closes when the install starts.";
                    action = "Updating...";
                    clickable = false;
                    break;
                case CuState.Updated:
                    title = _cuMessage;
                    link = "Dismiss";
                    break;
                case CuState.Failed:
                    title = _cuMessage;
                    sub = "The log has the details.";
                    link = "Open log";
                    break;
                case CuState.Error:
                    title = "Garsania Control could not be updated" + (_cuCode.Length > 0 ? " (" + _cuCode + ")" : "");
                    // Long error messages are cut to 147 characters plus three dots, 150 in all.
                    sub = _cuMessage.Length > 150 ? _cuMessage.Substring(0, 147) + "..." : _cuMessage;
                    action = "Try again";
                    link = "Open log";
                    break;
                case CuState.UpToDate:
                    title = _cuMessage;
                    link = "Dismiss";
                    break;
            }
            _cuTitle.Text = title;
            _cuSub.Text = sub;
            _cuButton.Visible = action.Length > 0;
            if (action.Length > 0)
            {
                _cuButton.Text = action;
                _cuButton.FitToText(120);
                _cuButton.Enabled = clickable && !_cuBusy;
                _cuButton.Primary = true;
            }
            _cuLink.Visible = link.Length > 0;
            if (link.Length > 0)
            {
                _cuLink.Text = link;
                _cuLink.FitToText();
            }
            int gap = Theme.P(12);
            int left = Theme.P(20);
            int rowW = (action.Length > 0 ? _cuButton.Width + gap : 0) + (link.Length > 0 ? _cuLink.Width + gap : 0);
            // Text width is the 696 dp card minus 20 dp on each side and the space of the button
            // and link with their 12 dp gaps, but at least 160 dp.
            int textW = Math.Max(Theme.P(160), Theme.P(696) - left - left - rowW);
            // Height of one line in a font, measured on sample text without padding.
            Func<Font, int> lineH = f => System.Windows.Forms.TextRenderer.MeasureText("Ag", f, new Size(1073741823, 1073741823), System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding).Height;
            int subLineH = lineH(_cuSub.Font);
            // ControlLayout.Banner turns the line heights, the measured subtitle height and the
            // button and link heights into the card height and the top of each part.
            ControlLayout.BannerGeometry geo = ControlLayout.Banner(Theme.P(12), Theme.P(12), Theme.P(56), Theme.P(120), lineH(_cuTitle.Font), subLineH, sub.Length > 0 ? _cuSub.MeasureHeight(textW) : 0, sub.Length > 0, action.Length > 0 ? _cuButton.Height : 0, link.Length > 0 ? _cuLink.Height : 0);
            _cuCard.Height = geo.Height;
            _cuTitle.Width = textW;
            _cuSub.Width = textW;
            _cuTitle.Height = geo.TitleHeight;
            _cuSub.Height = geo.SubHeight;
            _cuTitle.Left = left;
            _cuSub.Left = left;
            _cuTitle.Top = geo.TitleTop;
            _cuSub.Top = geo.SubTop;
            // The button's right edge is 20 dp inside the card; the link sits to its left with a
            // 12 dp gap.
            if (action.Length > 0) _cuButton.Location = new Point(Theme.P(696) - left - _cuButton.Width, geo.ButtonTop);
            if (link.Length > 0)
            {
                int x = Theme.P(696) - left - (action.Length > 0 ? _cuButton.Width + gap : 0) - _cuLink.Width;
                _cuLink.Location = new Point(x, geo.LinkTop);
            }
            _cuTitle.Invalidate();
            _cuSub.Invalidate();
            _cuButton.Invalidate();
            _cuCard.Invalidate();
            // The banner height may have changed, so the cards below move again.
            LayoutUpdateView();
        }

        private void OnCuButton()
        {
            // The button acts only in Available and Error; in Working it is disabled.
            if (_cuState == CuState.Available || _cuState == CuState.Error) ConfirmControlUpdate();
        }

        private void OnCuLink()
        {
            // In Failed and Error the link opens the self-update log, or the log folder when that
            // file is missing. A Failed banner then closes, while an Error banner stays so Try
            // again remains; in other states the link dismisses the banner.
            if (_cuState == CuState.Failed || _cuState == CuState.Error)
            {
                ShellOpen(File.Exists(SelfUpdatePaths.Log) ? SelfUpdatePaths.Log : Paths.SupportLogDir);
                if (_cuState == CuState.Failed)
                {
                    _cuState = CuState.None;
                    ApplyControlBanner();
                }
                return;
            }
            _cuState = CuState.None;
            ApplyControlBanner();
        }

        /// <summary>Silent check after the window opens. It fills the banner only when the banner is still empty or up to date, so a later choice of the user is not replaced.</summary>
        private void StartControlCheck()
        {
            if (_preview) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                CuState state = CuState.None;
                string latest = "";
                string msg = "";
                try
                {
                    SystemSelfUpdateEnv env = new SystemSelfUpdateEnv(ExeFolder());
                    // A policy that disables self-update skips the check entirely.
                    if (!env.PolicyDisabled())
                    {
                        // The result of a previous self-update is announced once; otherwise look for a newer version.
                        SelfUpdateResult res = SelfUpdateResult.Read(SelfUpdatePaths.ResultFile);
                        string banner = res != null ? res.BannerText(ControlInfo.Version()) : "";
                        // When the stored result yields banner text, that text is shown instead of
                        // checking, and the result is written back with Shown set.
                        if (banner.Length > 0)
                        {
                            state = res.Ok ? CuState.Updated : CuState.Failed;
                            msg = banner;
                            res.Shown = true;
                            // If marking the result fails the banner still shows; only a log line
                            // records it.
                            try { res.Write(SelfUpdatePaths.ResultFile); }
                            catch (Exception ex) { _log.Write("could not mark the update result as shown: " + ex.Message); }
                        }
                        else
                        {
                            SelfUpdateEngine engine = new SelfUpdateEngine(env, new WebUpdateHttp(), _log);
                            SelfUpdateOutcome o = engine.Check(new SelfUpdateRequest { Automatic = true, CheckOnly = true });
                            _log.Write("Garsania Control update check: " + o.Kind + (o.Message.Length > 0 ? " (" + o.Message + ")" : ""));
                            if (o.Kind == SelfUpdateKind.Available) { state = CuState.Available; latest = o.Latest; }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Write("Garsania Control update check failed: " + ex.Message);
                }
                // Nothing is posted when there is nothing to show, including after a failed check.
                if (state == CuState.None) return;
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (_cuState == CuState.None || _cuState == CuState.UpToDate)
                        {
                            _cuState = state;
                            _cuLatest = latest;
                            _cuMessage = msg;
                            ApplyControlBanner();
                        }
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// A check the user asked for from Settings. The state starts as Error, so an exception
        /// shows the Error banner with its message.
        /// </summary>
        private void CheckControlNow()
        {
            if (_cuBusy) return;
            _cuBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                CuState state = CuState.Error;
                string latest = "", msg = "", code = "";
                try
                {
                    SelfUpdateOutcome o = new SelfUpdateEngine(new SystemSelfUpdateEnv(ExeFolder()), new WebUpdateHttp(), _log).Check(new SelfUpdateRequest { Automatic = false, CheckOnly = true });
                    _log.Write("Garsania Control update check (asked): " + o.Kind + (o.Message.Length > 0 ? " (" + o.Message + ")" : ""));
                    switch (o.Kind)
                    {
                        case SelfUpdateKind.Available:
                            state = CuState.Available;
                            latest = o.Latest;
                            break;
                        case SelfUpdateKind.Failed:
                            state = CuState.Error;
                            msg = o.Message;
                            // A failed check carries its error code into the banner title.
                            code = o.Error.Code;
                            break;
                        default:
                            state = CuState.UpToDate;
                            msg = o.Message;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _cuBusy = false;
                        _cuState = state;
                        _cuLatest = latest;
                        _cuMessage = msg;
                        _cuCode = code;
                        ApplyControlBanner();
                        // When idle, the window switches to the Updates view so the banner is
                        // seen.
                        if (_mode == Mode.Idle)
                        {
                            SetUpdateSub(0);
                            _tabs.Selected = 1;
                        }
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        private void ConfirmControlUpdate()
        {
            // Refused while a check or update runs and during an operation.
            if (_cuBusy || (_op != null && _op.Running)) return;
            string text = "Update Garsania Control from " + ControlInfo.Version() + " to " + _cuLatest + "?\r\n\r\nThis window closes while the new version is installed and opens again afterwards. Garsania itself keeps running; no restart is needed.";
            if (MessageBox.Show(this, text, "Update Garsania Control", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
            RunControlUpdate();
        }

        /// <summary>
        /// Runs the self-update on a thread-pool thread, logging to the self-update log.
        /// </summary>
        private void RunControlUpdate()
        {
            _cuBusy = true;
            _cuState = CuState.Working;
            ApplyControlBanner();
            ThreadPool.QueueUserWorkItem(delegate
            {
                SelfUpdateOutcome o;
                try
                {
                    // Cancelled lets the engine see that this form has closed.
                    o = new SelfUpdateEngine(new SystemSelfUpdateEnv(ExeFolder()), new WebUpdateHttp(), new Logger(SelfUpdatePaths.Log, "iso")).Run(new SelfUpdateRequest { RelaunchWindow = true, Cancelled = () => _cuClosed });
                }
                catch (Exception ex)
                {
                    o = new SelfUpdateOutcome { Kind = SelfUpdateKind.Failed, Error = SelfUpdateErrors.Unexpected, Message = ex.Message };
                }
                _log.Write("Garsania Control update (asked): " + o.Kind + (o.Message.Length > 0 ? " (" + o.Message + ")" : ""));
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _cuBusy = false;
                        // HandedOff means the install has been passed on, so the window closes at
                        // once.
                        if (o.Kind == SelfUpdateKind.HandedOff)
                        {
                            ForceClose();
                            return;
                        }
                        // Failed shows the Error banner with its code; any other outcome shows its
                        // message in the up-to-date state.
                        if (o.Kind == SelfUpdateKind.Failed)
                        {
                            _cuState = CuState.Error;
                            _cuMessage = o.Message;
                            _cuCode = o.Error != null ? o.Error.Code : "";
                        }
                        else
                        {
                            _cuState = CuState.UpToDate;
                            _cuMessage = o.Message;
                        }
                        ApplyControlBanner();
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Lets a running self-update see that the window is gone.
            _cuClosed = true;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Banner states; None hides the banner.
        /// </summary>
        private enum CuState
        {
            None,
            Available,
            Working,
            Updated,
            Failed,
            Error,
            UpToDate,
        }

        // The Garsania Control card under Settings.

        private static bool LoadAutoSetting()
        {
            // Read while BuildControlSettings creates the check box.
            return ControlSettings.Load(SelfUpdatePaths.SettingsFile).AutoUpdateControl;
        }

        private void ApplyControlSettings()
        {
            if (_cuSetAuto == null) return;
            // The policy is read from the registry on every call; a failed read counts as not
            // disabled.
            _cuPolicy = false;
            try { _cuPolicy = SelfUpdateGate.PolicyDisables(Reg.Value("SOFTWARE\\Policies\\CALVEBEX\\Garsania", "DisableControlSelfUpdate", RegistryHive.LocalMachine)); }
            catch { }
            _cuSetAuto.Enabled = !_cuPolicy;
            _cuSetCheck.Enabled = !_cuPolicy;
            // The note explains the policy, the automatic mode or the manual mode.
            if (_cuPolicy) _cuSetNote.Text = "Updating Garsania Control is turned off on this server by your administrator.";
            else if (_cuSetAuto.Checked) _cuSetNote.Text = "Once a day, and when this window opens, Garsania Control looks for a newer version and installs it in the background. Garsania keeps running.";
            else _cuSetNote.Text = "Garsania Control does not look for updates by itself. You can still check here, or run garsania self-update.";
            LayoutControlSettings();
        }

        private void LayoutControlSettings()
        {
            const int noteW = 648;
            // The note height is its measured height clamped to 14..60 dp plus 2 dp: a 32 dp note
            // gives 34 dp.
            int noteH = Math.Min(Math.Max(_cuSetNote.MeasureHeight(Theme.P(noteW)), Theme.P(14)), Theme.P(60)) + Theme.P(2);
            _cuSetNote.Height = noteH;
            // The card height follows the note, and the two Settings links stay 8 dp and 36 dp
            // under the card.
            _cuSetCard.Height = ControlLayout.CardHeight(Theme.P(70), Theme.P(14), 0, Theme.P(104), new[] { noteH });
            if (_setFolderLink != null) _setFolderLink.Top = _cuSetCard.Bottom + Theme.P(8);
            if (_setLogsLink != null) _setLogsLink.Top = _cuSetCard.Bottom + Theme.P(8) + Theme.P(28);
        }

        /// <summary>
        /// Saves the switch at once; preview mode only redraws. A failure is logged and shown in
        /// the note, and the redraw is skipped so the message stays.
        /// </summary>
        private void OnAutoChanged()
        {
            if (_preview)
            {
                ApplyControlSettings();
                return;
            }
            try
            {
                new ControlSettings { AutoUpdateControl = _cuSetAuto.Checked }.Save(SelfUpdatePaths.SettingsFile);
                _log.Write("Update Garsania Control automatically: " + (_cuSetAuto.Checked ? "on" : "off"));
            }
            catch (Exception ex)
            {
                _log.Write("could not save the setting: " + ex.Message);
                _cuSetNote.Text = "The setting could not be saved: " + ex.Message;
                return;
            }
            ApplyControlSettings();
        }
    }
}
