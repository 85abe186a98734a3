/*
 * Runs a container engine on Linux through its docker command-line client. It finds executables by
 * scanning the search path, runs docker and compose as child processes, and reads the daemon's
 * state from a docker info snapshot cached for two seconds. That snapshot decides whether the
 * daemon answers, whether the engine is Podman, where the data root is and whether the node is an
 * active swarm member. Start uses it to choose between docker stack deploy in a swarm and a pull
 * followed by compose up elsewhere, reporting progress to an optional sink. The remaining members
 * answer the disk, update and support interfaces with docker commands, /proc and /etc files, and
 * fixed command specs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>
    /// The program's Linux host: the docker CLI found on the PATH, its compose plugin (docker compose,
    /// else a docker-compose on the PATH), the daemon under systemd, docker info for the daemon's state,
    /// its root dir and swarm membership, and the swarm stack through docker stack / docker service.
    /// One object serves control, disk, update and support; the program picks it when Platform.IsLinux.
    /// Podman answering the docker CLI (its graphroot as the root dir, or a DOCKER_HOST on its socket)
    /// changes only the words and the disk hint.
    /// </summary>
    public sealed class LinuxHost : SystemDiskHost, IControlHost, IStackControl, IEngineLabel, IEngineWords, IComposeLabel,
        IStackWarnings, IDiskRoleNames, IUpdateHost, IVolumeHost, IStackProbe, IKitNetworkHost, IStackUpdateHost,
        IImageTagger, IPlanGuard, ISupportStackHost, ISupportEngineHost
    {
        /// <summary>The swarm stack: its services are garsania_&lt;service&gt;.</summary>
        public const string StackName = "garsania";

        private readonly string _path;       // the search path; null reads PATH
        private string[] _compose;           // the compose command, once found
        private JObj _info;                  // the last docker info that answered
        /// <summary>
        /// Starts at MinValue so the first Info call always queries docker.
        /// </summary>
        private DateTime _infoAt = DateTime.MinValue;

        /// <summary>
        /// A given searchPath replaces PATH for every executable lookup this object makes,
        /// including docker, compose, systemctl and xdg-open.
        /// </summary>
        public LinuxHost(string searchPath = null) { _path = searchPath; }

        /// <summary>Puts this host into a control context: docker, the disk, the stack's start and the browser.</summary>
        public LinuxHost Use(ControlContext ctx)
        {
            // The same instance serves as both host and disk. The method groups bound below make
            // the context call back into this instance's Start, OpenInBrowser and HasDesktop.
            ctx.Host = this;
            ctx.Disk = this;
            ctx.DiskAlerts = new NoDiskAlertSink();
            ctx.Compose = Start;
            ctx.OpenUrl = OpenInBrowser;
            ctx.CanOpenBrowser = HasDesktop;
            return this;
        }

        /// <summary>The Linux start of a control run, or null (Launch.Compose) for any other host.</summary>
        public static Func<string, Logger, bool, ILaunchSink, ProcControl, int> StartOf(IControlHost host)
        {
            var linux = host as LinuxHost;
            return linux == null ? null : (Func<string, Logger, bool, ILaunchSink, ProcControl, int>)linux.Start;
        }

        #region docker, compose and the daemon

        /// <summary>An executable of that name on the search path, or null.</summary>
        public string Which(string name)
        {
            // Splits on ':' the way a Linux PATH is written and returns the first directory that
            // holds an entry of that name; empty entries are skipped. For example, with PATH
            // "/usr/local/bin::/usr/bin" and docker only in /usr/bin, the result is
            // "/usr/bin/docker".
            foreach (string dir in (_path ?? Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
            {
                if (dir.Length == 0) continue;
                string f = Path.Combine(dir, name);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        public string DockerExe() { return Which("docker"); }

        private ProcResult Dock(IList<string> args, int timeoutMs, Action<string, bool> onLine, ProcControl ctl,
            IDictionary<string, string> env = null, string workDir = null)
        {
            // Docker is looked up again on every call, so a docker CLI installed while the program
            // runs is found. Without it no process starts, and the result carries only a
            // StartError.
            string docker = DockerExe();
            if (docker == null) return new ProcResult { StartError = "docker was not found on the PATH" };
            return Proc.Run(docker, Proc.Join(args.ToArray()), timeoutMs, null, "docker", false, env, workDir, onLine, ctl);
        }

        /// <summary>The compose plugin (docker compose) when docker has it, else a docker-compose on the PATH; null when neither.</summary>
        public string[] ComposeCommand()
        {
            // Only a found command is cached. When neither form exists, _compose stays null and
            // the next call probes again, running docker compose version each time.
            if (_compose != null) return _compose;
            string docker = DockerExe();
            // The probe gets 30 seconds. The two-element form keeps "compose" apart from docker so
            // that Compose can put the caller's arguments after the subcommand.
            if (docker != null && Proc.Run(docker, "compose version", 30000).ExitCode == 0) return _compose = new[] { docker, "compose" };
            string standalone = Which("docker-compose");
            return _compose = standalone == null ? null : new[] { standalone };
        }

        /// <summary>
        /// The command joined with spaces for display, for example "/usr/bin/docker compose".
        /// </summary>
        public string ComposeExe() { var c = ComposeCommand(); return c == null ? null : string.Join(" ", c); }

        /// <summary>
        /// A one-element command means the standalone binary. A missing command also reads as
        /// "docker compose", since the label only feeds messages.
        /// </summary>
        public string ComposeLabel() { var c = ComposeCommand(); return c != null && c.Length == 1 ? "docker-compose" : "docker compose"; }

        public ProcResult Compose(IList<string> args, string workDir, IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl)
        {
            var c = ComposeCommand();
            if (c == null) return new ProcResult { StartError = "neither the docker compose plugin nor docker-compose was found" };
            // Skip(1) puts the "compose" subcommand ahead of the caller's arguments for the
            // plugin, and adds nothing for the standalone binary. For example, -f x.yml pull runs
            // docker with compose -f x.yml pull, or docker-compose with -f x.yml pull.
            return Proc.Run(c[0], Proc.Join(c.Skip(1).Concat(args).ToArray()), -1, null, "compose", false, env, workDir, onLine, ctl);
        }

        /// <summary>docker info, read again after two seconds; null while the daemon does not answer.</summary>
        private JObj Info()
        {
            JObj info = _info;
            // A cached answer is reused within two seconds of the last query. A cached null is
            // not, so while the daemon is down every call runs docker info again, which may wait
            // up to 20 seconds.
            if (info != null && (DateTime.UtcNow - _infoAt).TotalSeconds < 2) return info;
            var r = Dock(new[] { "info", "--format", "{{json .}}" }, 20000, null, null);
            info = null;
            // A parse failure is swallowed and counts as no daemon, the same as a nonzero exit.
            if (r.ExitCode == 0) try { info = Json.ParseObject(r.OutText); } catch { }
            // Only the client answered: no daemon behind it.
            if (info != null && string.IsNullOrEmpty(info.Str("ServerVersion"))) info = null;
            _info = info;
            _infoAt = DateTime.UtcNow;
            return info;
        }

        private bool Podman
        {
            get
            {
                // A DOCKER_HOST that names podman decides the answer without calling docker.
                // Otherwise the root dir decides, so when the daemon is down and DOCKER_HOST is
                // unset the answer is false and every label says Docker.
                if ((Environment.GetEnvironmentVariable("DOCKER_HOST") ?? "").Contains("podman")) return true;
                var info = Info();
                return info != null && (info.Str("DockerRootDir") ?? "").Contains("/containers/storage");
            }
        }

        public bool DockerInstalled() { return DockerExe() != null; }
        /// <summary>
        /// True only when docker info answered with a server version, so a client with no daemon
        /// behind it reads as not running.
        /// </summary>
        public bool DockerRunning() { return Info() != null; }
        /// <summary>
        /// Linux has no Windows build number; 0 answers the shared interface.
        /// </summary>
        public int WindowsBuild() { return 0; }

        public string EngineLabel() { return Podman ? "Podman" : "Docker"; }

        /// <summary>
        /// Empty while the daemon is down. Otherwise it is rootless when any SecurityOptions entry
        /// contains name=rootless, and rootful in every other case, including a missing list.
        /// </summary>
        public string EngineMode()
        {
            var info = Info();
            if (info == null) return "";
            var opts = info.Arr("SecurityOptions") ?? new List<object>();
            return opts.Any(o => (o as string ?? "").Contains("name=rootless")) ? "rootless" : "rootful";
        }

        public string Engine() { return Podman ? "Podman socket" : "Docker daemon"; }

        public string StartHint()
        {
            if (!Podman) return "sudo systemctl start docker";
            return Platform.IsRoot ? "sudo systemctl start podman.socket" : "systemctl --user start podman.socket";
        }

        /// <summary>systemctl start docker (podman.socket under Podman), then up to a minute for the daemon to answer.</summary>
        public bool StartDockerService(Logger log)
        {
            // Without systemctl nothing is started; the log gets the manual command from
            // StartHint, and the method returns false.
            string systemctl = Which("systemctl");
            if (systemctl == null)
            {
                if (log != null) log.Write("systemctl was not found: start the " + Engine() + " by hand (" + StartHint() + ").");
                return false;
            }
            // Covers the same three cases as StartHint: the docker unit, podman.socket as root, or
            // the user's podman.socket without root.
            string args = !Podman ? "start docker" : (Platform.IsRoot ? "start podman.socket" : "--user start podman.socket");
            // systemctl gets up to two minutes to return. A nonzero exit, including a failure to
            // start it, ends the attempt before any waiting.
            var r = Proc.Run(systemctl, args, 120000, log, "systemctl");
            if (r.ExitCode != 0)
            {
                if (log != null) log.Write("systemctl " + args + " exited " + r.ExitCode + (r.StartError != null ? ": " + r.StartError : ""));
                return false;
            }
            // Polls 30 times two seconds apart, about a minute. A null from Info is never served
            // from cache, so each poll asks the daemon afresh.
            for (int i = 0; i < 30; i++)
            {
                if (DockerRunning()) return true;
                Thread.Sleep(2000);
            }
            if (log != null) log.Write("the " + Engine() + " was started but does not answer docker info (root or the docker group is needed).");
            return false;
        }

        /// <summary>Every container, stopped ones too, with its health and compose service.</summary>
        public List<RunningContainer> Containers()
        {
            // The fields are pipe-separated in a fixed order that
            // UpdateFlow.ParseContainersWithStatus reads. A failing docker gives an empty list,
            // the same as having no containers.
            var r = Dock(new[] { "ps", "-a", "--no-trunc", "--format", "{{.Names}}|{{.Image}}|{{.State}}|{{.Status}}|{{.ID}}|{{.Labels}}" }, 60000, null, null);
            return r.ExitCode == 0 ? UpdateFlow.ParseContainersWithStatus(r.StdOut) : new List<RunningContainer>();
        }

        /// <summary>The IPv4 address of the interface that carries the default route; "" when none.</summary>
        public string PrimaryHostIp()
        {
            // In /proc/net/route the header line is skipped, and the default route is the row
            // whose second column, the destination, is 00000000; its first column names the
            // interface. A read error, no default route, or an interface without IPv4 all give "".
            try
            {
                string iface = File.ReadAllLines("/proc/net/route").Skip(1)
                    .Select(l => l.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f.Length > 2 && f[1] == "00000000").Select(f => f[0]).FirstOrDefault();
                foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.Name != iface) continue;
                    // The first IPv4 unicast address of that interface wins, and IPv6 addresses
                    // are passed over.
                    foreach (var a in n.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return a.Address.ToString();
                }
            }
            catch { }
            return "";
        }

        /// <summary>Images the compose file names that cannot run here: Windows images, or another CPU's.</summary>
        public IEnumerable<string> StackWarnings(string composeFile)
        {
            // An error reading or parsing the compose file gives an empty list instead of an
            // exception, the same as a file whose images all fit this server.
            var found = new List<string>();
            try
            {
                foreach (var img in ComposeDoc.Parse(File.ReadAllText(composeFile)).Images)
                {
                    if (UpdatePackageLinux.LooksWindows(img.Tag))
                        found.Add("The service " + img.Service + " names a Windows container image (" + img.Ref + "), which cannot run on Linux.");
                    else if (UpdatePackageLinux.ForeignArch(img.Tag))
                        found.Add("The service " + img.Service + " names an image for " + UpdatePackageLinux.ArchOf(img.Tag) + " (" + img.Ref + "); this server is " + Platform.Arch + ".");
                }
            }
            catch { /* no opinion */ }
            return found;
        }

        public static bool HasDesktop()
        {
            // A desktop is assumed when either the X11 or the Wayland display variable is set and
            // not empty.
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        }

        /// <summary>xdg-open hands the address to the desktop's browser.</summary>
        public void OpenInBrowser(string url)
        {
            // Throws when xdg-open is missing. The started process is disposed at once without
            // waiting, and disposing does not end it, so the browser outlives this call.
            string open = Which("xdg-open") ?? throw new FileNotFoundException("xdg-open was not found");
            using (Process.Start(new ProcessStartInfo(open, Proc.Quote(url)) { UseShellExecute = false })) { }
        }

        #endregion

        #region the stack's start

        /// <summary>
        /// The Linux start of the stack (ControlRun.Compose): in a swarm, docker stack deploy; otherwise the
        /// pull unless .setup_completed exists, then StackSettle.Up around up -d --remove-orphans with BASE_PATH.
        /// </summary>
        public int Start(string folder, Logger log, bool echo, ILaunchSink sink, ProcControl ctl)
        {
            // Every message goes to the log and, when echo is set, to the console as well. Console
            // errors are ignored, so a closed console cannot end the start.
            Action<string> say = m => { log.Write(m); if (echo) try { Console.WriteLine(m); } catch { } };
            Action<string, bool> lineOut = (line, isErr) =>
            {
                log.Append("    [compose " + (isErr ? "err" : "out") + "] " + line);
                if (echo) try { Console.WriteLine(line); } catch { }
            };
            // Cancellation is checked only between steps here. ctl is also passed to each process
            // run.
            Func<bool> cancelled = () => ctl != null && ctl.Cancelled;
            // Step changes are dropped when there is no sink, so the same path serves a console
            // run and a window.
            Action<LaunchStep, StepState, string> step = (s, st, note) => { if (sink != null) sink.StepChanged(s, st, note); };

            step(LaunchStep.Docker, StepState.Running, "");
            string composeFile = ControlPaths.FindCompose(folder);
            if (composeFile == null)
            {
                say("ERROR: docker-compose.yaml / docker-compose.yml was not found in " + folder);
                step(LaunchStep.Docker, StepState.Failed, "compose file not found");
                return 1;
            }
            string dir = Path.GetDirectoryName(composeFile);
            // BASE_PATH is the folder that holds the compose file, and it is passed to both the
            // pull and the up.
            var env = new Dictionary<string, string> { { "BASE_PATH", dir } };
            say("Using BASE_PATH=" + dir);

            // In a swarm, compose is skipped entirely: there is no pull, no sentinel and no
            // compose check, and the exit of docker stack deploy decides the result.
            if (IsSwarm)
            {
                step(LaunchStep.Docker, StepState.Done, "");
                step(LaunchStep.Images, StepState.Skipped, "each node pulls what it runs");
                step(LaunchStep.Services, StepState.Running, "");
                say("Running: docker stack deploy -c " + composeFile + " " + StackName);
                var d = DeployStack(folder, false, false, lineOut, ctl);
                if (d.ExitCode != 0)
                {
                    // LastFailure takes the start error, or else the last stderr line that is not
                    // blank, trimmed, so the caller can show why the deploy failed.
                    StackSettle.LastFailure = d.StartError ?? (d.StdErr.LastOrDefault(l => l.Trim().Length > 0) ?? "").Trim();
                    say("ERROR: docker stack deploy exited " + d.ExitCode + (StackSettle.LastFailure.Length > 0 ? ": " + StackSettle.LastFailure : ""));
                    step(LaunchStep.Services, StepState.Failed, "docker stack deploy exited " + d.ExitCode);
                    return 1;
                }
                step(LaunchStep.Services, StepState.Done, "");
                return 0;
            }

            // This is checked only on the compose path, because the swarm path needs docker alone.
            if (ComposeCommand() == null)
            {
                say("ERROR: neither the docker compose plugin nor docker-compose was found. Please install Docker Compose.");
                step(LaunchStep.Docker, StepState.Failed, "docker compose not found");
                return 1;
            }
            step(LaunchStep.Docker, StepState.Done, "");
            if (cancelled()) return 1;

            // Written after the first successful start, so that a later start does not pull the images again.
            string sentinel = Path.Combine(dir, ".setup_completed");
            if (File.Exists(sentinel))
            {
                say(".setup_completed already exists, skipping the pull.");
                step(LaunchStep.Images, StepState.Skipped, "already downloaded");
            }
            else
            {
                step(LaunchStep.Images, StepState.Running, "");
                say("Running: " + ComposeLabel() + " -f " + composeFile + " pull");
                ProcResult pull;
                // Without a sink the pull runs plain, with each line logged. With a sink,
                // Structured asks compose for JSON progress events and feeds them to a
                // PullAggregator.
                if (sink == null) pull = Compose(new[] { "-f", composeFile, "pull" }, dir, env, lineOut, ctl);
                else
                {
                    var agg = new PullAggregator();
                    DateTime last = DateTime.MinValue;
                    // The reset callback replaces the aggregator, so a plain rerun after a missing
                    // --progress flag counts from zero. The event lambda reads agg on each call
                    // and so sees the new one.
                    pull = Structured(composeFile, dir, env, new[] { "pull" }, log, ctl, ev =>
                    {
                        agg.Apply(ev);
                        // Byte ticks reach the window at most every 200 ms; other events at once.
                        if (!ev.IsTick || (DateTime.UtcNow - last).TotalMilliseconds >= 200) { last = DateTime.UtcNow; sink.PullProgress(agg.Snapshot()); }
                    }, () => agg = new PullAggregator());
                    // One last snapshot after the run, because a throttled byte tick may have been
                    // the final event.
                    sink.PullProgress(agg.Snapshot());
                }
                // Cancellation is checked before the pull's exit code is judged, so a cancelled
                // pull ends the start instead of being logged as an offline warning.
                if (cancelled()) return 1;
                // A failed pull is not fatal: the start goes on with the images already here.
                if (pull.ExitCode != 0)
                {
                    say("WARNING: the pull failed (exit " + pull.ExitCode + ", possibly an offline environment). Continuing with locally available images.");
                    step(LaunchStep.Images, StepState.Done, "download failed, using the images already on this computer");
                }
                else step(LaunchStep.Images, StepState.Done, "");
            }
            if (cancelled()) return 1;

            step(LaunchStep.Services, StepState.Running, "");
            say("Running: " + ComposeLabel() + " -f " + composeFile + " up -d --remove-orphans");
            string[] names;
            // The runnable service names seed each UpAggregator, so the window can list services
            // before compose reports them. A compose file that cannot be parsed gives an empty
            // list, and the up still runs.
            try { names = ComposeDoc.Parse(File.ReadAllText(composeFile)).RunnableServices.ToArray(); }
            catch { names = new string[0]; }
            // StackSettle.Up receives the clock, sleep, cancellation, message callbacks and the up
            // itself as a function, and returns the ProcResult checked below. Its failure text is
            // read afterwards from StackSettle.LastFailure.
            var up = StackSettle.Up(this, dir, () => DateTime.UtcNow, ms => Thread.Sleep(ms), cancelled, say, m => say("WARNING: " + m),
                () =>
                {
                    // Without a sink this is a plain up. With one, it is the same structured run
                    // as the pull, with a snapshot before the run, after each event and after the
                    // end.
                    if (sink == null) return Compose(new[] { "-f", composeFile, "up", "-d", "--remove-orphans" }, dir, env, lineOut, ctl);
                    var agg = new UpAggregator { Services = names };
                    sink.ServicesProgress(agg.Snapshot());
                    var r = Structured(composeFile, dir, env, new[] { "up", "-d", "--remove-orphans" }, log, ctl,
                        ev => { agg.Apply(ev); sink.ServicesProgress(agg.Snapshot()); }, () => agg = new UpAggregator { Services = names });
                    sink.ServicesProgress(agg.Snapshot());
                    return r;
                }, null);
            // A cancel during the up returns 1 before its exit code is read, so neither the
            // failure nor the sentinel is written.
            if (cancelled()) return 1;
            if (up.ExitCode != 0)
            {
                say("ERROR: " + ComposeLabel() + " up exited " + up.ExitCode + (StackSettle.LastFailure.Length > 0 ? ": " + StackSettle.LastFailure : ""));
                step(LaunchStep.Services, StepState.Failed, ComposeLabel() + " exited " + up.ExitCode);
                return 1;
            }
            step(LaunchStep.Services, StepState.Done, "");
            // The sentinel is written only after a successful up, so a first start that fails
            // pulls again next time. Its content is empty, because only its presence is tested.
            if (!File.Exists(sentinel))
            {
                File.WriteAllText(sentinel, "");
                say(".setup_completed created at " + sentinel);
            }
            say("Garsania stack started (detached).");
            return 0;
        }

        /// <summary>compose --progress json with its events; run again plain when this compose has no --progress.</summary>
        private ProcResult Structured(string composeFile, string dir, IDictionary<string, string> env, string[] tail, Logger log,
            ProcControl ctl, Action<ComposeEvent> onEvent, Action reset)
        {
            // Each line is logged, and only lines that ComposeEventParser recognises become
            // events; the rest are logged only.
            Action<string, bool> onLine = (line, isErr) =>
            {
                log.Append("    [compose " + (isErr ? "err" : "out") + "] " + line);
                var ev = ComposeEventParser.Parse(line);
                if (ev != null) onEvent(ev);
            };
            var r = Compose(new[] { "--progress", "json", "-f", composeFile }.Concat(tail).ToList(), dir, env, onLine, ctl);
            // The plain rerun happens only when the run failed, was not cancelled, and
            // Launch.LacksProgressFlag recognises the output as this compose lacking the flag.
            // reset runs first, so the caller drops any partial progress.
            if (r.ExitCode != 0 && (ctl == null || !ctl.Cancelled) && Launch.LacksProgressFlag(r))
            {
                reset();
                r = Compose(new[] { "-f", composeFile }.Concat(tail).ToList(), dir, env, onLine, ctl);
            }
            return r;
        }

        #endregion

        #region the swarm stack

        /// <summary>
        /// Null when the daemon does not answer or its info has no Swarm object.
        /// </summary>
        private JObj Swarm() { var info = Info(); return info == null ? null : info.Obj("Swarm"); }

        /// <summary>This node is in a swarm: the stack runs as swarm services, not compose containers.</summary>
        public bool IsSwarm { get { var s = Swarm(); return s != null && s.Str("LocalNodeState") == "active"; } }

        /// <summary>
        /// For example, a manager that sees 3 nodes gives "swarm manager, 3 nodes". When Nodes is
        /// missing or 0, only "swarm worker" or "swarm manager" remains. "" means the daemon does
        /// not answer.
        /// </summary>
        public string SwarmText()
        {
            var s = Swarm();
            if (s == null) return "";
            long nodes = s.Long("Nodes") ?? 0;
            return "swarm " + (s.Bool("ControlAvailable") ? "manager" : "worker") + (nodes > 0 ? ", " + nodes + (nodes == 1 ? " node" : " nodes") : "");
        }

        /// <summary>"" on a manager; a worker cannot deploy or change the stack.</summary>
        public string StackProblem()
        {
            // A missing Swarm object is read as the daemon not answering.
            var s = Swarm();
            if (s == null) return "The " + Engine() + " does not answer.";
            return s.Bool("ControlAvailable") ? ""
                : "This server is a worker of a Docker Swarm: the Garsania stack is deployed and changed from a manager node. Run garsania there.";
        }

        /// <summary>
        /// Parses docker stack services lines as Name|Image|Mode|Replicas. Lines with fewer than
        /// four fields or an empty name are skipped, and a failing docker call gives an empty list.
        /// </summary>
        public List<StackService> StackServices()
        {
            var list = new List<StackService>();
            var r = Dock(new[] { "stack", "services", StackName, "--format", "{{.Name}}|{{.Image}}|{{.Mode}}|{{.Replicas}}" }, 60000, null, null);
            if (r.ExitCode != 0) return list;
            foreach (string line in r.StdOut)
            {
                string[] f = line.Split('|');
                if (f.Length < 4 || f[0].Trim().Length == 0) continue;
                string name = f[0].Trim();
                // The first pair of numbers in the Replicas text gives Up and Desired, so "2/3"
                // gives Up 2 and Desired 3. With no match both are 0.
                Match m = Regex.Match(f[3], @"(\d+)/(\d+)");
                // Service drops the StackName_ prefix, so StackName_web becomes web, and a name
                // without the prefix is kept whole. Image loses any @digest suffix.
                list.Add(new StackService
                {
                    Name = name,
                    Service = name.StartsWith(StackName + "_", StringComparison.Ordinal) ? name.Substring(StackName.Length + 1) : name,
                    Image = f[1].Trim().Split('@')[0],
                    Mode = f[2].Trim(),
                    Up = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
                    Desired = m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0
                });
            }
            return list;
        }

        /// <summary>docker service scale of every replicated service to 0; the stack stays, so a deploy brings it back.</summary>
        public ProcResult StopStack(Action<string, bool> onLine, ProcControl ctl)
        {
            // Only replicated services are scaled, since a global service has no replica count. A
            // single docker service scale call takes every name=0 pair, as in web=0 db=0; with
            // none, it reports success without running docker.
            var scale = StackServices().Where(s => s.Mode == "replicated").Select(s => s.Name + "=0").ToList();
            if (scale.Count == 0) return new ProcResult { ExitCode = 0 };
            return Dock(new[] { "service", "scale" }.Concat(scale).ToList(), -1, onLine, ctl);
        }

        /// <summary>docker service update --force of every service, the conductor last; the first failure ends it.</summary>
        public ProcResult RestartStack(Action<string, bool> onLine, ProcControl ctl)
        {
            var last = new ProcResult { ExitCode = 0 };
            // OrderBy is stable, so the other services keep their listed order and the conductor
            // moves to the end. A cancel stops before the next service and returns the last
            // result, which is exit 0 when no service ran.
            foreach (var s in StackServices().OrderBy(s => s.Service == StackSettle.ConductorService ? 1 : 0))
            {
                if (ctl != null && ctl.Cancelled) break;
                last = Dock(new[] { "service", "update", "--force", s.Name }, -1, onLine, ctl);
                if (last.ExitCode != 0) break;
            }
            return last;
        }

        /// <summary>
        /// Pulls in order and stops at the first image that fails, returning that result. An empty
        /// list gives exit 0 without running docker.
        /// </summary>
        public ProcResult PullImages(IList<string> refs, Action<string, bool> onLine, ProcControl ctl)
        {
            var last = new ProcResult { ExitCode = 0 };
            foreach (string image in refs)
            {
                last = Dock(new[] { "pull", image }, -1, onLine, ctl);
                if (last.ExitCode != 0) break;
            }
            return last;
        }

        /// <summary>docker stack deploy of the folder's file; offline deploys only what is here; prune drops services no longer in it.</summary>
        public ProcResult DeployStack(string folder, bool offline, bool prune, Action<string, bool> onLine, ProcControl ctl)
        {
            // The folder's compose file comes first. Only when none is found is a stack file
            // tried, namely the first name in ControlPaths.StackNames that exists in the folder.
            string file = ControlPaths.FindCompose(folder)
                ?? ControlPaths.StackNames.Select(n => Path.Combine(folder ?? "", n)).FirstOrDefault(File.Exists);
            if (file == null) return new ProcResult { StartError = "no docker-compose.yml or docker-stack.yml in " + folder };
            var args = new List<string> { "stack", "deploy", "-c", file };
            // --resolve-image never keeps the deploy from asking a registry for image digests, so
            // the images already on the nodes are used as named.
            if (offline) args.AddRange(new[] { "--resolve-image", "never" });
            if (prune) args.Add("--prune");
            args.Add(StackName);
            string dir = Path.GetDirectoryName(file);
            // BASE_PATH and the working directory are both the file's folder, as in the compose
            // start.
            return Dock(args, -1, onLine, ctl, new Dictionary<string, string> { { "BASE_PATH", dir } }, dir);
        }

        /// <summary>
        /// Waits until the services (all of the stack when none are named) run their desired tasks and no update
        /// is in progress. A rolled-back or paused update is Swarm rejecting it.
        /// </summary>
        public bool WaitConverged(IList<string> services, int timeoutSeconds, ProcControl ctl, Action<int, int> progress, out string why, out bool rejected)
        {
            rejected = false;
            DateTime until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            for (;;)
            {
                var all = StackServices();
                // With no names, every stack service is watched. A named service that docker does
                // not list yet counts as waiting, so a service the deploy has not created keeps
                // the wait going.
                var mine = services == null || services.Count == 0 ? all : all.Where(s => services.Contains(s.Service)).ToList();
                var waiting = services == null ? new List<string>() : services.Where(n => !all.Any(s => s.Service == n)).ToList();
                foreach (var s in mine)
                {
                    // Each round runs one inspect per watched service to read its UpdateStatus. An
                    // empty or unparsable status reads as state "" and blocks nothing.
                    var status = Dock(new[] { "service", "inspect", "--format", "{{json .UpdateStatus}}", s.Name }, 30000, null, null);
                    JObj u = null;
                    if (status.ExitCode == 0) try { u = Json.Parse(status.OutText) as JObj; } catch { }
                    string state = u == null ? "" : u.Str("State") ?? "";
                    // A state that starts with rollback, or a paused state, ends the wait at once:
                    // rejected is set and why gets the service's message, or the state itself when
                    // the message is empty.
                    if (state.StartsWith("rollback", StringComparison.Ordinal) || state == "paused")
                    {
                        rejected = true;
                        why = s.Service + ": " + (string.IsNullOrEmpty(u.Str("Message")) ? state : u.Str("Message"));
                        return false;
                    }
                    // A service counts as waiting while it is short of its desired tasks or while
                    // its update is still running.
                    if (!s.AtDesired || state == "updating") waiting.Add(s.Service + " " + s.Replicas);
                }
                // Worked example: watching web, db and api, where api is not listed yet and db is
                // short of its desired tasks. Then waiting holds api and db, total is 2 + 1 = 3,
                // and progress gets (1, 3).
                int total = mine.Count + (services == null ? 0 : services.Count(n => !all.Any(s => s.Service == n)));
                if (progress != null) progress(total - waiting.Count, total);
                // Convergence needs nothing waiting and at least one service. A stack with no
                // services never converges, so the wait runs until the timeout.
                why = waiting.Count == 0 && total > 0 ? "" : (total == 0 ? "the stack has no services" : "waiting for " + string.Join(", ", waiting));
                if (why.Length == 0) return true;
                if (ctl != null && ctl.Cancelled) return false;
                if (DateTime.UtcNow >= until) return false;
                // Rounds are three seconds apart plus the time of the docker calls. The deadline
                // is checked only between rounds, so the wait can run past it by up to one round.
                Thread.Sleep(3000);
            }
        }

        /// <summary>A Core Hub downgrade is refused in a swarm: its data is on the data node, which the update cannot copy.</summary>
        public UpdateException Refuse(UpdatePlan plan)
        {
            // Null lets the plan go ahead: there is no plan, no Core Hub downgrade is flagged, or
            // the node is not in a swarm.
            if (plan == null || !plan.DowngradesCoreHub || !IsSwarm) return null;
            return new UpdateException(UpdateErrors.DataBackupFailed,
                "Going back to an older Core Hub is not supported on Docker Swarm: its data is in the data root of the data node, which this update cannot copy.",
                "Pin a newer Core Hub, or restore a copy of the data root (GARSANIA_DATA_ROOT on the data node) first and change the image in docker-stack.yml by hand.");
        }

        #endregion

        #region disk and update

        /// <summary>
        /// System free space is measured on the root filesystem.
        /// </summary>
        public override string SystemDrivePath() { return "/"; }

        /// <summary>docker info's root dir; while the daemon is down, the data-root of /etc/docker/daemon.json, else /var/lib/docker.</summary>
        public override string DockerDataRoot()
        {
            var info = Info();
            string root = info == null ? null : info.Str("DockerRootDir");
            if (!string.IsNullOrEmpty(root)) return root;
            // A daemon.json that is missing, unreadable or without data-root falls back to
            // /var/lib/docker. Any error from JsonFile.Read is swallowed here.
            try { root = (JsonFile.Read("/etc/docker/daemon.json") ?? new JObj()).Str("data-root"); } catch { }
            return string.IsNullOrEmpty(root) ? "/var/lib/docker" : root;
        }

        public string DataRootRole() { return Podman ? "Podman storage" : "Docker data root"; }

        public string DataRootHint()
        {
            // Podman storage is moved through storage.conf, system-wide for root and per user
            // otherwise, so the hint names the file that applies to this user.
            if (!Podman) return ControlErrors.LowDiskSpace.HintFor(true);
            return ControlErrors.LowDiskSpacePodmanHint(DockerDataRoot(), Platform.IsRoot ? "/etc/containers/storage.conf" : "~/.config/containers/storage.conf");
        }

        /// <summary>
        /// -1 means Space could not report the path, which is distinct from 0 free bytes.
        /// </summary>
        public long FreeBytes(string path) { var s = Space(path); return s == null ? -1 : s.Free; }
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
        public DateTime Now { get { return DateTime.Now; } }
        public void Sleep(int ms) { Thread.Sleep(ms); }

        /// <summary>On Linux the compose file brings its own network.</summary>
        public bool ManagesKitNetwork { get { return false; } }

        /// <summary>
        /// Returns null instead of a failed result when docker is missing, which keeps absence
        /// apart from a command that failed.
        /// </summary>
        public ProcResult RunDocker(IList<string> args) { return DockerExe() == null ? null : Dock(args, -1, null, null); }

        /// <summary>
        /// Null when docker is missing. Otherwise DockerStackProbe gets a runner that gives
        /// docker's stdout lines on success and null on any failure.
        /// </summary>
        public List<StackContainer> StackContainers(string folder)
        {
            if (DockerExe() == null) return null;
            return new DockerStackProbe(args =>
            {
                var r = Dock(args, 60000, null, null);
                return r.ExitCode == 0 ? r.StdOut : null;
            }).StackContainers(folder);
        }

        public string VolumeMountpoint(string name)
        {
            var r = Dock(new[] { "volume", "inspect", "--format", "{{.Mountpoint}}", name }, 60000, null, null);
            // The first output line that is not blank is the volume's host path. A failing
            // inspect, as for a volume that does not exist, gives null.
            return r.ExitCode != 0 ? null : r.StdOut.Select(l => (l ?? "").Trim()).FirstOrDefault(l => l.Length > 0);
        }

        public List<string> LoadArchive(Stream entry, string name, PackageFileInfo decl, Logger log, ProcControl ctl, Action onChunk)
        {
            string docker = DockerExe();
            // This throws instead of returning, because loading an archive cannot go on without a
            // docker CLI.
            if (docker == null) throw new OfflineException(OfflineErrors.ImageLoadFailed, "docker was not found on the PATH.");
            return OfflineFlow.LoadArchive(docker, entry, name, decl, log, ctl, onChunk);
        }

        /// <summary>docker tag, for an image the package loaded under the same repository and version.</summary>
        public bool Tag(string from, string to, out string fail)
        {
            var r = Dock(new[] { "tag", from, to }, 60000, null, null);
            // fail is empty on success; otherwise it is the start error or all stderr lines joined
            // on one line.
            fail = r.ExitCode == 0 ? "" : (r.StartError ?? string.Join(" ", r.StdErr).Trim());
            return r.ExitCode == 0;
        }

        #endregion

        #region support

        /// <summary>
        /// Builds a plain-text report from environment values, files under /proc and /etc, and the
        /// cached docker info. Each file read falls back to "", so a missing file leaves a field
        /// blank instead of ending the report.
        /// </summary>
        public string SystemText(DateTime now)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Garsania support bundle - system snapshot");
            sb.AppendLine("Collected (UTC): " + SupportUtil.Iso(now));
            sb.AppendLine("Host name: " + Environment.MachineName);
            sb.AppendLine("User: " + Environment.UserName + (Platform.IsRoot ? "" : " (not root)"));
            sb.AppendLine().AppendLine("== Operating system ==");
            sb.AppendLine("Name: " + (OsRelease("PRETTY_NAME") ?? "unknown"));
            sb.AppendLine("Kernel: " + Read("/proc/sys/kernel/osrelease"));
            sb.AppendLine("Architecture: " + Platform.Arch);
            // /proc/uptime starts with the seconds since boot. After Math.Floor, 12345.67 gives
            // 03:25:45, and a value that cannot be read leaves the line out.
            string up = Read("/proc/uptime").Split(' ')[0];
            double secs;
            if (double.TryParse(up, NumberStyles.Float, CultureInfo.InvariantCulture, out secs))
                sb.AppendLine("Up for: " + TimeSpan.FromSeconds(Math.Floor(secs)).ToString("c", CultureInfo.InvariantCulture));
            sb.AppendLine().AppendLine("== CPU and memory ==");
            sb.AppendLine("Processors: " + Environment.ProcessorCount);
            // Only the MemTotal, MemAvailable and SwapTotal lines of /proc/meminfo are copied,
            // trimmed.
            foreach (string l in Read("/proc/meminfo").Split('\n').Where(l => l.StartsWith("MemTotal") || l.StartsWith("MemAvailable") || l.StartsWith("SwapTotal")))
                sb.AppendLine(l.Trim());
            sb.AppendLine().AppendLine("== Docker ==");
            sb.AppendLine("docker: " + (DockerExe() ?? "not found on the PATH"));
            sb.AppendLine("compose: " + (ComposeExe() ?? "not found"));
            var info = Info();
            if (info == null) sb.AppendLine("daemon: not answering");
            else
            {
                sb.AppendLine("daemon: running, version " + info.Str("ServerVersion") + " (" + EngineLabel() + ", " + EngineMode() + ")");
                sb.AppendLine("root dir: " + DockerDataRoot());
                sb.AppendLine("swarm: " + (IsSwarm ? SwarmText() : "no"));
            }
            // The root and the data root are each reported once per mount. When both live on one
            // filesystem, mounts.Add refuses the second, and only the / line is written.
            var mounts = new HashSet<string>();
            foreach (string path in new[] { "/", DockerDataRoot() })
            {
                var s = Space(path);
                if (s != null && s.Free >= 0 && mounts.Add(s.Mount)) sb.AppendLine("free on " + s.Mount + " (" + path + "): " + ByteFormat.Size(s.Free) + " of " + ByteFormat.Size(s.Total));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gives the trimmed contents, or "" on any read error.
        /// </summary>
        private static string Read(string file) { try { return File.ReadAllText(file).Trim(); } catch { return ""; } }

        private static string OsRelease(string key)
        {
            // Matches the key at the start of a line and strips surrounding quotes, so
            // NAME="Example Linux" gives Example Linux. A missing file or key gives null.
            foreach (string l in Read("/etc/os-release").Split('\n'))
                if (l.StartsWith(key + "=", StringComparison.Ordinal)) return l.Substring(key.Length + 1).Trim().Trim('"');
            return null;
        }

        private SupportCmdSpec Cmd(string name, string file, string args, string entry, bool redact = true)
        {
            // Falls back to the bare tool name when the tool is not on the search path. Every
            // command built here is marked Optional and is redacted unless told otherwise.
            return new SupportCmdSpec { Name = name, File = Which(file) ?? file, Args = args, Entry = entry, Redact = redact, Optional = true };
        }

        /// <summary>
        /// The journal window follows the bundle's day count, so Days 3 gives --since "72 hours
        /// ago".
        /// </summary>
        public IEnumerable<SupportCmdSpec> SystemCommands(SupportOptions o, ScanResult scan, DateTime now)
        {
            return new List<SupportCmdSpec>
            {
                Cmd("disk usage (df)", "df", "-hT", "system/df.txt", false),
                Cmd("memory (free)", "free", "-m", "system/memory.txt", false),
                Cmd("processes by memory", "ps", "-eo pid,user,rss,etime,args --sort=-rss", "system/processes.txt"),
                Cmd("network addresses", "ip", "addr", "system/ip-addr.txt", false),
                Cmd("listening ports", "ss", "-ltn", "system/listening.txt", false),
                Cmd("docker unit", "systemctl", "status docker --no-pager", "system/docker-unit.txt"),
                Cmd("docker journal", "journalctl", Proc.Join("-u", "docker", "--no-pager", "-n", "5000", "--since", (o.Days * 24) + " hours ago"), "system/docker-journal.txt"),
                Cmd("docker daemon.json", "cat", "/etc/docker/daemon.json", "system/daemon.json")
            };
        }

        /// <summary>
        /// Container inspection is added only when there are containers. The first field of each
        /// entry is passed to one docker inspect call.
        /// </summary>
        public IEnumerable<SupportCmdSpec> DockerCommands(ScanResult scan, List<string[]> containers)
        {
            var list = new List<SupportCmdSpec>
            {
                new SupportCmdSpec { Name = "docker system df", Args = "system df", Entry = "docker/docker-system-df.txt", Redact = false },
                new SupportCmdSpec { Name = "docker network ls", Args = "network ls", Entry = "docker/docker-networks.txt", Redact = false },
                new SupportCmdSpec { Name = "docker volume ls", Args = "volume ls", Entry = "docker/docker-volumes.txt", Redact = false }
            };
            if (containers.Count > 0)
                list.Add(new SupportCmdSpec { Name = "docker inspect (containers)", Args = "inspect " + Proc.Join(containers.Select(c => c[0]).ToArray()), Entry = "docker/docker-inspect.json" });
            return list;
        }

        /// <summary>The swarm's view of the stack and each service's log; nothing outside a swarm.</summary>
        public List<SupportCmdSpec> StackCommands(SupportOptions o, ScanResult scan)
        {
            var list = new List<SupportCmdSpec>();
            if (!IsSwarm) return list;
            list.Add(new SupportCmdSpec { Name = "docker node ls", Args = "node ls", Entry = "docker/swarm-nodes.txt", Optional = true });
            list.Add(new SupportCmdSpec { Name = "docker stack services", Args = "stack services " + StackName, Entry = "docker/stack-services.txt" });
            list.Add(new SupportCmdSpec { Name = "docker stack ps", Args = "stack ps --no-trunc " + StackName, Entry = "docker/stack-ps.txt" });
            // There is one log command per stack service, with the window in hours, so Days 2
            // gives --since 48h. The tail, size and time limits come from the options.
            foreach (var s in StackServices())
                list.Add(new SupportCmdSpec
                {
                    Name = "logs of service " + s.Name, Args = Proc.Join("service", "logs", "--timestamps", "--since", (o.Days * 24) + "h", "--tail", o.DockerTail.ToString(CultureInfo.InvariantCulture), s.Name),
                    Entry = "docker/service-logs/" + s.Name + ".log", Redact = false, MaxBytes = o.DockerLogMaxBytes, TimeoutMs = o.DockerLogTimeoutMs
                });
            return list;
        }

        /// <summary>Without a docker CLI, podman answers the docker commands of the bundle.</summary>
        public string[] EngineCommand()
        {
            // Podman is looked for only when no docker CLI is on the path; when docker is present
            // this returns null.
            string podman = DockerExe() == null ? Which("podman") : null;
            return podman == null ? null : new[] { podman };
        }

        #endregion
    }
}
