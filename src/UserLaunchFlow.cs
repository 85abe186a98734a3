using System;
using System.IO;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>
    /// The launch window's brain: starts the platform, verifies that containers are running
    /// and records the outcome in status.json.
    ///
    /// Shape it must keep:
    ///   status.json  phase "launch" step "user-launch" InProgress
    ///   →  this runner
    ///   →  status.json Succeeded (or Failed / PendingUserLaunch again when cancelled).
    /// </summary>
    public static class UserLaunchFlow
    {
        /// <summary>
        /// Name of the mutex that keeps one launch window per logon session ("Local\" is per
        /// logon session).
        /// </summary>
        public const string MutexName = @"Local\GarsaniaLaunchWindow";

        /// Exit code the window reports when the user closed it before the start finished.
        public const int CancelledExit = 1223;

        /// <summary>When set, replaces the port check.</summary>
        public static Func<string, ProcControl, Logger, string> PortCheckOverride;

        /// <summary>
        /// What status.json already says about the user launch: Succeeded on the launch or done
        /// phase, at step "user-launch" or "complete", means there is nothing left to do.
        /// </summary>
        public static bool IsAlreadyDone()
        {
            // A missing status file counts as not done, so a first run always proceeds to start
            // the platform.
            var st = Status.ReadStatus();
            if (st == null || st.Str("result") != "Succeeded") return false;
            // Only the launch and done phases count, so a Succeeded result left by an earlier
            // phase does not skip the launch.
            if (st.Str("phase") != "launch" && st.Str("phase") != "done") return false;
            return st.Str("step") == "user-launch" || st.Str("step") == "complete";
        }

        /// <summary>
        /// Last line of defence: anything the flow did not see coming still turns into
        /// status.json instead of a window that never answers.
        /// </summary>
        public static LaunchOutcome FromException(Exception ex, Logger log)
        {
            log.Write("launch window error: " + ex);
            var sa = new StatusArgs
            {
                Phase = "launch", Step = "user-launch", Result = "Failed",
                LastExitCode = 90,
                Message = "Launch window error: " + ex.Message,
                Logs = Status.Logs("launch", Paths.LaunchLog),
                ErrorCode = "GS-RUN-090",
                ErrorName = "RUNNER_EXCEPTION"
            };
            var o = new LaunchOutcome();
            // Fail writes status.json first; if that write throws, the catch below still builds
            // the same failure panel from the same arguments.
            try { return Fail(o, sa, 90, log, "INSTALLER_ERROR",
                              "GS-RUN-090", "Garsania launch FAILED: " + ex.Message, true); }
            catch (Exception e) // even the status write failed (disk full): say it and stop
            {
                log.Write("could not record the failure: " + e.Message);
                o.Kind = LaunchKind.Failed;
                o.ExitCode = 90;
                o.Failure = FailureModel.FromStatus(sa, Paths.LaunchLog, Paths.SupportLogDir);
                return o;
            }
        }

        /// <summary>
        /// Run the user-facing launch and return what the window should show. Raises no events
        /// itself; the caller (the window, on its UI thread) subscribes before calling.
        /// </summary>
        public static LaunchOutcome Execute(ILaunchSink sink, ProcControl ctl, Logger log, string relaunchExe)
        {
            var o = new LaunchOutcome();
            var st = Status.ReadStatus();
            // IsAlreadyDone reads the status again, so st is non-null whenever this branch runs
            // and the log line below cannot dereference null.
            if (IsAlreadyDone())
            {
                log.Write("Launch already " + st.Str("result") + " (step " + st.Str("step") + "); nothing to do.");
                Tasks.Delete("GarsaniaUserLaunch", log);
                o.Kind = LaunchKind.AlreadyDone;
                return o;
            }
            // An InProgress user-launch status means a previous window died mid-start; it is only
            // logged, because the start is rerun anyway.
            if (st != null && st.Str("result") == "InProgress" && st.Str("step") == "user-launch")
                log.Write("The previous launch window did not finish (status InProgress); starting again.");

            // The logon task has served its purpose for this session.
            Tasks.Delete("GarsaniaUserLaunch", log);

            var state = Status.ReadState();
            // An empty or missing installFolder in the state file falls back to the default
            // folder, never to an empty path.
            var installFolder = state != null && !string.IsNullOrEmpty(state.Str("installFolder"))
                ? state.Str("installFolder") : Paths.DefaultInstallFolder;
            o.InstallFolder = installFolder;
            log.Write("Window opened as " + Environment.UserDomainName + @"\" + Environment.UserName +
                      "; starting the platform in " + installFolder);

            // No Succeeded yet: if this window is closed mid-start, the start runs again next time.
            Status.Write(new StatusArgs
            {
                Phase = "launch", Step = "user-launch", Result = "InProgress",
                Message = "Launch window open; starting the Garsania platform (docker-compose pull/up).",
                Logs = Status.Logs("launch", Paths.LaunchLog, "userLaunch", log.FilePath)
            });

            return StartAndVerify(o, sink, ctl, log, relaunchExe, "user-launch",
                                  "user-launch", state, installFolder, skipPull: false,
                                  successMessage: "Garsania installed and started (gui, visible launch window).",
                                  telemetryTrigger: "gui", telemetry: true);
        }

        /// <summary>
        /// Start the platform in <paramref name="installFolder"/> and verify containers, then
        /// record the result.
        /// </summary>
        internal static LaunchOutcome StartAndVerify(LaunchOutcome o, ILaunchSink sink,
            ProcControl ctl, Logger log, string relaunchExe, string relaunchArgs,
            string step, JObj state, string installFolder,
            bool skipPull, string successMessage, string telemetryTrigger = "gui", bool telemetry = true)
        {
            Launch.LaunchResult sr;
            try
            {
                // A null sink means there is no window, so the start runs hidden and the later
                // verification uses Docker.PlatformUp instead of VerifyRunning.
                sr = Launch.Start(installFolder, echo: sink != null, caller: log,
                                  sink: sink, ctl: ctl, skipPull: skipPull);
            }
            catch (Exception ex)
            {
                // Already logged by the runner if it got that far; this is the belt for the rest.
                log.Write("platform launch threw: " + ex.Message);
                return Fail(o, new StatusArgs
                {
                    Phase = "launch", Step = step, Result = "Failed",
                    LastExitCode = 90,
                    Message = "Launch window error: " + ex.Message,
                    Logs = Status.Logs("launch", Paths.LaunchLog),
                    ErrorCode = "GS-RUN-090",
                    ErrorName = "RUNNER_EXCEPTION"
                }, 90, log, "INSTALLER_ERROR", "GS-RUN-090",
                  "Garsania launch FAILED: " + ex.Message, telemetry);
            }
            // A cancelled start is checked before the exit code, so a cancel is never recorded as
            // a failure.
            if (sr.Cancelled) return Interrupted(o, log, relaunchExe, relaunchArgs, state);
            int exit = sr.ExitCode;

            log.Write("platform launch exit " + exit);
            if (exit != 0)
            {
                // The last 200 lines of the launch log are searched for security-software evidence
                // first; the event probe covering the last 60 is the fallback.
                var avTail = Preflight.FindAvBlockText(Resume.Tail(Paths.LaunchLog, 200));
                if (avTail.Length == 0) avTail = FactsProbe.FindAvBlockEvent(60);
                if (avTail.Length > 0)
                {
                    log.Write("AV evidence: " + avTail);
                    var sa = new StatusArgs
                    {
                        Phase = "launch", Step = step, Result = "Failed",
                        LastExitCode = exit,
                        Message = "Platform launch failed (exit " + exit + "): security software blocked Docker (" +
                                  avTail + "). See " + Paths.LaunchLog + ".",
                        Logs = Status.Logs("launch", Paths.LaunchLog),
                        ErrorCode = "GS-PRE-084",
                        ErrorName = "AV_BLOCK_OBSERVED",
                        Hint = "Exclude: C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe"
                    };
                    o.ConsoleLines.Add("GS-PRE-084 AV_BLOCK_OBSERVED: security software blocked Docker. " + avTail);
                    // An AV block is reported with its own code and hint instead of the generic
                    // GS-RUN-050, so the panel shows the exclusions to make.
                    return Fail(o, sa, exit, log, "AV_BLOCKED", "GS-PRE-084",
                                "Garsania launch FAILED (exit " + exit + "). Logs: " + Paths.LaunchLog + " and " + Paths.LogDir,
                                telemetry);
                }
                return Fail(o, new StatusArgs
                {
                    Phase = "launch", Step = step, Result = "Failed",
                    LastExitCode = exit,
                    Message = "Platform launch failed (exit " + exit + "). See " + Paths.LaunchLog + ".",
                    Logs = Status.Logs("launch", Paths.LaunchLog),
                    ErrorCode = "GS-RUN-050",
                    ErrorName = "LAUNCH_FAILED"
                }, exit, log, "START_FAILED", "GS-RUN-050",
                   "Garsania launch FAILED (exit " + exit + "). Logs: " + Paths.LaunchLog + " and " + Paths.LogDir,
                   telemetry);
            }

            if (sink != null) sink.StepChanged(LaunchStep.Verify, StepState.Running, "");
            // Both checks wait up to 120 seconds for any running container.
            bool running = sink == null ? Docker.PlatformUp(120) : VerifyRunning(sink, ctl, installFolder, 120);
            // Closing the window during verification is treated as a cancel, even if the verify
            // returned false for that reason.
            if (ctl != null && ctl.Cancelled) return Interrupted(o, log, relaunchExe, relaunchArgs, state);
            if (!running)
            {
                if (sink != null) sink.StepChanged(LaunchStep.Verify, StepState.Failed, "no container is running");
                var fsa = new StatusArgs
                {
                    Phase = "launch", Step = "verify-containers", Result = "Failed",
                    LastExitCode = 55,
                    Message = "the platform start exited 0 but no container is running.",
                    Logs = Status.Logs("launch", Paths.LaunchLog),
                    ErrorCode = "GS-RUN-055",
                    ErrorName = "NO_CONTAINERS_RUNNING"
                };
                return Fail(o, fsa, 55, log, "CONTAINERS_NOT_RUNNING", "GS-RUN-055",
                            "Garsania launch finished but no container is running. Check docker ps and the logs.",
                            telemetry);
            }

            // Containers running but a port dead: surface it as a warning, NOT a failure.
            string portWarning = CheckPorts(installFolder, ctl, log);
            if (portWarning.Length > 0) o.ConsoleLines.Add("WARNING: " + portWarning);

            // Phase done with step complete is exactly what IsAlreadyDone accepts, so the next
            // window does nothing.
            Status.Write(new StatusArgs
            {
                Phase = "done", Step = "complete", Result = "Succeeded", LastExitCode = 0,
                Message = successMessage + (portWarning.Length > 0 ? " Warning: " + portWarning : ""),
                Logs = Status.Logs("launch", Paths.LaunchLog)
            });
            log.Write("Succeeded.");
            if (telemetry) Telemetry.MsiSuccess(telemetryTrigger, log);
            if (sink != null) sink.StepChanged(LaunchStep.Verify, StepState.Done, "");
            o.Kind = LaunchKind.Succeeded;
            o.ExitCode = 0;
            o.Success = SuccessModel.Build(sr.HostIp, installFolder, sr.ShortcutCreated);
            o.Success.PortWarning = portWarning;
            o.ConsoleLines.Add("Garsania platform is up. You can close this window.");
            return o;
        }

        /// <summary>
        /// One readiness pass, but PATIENT: poll until the published ports actually answer, because
        /// `docker compose up -d` returns the instant the containers exist and some services can lag
        /// for a while. Better a little latency than a warning about a port that turns out to be
        /// fine a moment later.
        /// </summary>
        internal static string CheckPorts(string installFolder, ProcControl ctl, Logger log)
        {
            if (PortCheckOverride != null) return PortCheckOverride(installFolder, ctl, log);
            // The port check only runs on Windows; anywhere else it reports no warning.
            if (Platform.IsLinux || Environment.OSVersion.Platform != PlatformID.Win32NT) return "";
            try
            {
                log.Write("Checking the ports Garsania publishes...");
                // Waits up to 90 units for the ports to answer, and stops early when the window is
                // cancelled.
                var report = PortHealth.WaitReachable(new SystemPortHost(null), installFolder,
                    90, ms => Thread.Sleep(ms),
                    cancelled: () => ctl != null && ctl.Cancelled);
                log.Write("Ports: " + report.Summary);
                foreach (var l in report.TextLines()) log.Write("  " + l);
                // One warning: which port(s) did not answer and what to do next.
                return report.Low ? ControlOps.PortWarning(report) : "";
            }
            catch (Exception ex)
            {
                log.Write("port check failed (ignored): " + ex.Message);
                return "";   // diagnostics never change the outcome
            }
        }

        /// <summary>
        /// Status is written before telemetry; a telemetry error is logged and never changes the
        /// outcome, but a status-write error propagates to the caller.
        /// </summary>
        internal static LaunchOutcome Fail(LaunchOutcome o, StatusArgs sa, int exit, Logger log,
                                           string telCode, string errCode, string consoleLine, bool telemetry = true)
        {
            Status.Write(sa);
            try { if (telemetry) Telemetry.MsiFailure(telCode, errCode, "", log); }
            catch (Exception e) { log.Write("install_failed error (ignored): " + e.Message); }
            o.Kind = LaunchKind.Failed;
            o.ExitCode = exit;
            o.Failure = FailureModel.FromStatus(sa, Paths.LaunchLog, Paths.SupportLogDir);
            o.ConsoleLines.Add(consoleLine);
            return o;
        }

        static bool VerifyRunning(ILaunchSink sink, ProcControl ctl, string installFolder, int timeoutSeconds)
        {
            int expected = Docker.ExpectedServices(installFolder);
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            do
            {
                // Cancel is checked before each poll, so a close ends the wait within one 3-second
                // sleep.
                if (ctl != null && ctl.Cancelled) return false;
                int n = Docker.RunningContainers();
                sink.VerifyProgress(n, expected);
                // One running container is enough to pass; the expected count only drives the
                // progress display.
                if (n > 0) return true;
                Thread.Sleep(3000);
            } while (DateTime.UtcNow < deadline);
            return false;
        }

        /// <summary>The window was closed before the platform finished starting.</summary>
        internal static LaunchOutcome Interrupted(LaunchOutcome o, Logger log, string relaunchExe,
                                                  string relaunchArgs, JObj state)
        {
            log.Write("The launch window was closed before the platform finished starting; child programs stopped.");
            o.Kind = LaunchKind.Cancelled;
            o.ExitCode = CancelledExit;

            // A cancelled launch resumes at the next logon of the account that launched it.
            var account = state == null ? "" : state.Str("userLaunchAccount") ?? "";
            string taskError = null;
            // Without an existing relaunch program no task can be registered, and the cancel is
            // recorded as Failed with exit 56.
            if (!string.IsNullOrEmpty(relaunchExe) && File.Exists(relaunchExe))
            {
                try
                {
                    // BUILTIN\Administrators is not a named user: register the task without one.
                    var taskUser = account == "BUILTIN\\Administrators" ? "" : account;
                    var res = Tasks.Register("GarsaniaUserLaunch", Tasks.UserLaunchXml(relaunchExe, relaunchArgs, taskUser), log);
                    if (res.ExitCode != 0) taskError = "schtasks /Create exited " + res.ExitCode;
                }
                catch (Exception e) { taskError = e.Message; }
            }
            else taskError = "launch program not found";

            // A failed status write is only logged, so a cancel still returns Cancelled with exit
            // 1223.
            try
            {
                if (taskError == null)
                    Status.Write(new StatusArgs
                    {
                        Phase = "launch", Step = "await-user-logon", Result = "PendingUserLaunch",
                        LastExitCode = 0,
                        Message = "The launch window was closed before the platform finished starting; it opens again at the next sign-in" +
                                  (account.Length > 0 ? " of " + account : "") + ".",
                        Logs = Status.Logs("launch", Paths.LaunchLog, "userLaunch", log.FilePath)
                    });
                else
                    Status.Write(new StatusArgs
                    {
                        Phase = "launch", Step = "user-launch", Result = "Failed",
                        LastExitCode = 56,
                        Message = "The launch window was closed before the platform finished starting, and the launch task could not be registered again (" +
                                  taskError + "). Run: garsania-setup.exe launch",
                        Logs = Status.Logs("launch", Paths.LaunchLog, "userLaunch", log.FilePath)
                    });
            }
            catch (Exception e) { log.Write("status write failed: " + e.Message); }
            if (taskError != null)
                log.Write("could not register the launch task again: " + taskError);
            return o;
        }
    }
}
