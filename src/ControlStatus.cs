/*
 * Works out how healthy an installed stack is, and starts, stops and restarts it through an
 * IControlHost. ControlStatusReader.Read finds the compose file in the install folder and takes
 * the service names it declares. It matches those names against the live container list, or on a
 * swarm host against the stack's service table, then reduces the counts to one ControlState.
 * SystemControlHost gets these facts from the local Docker install. ControlOps runs each action
 * from one ControlRun: it checks the compose file and the engine, runs the action, and for start
 * and restart polls Read until the stack runs or a time window ends, then may probe the published
 * ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// Holds no state, so each call to Read asks the host again; this lets Verify poll it in a
    /// loop.
    /// </summary>
    public static class ControlStatusReader
    {
        // The single source of truth for "is Garsania healthy?".
        public static ControlStatus Read(string folder, IControlHost host)
        {
            // A null folder becomes the empty string, so InstallFolder is never null.
            var st = new ControlStatus { InstallFolder = folder ?? "" };
            // Engine and EngineMode are filled only when the host also implements IEngineLabel;
            // otherwise they keep their defaults.
            var label = host as IEngineLabel;
            if (label != null) { st.Engine = label.EngineLabel(); st.EngineMode = label.EngineMode(); }
            st.DockerInstalled = host.DockerInstalled();
            // The host is asked whether the daemon runs only when Docker is installed; without
            // Docker this stays false and no probe is made.
            st.DockerServiceRunning = st.DockerInstalled && host.DockerRunning();
            st.ComposeInstalled = host.ComposeExe() != null;

            string composeFile = ControlPaths.FindCompose(st.InstallFolder);
            // Without a compose file the read ends here as NotInstalled: the Docker fields above
            // are filled, but services, counts and version keep their defaults.
            if (composeFile == null) { st.State = ControlState.NotInstalled; return st; }
            st.ComposeFile = composeFile;

            // Static build findings first, so they show even before the engine is reached.
            var verdict = host as IStackWarnings;
            // Warnings are optional, and any exception from the host is swallowed so it cannot
            // stop the status read.
            if (verdict != null)
                try { st.Warnings.AddRange(verdict.StackWarnings(composeFile)); }
                catch { /* no opinion */ }

            // The live services are the compose file's own, not a fixed list of ours.
            ComposeDoc doc = null;
            try
            {
                // Reads the parsed document together with version, core hub tag and variant; if
                // this throws, those fields keep their defaults and only the plain parse below is
                // tried.
                var installed = InstalledStack.Read(composeFile, host.WindowsBuild());
                doc = installed.Doc;
                st.Version = installed.Version != null ? installed.Version.ToString() : "";
                st.CoreHubTag = installed.CoreHub != null ? installed.CoreHub.Tag : "";
                st.Variant = installed.Variant;
            }
            catch
            {
                // The base file alone still tells us what should be running.
                try { doc = ComposeDoc.Parse(System.IO.File.ReadAllText(composeFile)); } catch { /* nothing to go on */ }
            }
            // When neither parse worked the name list is empty, which later makes Expected zero
            // and the state depend on any running container.
            var expectedNames = doc != null ? doc.RunnableServices : new List<string>();

            // Swarm: the service table is the truth; single engines take the container list below.
            var stack = host as IStackControl;
            // A swarm host takes its own path, which fills the services, counts, state and host IP
            // itself.
            if (stack != null && stack.IsSwarm)
            {
                ReadSwarm(st, stack, expectedNames, host);
                return st;
            }

            List<RunningContainer> all;
            // Containers are listed only while the daemon runs, and a null list from the host
            // counts as empty.
            all = st.DockerServiceRunning ? (host.Containers() ?? new List<RunningContainer>()) : new List<RunningContainer>();

            foreach (var name in expectedNames)
            {
                var svc = new ServiceStatus { Name = name };
                // Several containers can carry the same service name; a "running" one is
                // preferred, else the first listed, so "exited" and "running" for one service pick
                // the running one.
                var mine = all.Where(c => c.Service == name).ToList();
                var pick = mine.FirstOrDefault(c => c.State == "running") ?? mine.FirstOrDefault();
                if (pick != null)
                {
                    // An empty state string shows as "unknown"; a service with no matching
                    // container keeps the ServiceStatus defaults.
                    svc.State  = pick.State.Length > 0 ? pick.State : "unknown";
                    svc.Image  = pick.Image;
                    svc.Health = pick.Health ?? "";
                }
                st.Services.Add(svc);
            }

            st.Expected = expectedNames.Count;
            st.Running = st.Services.Count(s => s.Running);

            // Daemon down outranks everything else. With no expected names, any running container
            // means Running. Otherwise the counts decide: Expected 3 with Running 3 is Running, 0
            // is Stopped and 2 is Partial.
            if (!st.DockerServiceRunning) st.State = ControlState.DockerDown;
            else if (st.Expected == 0) st.State = all.Any(c => c.State == "running") ? ControlState.Running : ControlState.Stopped;
            else if (st.Running == st.Expected) st.State = ControlState.Running;
            else if (st.Running == 0) st.State = ControlState.Stopped;
            else st.State = ControlState.Partial;

            // The host IP is looked up only when something runs; a null or throwing lookup leaves
            // it empty, and Verify then leaves the URL out of its message.
            if (st.State == ControlState.Running || st.State == ControlState.Partial)
            {
                try { st.HostIp = host.PrimaryHostIp() ?? ""; } catch { st.HostIp = ""; }
            }
            return st;
        }

        // The swarm flavour of the State answer; only the per-service activity differs.
        private static void ReadSwarm(ControlStatus st, IStackControl stack,
                                      List<string> names, IControlHost host)
        {
            // SwarmText holds the host's swarm text while the daemon runs, and a fixed note
            // otherwise.
            st.SwarmText = "";
            List<StackService> live = null;
            if (st.DockerServiceRunning)
            {
                st.SwarmText = stack.SwarmText();
                // The service table is read only when StackProblem is empty; otherwise live stays
                // null and no service gets a state from the table.
                if (stack.StackProblem().Length == 0) live = stack.StackServices();
            }
            else st.SwarmText = "daemon not running";

            foreach (var name in names)
            {
                var svc = new ServiceStatus { Name = name };
                // Services named in the compose file but missing from the live table keep the
                // ServiceStatus defaults.
                var hit = live == null ? null : live.FirstOrDefault(v => v.Service == name);
                if (hit != null)
                {
                    svc.Image = hit.Image;
                    svc.Replicas = hit.Replicas;
                    // At its desired count a service is "running"; desired 0 is "stopped"; none up
                    // is "not running"; otherwise it is "starting", e.g. desired 3 with 1 up.
                    svc.State = hit.AtDesired ? "running"
                              : hit.Desired == 0 ? "stopped"
                              : (hit.Up == 0 ? "not running" : "starting");
                }
                st.Services.Add(svc);
            }

            st.Expected = names.Count;
            st.Running = st.Services.Count(s => s.Running);

            // This is the same ladder as the container path, except that with no expected names
            // Running needs some live service at its desired count.
            if (!st.DockerServiceRunning) st.State = ControlState.DockerDown;
            else if (st.Expected == 0) st.State = live != null && live.Any(v => v.AtDesired)
                                         ? ControlState.Running : ControlState.Stopped;
            else if (st.Running == st.Expected) st.State = ControlState.Running;
            else if (st.Running == 0) st.State = ControlState.Stopped;
            else st.State = ControlState.Partial;

            if (st.State == ControlState.Running || st.State == ControlState.Partial)
            {
                try { st.HostIp = host.PrimaryHostIp() ?? ""; } catch { st.HostIp = ""; }
            }
        }
    }

    // The real host.
    public sealed class SystemControlHost : IControlHost
    {
        /// <summary>
        /// The last non-empty IP and the UTC time it was read back the 60-second cache in
        /// PrimaryHostIp.
        /// </summary>
        private string _ip = "";
        private DateTime _ipAt = DateTime.MinValue;

        public bool DockerInstalled() { return Docker.EngineInstalled(); }
        public bool DockerRunning() { return Docker.ServiceRunning(); }
        public string ComposeExe() { return Docker.Exe("docker-compose"); }
        public int WindowsBuild() { return Os.Build(); }

        /// <summary>
        /// Returns true at once if the "docker" service already runs. Any failure, including the
        /// 120-second wait ending without Running, is logged when a logger is given and returns
        /// false.
        /// </summary>
        public bool StartDockerService(Logger log)
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController("docker"))
                {
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running) return true;
                    // While a start is already pending Start is not called again; the method only
                    // waits.
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.StartPending)
                        sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,
                                     TimeSpan.FromSeconds(120));
                    return true;
                }
            }
            catch (Exception e)
            {
                if (log != null) log.Write("could not start the docker service: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses docker ps -a, so stopped containers are listed too; a missing docker executable or
        /// a nonzero exit gives an empty list.
        /// </summary>
        public List<RunningContainer> Containers()
        {
            var docker = Docker.Exe("docker");
            if (docker == null) return new List<RunningContainer>();
            // Each container is one line of pipe-separated fields, and
            // UpdateFlow.ParseContainersWithStatus turns these lines into RunningContainer
            // entries.
            var r = Proc.Run(docker, Proc.Join("ps", "-a", "--no-trunc", "--format", "{{.Names}}|{{.Image}}|{{.State}}|{{.Status}}|{{.ID}}|{{.Labels}}"),
                             60000, null, "native", false, null, null, null, null);
            if (r.ExitCode != 0) return new List<RunningContainer>();
            return UpdateFlow.ParseContainersWithStatus(r.StdOut);
        }

        public string PrimaryHostIp()
        {
            // Cache briefly so repeated status reads stay cheap.
            if (_ip.Length > 0 && (DateTime.UtcNow - _ipAt).TotalSeconds < 60)
                return _ip;
            // Only a non-empty answer is cached, so an empty lookup is tried again on the next
            // call; a value read at 0 s is reused until 60 s.
            string ip = Launch.PrimaryHostIp() ?? "";
            if (ip.Length > 0) { _ip = ip; _ipAt = DateTime.UtcNow; }
            return ip;
        }

        public ProcResult Compose(IList<string> args, string workDir,
            IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl)
        {
            var exe = ComposeExe();
            // A missing compose executable is reported through StartError instead of an exception,
            // and StopCore prefers StartError as its failure detail.
            if (exe == null) return new ProcResult { StartError = "docker-compose was not found" };
            return Proc.Run(exe, Proc.Join(args.ToArray()), -1, /*log*/null, "compose",
                            false, env, workDir, onLine, ctl);
        }
    }

    // The result of a lifecycle action (start, stop, restart).
    public sealed class ControlOutcome
    {
        public int ExitCode;
        public ControlError Error;            // null when the action succeeded
        /// <summary>
        /// Ok needs a zero exit and no cancellation.
        /// </summary>
        public bool Ok { get { return ExitCode == 0 && !Cancelled; } }
        public bool Cancelled;
        public string CodeLine { get { return Error == null ? "" : Error.CodeLine; } }
        public string Message = "";           // the plain-English result
        public string Hint = "";              // where a still-failing port is looked up, etc.
        public string Warning = "";           // success with something worth reporting
        /// <summary>
        /// Verify sets this on success and also on the NotUp failure, so a caller can show what it
        /// saw.
        /// </summary>
        public ControlStatus Status;          // state after a start
    }

    // Everything an action needs, gathered once so a caller cannot wire it inconsistently.
    public sealed class ControlRun
    {
        public IControlHost Host;
        public Logger Log;
        public bool Echo;                // mirror steps to console (CLI)
        public TextWriter Out;           // where echo goes
        public ILaunchSink Sink;         // progress toward the GUI
        public ProcControl Ctl;          // cancellation
        public Action<string> Line;      // every console line back to the caller
        // Brings the stack up. Injected so a test need not run docker-compose;
        // null uses Launch.Compose.
        public Func<string, Logger, bool, ILaunchSink, ProcControl, int> Compose;
        // Probes the computer's published ports. Null skips the probe.
        public IPortHost PortProbe;
        // How long `verify` waits for "Up"; injected (shorter, and a no-op Sleep in tests).
        public int VerifySeconds = 120;
        /// <summary>
        /// Verify and the port wait call this between polls; the default blocks the calling thread.
        /// </summary>
        public Action<int> Sleep = ms => System.Threading.Thread.Sleep(ms);
        /// <summary>
        /// This is passed as the wait bound to PortHealth.WaitReachable after a start or restart.
        /// </summary>
        public int PortWaitSeconds = 60;
        public string Folder = "";          // install folder
    }

    /// <summary>
    /// Each public action turns any exception from its core into a failed outcome, so callers get a
    /// ControlOutcome instead of an exception.
    /// </summary>
    public static class ControlOps
    {
        // Exit code of a cancelled action.
        public const int CancelledExit = 1223;

        #region messages

        /// <summary>
        /// Say writes to the log and, when Echo is on, to Out or the console, ignoring console
        /// write errors; Note writes to the log only.
        /// </summary>
        static void Say(ControlRun r, string m) { if (r.Log != null) r.Log.Write(m); if (r.Echo) try { (r.Out ?? Console.Out).WriteLine(m); } catch { } }
        static void Note(ControlRun r, string m) { if (r.Log != null) r.Log.Write(m); }
        /// <summary>
        /// The error's Exit becomes the outcome's exit code, and when no hint is given the error's
        /// PlatformHint is used.
        /// </summary>
        static ControlOutcome Fail(ControlRun r, ControlError e, string message, string hint = null)
        {
            Note(r, "ERROR " + e.Code + " " + e.Name + ": " + message);
            return new ControlOutcome { ExitCode = e.Exit, Error = e, Message = message, Hint = hint ?? e.PlatformHint };
        }
        /// <summary>
        /// Cancelled outcomes carry exit 1223 and Cancelled set, so Ok is false for them.
        /// </summary>
        static ControlOutcome Cancelled(ControlRun r, string what)
        {
            Note(r, what + " was stopped.");
            return new ControlOutcome { ExitCode = CancelledExit, Cancelled = true, Message = what + " was stopped." };
        }
        static bool IsCancelled(ControlRun r) { return r.Ctl != null && r.Ctl.Cancelled; }

        // The compose command as the host names it.
        static string ComposeName(ControlRun r)
        {
            // Hosts that implement IComposeLabel name the command themselves; others use
            // "docker-compose".
            var lbl = r.Host as IComposeLabel;
            return lbl != null ? lbl.ComposeLabel() : "docker-compose";
        }

        // How the host names its container engine.
        static string Engine(ControlRun r)
        {
            var w = r.Host as IEngineWords;
            // Without IEngineWords the wording depends on the platform: "Docker daemon" on Linux,
            // "docker service" elsewhere.
            return w != null ? w.Engine() : (Platform.IsLinux ? "Docker daemon" : "docker service");
        }
        static string StartHint(ControlRun r)
        {
            var w = r.Host as IEngineWords;
            return w != null ? w.StartHint() : "sudo systemctl start docker";
        }
        #endregion

        #region start

        /// <summary>
        /// `garsania start` / Control's Start action. Brings the stack defined by the compose
        /// file in the install folder up, then verifies that its services are running.
        /// </summary>
        public static ControlOutcome Start(ControlRun r)
        {
            try { return StartCore(r); }
            catch (Exception ex) { return Fail(r, ControlErrors.StartFailed, "Unexpected error while starting Garsania: " + ex.Message); }
        }

        static ControlOutcome StartCore(ControlRun r)
        {
            Say(r, "Start requested for " + r.Folder);

            // The checks run in order: compose file, Docker installed, compose executable, engine
            // running. The first one that fails decides the error.
            string composeFile = ControlPaths.FindCompose(r.Folder);
            if (composeFile == null)
                return Fail(r, ControlErrors.NoCompose, "docker-compose.yaml / docker-compose.yml was not found in " + r.Folder + ".");

            if (!r.Host.DockerInstalled())
                return Fail(r, ControlErrors.DockerNotAvailable, "Docker is not installed on this computer.");
            if (r.Host.ComposeExe() == null)
                return Fail(r, ControlErrors.DockerNotAvailable, Platform.IsLinux
                    ? "Docker Compose is not installed on this computer (neither the docker compose plugin nor docker-compose was found)."
                    : "docker-compose is not installed on this computer.");

            if (!r.Host.DockerRunning())
            {
                Say(r, "The " + Engine(r) + " is not running; starting it...");
                // The sink shows the Docker step as running while the engine is being started.
                if (r.Sink != null) r.Sink.StepChanged(LaunchStep.Docker, StepState.Running, "starting the Docker service");
                if (!r.Host.StartDockerService(r.Log))
                    return Fail(r, ControlErrors.DockerNotAvailable,
                        "The " + Engine(r) + " is not running and could not be started" + (Platform.IsLinux ? " (start it with: " + StartHint(r) + ")." : "."));
                Say(r, "The " + Engine(r) + " is running.");
            }

            // Swarm stack: refuse early when the stack cannot be deployed.
            var stack = r.Host as IStackControl;
            // A swarm stack with a reported problem is refused before anything is deployed.
            if (stack != null && stack.IsSwarm)
            {
                string problem = stack.StackProblem();
                if (problem.Length > 0)
                    return Fail(r, ControlErrors.DockerNotAvailable, problem);
            }

            // Static findings about the stack are reported, never refused.
            var warnings = r.Host as IStackWarnings;
            if (warnings != null)
                foreach (var w in warnings.StackWarnings(composeFile))
                    Say(r, "[WARNING] " + w);

            // Cancellation is checked just before and just after the compose run, so a cancel
            // during the run still ends as Cancelled.
            if (IsCancelled(r)) return Cancelled(r, "Start");

            // Compose output goes to its own logger at Paths.LaunchLog, apart from r.Log.
            var sub = new Logger(Paths.LaunchLog, "iso", false);
            int code;
            // An injected Compose replaces Launch.Compose; an exception from either is written to
            // that log and counted as exit 1.
            try { code = r.Compose != null ? r.Compose(r.Folder, sub, r.Echo, r.Sink, r.Ctl) : Launch.Compose(r.Folder, sub, r.Echo, r.Sink, r.Ctl, false); }
            catch (Exception ex) { sub.Write("ERROR: " + ex.Message); code = 1; }

            if (IsCancelled(r)) return Cancelled(r, "Start");
            // The failure text adds StackSettle.LastFailure only when it is non-empty.
            if (code != 0)
                return Fail(r, ControlErrors.StartFailed, ComposeName(r) + " could not start Garsania (exit " + code + ")."
                    + (StackSettle.LastFailure.Length > 0 ? " Docker said: " + StackSettle.LastFailure : ""));

            return Verify(r, "Garsania is running", "Garsania started." );
        }

        // Wait for the services to come up, read them, probe the ports. Shared by start and restart.
        static ControlOutcome Verify(ControlRun r, string runningMessage, string startedMessage)
        {
            Say(r, ComposeName(r) + " finished; checking that the services are running.");
            if (r.Sink != null) r.Sink.StepChanged(LaunchStep.Verify, StepState.Running);

            // A successful `up` does not mean the services stayed up; give them a short
            // window to come up.
            DateTime until = DateTime.UtcNow.AddSeconds(Math.Max(0, r.VerifySeconds));
            ControlStatus st;
            // VerifySeconds below zero is clamped to zero, so the status is read once. With 120
            // seconds and 3-second sleeps there are at most about 40 reads, fewer when each read
            // takes time.
            for (;;)
            {
                st = ControlStatusReader.Read(r.Folder, r.Host);
                if (r.Sink != null) r.Sink.VerifyProgress(st.Running, st.Expected);
                // A read that shows Running ends the loop before the cancel check, so it is
                // accepted even if a cancel came in meanwhile.
                if (st.State == ControlState.Running) break;
                if (IsCancelled(r)) return Cancelled(r, "Start");
                if (DateTime.UtcNow >= until) break;
                r.Sleep(3000);
            }

            // The action fails only when nothing runs. With Expected 4 and Running 2 after the
            // window it succeeds with a "2 of 4" warning; with Running 0 it fails as NotUp.
            if (st.Running == 0 && st.State != ControlState.Running)
            {
                if (r.Sink != null) r.Sink.StepChanged(LaunchStep.Verify, StepState.Failed, "no service is running");
                var failed = Fail(r, ControlErrors.NotUp, ComposeName(r) + " finished, but no Garsania service is running.",
                                  null);
                failed.Status = st;
                return failed;
            }
            if (r.Sink != null) r.Sink.StepChanged(LaunchStep.Verify, StepState.Done);

            var outcome = new ControlOutcome { Status = st };
            // The URL is added only when a host IP was found.
            if (st.State == ControlState.Running)
                outcome.Message = runningMessage + (st.HostIp.Length > 0 ? ": " + st.Url : ".");
            else
            {
                outcome.Message = startedMessage;
                outcome.Warning = st.Running + " of " + st.Expected + " services are running; the others are still starting. Run garsania status to follow them.";
            }

            // Check that the published ports answer before the start is reported as successful.
            if (r.PortProbe != null)
            {
                Say(r, "Checking that the ports Garsania publishes answer...");
                PortReport report = null;
                // If the probe throws, the error is logged and the report stays null, so no port
                // warning is added.
                try { report = PortHealth.WaitReachable(r.PortProbe, r.Folder, r.PortWaitSeconds, r.Sleep, () => IsCancelled(r)); }
                catch (Exception ex) { if (r.Log != null) r.Log.Write("port check after the start failed: " + ex.Message); }
                st.Ports = report;
                // Only a report marked Low changes the outcome; its text is joined after any
                // earlier warning with a space.
                if (report != null && report.Low)
                {
                    string portMsg = PortWarning(report);
                    outcome.Warning = (outcome.Warning.Length > 0 ? outcome.Warning + " " : "") + portMsg;
                    if (r.Log != null) r.Log.Write("ports after the start: " + report.Summary);
                }
            }

            Note(r, outcome.Message + (outcome.Warning.Length > 0 ? " " + outcome.Warning : ""));
            return outcome;
        }

        // The sentence shown after a start when a published port does not answer.
        public static string PortWarning(PortReport pr)
        {
            // Adds one sentence for each kind of problem found, then always ends with how to fix
            // it.
            var lines = new List<string>();
            if (pr.HasUnreachable) lines.Add(ControlErrors.PortNotReachable.CodeLine + ": " + pr.UnreachableMessage);
            if (pr.HasBlocked) lines.Add(ControlErrors.PortBlockedByFirewall.CodeLine + ": " + pr.BlockedMessage);
            if (pr.SecuritySuspected) lines.Add(ControlErrors.PortBlockedBySecuritySoftware.CodeLine + ": " + pr.SecurityMessage);
            // The generic fix command is shown when the report is Fixable; otherwise the
            // security-software fix wins over the firewall fix.
            lines.Add(pr.Fixable ? "Run garsania ports --fix, or choose Fix in Garsania Control."
                                 : (pr.SecuritySuspected ? pr.SecurityFix : pr.BlockedFix));
            return string.Join(" ", lines.ToArray());
        }
        #endregion

        #region stop

        /// <summary>
        /// `garsania stop` / Control's Stop action. `compose down` against the install
        /// folder's compose file: containers and networks are removed, volumes are not.
        /// </summary>
        public static ControlOutcome Stop(ControlRun r)
        {
            try { return StopCore(r); }
            catch (Exception ex) { return Fail(r, ControlErrors.StopFailed, "Unexpected error while stopping Garsania: " + ex.Message); }
        }

        /// <summary>
        /// The argument vector `down` always uses, so a test can pin the guarantee
        /// that Stop never carries a volume argument.
        /// </summary>
        public static List<string> StopArguments(string composeFile)
        {
            // The order is -f, file, down, --remove-orphans, and no volume flag is ever added.
            return new List<string> { "-f", composeFile, "down", "--remove-orphans" };
        }

        static ControlOutcome StopCore(ControlRun r)
        {
            Say(r, "Stop requested for " + r.Folder);

            string composeFile = ControlPaths.FindCompose(r.Folder);
            if (composeFile == null)
                return Fail(r, ControlErrors.NoCompose, "docker-compose.yaml / docker-compose.yml was not found in " + r.Folder + ".");

            // Stopping when everything is already stopped is not an error; saying why is.
            if (r.Host.DockerInstalled() && !r.Host.DockerRunning())
            {
                // When Docker is installed but its engine is not running, stop succeeds without
                // running compose. Without Docker installed the checks go on.
                var already = new ControlOutcome { Message = "Garsania is already stopped (the " + Engine(r) + " is not running)." };
                Note(r, already.Message);
                return already;
            }

            // Swarm: the stack is scaled down instead of taken down.
            var stack = r.Host as IStackControl;
            // Swarm is checked before the compose executable, so a swarm stop does not need
            // docker-compose.
            if (stack != null && stack.IsSwarm) return StopSwarm(r, stack);

            if (r.Host.ComposeExe() == null)
                return Fail(r, ControlErrors.DockerNotAvailable, Platform.IsLinux
                    ? "Docker Compose is not installed on this computer (neither the docker compose plugin nor docker-compose was found)."
                    : "docker-compose is not installed on this computer.");

            string workDir = Path.GetDirectoryName(composeFile);
            // BASE_PATH and the working folder are both the folder that holds the compose file.
            var env = new Dictionary<string, string> { { "BASE_PATH", workDir } };
            Say(r, "Running: " + ComposeName(r) + " -f " + composeFile + " down --remove-orphans");

            // Each line goes to the log tagged with its stream, then to the console and to the
            // caller. Errors from the console and the caller are swallowed so a failing reader
            // cannot end the stop.
            Action<string, bool> onLine = (line, isErr) =>
            {
                if (r.Log != null) r.Log.Append("    [compose " + (isErr ? "err" : "out") + "] " + line);
                if (r.Echo) try { (r.Out ?? Console.Out).WriteLine(line); } catch { }
                if (r.Line != null) try { r.Line(line); } catch { }
            };

            var res = r.Host.Compose(StopArguments(composeFile), workDir, env, onLine, r.Ctl);

            if (IsCancelled(r)) return Cancelled(r, "Stop");
            if (res.ExitCode != 0)
            {
                // The detail is StartError if set, else the last non-blank stderr line, else the
                // last non-blank stdout line, trimmed. Stderr of "error x" and then a blank line
                // gives "error x".
                string detail = res.StartError ?? (res.StdErr.LastOrDefault(x => x.Trim().Length > 0)
                              ?? res.StdOut.LastOrDefault(x => x.Trim().Length > 0) ?? "").Trim();
                return Fail(r, ControlErrors.StopFailed, ComposeName(r) + " down exited " + res.ExitCode + (detail.Length > 0 ? ": " + detail : "") + ".");
            }

            var done = new ControlOutcome { Message = "Garsania stopped. Your data is kept; run garsania start to start it again." };
            Note(r, done.Message);
            return done;
        }

        // Live container output to the log, the console and the caller's sink.
        static Action<string, bool> LineOut(ControlRun r)
        {
            // This does what StopCore's own handler does, tagging lines "docker" instead of
            // "compose".
            return (line, isErr) =>
            {
                if (r.Log != null) r.Log.Append("    [docker " + (isErr ? "err" : "out") + "] " + line);
                if (r.Echo) try { (r.Out ?? Console.Out).WriteLine(line); } catch { }
                if (r.Line != null) try { r.Line(line); } catch { }
            };
        }

        static string LastDetail(ProcResult res)
        {
            // The detail is picked by the same rule as in StopCore: StartError, then the last
            // non-blank stderr line, then the last non-blank stdout line.
            return (res.StartError ?? (res.StdErr.LastOrDefault(x => x.Trim().Length > 0)
                 ?? res.StdOut.LastOrDefault(x => x.Trim().Length > 0) ?? "")).Trim();
        }

        // `docker service scale` of every stack service to 0 replicas. Named volumes
        // untouched; the stack itself remains, so start brings it back as it was.
        static ControlOutcome StopSwarm(ControlRun r, IStackControl stack)
        {
            // A stack problem is refused before any scaling, as in StartCore.
            string problem = stack.StackProblem();
            if (problem.Length > 0) return Fail(r, ControlErrors.DockerNotAvailable, problem);
            Say(r, "Running: docker service scale (every service of the stack to 0 replicas)");
            // Cancellation is checked after the host returns and wins over a nonzero exit.
            var res = stack.StopStack(LineOut(r), r.Ctl);
            if (IsCancelled(r)) return Cancelled(r, "Stop");
            if (res.ExitCode != 0)
                return Fail(r, ControlErrors.StopFailed, "docker service scale exited " + res.ExitCode
                    + (LastDetail(res).Length > 0 ? ": " + LastDetail(res) : "") + ".");
            var done = new ControlOutcome { Message = "Garsania stopped. Your data is kept; run garsania start to start it again." };
            Note(r, done.Message);
            return done;
        }
        #endregion

        #region restart running services

        /// <summary>
        /// Restart the services of the stack, then verify them as a start does.
        /// </summary>
        public static ControlOutcome RestartStack(ControlRun r)
        {
            try { return RestartStackCore(r); }
            catch (Exception ex) { return Fail(r, ControlErrors.StartFailed, "Unexpected error while restarting Garsania: " + ex.Message); }
        }

        static ControlOutcome RestartStackCore(ControlRun r)
        {
            Say(r, "Restart requested for " + r.Folder);
            // The host is used as an IStackControl for the stack problem check and the service
            // update below.
            var stack = r.Host as IStackControl;
            if (ControlPaths.FindCompose(r.Folder) == null)
                return Fail(r, ControlErrors.NoCompose, "docker-compose.yaml / docker-compose.yml was not found in " + r.Folder + ".");
            if (!r.Host.DockerInstalled()) return Fail(r, ControlErrors.DockerNotAvailable, "Docker is not installed on this computer.");
            // If the engine is not running the method tries to start it; when that fails, the
            // start hint is always given, whatever the platform.
            if (!r.Host.DockerRunning())
            {
                Say(r, "The " + Engine(r) + " is not running; starting it...");
                if (!r.Host.StartDockerService(r.Log))
                    return Fail(r, ControlErrors.DockerNotAvailable, "The " + Engine(r) + " is not running and could not be started (start it with: " + StartHint(r) + ").");
            }
            // StackProblem is asked before any service is updated, and a non-empty answer becomes
            // the failure message.
            string rproblem = stack.StackProblem();
            if (rproblem.Length > 0) return Fail(r, ControlErrors.DockerNotAvailable, rproblem);

            // Every service of the stack is updated with --force, Conductor last.
            Say(r, "Running: docker service update --force (every service of the stack, Conductor last)");
            // The output of each update is sent through LineOut, like the swarm stop.
            var rres = stack.RestartStack(LineOut(r), r.Ctl);
            // A cancellation ends as Cancelled even if the update also reported a nonzero exit.
            if (IsCancelled(r)) return Cancelled(r, "Restart");
            else if (rres.ExitCode != 0)
                return Fail(r, ControlErrors.StartFailed, "docker service update exited " + rres.ExitCode
                    + (LastDetail(rres).Length > 0 ? ": " + LastDetail(rres) : "") + ".");

            // Same verification as start: a bounce that leaves nothing up is not a success
            return Verify(r, "Garsania restarted", "Garsania restarted.");
        }
        #endregion
    }
}
