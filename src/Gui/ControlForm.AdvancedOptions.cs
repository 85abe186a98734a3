/*
 * Builds and drives the Advanced options sub-view of the Update tab. It has a card for the core
 * service, with a version drop-down and Pin, Unpin and Update buttons, and a scrolling list with
 * one row for each other service. LoadAdvanced reads the overview and then each changeable
 * service's versions on a thread-pool thread, and posts every result back into _adv and _advTags,
 * after which ApplyAdvanced rebuilds the card and the rows. The user's picks are kept by service
 * name in _advSel, so every rebuild selects them again. Pin and update actions go through
 * StartTarget, which resolves a plan off the UI thread, asks in ConfirmTarget and runs it as an
 * update operation through BeginOp; Unpin writes at once and reloads.
 */
namespace Garsania.Setup.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;
    using Garsania.Setup.Core;

    public sealed partial class ControlForm
    {
        // The Update tab's two sub-views: Updates and Advanced options.

        private GsTabs NewSubTabs(Control parent)
        {
            GsTabs tabs = new GsTabs { Bounds = R(32, 0, 696, 34), AccessibleName = "Update options" };
            tabs.SetItems(new[] { "Updates", "Advanced options" });
            // The Updates view and the Advanced view each get their own copy of this strip, and
            // each copy starts on _subTab, so a rebuild after a DPI change keeps the chosen
            // sub-view.
            tabs.Selected = _subTab;
            // The _syncingTabs check stops an echo: SetUpdateSub sets Selected on the other strip,
            // which raises that strip's SelectedChanged, and without the flag that would call
            // SetUpdateSub again.
            tabs.SelectedChanged += delegate { if (!_syncingTabs) SetUpdateSub(tabs.Selected); };
            parent.Controls.Add(tabs);
            return tabs;
        }

        /// <summary>
        /// Selects sub-view 0 (Updates) or 1 (Advanced) on both strips at once, switches the
        /// visible view and, when the Update tab is showing, starts the load that the new sub-view
        /// needs.
        /// </summary>
        private void SetUpdateSub(int index)
        {
            _subTab = index;
            _syncingTabs = true;
            try
            {
                if (_upTabs != null && _upTabs.Selected != index) _upTabs.Selected = index;
                if (_advTabs != null && _advTabs.Selected != index) _advTabs.Selected = index;
            }
            finally
            {
                _syncingTabs = false;
            }
            // During BuildUi the strips exist before both views are built; until both exist there
            // is nothing to show or load.
            if (_vUpdate == null || _vAdvanced == null) return;
            ApplyMode();
            // Loading waits until the Update tab is actually showing; OnTabChanged calls
            // LoadForSub again when that tab is opened.
            if (_tabs.Selected == 1) LoadForSub();
        }

        /// <summary>
        /// Starts at most one load per sub-view. Nothing happens in preview mode, while a load is
        /// running or once the data is loaded; OnOpFinished and Unpin clear the loaded flags to
        /// force a fresh read.
        /// </summary>
        private void LoadForSub()
        {
            if (_preview) return;
            if (_subTab == 1)
            {
                if (!_advLoaded && !_advLoading) LoadAdvanced();
            }
            else if (!_upLoaded && !_upLoading)
            {
                LoadUpdates();
            }
        }

        /// <summary>Advanced options.</summary>
        private void BuildAdvanced()
        {
            _vAdvanced = NewView();
            _advTabs = NewSubTabs(_vAdvanced);
            // BuildUi runs again after a DPI change, so the previous ToolTip is disposed before a
            // new one replaces it; the overview's disk and ports rows also put their tooltips on
            // this instance.
            if (_tip != null) _tip.Dispose();
            _tip = new ToolTip { ShowAlways = true };

            _advCoreCard = new CardPanel { Bounds = R(32, 44, 696, 124), TabStop = false };
            _vAdvanced.Controls.Add(_advCoreCard);
            _advCoreTitle = MakeLabel(_advCoreCard, "Core Hub", Theme.Font(12f, FontStyle.Regular, true), Theme.Ink, R(24, 10, 648, 26), ContentAlignment.MiddleLeft, true);
            _advCoreNote = MakeLabel(_advCoreCard, "", Theme.Small, Theme.Muted, R(24, 36, 648, 36), ContentAlignment.TopLeft, false, true);
            MakeLabel(_advCoreCard, "Version", Theme.Small, Theme.Muted, R(24, 76, 56, 36), ContentAlignment.MiddleLeft);
            _advCoreDrop = new GsDropDown { Bounds = R(82, 76, 198, 36), AccessibleName = "Core Hub version" };
            // A pick in the core drop-down is first recorded by OnDropChanged, which may also open
            // the version dialog, and then the whole core card is recomputed so the buttons follow
            // the new selection.
            _advCoreDrop.SelectionChanged += delegate
            {
                ServiceRow core = AdvCore();
                if (core != null) OnDropChanged(_advCoreDrop, core);
                ApplyAdvancedCore();
            };
            _advCoreCard.Controls.Add(_advCoreDrop);
            _btnPinCore = MakeButton(_advCoreCard, "Pin Core Hub...", false, delegate { OnPinCore(); }, 120);
            // The buttons share the drop-down's row: Pin and Unpin follow it with 12 dp gaps, and
            // Update is right-aligned so its right edge is at 672 dp, 24 dp inside the 696 dp
            // card.
            _btnPinCore.Location = new Point(_advCoreDrop.Right + Theme.P(12), Theme.P(76));
            _btnUnpinCore = MakeButton(_advCoreCard, "Unpin", false, delegate { OnUnpinCore(); }, 80);
            _btnUnpinCore.Location = new Point(_btnPinCore.Right + Theme.P(12), Theme.P(76));
            _btnUpdateCore = MakeButton(_advCoreCard, "Update Core Hub", false, delegate { OnUpdateCore(); }, 130);
            _btnUpdateCore.Location = new Point(Theme.P(672) - _btnUpdateCore.Width, Theme.P(76));
            _tip.SetToolTip(_btnPinCore, "Core Hub runs exactly this version, and updates leave it there until you unpin");
            _tip.SetToolTip(_btnUpdateCore, "Moves Core Hub to the newest version offered. The other services are not touched.");

            _advListCard = new CardPanel { Bounds = R(32, 180, 696, 250), TabStop = false };
            _vAdvanced.Controls.Add(_advListCard);
            string[] heads = { "Service", "Installed", "Pinned", "Version" };
            // Header x positions are 8 dp right of the row label positions in BuildAdvancedRows,
            // because the rows sit in _advList, which starts at x 8 in the card: the Installed
            // head at 170 lines up with the row label at 162.
            int[] xs = { 16, 170, 244, 320 };
            for (int i = 0; i < heads.Length; i++)
                _advHeads[i] = MakeLabel(_advListCard, heads[i], Theme.Small, Theme.Muted, R(xs[i], 6, 120, 22), ContentAlignment.MiddleLeft);
            _advStatus = MakeLabel(_advListCard, "", Theme.Small, Theme.Muted, R(400, 6, 190, 22), ContentAlignment.MiddleRight, true);
            // Refresh clears _advLoaded before loading; LoadAdvanced itself refuses only while a
            // load is running or in preview mode.
            _advRefresh = MakeLink(_advListCard, "Refresh", 0, 2, delegate { _advLoaded = false; LoadAdvanced(); });
            _advRefresh.Left = Theme.P(680) - _advRefresh.Width;
            // The list scrolls once its rows pass 208 dp: with rows 44 dp apart from 4 dp, four
            // rows end at 180 dp and a fifth at 224 dp.
            _advList = new Panel { Bounds = R(8, 32, 680, 208), BackColor = Theme.Panel, AutoScroll = true, TabStop = false };
            _advListCard.Controls.Add(_advList);
            // _advEmpty is created once per build, and BuildAdvancedRows keeps it when it clears
            // the list, changing only its text and visibility.
            _advEmpty = MakeLabel(_advList, "", Theme.Body, Theme.Muted, R(8, 8, 640, 48), ContentAlignment.TopLeft, false, true);
            _advFoot = MakeLabel(_vAdvanced, "A pinned service stays on its version when Garsania updates; unpin it to let it move. Not in a list: Other version... An older Core Hub gets its data folder copied first.", Theme.Small, Theme.Muted, R(32, 436, 696, 40), ContentAlignment.TopLeft, false, true);

            // Keyboard order runs from the sub-tabs through the core card to the list and Refresh.
            _advTabs.TabIndex = 0;
            _advCoreDrop.TabIndex = 1;
            _btnPinCore.TabIndex = 2;
            _btnUnpinCore.TabIndex = 3;
            _btnUpdateCore.TabIndex = 4;
            _advList.TabIndex = 5;
            _advRefresh.TabIndex = 6;
        }

        /// <summary>
        /// Queues an action on the UI thread. BeginInvoke throws InvalidOperationException when the
        /// form has no window handle, for example after it closed; the action is then dropped, so a
        /// late result from a worker is lost without a message.
        /// </summary>
        private void Post(Action action)
        {
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>Reads the installed services, then the versions of each service that can change.</summary>
        private void LoadAdvanced()
        {
            // The flag is set and the view redrawn on the UI thread before the worker starts, so a
            // second call returns at once and the status reads as loading.
            if (_advLoading || _preview) return;
            _advLoading = true;
            _advError = "";
            ApplyAdvanced();
            // The worker touches the form only through Post. BeginInvoke calls run in the order
            // they were queued, so the overview is applied first, then each service's versions,
            // and the call that clears _advLoading runs last.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string error = "";
                try
                {
                    // The build comes from SystemUpdateHost here, whereas StartTarget and
                    // LoadUpdates pick LinuxHost on Linux.
                    SystemUpdateHost host = new SystemUpdateHost();
                    WebUpdateHttp http = new WebUpdateHttp();
                    InstalledStack installed = InstalledStack.Locate(_folder, host.WindowsBuild());
                    AdvancedOverview overview = AdvancedUpdate.Overview(installed, "ga", http, _log, null);
                    Post(delegate
                    {
                        // A new overview clears _advTags, so every row shows Loading... until its
                        // versions arrive; _advSel is kept, so earlier picks are selected again
                        // while they are still listed.
                        _adv = overview;
                        _advTags.Clear();
                        ApplyAdvanced();
                    });
                    // Only rows marked CanChange get their versions read; the others never get an
                    // _advTags entry, so their drop-down stays on Loading... and disabled.
                    foreach (ServiceRow row in overview.Rows.Where(r => r.CanChange))
                    {
                        List<ServiceTag> tags = null;
                        // A failure for one service is logged and the loop goes on with the next
                        // one. The last argument is 80 for the core row and 60 for the others.
                        try { tags = AdvancedUpdate.Tags(installed, row.Service, "ga", http, _log, null, row.IsCoreHub ? 80 : 60); }
                        catch (UpdateException ex) { _log.Write("Versions of " + row.Service + ": " + ex.Error.CodeLine + " " + ex.Message); }
                        string service = row.Service;
                        // A failed read becomes an empty list, which FillDrop shows as No versions
                        // found followed by Other version..., so a version can still be typed.
                        List<ServiceTag> found = tags ?? new List<ServiceTag>();
                        Post(delegate
                        {
                            _advTags[service] = found;
                            ApplyAdvanced();
                        });
                    }
                }
                catch (UpdateException ex) { error = ex.Message; }
                catch (Exception ex) { error = ex.Message; _log.Write("Advanced options: " + ex); }
                // This post runs after success and after either kind of failure. The error text is
                // shown only where no overview exists; unexpected exceptions are also written to
                // the log with their full text.
                Post(delegate
                {
                    _advLoading = false;
                    _advLoaded = true;
                    _advError = error;
                    ApplyAdvanced();
                });
            });
        }

        /// <summary>
        /// The overview's core row, or null before the first overview has arrived.
        /// </summary>
        private ServiceRow AdvCore()
        {
            if (_adv == null) return null;
            return _adv.CoreHub;
        }

        /// <summary>
        /// Maps a drop-down index to a version. Any index past the listed versions yields null:
        /// with three versions index 3 is Other version...; with none, index 0 is No versions found
        /// and index 1 Other version...; a service without an entry is still loading. Callers treat
        /// null as no usable choice.
        /// </summary>
        private ServiceTag TagAt(string service, int index)
        {
            List<ServiceTag> tags;
            if (!_advTags.TryGetValue(service, out tags) || index < 0 || index >= tags.Count) return null;
            return tags[index];
        }

        private static string TagText(ServiceTag t)
        {
            List<string> marks = new List<string>();
            if (t.Latest) marks.Add("latest");
            if (t.Installed) marks.Add("installed");
            if (t.Pinned) marks.Add("pinned");
            if (t.Note.Length > 0 && t.Note != "pinned") marks.Add(t.Note);
            return t.Version + (marks.Count > 0 ? "  (" + string.Join(", ", marks) + ")" : "");
        }

        /// <summary>
        /// Fills a drop-down from _advTags and chooses what to select. Without an entry for the
        /// service its versions are still loading, so the drop-down shows Loading... and is
        /// disabled.
        /// </summary>
        private void FillDrop(GsDropDown drop, ServiceRow row)
        {
            List<ServiceTag> tags;
            if (!_advTags.TryGetValue(row.Service, out tags))
            {
                drop.SetItems(new[] { "Loading..." }, 0);
                drop.Enabled = false;
                return;
            }
            if (tags.Count == 0) tags = new List<ServiceTag>();
            int index = -1;
            string want;
            // Selection order: the user's earlier pick, then the pinned tag, then the latest tag
            // if it differs from the installed one and is not lower, then the installed tag, then
            // the first entry. With 1.4.2 (latest), 1.4.1 and 1.4.0 (installed) and no pick, 1.4.2
            // is selected; when latest and installed are the same tag, the installed step picks
            // it.
            if (_advSel.TryGetValue(row.Service, out want)) index = tags.FindIndex(t => t.Tag == want);
            if (index < 0 && row.Pinned) index = tags.FindIndex(t => t.Tag == row.Pin.Tag);
            if (index < 0) index = tags.FindIndex(t => t.Latest && t.Tag != row.InstalledTag && !PinGate.IsLower(t.Tag, row.InstalledTag, row.IsCoreHub));
            if (index < 0) index = tags.FindIndex(t => t.Installed);
            if (index < 0) index = 0;
            List<string> items = tags.Select(TagText).ToList();
            // The placeholder fills index 0 when no version is known, so Other version... is the
            // last entry in every case: at index tags.Count, or at 1 for an empty list.
            if (items.Count == 0) items.Add("No versions found");
            items.Add(OtherVersion);
            drop.SetItems(items, index);
            // Enabled for rows that can change; ApplyAdvancedCore also turns the core drop-down
            // off while busy.
            drop.Enabled = row.CanChange;
        }

        /// <summary>
        /// Handles a pick in any version drop-down. A listed version is remembered in _advSel under
        /// the service name. Other version... asks for a version; a typed one replaces any earlier
        /// typed entry at the top of the list in _advTags, unless it matches an existing tag or
        /// version, which is then chosen instead. Cancelling also refills, so the drop-down returns
        /// to its previous choice.
        /// </summary>
        private void OnDropChanged(GsDropDown drop, ServiceRow row)
        {
            List<ServiceTag> tags;
            if (!_advTags.TryGetValue(row.Service, out tags)) return;
            int index = drop.SelectedIndex;
            if (index >= 0 && index < tags.Count)
            {
                _advSel[row.Service] = tags[index].Tag;
                return;
            }
            // Math.Max(1, tags.Count) is the index of Other version...: 3 with three versions, 1
            // with none. Any other out-of-range index is the No versions found placeholder, which
            // is undone by refilling.
            if (index != Math.Max(1, tags.Count))
            {
                FillDrop(drop, row);
                return;
            }
            string typed = PromptVersion(row);
            if (typed != null)
            {
                // The typed entry lives in the list held by _advTags, so it stays until the next
                // load clears that dictionary.
                tags.RemoveAll(t => t.Note == "typed");
                ServiceTag match = tags.FirstOrDefault(t => t.Tag == typed || t.Version == typed);
                if (match == null)
                {
                    tags.Insert(0, new ServiceTag { Tag = typed, Version = typed, Note = "typed" });
                    match = tags[0];
                }
                _advSel[row.Service] = match.Tag;
            }
            FillDrop(drop, row);
        }

        private string PromptVersion(ServiceRow row)
        {
            using (Form dlg = new Form { Text = "Other version", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Theme.White, Font = Theme.Body, AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(Theme.P(460), Theme.P(176)) })
            {
                string question = row.IsCoreHub
                    ? "Core Hub version to use, for example 2.2.11.12, or a build such as 2.3.0.1.65607f29d2."
                    : "Version of " + row.Service + " to use, for example " + (row.InstalledVersion.Length > 0 ? row.InstalledVersion : "1.0.0") + ".";
                dlg.Controls.Add(new GsLabel { Text = question, Font = Theme.Body, ForeColor = Theme.Ink, Bounds = R(20, 16, 420, 44), Wrap = true });
                GsField box = new GsField { Bounds = R(20, 66, 420, 36), FieldName = "Version" };
                dlg.Controls.Add(box);
                dlg.Controls.Add(new GsLabel { Text = "Any published version works, older ones included. Docker Hub is asked whether it exists before anything changes.", Font = Theme.Small, ForeColor = Theme.Muted, Bounds = R(20, 108, 420, 20), Ellipsis = true });
                GsButton ok = new GsButton { Text = "Use this version", Primary = true, UseMnemonic = false, DialogResult = DialogResult.OK };
                ok.FitToText(140);
                GsButton cancel = new GsButton { Text = "Cancel", UseMnemonic = false, DialogResult = DialogResult.Cancel };
                cancel.FitToText(96);
                cancel.Location = new Point(Theme.P(440) - cancel.Width, Theme.P(130));
                ok.Location = new Point(cancel.Left - Theme.P(12) - ok.Width, Theme.P(130));
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // Focus moves to the input once the dialog is visible, so typing can start at once
                // and Enter accepts.
                dlg.Shown += delegate { box.Input.Focus(); };
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                string value = box.Value.Trim();
                return value.Length == 0 || value.IndexOfAny(new[] { ' ', '\t', '/', ':', '"' }) >= 0 ? null : value;
            }
        }

        /// <summary>
        /// The version under the drop-down's current index, or null for a placeholder, Other
        /// version... or a service still loading.
        /// </summary>
        private ServiceTag Chosen(GsDropDown drop, ServiceRow row)
        {
            return TagAt(row.Service, drop.SelectedIndex);
        }

        /// <summary>
        /// Recomputes the whole Advanced view from fields: status text, core card and all service
        /// rows. A running load outranks busy in the status text, and Refresh is off during either.
        /// </summary>
        private void ApplyAdvanced()
        {
            if (_vAdvanced == null) return;
            _advStatus.Text = _advLoading ? "Loading the versions..." : _advBusy ? "Checking..." : "";
            _advRefresh.Enabled = !_advLoading && !_advBusy;
            ApplyAdvancedCore();
            BuildAdvancedRows();
        }

        /// <summary>
        /// Updates the core card from _adv, _advTags and the busy state. Without a core row it
        /// shows loading, the load error or not installed, and disables or hides every control.
        /// </summary>
        private void ApplyAdvancedCore()
        {
            ServiceRow core = AdvCore();
            _advCoreTitle.Text = "Core Hub";
            if (core == null)
            {
                _advCoreNote.Text = _advLoading ? "Reading the services..." : _advError.Length > 0 ? _advError : "Garsania is not installed in this folder.";
                _advCoreDrop.SetItems(new[] { _advLoading ? "Loading..." : "-" }, 0);
                _advCoreDrop.Enabled = false;
                _btnPinCore.Enabled = false;
                _btnUnpinCore.Visible = false;
                _btnUpdateCore.Visible = false;
                return;
            }
            // The recommended version appears in the unpinned text and decides whether Update is
            // offered; while pinned, the note gives the pin's version, day and who set it instead.
            string recommended = _adv.Recommended;
            if (core.Pinned)
                _advCoreNote.Text = "Pinned to " + core.Pin.Version + (core.Pin.PinnedAt.Length > 0 ? " since " + PinDay(core.Pin) : "") + (core.Pin.PinnedBy.Length > 0 ? " by " + core.Pin.PinnedBy : "") + ". Updates leave Core Hub there until you unpin. Running " + core.InstalledVersion + ".";
            else
                _advCoreNote.Text = "Running " + core.InstalledVersion + (recommended.Length > 0 ? ". The recommended version is " + recommended + "." : ".") + " Pinning keeps Core Hub on the version you choose: updates skip it until you unpin.";
            // Refilling reselects the remembered pick, so the buttons below follow what the user
            // last chose.
            FillDrop(_advCoreDrop, core);
            ServiceTag sel = Chosen(_advCoreDrop, core);
            // Busy covers a target still being resolved and any running operation.
            bool busy = _advBusy || _op != null && _op.Running;
            // Pin needs a real version and, when the core row is already pinned, a tag other than
            // the pinned one; pinning the same tag again is not offered.
            _btnPinCore.Enabled = !busy && sel != null && (!core.Pinned || sel.Tag != core.Pin.Tag);
            _btnUnpinCore.Visible = core.Pinned;
            _btnUnpinCore.Enabled = !busy;
            // The core Update button appears only when nothing is pinned and the recommended
            // version is neither lower than nor equal to the running one; it compares versions,
            // while Pin compares tags.
            bool offerUpdate = !core.Pinned && recommended.Length > 0 && !PinGate.IsLower(recommended, core.InstalledVersion, true) && recommended != core.InstalledVersion;
            _btnUpdateCore.Visible = offerUpdate;
            _btnUpdateCore.Enabled = !busy;
            // Keeps FillDrop's own enabled state and adds the busy condition on top.
            _advCoreDrop.Enabled = !busy && _advCoreDrop.Enabled;
        }

        /// <summary>
        /// Formats the day a pin was set. The text is parsed with the invariant culture and
        /// RoundtripKind, so an ISO 8601 timestamp ending in Z is read as UTC, converted to local
        /// time and shown as yyyy-MM-dd; text that does not parse is shown unchanged.
        /// </summary>
        private static string PinDay(PinEntry p)
        {
            DateTime at;
            if (!DateTime.TryParse(p.PinnedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)) return p.PinnedAt;
            return at.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Builds one row per service other than Core Hub.</summary>
        private void BuildAdvancedRows()
        {
            _advList.SuspendLayout();
            // Every control but _advEmpty is removed and disposed, because rows are rebuilt on
            // each ApplyAdvanced; per-row state therefore lives in _advSel and _advTags, not in
            // the controls.
            foreach (Control c in _advList.Controls.Cast<Control>().Where(c => !ReferenceEquals(c, _advEmpty)).ToList()) { _advList.Controls.Remove(c); c.Dispose(); }
            _advRows.Clear();

            // The core row has its own card, so the list holds every other service.
            List<ServiceRow> components = _adv != null ? _adv.Rows.Where(r => !r.IsCoreHub).ToList() : new List<ServiceRow>();
            foreach (GsLabel l in _advHeads) l.Visible = components.Count > 0;
            _advEmpty.Visible = components.Count == 0;
            // Without an overview the text matches the core card's (loading, error or not
            // installed); with an overview but no other service it says there is none.
            if (components.Count == 0)
                _advEmpty.Text = _adv == null
                    ? (_advLoading ? "Reading the services..." : _advError.Length > 0 ? _advError : "Garsania is not installed in this folder.")
                    : "There is no other CALVEBEX service in the compose file.";
            // A catalog error after a finished load replaces the empty status text set by
            // ApplyAdvanced.
            if (_adv != null && _adv.CatalogError.Length > 0 && !_advLoading) _advStatus.Text = "The update service could not be reached";

            // Rows stack AdvRowH (44 dp) apart starting at 4 dp: the first at 4, the second at 48,
            // the third at 92.
            int y = 4;
            bool busy = _advBusy || _op != null && _op.Running;
            foreach (ServiceRow r in components)
            {
                AdvRow ar = new AdvRow { Row = r };
                _advRows.Add(ar);
                ar.Name = MakeLabel(_advList, r.Service, Theme.Strong, Theme.Ink, R(8, y, 148, AdvRowH), ContentAlignment.MiddleLeft, true);
                ar.Installed = MakeLabel(_advList, r.InstalledVersion, Theme.Body, Theme.Ink, R(162, y, 70, AdvRowH), ContentAlignment.MiddleLeft, true);
                ar.Pinned = MakeLabel(_advList, r.Pinned ? r.Pin.Version : "-", r.Pinned ? Theme.Strong : Theme.Body, r.Pinned ? Theme.RedDown : Theme.Muted, R(236, y, 70, AdvRowH), ContentAlignment.MiddleLeft, true);
                ar.Drop = new GsDropDown { Bounds = R(312, y + 4, 160, 36), AccessibleName = "Version of " + r.Service };
                _advList.Controls.Add(ar.Drop);
                ar.Pin = new GsButton { Text = "Pin", UseMnemonic = false };
                ar.Pin.FitToText(58);
                ar.Pin.Location = new Point(Theme.P(480), Theme.P(y + 4));
                _advList.Controls.Add(ar.Pin);
                ar.Update = new GsButton { Text = "Update", UseMnemonic = false };
                ar.Update.FitToText(72);
                // Update is placed after the wider of the Pin button and the width Unpin would
                // need (its text plus 32 dp), so it does not move when UpdateRowButtons switches
                // the text between Pin and Unpin.
                ar.Update.Location = new Point(Theme.P(484) + Math.Max(ar.Pin.Width, Theme.TextWidth("Unpin", Theme.Button) + Theme.P(32)) + Theme.P(4), Theme.P(y + 4));
                _advList.Controls.Add(ar.Update);
                ar.Name.AccessibleName = r.Service + ", " + r.KindText;
                // A local for this row, so each handler below acts on its own row.
                AdvRow captured = ar;
                FillDrop(ar.Drop, r);
                // A pick refreshes only this row's buttons instead of rebuilding the list; busy is
                // read again at that moment because it may have changed since the rows were built.
                ar.Drop.SelectionChanged += delegate { OnDropChanged(captured.Drop, captured.Row); UpdateRowButtons(captured, _advBusy || _op != null && _op.Running); };
                ar.Pin.Click += delegate { OnPinRow(captured); };
                ar.Update.Click += delegate { OnUpdateRow(captured); };
                UpdateRowButtons(ar, busy);
                if (r.Note.Length > 0) _tip.SetToolTip(ar.Name, r.Note);
                y += AdvRowH;
            }
            _advList.ResumeLayout(true);
        }

        /// <summary>Buttons for Pin and Update.</summary>
        private void UpdateRowButtons(AdvRow ar, bool busy)
        {
            // Sets a row's Pin and Update buttons from its chosen version.
            ServiceRow r = ar.Row;
            ServiceTag sel = Chosen(ar.Drop, r);
            // Pin becomes Unpin when the chosen version is the pinned one; choosing another
            // version while pinned turns it back into Pin, which then pins that version instead.
            bool isPinned = r.Pinned && sel != null && sel.Tag == r.Pin.Tag;
            ar.Pin.Text = isPinned ? "Unpin" : "Pin";
            ar.Pin.FitToText(58);
            ar.Pin.Enabled = !busy && r.CanChange && (isPinned || sel != null);
            // Update only moves forward: the chosen tag must differ from the installed one and not
            // be lower, and the row must not be pinned, so going to a lower version is done with
            // Pin. On 1.4.0 with 1.4.2 chosen Update is enabled; with 1.4.0 chosen it is not.
            bool differs = sel != null && sel.Tag != r.InstalledTag && !PinGate.IsLower(sel.Tag, r.InstalledTag, false);
            ar.Update.Enabled = !busy && r.CanChange && !r.Pinned && differs;
            // These buttons draw themselves, so they are invalidated after text and enabled
            // changes.
            ar.Update.Invalidate();
            ar.Pin.Invalidate();
            _tip.SetToolTip(ar.Pin, isPinned ? "Remove the pin: the next update moves " + r.Service + " again. No image changes now." : "Keep " + r.Service + " on the chosen version: updates skip it until you unpin");
            _tip.SetToolTip(ar.Update, r.Pinned ? r.Service + " is pinned: unpin it, or pin another version" : "Update only " + r.Service + " to the chosen version");
        }

        /// <summary>
        /// Pins the core row to the version chosen in its drop-down; without a real choice nothing
        /// happens.
        /// </summary>
        private void OnPinCore()
        {
            ServiceRow core = AdvCore();
            ServiceTag sel = core != null ? Chosen(_advCoreDrop, core) : null;
            if (sel == null) return;
            StartTarget(new UpdateTarget { Service = core.Service, Version = sel.Tag, Pin = true });
        }

        /// <summary>Update Core Hub.</summary>
        private void OnUpdateCore()
        {
            ServiceRow core = AdvCore();
            if (core == null) return;
            // An empty Version leaves the version to UpdateFlow.Resolve, whose plan ConfirmTarget
            // then shows.
            StartTarget(new UpdateTarget { Service = core.Service, Version = "", Pin = false });
        }

        private void OnUnpinCore()
        {
            ServiceRow core = AdvCore();
            // Uses the same Yes/No question as a service row, with the core card's title as its
            // label.
            if (core != null) Unpin(core.Service, "Core Hub");
        }

        /// <summary>
        /// The row's Pin button toggles: with the pinned version chosen it unpins, otherwise it
        /// pins the chosen version through StartTarget.
        /// </summary>
        private void OnPinRow(AdvRow ar)
        {
            ServiceTag sel = Chosen(ar.Drop, ar.Row);
            if (sel == null) return;
            if (ar.Row.Pinned && sel.Tag == ar.Row.Pin.Tag)
            {
                Unpin(ar.Row.Service, ar.Row.Service);
                return;
            }
            StartTarget(new UpdateTarget { Service = ar.Row.Service, Version = sel.Tag, Pin = true });
        }

        /// <summary>
        /// Updates just this service to the chosen version, without a pin.
        /// </summary>
        private void OnUpdateRow(AdvRow ar)
        {
            ServiceTag sel = Chosen(ar.Drop, ar.Row);
            if (sel == null) return;
            StartTarget(new UpdateTarget { Service = ar.Row.Service, Version = sel.Tag, Pin = false });
        }

        /// <summary>
        /// Removes a pin after a Yes/No question. It runs on the UI thread without BeginOp, because
        /// nothing changes now: the pin is dropped and the next update moves the service.
        /// </summary>
        private void Unpin(string service, string label)
        {
            if (_op != null && _op.Running) return;
            if (MessageBox.Show(this, "Unpin " + label + "?\r\n\r\nNothing changes now: the next update moves it like the other services.", "Unpin " + label, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
            try
            {
                InstalledStack installed = null;
                // A failure to locate the installed stack is ignored and null is passed on to
                // AdvancedUpdate.Unpin.
                try { installed = InstalledStack.Locate(_folder, UpdateBuild()); }
                catch (UpdateException) { }
                // Each removed pin is logged with the version it held.
                foreach (PinEntry p in AdvancedUpdate.Unpin(installed, service, null))
                    _log.Write("Unpinned " + p.Service + " (was " + p.Version + ").");
            }
            catch (UpdateException e)
            {
                // An UpdateException is shown with its code line, and nothing is reloaded.
                MessageBox.Show(this, e.Error.CodeLine + ": " + e.Message, "Garsania Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Both Update sub-views are marked stale, since the Updates view names the pins; only
            // the Advanced view is reloaded now, the Updates view on its next visit.
            _upLoaded = false;
            _advLoaded = false;
            LoadAdvanced();
        }

        /// <summary>
        /// Sets the busy flag and redraws, so every Pin and Update button reflects it.
        /// </summary>
        private void SetAdvancedBusy(bool busy)
        {
            _advBusy = busy;
            ApplyAdvanced();
        }

        /// <summary>
        /// Resolves a pin or single-service update without changing anything, then hands the plan
        /// to ConfirmTarget. Only one target is resolved at a time, and none while an operation
        /// runs.
        /// </summary>
        private void StartTarget(UpdateTarget target)
        {
            if (_advBusy || _op != null && _op.Running) return;
            SetAdvancedBusy(true);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateResolution res = null;
                string error = "";
                try
                {
                    // Resolve runs on a thread-pool thread; only its result or an error text
                    // travels back through Post.
                    res = UpdateFlow.Resolve(new UpdateOptions { InstallFolder = _folder, Target = target }, _log, Platform.IsLinux ? (IUpdateHost)new LinuxHost() : new SystemUpdateHost(), new WebUpdateHttp(), null);
                }
                catch (UpdateMaintenanceException m) { error = m.Error.CodeLine + ": " + m.Message + "\r\n\r\nNothing was changed. Try again later."; }
                catch (UpdateException u) { error = u.Error.CodeLine + ": " + u.Message + (u.Hint.Length > 0 ? "\r\n\r\n" + u.Hint : ""); }
                catch (Exception x) { error = x.Message; _log.Write("Advanced options: " + x); }
                // Back on the UI thread busy is cleared first, so the buttons come back whether or
                // not resolving failed. Maintenance errors add that nothing was changed; other
                // update errors append their hint when they have one.
                Post(delegate
                {
                    SetAdvancedBusy(false);
                    if (error.Length > 0)
                    {
                        MessageBox.Show(this, error, "Garsania Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    ConfirmTarget(target, res);
                });
            });
        }

        /// <summary>Asks for confirmation: the pin prompts for a pin, otherwise one update question.</summary>
        private void ConfirmTarget(UpdateTarget target, UpdateResolution res)
        {
            UpdatePlan plan = res.Plan;
            PinInfo pin = plan.Pin;
            PinAck acks = PinAck.None;
            // A plan with a persisting pin shows each prompt in turn with No as the default; the
            // first No cancels everything, and each Yes adds that prompt's acknowledgement flag to
            // acks, which RunTargeted passes on to Execute.
            if (pin != null && pin.Persist)
            {
                foreach (PinPrompt prompt in pin.Prompts)
                {
                    if (MessageBox.Show(this, prompt.Text, prompt.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    acks |= prompt.Ack;
                }
            }
            else
            {
                // The name falls back from the plan's pin info to the requested service name.
                string name = pin != null && pin.IsCoreHub ? "Core Hub" : pin != null ? pin.Service : target.Service;
                // A plan without changes stops with an information box, so no operation starts.
                if (!plan.HasChanges)
                {
                    MessageBox.Show(this, name + " is already up to date.", "Garsania Control", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Without pin info both versions in the question are left empty.
                string text = "Update " + name + " from " + (pin != null ? pin.InstalledVersion : "") + " to " + (pin != null ? pin.Version : "") + "?\r\n\r\n" + (pin != null && pin.IsCoreHub ? "Core Hub is restarted; the other services are not touched.\r\n\r\nDatabase migrations are one-way: after the update there is no way back to the previous version." : "Only " + name + " is restarted. Garsania keeps running.");
                if (MessageBox.Show(this, text, "Update " + name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            RunTargeted(target, res, acks);
        }

        /// <summary>Runs the pin or single-service update as an update operation.</summary>
        private void RunTargeted(UpdateTarget t, UpdateResolution res, PinAck acks)
        {
            // Runs with kind update, so OnOpFinished marks the update lists stale and Show details
            // opens the update log.
            PinInfo pin = res.Plan.Pin;
            string name = pin != null && pin.IsCoreHub ? "Core Hub" : pin != null ? pin.Service : t.Service;
            string title = (t.Pin ? "Pinning " : "Updating ") + name;
            string sub = (t.Pin ? "Pinning " + name + " to " + (pin != null ? pin.Version : t.Version) : "Updating " + name + " to " + (pin != null ? pin.Version : t.Version)) + ". Keep this window open; " + (pin != null && pin.IsCoreHub ? "Core Hub restarts" : "only " + name + " restarts") + " when the new image is ready.";
            // Five step kinds for the online step list built by UpdateSteps.NewList(false).
            StepKind[] kinds = { StepKind.Plain, StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify };
            // Cancelable, not from a file, not compact. Execute receives the already confirmed
            // resolution and the acknowledgements, and Try again reruns that same resolution
            // without asking again.
            BeginOp("update", title, sub, "Updating", UpdateSteps.NewList(false), kinds, new[] { null, "Saving the compose file and .env" }, false, false, true, delegate (OpState op)
                {
                    Logger log = new Logger(UpdatePaths.UpdateLog, "iso");
                    UpdateOutcome o = UpdateFlow.Execute(new UpdateOptions { InstallFolder = _folder, Target = t, Acks = acks },
                        op.Sink, op.Ctl, log, Platform.IsLinux ? (IUpdateHost)new LinuxHost() : new SystemUpdateHost(), new WebUpdateHttp(), res);
                    return ResultModel.FromUpdate(o, UpdatePaths.UpdateLog);
                }, delegate { RunTargeted(t, res, acks); });
        }
    }
}
