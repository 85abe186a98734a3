/*
 * Answers questions about the local docker engine for the setup: which engine release a Windows
 * build needs, whether an installed engine matches it, where the executables and data root are,
 * and whether the docker service and its containers are up. Version strings are reduced to X.Y.Z
 * integer arrays by ParseVersion, which CompareVersions, InstalledEngineVersion and Engine's keep
 * decision share. Most probes find the CLI through Exe and run it with Proc.Run. They treat a
 * missing binary, a stopped service or a failing command as a negative answer instead of throwing.
 * WaitForDaemon and PlatformUp repeat these probes until a deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Garsania.Setup
{
    // Engine resolution, compatibility and install plumbing.
    public static class Docker
    {
        public const string ComposeUrl = "https://github.com/docker/compose/releases/download/v2.39.3/docker-compose-windows-x86_64.exe";

        public static string ZipUrl(string version)
        {
            return "https://download.docker.com/win/static/stable/x86_64/docker-" + version + ".zip";
        }

        // Server 2019 pins 28.5.2; Server 2022+ carries 29.2.1.
        public static string VersionFor(int build)
        {
            // A build of 0 or below (unknown) is not below 20348, so it gets the newer release,
            // e.g. build 17763 gives 28.5.2 and build 0 gives 29.2.1.
            return build > 0 && build < 20348 ? "28.5.2" : "29.2.1";
        }

        public static bool EngineCompatible(int build, string version)
        {
            // Whitespace is trimmed before the leading 'v', so " v29.2.1 " becomes "29.2.1"; a
            // null version becomes "" and is never compatible.
            string v = (version ?? "").Trim().TrimStart('v');
            // Older builds accept only the exact pinned release; any other build, including
            // unknown ones, accepts any 29.x, e.g. (20348, "29.0.4") is true and (17763, "28.5.1")
            // is false.
            return build > 0 && build < 20348
                ? v == "28.5.2"
                : v.StartsWith("29.");
        }

        // System.Version.Parse wants two components; Docker strings are X.Y.Z.
        public static int[] ParseVersion(string text)
        {
            Match match = Regex.Match(text ?? "", @"(\d+)\.(\d+)\.(\d+)");
            if (!match.Success) return null;
            return new int[] {
                int.Parse(match.Groups[1].Value),
                int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value)
            };
        }

        public static int CompareVersions(string a, string b)
        {
            int[] va = ParseVersion(a);
            int[] vb = ParseVersion(b);
            // Unparsable strings sort below parsable ones: both unparsable gives 0, only b
            // unparsable gives 1, and only a unparsable gives -1.
            if (va == null || vb == null) return (va != null ? 1 : 0) - (vb != null ? 1 : 0);
            // Compares major, minor and patch numerically, so "28.10.0" is greater than "28.9.9".
            for (int i = 0; i < 3; i++)
                if (va[i] != vb[i]) return va[i].CompareTo(vb[i]);
            return 0;
        }

        // The engine version the docker service actually runs; "" when unknown.
        public static string InstalledEngineVersion()
        {
            // Any exception from either probe is swallowed and yields "", so callers cannot tell a
            // failed probe from no engine.
            try
            {
                string docker = Docker.Exe("docker");
                if (docker != null && ServiceRunning())
                {
                    // The running server's answer comes first because it is what the service
                    // really runs; it is returned trimmed but otherwise as printed.
                    ProcResult r = Proc.Run(docker, Proc.Join("version", "--format", "{{.Server.Version}}"),
                        30000, null, "native", false, null, null, null, null);
                    if (r.ExitCode == 0 && ParseVersion(r.OutText) != null) return r.OutText.Trim();
                }
                // Fallback when the CLI is absent, the service is stopped or the query fails; this
                // output is rebuilt as plain X.Y.Z, dropping any surrounding text.
                string dockerd = Docker.Exe("dockerd");
                if (dockerd != null)
                {
                    ProcResult r = Proc.Run(dockerd, "--version", 30000, null, "native", false, null, null, null, null);
                    int[] v = ParseVersion(r.OutText);
                    if (r.ExitCode == 0 && v != null) return string.Join(".", Array.ConvertAll(v, x => x.ToString()));
                }
            }
            catch { }
            return "";
        }

        public static bool EngineInstalled()
        {
            return Docker.Exe("docker") != null && Docker.ServiceExists();
        }

        public static string Exe(string name)
        {
            // System32 is checked before the docker folder, so a copy there wins whenever both
            // exist.
            string[] candidates = { Path.Combine(Paths.System32, name + ".exe"),
                                    Path.Combine(Paths.DockerDir, name + ".exe") };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        // Data-root detection (best effort).
        public static string DataRoot()
        {
            string root = Path.Combine(Paths.ProgramData, @"docker");
            try
            {
                string daemon = Path.Combine(Paths.ProgramData, @"docker\config\daemon.json");
                if (File.Exists(daemon))
                {
                    JObj cfg = Json.ParseObject(File.ReadAllText(daemon));
                    // A missing or empty data-root key keeps the default; unreadable or invalid
                    // JSON is swallowed by the catch and also keeps it.
                    if (cfg != null && !string.IsNullOrEmpty(cfg.Str("data-root")))
                        root = cfg.Str("data-root");
                }
            }
            catch { }
            return root;
        }

        // Compose files in folder and up to maxDepth levels down.
        public static IEnumerable<string> ComposeFiles(string folder, string namePattern, int maxDepth = 2)
        {
            var acc = new List<string>();
            Walk(folder, 0, maxDepth, namePattern, acc);
            return acc;
        }

        /// <summary>
        /// Depth 0 is the folder itself, so maxDepth 2 covers the folder, its children and
        /// grandchildren.
        /// </summary>
        private static void Walk(string dir, int depth, int maxDepth, string pattern, List<string> acc)
        {
            try
            {
                // The pattern is tested against the file name only, case-insensitively. If listing
                // files throws, that directory's subfolders are skipped too, while files already
                // added stay in acc.
                foreach (string f in Directory.GetFiles(dir))
                    if (Regex.IsMatch(Path.GetFileName(f), pattern, RegexOptions.IgnoreCase))
                        acc.Add(f);
                // The depth check comes after collecting files, so directories at maxDepth are
                // still searched but not descended into.
                if (depth >= maxDepth) return;
                foreach (string d in Directory.GetDirectories(dir)) Walk(d, depth + 1, maxDepth, pattern, acc);
            }
            catch { }
        }

        public static bool ServiceRunning()
        {
            try
            {
                // Opening or querying a service that is not installed throws, which is reported
                // here as not running.
                using (var sc = new System.ServiceProcess.ServiceController("docker"))
                    return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        public static bool ServiceExists()
        {
            // Reading Status is what forces the lookup; the value itself is unused.
            try { using (var sc = new System.ServiceProcess.ServiceController("docker")) { var s = sc.Status; return true; } }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 for a missing CLI, a stopped service or a failed command as well as for no
        /// containers, so 0 does not prove none are running.
        /// </summary>
        public static int RunningContainers()
        {
            string docker = Docker.Exe("docker");
            if (docker == null || !ServiceRunning()) return 0;
            ProcResult r = Proc.Run(docker, "ps -q --filter status=running", 60000, null, "native", false, null, null, null, null);
            if (r.ExitCode != 0) return 0;
            int n = 0;
            // ps -q prints one container ID per line; blank lines are not counted.
            foreach (string line in r.StdOut) if (line.Trim().Length > 0) n++;
            return n;
        }

        // Count service definitions in the compose folder.
        public static int ExpectedServices(string folder)
        {
            // Counts by scanning lines, not by parsing YAML, over docker-compose*.yml files up to
            // two levels below the folder. The same service name in two files is counted twice.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 0;
            int n = 0;
            foreach (string f in ComposeFiles(folder, @"^docker-compose.*\.yml$", 2))
            {
                bool inServices = false;
                string[] lines;
                try { lines = File.ReadAllLines(f); } catch { continue; }
                foreach (string l in lines)
                {
                    // A column-0 "services:" opens the block; the continue keeps this line from
                    // also matching the closing test below.
                    if (Regex.IsMatch(l, @"^services:\s*$")) { inServices = true; continue; }
                    // Any later line starting at column 0, such as "volumes:" or a comment, closes
                    // the block; blank lines do not.
                    if (inServices && Regex.IsMatch(l, @"^\S")) inServices = false;
                    // Only keys indented exactly two spaces count, e.g. "  web:" and "  db:" give
                    // 2, while "    image: x" and tab-indented keys are skipped.
                    if (inServices && Regex.IsMatch(l, @"^  [A-Za-z0-9_.-]+:\s*$")) n++;
                }
            }
            return n;
        }

        public static bool WaitForDaemon(int timeoutSeconds, ProcControl ctl, Logger log)
        {
            string docker = Docker.Exe("docker");
            if (docker == null) return false;
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            // The do-while always makes at least one attempt, even for a timeout of 0. Each
            // attempt may take up to 30 s, so the total wait can exceed timeoutSeconds.
            do
            {
                // Cancellation is checked only between attempts, not during the 2 s pause.
                if (ctl != null && ctl.Cancelled) return false;
                ProcResult r = Proc.Run(docker, Proc.Join("version", "--format", "{{.Server.Version}}"),
                    30000, null, "docker", false, null, null, null, ctl);
                if (r.ExitCode == 0 && r.OutText.Length > 0)
                {
                    if (log != null) log.Write("docker daemon answers (server " + r.OutText + ")");
                    return true;
                }
                Thread.Sleep(2000);
            } while (DateTime.UtcNow < deadline);
            return false;
        }

        // rebuild-offline / start-offline-platform `docker image inspect` probe.
        public static bool ImagesPresent(IEnumerable<string> refs)
        {
            string docker = Docker.Exe("docker");
            if (docker == null) return false;
            foreach (string r in refs)
            {
                ProcResult p = Proc.Run(docker, Proc.Join("image", "inspect", "--format", "{{.Id}}", r),
                    60000, null, "native", false, null, null, null, null);
                // Stops at the first reference that inspect cannot find; an empty list returns
                // true when the CLI exists.
                if (p.ExitCode != 0) return false;
            }
            return true;
        }

        // At least one running container within the window.
        public static bool PlatformUp(int timeoutSeconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            do
            {
                if (RunningContainers() > 0) return true;
                // A non-positive timeout means a single check with no sleep.
                if (timeoutSeconds <= 0) break;
                // The deadline is tested only after each 10 s sleep, so the loop can stop slightly
                // past it without a last check.
                Thread.Sleep(10000);
            } while (DateTime.UtcNow < deadline);
            return false;
        }
    }
}
