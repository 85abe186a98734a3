/*
 * Runs the post-reboot resume step of the installer and turns each outcome into an exit code, a
 * status record and, for final results, a telemetry event. Run takes a machine-wide lock and calls
 * Body, which reads the saved state and either completes early, gives up after too many failures,
 * runs the offline install, or runs the online phase-2 msiexec followed by a window handover or a
 * silent launch and container check. Every ending goes through Stop, which writes status, deletes
 * the resume task when the run is final and throws RunnerExit; Run catches it and returns its
 * code. StopFailed adds to a persisted failure counter and decides whether the scheduled task
 * keeps retrying. UserLaunch is the per-session launch window that the handover registers to run
 * at sign-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>
    /// Holds the state of a single runner process: the state loaded once in Body, the lock, and the
    /// current phase and step, which Run's exception handler reports when an unexpected error
    /// escapes.
    /// </summary>
    public sealed class Resume
    {
        Logger _log;
        /// <summary>
        /// Loaded once at the start of Body; later writes go through Status.SaveState, so this copy
        /// does not see them, which is why Failures reads the state again.
        /// </summary>
        JObj _state;
        string _installFolder;
        Mutex _mutex;
        /// <summary>
        /// True only when this process holds the global mutex; Run releases it only in that case.
        /// </summary>
        bool _owned;
        bool _offline;
        /// <summary>
        /// Updated as Body advances so an unexpected exception can be reported at the step where it
        /// happened; the defaults cover errors before phase 2 starts.
        /// </summary>
        string _curPhase = "phase2", _curStep = "resume-start";

        /// <summary>
        /// Reads the persisted state again rather than _state, so a count written by AddFailure
        /// earlier in this run is seen; missing state or a missing key counts as 0.
        /// </summary>
        long Failures()
        {
            JObj st = Status.ReadState();
            return st == null ? 0 : (st.Long("failures") ?? 0);
        }

        /// <summary>
        /// Persists the incremented count as both failures and attempt with a timestamp; with 1
        /// stored it saves and returns 2.
        /// </summary>
        long AddFailure()
        {
            long f = Failures() + 1;
            Status.SaveState("failures", f, "attempt", f, "lastFailureUtc", Utc.Now());
            return f;
        }

        /// <summary>
        /// Taken from the loaded state, defaulting to 3 when state or the key is absent.
        /// </summary>
        long Max() { return _state != null && _state.Long("maxAttempts").HasValue ? _state.Long("maxAttempts").Value : 3; }

        // Maps a phase-2 exit code to the failure taxonomy (GS-RUN-040/-050/-055/-060/-070/-090).
        // Scans the MSI log for the failing custom action or spots AV evidence before calling it an AV block.
        public static Failure Classify(int code, string msiLog, IList<string> evidence)
        {
            // Null evidence becomes an empty list so the joins below never see null.
            evidence = evidence ?? new List<string>();
            if (code == 40)
            {
                string action = "";
                string text = string.Join("\n", evidence);
                // Without a readable MSI log, action stays empty and only the passed evidence is
                // searched.
                if (!string.IsNullOrEmpty(msiLog) && File.Exists(msiLog))
                {
                    try
                    {
                        string[] all = File.ReadAllLines(msiLog);
                        foreach (string l in all)
                        {
                            // The first line reporting a custom action ending with return value 3
                            // names the failing action; later failures are ignored.
                            Match m = Regex.Match(l, @"Action ended .*?: (\w+)\. Return value 3");
                            if (m.Success) { action = m.Groups[1].Value; break; }
                        }
                        text = string.Join("\n", all.Skip(Math.Max(0, all.Length - 400)).Concat(evidence));
                    }
                    catch { }
                }
                // Evidence of a blocked folder access is checked before the action name, so it
                // wins even when a compose action also failed.
                string cfaEvidence = FactsProbe.FindCfaBlockEvidence(text, 60);
                if (cfaEvidence.Length > 0) return new Failure("AV_BLOCKED", "GS-PRE-084", "AV_BLOCK_OBSERVED", cfaEvidence);
                // An empty action matches nothing and falls to the generic Docker install failure.
                if (Regex.IsMatch(action, "DockerCompose")) return new Failure("COMPOSE_DOWNLOAD_FAILED", "GS-RUN-040", "PHASE2_MSIEXEC_FAILED", action);
                return new Failure("DOCKER_INSTALL_FAILED", "GS-RUN-040", "PHASE2_MSIEXEC_FAILED", action);
            }
            if (code == 50)
            {
                // Three sources are tried in order and the first non-empty one is used: block text
                // in the evidence, a recent block event, then folder-access evidence in the
                // evidence text.
                string ev = Preflight.FindAvBlockText(evidence);
                if (ev.Length == 0) ev = FactsProbe.FindAvBlockEvent(60);
                if (ev.Length == 0) ev = FactsProbe.FindCfaBlockEvidence(string.Join("\n", evidence), 60);
                if (ev.Length > 0) return new Failure("AV_BLOCKED", "GS-PRE-084", "AV_BLOCK_OBSERVED", ev);
                return new Failure("START_FAILED", "GS-RUN-050", "LAUNCH_FAILED", "");
            }
            if (code == 55) return new Failure("CONTAINERS_NOT_RUNNING", "GS-RUN-055", "NO_CONTAINERS_RUNNING", "");
            // Exits 81 to 89 take their telemetry code, error code and name from the offline error
            // table.
            if (code >= 81 && code <= 89) { OfflineError o = OfflineErrors.ForExit(code); return new Failure(o.Tel, o.Code, o.Name, ""); }
            if (code == 60) return new Failure("INSTALLER_ERROR", "GS-RUN-060", "MAX_FAILURES", "");
            if (code == 70) return new Failure("INSTALLER_ERROR", "GS-RUN-070", "STATE_MISSING", "");
            // Exits 101 to 199 map to preflight catalog ids by subtracting 100; 184 becomes
            // GS-PRE-084. An id with no catalog entry falls through to GS-RUN-090.
            if (code > 100 && code < 200)
            {
                string codeId = "GS-PRE-" + (code - 100).ToString("D3");
                CatalogEntry ce = Preflight.Entry(codeId);
                if (ce != null) return new Failure(ce.Tel, codeId, ce.Name, "");
            }
            return new Failure("INSTALLER_ERROR", "GS-RUN-090", "RUNNER_EXCEPTION", "");
        }

        /// <summary>
        /// Never returns: it always ends by throwing RunnerExit, which Run turns into the process
        /// exit code, so code after any Stop call runs only when Stop was not reached. Status write
        /// and telemetry errors are logged and do not prevent the exit.
        /// </summary>
        void Stop(int code, string phase, string step, string result, string message, bool removeTask,
            Dictionary<string, string> logs = null, Failure failure = null, string hint = "", bool? retryPending = null, long? failures = null, long? max = null)
        {
            _log.Write("EXIT " + code + " (" + result + "): " + message);
            try { Status.Write(new StatusArgs { Phase = phase, Step = step, Result = result, LastExitCode = (long)code, RebootPending = result == "PendingReboot", Message = message, Logs = logs ?? new Dictionary<string, string>(), ErrorCode = failure != null ? failure.Detail : "", ErrorName = failure != null ? failure.Name : "", Hint = hint, RetryPending = retryPending, Failures = failures, MaxAttempts = max }); }
            catch (Exception ex) { _log.Write("status write failed: " + ex.Message); }
            // Failure telemetry is sent only for final failures, which are the ones that also
            // remove the resume task, so each retried attempt does not emit its own event.
            if (result == "Failed" && removeTask)
            {
                if (failure == null) failure = Classify(code, "", null);
                // For the give-up exit, the classification saved by the last StopFailed replaces
                // the generic one, so telemetry names the cause that used up the attempts.
                if (code == 60) { JObj st = Status.ReadState(); if (st != null && !string.IsNullOrEmpty(st.Str("failureTel"))) failure = new Failure(st.Str("failureTel"), st.Str("failureDetail"), "MAX_FAILURES", ""); }
                try { if (!_offline) Telemetry.MsiFailure(failure.Tel, failure.Detail, "", _log); }
                catch (Exception ex) { _log.Write("install_failed error (ignored): " + ex.Message); }
            }
            if (result == "Succeeded" && !_offline) { try { Telemetry.MsiSuccess("silent", _log); } catch (Exception ex) { _log.Write("telemetry error (ignored): " + ex.Message); } }
            // Leaving the task in place is what lets the scheduled resume task run this runner
            // again.
            if (removeTask) Tasks.Delete("GarsaniaInstallerResume", _log);
            throw new RunnerExit(code);
        }

        /// <summary>
        /// Counts this failure and makes it final when the count reaches the maximum or noRetry is
        /// set. With max 3 and two earlier failures, f is 3, the task is deleted and telemetry
        /// sent; at f 1 the status carries retryPending and the task stays.
        /// </summary>
        void StopFailed(int code, string phase, string step, string what, Dictionary<string, string> logs = null, Failure failure = null, string hint = "", bool noRetry = false)
        {
            long f = AddFailure();
            long max = Max();
            bool terminal = f >= max || noRetry;
            if (failure == null) failure = Classify(code, "", null);
            // Saves the classification so a later give-up exit 60 can report the real cause.
            try { Status.SaveState("failureTel", failure.Tel, "failureDetail", failure.Detail, "failureExit", (long)code); } catch (Exception ex) { _log.Write("state write failed: " + ex.Message); }
            if (failure.Evidence.Length > 0) _log.Write("failure evidence: " + failure.Evidence);
            // The message gets a suffix such as "(failure 1/3; the resume task retries this step
            // in about 5 min)"; a noRetry failure below the maximum gets the not-retried note
            // instead.
            Stop(code, phase, step, "Failed", what + " (failure " + f + "/" + max + (terminal ? (noRetry && f < max ? "; not retried: the package or kit file must be fixed" : "") : "; the resume task retries this step in about 5 min") + ").", terminal, logs, failure, hint, retryPending: !terminal, failures: f, max: max);
        }

        // Silent-path rule: declare success only when the platform is running. Success overrides
        // old failure counters (a later green run returns to green).
        void CompleteIfPlatformUp(string why, int waitSeconds, bool checkPorts = false)
        {
            if (!Docker.PlatformUp(waitSeconds)) return;
            int running = Docker.RunningContainers();
            int expected = Docker.ExpectedServices(_installFolder);
            string portWarn = checkPorts ? UserLaunchFlow.CheckPorts(_installFolder, null, _log) : "";
            // Writes the completion markers before Stop so the state records them even though Stop
            // ends the run.
            Status.SaveState("phase2Done", true, "launchDoneUtc", Utc.Now(), "runningContainers", (long)running, "expectedServices", (long)expected);
            Stop(0, "done", "complete", "Succeeded", "Garsania installed and started (" + why + "; " + running + " container(s) running" + (expected > 0 ? ", kit defines " + expected + " service(s)" : "") + ")." + (portWarn.Length > 0 ? " Warning: " + portWarn : ""), removeTask: true);
        }

        /// <summary>
        /// Returns the exit code: 75 when another runner holds the lock, the RunnerExit code from
        /// Stop, or 90 for an unexpected exception.
        /// </summary>
        public int Run()
        {
            Paths.EnsureDirs();
            _log = new Logger(Paths.Log("resume.log"), "pid", false);
            try
            {
                _log.Write("Resume runner started as " + Environment.UserDomainName + "\\" + Environment.UserName + " (uptime " + (Environment.TickCount / 60000) + " min)");
                // A Global name makes the lock shared across all sessions, so only one runner
                // works at a time on the machine.
                _mutex = new Mutex(false, "Global\\GarsaniaInstallerResume");
                try { _owned = _mutex.WaitOne(0); }
                catch (AbandonedMutexException) { _owned = true; _log.Write("Previous runner died holding the lock (abandoned mutex); taking over."); }
                if (!_owned) { _log.Write("Another resume runner is active; exiting (75, no status change, no failure counted)."); return 75; }
                return Body();
            }
            catch (RunnerExit rx)
            {
                return rx.Code;
            }
            catch (Exception ex)
            {
                // An unexpected exception counts as a failure but the resume task is not deleted,
                // so the scheduled task runs the runner again.
                string msg = "Unexpected error in the resume runner at " + _curPhase + "/" + _curStep + ": " + ex.Message;
                _log.Write("EXCEPTION: " + msg + "\r\n" + ex);
                long f = 0;
                try { f = AddFailure(); } catch (Exception e2) { _log.Write("failure count update failed: " + e2.Message); }
                try { Status.Write(new StatusArgs { Phase = _curPhase, Step = _curStep, Result = "Failed", LastExitCode = 90L, Message = msg + " (failure " + f + "; retried by the resume task unless the max is reached).", ErrorCode = "GS-RUN-090", ErrorName = "RUNNER_EXCEPTION" }); } catch (Exception ex2) { _log.Write("status write failed: " + ex2.Message); }
                // Saves the classification so a later give-up exit reports GS-RUN-090 as the
                // cause.
                try { Status.SaveState("failureTel", "INSTALLER_ERROR", "failureDetail", "GS-RUN-090", "failureExit", 90L); } catch { }
                return 90;
            }
            finally
            {
                if (_owned && _mutex != null) { try { _mutex.ReleaseMutex(); } catch (Exception ex) { _log.Write("mutex release: " + ex.Message); } }
            }
        }

        int Body()
        {
            _state = Status.ReadState();
            // Stop throws, so everything below can read _state without a null check.
            if (_state == null || string.IsNullOrEmpty(_state.Str("msiPath"))) Stop(70, "phase2", "resume-start", "Failed", "state.json is missing or corrupt; re-run the installer.", removeTask: true);
            _offline = InstallSource.Normalize(_state.Str("source")) == "offline";
            _installFolder = !string.IsNullOrEmpty(_state.Str("installFolder")) ? _state.Str("installFolder") : Paths.DefaultInstallFolder;
            string mode = !string.IsNullOrEmpty(_state.Str("installMode")) ? _state.Str("installMode") : "silent";
            bool done = _state.Bool("phase2Done");
            long max = Max();
            JObj st0 = Status.ReadStatus();
            _log.Write("installMode=" + mode + " phase2Done=" + done + " failures=" + Failures() + "/" + max + " status=" + (st0 != null ? st0.Str("phase") + "/" + st0.Str("step") + "/" + st0.Str("result") : "none"));

            // A run that already succeeded or was handed to the user window only removes the
            // resume task and exits 0 without touching the status.
            if (st0 != null && (st0.Str("result") == "Succeeded" || st0.Str("result") == "PendingUserLaunch"))
            {
                _log.Write("Nothing to do (status " + st0.Str("result") + ").");
                Tasks.Delete("GarsaniaInstallerResume", _log);
                return 0;
            }

            // Success detected anywhere (even during a later failure): a green install counts as Succeeded.
            if (mode == "silent" && (done || (st0 != null && (st0.Str("phase") == "launch" || st0.Str("phase") == "done"))))
                CompleteIfPlatformUp("verified: docker running with containers up", 0);

            // Only real phase-2/launch attempts count. Stopping early is NOT a failure and does not increment the counter.
            if (Failures() >= max) Stop(60, done ? "launch" : "phase2", "resume-start", "Failed", "Gave up after " + max + " failures. Collect diagnostics and contact support.", removeTask: true);

            // Offline installs take a separate path and never reach the online msiexec code below.
            if (InstallSource.Normalize(_state.Str("source")) == "offline") return OfflineBody(mode);

            if (!done)
            {
                // May end the run with exit 3010 when the expected reboot has not happened yet.
                WaitForReboot();
                string msi = _state.Str("msiPath");
                if (!File.Exists(msi)) Stop(70, "phase2", "resume-start", "Failed", "The cached MSI is missing (" + msi + "); re-run the installer.", removeTask: true);
                // Waits up to 10 minutes for DNS, retrying every 15 seconds; phase 2 goes ahead
                // even if name resolution never succeeds, which is only logged.
                DateTime netDeadline = DateTime.UtcNow.AddMinutes(10);
                bool dns = false;
                while (DateTime.UtcNow < netDeadline)
                {
                    try { System.Net.Dns.GetHostAddresses("download.docker.com"); dns = true; }
                    catch { Thread.Sleep(15000); continue; }
                    break;
                }
                _log.Write("Network wait done (DNS ok: " + dns + ").");

                // May end the run as a counted failure when the recheck reports a blocking
                // obstacle.
                Recheck(skipNetwork: false);

                _curPhase = "phase2"; _curStep = "msiexec";
                // Phase 2 runs through the bootstrap MSI: /i + REINSTALL + AFTERREBOOT=1.
                string p2log = Paths.Log("msi-phase2-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                // The same bootstrap MSI is reinstalled with the resume properties set, logging
                // verbosely to a timestamped file so each attempt keeps its own log.
                string args = "/i \"" + msi + "\" AFTERREBOOT=1 GARSANIA_RESUMED=1 REINSTALL=ALL REINSTALLMODE=vomus /qn /norestart /l*vx \"" + p2log + "\"";
                int code;
                DateTime msiDeadline = DateTime.UtcNow.AddMinutes(30);
                // Exit 1618 means another Windows Installer operation is running; the loop retries
                // every 30 seconds for up to 30 minutes, and the do-while ensures at least one
                // attempt.
                do
                {
                    Status.Write(new StatusArgs { Phase = "phase2", Step = "msiexec", Result = "InProgress", Message = "Phase 2 (Docker engine) running.", Logs = Status.Logs("msiPhase2", p2log, "resume", _log.FilePath) });
                    _log.Write("msiexec " + args);
                    code = Proc.Run(Path.Combine(Paths.System32, "msiexec.exe"), args, -1, _log, "msiexec", false, null, null, null, null).ExitCode;
                    _log.Write("phase-2 msiexec exit " + code);
                    if (code != 1618) break;
                    Thread.Sleep(30000);
                } while (DateTime.UtcNow < msiDeadline);

                // A still busy installer is not counted as a failure and keeps the task, so the
                // next scheduled run tries again.
                if (code == 1618) Stop(1618, "phase2", "msiexec", "InProgress", "Windows Installer busy for 30 min; the resume task retries in about 5 min.", removeTask: false);
                // Reboot-request exit codes count as success here; any other non-zero exit is
                // classified from the phase-2 log.
                if (code != 0 && !Status.IsRebootCode(code))
                {
                    Failure f = Classify(40, p2log, null);
                    bool av = f.Tel == "AV_BLOCKED";
                    string hint = av ? "Microsoft Defender Controlled Folder Access blocked Docker (GS-PRE-084: " + f.Evidence + "). Allow it: Add-MpPreference -ControlledFolderAccessAllowedApplications 'C:\\Program Files\\Docker\\dockerd.exe','C:\\Program Files\\Docker\\docker.exe', then run the installer again." : "";
                    StopFailed(40, "phase2", "msiexec", "Phase-2 msiexec failed with exit " + code + (av ? ": GS-PRE-084 AV_BLOCK_OBSERVED (Controlled Folder Access)" : ""), Status.Logs("msiPhase2", p2log), f, hint);
                }
                if (Status.IsRebootCode(code)) _log.Write("phase 2 returned " + code + " (reboot requested); continuing, Docker is already started by the MSI.");

                // Once phase 2 succeeds the failure count and attempt reset to 0, so launch
                // failures start a fresh count and msiexec is not rerun.
                Status.SaveState("phase2Done", true, "phase2DoneUtc", Utc.Now(), "phase2ExitCode", (long)code, "failures", 0L, "attempt", 0L);
                done = true;
                _log.Write("phase2Done recorded; msiexec will not run again.");
            }
            else _log.Write("Phase 2 already done (state.phase2Done); skipping msiexec, resuming at launch/verify.");

            // In GUI mode the launch runs in the user's session window instead of here.
            if (mode == "gui") return HandOverToWindow("user-launch", offline: false, awaitFiles: false);

            // Silent: verify past results (we may be right after phase 2).
            CompleteIfPlatformUp("verified after phase 2: containers already up", 0);

            // From here on an unexpected exception is reported under the launch phase.
            _curPhase = "launch";
            _curStep = "launch-platform";
            Status.Write(new StatusArgs { Phase = "launch", Step = "launch-platform", Result = "InProgress", LastExitCode = 0L, Message = "Starting the Garsania platform (docker-compose pull/up).", Logs = Status.Logs("launch", Paths.LaunchLog) });
            int lc = Launch.Run(_installFolder, false, _log);
            _log.Write("platform launch exit " + lc);
            if (lc != 0)
            {
                // The last 200 launch-log lines serve as evidence for the AV check in Classify.
                List<string> evidence = Tail(Paths.LaunchLog, 200);
                Failure f = Classify(50, "", evidence);
                string hint = f.Tel == "AV_BLOCKED" ? "Security software blocked Docker (GS-PRE-084). Exclude: C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe" : "";
                StopFailed(50, "launch", "launch-platform", "Platform launch failed (exit " + lc + ")", Status.Logs("launch", Paths.LaunchLog), f, hint);
            }

            _curStep = "verify-containers";
            // Waits up to 120 seconds and also checks ports; on success Stop throws, so the next
            // line runs only when no platform is up.
            CompleteIfPlatformUp("silent, headless launch", 120, checkPorts: true);
            StopFailed(55, "launch", "verify-containers", "the platform start exited 0 but no container is running after 2 min", Status.Logs("launch", Paths.LaunchLog));
            return 55;
        }

        /// <summary>
        /// Does nothing unless the state marks a reboot as pending. If the reboot is not confirmed
        /// the run ends with exit 3010 and keeps the task so it resumes at the next startup;
        /// otherwise the flag is cleared and the evidence saved so later runs skip this check.
        /// </summary>
        void WaitForReboot()
        {
            if (!_state.Bool("rebootPending")) return;
            string ev;
            bool ok = Boot.Rebooted(_state, out ev);
            _log.Write("Reboot check: " + ev);
            if (!ok) Stop(3010, "reboot", "resume-wait-reboot", "PendingReboot", "Reboot required before phase 2; it resumes automatically at the next startup.", removeTask: false);
            Status.SaveState("rebootPending", false, "rebootDoneUtc", Utc.Now(), "rebootEvidence", ev);
        }

        // Recheck before running phase 2. A blocking obstacle stops the run as a counted failure.
        // A crash in the recheck itself does not block phase 2.
        void Recheck(bool skipNetwork)
        {
            _curStep = "preflight-phase2";
            Report pr = null;
            try
            {
                // Checks the user chose to accept, as stored in the state, are passed to the
                // preflight run.
                var accept = Preflight.AcceptList(_state.Str("accept") ?? "");
                List<Check> checks = Preflight.Run(FactsProbe.Gather(_installFolder, "phase2", skipNetwork, null), "phase2", accept);
                pr = Preflight.MakeReport(checks, "phase2");
                foreach (string l in Preflight.FormatLines(checks)) _log.Write("phase-2 recheck: " + l);
                // The report is written to a file that the failure status links as its log.
                JsonFile.WriteAtomic(Paths.Log("preflight-phase2.json"), pr.ToJson());
            }
            catch (Exception ex) { _log.Write("phase-2 recheck error (ignored, phase 2 continues): " + ex.Message); pr = null; }
            // Only a block result stops the run, using the report's own exit code and telemetry
            // fields; a null report from a crash lets phase 2 continue.
            if (pr != null && pr.Result == "block")
                StopFailed(pr.ExitCode, "phase2", "preflight-phase2", pr.ErrorCode + " " + pr.ErrorName + ": " + pr.Message, Status.Logs("preflight", Paths.Log("preflight-phase2.json")), new Failure(pr.TelemetryCode, pr.ErrorCode, pr.ErrorName, ""), pr.Hint);
            _log.Write("phase-2 recheck: " + (pr != null ? pr.Result : "skipped"));
        }

        // Source-aware phase 2: online = automatic Docker download + REINSTALL phase 2 above;
        // offline = install of the platform package plus the client's kit file.
        public enum OfflineAction { Headless = 0, UserWindow = 1, UserWindowAwaitFiles = 2 }

        /// <summary>
        /// GUI mode always gets the window, whether or not files are known. In silent mode both a
        /// package and a kit file are needed for headless; if either is blank or whitespace the
        /// window opens and asks for the files.
        /// </summary>
        public static OfflineAction DecideOffline(string mode, string packagePath, string kitFile)
        {
            bool have = !string.IsNullOrWhiteSpace(packagePath) && !string.IsNullOrWhiteSpace(kitFile);
            if (mode == "gui") return OfflineAction.UserWindow;
            return have ? OfflineAction.Headless : OfflineAction.UserWindowAwaitFiles;
        }

        // Headless: unattended install from the package and kit file. Otherwise the user-session
        // window takes over, waiting for the files when they are missing.
        int OfflineBody(string mode)
        {
            string package = _state.Str("packagePath") ?? "";
            string kitFile = _state.Str("kitFile") ?? "";
            OfflineAction action = DecideOffline(mode, package, kitFile);
            _log.Write("source=offline (" + action + "): the online phase 2 (Docker download, msiexec REINSTALL AFTERREBOOT) is not run. package='" + package + "' kitFile='" + kitFile + "'");
            WaitForReboot();
            // Offline: the recheck skips the network probe.
            Recheck(skipNetwork: true);
            // Any window outcome hands over and exits 0 without counting a failure.
            if (action != OfflineAction.Headless) return HandOverToWindow("--offline", offline: true, awaitFiles: action == OfflineAction.UserWindowAwaitFiles);
            _curPhase = "phase2"; _curStep = "offline-install";
            LaunchOutcome oo = OfflineFlow.Execute(null, null, _log, null, new OfflineOptions { PackagePath = package, KitFile = kitFile, InstallFolder = _installFolder });
            // A successful offline install records completion and ends the run through Stop.
            if (oo.Kind == LaunchKind.Succeeded)
            {
                int running = Docker.RunningContainers();
                int expected = Docker.ExpectedServices(_installFolder);
                Status.SaveState("phase2Done", true, "phase2DoneUtc", Utc.Now(), "launchDoneUtc", Utc.Now(), "runningContainers", (long)running, "expectedServices", (long)expected);
                Stop(0, "done", "complete", "Succeeded", "Garsania installed from an offline package and started (silent; " + running + " container(s) running" + (expected > 0 ? ", kit defines " + expected + " service(s)" : "") + ").", removeTask: true);
            }
            // A failed outcome reporting exit 0 is treated as 90 so it is never recorded as
            // success.
            int code = oo.ExitCode != 0 ? oo.ExitCode : 90;
            OfflineError oe = OfflineErrors.ForExit(code);
            string detail = oo.Failure != null ? oo.Failure.Code : "";
            Failure f = Classify(code, "", Tail(Paths.LaunchLog, 200));
            // The detail code and name from the offline outcome replace the classified ones, while
            // the telemetry code comes from the offline error table when it has an entry for the
            // exit code.
            if (detail.Length > 0 && oo.Failure != null) f = new Failure(oe != null ? oe.Tel : f.Tel, detail, oo.Failure.Name.Length > 0 ? oo.Failure.Name : f.Name, "");
            // Exits 50 and 55 are launch problems and are reported under the launch phase; all
            // others under the offline install step.
            bool launchPhase = code == 50 || code == 55;
            string what = (oo.Failure != null ? oo.Failure.MessageShort : "The offline install failed") + " (exit " + code + ")";
            StopFailed(code, launchPhase ? "launch" : "phase2", launchPhase ? (code == 55 ? "verify-containers" : "launch-platform") : "offline-install", what, Status.Logs("offline", Paths.OfflineLog, "launch", Paths.LaunchLog), f, oo.Failure != null ? oo.Failure.Hint : "", noRetry: oo.NoRetry);
            return code;
        }

        /// <summary>
        /// Registers a task that opens the window at the installing user's sign-in, marks the
        /// status PendingUserLaunch, starts the task now if that user is signed in, then deletes
        /// the resume task and returns 0. A registration error goes to StopFailed with exit 56,
        /// which ends the run.
        /// </summary>
        int HandOverToWindow(string args, bool offline, bool awaitFiles)
        {
            _curPhase = "launch";
            _curStep = "register-user-launch";
            string sid = _state.Str("installUserSid") ?? "";
            string sessionAccount;
            try
            {
                sessionAccount = sid.Length > 0 ? Session.AccountFromSid(sid) : "";
                // The launch window exe is preferred; the offline window cannot fall back to the setup exe.
                string gui = Path.Combine(Paths.GsRoot, UserLaunch.GuiExeName);
                // The offline window cannot run from the setup executable, so a missing launch
                // window executable is a registration failure.
                if (offline && !File.Exists(gui)) throw new InvalidOperationException("garsania-launch.exe is missing; the offline install needs its window or the unattended command (garsania-setup.exe offline-install)");
                string taskExe = File.Exists(gui) ? gui : Path.Combine(Paths.GsRoot, "garsania-setup.exe");
                _log.Write("User launch task runs " + taskExe + " " + args);
                ProcResult r = Tasks.Register("GarsaniaUserLaunch", Tasks.UserLaunchXml(taskExe, args, sessionAccount), _log);
                if (r.ExitCode != 0) throw new InvalidOperationException("schtasks /Create exited " + r.ExitCode + ": " + string.Join(" ", r.AllLines));
                // When the saved user id does not resolve to an account, this fallback name is
                // used for the state and the messages.
                if (sessionAccount.Length == 0) sessionAccount = "BUILTIN\\Administrators";
                Status.SaveState("userLaunchTask", "\\CALVEBEX\\GarsaniaUserLaunch", "userLaunchAccount", sessionAccount);
                _log.Write("Registered \\CALVEBEX\\GarsaniaUserLaunch for " + sessionAccount + " (Interactive, AtLogOn).");
            }
            catch (Exception ex)
            {
                StopFailed(56, "launch", "register-user-launch", (offline ? "Phase 1 done, but the offline install window could not be registered: " : "Phase 2 done, but the user launch task could not be registered: ") + ex.Message);
                sessionAccount = "";
            }
            bool loggedOn = Session.LoggedOn(sid);
            string istep = loggedOn ? "user-launch-started" : "await-user-logon";
            string imsg = offline
                ? (loggedOn
                    ? "Phase 1 done; opening " + (awaitFiles ? "the offline install window (it asks for the platform package and the kit file)" : "the offline install window") + " in the session of " + sessionAccount + "."
                    : "Phase 1 done; " + (awaitFiles ? "the offline install window (it asks for the platform package and the kit file)" : "the offline install window") + " opens when " + sessionAccount + " signs in.")
                : (loggedOn
                    ? "Phase 2 done; opening the launch window in the session of " + sessionAccount + "."
                    : "Phase 2 done; the launch window opens when " + sessionAccount + " signs in.");
            // This status makes the next resume run exit early at the already-done check.
            Status.Write(new StatusArgs { Phase = "launch", Step = istep, Result = "PendingUserLaunch", LastExitCode = 0L, Message = imsg, Logs = Status.Logs("userLaunch", Paths.Log("user-launch.log")) });
            if (loggedOn)
            {
                // If starting the task now fails, the sign-in trigger still opens the window
                // later.
                if (Tasks.Run("GarsaniaUserLaunch", _log)) _log.Write("User launch task started now (user signed in).");
                else _log.Write("schtasks /Run failed; the AtLogOn trigger still fires at the next sign-in.");
            }
            _log.Write("EXIT 0 (PendingUserLaunch): " + imsg);
            Tasks.Delete("GarsaniaInstallerResume", _log);
            return 0;
        }

        public static List<string> Tail(string file, int n)
        {
            try
            {
                string[] all = File.ReadAllLines(file);
                return all.Skip(Math.Max(0, all.Length - n)).ToList();
            }
            catch { return new List<string>(); }
        }
    }

    // Launch window (user session): runs the platform launch, logs to user-launch.log and prints the
    // result; the window stays open until Enter only with wait.
    public static class UserLaunch
    {
        public const string GuiExeName = "garsania-launch.exe";

        /// <summary>
        /// Only the first window in a session runs the launch; a second returns 0 at once. The
        /// finally block releases the mutex only if owned and disposes it, and with wait it pauses
        /// for Enter on every path, including the second-instance return and exceptions.
        /// </summary>
        public static int Run(bool wait)
        {
            Paths.EnsureDirs();
            Logger log = new Logger(Paths.Log("user-launch.log"), "ps", false);
            bool owned = false;
            Mutex launchMutex = null;
            try
            {
                launchMutex = AcquireSingleInstance(out owned);
                if (!owned) {
                    log.Write("Another launch window is already running; nothing to do.");
                    return 0;
                }
                // Setting the title can throw when no console is attached, which is ignored.
                try { Console.Title = "Garsania platform launch"; } catch { }
                LaunchOutcome o = UserLaunchFlow.Execute(null, null, log, null);
                foreach (string l in o.ConsoleLines) Console.WriteLine(l);
                return o.ExitCode;
            }
            finally
            {
                if (owned && launchMutex != null) { try { launchMutex.ReleaseMutex(); } catch { } }
                if (launchMutex != null) launchMutex.Dispose();
                if (wait)
                {
                    try { Console.WriteLine(); Console.WriteLine("Press Enter to close this window."); Console.ReadLine(); } catch { }
                }
            }
        }

        // One launch window per session (Local\\ namespace).
        public static Mutex AcquireSingleInstance(out bool owned)
        {
            Mutex m = new Mutex(false, "Local\\GarsaniaLaunchWindow");
            // An abandoned mutex from a crashed window counts as owned, so a new window can still
            // start.
            try { owned = m.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            return m;
        }

        // The launch window executable next to this assembly, or null when it is not present.
        public static string GuiExe()
        {
            try
            {
                // Resolved from the executing assembly's location; any error in building the path
                // also yields null.
                string p = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), GuiExeName);
                return File.Exists(p) ? p : null;
            }
            catch { return null; }
        }
    }
}
