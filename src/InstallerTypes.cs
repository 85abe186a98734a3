using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>Pending must stay 0: a new StepInfo starts as Pending.</summary>
    public enum StepState { Pending, Running, Done, Skipped, Failed }

    /// <summary>Order fixed: it indexes StepList.Titles.</summary>
    public enum LaunchStep { Docker, Images, Services, Verify }

    /// <summary>Order fixed: it indexes OfflineSteps.Titles and StatusSteps.</summary>
    public enum OfflineStep { Check, Docker, Images, Kit, Services, Verify }

    public enum LaunchKind { Succeeded, Failed, Cancelled, AlreadyDone }

    public interface ILaunchSink
    {
        void StepChanged(LaunchStep step, StepState state, string note = "");
        void PullProgress(PullSnapshot s);
        void ServicesProgress(ServicesSnapshot s);
        void VerifyProgress(int running, int expected);
    }

    public interface IOfflineSink
    {
        void StepChanged(OfflineStep step, StepState state, string note);
        void FilesProgress(OfflineProgress p);
        void ServicesProgress(ServicesSnapshot s);
        void VerifyProgress(int running, int expected);
    }

    /// <summary>A classified installer failure: telemetry code, GS-xxx code, NAME and evidence.</summary>
    public sealed class Failure
    {
        public readonly string Tel, Detail, Name, Evidence;
        public Failure(string tel, string detail, string name, string evidence) { Tel = tel; Detail = detail; Name = name; Evidence = evidence; }
    }

    /// <summary>Unwinds the resume runner with an exit code.</summary>
    public sealed class RunnerExit : Exception
    {
        public readonly int Code;
        public RunnerExit(int code) : base("exit " + code) { Code = code; }
    }

    /// <summary>One container of the stack, as the StackSettle logic reads it.</summary>
    public sealed class StackContainer
    {
        public string Name = "", Id = "", Service = "", State = "";
        public int RestartCount = -1;
        public DateTime StartedUtc;
    }

    /// <summary>Null when docker is unreachable; the settle is then skipped.</summary>
    public interface IStackProbe
    {
        List<StackContainer> StackContainers(string folder);
    }

    public interface IKitNetworkHost
    {
        bool ManagesKitNetwork { get; }
        ProcResult RunDocker(IList<string> args);
    }

    /// <summary>
    /// The install result. No telemetry endpoint is configured anywhere in this product, so the
    /// result is recorded locally: a "telemetry=" line in the caller's log and the telemetry
    /// field of status.json (Status.SetTelemetry). A failed record is logged, never thrown.
    /// </summary>
    public static class Telemetry
    {
        public static void MsiFailure(string tel, string detail, string kitId, Logger log)
        {
            Record("install_failed " + tel + " " + detail + (string.IsNullOrEmpty(kitId) ? "" : " kit " + kitId), log);
        }

        public static void MsiSuccess(string trigger, Logger log) { Record("install_succeeded " + trigger, log); }

        private static void Record(string what, Logger log)
        {
            if (log != null) log.Write("telemetry=" + what + " (recorded locally: no telemetry endpoint is configured)");
            try { Status.SetTelemetry(what); }
            catch (Exception ex) { if (log != null) log.Write("telemetry record failed (ignored): " + ex.Message); }
        }
    }

    public static class Boot
    {
        /// <summary>
        /// True when the machine started after the reboot request saved in state.json
        /// (rebootRequestedUtc). The boot time is now minus the uptime. Without a readable request
        /// time there is nothing to wait for, so it counts as rebooted.
        /// </summary>
        public static bool Rebooted(JObj state, out string evidence)
        {
            DateTime boot = DateTime.UtcNow.AddMilliseconds(-(double)(uint)Environment.TickCount);
            string asked = state != null ? state.Str("rebootRequestedUtc") : null;
            DateTime askedUtc;
            if (!DateTime.TryParse(asked, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out askedUtc))
            {
                evidence = "no reboot request time in state.json; last boot " + boot.ToString("o", CultureInfo.InvariantCulture);
                return true;
            }
            bool rebooted = boot > askedUtc;
            evidence = "last boot " + boot.ToString("o", CultureInfo.InvariantCulture) + ", reboot requested " + askedUtc.ToString("o", CultureInfo.InvariantCulture)
                + (rebooted ? ": rebooted since the request" : ": no reboot since the request");
            return rebooted;
        }
    }

    public static class InstallSource
    {
        /// <summary>"offline" for an offline-package install, "online" for anything else.</summary>
        public static string Normalize(string source)
        {
            return string.Equals((source ?? "").Trim(), "offline", StringComparison.OrdinalIgnoreCase) ? "offline" : "online";
        }
    }

    /// <summary>
    /// The folder's containers through the docker delegate: `docker ps -a` filtered on the
    /// compose working-directory label, then `docker inspect` of the conductor for its restart
    /// count and start time (the only container whose stability the settle judges).
    /// </summary>
    public sealed class DockerStackProbe : IStackProbe
    {
        private readonly Func<IList<string>, List<string>> _runDocker;
        public DockerStackProbe(Func<IList<string>, List<string>> runDocker) { _runDocker = runDocker; }

        public List<StackContainer> StackContainers(string folder)
        {
            List<string> rows = _runDocker(new List<string> { "ps", "-a", "--no-trunc",
                "--filter", "label=com.docker.compose.project.working_dir=" + folder,
                "--format", "{{.Names}}|{{.Image}}|{{.State}}|{{.Status}}|{{.ID}}|{{.Labels}}" });
            if (rows == null) return null;
            var list = new List<StackContainer>();
            foreach (RunningContainer c in UpdateFlow.ParseContainersWithStatus(rows))
            {
                var s = new StackContainer { Name = c.Name, Id = c.Id, Service = c.Service, State = c.State };
                if (s.Service == StackSettle.ConductorService && s.Id.Length > 0)
                {
                    // A conductor removed since the listing leaves both values unknown.
                    List<string> ins = _runDocker(new List<string> { "inspect", "--format", "{{.RestartCount}}|{{.State.StartedAt}}", s.Id });
                    string[] f = ins == null ? new string[0] : string.Join("", ins).Trim().Split('|');
                    int n;
                    DateTime t;
                    if (f.Length == 2 && int.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out n)) s.RestartCount = n;
                    // docker gives nanoseconds; DateTime reads at most seven fraction digits.
                    if (f.Length == 2 && DateTime.TryParse(Regex.Replace(f[1].Trim(), @"(\.\d{7})\d+", "$1"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) s.StartedUtc = t;
                }
                list.Add(s);
            }
            return list;
        }
    }

    /// <summary>
    /// Creates the docker networks the compose file declares `external: true` (compose refuses
    /// to start without them). Returns "" when they exist or were created, else the error text.
    /// </summary>
    public static class KitNetwork
    {
        private static readonly Regex KeyLine = new Regex("^(?<i> *)(?<k>[^\\s:#'\"]+|\"[^\"]*\"|'[^']*')\\s*:\\s*(?<v>[^#]*?)\\s*(#.*)?$", RegexOptions.CultureInvariant);

        public static string Ensure(string composeFile, Func<string[], ProcResult> docker, Action<string> say)
        {
            List<string> names;
            try { names = ExternalNetworks(File.ReadAllLines(composeFile)); }
            catch (Exception e) { return "the compose file " + composeFile + " cannot be read: " + e.Message; }
            foreach (string name in names)
            {
                ProcResult r = docker == null ? null : docker(new[] { "network", "inspect", name });
                if (r == null) return "docker was not found, so the Docker network " + name + " that the compose file needs cannot be created.";
                if (r.ExitCode == 0) continue;
                if (say != null) say("Creating the Docker network " + name + " (external in the compose file)...");
                // Windows has no bridge driver: its container networks are nat networks.
                r = docker(Platform.IsLinux ? new[] { "network", "create", name } : new[] { "network", "create", "-d", "nat", name });
                if (r != null && r.ExitCode != 0 && r.AllLines.Any(l => l != null && l.Contains("already exists"))) continue;
                if (r == null || r.ExitCode != 0)
                    return "docker network create " + name + " failed" + (r == null ? "" : " (exit " + r.ExitCode + "): " + (r.StartError ?? r.AllLines.LastOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? ""));
            }
            return "";
        }

        /// <summary>The names of the top-level networks marked external: `name:` when given, else the key.</summary>
        internal static List<string> ExternalNetworks(IEnumerable<string> lines)
        {
            var names = new List<string>();
            bool inNetworks = false, external = false;
            int childIndent = -1;
            string name = null;
            Action flush = () => { if (name != null && external && !names.Contains(name)) names.Add(name); name = null; external = false; };
            foreach (string raw in lines)
            {
                Match m = KeyLine.Match(raw.TrimEnd());
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                int indent = raw.Length - raw.TrimStart(' ').Length;
                if (indent == 0) { flush(); inNetworks = m.Success && m.Groups["k"].Value == "networks"; childIndent = -1; continue; }
                if (!inNetworks || !m.Success) continue;
                if (childIndent < 0) childIndent = indent;
                string k = m.Groups["k"].Value.Trim('"', '\''), v = m.Groups["v"].Value.Trim().Trim('"', '\'');
                if (indent == childIndent) { flush(); name = k; }
                else if (k == "external") external = v.Length == 0 || v == "true" || v == "yes";
                else if (k == "name" && v.Length > 0 && name != null) name = v;
            }
            flush();
            return names;
        }
    }
}
