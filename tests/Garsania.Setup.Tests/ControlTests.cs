/*
 * Drives the command-line control through ControlCli.Run and ControlConsole.Run and checks exit
 * codes and the text in two StringWriters. A hand-written Fake stands in for Docker, port probes,
 * the firewall, the disks and disk alert events. Each test gets a new temp folder holding a stack
 * folder (a two-service compose file) and an empty folder with none, plus a new Fake, since xUnit
 * builds a class instance per test. Ctx wires every host interface to that Fake and swaps bringing
 * the stack up for a delegate that records "up" and marks both containers running. Sleeps and
 * verification waits become no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    /// <summary>The garsania commands through ControlCli.Run, with docker, ports and disks answered in the test.</summary>
    [Collection("Globals")]
    public sealed class ControlTests : IDisposable
    {
        /// <summary>
        /// Two services, matching the Fake's two containers; the first service publishes ports 80
        /// and 443.
        /// </summary>
        const string Compose = "services:\n  reverse-proxy:\n    image: traefik:3.6.1\n    ports:\n      - \"80:80\"\n      - \"443:443\"\n  garsania-core-hub:\n    image: calvebex/garsania-core-hub:2.3.0.1\n";
        /// <summary>
        /// Decimal gigabytes, so 3 * Gb is 3,000,000,000 bytes in the thresholds and free-space
        /// values below.
        /// </summary>
        const long Gb = 1000L * 1000 * 1000;

        /// <summary>
        /// A random name per instance keeps test folders apart, and Dispose removes the whole tree.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "gs-control-" + Path.GetRandomFileName());
        readonly string _stack, _empty;
        readonly Fake _host = new Fake();
        readonly StringWriter _out = new StringWriter(), _err = new StringWriter();
        /// <summary>
        /// Records each URL the open command passes to OpenUrl instead of launching a browser.
        /// </summary>
        readonly List<string> _opened = new List<string>();

        public ControlTests()
        {
            _stack = Path.Combine(_dir, "stack");
            Directory.CreateDirectory(_stack);
            _empty = Directory.CreateDirectory(Path.Combine(_dir, "empty")).FullName;
            File.WriteAllText(Path.Combine(_stack, "docker-compose.yml"), Compose);
            // The log folder override is static. That is why the class sits in the shared
            // "Globals" collection, whose tests xUnit does not run in parallel, and why Dispose
            // resets it.
            Paths.SupportLogDirOverride = Path.Combine(_dir, "logs");
        }

        public void Dispose()
        {
            Paths.SupportLogDirOverride = null;
            // Platform.Override is cleared as well, because one test forces the platform.
            Platform.Override = null;
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>The context ControlCli.RunConsole builds, with the host, files and waits replaced.</summary>
        ControlContext Ctx()
        {
            // DiskStateFile and PortStateFile live in the test folder and survive between Run
            // calls within one test. That is what lets the disk-check test see levels change
            // across three runs, even though each Run builds a new context.
            return new ControlContext
            {
                ExeFolder = Path.Combine(_dir, "bin"), StateFolder = "",
                Log = new Logger(Path.Combine(_dir, "control.log"), "iso", false),
                Host = _host, PortHost = _host, PortRepairHost = _host, Disk = _host, DiskAlerts = _host,
                DiskStateFile = Path.Combine(_dir, "disk.json"), PortStateFile = Path.Combine(_dir, "port.json"),
                Out = _out, Err = _err, Sleep = ms => { }, VerifySeconds = 0,
                Compose = (folder, log, echo, sink, ctl) => { _host.Calls.Add("up"); _host.Running = 2; return 0; },
                OpenUrl = url => _opened.Add(url),
            };
        }

        int Run(params string[] argv) { return ControlCli.Run(argv, Ctx()); }
        /// <summary>
        /// The folder option is appended after the command's own arguments, so every command is
        /// exercised with --folder last.
        /// </summary>
        int RunIn(string folder, params string[] argv) { return Run(argv.Concat(new[] { "--folder", folder }).ToArray()); }

        [Fact]
        public void HelpVersionAndNoCommandPrintWithoutTouchingDocker()
        {
            // Through ControlCli.Run an empty command line exits 0 like --help, although the
            // parser maps it to Window, as the parse test shows.
            Assert.Equal(0, Run("--help"));
            Assert.Equal(0, Run());
            Assert.Equal(0, Run("-v"));
            Assert.Contains("Usage: garsania", _out.ToString());
            Assert.Contains("Garsania Control " + ControlInfo.Version(), _out.ToString());
            Assert.Empty(_host.Calls);
        }

        [Fact]
        public void ArgumentsAreParsedAndBadOnesExit255WithTheUsage()
        {
            // Options may come before the command, and option names match regardless of case
            // (--JSON).
            var a = ControlArgsParser.Parse(new[] { "--folder", "/srv/a", "status", "--JSON" });
            Assert.Equal(ControlCommand.Status, a.Command);
            Assert.Equal("/srv/a", a.Folder);
            Assert.True(a.Json);
            // Options the control does not own stay in Rest, in their order. --folder=value loses
            // its quotes and is taken out of Rest.
            a = ControlArgsParser.Parse(new[] { "update", "--version", "2.3.0.1", "--folder=\"/srv/b\"", "-y" });
            Assert.Equal(new[] { "--version", "2.3.0.1", "-y" }, a.Rest);
            Assert.Equal("/srv/b", a.Folder);
            // run is an alias for start. --help anywhere turns the line into Help, even next to an
            // unknown option.
            Assert.Equal(ControlCommand.Start, ControlArgsParser.Parse(new[] { "run" }).Command);
            Assert.True(ControlArgsParser.Parse(new[] { "ports", "--fix" }).Fix);
            Assert.Equal(ControlCommand.Help, ControlArgsParser.Parse(new[] { "stop", "--help", "--bogus" }).Command);
            Assert.Equal(ControlCommand.Window, ControlArgsParser.Parse(new string[0]).Command);

            // The cases are: an option the command does not take, --fix with no command, an
            // unknown command, --folder with no value, and an empty --folder=. Each exits 255.
            // _err accumulates through the loop, so the checks after it see every message.
            foreach (var bad in new[] { new[] { "start", "--json" }, new[] { "--fix" }, new[] { "statuz" }, new[] { "status", "--folder" }, new[] { "--folder=", "status" } })
            {
                Assert.Equal(255, Run(bad));
            }
            Assert.Contains("GS-CTL-006 CONTROL_BAD_ARGUMENTS: Unknown option '--json' for start.", _err.ToString());
            Assert.Contains("Usage: garsania", _err.ToString());
        }

        [Fact]
        public void TheFolderIsTheExplicitOneThenTheExeFolderThenTheStateFolderThenTheDefault()
        {
            Platform.Override = false;
            // FileExists reads the captured probe variable, so reassigning probe changes which
            // folder seems to hold a compose file between the asserts.
            string probe = "/opt/exe/";
            var ctx = new ControlContext { ExeFolder = "/opt/exe", StateFolder = "/srv/state", FileExists = f => f.StartsWith(probe) };
            // An explicit path wins, even when it is quoted and names the compose file itself; the
            // file's folder is returned.
            Assert.Equal("/srv/given", ControlCli.ResolveFolder("\"/srv/given/docker-compose.yml\"", ctx));
            Assert.Equal("/opt/exe", ControlCli.ResolveFolder("", ctx));
            probe = "/srv/state/";
            Assert.Equal("/srv/state", ControlCli.ResolveFolder("", ctx));
            probe = "/nowhere/";
            Assert.Equal(Paths.DefaultInstallFolder, ControlCli.ResolveFolder("", ctx));
            // Linux also takes the parent of the exe folder (garsania run from the kit folder).
            Platform.Override = true;
            // The probe matches /opt/garsania/docker-compose.yml, which sits in the parent of the
            // exe folder /opt/garsania/bin.
            probe = "/opt/garsania/docker-compose";
            ctx.ExeFolder = "/opt/garsania/bin";
            Assert.Equal("/opt/garsania", ControlCli.ResolveFolder("", ctx));
        }

        [Fact]
        public void StartBringsTheStackUpAndChecksItsPorts()
        {
            // Only "up" is recorded because start goes through ctx.Compose, not through the Fake's
            // Compose. The printed address comes from the Fake's PrimaryHostIp.
            Assert.Equal(0, RunIn(_stack, "start"));
            Assert.Equal(new[] { "up" }, _host.Calls);
            Assert.Contains("Garsania is running: https://10.1.2.3", _out.ToString());

            // Up, but nothing came up: GS-CTL-004.
            _host.Running = 0;
            // This Compose reports success but leaves Running at 0, so no container is up after
            // start, which gives exit 253.
            var ctx = Ctx();
            ctx.Compose = (f, l, e, s, c) => 0;
            Assert.Equal(253, ControlCli.Run(new[] { "start", "--folder", _stack }, ctx));
            Assert.Contains("GS-CTL-004", _err.ToString());
        }

        [Fact]
        public void RestartStopsThenStartsAndStartsNothingWhenTheStopFails()
        {
            // With DownExit 1, the Fake's Compose fails the stop and leaves the containers
            // running. Restart then exits 254 without calling up, so Calls holds only the down
            // command.
            _host.Running = 2;
            _host.DownExit = 1;
            Assert.Equal(254, RunIn(_stack, "restart"));
            Assert.Single(_host.Calls);
            Assert.Contains("GS-CTL-005 CONTROL_STOP_FAILED", _err.ToString());

            // After a successful stop the Fake sets Running to 0, the down command is recorded
            // first, and ctx.Compose adds "up" after it.
            _host.DownExit = 0;
            _host.Calls.Clear();
            Assert.Equal(0, RunIn(_stack, "restart"));
            Assert.EndsWith("down --remove-orphans", _host.Calls[0]);
            Assert.Equal("up", _host.Calls[1]);
        }

        [Fact]
        public void StatusJsonReportsTheStackDiskAndPorts()
        {
            // Running 2 marks both containers running. The default 100 Gb free and the Fake's
            // default-allow firewall make both disk and ports ok.
            _host.Running = 2;
            Assert.Equal(0, RunIn(_stack, "status", "--json"));
            var j = Json.ParseObject(_out.ToString());
            Assert.Equal("running", j.Str("state"));
            Assert.Equal(2L, j.Obj("services").Long("running"));
            Assert.Equal("https://10.1.2.3", j.Str("url"));
            Assert.Equal("ok", j.Obj("disk").Str("level"));
            Assert.Equal("ok", j.Obj("ports").Str("level"));
        }

        [Fact]
        public void StatusStatesAndTheirExitCodes()
        {
            // Running counts containers as running in list order, so 1 leaves the core hub exited
            // and gives partial. A stopped daemon outweighs containers marked running. All three
            // states exit 3.
            var cases = new[]
            {
                new { Daemon = true, Running = 1, State = "partial", Exit = 3 },
                new { Daemon = true, Running = 0, State = "stopped", Exit = 3 },
                new { Daemon = false, Running = 2, State = "docker-not-running", Exit = 3 },
            };
            foreach (var c in cases)
            {
                _host.Daemon = c.Daemon;
                _host.Running = c.Running;
                _out.GetStringBuilder().Clear();
                Assert.Equal(c.Exit, RunIn(_stack, "status", "--json"));
                Assert.Equal(c.State, Json.ParseObject(_out.ToString()).Str("state"));
            }
            // No compose file: not installed, 250 and the fix, in text; JSON leaves the error stream empty.
            _out.GetStringBuilder().Clear();
            Assert.Equal(250, RunIn(_empty, "status", "--json"));
            Assert.Equal("not-installed", Json.ParseObject(_out.ToString()).Str("state"));
            Assert.Equal("", _err.ToString());
            // The text form reports not installed on _out and puts the fix hint on _err.
            Assert.Equal(250, RunIn(_empty, "status"));
            Assert.Contains("Garsania: not installed", _out.ToString());
            Assert.StartsWith("Fix: ", _err.ToString());
        }

        [Fact]
        public void OpenOpensTheAddressAndOpensNothingWithoutAStack()
        {
            _host.Running = 2;
            Assert.Equal(0, RunIn(_stack, "open"));
            Assert.Equal(new[] { "https://10.1.2.3" }, _opened);

            // Without a compose file, open exits 250; the Single check proves no second URL was
            // opened.
            Assert.Equal(250, RunIn(_empty, "open"));
            Assert.Contains("GS-CTL-001 CONTROL_NO_COMPOSE", _err.ToString());
            Assert.Single(_opened);
        }

        [Fact]
        public void PortsReportsABlockedPortWithExit5()
        {
            _host.Running = 2;
            // The firewall now blocks inbound by default and holds only a disabled container rule,
            // so nothing lets inbound traffic reach the ports.
            _host.ContainerRulesOff();
            Assert.Equal(5, RunIn(_stack, "ports"));
            Assert.Contains("BLOCKED (Docker's container rules are turned off)", _out.ToString());
            Assert.Contains("Run garsania ports --fix to repair it.", _out.ToString());

            _out.GetStringBuilder().Clear();
            // The JSON form gives the same exit 5, level warning, and the GS-CTL-010 code on its
            // first warning.
            Assert.Equal(5, RunIn(_stack, "ports", "--json"));
            var j = Json.ParseObject(_out.ToString());
            Assert.Equal("warning", j.Str("level"));
            Assert.Equal("GS-CTL-010", ((JObj)j.Arr("warnings")[0]).Str("code"));
        }

        [Fact]
        public void PortsFixTurnsTheContainerRulesOnAgain()
        {
            _host.Running = 2;
            _host.ContainerRulesOff();
            // The fix enables the disabled container rule by its display name. Because the Fake's
            // EnableContainerRules turns every rule on, the recheck finds the ports fine and exits
            // 0.
            Assert.Equal(0, RunIn(_stack, "ports", "--fix"));
            Assert.Equal(new[] { "enable Compartment 4 - 2D2B55A6-A93B-48B1-AA6E-EF9432AA30EA" }, _host.Calls);
            Assert.Contains("Docker's Windows Firewall rules: done", _out.ToString());
            Assert.Contains("The ports are fine now.", _out.ToString());
        }

        [Fact]
        public void PortRepairStepsFollowWhatTheMeasurementShows()
        {
            _host.Running = 2;
            // A port that does not answer, and recreating does not help: Docker's networking is
            // restarted with Garsania stopped around it.
            _host.Silent = 443;
            _host.RecreateExit = 1;
            Assert.Equal(0, RunIn(_stack, "ports", "--fix"));
            Assert.Equal(new[] { "recreate reverse-proxy", "stop", "network", "start" }, _host.Calls);
            Assert.Contains("Restarted Docker's networking and Garsania", _out.ToString());

            // A Block rule decides: nothing is touched, and what is left is said with exit 5.
            _host.Calls.Clear();
            // Silent is already 0 after the network restart above, so only the Block rule on 443
            // stands against the port; an enabled container rule is present as well.
            _host.Fw = Firewall(new FwRule { DisplayName = "Block web", Inbound = true, Enabled = true, Block = true, LocalPorts = { "443" } }, Container(true));
            Assert.Equal(5, RunIn(_stack, "ports", "--fix"));
            Assert.Empty(_host.Calls);
            Assert.Contains("Recreating the containers Docker must set up again: skipped", _out.ToString());
            Assert.Contains("[WARNING] Not everything could be repaired: The Windows Firewall rule 'Block web' blocks port 443", _err.ToString());
        }

        [Fact]
        public void FirewallVerdictsTakeTheRuleThatDecides()
        {
            // m only serves as the out target; the reason text Evaluate returns is not checked.
            string m;
            Func<FirewallState, FwVerdict> at443 = fw => FirewallEval.Evaluate(fw, 443, out m);
            // Each case changes one thing on Firewall(): a set Error gives Unknown, a disabled
            // profile Off, and default allow DefaultAllow.
            Assert.Equal(FwVerdict.Unknown, at443(new FirewallState { Error = "WMI" }));
            var off = Firewall(); off.Profiles[0].Enabled = false;
            Assert.Equal(FwVerdict.Off, at443(off));
            var allow = Firewall(Container(true)); allow.Profiles[0].DefaultInboundAllow = true;
            Assert.Equal(FwVerdict.DefaultAllow, at443(allow));
            // A block rule whose range 400-500 contains 443 outweighs default allow.
            allow.Rules.Add(new FwRule { DisplayName = "No 443", Inbound = true, Enabled = true, Block = true, Protocol = "TCP", LocalPorts = { "400-500" } });
            Assert.Equal(FwVerdict.BlockedByRule, at443(allow));
            // Ignoring inbound rules or local rules decides the verdict even with an enabled
            // container rule present. No container rule gives NoContainerRules, one disabled rule
            // beside an enabled one gives ContainerRulesOff, and a single enabled one gives Open.
            var all = Firewall(Container(true)); all.Profiles[0].InboundRulesIgnored = true;
            Assert.Equal(FwVerdict.AllInboundBlocked, at443(all));
            var gpo = Firewall(Container(true)); gpo.Profiles[0].LocalRulesIgnored = true;
            Assert.Equal(FwVerdict.GroupPolicyOnly, at443(gpo));
            Assert.Equal(FwVerdict.NoContainerRules, at443(Firewall()));
            Assert.Equal(FwVerdict.ContainerRulesOff, at443(Firewall(Container(true), Container(false))));
            Assert.Equal(FwVerdict.Open, at443(Firewall(Container(true))));
            // The window's preview names Open and ContainerRulesOff Allowed and Blocked.
            Assert.True(FirewallEval.Blocks(FwVerdict.Blocked));
            Assert.False(FirewallEval.Blocks(FwVerdict.Allowed));
        }

        [Fact]
        public void DiskCheckWritesAnEventWhenADriveRunsLowAndOnceWhenItRecovers()
        {
            _host.Running = 2;
            // First run: 3 Gb free and port 443 silent, which expects a Critical and a Warning
            // event. Second run: 150 Gb and every port answering, which expects an Ok and an
            // Information event. The third run changes nothing and adds no event, as the exact
            // four-item list proves.
            _host.Free = 3 * Gb;
            _host.Silent = 443;
            Assert.Equal(0, RunIn(_stack, "disk-check"));
            _host.Free = 150 * Gb;
            _host.Silent = 0;
            Assert.Equal(0, RunIn(_stack, "disk-check"));
            Assert.Equal(0, RunIn(_stack, "disk-check"));
            Assert.Equal(new[] { "3051 Critical", "3060 Warning", "3052 Ok", "3062 Information" }, _host.Events.Select(e => e.Item1 + " " + e.Item2));
            Assert.Contains("GS-CTL-008 LOW_DISK_SPACE: Only 3", _host.Events[0].Item3);

            // Ctx sets no DiskTimer, so turning auto mode on reports there is nothing to turn on
            // and still exits 0. With a timer, --disable-auto returns the timer's own result, 7
            // here.
            Assert.Equal(0, RunIn(_stack, "disk-check", "--enable-auto"));
            Assert.Contains("nothing to turn on here", _out.ToString());
            var ctx = Ctx();
            ctx.DiskTimer = on => on ? 0 : 7;
            Assert.Equal(7, ControlCli.Run(new[] { "disk-check", "--disable-auto" }, ctx));
        }

        [Fact]
        public void DiskLevelsFollowTheThresholdsAndTheWorstDriveWins()
        {
            // A first value of 4 Gb is Critical even beside 1000 Gb, while 30 Gb is Warning beside
            // 400 Gb and Ok beside -1. Two -1 values give Unknown.
            Assert.Equal(DiskLevel.Unknown, DiskHealth.Level(-1, -1));
            Assert.Equal(DiskLevel.Critical, DiskHealth.Level(4 * Gb, 1000 * Gb));
            Assert.Equal(DiskLevel.Warning, DiskHealth.Level(15 * Gb, 20 * Gb));
            Assert.Equal(DiskLevel.Warning, DiskHealth.Level(30 * Gb, 400 * Gb));
            Assert.Equal(DiskLevel.Ok, DiskHealth.Level(30 * Gb, -1));
            // The step from Unknown to Ok yields 0.
            Assert.Equal(0, DiskEvents.For(DiskLevel.Unknown, DiskLevel.Ok));

            // C:\ and C:\Garsania share a drive; an unreadable data-root stays unknown and hides nothing.
            _host.Free = 12 * Gb;
            _host.DataRoot = "D:\\docker";
            var r = DiskHealth.Measure(_host, "C:\\Garsania", false);
            Assert.Equal(new[] { "C:\\", "D:\\docker" }, r.Drives.Select(d => d.Drive));
            Assert.Equal(new[] { "system drive", "install folder" }, r.Drives[0].Roles);
            Assert.Equal(DiskLevel.Unknown, r.Drives[1].Level);
            Assert.Equal(DiskLevel.Warning, r.Level);
            Assert.True(r.Low);
        }

        [Fact]
        public void UpdateCollectLogsAndSelfUpdateAreHandedOnWithTheFolder()
        {
            var got = new List<string>();
            var ctx = Ctx();
            // Each job delegate records its arguments and returns a distinct code, so the exit
            // codes prove the control passes the job's result back unchanged.
            ctx.RunUpdate = a => { got.Add("update " + string.Join(" ", a)); return 201; };
            ctx.RunSupport = a => { got.Add("logs " + string.Join(" ", a)); return 230; };
            ctx.RunSelfUpdate = (a, exe) => { got.Add("self " + string.Join(" ", a) + " @" + exe); return 4; };
            Assert.Equal(201, ControlCli.Run(new[] { "update", "--list", "--folder", _stack }, ctx));
            Assert.Equal(230, ControlCli.Run(new[] { "collect-logs", "--local-only", "--folder", _stack }, ctx));
            Assert.Equal(4, ControlCli.Run(new[] { "self-update", "--check" }, ctx));
            // update receives --folder, collect-logs receives the same folder as --install-dir,
            // and self-update receives the exe folder instead.
            Assert.Equal(new[] { "update --list --folder " + _stack, "logs --local-only --install-dir " + _stack, "self --check @" + ctx.ExeFolder }, got);

            // A job that throws ends in the control's own error line, exit 1.
            ctx.RunUpdate = a => { throw new InvalidOperationException("boom"); };
            Assert.Equal(1, ControlCli.Run(new[] { "update" }, ctx));
            Assert.Contains("GS-CTL-003 unexpected error: boom", _err.ToString());
        }

        [Fact]
        public void TheConsoleFrontStartsTheWindowAndAsksForElevationBeforeACommand()
        {
            var started = new List<string>();
            var ran = new List<string>();
            Func<string[], string, int> cli = (a, exe) => { ran.Add(string.Join(" ", a)); return ControlCli.Run(a, Ctx()); };
            string bin = Path.Combine(_dir, "bin");
            // The bin folder does not exist yet, so there is no window program to start and the
            // front exits 1, even when elevated.
            Assert.Equal(1, ControlConsole.Run(new string[0], bin, () => true, started.Add, _err, cli));
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "garsania.exe"), "");
            // Null arguments behave like none: the window executable in bin is started and cli is
            // not called.
            Assert.Equal(0, ControlConsole.Run(null, bin, () => false, started.Add, _err, cli));
            Assert.Equal(new[] { Path.Combine(bin, "garsania.exe") }, started);

            // The Func<bool> answers whether the process is elevated. Unelevated, stop is refused
            // with 740 before cli runs, while --version and an unknown command still reach cli, as
            // ran shows.
            Assert.Equal(740, ControlConsole.Run(new[] { "stop" }, bin, () => false, started.Add, _err, cli));
            Assert.Contains("GS-CTL-007 CONTROL_NOT_ELEVATED", _err.ToString());
            Assert.Equal(0, ControlConsole.Run(new[] { "--version" }, bin, () => false, started.Add, _err, cli));
            Assert.Equal(255, ControlConsole.Run(new[] { "stopp" }, bin, () => false, started.Add, _err, cli));
            Assert.Equal(new[] { "--version", "stopp" }, ran);
        }

        static FwRule Container(bool enabled)
        {
            // This display name is the one the port fix passes to EnableContainerRules in
            // PortsFixTurnsTheContainerRulesOnAgain.
            return new FwRule { DisplayName = "Compartment 4 - 2D2B55A6-A93B-48B1-AA6E-EF9432AA30EA", Inbound = true, Allow = true, Enabled = enabled };
        }

        /// <summary>One enforced profile that blocks inbound by default, with the given rules.</summary>
        static FirewallState Firewall(params FwRule[] rules)
        {
            // Domain is both the active profile and the only one, so every verdict comes from this
            // single profile.
            var fw = new FirewallState { Active = FwProfile.Domain };
            fw.Profiles.Add(new FwProfileState { Profile = FwProfile.Domain });
            fw.Rules.AddRange(rules);
            return fw;
        }

        /// <summary>Docker, the ports, the firewall and the disks of one server, as the test sets them.</summary>
        sealed class Fake : IControlHost, IPortHost, IPortRepairHost, IDiskHost, IDiskAlertSink
        {
            /// <summary>
            /// Daemon drives DockerRunning, and Running is how many of the two containers report
            /// running. DownExit and RecreateExit are the exit codes of compose and recreate.
            /// Silent is a port Connect reports as closed, with 0 meaning none.
            /// </summary>
            public bool Daemon = true;
            public int Running, DownExit, RecreateExit, Silent;
            public long Free = 100 * Gb;
            public string DataRoot = "/var/lib/docker";
            /// <summary>
            /// The default firewall allows inbound traffic, so the ports check is ok unless a test
            /// replaces Fw.
            /// </summary>
            public FirewallState Fw = new FirewallState { Active = FwProfile.Domain, Profiles = { new FwProfileState { Profile = FwProfile.Domain, DefaultInboundAllow = true } } };
            public readonly List<string> Calls = new List<string>();
            public readonly List<Tuple<int, DiskLevel, string>> Events = new List<Tuple<int, DiskLevel, string>>();

            public void ContainerRulesOff() { Fw = ControlTests.Firewall(Container(false)); }

            public bool DockerInstalled() { return true; }
            public bool DockerRunning() { return Daemon; }
            public string ComposeExe() { return "docker-compose"; }
            public int WindowsBuild() { return 20348; }
            public bool StartDockerService(Logger log) { return false; }
            public string PrimaryHostIp() { return "10.1.2.3"; }
            public List<RunningContainer> Containers()
            {
                // Containers are listed in a fixed order, and the first Running of them are
                // running; Running 1 gives reverse-proxy running and the core hub exited.
                return new[] { "reverse-proxy", "garsania-core-hub" }.Select((s, i) => new RunningContainer
                {
                    Name = "gs-" + s + "-1", Service = s, Id = "c" + i, Image = s, State = i < Running ? "running" : "exited"
                }).ToList();
            }
            public ProcResult Compose(IList<string> args, string workDir, IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl)
            {
                Calls.Add(string.Join(" ", args));
                // A successful call, the stop path's down, marks every container stopped; a
                // failing one leaves them as they were.
                if (DownExit == 0) Running = 0;
                return new ProcResult { ExitCode = DownExit };
            }

            public bool Connect(string host, int port, int timeoutMs) { return port != Silent; }
            public FirewallState Firewall() { return Fw; }
            public int Http(string url, int timeoutMs) { return 200; }

            public int EnableContainerRules(IList<string> names, Logger log)
            {
                Calls.Add("enable " + string.Join(", ", names));
                foreach (var r in Fw.Rules) r.Enabled = true;
                return 0;
            }
            public int Recreate(string composeFile, IEnumerable<string> services, Logger log) { Calls.Add("recreate " + string.Join(" ", services)); return RecreateExit; }
            /// <summary>
            /// Restarting networking makes every port answer again, which lets the repair finish
            /// with exit 0.
            /// </summary>
            public bool RestartNetworking(Logger log) { Calls.Add("network"); Silent = 0; return true; }
            public ControlOutcome Stop(string folder) { Calls.Add("stop"); return new ControlOutcome(); }
            public ControlOutcome Start(string folder) { Calls.Add("start"); return new ControlOutcome(); }

            public string SystemDrivePath() { return "C:\\"; }
            public string DockerDataRoot() { return DataRoot; }
            /// <summary>
            /// D: paths throw, standing for a drive that is not ready. C: paths map to mount C:\
            /// and anything else to /, all with the same free space and a 200 Gb total.
            /// </summary>
            public DiskSpace Space(string path)
            {
                if (path.StartsWith("D:")) throw new IOException("not ready");
                return new DiskSpace { Mount = path.StartsWith("C:") ? "C:\\" : "/", Free = Free, Total = 200 * Gb };
            }

            /// <summary>
            /// Events keeps id, level and message in arrival order, for the disk-check test to
            /// compare.
            /// </summary>
            public void Write(int eventId, DiskLevel level, string message) { Events.Add(Tuple.Create(eventId, level, message)); }
        }
    }
}
