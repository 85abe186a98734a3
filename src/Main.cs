/*
 * Provides the shared plumbing of the installer: where its files live, how it logs, and how it
 * persists JSON. Paths derives every folder from overridable roots, with Linux and Windows
 * variants. Logger appends timestamped lines, and JsonFile reads with retries and writes through a
 * temporary file. Status builds each status.json from the previous file, state.json and a
 * StatusArgs, carrying the start time, log map, warnings, checks and telemetry fields forward
 * until a new run starts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Globalization;
using Microsoft.Win32;

namespace Garsania.Setup
{
    public static class Paths
    {
        // Overrides for the installer state and the support log folders.
        public static string RootOverride;
        public static string SupportLogDirOverride;

        public static string ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
        /// <summary>
        /// ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process, where the
        /// special folder would resolve to the x86 one.
        /// </summary>
        public static string ProgramFiles
        {
            get
            {
                string pf = Environment.GetEnvironmentVariable("ProgramW6432");
                return !string.IsNullOrEmpty(pf) ? pf : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }
        public static string SystemRoot { get { return Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows"; } }
        public static string System32 { get { return Path.Combine(SystemRoot, "System32"); } }

        // %ProgramData%\MOLO17\Garsania\Installer: state.json, status.json, the local logs, the offline stages
        public static string GsRoot { get { return RootOverride ?? (Platform.IsLinux ? LinuxStateDir : Path.Combine(ProgramData, "CALVEBEX\\Garsania\\Installer")); } }
        /// <summary>
        /// Every folder below hangs off GsRoot, so setting RootOverride moves the logs, status,
        /// state and cache together.
        /// </summary>
        public static string LogDir { get { return Path.Combine(GsRoot, "logs"); } }
        public static string StatusPath { get { return Path.Combine(GsRoot, "status.json"); } }
        public static string StatePath { get { return Path.Combine(GsRoot, "state.json"); } }
        public static string CacheDir { get { return Path.Combine(GsRoot, "cache"); } }
        public static string SupportLogDir { get { return SupportLogDirOverride ?? (Platform.IsLinux ? LinuxLogDir : "C:\\GarsaniaSupport\\Logs"); } }
        // Linux counterparts (root: /var/lib/garsania, /var/log/garsania; non-root: $XDG_STATE_HOME/garsania or ~/.local/state/garsania)
        public static string LinuxStateDir { get { return Platform.IsRoot ? "/var/lib/garsania" : XdgStateDir; } }
        public static string LinuxLogDir { get { return Platform.IsRoot ? "/var/log/garsania" : Path.Combine(XdgStateDir, "logs"); } }
        /// <summary>
        /// XDG_STATE_HOME is used only when it is an absolute path; otherwise the code tries HOME,
        /// then the user profile folder, then the temp folder, each with a garsania subfolder.
        /// </summary>
        private static string XdgStateDir
        {
            get
            {
                string x = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
                if (!string.IsNullOrEmpty(x) && x.StartsWith("/")) return Path.Combine(x, "garsania");
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return string.IsNullOrEmpty(home) ? Path.Combine(Path.GetTempPath(), "garsania") : Path.Combine(home, ".local", "state", "garsania");
            }
        }
        public static string LaunchLog { get { return Path.Combine(SupportLogDir, "launch-platform.log"); } }
        public static string OfflineLog { get { return Path.Combine(SupportLogDir, "offline-install.log"); } }
        public static string OfflineStageDir { get { return Path.Combine(CacheDir, "offline-stage"); } }
        // Default Garsania folder
        public static string DefaultInstallFolder { get { return Platform.IsLinux ? "/opt/garsania" : Path.Combine(ProgramFiles, "Garsania"); } }
        // Docker install folder
        public static string DockerDir { get { return Path.Combine(ProgramFiles, "Docker"); } }

        public static string Log(string name) { return Path.Combine(LogDir, name); }
        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so Status.Write and
        /// Download.Run call this before every write.
        /// </summary>
        public static void EnsureDirs() { Directory.CreateDirectory(GsRoot); Directory.CreateDirectory(LogDir); }

        // Empty -> the default folder; the value is trimmed and unquoted, a trailing \. or /. and the
        // trailing separators are removed; on Windows and Linux it is normalized with GetFullPath.
        public static string NormalizeFolder(string f)
        {
            bool posix = Platform.IsLinux;
            if (string.IsNullOrWhiteSpace(f)) return DefaultInstallFolder;
            f = f.Trim().Trim('"').Trim();
            if (f.EndsWith("\\.") || f.EndsWith("/.")) f = f.Substring(0, f.Length - 2);
            // GetFullPath also resolves a relative path against the current directory, and a path
            // it rejects stays as typed. The loop after it strips trailing separators but keeps a
            // root: C:\ (3 characters) on Windows and / on Linux. Example: C:\Data\Garsania\.
            // loses \. above and ends as C:\Data\Garsania.
            if (Path.DirectorySeparatorChar == '\\' || posix) { try { f = Path.GetFullPath(f); } catch { } }
            while (f.Length > (posix ? 1 : 3) && (f.EndsWith("\\") || f.EndsWith("/"))) f = f.Substring(0, f.Length - 1);
            return f;
        }
    }

    public static class Utc
    {
        public static string Now() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
    }

    // Plain-text log file; the format (pid, iso, plain or ps) sets the line prefix.
    public sealed class Logger
    {
        private readonly string _path;
        private readonly string _format; // "pid" | "iso" | "ps" | "plain"
        public bool Echo;
        public string FilePath { get { return _path; } }

        public Logger(string path, string format = "ps", bool echo = false)
        {
            _path = path; _format = format; Echo = echo;
            // Creating the folder here lets the first Append succeed on a fresh machine; if
            // creation fails, the failure is ignored and lines are simply not written.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { }
        }

        public void Write(string msg)
        {
            DateTime now = DateTime.Now;
            string ts;
            // The 'pid' format adds the process ID in brackets; any format not listed, including
            // 'ps', falls through to the last branch with a ' - ' separator.
            if (_format == "pid") ts = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" + Process.GetCurrentProcess().Id + "] - " + msg;
            else if (_format == "iso") ts = "[" + now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "] " + msg;
            else if (_format == "plain") ts = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + msg;
            else ts = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " - " + msg;
            Append(ts);
            if (Echo) { try { Console.WriteLine(msg); } catch { } }
        }

        public void Append(string line)
        {
            // Makes up to 5 attempts, 50 ms apart, on an IOException such as another writer
            // holding the file; any other exception drops the line.
            for (int i = 0; i < 5; i++)
            {
                // UTF8Encoding(false) writes no byte-order mark, so repeated appends do not insert
                // BOMs mid-file.
                try { File.AppendAllText(_path, line + (Platform.IsLinux ? "\n" : "\r\n"), new UTF8Encoding(false)); break; }
                catch (IOException) { Thread.Sleep(50); }
                catch { break; }
            }
        }
    }

    public static class JsonFile
    {
        public static JObj Read(string path)
        {
            // A missing file and an unreadable or malformed file both give null, so callers start
            // from an empty object.
            // A briefly locked file (AV/indexer) is retried for ~1 s before giving up.
            for (int i = 0; ; i++)
            {
                try { return File.Exists(path) ? Json.ParseObject(File.ReadAllText(path, Encoding.UTF8)) : null; }
                catch (IOException) { if (i >= 9) return null; Thread.Sleep(100); }
                catch { return null; }
            }
        }

        // Via temp file + replace (atomic on one volume); on a locked destination (AV/indexer) retries for ~1 s, since these files are read every moment.
        public static void WriteAtomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits next to the target, so the replace or move stays on one
            // volume.
            string tmp = path + ".tmp"; File.WriteAllText(tmp, Json.Serialize(value, true), Platform.JsonEncoding);
            for (int i = 0; ; i++)
            {
                // File.Replace needs an existing destination, so the first write uses Move.
                try { if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); break; }
                catch (IOException) { if (i >= 9) throw; Thread.Sleep(100); }
                catch (UnauthorizedAccessException) { if (i >= 9) throw; Thread.Sleep(100); }
            }
        }
    }

    // The fields of a status.json (schemaVersion 2) write.
    public sealed class StatusArgs
    {
        /// <summary>
        /// Phase and Result must be values that Status.Write accepts, or it throws
        /// ArgumentException.
        /// </summary>
        public string Phase, Step, Result, Message = "";
        public object LastExitCode;
        public bool RebootPending;
        public Dictionary<string, string> Logs = new Dictionary<string, string>();
        public string ErrorCode = "", ErrorName = "", Hint = "";
        public List<object> Warnings, Checks; // inherited from the previous file unless a new run starts
        /// <summary>
        /// Null leaves all three retry fields out of status.json; any value writes all three.
        /// </summary>
        public bool? RetryPending;
        public long? Failures, MaxAttempts;
    }

    public static class Status
    {
        /// <summary>
        /// The unchecked cast turns 0x800706BE into its negative int value, so it compares equal to
        /// a long exit code.
        /// </summary>
        public static readonly long[] RebootCodes = { 3010, 1641, -2147021886, unchecked((int)0x800706BE) };
        private static readonly string[] Phases = { "preflight", "phase1", "reboot", "phase2", "launch", "done" };
        private static readonly string[] Results = { "InProgress", "PendingReboot", "PendingUserLaunch", "Succeeded", "Failed" };

        public static bool IsRebootCode(long c) { return Array.IndexOf(RebootCodes, c) >= 0; }

        public static void Write(StatusArgs a)
        {
            // Validation runs before any disk access, so a bad phase or result leaves status.json
            // untouched.
            if (Array.IndexOf(Phases, a.Phase) < 0) throw new ArgumentException("phase " + a.Phase);
            if (Array.IndexOf(Results, a.Result) < 0) throw new ArgumentException("result " + a.Result);
            Paths.EnsureDirs();
            string now = Utc.Now();
            JObj prev = JsonFile.Read(Paths.StatusPath);
            // If the previous status is a preflight still InProgress, a phase1 start continues the
            // same run: startNew stays false and startedUtc is kept.
            bool prevEndless = prev != null && prev.Str("phase") == "preflight" && prev.Str("result") == "InProgress";
            // Example: preflight always restarts the run, and phase1/start after a finished
            // preflight restarts it. phase2, or any other step, keeps the old startedUtc,
            // warnings, checks and telemetry fields.
            bool startNew = a.Phase == "preflight" || (a.Phase == "phase1" && a.Step == "start" && !prevEndless);
            string startedUtc = (prev != null && !string.IsNullOrEmpty(prev.Str("startedUtc")) && !startNew) ? prev.Str("startedUtc") : now;

            // Merge order decides which value wins for a key: dir first, then the previous log
            // map, then a.Logs, so a new path replaces an old one with the same name.
            JObj logsOut = new JObj(); logsOut["dir"] = Paths.LogDir;
            JObj pl = prev != null ? prev.Obj("logs") : null;
            if (pl != null) foreach (var kv in pl) logsOut[kv.Key] = kv.Value;
            foreach (var kv in a.Logs) logsOut[kv.Key] = kv.Value;

            long attempt = 0; string installMode = null;
            JObj st = JsonFile.Read(Paths.StatePath);
            // attempt and installMode come from state.json, not from StatusArgs, so SaveState must
            // store them before the write that should show them.
            if (st != null) { if (st.Has("attempt")) attempt = st.Long("attempt") ?? 0; if (!string.IsNullOrEmpty(st.Str("installMode"))) installMode = st.Str("installMode"); }

            // Only Succeeded and Failed stamp finishedUtc; any other result writes it as null.
            bool final = a.Result == "Succeeded" || a.Result == "Failed";
            var outv = new JObj();
            outv["schemaVersion"] = 2L;
            outv["product"] = "Garsania platform (Windows installer)";
            outv["phase"] = a.Phase; outv["step"] = a.Step;
            outv["lastExitCode"] = a.LastExitCode;
            outv["rebootPending"] = a.RebootPending;
            outv["result"] = a.Result;
            outv["installMode"] = installMode;
            outv["attempt"] = attempt;
            outv["message"] = a.Message ?? "";
            outv["startedUtc"] = startedUtc;
            outv["updatedUtc"] = now;
            outv["finishedUtc"] = final ? now : null;
            outv["logs"] = logsOut;

            // Auto retry bookkeeping: retry pending, failures so far, attempt limit.
            if (a.RetryPending != null)
            {
                outv["retryPending"] = a.RetryPending.Value;
                outv["failures"] = a.Failures;
                outv["maxAttempts"] = a.MaxAttempts;
            }
            // An error code brings errorName, the hint and a fixed severity of block with it.
            if (!string.IsNullOrEmpty(a.ErrorCode))
            {
                outv["errorCode"] = a.ErrorCode;
                outv["errorName"] = a.ErrorName ?? "";
                outv["severity"] = "block";
                outv["hint"] = a.Hint ?? "";
            }

            // Non-null warnings and checks in StatusArgs always win; otherwise they are copied
            // from the previous file unless this write starts a new run.
            bool inherit = prev != null && !startNew;
            if (a.Warnings != null) outv["warnings"] = a.Warnings;
            else if (inherit && prev.Has("warnings")) outv["warnings"] = prev["warnings"];
            if (a.Checks != null) outv["checks"] = a.Checks;
            else if (inherit && prev.Has("checks")) outv["checks"] = prev["checks"];
            // Fields set by SetTelemetry survive later writes of the same run; a null value is not
            // carried forward.
            if (inherit) foreach (string k in new[] { "telemetry", "telemetryUtc", "telemetryFailed", "telemetryFailedUtc" }) if (prev.Has(k) && prev[k] != null) outv[k] = prev[k];

            JsonFile.WriteAtomic(Paths.StatusPath, outv);
        }

        // Telemetry outcome: sets a field (telemetry | telemetryFailed) and its Utc stamp in status.json.
        public static void SetTelemetry(string result, string field = "telemetry")
        {
            // Changes only the two fields, on top of the current file or of a new object when the
            // file is missing, so the rest of status.json is kept.
            JObj o = JsonFile.Read(Paths.StatusPath) ?? new JObj();
            o[field] = result; o[field + "Utc"] = Utc.Now();
            JsonFile.WriteAtomic(Paths.StatusPath, o);
        }

        public static JObj ReadStatus() { return JsonFile.Read(Paths.StatusPath); }
        public static JObj ReadState() { return JsonFile.Read(Paths.StatePath); }
        // Layered state write: fields given overwrite, the rest is preserved; adds updatedUtc.
        public static void SaveState(JObj values)
        {
            JObj o = JsonFile.Read(Paths.StatePath) ?? new JObj();
            // Example: a state holding attempt 1 and installMode gui, saved with attempt 2, keeps
            // installMode gui and gets attempt 2.
            foreach (var kv in values) o[kv.Key] = kv.Value;
            o["updatedUtc"] = Utc.Now();
            JsonFile.WriteAtomic(Paths.StatePath, o);
        }
        public static void SaveState(params object[] kv)
        {
            var o = new JObj();
            // Arguments are key, value pairs; a trailing key without a value is ignored, and a
            // non-string key throws InvalidCastException.
            for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            SaveState(o);
        }
        public static string ResolveInstallMode(string requested, string uiLevel)
        {
            string r = (requested ?? "").Trim().ToLowerInvariant();
            if (r == "gui" || r == "silent") return r;
            int lvl;
            // Example: uiLevel "5" gives gui, while "3", "x" or null gives silent.
            return (int.TryParse((uiLevel ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lvl) && lvl >= 4) ? "gui" : "silent";
        }
        // Log path map
        public static Dictionary<string, string> Logs(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            // Uses the same pairing as SaveState: an odd last element is dropped, and a repeated
            // key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }
    }
}
