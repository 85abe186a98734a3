/*
 * Runs one update of an installed Garsania stack from start to finish and turns every way it can
 * end into an UpdateOutcome with an exit code. Execute calls Run, which goes through a fixed
 * order: locate the installation, take the lock and check Docker, resolve the plan, and return
 * early when there is nothing to do, on a dry run or when the user does not confirm. Otherwise it
 * enforces the pin acknowledgements, runs the read-only checks, backs up, pulls or loads the
 * images, starts the services and verifies them. Any failure is an exception, and Execute maps it
 * to Failed, Stopped or Maintenance. The fields _backupDir, _rewritten, _upStarted and _pinSaved
 * record how far the run got, so the rollback undoes only the steps that actually happened. Docker
 * Swarm and compose installations take separate branches, chosen by the Stack property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Garsania.Setup
{
    /// <summary>
    /// One update run: the lock, the checks, the plan, the backup, the images, the services,
    /// the verification, the rollback on failure and the exit code.
    /// </summary>
    internal sealed class UpdateRun
    {
        private readonly UpdateOptions _opt;
        private readonly IUpdateSink _sink;
        private readonly ProcControl _ctl;
        private readonly Logger _log;
        private readonly IUpdateHost _host;
        private readonly IUpdateHttp _http;
        /// <summary>
        /// True when a package path was given. It switches the run to verifying and loading the
        /// package instead of pulling, and adds --resolve-image never to a Swarm deploy.
        /// </summary>
        private readonly bool _offline;

        /// <summary>
        /// The single outcome that every exit path fills in and returns. It is filled step by step
        /// (From, Plan, BackupDir and so on), so a run that fails part-way still reports what was
        /// already known.
        /// </summary>
        private readonly UpdateOutcome _o = new UpdateOutcome();
        /// <summary>
        /// The step last reported through Step. The failure, stop and maintenance handlers mark
        /// this step as failed.
        /// </summary>
        private UpdateStep _cur;

        /// <summary>
        /// Set by Run in this order: installation, resolution, plan, lock. Later steps assume the
        /// earlier fields are already set.
        /// </summary>
        private InstalledStack _inst;
        private UpdateResolution _res;
        private UpdatePlan _plan;
        private UpdateLock _lock;

        /// <summary>
        /// Stays empty until Backup succeeds. RollBack treats an empty value as "there is no
        /// backup" and fails.
        /// </summary>
        private string _backupDir = "";
        /// <summary>
        /// Set before the compose file is written, so even a write that fails part-way leads Failed
        /// and Stopped into RollBack. It also makes RewriteCompose write at most once, although
        /// both PullImages and StartServices call it.
        /// </summary>
        private bool _rewritten;
        /// <summary>
        /// Set as soon as running containers may have changed: stopping Core Hub for the data copy,
        /// a stack deploy, or any compose up. RollBack restarts the old configuration only when it
        /// is set.
        /// </summary>
        private bool _upStarted;
        /// <summary>
        /// Built lazily by Env and then reused for every compose call of the run.
        /// </summary>
        private Dictionary<string, string> _env;
        /// <summary>
        /// Copy of the pin entry that SavePin replaced. Null means the service had no pin, and
        /// RevertPin then removes the pin instead of putting one back.
        /// </summary>
        private PinEntry _prevPin;
        /// <summary>
        /// RevertPin does nothing unless this is set, so a run that never wrote the pin file never
        /// touches it.
        /// </summary>
        private bool _pinSaved;
        /// <summary>
        /// Set only by CheckDataBackup, which runs only for a Core Hub downgrade. When it is
        /// non-null, StartServices stops Core Hub and copies its data before the services are
        /// started.
        /// </summary>
        private DataBackupPlan _dataPlan;

        public UpdateRun(UpdateOptions opt, IUpdateSink sink, ProcControl ctl, Logger log, IUpdateHost host, IUpdateHttp http)
        {
            _opt = opt; _sink = sink; _ctl = ctl; _log = log; _host = host; _http = http;
            // Offline is decided once, from the options, and every later branch reads this field.
            _offline = !string.IsNullOrWhiteSpace(opt.PackagePath);
        }

        /// <summary>
        /// Every message goes both to the log file and to the sink, so the UI and the log show the
        /// same text.
        /// </summary>
        private void Say(string m) { _log.Write(m); _sink.Log(m); }

        /// <summary>
        /// Non-null only when the host implements IStackUpdateHost and reports Swarm mode. It is
        /// evaluated again on each access, and every Swarm branch in this class tests it.
        /// </summary>
        private IStackUpdateHost Stack { get { var s = _host as IStackUpdateHost; return s != null && s.IsSwarm ? s : null; } }
        /// <summary>
        /// Fallback names used only in messages, for hosts that do not supply their own wording.
        /// </summary>
        private string ComposeName() { var l = _host as IComposeLabel; return l == null ? "docker-compose" : l.ComposeLabel(); }
        private string Engine() { var w = _host as IEngineWords; return w == null ? (Platform.IsLinux ? "Docker daemon" : "docker service") : w.Engine(); }

        /// <summary>
        /// Records the current step before notifying the sink, so a later failure is attributed to
        /// this step.
        /// </summary>
        private void Step(UpdateStep s, StepState st, string note)
        {
            _cur = s;
            _sink.StepChanged(s, st, note);
        }

        /// <summary>
        /// Without a ProcControl the run can never be cancelled.
        /// </summary>
        private bool Cancelled { get { return _ctl != null && _ctl.Cancelled; } }

        /// <summary>
        /// The exception thrown here is caught in Execute and becomes the Stopped outcome,
        /// including a rollback when the compose file was already written.
        /// </summary>
        private void CheckCancel()
        {
            if (Cancelled) throw new OperationCanceledException();
        }

        // ------------- entry point -------------

        public UpdateOutcome Execute(UpdateResolution pre)
        {
            // Set before Run starts, so every outcome carries it, including a failure in the first
            // check.
            _o.Offline = _offline;
            // Cancellation, maintenance and update errors each get their own outcome. Any other
            // exception is wrapped as Unexpected and goes through Failed, so it also rolls back
            // and reverts the pin.
            try { return Run(pre); }
            catch (OperationCanceledException) { return Stopped(); }
            catch (UpdateMaintenanceException m) { return Maintenance(m); }
            catch (UpdateException e) { return Failed(e); }
            catch (Exception e) { return Failed(new UpdateException(UpdateErrors.Unexpected, "Unexpected error: " + e.Message, null, e)); }
            finally
            {
                // The lock is released on every exit, including the early returns. It is null on a
                // dry run, which never takes it.
                if (_lock != null) { _lock.Dispose(); _lock = null; }
            }
        }

        private UpdateOutcome Run(UpdateResolution pre)
        {
            Step(UpdateStep.Check, StepState.Running, "");
            Say("Update (" + (_offline ? "offline, package '" + _opt.PackagePath + "'" : "online, channel " + _opt.Channel)
                + (_opt.DryRun ? ", dry run" : "") + ")");

            // Installation, package check for an offline run, the lock and Docker.
            _inst = pre != null ? pre.Installed : InstalledStack.Locate(_opt.InstallFolder, _host.WindowsBuild());
            Say("Installed: Garsania " + (_inst.Version + " (" + _inst.Variant + " from the " + _inst.VariantSource + "), compose file " + _inst.ComposeFile));
            // Recorded before any check that can fail, so a failed outcome still names the
            // installed version.
            _o.From = _inst.Version;
            // The offline support check runs even on a dry run, so an unsupported package is
            // reported before anything else.
            if (_offline) UpdateResolver.CheckOfflineSupported(_inst, _host.WindowsBuild());

            // A dry run takes no lock and does not require Docker, which keeps it read-only and
            // runnable alongside a real update.
            if (!_opt.DryRun)
            {
                // TryAcquire returns null when the lock file is already in use, and that case
                // becomes AlreadyRunning.
                _lock = UpdateLock.TryAcquire(UpdatePaths.LockFile);
                if (_lock == null)
                    throw new UpdateException(UpdateErrors.AlreadyRunning,
                        "Another update is running on this computer (" + UpdatePaths.LockFile + " is in use). " +
                        "An update started from the Garsania UI (the conductor) is not detected: do not run two updates at the same time. " +
                        "The conductor also recreates services by itself right after it starts (after a reboot, say), so before every " +
                        "docker compose up Garsania Control waits (up to 120 s) until the conductor has been running for 20 s and no " +
                        "container is being created, restarted or removed, and a up that fails because a container name is in use is tried again, twice at most.");
                if (!_host.DockerRunning())
                    throw new UpdateException(UpdateErrors.DockerNotRunning, "The " + Engine() + " is not running" + (Platform.IsLinux ? " (or this user cannot reach it)." : "."));
                // On Swarm a non-empty StackProblem text is the error itself. A compose
                // installation instead only needs a compose executable to be found.
                if (Stack != null)
                {
                    // The engine is up; check what the stack itself needs.
                    string sp = Stack.StackProblem();
                    if (sp.Length > 0) throw new UpdateException(UpdateErrors.DockerNotRunning, sp);
                }
                else if (_host.ComposeExe() == null)
                    throw new UpdateException(UpdateErrors.DockerNotRunning,
                        Platform.IsLinux ? "Docker Compose is not installed (neither the docker compose plugin nor docker-compose was found)." : "docker-compose is not installed.");
            }
            // The first point where a user stop takes effect. Nothing has been written yet, so
            // Stopped has nothing to roll back.
            CheckCancel();

            // Resolve the plan now so an error in it is reported before any image work starts.
            _res = pre ?? UpdateFlow.ResolveFor(_inst, _opt, _log, _host, _http, _sink);
            // The plan is kept on the outcome even when the run ends early, so callers can show
            // it.
            _plan = _res.Plan;
            _o.Plan = _plan;
            var cc = _plan.CoreHubChange;
            // To stays null when Core Hub does not change. Succeeded then reports that Core Hub
            // stays at the installed version.
            _o.To = cc != null ? GsVersion.FromTag(cc.NewTag) : null;
            _o.Warnings.AddRange(_plan.Warnings);
            foreach (var c in _plan.Changes) Say("plan: " + c);
            // Each plan warning is both logged and sent to the sink one by one. The outcome gets
            // the whole list above.
            foreach (var w in _plan.Warnings) { Say("WARNING: " + w); _sink.Warning(w); }

            // Only a pin that is to be persisted counts as work on its own. A pin with Persist
            // false matters only through the image changes it causes.
            var isPin = _plan.Pin != null && _plan.Pin.Persist;
            // With no image change and no pin to write, the run ends with exit code 0 before any
            // confirmation or acknowledgement check.
            if (!_plan.HasChanges && !isPin)
            {
                Step(UpdateStep.Check, StepState.Done, "nothing to update");
                _o.Kind = UpdateKind.UpToDate;
                _o.ExitCode = 0;
                _o.Message = _plan.Pin != null
                    ? _plan.Pin.Service + " is up to date; no image changes."
                    : "Garsania " + _inst.Version + " is up to date; no image changes.";
                // Example: a pinned service "web" with tag "x" adds " Pinned and left as they are:
                // web <version of x>." to the message.
                if (_plan.Pinned.Count > 0)
                    _o.Message += " Pinned and left as they are: " + string.Join(", ", _plan.Pinned.Select(p => p.Service + " " + PinText.VersionOfTag(p.PinnedTag))) + ".";
                Say(_o.Message);
                return _o;
            }
            // The dry run returns after the up-to-date check, so it only ever reports a plan that
            // has changes or a pin.
            if (_opt.DryRun)
            {
                Step(UpdateStep.Check, StepState.Done, "dry run");
                _o.Kind = UpdateKind.Planned;
                _o.ExitCode = 0;
                _o.Message = "Dry run: " + (_plan.HasChanges ? (_plan.Changes.Count + " image(s) would change") : "no image would change")
                    + (isPin ? "; " + _plan.Pin.Service + " would be pinned to " + _plan.Pin.Tag : "") + "; nothing was changed.";
                return _o;
            }
            // A null Confirm callback means no question is asked. A refusal ends the run with exit
            // code 0 and nothing written.
            if (_opt.Confirm != null && !_opt.Confirm(_plan))
            {
                Step(UpdateStep.Check, StepState.Done, "not confirmed");
                _o.Kind = UpdateKind.Cancelled;
                _o.ExitCode = 0;
                _o.Message = (isPin ? "Pin" : "Update") + " cancelled; nothing was changed.";
                Say(_o.Message);
                return _o;
            }

            // The acknowledgements are enforced after the confirmation and before any write, so a
            // missing ack leaves both the files and the containers untouched.
            EnforceAcks();

            // A pin with nothing to pull writes the files and leaves the containers alone.
            if (!_plan.HasChanges)
            {
                // This pin-only path takes no backup and sets neither _rewritten nor _upStarted,
                // so only the pin file changes.
                SavePin();
                Step(UpdateStep.Check, StepState.Done, "pinned");
                return Succeeded();
            }

            // The disk, data and package checks all run before Backup, so a failure in any of them
            // leaves nothing to roll back.
            CheckDisk();
            if (_plan.DowngradesCoreHub) CheckDataBackup();
            // The offline package is read in full here, before any file is changed.
            if (_offline) VerifyPackage();
            CheckCancel();

            // --- everything above is read-only ---

            Step(UpdateStep.Check, StepState.Done, "");
            Backup(); // reversible step from here on
            // Saving the pin after the backup means that any later failure or stop reverts the pin
            // through RevertPin.
            if (isPin) SavePin();
            CheckCancel();

            // Each of the remaining steps throws on failure, so reaching Succeeded means the
            // images were pulled or loaded, the services were started and the stack was verified.
            if (_offline) LoadImages(); else PullImages();
            CheckCancel();
            StartServices();
            CheckCancel();
            VerifyStack();

            return Succeeded();
        }

        // ------------- preflight -------------

        private void CheckDisk()
        {
            string root = _host.DockerDataRoot();
            // A negative value means the free space is unknown, and the check below then lets the
            // run go on.
            long free = _host.FreeBytes(root);
            // A plan without a positive estimate falls back to the resolver's default download
            // size.
            long need = _plan.EstimatedBytes > 0 ? _plan.EstimatedBytes : UpdateResolver.DefaultDownloadBytes;
            Say("Free space on the " + (Platform.IsLinux ? "file system of the Docker data folder" : "Docker data drive") + " (" + root + "): " + (free >= 0 ? ByteFormat.Size(free) : "unknown") + "; this update needs about " + ByteFormat.Size(need));
            // Example: 2 GB free against about 3 GB needed throws LowDisk. With free space unknown
            // (negative), no error is raised.
            if (free >= 0 && free < need)
                throw new UpdateException(UpdateErrors.LowDisk,
                    "Only " + ByteFormat.Size(free) + " free on the " + (Platform.IsLinux ? "file system of " : "drive of ") + root + "; the update needs about " + ByteFormat.Size(need) + ".");
        }

        private void EnforceAcks()
        {
            var pin = _plan.Pin;
            if (pin == null) return;
            // MissingText returns the acknowledgements that are still missing as text. Empty means
            // every required ack was given.
            string m = pin.MissingText(_opt.Acks);
            // The mask below is non-zero when a required Downgrade or CorehubDowngrade ack is not
            // among the given acks. Example: a downgrade requiring the pin and Downgrade acks,
            // with only Downgrade given, gives zero and reaches the Downgrade error. With only the
            // pin ack given, the mask is non-zero and PinConfirmationRequired is thrown.
            if (m.Length == 0) return;

            // A pin that is no downgrade, or a missing Downgrade or CorehubDowngrade ack, needs the
            // confirmation that -y does not replace. A downgrade that has its own ack but lacks
            // the pin ack gets the Downgrade error below.
            if (!pin.IsDowngrade || (pin.Required & (PinAck.Downgrade | PinAck.CorehubDowngrade) & ~_opt.Acks) != 0)
                throw new UpdateException(UpdateErrors.PinConfirmationRequired,
                    "Pinning " + (pin.IsCoreHub ? "Core Hub" : pin.Service) + " to " + pin.Version + " needs your confirmation: give " + m +
                    ". The console asks when it runs interactively; -y does not replace it.");

            // The hint tells the user to add the missing acks, or to pin a newer version.
            throw new UpdateException(UpdateErrors.Downgrade,
                (pin.IsCoreHub ? "Core Hub" : pin.Service) + " would go back from " + pin.InstalledVersion + " to " + pin.Version + ", an older version, which needs " + m + " as well." +
                (pin.IsCoreHub ? " Core Hub's data migration is one-way and its data folder is backed up first." : ""),
                "Read the warning above, then add " + m + " to go back to " + pin.Version + " (an update itself never goes back), or pin a newer version.");
        }

        private void SavePin()
        {
            var pin = _plan.Pin;
            // The pin set is opened fresh from the configured pin file each time, both here and in
            // RevertPin.
            var set = PinSet.Open(_opt.Pins);
            var prev = set.Get(pin.Service);
            // The previous entry is copied field by field, so RevertPin can write back exactly
            // what was there before Set replaced it.
            _prevPin = prev == null ? null : new PinEntry
            {
                Service = prev.Service,
                Image = prev.Image,
                Tag = prev.Tag,
                Version = prev.Version,
                PinnedAt = prev.PinnedAt,
                PinnedBy = prev.PinnedBy
            };
            // PinnedBy falls back to PinSet.Who() when the option is empty. The pin time comes
            // from the host clock.
            set.Set(pin.Service, pin.Repo, pin.Tag, string.IsNullOrEmpty(_opt.PinnedBy) ? PinSet.Who() : _opt.PinnedBy, _host.UtcNow);
            set.Commit();
            // From here on, a failure or a stop puts this pin back.
            _pinSaved = true;
            _o.PinWritten = true;
            Say("Pinned " + pin.Service + " to " + pin.Tag + " (" + set.Location + ")");
        }

        private void RevertPin()
        {
            if (!_pinSaved) return;
            // Cleared before the attempt, so the pin is reverted at most once even if the attempt
            // fails.
            _pinSaved = false;
            _o.PinWritten = false;
            try
            {
                var set = PinSet.Open(_opt.Pins);
                // Puts back the copied entry, or removes the pin when the service had none before.
                if (_prevPin != null) set.Put(_prevPin); else set.Remove(_plan.Pin.Service);
                set.Commit();
                Say("The pin of " + _plan.Pin.Service + " was put back as it was.");
            }
            catch (Exception e) { Say("WARNING: the pin file could not be put back: " + e.Message); }
        }

        private void CheckDataBackup()
        {
            // On Swarm a Core Hub downgrade always stops here, before any backup or write.
            if (Stack != null)
                throw new UpdateException(UpdateErrors.DataBackupFailed,
                    "Going back to an older Core Hub is not supported on Docker Swarm: its data migration is one-way, " +
                    "and its data is in the data root of the data node, which this update cannot copy and stop safely.",
                    "Pin a newer Core Hub, or restore a copy of the data root (GARSANIA_DATA_ROOT on the data node) first and change the image in docker-stack.yml by hand.");
            // The volume host is passed through a cast that may be null. CoreHubData.Check decides
            // the data sources, their size and the free space.
            _dataPlan = CoreHubData.Check(_inst, _inst.InstallFolder, UpdatePaths.BackupsDir, _host, _host as IVolumeHost);
            Say("Core Hub data to back up: " + (_dataPlan.Sources.Count > 0
                ? string.Join(", ", _dataPlan.Sources.Select(s => s.Source)) + " (" + ByteFormat.Size(_dataPlan.Bytes) + "); free in the backup folder: " + (_dataPlan.FreeBytes >= 0 ? ByteFormat.Size(_dataPlan.FreeBytes) : "unknown")
                : "nothing yet (" + string.Join(", ", _dataPlan.Missing) + " does not exist)"));
        }

        private void BackupData()
        {
            // Set before the stop is attempted, because a stopped Core Hub already changes the
            // running stack and the rollback must start it again.
            _upStarted = true;
            Say("Stopping Core Hub to copy its data");
            // Only the Core Hub service is stopped, so its data folder is not in use while it is
            // copied.
            var args = new List<string> { "-f", _inst.ComposeFile, "stop", _inst.CoreHub.Service };
            var r = _host.Compose(args, _inst.InstallFolder, Env(), (line, e) => _log.Append("    [compose " + (e ? "err" : "out") + "] " + line), _ctl);
            // Runs before the exit code check, so a user stop during the compose stop is reported
            // as stopped rather than as a data backup failure.
            CheckCancel();
            if (r.ExitCode != 0)
                throw new UpdateException(UpdateErrors.DataBackupFailed, "Core Hub could not be stopped to back up its data (" + ComposeName() + " stop exited " + r.ExitCode + (r.StartError != null ? ": " + r.StartError : "") + ").");
            if (_dataPlan.Sources.Count > 0)
                _o.DataBackupDir = CoreHubData.Copy(_dataPlan, _backupDir, Say);
            Say("Core Hub data copied" + (_o.DataBackupDir.Length > 0 ? " to " + _o.DataBackupDir : " (there was none)"));
        }

        private List<string> ChangedServices()
        {
            // Example: changes for services "web", "web" and "" give ["web"]. Changes without a
            // service name are left out.
            return _plan.Changes.Select(c => c.Service).Where(x => x.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// True only when a target was asked for and every change has a service name. Pull and up
        /// are then limited to the changed services, and verification also checks their tags.
        /// </summary>
        private bool Targeted { get { return _opt.Target != null && _plan.Changes.Count > 0 && _plan.Changes.All(c => c.Service.Length > 0); } }

        // ------------- offline package: verify -------------

        private void VerifyPackage()
        {
            // The staging folder is deleted in finally whatever the result. An error during that
            // cleanup is ignored.
            string stage = UpdatePaths.StageDir;
            try
            {
                // A progress report is sent only when the throttle is due, to keep the number of
                // sink updates low.
                var th = new Throttle(150);
                Say("Reading the whole package" + (_res.Package.Package.IsV2 ? " and checking size and SHA-256 of every file" : " (older format: no checksums)"));
                // The cancel callback lets a user stop interrupt the read of a large package.
                _res.Package.Package.Verify(stage, _host.WindowsBuild(),
                    (pos, total, name) => { if (th.Due()) _sink.FilesProgress(OfflineProgress.Bytes(pos, total, "Checking " + Path.GetFileName(name))); },
                    () => Cancelled, _log);
                // Sends a final full progress report, since the throttle may have skipped the last
                // one.
                _sink.FilesProgress(OfflineProgress.Bytes(_res.Package.FileSize, _res.Package.FileSize, "Done"));
            }
            catch (OfflineException e)
            {
                // Package errors are turned into update errors, so Execute reports them through
                // Failed.
                throw UpdatePackageInfo.MapOffline(e);
            }
            finally
            {
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            }
        }

        // ------------- backup -------------

        private void Backup()
        {
            Step(UpdateStep.Backup, StepState.Running, "");
            try
            {
                // The backup folder is named with the host's local time and records the compose
                // file and both versions. Any error becomes BackupFailed, with _backupDir still
                // empty.
                _backupDir = UpdateBackups.Create(UpdatePaths.BackupsDir, _host.Now, _inst.ComposeFile, _inst.Version, _o.To);
            }
            catch (Exception e)
            {
                throw new UpdateException(UpdateErrors.BackupFailed, "The backup could not be made: " + e.Message, null, e);
            }
            _o.BackupDir = _backupDir;
            Say("Backup of the compose file, .env and proxy files: " + _backupDir);
            Step(UpdateStep.Backup, StepState.Done, "");
        }

        // ------------- rewriting the compose file + rollback -------------

        private void RewriteCompose()
        {
            // Both PullImages and StartServices call this method, and only the first call writes.
            if (_rewritten) return;
            _rewritten = true;
            try
            {
                // Keeps a byte order mark exactly when the installed file had one.
                var enc = new UTF8Encoding(_inst.HasBom);
                InPlaceFile.WriteAllText(_inst.ComposeFile, _plan.NewContent, enc);
            }
            catch (Exception e)
            {
                // Because _rewritten is already set, this failure still leads to a rollback from
                // the backup.
                throw new UpdateException(UpdateErrors.ComposeWriteFailed, "The compose file could not be written: " + e.Message, null, e);
            }
            Say("Compose file updated: " + _plan.Changes.Count + " image(s) changed in " + _inst.ComposeFile);
        }

        private Dictionary<string, string> Env()
        {
            // BASE_PATH points compose at the install folder. The dictionary is built once per
            // run.
            if (_env == null) _env = new Dictionary<string, string> { { "BASE_PATH", _inst.InstallFolder } };
            return _env;
        }

        /// <summary>
        /// A compose step with JSON progress, with one fallback: a compose without the flag
        /// (detected, not assumed) is run again with its plain progress. Cancelled runs fail
        /// with the flag and must not be repeated.
        /// </summary>
        private ProcResult ComposeProgress(IList<string> tail, Action<ComposeEvent> onEvent, Action reset, Func<ComposeEvent, bool> logIt, IDictionary<string, string> env, ProcControl ctl)
        {
            Action<string, bool> onLine = (line, isErr) =>
            {
                // Each line is parsed as a compose JSON event. A line that does not parse is still
                // logged, but it reaches no callback.
                var ev = ComposeEventParser.Parse(line);
                // Without a filter every line is logged. The pull step passes a throttle here to
                // keep the log short.
                if (logIt == null || logIt(ev))
                    _log.Append("    [compose " + (isErr ? "err" : "out") + "] " + line);
                if (ev != null) onEvent(ev);
            };
            // --progress json must come before -f and the subcommand.
            var args = new List<string> { "--progress", "json", "-f", _inst.ComposeFile };
            args.AddRange(tail);
            var r = _host.Compose(args, _inst.InstallFolder, env, onLine, ctl);
            // The plain retry happens only when compose failed, the run was not cancelled, and
            // Launch recognised the failure as an unknown --progress flag. Any other failure is
            // returned as it is.
            if (r.ExitCode != 0 && (ctl == null || !ctl.Cancelled) && Launch.LacksProgressFlag(r))
            {
                Say("This " + ComposeName() + " has no --progress flag; running " + tail[0] + " again with its plain output.");
                // reset clears the caller's aggregator, so progress from the failed attempt is not
                // counted twice.
                reset();
                // Example: for the tail ["pull", "web"] the first call is "--progress json -f file
                // pull web" and the retry is "-f file pull web".
                var plain = new List<string> { "-f", _inst.ComposeFile };
                plain.AddRange(tail);
                r = _host.Compose(plain, _inst.InstallFolder, env, onLine, ctl);
            }
            return r;
        }

        // ------------- pull (online) -------------

        private void PullImages()
        {
            Step(UpdateStep.Images, StepState.Running, "");
            var stack = Stack;
            if (stack != null)
            {
                // The images are pulled on this node first, while the stack keeps running on the old ones.
                var refs = _plan.Changes.Select(c => c.NewRef).Distinct().ToList();
                Say("Docker Swarm: pulling " + refs.Count + (refs.Count == 1 ? " image" : " images") + " on this node before the stack is deployed.");
                var pulled = stack.PullImages(refs, (line, e) => _log.Append("    [docker " + (e ? "err" : "out") + "] " + line), _ctl);
                CheckCancel();
                if (pulled.ExitCode != 0)
                    throw new UpdateException(UpdateErrors.PullFailed, pulled.StartError ?? "docker pull exited " + pulled.ExitCode + ".");
                // On Swarm the compose file is written only after every pull succeeded, so a
                // failed pull leaves nothing to roll back.
                RewriteCompose();
                Step(UpdateStep.Images, StepState.Done, refs.Count + (refs.Count == 1 ? " image" : " images"));
                return;
            }
            // Compose reads the images to pull from the file, so the new content must be written
            // before the pull.
            RewriteCompose();
            var agg = new PullAggregator();
            DateTime last = DateTime.MinValue;
            var th2 = new LogThrottle();
            var tail = new List<string> { "pull" };
            if (Targeted) tail.AddRange(ChangedServices());
            Say("Running: " + ComposeName() + " -f " + _inst.ComposeFile + " " + string.Join(" ", tail));
            if (!Platform.IsLinux) Say("Windows container image pulls can sit at 99% for several minutes while a layer is extracted. This is normal.");
            var r = ComposeProgress(tail,
                ev =>
                {
                    agg.Apply(ev);
                    var now = DateTime.UtcNow;
                    // Tick events reach the sink at most once every 200 ms. Any other event is
                    // sent at once.
                    if (!ev.IsTick || (now - last).TotalMilliseconds >= 200)
                    {
                        last = now;
                        _sink.PullProgress(agg.Snapshot());
                    }
                },
                () => { agg = new PullAggregator(); th2 = new LogThrottle(); },
                ev => th2.ShouldLog(ev), Env(), _ctl);
            // A last snapshot after the pull, since the final tick may have been skipped.
            _sink.PullProgress(agg.Snapshot());
            CheckCancel();
            if (r.ExitCode != 0)
            {
                // Uses the start error if compose could not be launched, else the last non-blank
                // output line.
                string why = r.StartError ?? LastLine(r);
                throw new UpdateException(UpdateErrors.PullFailed, ComposeName() + " pull exited " + r.ExitCode + (why.Length > 0 ? ": " + why : "") + ".");
            }
            Step(UpdateStep.Images, StepState.Done, _plan.Changes.Count + (_plan.Changes.Count == 1 ? " image" : " images"));
        }

        private static string LastLine(ProcResult r)
        {
            // Prefers the last non-blank line of stderr, then that of stdout. It returns an empty
            // string when both are blank.
            string s = r.StdErr.LastOrDefault(x => x.Trim().Length > 0) ?? r.StdOut.LastOrDefault(x => x.Trim().Length > 0) ?? "";
            return s.Trim();
        }

        // ------------- offline package: load images -------------

        private void LoadImages()
        {
            Step(UpdateStep.Images, StepState.Running, "");
            var pi = _res.Package;
            var pkg = pi.Package;
            var loaded = new List<string>();
            int n = 0;
            // Only the newer package format knows the image count. A total of 0 leaves "of N" out
            // of the label.
            int total = pkg.IsV2 ? pkg.ImageCount : 0;
            var th = new Throttle(150);
            try
            {
                // The package is streamed once through gzip and tar. fs.Position counts compressed
                // bytes, which matches the file size used for progress.
                using (var fs = OfflinePackage.OpenFile(pi.Path))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                {
                    var rd = new TarReader(gz);
                    TarEntry e;
                    while ((e = rd.Next()) != null)
                    {
                        // Checked at each tar entry, so a stop takes effect between archives.
                        CheckCancel();
                        if (!e.IsFile) continue;
                        string name = TarReader.NormalizeName(e.Name);
                        PackageFileInfo info = null;
                        bool isImage;
                        if (pkg.IsV2)
                        {
                            // In the newer format, a file counts as an image only if the manifest
                            // lists it with the same path and kind "image". Other formats go by
                            // the file name.
                            info = pkg.Files.FirstOrDefault(f => f.Path == name && f.Kind == "image");
                            isImage = info != null;
                        }
                        else
                        {
                            isImage = OfflinePackage.IsImageName(name);
                        }
                        if (!isImage) continue;
                        // On Linux only the archives of this installation's CPU architecture and variants are loaded.
                        if (Platform.IsLinux && !UpdatePackageLinux.WantArchive(pi, name, _inst.TargetVariant, _inst.ChronosTag))
                        { Say("Skipping " + name + " (another CPU architecture, or another Core Hub or Chronos variant than this installation)"); continue; }

                        // Counts only the archives actually loaded. Skipped and non-image entries
                        // do not count.
                        n++;
                        string label = "Image " + n + (total > 0 ? " of " + total : "") + ": " + Path.GetFileName(name);
                        Say("Loading " + label);
                        _sink.FilesProgress(OfflineProgress.Bytes(fs.Position, pi.FileSize, label));
                        // LoadArchive reads the image straight from the current tar entry. Its
                        // progress callback is throttled like the package check.
                        var tags = _host.LoadArchive(rd.Data, name, info, _log, _ctl,
                            () => { if (th.Due()) _sink.FilesProgress(OfflineProgress.Bytes(fs.Position, pi.FileSize, label)); });
                        // When docker reports no tags, the tags recorded for that file in the
                        // package metadata are used instead, if there are any.
                        if (tags == null || tags.Count == 0)
                        {
                            List<string> fromMeta;
                            if (pi.TagsByFile.TryGetValue(name, out fromMeta))
                            { Say("docker printed no 'Loaded image' line for " + name + "; using the tags of the archive"); tags = fromMeta; }
                        }
                        if (tags != null) loaded.AddRange(tags);
                    }
                }
            }
            catch (OfflineException e)
            {
                throw UpdatePackageInfo.MapOffline(e);
            }
            catch (InvalidDataException e)
            {
                // A damaged gzip or tar stream becomes PackageUnreadable.
                throw new UpdateException(UpdateErrors.PackageUnreadable, "The package is damaged or incomplete: " + e.Message, null, e);
            }

            CheckCancel();
            // A package in which every archive was skipped also ends here.
            if (n == 0) throw new UpdateException(UpdateErrors.PackageUnreadable, "The package has no Docker image archives.");
            _sink.FilesProgress(OfflineProgress.Bytes(pi.FileSize, pi.FileSize, "Done"));
            Say(n + " image archive(s) loaded: " + string.Join(", ", loaded.Distinct()));

            // Every needed image must now exist under the tag the plan expects. On Linux one that
            // does not is tagged from a loaded image of the same repository and version.
            var imgHost = _host as IImageTagger;
            // Each change needs its normalized repository with the new tag among the loaded
            // references. A reference that is not there fails the run, except on Linux as below.
            foreach (var c in _plan.Changes)
            {
                string want = ImageClassifier.NormalizeRepo(c.Repo) + ":" + c.NewTag;
                if (loaded.Any(r => SameRef(r, want))) continue;
                // On Linux with a tagging host, a loaded image of the same repository whose tag
                // matches after HostPlain is tagged with the expected tag instead.
                string from = !Platform.IsLinux || imgHost == null ? null
                    : loaded.FirstOrDefault(r => SameImage(r, c));
                if (from == null)
                {
                    throw new UpdateException(UpdateErrors.ImageLoadFailed, "The package was loaded, but docker did not report " + want + ", which the update needs.");
                }
                string fail;
                // A failed tag command fails the run, with docker's message.
                if (!imgHost.Tag(from, want, out fail))
                    throw new UpdateException(UpdateErrors.ImageLoadFailed, "docker could not tag " + from + " as " + want + ": " + fail);
                Say("Tagged " + from + " as " + want);
            }
            Step(UpdateStep.Images, StepState.Done, n + (n == 1 ? " image" : " images"));
        }

        private static bool SameRef(string r, string want)
        {
            // Both sides compare as normalized repository plus tag, so different spellings of the
            // same repository still match.
            string repo, tag; ComposeRetag.Split(r, out repo, out tag);
            return ImageClassifier.NormalizeRepo(repo) + ":" + tag == want;
        }

        private static bool SameImage(string r, ImageChange c)
        {
            string repo, tag; ComposeRetag.Split(r, out repo, out tag);
            // Matches on repository and on the HostPlain form of the tag, not on the exact tag.
            return ImageClassifier.NormalizeRepo(repo) == ImageClassifier.NormalizeRepo(c.Repo)
                && UpdatePackageLinux.HostPlain(tag) == UpdatePackageLinux.HostPlain(c.NewTag);
        }

        // ------------- services -------------

        private void StartServices()
        {
            Step(UpdateStep.Services, StepState.Running, "");
            // The offline path has not written the compose file yet and does it here. After a pull
            // this call does nothing.
            RewriteCompose();
            // Core Hub is stopped and its data copied only now, after the new images are present,
            // so the stop comes right before the new start.
            if (_dataPlan != null) BackupData();
            var stack = Stack;
            if (stack != null)
            {
                _upStarted = true; // a deploy that failed part-way may still have changed services: roll back too
                // Offline deploys do not ask a registry, since the images were loaded locally.
                Say("Running: docker stack deploy (" + _inst.ComposeFile + ")" + (_offline ? " with --resolve-image never" : ""));
                // The deploy reads the rewritten compose file from the install folder.
                var r = stack.DeployStack(_inst.InstallFolder, _offline, false, (line, e) => _log.Append("    [docker " + (e ? "err" : "out") + "] " + line), _ctl);
                CheckCancel();
                if (r.ExitCode != 0)
                {
                    string why = r.StartError ?? LastLine(r);
                    throw new UpdateException(UpdateErrors.StartFailed, "docker stack deploy exited " + r.ExitCode + (why.Length > 0 ? ": " + why : "") + ".");
                }
                Step(UpdateStep.Services, StepState.Done, "");
                return;
            }
            // The compose path goes through Up, which waits for the stack to settle and can try
            // again.
            var up = Up(_ctl, report: true);
            CheckCancel();
            if (up.ExitCode != 0)
            {
                string why = up.StartError ?? LastLine(up);
                throw new UpdateException(UpdateErrors.StartFailed, ComposeName() + " up exited " + up.ExitCode + (why.Length > 0 ? ": " + why : "") + ".");
            }
            Step(UpdateStep.Services, StepState.Done, "");
        }

        private void EnsureKitNetwork()
        {
            var nh = _host as IKitNetworkHost;
            // Hosts that do not manage the kit network skip this step. A non-empty error from
            // Ensure fails the start.
            if (nh == null || !nh.ManagesKitNetwork) return;
            var err = KitNetwork.Ensure(_inst.ComposeFile, a => nh.RunDocker(a), Say);
            if (err.Length > 0) throw new UpdateException(UpdateErrors.StartFailed, err);
        }

        /// <summary>
        /// Starts (or recreates) the services through StackSettle.Up, which waits until nothing
        /// else recreates containers and tries a failed up again. Every attempt reports its
        /// progress to the run when <paramref name="report"/> is set.
        /// </summary>
        private ProcResult Up(ProcControl ctl, bool report)
        {
            // Runs before every up, including the up during a rollback.
            EnsureKitNetwork();
            _upStarted = true; // even a failed up may have created some of the containers
            var tail = new List<string> { "up", "-d" };
            string[] names;
            // A targeted up touches only the changed services, without their dependencies. A full
            // up also removes containers that are no longer in the file.
            if (Targeted)
            {
                tail.Add("--no-deps"); tail.AddRange(ChangedServices());
                names = ChangedServices().ToArray();
            }
            else
            {
                tail.Add("--remove-orphans");
                names = _plan.ExpectedServices.ToArray();
            }
            // The aggregator expects the same service names the up is started for.
            var agg = new UpAggregator { Services = names, Expected = names.Length };
            Say("Running: " + ComposeName() + " -f " + _inst.ComposeFile + " " + string.Join(" ", tail));
            if (report) _sink.ServicesProgress(agg.Snapshot());
            // StackSettle.Up gets the probe, the clock, sleep, the cancel test, logging, a warning
            // sink, one compose attempt and a reset before each retry. A null ctl, as in a
            // rollback, makes the up impossible to stop.
            var result = StackSettle.Up(_host as IStackProbe, _inst.InstallFolder,
                () => _host.UtcNow, _host.Sleep, () => ctl != null && ctl.Cancelled,
                Say, m => { _o.Warnings.Add(m); _sink.Warning(m); },
                () => ComposeProgress(tail,
                    ev => { agg.Apply(ev); if (report) _sink.ServicesProgress(agg.Snapshot()); },
                    () => { agg = new UpAggregator { Services = names, Expected = names.Length }; },
                    null, Env(), ctl),
                () => { agg = new UpAggregator { Services = names, Expected = names.Length }; if (report) _sink.ServicesProgress(agg.Snapshot()); });
            // A final snapshot after the last attempt, for callers that report.
            if (report) _sink.ServicesProgress(agg.Snapshot());
            return result;
        }

        // ------------- verify -------------

        private bool WaitUp(string coreTag, int timeoutSeconds, bool report, out string why, bool checkChanges = false)
        {
            var want = _plan.ExpectedServices;
            var core = _inst.CoreHub;
            // The deadline uses the host clock, the same clock the loop compares against.
            DateTime deadline = _host.UtcNow.AddSeconds(timeoutSeconds);
            why = "";
            while (true)
            {
                // Only running containers count. Restarting or exited containers leave their
                // service missing.
                var running = _host.Containers().Where(c => c.State == "running").ToList();
                var missing = want.Where(s => !running.Any(c => c.Service == s)).ToList();
                bool coreOk = true;
                string coreWhy = "";
                // A null coreTag skips the Core Hub check. The rollback passes null and only needs
                // the services running.
                if (coreTag != null)
                {
                    // Core Hub containers are found by service name, or by repository when either
                    // the container or the installation has no service name.
                    var coreIds = running.Where(c => (core.Service.Length > 0 && c.Service == core.Service) || ((c.Service.Length == 0 || core.Service.Length == 0) && MatchesRepo(c.Image, core.NormalRepo))).ToList();
                    coreOk = coreIds.Any(c => TagOfImage(c.Image) == coreTag);
                    // Example: Core Hub running with tag "a" while "b" is wanted gives "Core Hub
                    // is running <image> instead of b".
                    if (!coreOk) coreWhy = coreIds.Count == 0 ? "Core Hub is not running" : "Core Hub is running " + string.Join(", ", coreIds.Select(c => c.Image)) + " instead of " + coreTag;
                }
                var changedWrong = new List<string>();
                // "Started" is not "correct": a service that restarted on its old image already reports started.
                if (checkChanges)
                    foreach (var ch in _plan.Changes.Where(x => x.Kind != ImageKind.CoreHub))
                    {
                        // A changed service with no running container is not reported here. It
                        // shows up in the missing list only if it is expected.
                        var cs = running.Where(c => c.Service == ch.Service).ToList();
                        if (cs.Count > 0 && !cs.Any(c => TagOfImage(c.Image) == ch.NewTag))
                            changedWrong.Add(ch.Service + " is running " + string.Join(", ", cs.Select(c => c.Image)) + " instead of " + ch.NewRef);
                    }
                if (report) _sink.VerifyProgress(want.Count - missing.Count, want.Count);
                // Success needs no missing service, the right Core Hub tag and, when asked, the
                // new tags on all changed services.
                if (missing.Count == 0 && coreOk && changedWrong.Count == 0) { why = ""; return true; }
                var parts = new List<string>();
                if (missing.Count > 0) parts.Add("not running: " + string.Join(", ", missing));
                if (!coreOk) parts.Add(coreWhy);
                parts.AddRange(changedWrong);
                why = string.Join("; ", parts);
                // The reason is built before the deadline check, so a timeout returns the state of
                // the last poll. At least one poll always runs.
                if (_host.UtcNow >= deadline) return false;
                // Only a reporting wait can be stopped, so the rollback's wait always runs to its
                // end.
                if (report) CheckCancel();
                // Polls every 3 s. Example: a 300 s timeout gives about 100 polls.
                _host.Sleep(3000);
            }
        }

        private static bool MatchesRepo(string image, string normalRepo)
        {
            string repo, tag;
            ComposeRetag.Split(image, out repo, out tag);
            // The repository is normalized before comparing, like the plan's repositories.
            return ImageClassifier.NormalizeRepo(repo) == normalRepo;
        }

        private static string TagOfImage(string image)
        {
            string repo, tag;
            ComposeRetag.Split(image, out repo, out tag);
            // Returns only the tag part, which the callers compare exactly.
            return tag;
        }

        private void VerifyStack()
        {
            Step(UpdateStep.Verify, StepState.Running, "");
            var stack = Stack;
            string why;
            if (stack != null)
            {
                // On Swarm the host waits for the changed services to converge. rejected tells a
                // refused update apart from a timeout.
                bool ok = stack.WaitConverged(ChangedServices(), _opt.VerifyTimeoutSeconds, _ctl, (up, total) => _sink.VerifyProgress(up, total),
                    out why, out bool rejected);
                CheckCancel();
                if (!ok) throw new UpdateException(UpdateErrors.VerifyFailed, rejected ? "Docker Swarm did not keep the update: " + why : "After " + _opt.VerifyTimeoutSeconds + " s the stack has not converged on the new images (" + why + ").");
                Step(UpdateStep.Verify, StepState.Done, "");
                return;
            }
            var core = _plan.CoreHubChange;
            // The Core Hub tag is checked only when Core Hub changes. The tags of other changed
            // services are checked only on a targeted run.
            bool isUp = WaitUp(core != null ? core.NewTag : null, _opt.VerifyTimeoutSeconds, report: true, out why, checkChanges: Targeted);
            CheckCancel();
            if (!isUp) throw new UpdateException(UpdateErrors.VerifyFailed, "After " + _opt.VerifyTimeoutSeconds + " s the stack is not up with the new images (" + why + ").");
            Step(UpdateStep.Verify, StepState.Done, "");
        }

        // ------------- results -------------

        private UpdateOutcome Succeeded()
        {
            _o.Kind = UpdateKind.Succeeded;
            _o.ExitCode = 0;
            _o.Error = null;
            // Without a Core Hub change, the message says Core Hub stays at the installed version.
            _o.Message = _o.To != null
                ? "Garsania updated from " + _inst.Version + " to " + _o.To + "."
                : "Garsania images updated (Core Hub stays at " + _inst.Version + ").";
            // Any pin replaces the general message with PinMessage.
            if (_plan.Pin != null) _o.Message = PinMessage();
            Say(_o.Message);
            // The message also goes to the console lines of the outcome.
            _o.ConsoleLines.Add(_o.Message);
            return _o;
        }

        private string PinMessage()
        {
            var pin = _plan.Pin;
            string what = pin.IsCoreHub ? "Core Hub" : pin.Service;
            // Finds the change for the pinned service. It is null when the pinned version is
            // already running.
            var ch = _plan.Changes.FirstOrDefault(c => c.Service == pin.Service);
            if (pin.Persist)
            {
                if (ch == null) return what + " is pinned to " + pin.Version + " (it already runs it). Updates leave it there until it is unpinned.";
                // Example: a persisted pin with a downgrade change from tag x to version 1 gives
                // "<name> went back from <version of x> to 1 and is pinned there."
                return what + (ch.Downgrade ? " went back" : " moved") + " from " + PinText.VersionOfTag(ch.OldTag) + " to " + pin.Version + " and is pinned there. Updates leave it there until it is unpinned.";
            }
            // A pin that is not persisted is reported as a plain update of that service.
            return what + " updated from " + PinText.VersionOfTag(pin.Installed) + " to " + pin.Version + ".";
        }

        private UpdateOutcome Maintenance(UpdateMaintenanceException ex)
        {
            // Unlike Failed, this handler neither rolls back nor reverts the pin.
            Say("Update service in maintenance: " + ex.Message);
            _sink.StepChanged(_cur, StepState.Failed, "maintenance");
            _o.Kind = UpdateKind.Maintenance;
            _o.Error = ex.Error;
            _o.ExitCode = ex.Error.Exit;
            _o.Message = ex.Message;
            _o.Hint = ex.Hint;
            return _o;
        }

        private UpdateOutcome Failed(UpdateException ex)
        {
            Say("ERROR " + ex.Error.Code + " " + ex.Error.Name + ": " + ex.Message);
            if (ex.InnerException != null) Say("  caused by: " + ex.InnerException.Message);
            _sink.StepChanged(_cur, StepState.Failed, ex.Message);
            _o.Kind = UpdateKind.Failed;
            _o.Error = ex.Error;
            _o.ExitCode = ex.Error.Exit;
            _o.Message = ex.Message;
            _o.Hint = ex.Hint;
            // RollBack runs only when the compose file was written. It may replace Kind, Message,
            // Error and exit code with its own result.
            if (_rewritten) RollBack(ex.Error, ex.Message);
            // Reverted after the rollback, whether or not the rollback succeeded.
            RevertPin();
            return _o;
        }

        private UpdateOutcome Stopped()
        {
            Say("The update was stopped.");
            _sink.StepChanged(_cur, StepState.Failed, "stopped");
            _o.Kind = UpdateKind.Cancelled;
            // A stop has its own exit code, distinct from the error codes.
            _o.ExitCode = UpdateFlow.CancelledExit;
            _o.Error = null;
            _o.Message = "The update was stopped.";
            if (_rewritten)
            {
                RollBack(UpdateErrors.Unexpected, "The update was stopped.");
                // A successful rollback sets Kind to RolledBack, and this puts back the Cancelled
                // kind and exit code with a fuller message. A failed rollback keeps its
                // RollbackFailed outcome.
                if (_o.RollbackSucceeded) { _o.Kind = UpdateKind.Cancelled; _o.ExitCode = UpdateFlow.CancelledExit; _o.Error = null; _o.Message = "The update was stopped and the previous version was restored."; }
            }
            RevertPin();
            return _o;
        }

        /// <summary>
        /// Puts the compose folder back as it was and, if the stack had already been started
        /// with the new configuration, starts the old one again.
        /// </summary>
        private void RollBack(UpdateError cause, string causeMessage)
        {
            // Recorded before anything is tried, so the outcome shows the attempt even when it
            // fails.
            _o.RollbackAttempted = true;
            Say("Rolling back to the compose file saved in " + _backupDir);
            _sink.Log("Rolling back to the previous configuration...");
            string rbErr = "";
            try
            {
                // The missing backup is thrown here and caught below, so it becomes the rollback
                // error text.
                if (_backupDir.Length == 0) throw new InvalidOperationException("there is no backup");
                // Restores the compose file together with the .env and proxy files from the
                // backup.
                UpdateBackups.Restore(_backupDir, _inst.ComposeFile);
                Say("Compose file, .env and proxy files restored.");
                // The old configuration is started again only if the new one may have changed
                // containers.
                if (_upStarted && Stack != null)
                {
                    // Redeploys the restored file with no ProcControl, so this deploy cannot be
                    // stopped. A successful deploy is then waited on to converge, for at most 180
                    // s.
                    var rb = Stack.DeployStack(_inst.InstallFolder, _offline, false, (line, e) => _log.Append("    [docker " + (e ? "err" : "out") + "] " + line), null);
                    if (rb.ExitCode != 0)
                        rbErr = "docker stack deploy of the previous configuration exited " + rb.ExitCode + (rb.StartError != null ? ": " + rb.StartError : "");
                    else if (!Stack.WaitConverged(null, Math.Min(_opt.VerifyTimeoutSeconds, 180), null, null, out string rbWhy, out _))
                        rbErr = "the previous services did not all come back (" + rbWhy + ")";
                }
                else if (_upStarted)
                {
                    // Uses the same selection of services as the forward up: the changed ones when
                    // targeted, otherwise all expected.
                    var r = Up(null, report: false);
                    if (r.ExitCode != 0)
                        rbErr = ComposeName() + " up of the previous configuration exited " + r.ExitCode + (r.StartError != null ? ": " + r.StartError : "");
                    else
                    {
                        string why;
                        // The wait is capped at 180 s. Example: a verify timeout of 300 gives 180,
                        // and one of 120 stays 120.
                        if (!WaitUp(null, Math.Min(_opt.VerifyTimeoutSeconds, 180), report: false, out why))
                            rbErr = "the previous services did not all come back (" + why + ")";
                    }
                }
            }
            catch (Exception e) { rbErr = e.Message; }
            // An empty error text means every part of the rollback worked.
            if (rbErr.Length == 0)
            {
                _o.RollbackSucceeded = true;
                _o.Kind = UpdateKind.RolledBack;
                _o.Message = causeMessage + " The previous configuration was restored" + (_upStarted ? " and started" : "") + ".";
                // The one-way migration warning is added only when Core Hub changed and was
                // started with the new configuration.
                if (_upStarted && _plan.ChangesCoreHub)
                {
                    var w = "Core Hub migrates its database when it starts with a newer version, and that migration is one-way. If the update is rolled back, only the images and the compose file are restored; Core Hub keeps its own .bak copies of its data. Back up the data folder first if you need to be able to return to the old version.";
                    // The plan's own warnings may already hold it; the list keeps it once.
                    if (!_o.Warnings.Contains(w)) _o.Warnings.Add(w);
                    _sink.Warning(w);
                }
                Say("Rollback done.");
            }
            else
            {
                // A failed rollback turns the outcome into RollbackFailed. The cause moves to
                // OriginalError, and RollbackError holds the rollback's own error.
                Say("ERROR rollback failed: " + rbErr);
                _o.RollbackSucceeded = false;
                _o.RollbackError = rbErr;
                _o.OriginalError = causeMessage;
                _o.Kind = UpdateKind.Failed;
                _o.Error = UpdateErrors.RollbackFailed;
                _o.ExitCode = UpdateErrors.RollbackFailed.Exit;
                _o.Message = "Update failed (" + cause.Code + "): " + causeMessage + " The rollback failed too: " + rbErr;
                // The hint names the backup folder when there is one, so the files can be restored
                // by hand.
                _o.Hint = UpdateErrors.RollbackFailed.PlatformHint + (_backupDir.Length > 0 ? " Backup: " + _backupDir : "");
            }
        }
    }
}
