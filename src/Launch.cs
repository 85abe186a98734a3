/*
 * Brings up the platform's docker-compose stack from an install folder and then places desktop
 * shortcuts. Start drives the run: it prints a header, calls Compose, honours cancellation through
 * the ProcControl, and only on a zero exit looks up the host's IPv4 and writes the browser and
 * control shortcuts. Compose finds the compose file, grants the docker service access to its
 * folder, merges any system proxy into .env, pulls images unless told not to, prepares the network
 * and runs up through StackSettle. With an ILaunchSink, pull and up emit JSON progress whose
 * events are aggregated into snapshots for the watching window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Garsania.Setup
{
    /// <summary>Starts the platform and waits for it to come up, optionally feeding a window that watches.</summary>
    public static class Launch
    {
        /// <summary>
        /// Used only as the lookup target in ContainerProxy: the system proxy settings are asked
        /// which proxy would serve this address, and a result naming this same host counts as no
        /// proxy.
        /// </summary>
        public const string ProxyProbeUrl = "https://api.backoffice.calvebex.com/agent/core-hub/version";

        /// <summary>Writes a message to the launch log and, when echoing, to the console.</summary>
        private static void Say(Logger log, string m, bool echo)
        {
            log.Write(m);
            if (echo)
            {
                // The log line has already been written; any exception from the console write is
                // ignored so it cannot abort the launch.
                try { Console.WriteLine(m); } catch { }
            }
        }

        /// <summary>Starts the platform without a watching window and returns the exit code.</summary>
        public static int Run(string installFolder, bool echo, Logger caller)
        {
            // Passing a null sink and control makes Compose take the non-structured pull and up
            // paths with no cancellation checks; only the exit code of the result is kept.
            return Start(installFolder, echo, caller, null, null).ExitCode;
        }

        /// <summary>Starts the platform and waits for it to come up, feeding a window that wants to
        /// watch, then creates the desktop shortcuts.</summary>
        public static LaunchResult Start(string installFolder, bool echo, Logger caller, ILaunchSink sink, ProcControl ctl, bool skipPull = false)
        {
            // Makes sure the support log directory exists before any logging starts.
            Directory.CreateDirectory(Paths.SupportLogDir);
            Logger log = new Logger(Paths.LaunchLog, "iso", false);
            installFolder = Paths.NormalizeFolder(installFolder);
            // The result starts with ExitCode 1 (the LaunchResult default), so an early return
            // reports failure unless ExitCode was set explicitly.
            LaunchResult result = new LaunchResult { InstallFolder = installFolder };
            log.Write("launch (garsania-setup.exe) invoked with InstallFolder '" + installFolder + "'");

            if (echo)
            {
                Console.WriteLine();
                Console.WriteLine("========================================");
                Console.WriteLine("  Starting Garsania platform...");
                Console.WriteLine("========================================");
                Console.WriteLine();
                Console.WriteLine(skipPull
                    ? "Starting the platform images loaded from the package..."
                    : "Downloading & installing platform components...");
                Console.WriteLine("This may take several minutes. Please be patient.");
                Console.WriteLine();
            }

            int composeExit;
            // An exception escaping Compose is logged and turned into exit code 1, so Start hands
            // back a result instead of throwing at this point.
            try { composeExit = Compose(installFolder, log, echo, sink, ctl, skipPull); }
            catch (Exception e) { Say(log, "ERROR: " + e.Message, echo); composeExit = 1; }
            log.Write("platform start exited with code " + composeExit);
            if (caller != null) caller.Write("platform start (run.ps1 commands) exit " + composeExit);

            // Cancellation is checked whatever Compose returned, and a cancelled run never reports
            // 0: composeExit 0 with ctl.Cancelled gives ExitCode 1, while composeExit 5 keeps 5.
            if (ctl != null && ctl.Cancelled)
            {
                log.Write("platform start stopped: the launch window was closed.");
                result.Cancelled = true;
                result.ExitCode = composeExit != 0 ? composeExit : 1;
                return result;
            }

            result.ExitCode = composeExit;
            // A failed start returns here with the compose exit code, before any shortcut work.
            if (composeExit != 0) return result;

            if (echo) Console.WriteLine("Garsania started successfully!");

            // Both the browser shortcut and the banner need an address; PrimaryHostIp may return
            // null, which is stored in the result as an empty string.
            string ip = PrimaryHostIp();
            result.HostIp = ip ?? "";
            if (!string.IsNullOrEmpty(ip))
            {
                try
                {
                    string desktop = Shortcut.WritableDesktop();
                    if (desktop != null)
                    {
                        string lnk = Path.Combine(desktop, "Garsania Control Plane.url");
                        // The old file is deleted first, ignoring any failure such as it not
                        // existing, then WriteAllText creates it afresh.
                        try { File.Delete(lnk); } catch { }
                        // Internet shortcut format: an [InternetShortcut] section whose URL key
                        // points at https on the host IP; ASCII encoding covers the section text
                        // plus an IPv4 address.
                        File.WriteAllText(lnk, "[InternetShortcut]\nURL=https://" + ip + "\r\n", Encoding.ASCII);
                        result.ShortcutCreated = true;
                        Say(log, "Desktop shortcut created: " + lnk, echo);
                    }
                }
                catch (Exception e) { Say(log, "WARNING: desktop shortcut not created: " + e.Message, echo); }

                // Printed only when echo is on and a host IP was found; the access URL shown is
                // the same https address written into the .url file.
                if (echo) Banner(installFolder, ip);
            }
            else
            {
                Say(log, "WARNING: Unable to determine host IP address; skipping access summary and desktop shortcut creation.", echo);
            }

            // The control shortcut does not depend on the IP lookup: it is attempted even when no
            // host IP was found.
            string controlExe = ControlShortcut.ExePath(installFolder);
            if (File.Exists(controlExe))
            {
                try
                {
                    // WritableDesktop is asked again here; a null result skips this shortcut
                    // without any warning.
                    string desktop = Shortcut.WritableDesktop();
                    if (desktop != null)
                    {
                        // Retire obsolete shortcuts on the known desktops, then rewrite this one.
                        ControlShortcut.RemoveObsolete(new[] {
                            desktop,
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                        }, log);
                        // Obsolete shortcuts are removed from the writable, all-users and
                        // current-user desktops, but the new one is written only to the writable
                        // desktop.
                        string lnk = Path.Combine(desktop, "Garsania Control.lnk");
                        try { File.Delete(lnk); } catch { }
                        Shortcut.CreateLnk(lnk, controlExe, installFolder, "Garsania Control");
                        Say(log, "Garsania Control desktop shortcut created: " + lnk, echo);
                    }
                }
                catch (Exception e)
                {
                    Say(log, "WARNING: Failed to create the Garsania Control shortcut: " + e.Message, echo);
                }
            }
            else
            {
                Say(log, "WARNING: garsania.exe not found at '" + controlExe + "'. Skipping the Garsania Control shortcut.", echo);
            }

            if (echo) Console.WriteLine("Installation complete.");
            log.Write("launch completed successfully");
            // Shortcut failures above were only warnings, so the run still counts as a success.
            result.ExitCode = 0;
            return result;
        }

        private static void Banner(string installFolder, string ip)
        {
            string[] lines = {
                "",
                "===============================================================",
                "|                     GARSANIA IS RUNNING!                      |",
                "|                                                               |",
                "|  Installation folder : " + installFolder,
                "|  Desktop shortcut    : Created (Garsania Control Plane.url)   |",
                "|  Access URL          : https://" + ip,
                "|  Default username    : admin                                  |",
                "|  Default password    : admin                                  |",
                "|                                                               |",
                "|  Keep this URL safe and share only with authorized users.     |",
                "|                                                               |",
                "|  PS. You can access your Garsania instance from any web       |",
                "|  browser on any computer that has network access to this      |",
                "|  server.                                                      |",
                "|                                                               |",
                "===============================================================",
                ""
            };
            foreach (string l in lines) Console.WriteLine(l);
        }

        /// <summary>Locate the compose file in the install folder or its parent, then pull and bring up.</summary>
        public static int Compose(string installFolder, Logger log, bool echo, ILaunchSink sink = null, ProcControl ctl = null, bool skipPull = false)
        {
            // Each step is reported as Running and later as Done, Failed or Skipped; the failures
            // below report Failed to the sink before returning 1.
            if (sink != null) sink.StepChanged(LaunchStep.Docker, StepState.Running, "");

            string composeFile = null, composeDir = null;
            // Search order is the install folder before its parent, and .yaml before .yml in each,
            // with the first match winning. E.g. with only parent\docker-compose.yml present,
            // composeDir becomes the parent, and .env, the sentinel and BASE_PATH all use it.
            foreach (string dir in new[] { installFolder, Path.GetDirectoryName(installFolder) })
            {
                // GetDirectoryName returns null for a root path, so the parent candidate is
                // skipped in that case.
                if (string.IsNullOrEmpty(dir)) continue;
                foreach (string candidate in new[] { "docker-compose.yaml", "docker-compose.yml" })
                {
                    string f = Path.Combine(dir, candidate);
                    if (File.Exists(f)) { composeFile = f; composeDir = dir; break; }
                }
                if (composeFile != null) break;
            }
            if (composeFile == null)
            {
                Say(log, "ERROR: docker compose file not found (.yaml or .yml) in any of these directories: " + installFolder + ", " + Path.GetDirectoryName(installFolder), echo);
                if (sink != null) sink.StepChanged(LaunchStep.Docker, StepState.Failed, "compose file not found");
                return 1;
            }

            // Written after the first successful start, so that a later start does not pull the images again.
            string sentinel = Path.Combine(composeDir, ".setup_completed");

            Say(log, "Granting Docker Engine access to Garsania installation directory...", echo);
            // icacls gives the docker service account full control, inherited by files and
            // subfolders, over the whole tree (/T); a non-zero exit is only a warning and the
            // start continues.
            ProcResult acl = Proc.Run(Path.Combine(Paths.System32, "icacls.exe"),
                Proc.Join(composeDir, "/grant", "NT SERVICE\\docker:(OI)(CI)(F)", "/T"), 600000, null);
            if (acl.ExitCode == 0) Say(log, "Permissions updated successfully.", echo);
            else Say(log, "WARNING: Failed to set permissions (icacls exit " + acl.ExitCode + ").", echo);

            string compose = Docker.Exe("docker-compose");
            if (compose == null)
            {
                Say(log, "ERROR: 'docker-compose' command not found. Please install Docker Compose.", echo);
                if (sink != null) sink.StepChanged(LaunchStep.Docker, StepState.Failed, "docker-compose not found");
                return 1;
            }
            // Only logged, never fatal, and checked only when a sink is present; docker-compose
            // itself reports a stopped service later.
            if (sink != null && !Docker.ServiceRunning()) log.Write("WARNING: the docker service is not running; docker-compose will report it.");

            // .env handling: create if missing, keep existing content, append system proxy when one is configured.
            string envFile = Path.Combine(composeDir, ".env");
            string existing = "";
            // A missing .env is created empty so it exists before proxy keys may be appended; an
            // unreadable existing file is treated as empty, so both proxy keys would then be
            // appended.
            if (!File.Exists(envFile))
            {
                Say(log, ".env does not exist, creating...", echo);
                File.WriteAllText(envFile, "");
            }
            else
            {
                Say(log, ".env already exists, reading content.", echo);
                try { existing = File.ReadAllText(envFile); } catch { Say(log, "WARNING: Failed to read .env; treating as empty.", echo); existing = ""; }
            }

            Say(log, "Detecting system proxy settings...", echo);
            string proxy = ContainerProxy(log, echo);
            if (proxy != null)
            {
                var add = new StringBuilder();
                // Each key is added only when its 'NAME=' text appears nowhere in the existing
                // content, so values already in the file are never overwritten.
                if (!existing.Contains("PROXY_HTTP=")) { Say(log, "Adding PROXY_HTTP to .env", echo); add.Append("PROXY_HTTP=" + proxy + "\r\n"); }
                else Say(log, "PROXY_HTTP already present, skipping.", echo);
                if (!existing.Contains("PROXY_HTTPS=")) { Say(log, "Adding PROXY_HTTPS to .env", echo); add.Append("PROXY_HTTPS=" + proxy + "\r\n"); }
                else Say(log, "PROXY_HTTPS already present, skipping.", echo);
                if (add.Length > 0)
                {
                    // A line break is inserted only when the file has content that does not end in
                    // \n, so the appended keys start on their own line. E.g. existing 'A=1'
                    // becomes 'A=1\r\nPROXY_HTTP=...', while 'A=1\n' gets no prefix; the text is
                    // written as UTF-8 without a BOM.
                    string prefix = existing.Length > 0 && !existing.EndsWith("\n") ? "\r\n" : "";
                    File.AppendAllText(envFile, prefix + add.ToString(), new UTF8Encoding(false));
                }
            }
            else Say(log, "No system proxy detected.", echo);

            Say(log, "Using BASE_PATH=" + composeDir, echo);
            var env = new Dictionary<string, string>();
            // BASE_PATH reaches each docker-compose process below through this environment map
            // rather than through .env.
            env["BASE_PATH"] = composeDir;

            if (sink != null) sink.StepChanged(LaunchStep.Docker, StepState.Done, "");
            // Cancellation is checked between steps; returning 1 here leaves the Images and
            // Services steps unreported to the sink.
            if (ctl != null && ctl.Cancelled) return 1;

            // The images were loaded from the package, so the offline path starts the stack on what was loaded.
            if (skipPull)
            {
                // The offline path still falls through to up and, on success, writes the sentinel.
                Say(log, "Offline install: the images are already on this computer, skipping docker-compose pull.", echo);
                if (sink != null) sink.StepChanged(LaunchStep.Images, StepState.Skipped, "loaded from the package");
            }
            else if (File.Exists(sentinel))
            {
                // Already pulled by an earlier successful start on this machine.
                Say(log, ".setup_completed already exists, skipping docker-compose pull.", echo);
                if (sink != null) sink.StepChanged(LaunchStep.Images, StepState.Skipped, "already downloaded");
            }
            else
            {
                if (sink != null) sink.StepChanged(LaunchStep.Images, StepState.Running, "");
                Say(log, "Running: docker-compose -f " + composeFile + " pull", echo);
                Say(log, "Please note that Windows container image pulls may appear stuck at 99% for several minutes. This is normal - do not restart the process; just wait for it to finish.", echo);
                ProcResult pull;
                // Three ways to pull: with a sink, JSON progress feeds the window; with echo only,
                // the pull inherits the console so compose draws its own progress; otherwise
                // output goes through Proc.Run with the log and no echo.
                if (sink != null) pull = PullStructured(compose, composeFile, composeDir, env, log, sink, ctl);
                else if (echo) pull = PullInWindow(compose, composeFile, composeDir, env, log);
                else pull = Proc.Run(compose, Proc.Join("-f", composeFile, "pull"), -1, log, "compose", false, env, composeDir);
                if (ctl != null && ctl.Cancelled) return 1;
                // A failed pull is not fatal: up still runs against whatever images are already on
                // the machine.
                if (pull.ExitCode != 0)
                { Say(log, "WARNING: docker-compose pull failed (exit " + pull.ExitCode + ", possibly an offline environment). Continuing with locally available images.", echo);
                  if (sink != null) sink.StepChanged(LaunchStep.Images, StepState.Done, "download failed, using the images already on this computer"); }
                else if (sink != null) sink.StepChanged(LaunchStep.Images, StepState.Done, "");
            }
            if (ctl != null && ctl.Cancelled) return 1;

            if (sink != null) sink.StepChanged(LaunchStep.Services, StepState.Running, "");

            string netDocker = Docker.Exe("docker");
            // KitNetwork.Ensure gets a docker runner (null when no docker executable is found) and
            // a logger; an empty returned string means success, any other text is the failure
            // reason.
            string netFailure = KitNetwork.Ensure(composeFile,
                netDocker == null ? null : delegate (string[] a) { return Proc.Run(netDocker, Proc.Join(a), 60000, log, "docker", echo); },
                delegate (string m) { Say(log, m, echo); });
            if (netFailure.Length > 0)
            {
                // Recorded in StackSettle.LastFailure, the same field the up error message below
                // reads.
                StackSettle.LastFailure = netFailure;
                Say(log, "ERROR: " + netFailure, echo);
                if (sink != null) sink.StepChanged(LaunchStep.Services, StepState.Failed, "the Docker network could not be prepared");
                return 1;
            }

            Say(log, "Running: docker-compose -f " + composeFile + " up -d --remove-orphans", echo);
            string dockerExe = Docker.Exe("docker");
            // StackSettle.Up receives its dependencies as delegates: a docker probe that returns
            // stdout on exit 0 and null otherwise (no probe without docker), the UTC clock, a
            // sleep, a cancel check, a logger, a second logger that discards its text, and the
            // function that runs up, structured when a sink exists.
            ProcResult up = StackSettle.Up(
                dockerExe == null ? null : new DockerStackProbe(delegate (IList<string> argv)
                {
                    ProcResult r = Proc.Run(dockerExe, Proc.Join(System.Linq.Enumerable.ToArray(argv)), 60000, null);
                    return r.ExitCode == 0 ? r.StdOut : null;
                }),
                composeDir,
                delegate { return DateTime.UtcNow; },
                delegate (int ms) { System.Threading.Thread.Sleep(ms); },
                delegate { return ctl != null && ctl.Cancelled; },
                delegate (string m) { Say(log, m, echo); },
                delegate (string m) { },
                () => sink != null
                    ? UpStructured(compose, composeFile, composeDir, env, log, sink, ctl)
                    : Proc.Run(compose, Proc.Join("-f", composeFile, "up", "-d", "--remove-orphans"), -1, log, "compose", echo, env, composeDir),
                null);
            if (ctl != null && ctl.Cancelled) return 1;
            if (up.ExitCode != 0)
            {
                // StackSettle.LastFailure is appended only when it is non-empty.
                Say(log, "ERROR: docker-compose up exited " + up.ExitCode + (StackSettle.LastFailure.Length > 0 ? ": " + StackSettle.LastFailure : ""), echo);
                if (sink != null) sink.StepChanged(LaunchStep.Services, StepState.Failed, "docker-compose exited " + up.ExitCode);
                return 1;
            }
            if (sink != null) sink.StepChanged(LaunchStep.Services, StepState.Done, "");

            // The sentinel is written only after a successful up, so a failed first start pulls
            // again next time; a later start with the sentinel present skips the pull.
            if (!File.Exists(sentinel))
            {
                File.WriteAllText(sentinel, "");
                Say(log, ".setup_completed created at " + sentinel, echo);
            }
            Say(log, "Garsania stack started (detached).", echo);
            return 0;
        }

        /// <summary>
        /// The pull inherits the console, so compose draws its own progress there and none of it
        /// reaches the log; only local start and end times, whole-second duration and the exit code
        /// are logged.
        /// </summary>
        private static ProcResult PullInWindow(string compose, string composeFile, string composeDir, IDictionary<string, string> env, Logger log)
        {
            string args = Proc.Join("-f", composeFile, "pull");
            DateTime start = DateTime.Now;
            log.Write("pull (console inherited, progress not logged): " + compose + " " + args
                      + " | started " + start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            ProcResult r = Proc.RunInherit(compose, args, -1, env, composeDir);
            DateTime end = DateTime.Now;
            if (r.StartError != null) log.Write("pull could not start: " + r.StartError);
            log.Write("pull ended " + end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                      + " (" + (int)(end - start).TotalSeconds + " s), exit " + r.ExitCode);
            // Puts a blank line after the child's progress output.
            Console.WriteLine();
            return r;
        }

        /// <summary>docker-compose --progress json pull with live per-digest events into the launch window.</summary>
        private static ProcResult PullStructured(string compose, string composeFile, string composeDir, IDictionary<string, string> env, Logger log, ILaunchSink sink, ProcControl ctl)
        {
            PullAggregator agg = new PullAggregator();
            LogThrottle thin = new LogThrottle();
            DateTime last = DateTime.MinValue;
            // Called for each stdout or stderr line: every line is parsed, the raw line is logged
            // only when LogThrottle allows, unparsed lines stop there, and parsed events update
            // the aggregator. Non-tick events push a snapshot each time, tick events at most once
            // per 200 ms; e.g. after a push at 0 ms, ticks at 150 and 260 ms send only the one at
            // 260.
            Action<string, bool> onLine = delegate (string line, bool isErr)
            {
                ComposeEvent ev = ComposeEventParser.Parse(line);
                if (thin.ShouldLog(ev)) log.Append("    [compose " + (isErr ? "err" : "out") + "] " + line);
                if (ev == null) return;
                agg.Apply(ev);
                DateTime now = DateTime.UtcNow;
                if (!ev.IsTick || (now - last).TotalMilliseconds >= 200) { last = now; sink.PullProgress(agg.Snapshot()); }
            };
            string args = Proc.Join("--progress", "json", "-f", composeFile, "pull");
            log.Write("pull (progress shown in the launch window; raw output follows, " +
                      "per-tick byte updates thinned out): " + compose + " " + args);
            DateTime start = DateTime.Now;
            ProcResult r = Proc.Run(compose, args, -1, log, "compose", false, env, composeDir, onLine, ctl);
            // Retried only for a real failure that was not a cancel and whose output shows
            // --progress was rejected. agg and thin are reassigned, and because the closure
            // captures these variables rather than their values, it feeds the new objects.
            if (r.ExitCode != 0 && (ctl == null || !ctl.Cancelled) && LacksProgressFlag(r))
            {   // old docker-compose: redo with plain output rather than fail
                log.Write("this docker-compose has no --progress flag; running the pull again with its plain output.");
                agg = new PullAggregator(); thin = new LogThrottle();
                args = Proc.Join("-f", composeFile, "pull");
                r = Proc.Run(compose, args, -1, log, "compose", false, env, composeDir, onLine, ctl);
            }
            log.Write("pull ended (" + (int)(DateTime.Now - start).TotalSeconds + " s), exit " + r.ExitCode);
            // A final snapshot is pushed so the window sees the end state even when the last tick
            // was thinned out.
            sink.PullProgress(agg.Snapshot());
            return r;
        }

        /// <summary>docker-compose --progress json up -d with per-service state events.</summary>
        private static ProcResult UpStructured(string compose, string composeFile, string composeDir, IDictionary<string, string> env, Logger log, ILaunchSink sink, ProcControl ctl)
        {
            // Service names come from 'config --services'; when none are found, Expected falls
            // back to Docker.ExpectedServices for the folder.
            string[] services = ServiceNames(compose, composeFile, composeDir, env, log);
            UpAggregator agg = new UpAggregator { Services = services, Expected = services.Length > 0 ? services.Length : Docker.ExpectedServices(composeDir) };
            // Unlike the pull handler, every raw line is logged and every parsed event pushes a
            // snapshot, with no thinning.
            Action<string, bool> onLine = delegate (string line, bool isErr)
            {
                ComposeEvent ev = ComposeEventParser.Parse(line);
                log.Append("    [compose " + (isErr ? "err" : "out") + "] " + line);
                if (ev == null) return;
                agg.Apply(ev);
                sink.ServicesProgress(agg.Snapshot());
            };
            // Shows the known services before any event has arrived.
            sink.ServicesProgress(agg.Snapshot());
            string args = Proc.Join("--progress", "json", "-f", composeFile, "up", "-d", "--remove-orphans");
            ProcResult r = Proc.Run(compose, args, -1, log, "compose", false, env, composeDir, onLine, ctl);
            if (r.ExitCode != 0 && (ctl == null || !ctl.Cancelled) && LacksProgressFlag(r))
            {
                log.Write("this docker-compose has no --progress flag; running up again with its plain output.");
                // The fresh aggregator keeps the service list and Expected count of the first
                // attempt; the captured agg variable makes the closure update it.
                agg = new UpAggregator { Services = services, Expected = agg.Expected };
                r = Proc.Run(compose, Proc.Join("-f", composeFile, "up", "-d", "--remove-orphans"), -1, log, "compose", false, env, composeDir, onLine, ctl);
            }
            sink.ServicesProgress(agg.Snapshot());
            return r;
        }

        /// <summary>Old docker-compose refuses `--progress`; without this every service would stay "waiting".</summary>
        internal static bool LacksProgressFlag(ProcResult r)
        {
            // Scans each line in AllLines case-insensitively; a line must mention 'progress'
            // together with one of the listed rejection phrases. E.g. 'unknown flag: --progress'
            // matches, while 'unknown flag: --foo' does not.
            foreach (string l in r.AllLines)
            {
                if (l == null) continue;
                string ll = l.ToLowerInvariant();
                if (ll.Contains("progress") && (ll.Contains("unknown flag") || ll.Contains("unknown shorthand") ||
                    ll.Contains("no such option") || ll.Contains("unrecognized arguments"))) return true;
            }
            return false;
        }

        private static string[] ServiceNames(string compose, string composeFile, string composeDir, IDictionary<string, string> env, Logger log)
        {
            try
            {
                // A non-zero exit, an exception or output of only blank lines all end in an empty
                // array, which UpStructured treats as unknown services.
                ProcResult r = Proc.Run(compose, Proc.Join("-f", composeFile, "config", "--services"), 60000, null, "compose", false, env, composeDir);
                if (r.ExitCode == 0)
                {
                    // Lines are trimmed and blank ones dropped, so trailing newlines or carriage
                    // returns produce no empty names.
                    string[] names = r.StdOut.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                    if (names.Length > 0) { log.Write("compose file has " + names.Length + " services: " + string.Join(", ", names)); return names; }
                }
            }
            catch { }
            return new string[0];
        }

        /// <summary>Detect the system proxy for the container and rewrite loopback hosts.
        /// Returns the http:// proxy string, or null.</summary>
        public static string ContainerProxy(Logger log, bool echo)
        {
            Uri pu;
            try
            {
                Uri target = new Uri(ProxyProbeUrl);
                // GetProxy returns the target itself when the address is bypassed or reached
                // directly, which is why a host equal to the target's host means no proxy; any
                // exception also gives null.
                pu = WebRequest.GetSystemWebProxy().GetProxy(target);
                if (pu == null) return null;
                if (string.IsNullOrEmpty(pu.Host) || pu.Host == target.Host) return null;
            }
            catch { return null; }

            Say(log, "System proxy detected: " + pu, echo);
            // A non-positive port falls back to 8080.
            int port = pu.Port > 0 ? pu.Port : 8080;
            string hostRaw = pu.Host;
            if (hostRaw == "127.0.0.1" || hostRaw == "localhost")
            {
                string first = FirstHostIPv4();
                if (string.IsNullOrEmpty(first)) { Say(log, "WARNING: Could not determine host IP. Falling back to host.docker.internal", echo); first = "host.docker.internal"; }
                Say(log, "Replacing proxy host '" + hostRaw + "' with '" + first + "'", echo);
                hostRaw = first;
            }
            else Say(log, "Using original proxy host '" + hostRaw + "'", echo);

            string containerProxy = "http://" + hostRaw + ":" + port;
            Say(log, "Using container-compatible proxy: " + containerProxy, echo);
            return containerProxy;
        }

        /// <summary>First usable IPv4 not loopback/APIPA.</summary>
        public static string FirstHostIPv4()
        {
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.") || ip == "0.0.0.0") continue;
                        return ip;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>The host's default-route IPv4.</summary>
        public static string PrimaryHostIp()
        {
            try
            {
                int ifIndex = -1;
                long routeMetric = long.MaxValue;
                long ifMetric = long.MaxValue;
                foreach (System.Management.ManagementObject o in Wmi.Query("root\\StandardCimv2",
                    "SELECT InterfaceIndex, RouteMetric FROM MSFT_NetRoute WHERE DestinationPrefix='0.0.0.0/0'"))
                {
                    int idx = Convert.ToInt32(o["InterfaceIndex"]);
                    long rm = Convert.ToInt64(o["RouteMetric"]);
                    // An interface with no IPv4 row keeps long.MaxValue and so loses any tie on
                    // route metric.
                    long im = long.MaxValue;
                    foreach (System.Management.ManagementObject i in Wmi.Query("root\\StandardCimv2",
                        "SELECT InterfaceMetric FROM MSFT_NetIPInterface WHERE InterfaceIndex=" + idx + " AND AddressFamily=2"))
                    { im = Convert.ToInt64(i["InterfaceMetric"]); break; }
                    if (rm < routeMetric || (rm == routeMetric && im < ifMetric))
                    { routeMetric = rm; ifMetric = im; ifIndex = idx; }
                }
                // ifIndex stays -1 when no default route exists, leading to the fallback below; a
                // WMI exception ends there too.
                if (ifIndex >= 0)
                {
                    string q = "SELECT IPAddress FROM MSFT_NetIPAddress WHERE InterfaceIndex=" + ifIndex + " AND AddressFamily=2";
                    foreach (System.Management.ManagementObject o in Wmi.Query("root\\StandardCimv2", q))
                    {
                        string ip = Convert.ToString(o["IPAddress"]);
                        if (!string.IsNullOrEmpty(ip)) return ip;
                    }
                }
            }
            catch { }
            // fall back to the first non-loopback IPv4
            return FirstHostIPv4();
        }

        /// <summary>
        /// ExitCode starts at 1 so an unfilled result reads as failure; HostIp and InstallFolder
        /// default to empty strings rather than null.
        /// </summary>
        public sealed class LaunchResult
        {
            public bool Cancelled;
            public bool ShortcutCreated;
            public int ExitCode = 1;
            public string HostIp = "";
            public string InstallFolder = "";
        }
    }

    /// <summary>One headless install run, ready to be returned to the parent.</summary>
    public sealed class LaunchOutcome
    {
        /// <summary>
        /// Fields are public and filled in by whoever runs the install; the list and the folder
        /// string start non-null so a partly filled outcome can still be read safely.
        /// </summary>
        public LaunchKind Kind;
        public int ExitCode;
        public FailureModel Failure;
        public SuccessModel Success;
        public bool NoRetry;
        /// <summary>Console lines of the run, one entry per line.</summary>
        public System.Collections.Generic.List<string> ConsoleLines = new System.Collections.Generic.List<string>();
        /// <summary>The install folder actually launched.</summary>
        public string InstallFolder = "";
        /// <summary>Wrong prerequisite found on the machine, with its remediation.</summary>
        public OfflineError OfflineError;
    }
}
