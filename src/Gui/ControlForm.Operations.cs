/*
 * Runs the window's live behaviour. RefreshStatus reads the platform state on a thread-pool
 * thread, measuring ports at most every PortsEverySeconds, and ApplyStatus renders it into the
 * header and overview. Every long task goes through BeginOp: one OpState at a time, a worker
 * thread writing into an OpSink, OnUiTick copying sink snapshots into the step list, and
 * OnOpFinished either returning to the overview or calling ShowResult. Cancel and window close
 * both end in StopOp, and the close path can wait for the worker. The rest starts and stops the
 * platform, repairs ports, lists and runs updates, collects support logs and saves proxy settings.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Garsania.Setup.Core;

    public sealed partial class ControlForm
    {
        // Overview.

        private void RefreshStatus()
        {
            // Skips in preview, while a read is pending, during an operation, or before the window
            // has a handle, since the result comes back through BeginInvoke.
            if (_preview || _statusBusy || _mode == Mode.Busy || !IsHandleCreated) return;
            // _statusBusy is cleared only by the posted delegate, so reads never overlap.
            _statusBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ControlStatus st = null;
                try
                {
                    // A failed read is logged and leaves st null, and the overview keeps showing
                    // the previous status.
                    st = ControlStatusReader.Read(_folder, _host);
                    st.Disk = DiskHealth.Measure(_disk, _folder, Platform.IsLinux);
                }
                catch (Exception ex)
                {
                    _log.Write("status: " + ex.Message);
                }
                // Ports are checked only for an installed platform.
                if (st != null && st.State != ControlState.NotInstalled)
                {
                    // Ports are measured when a measurement is due (at first, and after start or
                    // restart) or when PortsEverySeconds (30) have passed; with the 5 s status
                    // timer that is about every sixth read. A failure leaves _portsAt and
                    // _portsDue as they were, so the next read tries again.
                    if (_portsDue || (DateTime.UtcNow - _portsAt).TotalSeconds >= PortsEverySeconds)
                    {
                        try
                        {
                            _ports = PortHealth.Measure(new SystemPortHost(_host), _folder);
                            _portsAt = DateTime.UtcNow;
                            _portsDue = false;
                            if (_ports.Low) _log.Write("ports: " + _ports.Summary);
                        }
                        catch (Exception ex)
                        {
                            _log.Write("ports: " + ex.Message);
                        }
                    }
                    // The last report is attached even when nothing was measured this time.
                    st.Ports = _ports;
                }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _statusBusy = false;
                        // A status arriving after an operation has started is dropped, so it
                        // cannot replace the operation's pill.
                        if (st != null && _mode != Mode.Busy) ApplyStatus(st);
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Moves the pill so its right edge stays at 728 dp as its width follows the text.
        /// </summary>
        private void SetPill(PillKind kind, string text)
        {
            _pill.Kind = kind;
            _pill.Text = text;
            _pill.Left = Theme.P(728) - _pill.Width;
        }

        private void ApplyDisk(ControlStatus st)
        {
            // Shows the Disk row, index 4 of OvRows; without a report it reads Not checked, or
            // stays empty when there is no status at all.
            DiskReport d = st != null ? st.Disk : null;
            GsLabel l = _ovValue[4];
            if (d == null)
            {
                l.Text = st == null ? "" : "Not checked";
                l.ForeColor = Theme.Muted;
                l.Font = Theme.Body;
                if (_tip != null) _tip.SetToolTip(l, "");
                return;
            }
            l.Text = d.Summary;
            // Critical is red, Warning amber, Ok ink and any other level muted; a low reading is
            // also bold.
            l.ForeColor = d.Level == DiskLevel.Critical ? Theme.RedHover : d.Level == DiskLevel.Warning ? Theme.Amber : d.Level == DiskLevel.Ok ? Theme.Ink : Theme.Muted;
            l.Font = d.Low ? Theme.Strong : Theme.Body;
            // A low reading's tooltip gives the error code line, message and fix; otherwise it
            // lists one line per drive with its roles and free space.
            if (_tip != null) _tip.SetToolTip(l, d.Low ? ControlErrors.LowDiskSpace.CodeLine + ": " + d.Message + "\r\nFix: " + d.Fix : string.Join("\r\n", d.Drives.ConvertAll(x => x.Drive + " (" + x.RolesText + "): " + x.FreeText).ToArray()));
        }

        /// <summary>The Ports row, its tooltip, and the Fix button when a finding can be repaired.</summary>
        private void ApplyPorts(ControlStatus st)
        {
            // Shows the Ports row. The Fix button appears only for a low reading that the report
            // marks fixable, and is disabled during an operation.
            PortReport p = st != null ? st.Ports : null;
            GsLabel l = _ovValue[OvPortsRow];
            bool fix = p != null && p.Low && p.Fixable;
            _btnFixPorts.Visible = fix;
            _btnFixPorts.Enabled = fix && _mode != Mode.Busy;
            // With the Fix button shown the label ends 12 dp before it; otherwise it takes the
            // full 528 dp.
            l.Width = fix ? _btnFixPorts.Left - l.Left - Theme.P(12) : Theme.P(528);
            if (p == null)
            {
                // No report yet on an installed platform reads Checking...; with no status, or
                // nothing installed, the row stays empty.
                l.Text = st == null || st.State == ControlState.NotInstalled ? "" : "Checking...";
                l.ForeColor = Theme.Muted;
                l.Font = Theme.Body;
                if (_tip != null) _tip.SetToolTip(l, "");
                return;
            }
            l.Text = p.Summary;
            l.ForeColor = p.Low ? Theme.Amber : p.Level == PortLevel.Ok ? Theme.Ink : Theme.Muted;
            l.Font = p.Low ? Theme.Strong : Theme.Body;
            if (_tip != null)
            {
                List<string> lines = new List<string>();
                // The tooltip lists each problem found with its fix; when none was found it lists
                // every port with its service and firewall verdict.
                if (p.HasUnreachable)
                {
                    lines.Add(ControlErrors.PortNotReachable.CodeLine + ": " + p.UnreachableMessage);
                    lines.Add("Fix: " + p.UnreachableFix);
                }
                if (p.HasBlocked)
                {
                    lines.Add(ControlErrors.PortBlockedByFirewall.CodeLine + ": " + p.BlockedMessage);
                    lines.Add("Fix: " + p.BlockedFix);
                }
                if (p.SecuritySuspected)
                {
                    lines.Add(ControlErrors.PortBlockedBySecuritySoftware.CodeLine + ": " + p.SecurityMessage);
                    lines.Add("Fix: " + p.SecurityFix);
                }
                if (lines.Count == 0) lines.AddRange(p.Ports.Select(x => x.Port + " (" + x.Service + "): firewall " + p.VerdictText(x)));
                _tip.SetToolTip(l, string.Join("\r\n", lines.ToArray()));
            }
        }

        /// <summary>
        /// Partial counts as up, so Stop, Restart and Open stay available while some services run.
        /// </summary>
        private static bool IsUp(ControlStatus st)
        {
            return st != null && (st.State == ControlState.Running || st.State == ControlState.Partial);
        }

        /// <summary>
        /// Renders a status into the pill, the version line, the overview card and its buttons;
        /// null means no status has been read yet and shows Checking.
        /// </summary>
        private void ApplyStatus(ControlStatus st)
        {
            _status = st;
            // During an operation the pill keeps the operation's own text.
            if (_mode == Mode.Busy && _opPillText.Length > 0) SetPill(PillKind.Busy, _opPillText);
            else if (st == null) SetPill(PillKind.Neutral, "Checking");
            else switch (st.State)
                {
                    case ControlState.Running: SetPill(PillKind.Running, "Running"); break;
                    // Partial uses the Busy pill kind with its own text.
                    case ControlState.Partial: SetPill(PillKind.Busy, "Partly running"); break;
                    case ControlState.Stopped: SetPill(PillKind.Stopped, "Stopped"); break;
                    case ControlState.DockerDown: SetPill(PillKind.Problem, "Docker not running"); break;
                    default: SetPill(PillKind.Problem, "Not installed"); break;
                }
            bool up = IsUp(st);
            // Version line: empty without status, a not-installed text, otherwise the version with
            // its variant in parentheses, or Version unknown.
            _versionLabel.Text = st == null ? "" : st.State == ControlState.NotInstalled ? "Garsania is not installed in this folder" : (st.Version.Length > 0 ? "Version " + st.Version + (st.Variant.Length > 0 ? " (" + st.Variant + ")" : "") : "Version unknown");
            _openLink.Visible = up;
            if (up)
            {
                _openLink.Text = st.Url;
                _openLink.AccessibleName = "Open Garsania at " + st.Url;
                _openLink.FitToText();
                // Right-aligned to 728 dp after fitting the link to the URL.
                _openLink.Location = new Point(Theme.P(728) - _openLink.Width, Theme.P(60));
            }

            // For Running, a low ports reading is reported before any unhealthy services, and only
            // one of the two is added to the subtitle.
            string title, sub;
            if (st == null) { title = "Checking Garsania"; sub = "Reading the services..."; }
            else switch (st.State)
                {
                    case ControlState.Running: title = "Garsania is running"; sub = st.Expected > 0 ? "All " + st.Expected + " services are running." : "Its services are running."; if (st.Ports != null && st.Ports.Low) { sub += st.Ports.HasUnreachable ? " A port does not answer: see Ports." : " Other computers cannot reach it: see Ports."; } else if (st.UnhealthyServices.Any()) sub += " " + string.Join(", ", st.UnhealthyServices.Select(x => x.Name).ToArray()) + " reports unhealthy."; break;
                    case ControlState.Partial: title = "Garsania is partly running"; sub = st.Running + " of " + st.Expected + " services are running. Start brings up the rest."; break;
                    case ControlState.Stopped: title = "Garsania is stopped"; sub = "Your data is kept. Start brings Garsania back."; break;
                    case ControlState.DockerDown: title = "Docker is not running"; sub = "Start turns the Docker service on, then starts Garsania."; break;
                    default: title = "Garsania is not installed here"; sub = "There is no docker-compose file in this folder. Run the Garsania setup first."; break;
                }
            _ovTitle.Text = title;
            _ovSub.Text = sub;
            // The Address row adds (this computer) when the URL was not taken from the host
            // address.
            _ovValue[0].Text = up ? st.Url + (st.UrlFromHost ? "" : "   (this computer)") : "Not available while Garsania is not running";
            _ovValue[0].ForeColor = up ? Theme.Ink : Theme.Muted;
            _ovValue[0].Font = up ? Theme.Strong : Theme.Body;
            _ovValue[1].Text = st != null && st.Version.Length > 0 ? st.Version + (st.Variant.Length > 0 ? "  (" + st.Variant + ")" : "") : "Unknown";
            // Services row, for example 5 of 8 running with any unhealthy names in parentheses; No
            // service list when no count is expected.
            _ovValue[2].Text = st == null || st.State == ControlState.NotInstalled ? "None" : st.Expected > 0 ? st.Running + " of " + st.Expected + " running" + (st.UnhealthyServices.Any() ? "  (" + string.Join(", ", st.UnhealthyServices.Select(x => x.Name).ToArray()) + " unhealthy)" : "") : "No service list";
            _ovValue[3].Text = st == null ? "" : !st.DockerInstalled ? "Not installed" : st.DockerServiceRunning ? "Running" : "Service not running";
            ApplyDisk(st);
            ApplyPorts(st);
            _ovValue[OvFolderRow].Text = _folder;

            // Start is offered for Stopped, Partial and DockerDown, but is primary only when the
            // platform is not up, so with Partial, which counts as up, Open stays the primary
            // button.
            bool canStart = st != null && (st.State == ControlState.Stopped || st.State == ControlState.Partial || st.State == ControlState.DockerDown);
            _btnStart.Enabled = canStart;
            _btnStop.Enabled = up;
            _btnRestart.Enabled = up;
            _btnOpen.Enabled = up;
            _btnStart.Primary = canStart && !up;
            _btnOpen.Primary = up;
            // Primary changes the look, so both buttons are invalidated.
            _btnStart.Invalidate();
            _btnOpen.Invalidate();
            // The Settings card's restart offer depends on whether the platform is up, so it is
            // refreshed with every status.
            ApplySettingsState();
        }

        // Operations.

        private void ConfigureList()
        {
            // Copies the current operation's list settings into the step list; ApplyAll calls it
            // again after a rebuild, which is why BeginOp keeps them in fields.
            _list.Kinds = _lstKinds;
            _list.PlainHeadlines = _lstPlain;
            _list.FilesBytes = _lstFiles;
            _list.Compact = _lstCompact;
        }

        /// <summary>
        /// Starts a long task on its own background thread and switches to the progress view.
        /// kinds, plain, filesBytes and compact configure the step list, retry is what Try again
        /// runs, and launchOffset shifts the LaunchStep indices reported through the sink.
        /// </summary>
        private void BeginOp(string kind, string title, string subtitle, string pill, StepList steps, StepKind[] kinds, string[] plain, bool filesBytes, bool compact, bool cancelable, Func<OpState, ResultModel> work, Action retry, int launchOffset = 0)
        {
            // Only one operation at a time; another request is ignored.
            if (_op != null && _op.Running) return;
            OpState op = new OpState { Kind = kind, Sink = new OpSink(steps) { LaunchOffset = launchOffset }, Cancelable = cancelable };
            // The operation's settings go into fields because a rebuild after a DPI change and the
            // result view read them again.
            _op = op;
            _opKind = kind;
            _opPillText = pill;
            _retry = retry;
            _lstKinds = kinds;
            _lstPlain = plain;
            _lstFiles = filesBytes;
            _lstCompact = compact;
            ConfigureList();
            // The list starts from the given steps with no progress until the first UI tick.
            _list.SetData(steps, null, null, -1, 0);
            _curTitle = title;
            _curSub = subtitle;
            _progTitle.Text = title;
            _progSub.Text = subtitle;
            _btnCancel.Visible = cancelable;
            _btnCancel.Enabled = true;
            _btnCancel.Text = "Cancel";
            _btnCancel.FitToText(96);
            // Cancel is right-aligned again because its width goes back to the Cancel text.
            RightAlign(FooterBtnY, _btnCancel);
            _progDetails.Enabled = true;
            _log.Write("Operation '" + kind + "' started.");
            _mode = Mode.Busy;
            ApplyMode();
            // ApplyStatus now shows the operation's pill text, since the mode is Busy.
            ApplyStatus(_status);
            // The 50 ms UI timer polls the sink; the worker never touches controls.
            _uiTimer.Start();
            // Running is set before the thread starts, so the Run methods' guards see the
            // operation at once.
            op.Running = true;
            op.Worker = new Thread(delegate ()
            {
                ResultModel result;
                try
                {
                    // Any exception from the work becomes a generic failed result pointing to the
                    // log, so OnOpFinished always receives a result.
                    result = work(op);
                }
                catch (Exception ex)
                {
                    _log.Write("Operation '" + kind + "' failed: " + ex);
                    result = new ResultModel { Title = "Something went wrong", Subtitle = "The details below help support find the cause.", Message = ex.Message, LogFile = ControlInfo.LogFile, Folder = Paths.SupportLogDir, FolderLabel = "Open log folder" };
                }
                // Running turns false before the finish is posted; the close question checks it to
                // see whether the work ended while the question was open.
                op.Running = false;
                try { BeginInvoke((Action)delegate { OnOpFinished(op, result); }); }
                catch (InvalidOperationException) { }
            }) { IsBackground = true, Name = "garsania-control-" + kind };
            op.Worker.Start();
        }

        /// <summary>
        /// Runs on each 50 ms tick: the pill blinks every tenth tick, every 500 ms, and during an
        /// operation the sink snapshot is copied into the step list.
        /// </summary>
        private void OnUiTick()
        {
            _tick++;
            if (_tick % 10 == 0) _pill.Blink();
            if (_mode != Mode.Busy || _op == null) return;
            StepList steps; PullSnapshot pull; ServicesSnapshot svc; int vr, ve; OfflineProgress files;
            // Snapshot copies the sink's fields under its lock, so the list gets one consistent
            // set.
            _op.Sink.Snapshot(out steps, out pull, out svc, out vr, out ve, out files);
            _list.SetFiles(files);
            _list.SetData(steps, pull, svc, vr, ve);
            _list.Tick();
            // For start, the subtitle says images are downloading while step 1 runs and the pull
            // reports known bytes or extraction; once stopping, the stopping text stays.
            if (!_op.Stopping && _opKind == "start")
            {
                string s = steps.Steps.Length > 1 && steps.Steps[1].State == StepState.Running && pull != null && (pull.KnownBytes > 0 || pull.Phase == PullPhase.Extracting)
                    ? "Downloading the platform images. This can take several minutes."
                    : "Starting the Garsania platform. This can take a few minutes.";
                // Set only when it changes, to avoid repainting every tick.
                if (_progSub.Text != s) _progSub.Text = s;
            }
        }

        private void OnOpFinished(OpState op, ResultModel result)
        {
            // Runs on the UI thread when the worker ends; both timers stop, including the stop
            // watchdog, and the outcome is logged with its title and code on failure.
            _uiTimer.Stop();
            _stopTimer.Stop();
            _log.Write("Operation '" + op.Kind + "' finished: " + (result.Success ? "ok" : result.Title + (result.Code.Length > 0 ? " (" + result.Code + ")" : "")));
            // When the user chose to stop and close, the window closes now instead of showing the
            // result.
            if (_closeWhenDone) { ForceClose(); return; }
            bool resumes = op.Kind == "start" || op.Kind == "stop" || op.Kind == "restart";
            // A successful update makes the Updates list stale; any update, successful or not,
            // makes the Advanced list stale.
            if (op.Kind == "update" && result.Success) _upLoaded = false;
            if (op.Kind == "update") _advLoaded = false;
            // Successful start, stop and restart go straight back to the Overview tab with the
            // result text in the note; every other outcome goes to the result view.
            if (resumes && result.Success)
            {
                _mode = Mode.Idle;
                _ovNote.Text = result.Subtitle + (result.Note.Length > 0 ? " " + result.Note : "");
                _tabs.Selected = 0;
                ApplyMode();
                // _statusBusy is forced false so the refresh right after is not skipped.
                _statusBusy = false;
                RefreshStatus();
                return;
            }
            ShowResult(result);
        }

        // Result.

        private void ShowResult(ResultModel r)
        {
            // Shows the result view. Success fills up to five name and value rows; failure shows
            // the error code and text. It also lays out the footer buttons and decides what Enter
            // and Esc press.
            _result = r;
            _mode = Mode.Result;
            ApplyMode();
            _badge.Success = r.Success;
            _badge.AccessibleDescription = r.Success ? "Success" : "Failed";
            _badge.Invalidate();
            _resTitle.Text = r.Title;
            _resSub.Text = r.Subtitle;
            int usedHeight;
            if (r.Success)
            {
                _resCode.Visible = false;
                _resMsg.Visible = false;
                _resText.Visible = false;
                // Rows beyond the five labels are not shown.
                int rows = Math.Min(r.Rows.Count, _resRowName.Length);
                for (int i = 0; i < _resRowName.Length; i++)
                {
                    bool on = i < rows;
                    _resRowName[i].Visible = on;
                    _resRowValue[i].Visible = on;
                    if (on)
                    {
                        _resRowName[i].Text = r.Rows[i][0];
                        _resRowValue[i].Text = r.Rows[i][1];
                    }
                }
                // The card has 12 dp padding above and below 30 dp rows: three rows give 12 + 90 +
                // 12 = 114 dp, and without rows the card is hidden.
                usedHeight = rows > 0 ? (12 + rows * 30 + 12) : 0;
                _resCard.Visible = rows > 0;
            }
            else
            {
                foreach (GsLabel l in _resRowName) l.Visible = false;
                foreach (GsLabel l in _resRowValue) l.Visible = false;
                _resCard.Visible = true;
                bool hasCode = r.Code.Length > 0;
                _resCode.Visible = hasCode;
                _resCode.Text = r.Code;

                // Text that does not fit the card scrolls in a read-only box; shorter text is a plain label.
                string text = r.CardText();
                _resText.Text = text;
                _resMsg.Text = text;
                const int textTop = 14;
                const int cardW = 656;
                // The text starts 40 dp down under an error code, else 14 dp.
                int textY = hasCode ? 40 : textTop;
                int neededH = _resMsg.MeasureHeight(Theme.P(cardW)) + Theme.P(4);
                // Room left in a 210 dp card: 156 dp with an error code (210 - 40 - 14), 182 dp
                // without; the box is never lower than 40 dp.
                int availableH = Theme.P(210 - textY - textTop);
                int minimumH = Theme.P(40);
                // Text taller than that room goes into the scrolling TextBox, shorter text into
                // the wrapping label; both get the same text and bounds.
                bool scrolls = neededH > availableH;
                int textH = Math.Max(minimumH, Math.Min(neededH, availableH));
                _resText.ScrollBars = ScrollBars.Vertical;
                _resText.Bounds = new Rectangle(Theme.P(20), Theme.P(textY), Theme.P(cardW), textH);
                _resMsg.Bounds = _resText.Bounds;
                _resText.Visible = scrolls;
                _resMsg.Visible = !scrolls;
                // Puts the caret at the start so the TextBox does not show its text selected.
                _resText.Select(0, 0);
                usedHeight = 0;
                // The card grows with the text: with an error code and 100 dp of text it is 40 +
                // 100 + 14 = 154 dp.
                _resCard.Height = Theme.P(textY) + textH + Theme.P(textTop);
            }
            if (usedHeight > 0) _resCard.Height = Theme.P(usedHeight);
            _resNote.Text = r.Success ? r.Note : "";
            // The note sits 12 dp under the card, or takes the card's place when the card is
            // hidden.
            _resNote.Top = _resCard.Visible ? _resCard.Bottom + Theme.P(12) : _resCard.Top;
            if (!r.Success && r.Subtitle.Length == 0) _resSub.Text = "";
            _rbFolder.Text = r.FolderLabel.Length > 0 ? r.FolderLabel : "Open folder";
            _rbFolder.FitToText(96);
            _rbFolder.Visible = r.Folder.Length > 0;
            // Try again needs a failed result and a retry action; BeginOp stores one for every
            // operation.
            _rbRetry.Visible = !r.Success && _retry != null;
            // Open Garsania is offered only after a successful update, and only while the platform
            // is up.
            _rbOpen.Visible = r.Success && _opKind == "update" && IsUp(_status);
            _rbClose.Text = r.Success ? "Done" : "Close";
            // Close is primary only when neither Try again nor Open is shown.
            _rbClose.Primary = !_rbRetry.Visible && !_rbOpen.Visible;
            _rbClose.FitToText(_rbClose.Primary ? 120 : 96);
            // Copy and Open folder go left; Close takes the right edge, with Open or Try again,
            // when shown, to its left.
            if (_rbFolder.Visible) LeftAlign(FooterBtnY, _rbCopy, _rbFolder); else LeftAlign(FooterBtnY, _rbCopy);
            Button last = _rbOpen.Visible ? _rbOpen : (_rbRetry.Visible ? _rbRetry : null);
            if (last != null) RightAlign(FooterBtnY, last, _rbClose); else RightAlign(FooterBtnY, _rbClose);
            // Enter presses Open, else Try again, else Close; Esc always closes the result.
            AcceptButton = _rbOpen.Visible ? (IButtonControl)_rbOpen : _rbRetry.Visible ? (IButtonControl)_rbRetry : _rbClose;
            CancelButton = _rbClose;
            _rbClose.Invalidate();
            // Focus goes to the accept button when it is a Button, else to Close.
            if (IsHandleCreated) (AcceptButton as Button ?? _rbClose).Focus();
        }

        /// <summary>
        /// Leaves the result view, refreshes the status and reloads the Update tab when it is
        /// showing, since OnOpFinished may have marked its lists stale.
        /// </summary>
        private void CloseResult()
        {
            _mode = Mode.Idle;
            _result = null;
            ApplyMode();
            _statusBusy = false;
            RefreshStatus();
            if (_tabs.Selected == 1) LoadForSub();
        }

        private void TryAgain()
        {
            // _retry is copied first because the retry's BeginOp replaces it; the mode goes to
            // Idle before the retry so one that stops early, for example on invalid support input,
            // leaves the window usable.
            Action retry = _retry;
            _mode = Mode.Idle;
            ApplyMode();
            if (retry != null) retry();
        }

        // Cancel and Close.

        private void ConfirmCancel()
        {
            // Ignored without a running cancelable operation, while a question is already open, or
            // while stopping.
            if (_op == null || !_op.Running || !_op.Cancelable || _confirming || _op.Stopping) return;
            // _confirming is also read by OnFormClosing, so closing the window meanwhile does not
            // open a second question.
            _confirming = true;
            string text;
            switch (_opKind)
            {
                case "update": text = "Stop the update?\r\n\r\nIf Garsania was already changed, the previous version is restored and started again."; break;
                case "collect": text = "Stop collecting the logs?\r\n\r\nThe partial bundle is deleted."; break;
                // The default text covers start and restart, the other cancelable kinds; stop and
                // ports are not cancelable.
                default: text = "Stop now?\r\n\r\nThe download stops and Garsania does not start yet. Start again later and it continues from where it stopped."; break;
            }
            DialogResult r;
            try { r = MessageBox.Show(this, text, "Garsania Control", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2); }
            finally { _confirming = false; }
            // The operation may have ended while the box was open; StopOp then does nothing.
            if (r != DialogResult.Yes) return;
            StopOp(true);
        }

        /// <summary>
        /// Asks the running operation to stop; Stopping is checked by the cancel and close paths so
        /// they do not ask twice.
        /// </summary>
        private void StopOp(bool showStopping)
        {
            if (_op == null || !_op.Running) return;
            _op.Stopping = true;
            _log.Write("The user chose to stop the operation '" + _opKind + "'.");
            // With showStopping the progress view shows the stopping state and the 20 s stop timer
            // starts; if the worker has not finished when it ticks, the window is closed, and
            // OnOpFinished stops the timer when it finishes in time.
            if (showStopping)
            {
                _progSub.Text = "Stopping. This window goes on in a moment.";
                _btnCancel.Enabled = false;
                _btnCancel.Text = "Stopping...";
                _stopTimer.Start();
            }
            // Both cancel signals are sent: the ProcControl and the token source, which the
            // support collection reads.
            _op.Ctl.Cancel();
            try { _op.Cts.Cancel(); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While an operation runs, a close for any reason other than Windows shutdown, Task
            // Manager or Application.Exit is cancelled and the close question is posted instead;
            // for those three the operation is stopped without UI and the worker gets up to 8 s to
            // end before the form closes.
            if (_op != null && _op.Running && !_allowClose)
            {
                if (e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing && e.CloseReason != CloseReason.ApplicationExitCall)
                {
                    e.Cancel = true;
                    // Posted so the question opens after the closing event has returned; skipped
                    // while another question is open or the operation is already stopping.
                    if (!_confirming && !_op.Stopping) BeginInvoke((Action)ConfirmClose);
                    return;
                }
                _log.Write("Window closed by " + e.CloseReason + " while '" + _opKind + "' was running; stopping it.");
                StopOp(false);
                try { if (_op.Worker != null) _op.Worker.Join(8000); }
                catch { }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Asks whether to stop and close. Operations that are not cancelable only get a wait
        /// message. On Yes the window closes at once if the work ended meanwhile; otherwise
        /// _closeWhenDone makes OnOpFinished close it after StopOp.
        /// </summary>
        private void ConfirmClose()
        {
            // The operation ended before the posted question ran; close now unless closing is
            // already allowed.
            if (_op == null || !_op.Running)
            {
                if (!_allowClose) ForceClose();
                return;
            }
            if (!_op.Cancelable)
            {
                MessageBox.Show(this, "Garsania is stopping. Please wait a moment.", "Garsania Control", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _confirming = true;
            DialogResult r;
            try
            {
                r = MessageBox.Show(this, "Garsania Control is still working. If you close this window now, the work stops" + (_opKind == "update" ? " and a half-done update is undone" : "") + ".\r\n\r\nStop and close?", "Garsania Control", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            }
            finally { _confirming = false; }
            if (r != DialogResult.Yes) return;
            if (!_op.Running) { ForceClose(); return; }
            _closeWhenDone = true;
            StopOp(true);
        }

        /// <summary>
        /// Closes for good: _allowClose lets OnFormClosing pass, and the timers stop so no tick
        /// runs during shutdown.
        /// </summary>
        private void ForceClose()
        {
            _allowClose = true;
            _stopTimer.Stop();
            _uiTimer.Stop();
            _statusTimer.Stop();
            if (IsHandleCreated && !IsDisposed) Close();
        }

        // The platform buttons.

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A preview window only shows sample states; nothing is read or checked.
            if (_preview) return;
            RestoreAndActivate();
            RefreshStatus();
            // From now on the status is read every 5 s, and the self-update check runs once.
            _statusTimer.Start();
            StartControlCheck();
        }

        /// <summary>
        /// Starts the platform; the port probe is passed only when not on Linux.
        /// </summary>
        private void RunStart()
        {
            if (_op != null && _op.Running) return;
            BeginOp("start", "Starting Garsania", "Starting the Garsania platform. This can take a few minutes.", "Starting", new StepList(), null, null, false, false, true, delegate (OpState op)
            {
                ControlOutcome outcome = ControlOps.Start(new ControlRun { Folder = _folder, Host = _host, Log = _log, Sink = op.Sink, Ctl = op.Ctl, Compose = LinuxHost.StartOf(_host), PortProbe = Platform.IsLinux ? null : new SystemPortHost(_host) });
                // Asks the next status read to measure ports again instead of waiting out the 30 s
                // interval.
                _portsDue = true;
                return ResultModel.FromControl(outcome, "start");
            }, RunStart);
        }

        /// <summary>
        /// Lists what the port fix will do, built from the current report, and runs it on Yes;
        /// nothing happens without a fixable report or while an operation runs.
        /// </summary>
        private void ConfirmFixPorts()
        {
            PortReport rep = _status != null ? _status.Ports : null;
            if (rep == null || !rep.Fixable || (_op != null && _op.Running)) return;
            List<string> what = new List<string>();
            if (rep.DisabledContainerRules.Count > 0) what.Add("- Windows Firewall: turn Docker's rules for its containers on again (" + rep.DisabledContainerRules.Count + " 'Compartment ...' rules).");
            // Services to recreate: those whose ports have no container rules plus the containers
            // reported without rules, each once. With reverse-proxy in both lists and one more
            // container only in the second, both names appear once.
            List<string> missing = rep.Ports.Where(x => x.Firewall == FwVerdict.NoContainerRules).Select(x => x.Service).Concat(rep.ContainersWithoutRules).Distinct().ToList();
            if (missing.Count > 0) what.Add("- Recreate " + string.Join(", ", missing.ToArray()) + ", so Docker creates their Windows Firewall rules again" + (missing.Contains("garsania-core-hub") ? " (Core Hub restarts: replication pauses for a minute)" : "") + ".");
            if (rep.NetworkFixable) what.Add("- Recreate the service that publishes the port; if it still does not answer, stop Garsania, restart Docker's networking (the hns and docker services) and start Garsania again. Garsania is not available for a few minutes.");
            if (MessageBox.Show(this, "Fix the Garsania ports?\r\n\r\n" + string.Join("\r\n", what.ToArray()), "Fix the Garsania ports", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) RunFixPorts();
        }

        private void RunFixPorts()
        {
            if (_op != null && _op.Running) return;
            // Not cancelable. The step callback maps each PortFixStep to its index in
            // PortRepair.StepTitles.
            BeginOp("ports", "Fixing the Garsania ports", "Turning Docker's Windows Firewall rules on again and making Docker publish its ports again.", "Fixing", new StepList(PortRepair.StepTitles), new StepKind[4], new[] { "netsh advfirewall firewall set rule", "docker-compose up --force-recreate", "Stopping Garsania, restarting hns and docker, starting Garsania", "Connecting to each port" }, false, false, false, delegate (OpState op)
            {
                PortFixOutcome outcome = PortRepair.Run(new SystemPortHost(_host), new SystemPortRepairHost(_host, _log), _folder, _log, ms => Thread.Sleep(ms), (PortFixStep step, StepState state, string note) => op.Sink.Set((int)step, state, note), 90);
                // The new report and its time are stored, so the next status read shows it and
                // does not measure again for 30 s.
                _ports = outcome.After;
                _portsAt = DateTime.UtcNow;
                return ResultModel.FromPorts(outcome);
            }, RunFixPorts);
        }

        private void ConfirmStop()
        {
            if (MessageBox.Show(this, "Stop Garsania?\r\n\r\nGarsania stops replicating until you start it again. Your data is kept.", "Stop Garsania", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) RunStop();
        }

        private void RunStop()
        {
            if (_op != null && _op.Running) return;
            // Stop has one step that the work sets itself, Running before ControlOps.Stop and Done
            // or Failed after it; it cannot be cancelled.
            BeginOp("stop", "Stopping Garsania", "Removing the containers. Your data is kept.", "Stopping", new StepList(new[] { "Stopping Garsania services" }), new StepKind[1], new[] { "docker-compose is stopping the services" }, false, false, false, delegate (OpState op)
            {
                op.Sink.Set(0, StepState.Running, "");
                ControlOutcome outcome = ControlOps.Stop(new ControlRun { Folder = _folder, Host = _host, Log = _log, Ctl = op.Ctl });
                op.Sink.Set(0, outcome.Ok ? StepState.Done : StepState.Failed, "");
                return ResultModel.FromControl(outcome, "stop");
            }, RunStop);
        }

        private void ConfirmRestart()
        {
            if (MessageBox.Show(this, "Restart Garsania?\r\n\r\nGarsania is not available for a few minutes while it restarts.", "Restart Garsania", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) RunRestart();
        }

        /// <summary>
        /// Stops, then starts. The step list is the stop step followed by the start titles, and
        /// launchOffset 1 shifts the start's step reports past the stop step.
        /// </summary>
        private void RunRestart()
        {
            if (_op != null && _op.Running) return;
            List<string> plain = new List<string> { "Stopping Garsania services" };
            plain.AddRange(StepList.Titles);
            BeginOp("restart", "Restarting Garsania", "Stopping Garsania, then starting it again. This can take a few minutes.", "Restarting", new StepList(plain.ToArray()), new[] { StepKind.Plain, StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify }, new[] { "docker-compose is stopping the services", "Checking Docker and the compose file" }, false, false, true, delegate (OpState op)
            {
                op.Sink.Set(0, StepState.Running, "");
                ControlOutcome stop = ControlOps.Stop(new ControlRun { Folder = _folder, Host = _host, Log = _log, Ctl = op.Ctl });
                op.Sink.Set(0, stop.Ok ? StepState.Done : StepState.Failed, "");
                // A failed stop ends the restart without starting.
                if (!stop.Ok) return ResultModel.FromControl(stop, "restart");
                ControlOutcome start = ControlOps.Start(new ControlRun { Folder = _folder, Host = _host, Log = _log, Sink = op.Sink, Ctl = op.Ctl, Compose = LinuxHost.StartOf(_host), PortProbe = Platform.IsLinux ? null : new SystemPortHost(_host) });
                // As after start, ports are measured again on the next status read.
                _portsDue = true;
                return ResultModel.FromControl(start, "restart");
            }, RunRestart, 1);
        }

        // Update.

        private string InstalledVersionText()
        {
            // The listing's installed version comes first, then the status version, else an empty
            // string, which the texts leave out.
            if (_listing != null && _listing.Installed != null) return _listing.Installed.Version.ToString();
            if (_status == null || _status.Version.Length <= 0) return "";
            return _status.Version;
        }

        /// <summary>
        /// Lists the offered updates on a thread-pool thread and maps the outcome to an UpState:
        /// Offered or UpToDate, Maintenance, Unreachable or Error. The result is applied on the UI
        /// thread.
        /// </summary>
        private void LoadUpdates()
        {
            if (_upLoading) return;
            _upLoading = true;
            _upState = UpState.Loading;
            ApplyUpdateState();
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpState state;
                UpdateListing listing = null;
                string msg = "";
                string hint = "";
                try
                {
                    listing = UpdateFlow.List(new UpdateOptions { InstallFolder = _folder }, _log, Platform.IsLinux ? (IUpdateHost)new LinuxHost() : new SystemUpdateHost(), new WebUpdateHttp(), true);
                    state = listing.Offered.Count > 0 ? UpState.Offered : UpState.UpToDate;
                }
                catch (UpdateMaintenanceException ex)
                {
                    state = UpState.Maintenance;
                    msg = ex.Message;
                    hint = ex.Hint;
                }
                catch (UpdateException ex)
                {
                    // The catalog error is recognised by reference to the shared
                    // UpdateErrors.CatalogUnreachable instance.
                    state = ReferenceEquals(ex.Error, UpdateErrors.CatalogUnreachable) ? UpState.Unreachable : UpState.Error;
                    msg = ex.Message;
                    hint = ex.Hint;
                }
                catch (Exception ex)
                {
                    state = UpState.Error;
                    msg = ex.Message;
                }
                // Every check is logged with its state and any message.
                _log.Write("Update check: " + state + (msg.Length > 0 ? " (" + msg + ")" : ""));
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _upLoading = false;
                        _upLoaded = true;
                        _listing = listing;
                        _upState = state;
                        _upMessage = msg;
                        _upHint = hint;
                        ApplyUpdateState();
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Renders the Updates card from _upState, _listing and the pins, and places its controls.
        /// </summary>
        private void ApplyUpdateState()
        {
            string installed = InstalledVersionText();
            string title = "";
            string sub = "";
            bool offer = false;
            // again controls the Check again link; it is hidden while loading and before the first
            // check.
            bool again = true;
            switch (_upState)
            {
                case UpState.Loading:
                    title = "Checking for updates";
                    sub = "Asking the CALVEBEX update service which versions this server can move to.";
                    again = false;
                    break;
                case UpState.Offered:
                    offer = _listing != null && _listing.Offered.Count > 0;
                    title = "An update is available";
                    sub = (offer ? "Garsania " + _listing.Newest + " is ready" : "A newer version is ready") + (installed.Length > 0 ? ". You are on " + installed + "." : ".");
                    break;
                case UpState.UpToDate:
                    title = "Garsania is up to date";
                    sub = installed.Length > 0 ? "You are on " + installed + ", the newest version for this server." : "You have the newest version for this server.";
                    if (_listing != null && _listing.Skipped.Count > 0) sub += " A newer version exists, but Docker Hub has no Core Hub image of it for this server yet.";
                    break;
                case UpState.Maintenance:
                    title = "Updates are paused";
                    sub = (_upMessage.Length > 0 ? _upMessage : "The CALVEBEX update service is in maintenance.") + " Nothing was changed. Try again later.";
                    break;
                case UpState.Unreachable:
                    title = "Can't reach the update service";
                    sub = "Check that this server can reach the internet over HTTPS (port 443), or update from a file below.";
                    break;
                case UpState.Error:
                    title = "Updates are not available";
                    sub = _upMessage.Length > 0 ? _upMessage : "The installed version could not be read.";
                    break;
                default:
                    title = "Updates";
                    sub = "Checking for updates when you open this section.";
                    again = false;
                    break;
            }
            string corePin = CorePinnedVersion();
            // A pinned core row changes the card only once a listing has loaded: the title says
            // so, the version drop-down is hidden and the button updates the other services.
            bool corePinned = corePin.Length > 0 && (_upState == UpState.Offered || _upState == UpState.UpToDate);
            if (corePinned)
            {
                title = "Core Hub is pinned";
                sub = "Core Hub stays on " + corePin + ". Update moves the other services to their newest versions. To update Core Hub, unpin it in Advanced options.";
                offer = true;
            }
            else if (_upState == UpState.Offered || _upState == UpState.UpToDate)
            {
                // Without a core pin, any other pins are named after the subtitle.
                if (PinsSentence().Length > 0) sub = sub + " " + PinsSentence();
            }
            _upTitle.Text = title;
            _upSub.Text = sub;
            _upToLabel.Visible = offer && !corePinned;
            _upDrop.Visible = offer && !corePinned;
            _btnUpdate.Visible = offer;
            if (corePinned)
            {
                _btnUpdate.Text = "Update other services";
                _btnUpdate.FitToText(160);
                _btnUpdate.Location = new Point(Theme.P(24), Theme.P(112));
            }
            else if (offer)
            {
                // Offered versions newest first, the first marked (newest).
                _upVersions = _listing.Offered.OrderByDescending(v => v).ToList();
                List<string> items = new List<string>();
                for (int i = 0; i < _upVersions.Count; i++) items.Add(_upVersions[i] + (i == 0 ? "  (newest)" : ""));
                // The earlier selection is kept only while the number of versions is unchanged;
                // otherwise the newest is selected.
                int selected = _upDrop.Count == items.Count ? _upDrop.SelectedIndex : 0;
                _upDrop.SetItems(items, selected);
                UpdateButtonText();
            }
            _upAgain.Visible = again;
            // Error states say Try again, the others Check again.
            _upAgain.Text = _upState == UpState.Unreachable || _upState == UpState.Error || _upState == UpState.Maintenance ? "Try again" : "Check again";
            _upAgain.FitToText();
            // The link sits at 160 dp when the update row is shown, 152 dp otherwise.
            _upAgain.Top = Theme.P(offer ? 160 : 152);
            _upCard.Height = Theme.P(196);
            // OfflineSupport decides from the build whether a file update is possible; the note
            // explains when it is not.
            bool offline = OfflineSupport.Supported(UpdateBuild());
            _btnUpdateFile.Enabled = offline;
            _upFileNote.Text = offline ? "" : "Updating from a file needs Windows Server 2022 or later. Use the online update on Windows Server 2019.";
        }

        private int UpdateBuild()
        {
            // A positive override, set by the preview, replaces the build read from the system.
            if (_buildOverride <= 0) return Os.Build();
            return _buildOverride;
        }

        private GsVersion SelectedVersion()
        {
            // Null when the drop-down index is outside the version list.
            int i = _upDrop.SelectedIndex;
            if (i < 0 || i >= _upVersions.Count) return null;
            return _upVersions[i];
        }

        private string CorePinnedVersion()
        {
            // The pinned version of the core service, matched by service name among the listing's
            // pins; empty without a listing, a core service or a pin for it.
            if (_listing == null || _listing.Installed == null || _listing.Installed.CoreHub == null) return "";
            string service = _listing.Installed.CoreHub.Service;
            PinEntry pin = _listing.Pins.FirstOrDefault(x => x.Service == service);
            if (pin == null) return "";
            return pin.Version;
        }

        /// <summary>
        /// Names at most three pins: with five it lists three and adds and 2 more. Empty without
        /// pins.
        /// </summary>
        private string PinsSentence()
        {
            if (_listing == null || _listing.Pins.Count == 0) return "";
            List<string> pins = _listing.Pins.Select(p => p.Service + " " + p.Version).ToList();
            return "Pinned and left as they are: " + string.Join(", ", pins.Take(3)) + (pins.Count > 3 ? " and " + (pins.Count - 3) + " more" : "") + ".";
        }

        /// <summary>
        /// The button text follows the chosen version, and the button is placed 16 dp right of the
        /// drop-down.
        /// </summary>
        private void UpdateButtonText()
        {
            GsVersion v = SelectedVersion();
            _btnUpdate.Text = v != null ? "Update to " + v : "Update";
            _btnUpdate.FitToText(130);
            _btnUpdate.Location = new Point(_upDrop.Right + Theme.P(16), Theme.P(112));
        }

        private void ConfirmUpdate()
        {
            if (_op != null && _op.Running) return;
            string corePin = CorePinnedVersion();
            // With a pinned core there is no version to choose: after a Yes, RunUpdate gets no
            // version and updates the services that are not pinned.
            if (corePin.Length > 0)
            {
                string pinnedText = "Update the services that are not pinned?\r\n\r\nCore Hub stays on " + corePin + ". " + PinsSentence() + "\r\n\r\nThe updated services restart, so Garsania is not available for a few minutes.";
                if (MessageBox.Show(this, pinnedText, "Update Garsania", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                RunUpdate(null, "");
                return;
            }
            // Otherwise a chosen version is needed, and the question names both versions, the
            // warning and any pins.
            GsVersion version = SelectedVersion();
            if (version == null) return;
            string installed = InstalledVersionText();
            string text = "Update Garsania" + (installed.Length > 0 ? " from " + installed : "") + " to " + version + "?\r\n\r\n" + UpdateWarning + (PinsSentence().Length > 0 ? "\r\n\r\n" + PinsSentence() : "");
            if (MessageBox.Show(this, text, "Update Garsania", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunUpdate(version, "");
        }

        /// <summary>
        /// Picks an update package file and, after a Yes, runs the update from it.
        /// </summary>
        private void ChooseUpdateFile()
        {
            if (_op != null && _op.Running) return;
            string package;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Choose the update package";
                dlg.Filter = "Garsania update package (garsania-update-windows-amd64-*.tar.gz)|garsania-update-windows*.tar.gz|All files (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                package = dlg.FileName;
            }
            string text = "Update Garsania from the package " + Path.GetFileName(package) + "?\r\n\r\n" + UpdateWarning + "\r\n\r\nPinned services are left as they are.";
            if (MessageBox.Show(this, text, "Update Garsania", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunUpdate(null, package);
        }

        /// <summary>
        /// Runs an online or file update as an update operation; from a file the first step reports
        /// bytes and the list counts file bytes.
        /// </summary>
        private void RunUpdate(GsVersion version, string package)
        {
            bool fromFile = !string.IsNullOrEmpty(package);
            StepKind[] kinds = fromFile
                ? new[] { StepKind.Bytes, StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify }
                : new[] { StepKind.Plain, StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify };
            string sub = fromFile
                ? "Updating from " + Path.GetFileName(package) + ". Keep this window open; Garsania restarts when the new images are loaded."
                : (version != null ? "Updating to " + version + "." : "Updating the services that are not pinned.") + " Keep this window open; Garsania restarts when the new images are ready.";
            BeginOp("update", "Updating Garsania", sub, "Updating", UpdateSteps.NewList(fromFile), kinds, new[] { null, "Saving the compose file and .env" }, fromFile, false, true, delegate (OpState op)
            {
                Logger log = new Logger(UpdatePaths.UpdateLog, "iso");
                // Channel ga, the chosen version or empty, and the package path or empty.
                UpdateOutcome o = UpdateFlow.Execute(new UpdateOptions { InstallFolder = _folder, Channel = "ga", Version = version != null ? version.ToString() : "", PackagePath = package ?? "" }, op.Sink, op.Ctl, log);
                return ResultModel.FromUpdate(o, UpdatePaths.UpdateLog);
            }, delegate { RunUpdate(version, package); });
        }

        // Support logs.

        private void ApplySupportEnabled()
        {
            // Does nothing before the Support view is built. Three modes: keep local (no upload,
            // so every field and the legacy box are disabled), voucher, and legacy ticket and
            // e-mail.
            if (_supTicket == null) return;
            bool upload = !_supLocalOnly;
            bool voucherOn = upload && !_supLegacyOn;
            bool legacyOn = upload && _supLegacyOn;
            // Voucher and ticket fields share one place, so the legacy box decides which set is
            // visible; local-only only enables or disables them.
            _supVoucher.Visible = _supVoucherLabel.Visible = _supVoucherHelp.Visible = !_supLegacyOn;
            _supTicket.Visible = _supTicketLabel.Visible = _supEmail.Visible = _supEmailLabel.Visible = _supLegacyOn;
            _supVoucher.Enabled = voucherOn;
            _supTicket.Enabled = legacyOn;
            _supEmail.Enabled = legacyOn;
            _supLegacy.Enabled = upload;
            foreach (GsLabel l in new[] { _supVoucherLabel, _supVoucherHelp })
            {
                l.ForeColor = voucherOn ? Theme.Muted : Theme.Disabled;
                l.Invalidate();
            }
            foreach (GsLabel l in new[] { _supTicketLabel, _supEmailLabel })
            {
                l.ForeColor = legacyOn ? Theme.Muted : Theme.Disabled;
                l.Invalidate();
            }
            _supNote.Text = _supLegacyOn
                ? "Legacy upload: the bundle goes to the CALVEBEX upload area with the ticket number and the e-mail address of the ticket. Passwords and keys are removed from the files first. Leave both empty to keep the bundle here."
                : "With a voucher the bundle is uploaded into your support ticket. Passwords and keys are removed from the files first. Leave the voucher empty to keep the bundle here.";
            _supNote.Invalidate();
        }

        /// <summary>
        /// Trims, treats null as empty, parses with the invariant culture and checks an inclusive
        /// range: ' 7 ' with 1 to 30 gives true, '31' gives false.
        /// </summary>
        private static bool ParseInt(string s, int min, int max, out int n)
        {
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= min && n <= max;
        }

        /// <summary>
        /// Validates the Support form and builds the request, or marks the first bad field and
        /// returns null.
        /// </summary>
        private SupportRequest BuildSupportRequest()
        {
            _supErr.Text = "";
            foreach (GsField f in new[] { _supDays, _supMax, _supVoucher, _supTicket, _supEmail })
            {
                f.Invalid = false;
                f.Invalidate();
            }
            int days, maxMb;
            if (!ParseInt(_supDaysText, 1, 30, out days))
            {
                Problem(_supDays, "Days of logs must be a number from 1 to 30.");
                return null;
            }
            if (!ParseInt(_supMaxText, 1, 100000, out maxMb))
            {
                Problem(_supMax, "The size limit must be a number of MB, 1 or more.");
                return null;
            }
            SupportRequest req = new SupportRequest { LocalOnly = _supLocalOnly };
            if (Platform.IsLinux) req.Bundle.Host = new LinuxHost();
            req.Bundle.Days = days;
            // Megabytes to bytes in long arithmetic: 1024 MB gives 1,073,741,824 bytes; the
            // allowed 100000 MB would not fit in an int.
            req.Bundle.MaxBytes = maxMb * 1024L * 1024L;
            // The install folder is added only when a compose file is found there.
            if (ControlPaths.FindCompose(_folder) != null) req.Bundle.InstallDir = _folder;
            if (!_supLocalOnly && !_supLegacyOn)
            {
                // The voucher is optional: empty sends none. A valid one is written back in its
                // normalized form.
                if (_supVoucherText.Trim().Length > 0)
                {
                    string voucher, problem;
                    if (!SupportValidation.Voucher(_supVoucherText, out voucher, out problem))
                    {
                        Problem(_supVoucher, problem);
                        return null;
                    }
                    req.Voucher = voucher;
                    if (_supVoucher.Value != voucher) _supVoucher.Value = voucher;
                }
            }
            else if (!_supLocalOnly)
            {
                bool hasTicket = _supTicketText.Trim().Length > 0;
                bool hasEmail = _supEmailText.Trim().Length > 0;
                // If either legacy field has text both are validated; both empty sends no ticket
                // and no e-mail.
                if (hasTicket || hasEmail)
                {
                    string ticket, email, problem;
                    if (!SupportValidation.Ticket(_supTicketText, out ticket, out problem))
                    {
                        Problem(_supTicket, problem);
                        return null;
                    }
                    if (!SupportValidation.Email(_supEmailText, out email, out problem))
                    {
                        Problem(_supEmail, problem);
                        return null;
                    }
                    req.Ticket = ticket;
                    req.Email = email;
                }
            }
            return req;
        }

        /// <summary>
        /// Marks the field, shows the text and puts the cursor in the field.
        /// </summary>
        private void Problem(GsField field, string text)
        {
            field.Invalid = true;
            field.Invalidate();
            _supErr.Text = text;
            field.Input.Focus();
        }

        /// <summary>
        /// Collects the support bundle as a cancelable operation in which every step reports bytes
        /// and the list is compact. op.Cts.Token is passed to SupportSession.Run, so StopOp's token
        /// cancel reaches it.
        /// </summary>
        private void StartCollect()
        {
            if (_op != null && _op.Running) return;
            SupportRequest req = BuildSupportRequest();
            if (req == null) return;
            StepKind[] kinds = new StepKind[SupportSteps.Titles.Length];
            for (int i = 0; i < kinds.Length; i++) kinds[i] = StepKind.Bytes;
            BeginOp("collect", "Collecting logs", req.WantsUpload ? "Collecting the logs, then uploading them to your support ticket. This can take several minutes." : "Collecting the logs into one file. This can take several minutes.", "Collecting logs", SupportSteps.NewList(), kinds, null, true, true, true, delegate (OpState op)
            {
                return ResultModel.FromSupport(SupportSession.Run(req, op.Sink, op.Cts.Token), req);
            }, StartCollect);
        }

        // Settings.

        private string EnvFilePath()
        {
            // Null when the folder has no compose file.
            string compose = ControlPaths.FindCompose(_folder);
            if (compose == null) return null;
            return ControlPaths.EnvFile(compose);
        }

        /// <summary>
        /// Reads the proxy settings once, on the first visit to Settings; a set _setLoaded prevents
        /// later reads. Without a compose file the fields start empty.
        /// </summary>
        private void LoadSettings()
        {
            if (_preview || _setLoaded != null || _setHttp == null) return;
            string env = EnvFilePath();
            _setLoaded = env != null ? ControlEnv.Read(env) : new ProxySettings();
            _setHttp.Value = _setLoaded.Http;
            _setHttps.Value = _setLoaded.Https;
            ApplySettingsState();
        }

        private void ApplySettingsState()
        {
            if (_setHttp == null) return;
            // Preview counts as installed, so the sample screen has enabled fields.
            bool installed = EnvFilePath() != null || _preview;
            _setHttp.Enabled = installed;
            _setHttps.Enabled = installed;
            _btnSave.Enabled = installed;
            // Restart is offered only after a save and only while Garsania runs, because a stopped
            // platform picks up the proxy when it next starts.
            _btnRestartNow.Visible = _setSavedOnce && IsUp(_status);
            if (!installed)
            {
                _setSaved.Text = "Garsania is not installed in this folder.";
                return;
            }
            if (_setSavedOnce)
            {
                _setSaved.Text = IsUp(_status) ? "Saved. Garsania needs a restart to use the new proxy." : "Saved. The new proxy is used the next time Garsania starts.";
                return;
            }
            _setSaved.Text = "";
        }

        /// <summary>
        /// Validates both proxy fields, writes them to the file EnvFilePath returns and shows the
        /// saved state; each check stops at the first problem with that field marked and focused.
        /// </summary>
        private void SaveSettings()
        {
            _setErr.Text = "";
            foreach (GsField f in new[] { _setHttp, _setHttps })
            {
                f.Invalid = false;
                f.Invalidate();
            }
            string http, https, problem;
            if (!ControlEnv.ValidateProxy(_setHttpText, out http, out problem))
            {
                _setHttp.Invalid = true;
                _setHttp.Invalidate();
                _setErr.Text = "HTTP proxy: " + problem;
                _setHttp.Input.Focus();
                return;
            }
            if (!ControlEnv.ValidateProxy(_setHttpsText, out https, out problem))
            {
                _setHttps.Invalid = true;
                _setHttps.Invalidate();
                _setErr.Text = "HTTPS proxy: " + problem;
                _setHttps.Input.Focus();
                return;
            }
            string env = EnvFilePath();
            if (env == null)
            {
                _setErr.Text = "Garsania is not installed in this folder.";
                return;
            }
            try
            {
                ControlEnv.Write(env, new ProxySettings { Http = http, Https = https });
            }
            catch (Exception ex)
            {
                // A write failure is logged and shown, and nothing else changes.
                _log.Write("could not save " + env + ": " + ex.Message);
                _setErr.Text = "The settings could not be saved: " + ex.Message;
                return;
            }
            // The log records only whether each proxy is set, not its value.
            _log.Write("Proxy settings saved to " + env + " (PROXY_HTTP " + (http.Length > 0 ? "set" : "empty") + ", PROXY_HTTPS " + (https.Length > 0 ? "set" : "empty") + ").");
            // The validated values replace the field texts and the loaded copy.
            _setLoaded = new ProxySettings { Http = http, Https = https };
            _setHttp.Value = http;
            _setHttps.Value = https;
            _setSavedOnce = true;
            ApplySettingsState();
        }
    }
}
