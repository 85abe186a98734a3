/*
 * Runs a program's self-update in two processes. The user-side process checks a catalog, downloads
 * and verifies the installer, writes a JSON plan and starts a detached helper with "self-update
 * --apply <plan>". The helper re-checks the plan and the install under the same lock file, runs
 * msiexec with bounded retries and records the result in last-result.json. Every path returns a
 * SelfUpdateOutcome, and SelfUpdateException carries a stable error code up to the public entry
 * points. A parser for the verb's switches and a bag of console, HTTP and environment dependencies
 * complete the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Garsania.Setup {
    // ------------------------------------------------------------------
    // The self-update state machine: check, download and verify, hand over
    // to a detached helper, and apply with msiexec. Every path ends in one
    // SelfUpdateKind and, on failure, a stable error code.
    // ------------------------------------------------------------------
    public sealed class SelfUpdateEngine
    {
        // 1 minute to let the parent exit.
        public const int ParentExitWaitMs = 60000;
        /// <summary>
        /// The helper polls the lock every 2 s, so this allows 31 tries (at 0, 2000, …, 60000 ms)
        /// before it gives up with AlreadyRunning.
        /// </summary>
        public const int LockWaitMs = 60000;
        /// <summary>
        /// How long the helper keeps polling, every 2 s, for other control processes to exit before
        /// it fails with InUse.
        /// </summary>
        public const int InUseWaitMs = 120000;
        /// <summary>
        /// Sleep between msiexec attempts that Windows Installer reports as busy; it applies only
        /// between attempts, never after the last one.
        /// </summary>
        public const int BusyRetryWaitMs = 120000;
        /// <summary>
        /// Timeout handed to each msiexec run: 30 minutes, so three attempts can take up to 90
        /// minutes plus two 2-minute retry sleeps.
        /// </summary>
        public const int MsiTimeoutMs = 1800000;
        /// <summary>
        /// Total msiexec runs, counting the first one; a busy result on the third run ends in
        /// InstallBusy.
        /// </summary>
        public const int MsiAttempts = 3;

        /// <summary>
        /// The engine reaches files, processes, locks, the clock and install records only through
        /// _env, and the network only through _http.
        /// </summary>
        readonly ISelfUpdateEnv _env;
        readonly IUpdateHttp _http;
        readonly Logger _log;

        /// <summary>
        /// No argument is checked here; only the logger may be null, and Say tolerates that.
        /// </summary>
        public SelfUpdateEngine(ISelfUpdateEnv env, IUpdateHttp http, Logger log)
        {
            _env = env;
            _http = http;
            _log = log;
        }

        /// <summary>
        /// Logging is optional: with a null logger, messages are dropped.
        /// </summary>
        void Say(string m) { if (_log != null) _log.Write(m); }

        /// <summary>
        /// Turns a known failure into a Failed outcome that carries the exception's error, message
        /// and hint, and logs it with its code line first.
        /// </summary>
        SelfUpdateOutcome Fail(SelfUpdateException ex, string current = "", string latest = "")
        {
            Say(ex.Error.CodeLine + ": " + ex.Message);
            return new SelfUpdateOutcome
            {
                Kind = SelfUpdateKind.Failed, Error = ex.Error, Message = ex.Message,
                Hint = ex.Hint, Current = current, Latest = latest
            };
        }

        /// <summary>
        /// Fallback for any exception without an error code; Current and Latest stay unset, and the
        /// hint comes from the Unexpected error entry.
        /// </summary>
        SelfUpdateOutcome Unexpected(Exception ex)
        {
            Say("unexpected: " + ex);
            return new SelfUpdateOutcome
            {
                Kind = SelfUpdateKind.Failed, Error = SelfUpdateErrors.Unexpected,
                Message = ex != null ? ex.Message : "", Hint = SelfUpdateErrors.Unexpected.Hint
            };
        }

        // ---------------- check (no change) ----------------

        /// <summary>Look only: no change, no UI, no registry.</summary>
        public SelfUpdateOutcome Check(SelfUpdateRequest req)
        {
            // Any SelfUpdateException becomes a Failed outcome with the raw current version, and
            // any other exception becomes Unexpected, so callers never see a throw.
            try { return CheckCore(req); }
            catch (SelfUpdateException ex) { return Fail(ex, _env.CurrentVersion); }
            catch (Exception ex) { return Unexpected(ex); }
        }

        /// <summary>
        /// Decides the check result in a fixed order: readable own version, then the policy or
        /// setting gate, then the catalog, then maintenance, then the version comparison, then
        /// offer completeness.
        /// </summary>
        SelfUpdateOutcome CheckCore(SelfUpdateRequest req)
        {
            string current = _env.CurrentVersion ?? "";
            SelfVersion cur;
            // An unreadable own version is reported under the Unexpected code, because without it
            // nothing can be compared.
            if (!SelfVersion.TryParse(current, out cur, false))
                throw new SelfUpdateException(SelfUpdateErrors.Unexpected,
                    "The version of this Garsania Control cannot be read ('" + current + "').");

            // Policy is tested before the user setting, so a machine policy wins even when the
            // setting is also off; req.Automatic is passed in with both flags.
            SelfUpdateGateResult gate = SelfUpdateGate.Evaluate(
                _env.PolicyDisabled(), _env.AutoUpdateEnabled(), req.Automatic);
            if (gate == SelfUpdateGateResult.DisabledByPolicy)
                return new SelfUpdateOutcome
                {
                    Kind = SelfUpdateKind.DisabledByPolicy, Current = current,
                    Message = "Updating Garsania Control is turned off by the machine policy "
                              + "(DisableControlSelfUpdate).",
                    Hint = SelfUpdateErrors.DisabledByPolicy.Hint
                };
            if (gate == SelfUpdateGateResult.DisabledBySetting)
                return new SelfUpdateOutcome
                {
                    Kind = SelfUpdateKind.DisabledBySetting, Current = current,
                    Message = "Update Garsania Control automatically is off in the Settings."
                };

            // The reply's status, body and error all go to the catalog parser, which turns
            // transport failures into its own answer or exception.
            HttpReply reply = _http.Get(SelfUpdateConst.CatalogUrl);
            SelfUpdateCatalogAnswer ans = SelfUpdateCatalog.Parse(
                reply.Status, reply.Body, reply.Error);

            // Maintenance ends the check before any version comparison; an empty service message
            // falls back to a fixed text.
            if (ans.Maintenance)
                return new SelfUpdateOutcome
                {
                    Kind = SelfUpdateKind.Maintenance, Current = current,
                    Message = ans.MaintenanceMessage.Length > 0
                        ? ans.MaintenanceMessage
                        : "The CALVEBEX update service is in maintenance. Nothing was changed."
                };

            SelfUpdateOffer offer = ans.Offer;
            // An offer that is equal to or older than the running version counts as up to date,
            // and the offer is still attached to the outcome.
            if (!SelfVersion.IsNewer(offer.Parsed, cur))
                return new SelfUpdateOutcome
                {
                    Kind = SelfUpdateKind.UpToDate, Current = current,
                    Latest = offer.Version, Offer = offer,
                    Message = "Garsania Control " + current + " is up to date."
                };

            // Completeness matters only for a newer offer: an older or equal one without a
            // checksum is still reported as up to date above.
            if (!offer.Complete)
                throw new SelfUpdateException(SelfUpdateErrors.CatalogIncomplete,
                    "Garsania Control " + offer.Version + " is published, but the update service "
                    + "gives no usable SHA-256 or size for it.");

            return new SelfUpdateOutcome
            {
                Kind = SelfUpdateKind.Available, Current = current,
                Latest = offer.Version, Offer = offer,
                Message = "Garsania Control " + offer.Version + " is available (this is " + current + ")."
            };
        }

        // ---------------- full run (the user side of the hand-over) ----------------

        /// <summary>Check, download, verify, hand over. No msiexec here.</summary>
        public SelfUpdateOutcome Run(SelfUpdateRequest req)
        {
            // Read before the try, so a failure inside CheckCore is still reported with the
            // current version.
            string current = _env.CurrentVersion ?? "";
            try
            {
                SelfUpdateOutcome res = CheckCore(req);
                // Only an Available result goes on to the download; every other check result, and
                // any run with CheckOnly set, returns as it stands.
                if (res.Kind != SelfUpdateKind.Available || req.CheckOnly)
                    return res;
                return PrepareAndHandOver(res, req);
            }
            catch (SelfUpdateException ex) { return Fail(ex, current); }
            catch (Exception ex) { return Unexpected(ex); }
        }

        SelfUpdateOutcome PrepareAndHandOver(SelfUpdateOutcome check, SelfUpdateRequest req)
        {
            // The checks below run before anything is downloaded: the executable must sit in the
            // recorded install folder, setup must not be pending, and no other control process may
            // be running.
            SelfUpdateOffer offer = check.Offer;

            // Guards before anything is downloaded.
            if (!SelfUpdateGuards.SameFolder(_env.RegisteredInstallFolder(), _env.ExeFolder))
                throw new SelfUpdateException(SelfUpdateErrors.NotMsiInstall,
                    "This garsania.exe (" + _env.ExeFolder + ") is not the install the Garsania "
                    + "setup wizard recorded" + (string.IsNullOrEmpty(_env.RegisteredInstallFolder())
                        ? " (there is none)." : " (" + _env.RegisteredInstallFolder() + ")."));

            // A non-null value is the reason setup counts as unfinished, and it is quoted in the
            // message.
            string pending = _env.InstallPending();
            if (pending != null)
                throw new SelfUpdateException(SelfUpdateErrors.SetupIncomplete,
                    "The Garsania setup is not finished (" + pending + ").");

            List<string> others = _env.OtherControlProcesses();
            if (others.Count > 0)
                throw new SelfUpdateException(SelfUpdateErrors.InUse,
                    "Garsania Control is running elsewhere: " + string.Join(", ", others) + ".");

            // The root folder is secured before the lock file and downloads are created inside it.
            _env.EnsureSecureFolder(_env.Root);

            // The user side takes the lock only with TryLock and no wait; it is released when the
            // helper has already been spawned, which is why the helper polls the same lock for up
            // to LockWaitMs.
            using (IDisposable guard = _env.TryLock(Path.Combine(_env.Root, "self-update.lock")))
            {
                if (guard == null)
                    throw new SelfUpdateException(SelfUpdateErrors.AlreadyRunning,
                        "Another update of Garsania Control holds the lock.");

                // Each version downloads into its own folder under Root, named by the offer's
                // version string, for example Root\1.4.0\garsania-windows-setup-wizard.msi.
                string dir = Path.Combine(_env.Root, offer.Version);
                string msi = Path.Combine(dir, "garsania-windows-setup-wizard.msi");
                // When this returns, the MSI path holds a file that passed VerifyFile; any failure
                // throws before the plan is written.
                EnsureVerifiedDownload(offer, dir, msi);
                // Retention runs after this version's download is in place and protects this
                // version's folder and plan file.
                Prune(offer.Version);

                // The plan carries everything the helper needs; the helper validates the version,
                // checksum, size and MSI path again rather than trusting them.
                SelfUpdatePlan plan = new SelfUpdatePlan
                {
                    Version = offer.Version,
                    Sha256 = offer.Sha256,
                    SizeBytes = offer.SizeBytes,
                    MsiPath = msi,
                    InstallFolder = _env.ExeFolder,
                    FromVersion = check.Current,
                    ParentPid = _env.CurrentPid,
                    RelaunchExe = req.RelaunchWindow
                        ? Path.Combine(_env.ExeFolder, "garsania.exe")
                        : "",
                    Created = _env.Now.ToUniversalTime().ToString(
                        "o", CultureInfo.InvariantCulture)
                };
                // Written under the same name that Prune protects, plan-<version>.json, so a later
                // run for the same version overwrites it.
                string planPath = Path.Combine(_env.Root, "plan-" + offer.Version + ".json");
                _env.WriteText(planPath, Json.Serialize(plan.ToJson(), true));

                // Cancellation is checked only once, after the download and plan are on disk; the
                // verified MSI and the plan file are left for the next run.
                if (req.Cancelled != null && req.Cancelled())
                {
                    Say("Cancelled before the hand-over; the verified download stays for the next run.");
                    return new SelfUpdateOutcome
                    {
                        Kind = SelfUpdateKind.Cancelled, Current = check.Current,
                        Latest = offer.Version, Offer = offer,
                        Message = "Cancelled. Nothing was changed."
                    };
                }

                // The helper runs out of a fresh copy in its own folder, so
                // cleaning the older helper folders never touches the one
                // that is about to run.
                string helpers = Path.Combine(_env.Root, "helper");
                // The helper folder name is the UTC time to the second plus this process id, for
                // example "<yyyyMMddHHmmss>-4321", so two runs in the same second still get
                // different folders.
                string keep = Path.Combine(helpers,
                    _env.Now.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    + "-" + _env.CurrentPid.ToString(CultureInfo.InvariantCulture));
                // Cleaning comes before the copy, so the folder that is about to be created is
                // never among those deleted.
                CleanHelpers(keep);
                string helperExe = _env.CopyHelper(keep);

                Say("Handing over to " + helperExe + " (plan " + planPath + ")");
                // The plan path is quoted because it can contain spaces; the argument parser
                // strips those wrapping quotes again.
                _env.SpawnDetached(helperExe,
                    "self-update --apply " + Proc.Quote(planPath), keep);
            }

            // HandedOff means only that the helper was started; the helper reports the install
            // result in the result file, not here.
            return new SelfUpdateOutcome
            {
                Kind = SelfUpdateKind.HandedOff, Current = check.Current,
                Latest = offer.Version, Offer = offer,
                MsiPath = SelfUpdatePaths.MsiPath(offer.Version),
                Message = "Garsania Control " + offer.Version + " was downloaded and checked. "
                          + "It is installed in the background now"
                          + (req.RelaunchWindow ? ", and the window opens again when it is done." : ".")
                          + " Log: " + SelfUpdatePaths.Log
            };
        }

        /// <summary>
        /// Reuses an existing MSI only if it verifies; otherwise it downloads into a ".part" file,
        /// moves it into place and verifies again.
        /// </summary>
        void EnsureVerifiedDownload(SelfUpdateOffer offer, string dir, string msi)
        {
            _env.CreateDir(dir);

            if (_env.FileExists(msi))
            {
                // A bad earlier download is deleted and downloaded again instead of failing the
                // run.
                SelfUpdateException bad = VerifyFile(offer, msi);
                if (bad == null)
                {
                    Say("Using the download that is already there: " + msi);
                    return;
                }
                Say("The earlier download is no good (" + bad.Error.Code + "): " + bad.Message);
                _env.DeleteFile(msi);
            }

            string part = msi + ".part";
            // A leftover partial file from an interrupted run is removed so the new download
            // starts clean.
            if (_env.FileExists(part)) _env.DeleteFile(part);

            Say("Downloading " + SelfUpdateConst.MsiUrl + " ("
                + offer.SizeBytes + " bytes) to " + part);
            // A non-null return is the download error text; the expected size goes along with the
            // URL and target.
            string err = _env.Download(
                SelfUpdateConst.MsiUrl,
                part, offer.SizeBytes);
            if (err != null)
            {
                // The partial file is removed on failure so it is never mistaken for a finished
                // download.
                if (_env.FileExists(part)) _env.DeleteFile(part);
                throw new SelfUpdateException(SelfUpdateErrors.DownloadFailed, "The download failed: " + err);
            }
            // Only a complete download is moved to the final name; verification then runs on the
            // final path.
            _env.MoveFile(part, msi);

            SelfUpdateException bad2 = VerifyFile(offer, msi);
            if (bad2 != null)
            {
                // A file that fails verification after the move is deleted, so an unverified
                // installer does not stay under the final name.
                if (_env.FileExists(msi)) _env.DeleteFile(msi);
                throw bad2;
            }
        }

        /// <summary>
        /// Returns null when the file passes, or the exception describing the first check that
        /// failed; it never throws that exception itself.
        /// </summary>
        SelfUpdateException VerifyFile(SelfUpdateOffer offer, string msi)
        {
            // ONE open handle lives under the whole verification, so a 0-byte
            // MSI, a stolen or truncated one, or one swapped between the size
            // check and the hash, all fail.
            using (_env.HoldFile(msi))
            {
                // Filled by the signature delegate; the success log reads it, so it is set only
                // when SelfUpdateVerify.Check has called that delegate.
                SignatureFacts facts = null;
                // The size, hash, signature and product version are passed as delegates, so
                // SelfUpdateVerify decides the order and reads them while the handle above is
                // still open.
                SelfUpdateException ex = SelfUpdateVerify.Check(offer,
                    () => _env.FileSize(msi),
                    () => _env.Sha256(msi),
                    () => { facts = _env.Signature(msi); return facts; },
                    () => _env.MsiProductVersion(msi));
                if (ex != null) return ex;
                Say("Verified " + msi + ": size, SHA-256, signature ("
                    + facts.Subject + (facts.Note.Length > 0 ? "; " + facts.Note : "")
                    + "), ProductVersion " + offer.Version + ".");
                return null;
            }
        }

        /// <summary>Keep {current + previous}; remove the rest under the Garsania folder only,
        /// and never this run's own version folder.</summary>
        void Prune(string protectVersion)
        {
            // Any failure here is only logged: retention never fails the update.
            try
            {
                // SelfUpdateRetention picks which version folders under Root to delete, keeping
                // KeepDownloads of them and never the protected version.
                List<string> doomed = SelfUpdateRetention.ToDelete(
                    _env.ListDirs(_env.Root), SelfUpdateConst.KeepDownloads, protectVersion);
                foreach (string name in doomed)
                {
                    Say("Removing the old download " + name);
                    // Each folder is deleted on its own, so one locked folder does not stop the
                    // rest.
                    try { _env.DeleteDir(Path.Combine(_env.Root, name)); }
                    catch (Exception ex) { Say("could not remove " + name + ": " + ex.Message); }
                }
                // Old plan JSONs: keep this run's, drop the rest.
                foreach (KeyValuePair<string, DateTime> kv in _env.ListFiles(_env.Root))
                {
                    // Only the file name is compared, case-insensitively: "plan-*.json" files are
                    // deleted except plan-<protectVersion>.json.
                    string f = Path.GetFileName(kv.Key);
                    if (f.StartsWith("plan-", StringComparison.OrdinalIgnoreCase)
                        && f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(f, "plan-" + protectVersion + ".json",
                                          StringComparison.OrdinalIgnoreCase))
                    {
                        try { _env.DeleteFile(kv.Key); } catch { /* ignore */ }
                    }
                }
            }
            catch (Exception ex) { Say("retention: " + ex.Message); }
        }

        /// <summary>
        /// Deletes old msiexec logs beyond KeepLogs, as chosen by SelfUpdateRetention; every error
        /// is swallowed.
        /// </summary>
        void PruneLogs()
        {
            try
            {
                List<string> doomed = SelfUpdateRetention.LogsToDelete(
                    _env.ListFiles(Path.Combine(_env.Root, "logs")), SelfUpdateConst.KeepLogs);
                foreach (string f in doomed)
                {
                    try { _env.DeleteFile(f); } catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Deletes every helper folder except keep; the comparison is on the combined full path,
        /// ignoring case.
        /// </summary>
        void CleanHelpers(string keep)
        {
            try
            {
                string helpers = Path.Combine(_env.Root, "helper");
                foreach (string name in _env.ListDirs(helpers))
                {
                    string p = Path.Combine(helpers, name);
                    if (string.Equals(p, keep, StringComparison.OrdinalIgnoreCase)) continue;
                    // A helper folder that is still in use cannot be deleted; it is left for a
                    // later run to clean.
                    try { _env.DeleteDir(p); } catch { /* in use is fine: next run's helper */ }
                }
            }
            catch { /* ignore */ }
        }

        // ---------------- the hidden hand-over ----------------

        public SelfUpdateOutcome Apply(SelfUpdatePlan plan)
        {
            // Finish always runs after ApplyCore, whether it returned or threw, so the result
            // file, log pruning and relaunch happen on every path.
            SelfUpdateOutcome outcome;
            try
            {
                outcome = ApplyCore(plan);
            }
            catch (SelfUpdateException ex)
            {
                // plan can be null here, when the plan file was unreadable; the versions then fall
                // back to empty strings.
                outcome = Fail(ex, plan != null ? plan.FromVersion : "",
                               plan != null ? plan.Version : "");
            }
            catch (Exception ex)
            {
                outcome = Unexpected(ex);
            }
            Finish(plan, outcome);
            return outcome;
        }

        /// <summary>
        /// The helper's side: it validates the plan, re-checks the guards, waits for the starting
        /// process and the lock, re-reads the installed version, re-verifies the MSI and only then
        /// runs msiexec.
        /// </summary>
        SelfUpdateOutcome ApplyCore(SelfUpdatePlan plan)
        {
            if (plan == null)
                throw new SelfUpdateException(SelfUpdateErrors.BadArguments,
                    "The update plan is missing or unreadable.");
            SelfVersion planned;
            // The plan must hold a parseable version, a 64-character checksum, a positive size,
            // and an MSI path inside Root as judged by IsUnder.
            if (!SelfVersion.TryParse(plan.Version, out planned, true)
                || plan.Sha256.Length != 64 || plan.SizeBytes <= 0
                || !IsUnder(_env.Root, plan.MsiPath))
                throw new SelfUpdateException(SelfUpdateErrors.BadArguments,
                    "The update plan is not valid (version, checksum, size or the path of the installer).");

            // --apply is its own entry point: re-check the guards, independently.
            string installFolder = plan.InstallFolder;
            // The install folder is taken from the plan but must still match the recorded one,
            // because --apply can be started directly.
            if (!SelfUpdateGuards.SameFolder(_env.RegisteredInstallFolder(), installFolder))
                throw new SelfUpdateException(SelfUpdateErrors.NotMsiInstall,
                    "The install folder of the plan (" + installFolder + ") is not the one the "
                    + "setup wizard recorded.");
            // Only the machine policy is re-checked here; the automatic-update setting is not
            // consulted on this side.
            if (_env.PolicyDisabled())
                return new SelfUpdateOutcome
                {
                    Kind = SelfUpdateKind.DisabledByPolicy, Latest = plan.Version,
                    Message = "Updating Garsania Control was turned off by the machine policy; nothing was changed."
                };

            // The offer is rebuilt from the plan only so VerifyFile can check against it. Below, a
            // ParentPid of 0 or less skips the wait for the starting process; a positive one must
            // exit within ParentExitWaitMs.
            SelfUpdateOffer offer = new SelfUpdateOffer
            {
                Version = plan.Version, Sha256 = plan.Sha256, SizeBytes = plan.SizeBytes,
                Parsed = planned
            };

            // The --apply helper waits ONLY for the process that started the run.
            if (plan.ParentPid > 0 && !_env.WaitProcessExit(plan.ParentPid, ParentExitWaitMs))
                throw new SelfUpdateException(SelfUpdateErrors.InUse,
                    "The program that started the update (process " + plan.ParentPid
                    + ") did not exit.");

            // One serialization point: a second concurrent run waits for the
            // first and re-reads the versions before deciding.
            IDisposable guard = null;
            // TryLock is tried before the timeout test, so one last try runs when lockWaited
            // reaches LockWaitMs.
            int lockWaited = 0;
            while (true)
            {
                guard = _env.TryLock(Path.Combine(_env.Root, "self-update.lock"));
                if (guard != null) break;
                if (lockWaited >= LockWaitMs)
                    throw new SelfUpdateException(SelfUpdateErrors.AlreadyRunning,
                        "Another update of Garsania Control holds the lock.");
                _env.Sleep(2000);
                lockWaited += 2000;
            }

            // The lock is held through the version re-read, verification and msiexec, and is
            // released when the outcome is returned or an exception leaves.
            using (guard)
            {
                // Wait for the other Garsania Control processes to exit.
                List<string> others = null;
                // Counts up in 2-second steps, giving at most 61 polls before InUse is thrown at
                // 120000 ms.
                int waited = 0;
                while (true)
                {
                    others = _env.OtherControlProcesses();
                    if (others.Count == 0) break;
                    if (waited >= InUseWaitMs)
                        throw new SelfUpdateException(SelfUpdateErrors.InUse,
                            "Garsania Control is still running: " + string.Join(", ", others) + ".");
                    // The waiting message is logged once, on the first poll that finds other
                    // processes.
                    if (waited == 0) Say("Waiting for " + string.Join(", ", others) + " to exit.");
                    _env.Sleep(2000);
                    waited += 2000;
                }

                // Re-read the version under the lock.
                string nowInstalled = _env.InstalledVersionOn(plan.InstallFolder);
                SelfVersion now;
                // A newer or equal version already in the folder, possibly installed by a
                // concurrent run, ends the apply with AlreadyCurrent; an unreadable or missing
                // version lets the install go ahead.
                if (nowInstalled != null && SelfVersion.TryParse(nowInstalled, out now, false)
                    && !SelfVersion.IsNewer(planned, now))
                    return new SelfUpdateOutcome
                    {
                        Kind = SelfUpdateKind.AlreadyCurrent, Current = nowInstalled, Latest = plan.Version,
                        Message = "Garsania Control " + nowInstalled + " is already installed; nothing to do."
                    };

                // Re-verify the file right before running it. The
                // plan's values are never trusted on their own.
                SelfUpdateException bad = VerifyFile(offer, plan.MsiPath);
                // A file that fails the re-check is deleted, ignoring delete errors, before the
                // verification exception is thrown.
                if (bad != null)
                {
                    try { if (_env.FileExists(plan.MsiPath)) _env.DeleteFile(plan.MsiPath); }
                    catch { /* ignore */ }
                    throw bad;
                }

                return RunMsi(plan);
            }
        }

        /// <summary>msiexec with a bounded retry when another installation holds the lock.</summary>
        SelfUpdateOutcome RunMsi(SelfUpdatePlan plan)
        {
            // -1 is the starting value; the loop always runs at least once, so it is replaced by a
            // real exit code.
            int exit = -1;
            string log = "";
            // Each attempt builds a log name msiexec-<version>-<UTC stamp>.log, and attempts after
            // the first add "-<n>", for example msiexec-1.4.0-<stamp>-2.log.
            for (int attempt = 1; attempt <= MsiAttempts; attempt++)
            {
                // A new log per attempt, so two runs never share one.
                log = Path.Combine(_env.Root, "logs",
                    "msiexec-" + plan.Version + "-"
                    + _env.Now.ToUniversalTime().ToString("yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture)
                    + (attempt > 1 ? "-" + attempt.ToString(CultureInfo.InvariantCulture) : "")
                    + ".log");
                // The logs folder is created before each attempt.
                _env.CreateDir(Path.GetDirectoryName(log));
                string msiArgs = SelfUpdateMsi.Arguments(plan.MsiPath, plan.InstallFolder, log);
                Say("msiexec " + msiArgs);
                exit = _env.RunMsiexec(msiArgs, MsiTimeoutMs);
                Say("msiexec exit " + exit + ": " + SelfUpdateMsi.Describe(exit));
                // Any result other than Busy, success or failure alike, stops the retries at once.
                if (SelfUpdateMsi.Classify(exit) != MsiOutcome.Busy) break;
                // No sleep follows the last attempt, so a third busy result goes straight to
                // InstallBusy.
                if (attempt < MsiAttempts)
                {
                    Say("Another installation is running; trying again in "
                        + (BusyRetryWaitMs / 1000) + " s (attempt " + (attempt + 1) + " of " + MsiAttempts + ").");
                    _env.Sleep(BusyRetryWaitMs);
                }
            }

            // Classified again from the last exit code, which is the only result that counts.
            MsiOutcome o = SelfUpdateMsi.Classify(exit);
            // A pending restart still counts as installed; RestartPending records it for the
            // caller.
            if (o == MsiOutcome.Ok || o == MsiOutcome.OkRestartPending)
                return new SelfUpdateOutcome
                {
                    Kind = SelfUpdateKind.Installed, Current = plan.FromVersion,
                    Latest = plan.Version, MsiLog = log, MsiExit = exit,
                    RestartPending = o == MsiOutcome.OkRestartPending,
                    Message = "Garsania Control was updated from " + plan.FromVersion + " to "
                              + plan.Version + (o == MsiOutcome.OkRestartPending
                                  ? " (Windows reports a restart pending; nothing of Garsania needs it)."
                                  : ".")
                };
            if (o == MsiOutcome.Busy)
                return Failed(SelfUpdateErrors.InstallBusy,
                    "Windows Installer was busy for " + MsiAttempts + " attempts ("
                    + SelfUpdateMsi.Describe(exit) + ").", plan, log, exit);
            return Failed(SelfUpdateErrors.InstallFailed,
                "msiexec failed: " + SelfUpdateMsi.Describe(exit) + ". Log: " + log,
                plan, log, exit);
        }

        /// <summary>
        /// Builds a Failed outcome that, unlike Fail, also carries the msiexec log path and exit
        /// code from the plan run.
        /// </summary>
        SelfUpdateOutcome Failed(SelfUpdateError e, string message, SelfUpdatePlan plan,
                                 string log, int msiExit)
        {
            Say(e.CodeLine + ": " + message);
            return new SelfUpdateOutcome
            {
                Kind = SelfUpdateKind.Failed, Error = e, Message = message, Hint = e.Hint,
                Current = plan.FromVersion, Latest = plan.Version, MsiLog = log, MsiExit = msiExit
            };
        }

        /// <summary>
        /// Runs after every apply; any exception inside is logged and swallowed so it cannot
        /// replace the outcome.
        /// </summary>
        void Finish(SelfUpdatePlan plan, SelfUpdateOutcome o)
        {
            try
            {
                if (plan != null)
                {
                    bool installed = o.Kind == SelfUpdateKind.Installed;
                    bool failed = o.Kind == SelfUpdateKind.Failed;
                    // Only an install or a failure rewrites the result file; policy,
                    // AlreadyCurrent and plan-less outcomes leave it as it was.
                    if (installed || failed)
                    {
                        // The prior file's Run fields are copied over; Shown starts false for each
                        // new result.
                        string result = Path.Combine(_env.Root, "last-result.json");
                        // Preserve the health run's own fields: the two
                        // processes write the same file.
                        SelfUpdateResult prior = SelfUpdateResultIo.ReadVia(_env, result);
                        // When the outcome has no msiexec log (an empty MsiLog), Log points to the
                        // shared self-update log instead.
                        SelfUpdateResult res = new SelfUpdateResult
                        {
                            Utc = _env.Now.ToUniversalTime().ToString(
                                "o", CultureInfo.InvariantCulture),
                            From = plan.FromVersion, To = plan.Version,
                            Ok = installed,
                            Code = o.Error != null ? o.Error.Code : "",
                            Exit = o.ExitCode, MsiExit = o.MsiExit,
                            Message = o.Message,
                            Log = o.MsiLog.Length > 0 ? o.MsiLog : SelfUpdatePaths.Log,
                            Shown = false,
                            RunUtc = prior != null ? prior.RunUtc : "",
                            RunOutcome = prior != null ? prior.RunOutcome : "",
                            RunMessage = prior != null ? prior.RunMessage : "",
                            RunExit = prior != null ? prior.RunExit : 0
                        };
                        SelfUpdateResultIo.WriteVia(res, _env, result);
                    }
                    // Log pruning, and the relaunch below, run whatever the outcome kind, as long
                    // as a plan was read; an empty RelaunchExe or a missing file means no
                    // relaunch.
                    PruneLogs();
                    // Only a plan made with a window to reopen starts it
                    // again, from the installed build.
                    if (plan.RelaunchExe.Length > 0 && _env.FileExists(plan.RelaunchExe))
                    {
                        Say("Opening " + plan.RelaunchExe + " again.");
                        // The relaunched program starts in its own folder as its working
                        // directory.
                        _env.Relaunch(plan.RelaunchExe, Path.GetDirectoryName(plan.RelaunchExe));
                    }
                }
            }
            catch (Exception ex) { Say("finish: " + ex.Message); }
        }

        /// <summary>
        /// True when path resolves inside root. The root gets exactly one trailing separator, so
        /// C:\data does not match C:\database\x.msi.
        /// </summary>
        static bool IsUnder(string root, string path)
        {
            // A blank root or path, or one that GetFullPath rejects, counts as not inside.
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
            string r, p;
            try
            {
                r = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                p = Path.GetFullPath(path);
            }
            catch { return false; }
            // The comparison ignores case, and a path equal to the root itself does not match,
            // because of the appended separator.
            return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }
    }

    // ------------------------------------------------------------------
    // The last-update result file, and the fields of the last run.
    // ------------------------------------------------------------------
    public static class SelfUpdateResultIo
    {
        /// <summary>
        /// Serializes the whole result, replacing the file's previous contents.
        /// </summary>
        public static void WriteVia(this SelfUpdateResult r, ISelfUpdateEnv env, string path)
        {
            env.WriteText(path, Json.Serialize(r.ToJson(), true));
        }

        /// <summary>
        /// The counterpart of Finish: it updates only the Run fields and keeps the rest of an
        /// existing file, and starts from an empty result when the file is missing or unreadable.
        /// </summary>
        public static void RecordRun(ISelfUpdateEnv env, string path, DateTime utc, string outcome,
                                     string message, int exit)
        {
            SelfUpdateResult r = SelfUpdateResultIo.ReadVia(env, path) ?? new SelfUpdateResult();
            r.RunUtc = utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            r.RunOutcome = outcome;
            r.RunMessage = message;
            r.RunExit = exit;
            r.WriteVia(env, path);
        }

        /// <summary>
        /// Returns null for a missing file and for any read or parse failure, so callers treat a
        /// corrupt file as absent.
        /// </summary>
        public static SelfUpdateResult ReadVia(ISelfUpdateEnv env, string path)
        {
            if (!env.FileExists(path)) return null;
            try { return SelfUpdateResult.FromJson(Json.ParseObject(env.ReadText(path))); }
            catch { return null; }
        }
    }

    // ------------------------------------------------------------------
    // The arguments of the `self-update` verb.
    // ------------------------------------------------------------------
    public sealed class SelfUpdateArgs
    {
        /// <summary>
        /// Each flag is set once its switch appears; repeating a switch changes nothing.
        /// </summary>
        public bool Check;
        public bool Quiet;
        public bool Yes;
        public bool Help;
        /// <summary>
        /// Empty means --apply was not given; otherwise it holds the plan path without wrapping
        /// quotes.
        /// </summary>
        public string ApplyPlan = "";
        public string VerifyFile = "";       // --verify-file <msi>
        public string ExpectVersion = "";    // --expect-version 1.4.0
        public string ExpectSha256 = "";     // --expect-sha256 <64 hex>
        /// <summary>
        /// -1 means the switch was not given; the parser only stores values above zero.
        /// </summary>
        public long ExpectSize = -1;         // --expect-size <bytes>
        /// <summary>
        /// Empty means the arguments parsed; otherwise it holds the first error, and the fields
        /// reflect only what came before it.
        /// </summary>
        public string Error = "";
    }

    public static class SelfUpdateArgsParser
    {
        /// <summary>
        /// Everything after the verb. Unknown switches are an error.
        /// A plan path may be wrapped in double quotes by the helper
        /// (Proc.Quote); those wrapping quotes are removed here.
        /// </summary>
        public static SelfUpdateArgs Parse(IEnumerable<string> args)
        {
            // Parsing stops at the first error, so later arguments are not examined.
            SelfUpdateArgs a = new SelfUpdateArgs();
            List<string> list = new List<string>(args ?? new string[0]);
            // A leading verb, "self-update" or "selfupdate" in any case, is dropped so the same
            // parser accepts the full command line or only the switches.
            if (list.Count > 0 && (string.Equals(list[0], "self-update",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(list[0], "selfupdate", StringComparison.OrdinalIgnoreCase)))
                list.RemoveAt(0);

            for (int i = 0; i < list.Count; i++)
            {
                string raw = list[i];
                string key = raw;
                string val = null;
                // Only "--" switches can take "=value", and only when "=" is not the first
                // character; "-q=1" stays whole and falls to the unknown-option case.
                if (raw.StartsWith("--") && raw.IndexOf('=') > 0)
                {
                    key = raw.Substring(0, raw.IndexOf('='));
                    val = raw.Substring(raw.IndexOf('=') + 1);
                }
                // A value attached with "=" to a plain flag such as --check is ignored.
                switch (key.ToLowerInvariant())
                {
                    case "--check": a.Check = true; break;
                    case "--quiet":
                    case "-q": a.Quiet = true; break;
                    case "-y":
                    case "--yes": a.Yes = true; break;
                    case "-h":
                    case "-?":
                    case "--help": a.Help = true; break;
                    case "--apply":
                        // Without "=", the next argument is taken as the value unless it starts
                        // with "-", so "--apply -x" fails with the missing-plan error.
                        if (val == null && i + 1 < list.Count && !list[i + 1].StartsWith("-"))
                            val = list[++i];
                        if (string.IsNullOrWhiteSpace(val)) { a.Error = "--apply needs the plan file."; return a; }
                        a.ApplyPlan = val.Trim().Trim('"');
                        break;
                    case "--verify-file":
                    case "--expect-size":
                    case "--expect-version":
                    case "--expect-sha256":
                        if (val == null && i + 1 < list.Count && !list[i + 1].StartsWith("-"))
                            val = list[++i];
                        // The message repeats the switch as it was typed, in its original case.
                        if (string.IsNullOrWhiteSpace(val)) { a.Error = key + " needs a value."; return a; }
                        val = val.Trim().Trim('"');
                        switch (key.ToLowerInvariant())
                        {
                            case "--verify-file": a.VerifyFile = val; break;
                            case "--expect-version": a.ExpectVersion = val; break;
                            // The checksum is lowercased, so uppercase hex passes the later
                            // lowercase-only pattern.
                            case "--expect-sha256": a.ExpectSha256 = val.ToLowerInvariant(); break;
                            case "--expect-size":
                                long sz;
                                // NumberStyles.None allows digits only: "1,024", "+5" or " 5"
                                // fail, and so does 0.
                                if (!long.TryParse(val, NumberStyles.None,
                                        CultureInfo.InvariantCulture, out sz) || sz <= 0)
                                { a.Error = "--expect-size needs a number of bytes."; return a; }
                                a.ExpectSize = sz;
                                break;
                        }
                        break;
                    default:
                        a.Error = "Unknown option '" + raw + "' for self-update.";
                        return a;
                }
            }

            SelfVersion probe;
            // The third argument true is the same form ApplyCore uses for plan versions.
            if (a.ExpectVersion.Length > 0 && !SelfVersion.TryParse(a.ExpectVersion, out probe, true))
            { a.Error = "--expect-version needs a 3-part version such as 1.4.0."; return a; }
            if (a.ExpectSha256.Length > 0
                && !Regex.IsMatch(a.ExpectSha256, "^[0-9a-f]{64}$"))
            { a.Error = "--expect-sha256 needs 64 hexadecimal characters."; return a; }
            // The expect switches mean nothing without a file to check, so any of them alone is an
            // error.
            if ((a.ExpectVersion.Length > 0 || a.ExpectSha256.Length > 0
                 || a.ExpectSize > 0) && a.VerifyFile.Length == 0)
            { a.Error = "--expect-version, --expect-sha256 and --expect-size need --verify-file <msi>."; return a; }
            // --verify-file is its own mode and rejects the other action switches; --help may
            // still accompany it.
            if (a.VerifyFile.Length > 0 && (a.Check || a.Yes || a.Quiet || a.ApplyPlan.Length > 0))
            { a.Error = "--verify-file cannot be combined with --check, -y, --quiet or --apply."; return a; }
            if (a.ApplyPlan.Length > 0 && (a.Check || a.Yes))
            { a.Error = "--apply cannot be combined with --check or -y."; return a; }
            return a;
        }

        /// <summary>
        /// True when the arguments change nothing (--check, --verify-file,
        /// --help, or arguments that do not parse): exit 1 is then a success.
        /// </summary>
        public static bool OnlyReads(IEnumerable<string> args)
        {
            SelfUpdateArgs a = Parse(args);
            if (a.Error.Length > 0 || a.Help) return true;
            // --check counts as read-only only without --apply; with both, Parse has already set
            // an error, which the line above treats as read-only.
            return (a.Check && a.ApplyPlan.Length == 0) || a.VerifyFile.Length > 0;
        }
    }

    // ------------------------------------------------------------------
    // What the self-update verb runs with: environment, log, console, HTTP.
    // ------------------------------------------------------------------
    public sealed class SelfUpdateContext
    {
        /// <summary>
        /// Set by the caller; the other fields have defaults for a normal console run.
        /// </summary>
        public ISelfUpdateEnv Env;
        public Logger Log;
        public TextWriter Out = Console.Out;
        public TextWriter Err = Console.Error;
        /// <summary>
        /// A read that throws yields null, the same value a closed input gives.
        /// </summary>
        public Func<string> ReadLine = delegate()
        {
            try { return Console.In.ReadLine(); } catch { return null; }
        };
        /// <summary>
        /// HTTP requests default to WebUpdateHttp unless a caller replaces it.
        /// </summary>
        public IUpdateHttp Http = new WebUpdateHttp();
    }
}
