/*
 * Runs the headless commands against a ControlContext that bundles the host, output writers, file
 * checks and the delegates for the other console tools. RunConsole builds a context, ties Ctrl+C
 * to the shared ProcControl and calls Run. Run parses the arguments, answers help, version and the
 * window case without touching the folder, then resolves the folder and dispatches. Start, stop
 * and restart build a fresh ControlRun per step and print through Report; status, open, ports and
 * disk-check read the stack themselves; update, self-update and collect-logs hand their
 * pass-through options to their own console entry points. An exception thrown inside dispatch is
 * logged and ends with exit 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>What the garsania commands run against, held in a context so tests can swap docker, time and the filesystem.</summary>
    public sealed class ControlContext
    {
        /// <summary>
        /// Defaults to the real system; a test swaps in a fake. Restart also checks it for
        /// IStackControl to pick the swarm path.
        /// </summary>
        public IControlHost Host = new SystemControlHost();
        /// <summary>
        /// When null, ResolveFolder asks ControlPaths.StateFolder().
        /// </summary>
        public string StateFolder;
        /// <summary>
        /// Passed to ControlPaths.Resolve and ControlPaths.HasCompose.
        /// </summary>
        public Func<string, bool> FileExists;
        public string ExeFolder = "";
        public Logger Log;
        public System.IO.TextWriter Out = Console.Out;
        public System.IO.TextWriter Err = Console.Error;
        /// <summary>
        /// One ProcControl per context: every ControlRun made by NewRun shares it, so a single
        /// Ctrl+C cancels whichever docker call is running.
        /// </summary>
        public ProcControl Ctl = new ProcControl();
        /// <summary>
        /// Copied into every ControlRun as it stands.
        /// </summary>
        public Func<string, Logger, bool, ILaunchSink, ProcControl, int> Compose;
        public Func<string[], int> RunUpdate = UpdateCli.RunConsole;
        public Func<string[], int> RunSupport = SupportCli.RunConsole;
        public Func<string[], string, int> RunSelfUpdate = SelfUpdateCli.RunConsole;
        public IDiskHost Disk = new SystemDiskHost();
        public IDiskAlertSink DiskAlerts = DiskAlertSinks.Default();
        /// <summary>
        /// When null, DiskCheckPaths.StateFile is used.
        /// </summary>
        public string DiskStateFile;
        /// <summary>
        /// Called with true to turn the hourly check on and false to turn it off; null makes
        /// disk-check explain that there is nothing to switch.
        /// </summary>
        public Func<bool, int> DiskTimer;
        /// <summary>
        /// Called only when CanOpenBrowser returns true; an exception from it makes open exit 1.
        /// </summary>
        public Action<string> OpenUrl = ControlCli.OpenInBrowser;
        public Func<bool> CanOpenBrowser = () => true;
        /// <summary>
        /// Copied into each ControlRun together with Sleep, so a test can shorten the wait.
        /// </summary>
        public int VerifySeconds = 120;
        public Action<int> Sleep = ms => System.Threading.Thread.Sleep(ms);
        /// <summary>
        /// When null, a SystemPortHost over Host is created on each use.
        /// </summary>
        public IPortHost PortHost;
        public IPortRepairHost PortRepairHost;
        /// <summary>
        /// When null, PortCheck.StateFile is used.
        /// </summary>
        public string PortStateFile;
        public bool? PortsSupported; // null: on when a port host is given, or on Windows
    }

    /// <summary>The headless commands: start / stop / restart / status / update / collect-logs / open / self-update / disk-check / ports, with a --folder.</summary>
    public static class ControlCli
    {
        /// <summary>
        /// Status's exit code when the stack is found but not running; the usage text lists the
        /// same 3.
        /// </summary>
        public const int NotRunningExit = 3;

        /// <summary>garsania.exe in a console: Ctrl+C cancels the running docker call.</summary>
        public static int RunConsole(string[] argv, string exeFolder)
        {
            // A null exe folder becomes "" so the path code never sees null.
            var ctx = new ControlContext { ExeFolder = exeFolder ?? "" };
            // On Linux, LinuxHost.Use gets the context before any command runs.
            if (Platform.IsLinux) new LinuxHost().Use(ctx);
            // A failure here is ignored so the command still runs.
            try { System.IO.Directory.CreateDirectory(Paths.SupportLogDir); }
            catch { /* best effort */ }
            ctx.Log = new Logger(ControlInfo.LogFile, "iso", false);
            // Setting e.Cancel keeps the process from being ended on Ctrl+C; the running docker
            // call is cancelled through Ctl instead.
            ConsoleCancelEventHandler handler = (s, e) => { e.Cancel = true; ctx.Ctl.Cancel(); };
            Console.CancelKeyPress += handler;
            try
            {
                return Run(argv, ctx);
            }
            finally
            {
                // Detached in finally so repeated calls in one process do not stack handlers that
                // point at old contexts.
                Console.CancelKeyPress -= handler;
            }
        }

        public static string ResolveFolder(string explicitFolder, ControlContext ctx)
        {
            string folder = ctx.StateFolder ?? ControlPaths.StateFolder();
            // An explicit --folder is passed along with the exe folder and the state folder;
            // ControlPaths.Resolve chooses among them.
            return ControlPaths.Resolve(explicitFolder, ctx.ExeFolder, folder, ctx.FileExists);
        }

        public static int Run(string[] argv, ControlContext ctx)
        {
            var args = ControlArgsParser.Parse(argv);
            // Parse errors print the code line and the full usage to Err and exit with
            // BadArguments' own exit code.
            if (args.Error.Length > 0)
            {
                ctx.Err.WriteLine("[ERROR] " + ControlErrors.BadArguments.CodeLine + ": " + args.Error);
                ctx.Err.WriteLine(ControlText.Usage());
                return ControlErrors.BadArguments.Exit;
            }
            // A caller that set no logger, such as a test calling Run directly, logs to a file in
            // the temp folder.
            if (ctx.Log == null) ctx.Log = new Logger(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garsania-control.log"), "iso", false);

            switch (args.Command)
            {
                case ControlCommand.Help:
                    ctx.Out.WriteLine(ControlText.Usage());
                    return 0;
                case ControlCommand.Version:
                    ctx.Out.WriteLine("Garsania Control " + ControlInfo.Version());
                    return 0;
                // Headless runs have no window to show, so the window case prints the usage like
                // help.
                case ControlCommand.Window:
                    ctx.Out.WriteLine(ControlText.Usage());
                    return 0;
            }

            // The folder is resolved only from here on, for commands that act on an installation.
            var folder = ResolveFolder(args.Folder, ctx);
            ctx.Log.Write("garsania " + ControlArgsParser.CommandName(args.Command) + " (folder " + folder + ")");
            // Covers only the dispatch; argument parsing and folder resolution above run outside
            // it.
            try
            {
                switch (args.Command)
                {
                    case ControlCommand.Start:
                        return Report(ControlOps.Start(NewRun(folder, ctx)), ctx);
                    case ControlCommand.Stop:
                        return Report(ControlOps.Stop(NewRun(folder, ctx)), ctx);
                    case ControlCommand.Restart:
                        return Restart(folder, ctx);
                    case ControlCommand.Status:
                        return Status(folder, args.Json, ctx);
                    case ControlCommand.Open:
                        return Open(folder, ctx);
                    case ControlCommand.Update:
                        return ctx.RunUpdate(UpdateArguments(args, folder));
                    case ControlCommand.SelfUpdate:
                        return ctx.RunSelfUpdate(args.Rest.ToArray(), ctx.ExeFolder);
                    case ControlCommand.DiskCheck:
                        return DiskCheckCommand(folder, args.Rest, ctx);
                    case ControlCommand.Ports:
                        return PortsCommand(folder, args.Json, args.Fix, ctx);
                    default:
                        // Of the commands the parser produces, only CollectLogs reaches this
                        // branch.
                        return ctx.RunSupport(SupportArguments(args, folder, ctx));
                }
            }
            catch (Exception e)
            {
                ctx.Log.Write("garsania " + ControlArgsParser.CommandName(args.Command) + " failed: " + e);
                // Every unexpected exception is reported under StartFailed's code, whatever the
                // command was, and exits 1.
                ctx.Err.WriteLine("[ERROR] " + ControlErrors.StartFailed.Code + " unexpected error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Built fresh for each step, so restart's stop and start get separate runs; the port probe
        /// is added only where ports are supported.
        /// </summary>
        private static ControlRun NewRun(string folder, ControlContext ctx)
        {
            return new ControlRun
            {
                Folder = folder, Host = ctx.Host, Log = ctx.Log, Echo = true,
                Out = ctx.Out, Ctl = ctx.Ctl, Compose = ctx.Compose,
                VerifySeconds = ctx.VerifySeconds, Sleep = ctx.Sleep,
                PortProbe = PortsSupported(ctx) ? PortHostOf(ctx) : null
            };
        }

        /// <summary>
        /// The user's options come first and the resolved folder last, e.g. Rest ["--package",
        /// "k.zip"] with folder D:\G gives ["--package", "k.zip", "--folder", "D:\G"]; the parser
        /// never leaves a --folder in Rest.
        /// </summary>
        public static string[] UpdateArguments(ControlArgs a, string folder)
        {
            var list = new List<string>(a.Rest);
            list.Add("--folder");
            list.Add(folder);
            return list.ToArray();
        }

        /// <summary>
        /// --install-dir is added only when the folder was given explicitly or a compose file is
        /// found there; otherwise the support tool gets the user's options alone.
        /// </summary>
        public static string[] SupportArguments(ControlArgs a, string folder, ControlContext ctx)
        {
            var list = new List<string>(a.Rest);
            if (a.Folder.Length > 0 || ControlPaths.HasCompose(folder, ctx.FileExists) || InstalledStack.FindCompose(folder) != null)
            {
                list.Add("--install-dir");
                list.Add(folder);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Cancelled outcomes go to Out with their own exit code, errors go to Err with the code
        /// line and an optional fix hint, and anything else prints its message and warning and
        /// exits 0.
        /// </summary>
        private static int Report(ControlOutcome o, ControlContext ctx)
        {
            if (o.Cancelled)
            {
                ctx.Out.WriteLine(o.Message);
                return o.ExitCode;
            }
            if (o.Error != null)
            {
                ctx.Err.WriteLine("[ERROR] " + o.Error.CodeLine + ": " + o.Message);
                if (o.Hint.Length > 0) ctx.Err.WriteLine("Fix: " + o.Hint);
                return o.ExitCode;
            }
            ctx.Out.WriteLine(o.Message);
            if (o.Warning.Length > 0) ctx.Out.WriteLine("Note: " + o.Warning);
            return 0;
        }

        /// <summary>
        /// A swarm host restarts its services in place; any other host runs stop and then start as
        /// two separate runs.
        /// </summary>
        private static int Restart(string folder, ControlContext ctx)
        {
            var swarm = ctx.Host as IStackControl;
            if (swarm != null && swarm.IsSwarm)
            {
                ctx.Out.WriteLine("Restarting the Garsania services (docker service update --force)...");
                return Report(ControlOps.RestartStack(NewRun(folder, ctx)), ctx);
            }
            ctx.Out.WriteLine("Stopping Garsania...");
            var stopped = ControlOps.Stop(NewRun(folder, ctx));
            // A failed stop is reported and start is never attempted.
            if (!stopped.Ok) return Report(stopped, ctx);
            ctx.Out.WriteLine(stopped.Message);
            ctx.Out.WriteLine("Starting Garsania...");
            return Report(ControlOps.Start(NewRun(folder, ctx)), ctx);
        }

        private static int Status(string folder, bool json, ControlContext ctx)
        {
            // Disk usage is added for every state, ports only when a compose file was found.
            var st = ControlStatusReader.Read(folder, ctx.Host);
            st.Disk = ReadDisk(folder, ctx);
            if (st.State != ControlState.NoCompose) st.Ports = ReadPorts(folder, ctx);
            if (json)
            {
                ctx.Out.WriteLine(Json.Serialize(st.ToJson(), true));
            }
            else
            {
                foreach (var line in st.TextLines()) ctx.Out.WriteLine(line);
            }
            if (st.State == ControlState.NoCompose)
            {
                // JSON output leaves out the fix hint; the exit code is the same either way.
                if (!json) ctx.Err.WriteLine("Fix: " + ControlErrors.NoCompose.PlatformHint);
                return ControlErrors.NoCompose.Exit;
            }
            // 0 only for Running; every other found state gives NotRunningExit (3).
            return st.State == ControlState.Running ? 0 : NotRunningExit;
        }

        /// <summary>
        /// Returns null instead of throwing, so a disk read failure still lets status print the
        /// rest; logging errors are swallowed too.
        /// </summary>
        public static DiskReport ReadDisk(string folder, ControlContext ctx)
        {
            try
            {
                return DiskHealth.Measure(ctx.Disk, folder, Platform.IsLinux);
            }
            catch (Exception e)
            {
                try { ctx.Log.Write("disk: " + e.Message); } catch { }
                return null;
            }
        }

        private static bool PortsSupported(ControlContext ctx)
        {
            // An explicit setting wins; otherwise ports are on when a port host was given, or on
            // Windows when not Linux.
            return ctx.PortsSupported ?? (ctx.PortHost != null || (!Platform.IsLinux && Environment.OSVersion.Platform == PlatformID.Win32NT));
        }

        private static IPortHost PortHostOf(ControlContext ctx)
        {
            return ctx.PortHost ?? new SystemPortHost(ctx.Host);
        }

        private static IPortRepairHost PortRepairHostOf(ControlContext ctx)
        {
            return ctx.PortRepairHost ?? new SystemPortRepairHost(ctx.Host, ctx.Log);
        }

        /// <summary>The ports part of the status report; null when ports are not supported here or could not be read.</summary>
        public static PortReport ReadPorts(string folder, ControlContext ctx)
        {
            // Null keeps the ports part out of the status report on hosts without port support.
            if (!PortsSupported(ctx)) return null;
            try
            {
                var host = PortHostOf(ctx);
                return host == null ? null : PortHealth.Measure(host, folder, null);
            }
            catch (Exception e)
            {
                try { ctx.Log.Write("ports: " + e.Message); } catch { }
                return null;
            }
        }

        /// <summary>garsania ports: the read-only report, or (--fix) the repair sequence with its verdict.</summary>
        private static int PortsCommand(string folder, bool json, bool fix, ControlContext ctx)
        {
            // Unsupported hosts get advice and exit 0, not an error.
            if (!PortsSupported(ctx))
            {
                ctx.Out.WriteLine("garsania ports checks the Windows host's port publishing and Windows Firewall; on Linux run garsania status and check your firewall (ufw, firewalld) for ports 80 and 443.");
                return 0;
            }
            // Both compose lookups must fail before this counts as no installation.
            if (ControlPaths.FindCompose(folder) == null && InstalledStack.FindCompose(folder) == null)
            {
                ctx.Err.WriteLine("[ERROR] " + ControlErrors.NoCompose.CodeLine + ": docker-compose.yaml / docker-compose.yml was not found in " + folder + ".");
                ctx.Err.WriteLine("Fix: " + ControlErrors.NoCompose.PlatformHint);
                return ControlErrors.NoCompose.Exit;
            }
            var host = PortHostOf(ctx);
            if (!fix)
            {
                var r = PortHealth.Measure(host, folder, null);
                if (json) ctx.Out.WriteLine(Json.Serialize(r.ToJson(), true));
                else
                {
                    foreach (var l in r.TextLines()) ctx.Out.WriteLine(l);
                    if (r.Fixable) ctx.Out.WriteLine("Run garsania ports --fix to repair it.");
                }
                // The read-only check exits with PortRepair.ProblemExit when the report is Low,
                // else 0.
                return r.Low ? PortRepair.ProblemExit : 0;
            }
            if (!json) ctx.Out.WriteLine("Checking the ports Garsania publishes...");
            // The callback prints one line per step change; the 90 is passed to PortRepair.Run as
            // it stands.
            var outcome = PortRepair.Run(host, PortRepairHostOf(ctx), folder, ctx.Log, ctx.Sleep, (step, state, note) =>
            {
                // JSON mode prints nothing until the final object, and pending steps are never
                // printed.
                if (json || state == StepState.Pending) return;
                // StepTitles is indexed by the step's enum value, so its order must follow the
                // step enum.
                if (state == StepState.Running) ctx.Out.WriteLine(PortRepair.StepTitles[(int)step] + "..." + (note.Length > 0 ? " (" + note + ")" : ""));
                else if (state == StepState.Skipped) ctx.Out.WriteLine(PortRepair.StepTitles[(int)step] + ": skipped" + (note.Length > 0 ? ", " + note : ""));
                else ctx.Out.WriteLine(PortRepair.StepTitles[(int)step] + ": " + (state == StepState.Done ? "done" : "FAILED") + (note.Length > 0 ? " (" + note + ")" : ""));
            }, 90);
            // The JSON object holds ok, the done and left lists, and the before and after reports,
            // or null where a report is missing.
            if (json)
            {
                var j = new JObj();
                j["ok"] = outcome.Ok;
                j["done"] = outcome.Done.Cast<object>().ToList();
                j["left"] = outcome.Left.Cast<object>().ToList();
                j["before"] = outcome.Before == null ? null : outcome.Before.ToJson();
                j["after"] = outcome.After == null ? null : outcome.After.ToJson();
                ctx.Out.WriteLine(Json.Serialize(j, true));
                return outcome.ExitCode;
            }
            foreach (var d in outcome.Done) ctx.Out.WriteLine("Done: " + d);
            if (outcome.After != null) foreach (var line in outcome.After.TextLines()) ctx.Out.WriteLine(line);
            // Distinguishes repairs that were made from a check that found nothing to repair.
            if (outcome.Ok) ctx.Out.WriteLine(outcome.Done.Count > 0 ? "The ports are fine now." : "Nothing to repair: every port is fine.");
            else ctx.Err.WriteLine("[WARNING] Not everything could be repaired: " + string.Join(" ", outcome.Left.ToArray()));
            return outcome.ExitCode;
        }

        /// <summary>garsania disk-check: the scheduled disk scan plus the port check, or the on/off switch for the hourly timer.</summary>
        private static int DiskCheckCommand(string folder, List<string> options, ControlContext ctx)
        {
            // Exact matches only; when both flags are given, enable wins because DiskTimer gets
            // the enable flag.
            bool enable = options.Contains("--enable-auto"), disable = options.Contains("--disable-auto");
            if (enable || disable)
            {
                if (ctx.DiskTimer == null)
                {
                    ctx.Out.WriteLine("The hourly disk check is a scheduled task on Windows (set up by the installer); there is nothing to " + (enable ? "turn on" : "turn off") + " here.");
                    return 0;
                }
                return ctx.DiskTimer(enable);
            }
            // Failures of the disk scan are only logged, so the port check below still runs.
            try
            {
                DiskCheck.Run(ctx.Disk, folder, Platform.IsLinux, ctx.DiskAlerts, ctx.DiskStateFile ?? DiskCheckPaths.StateFile, ctx.Log);
            }
            catch (Exception e)
            {
                try { ctx.Log.Write("disk-check failed: " + e.Message); } catch { }
            }
            // The port check runs only where ports are supported and a compose file exists;
            // disk-check exits 0 even when a step failed.
            if (PortsSupported(ctx) && (ControlPaths.FindCompose(folder) != null || InstalledStack.FindCompose(folder) != null))
            {
                try
                {
                    var host = PortHostOf(ctx);
                    if (host != null) PortCheck.Run(host, folder, ctx.DiskAlerts, ctx.PortStateFile ?? PortCheck.StateFile, ctx.Log);
                }
                catch (Exception e)
                {
                    try { ctx.Log.Write("port-check failed: " + e.Message); } catch { }
                }
            }
            return 0;
        }

        private static int Open(string folder, ControlContext ctx)
        {
            var st = ControlStatusReader.Read(folder, ctx.Host);
            // Open refuses only when there is no installation; a stopped stack still opens.
            if (st.State == ControlState.NoCompose)
            {
                ctx.Err.WriteLine("[ERROR] " + ControlErrors.NoCompose.CodeLine + ": docker-compose.yaml / docker-compose.yml was not found in " + folder + ".");
                ctx.Err.WriteLine("Fix: " + ControlErrors.NoCompose.PlatformHint);
                return ControlErrors.NoCompose.Exit;
            }
            if (st.State != ControlState.Running)
            {
                ctx.Out.WriteLine("Note: Garsania is " + st.StateText.ToLowerInvariant() + "; the page opens once it is running (garsania start).");
            }
            // Without a desktop the address is printed and the exit is 0, so scripts do not fail.
            if (!ctx.CanOpenBrowser()) // no desktop session: print the address instead
            {
                ctx.Out.WriteLine("Garsania is at " + st.Url + " (there is no desktop session here; open the address in a browser).");
                return 0;
            }
            ctx.Out.WriteLine("Opening " + st.Url);
            try
            {
                ctx.OpenUrl(st.Url);
                return 0;
            }
            catch (Exception e)
            {
                // A browser failure is logged and also printed with the address so the user can
                // open it themselves.
                ctx.Log.Write("could not open " + st.Url + ": " + e.Message);
                ctx.Err.WriteLine("[ERROR] could not open the browser: " + e.Message + ". Open " + st.Url + " yourself.");
                return 1;
            }
        }

        public static void OpenInBrowser(string target)
        {
            // explorer.exe, not cmd /c start: it hands over a URL, and it does not treat the & in it as a command
            var psi = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(Paths.SystemRoot, "explorer.exe"), Proc.Quote(target)) { UseShellExecute = false };
            // The using releases the process handle only; it does not wait for the browser.
            using (var p = System.Diagnostics.Process.Start(psi)) { }
        }
    }
}
