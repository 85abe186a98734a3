/*
 * Starts child processes and collects how they end. Run redirects stdout and stderr as UTF-8 lines
 * into a ProcResult, and can log, echo or forward each line, waiting up to an optional timeout. A
 * ProcControl passed to Run lets another thread kill the running child, before or during the run.
 * RunInherit leaves the streams on the caller's console, and StartDetached starts a child without
 * waiting for it. Info builds the start settings these share, and Join with Quote build an
 * argument string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>One child's outcome. ExitCode stays -1 when the child never ran or was killed.</summary>
    public sealed class ProcResult
    {
        /// <summary>
        /// Stays -1 when the start fails, when the ProcControl was cancelled (before or during the
        /// run) or when the timeout hits.
        /// </summary>
        public int ExitCode = -1;
        public List<string> StdOut = new List<string>();
        public List<string> StdErr = new List<string>();
        public string StartError;
        public bool TimedOut;

        public IEnumerable<string> AllLines { get { return StdOut.Concat(StdErr); } }
        public string OutText { get { return string.Join(Environment.NewLine, StdOut).Trim(); } }
    }

    /// <summary>A shared cancel switch: Cancel kills the attached child and stays set.</summary>
    public sealed class ProcControl
    {
        private readonly object _gate = new object();
        private Process _child;
        /// <summary>
        /// Volatile so Cancelled can be read without taking the lock.
        /// </summary>
        private volatile bool _cancelled;

        public bool Cancelled { get { return _cancelled; } }

        public void Cancel()
        {
            Process p;
            // Cancel and Attach both run under the same lock, so a Cancel racing an Attach is seen
            // by one of them: Cancel finds the child, or Attach finds the flag set. The kill
            // itself runs outside the lock.
            lock (_gate) { _cancelled = true; p = _child; }
            Kill(p);
        }

        public void Attach(Process p)
        {
            bool kill;
            lock (_gate) { _child = p; kill = _cancelled; }
            if (kill) Kill(p);
        }

        public void Detach() { lock (_gate) _child = null; }

        internal static void Kill(Process p)
        {
            if (p == null) return;
            // Errors are swallowed, for instance when the child exits between the HasExited check
            // and Kill.
            try { if (!p.HasExited) p.Kill(); } catch { }
        }
    }

    /// <summary>Runs a process and captures its output.</summary>
    public static class Proc
    {
        public static ProcResult Run(string file, string args, int timeoutMs = -1, Logger log = null, string tag = "native",
            bool echo = false, IDictionary<string, string> env = null, string workDir = null,
            Action<string, bool> onLine = null, ProcControl ctl = null)
        {
            var r = new ProcResult();
            // A control that is already cancelled starts nothing; ExitCode stays -1 and StartError
            // is "cancelled".
            if (ctl != null && ctl.Cancelled) { r.StartError = "cancelled"; return r; }
            var psi = Info(file, args, env, workDir);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            if (log != null) log.Write("[" + tag + "] " + file + " " + args);
            var p = new Process { StartInfo = psi };
            object sync = new object();
            // Builds one handler per stream. Output events can arrive on other threads, so each
            // add to a list happens under the shared lock. Failures in echo or onLine are
            // swallowed so that line reading goes on.
            DataReceivedEventHandler handler(List<string> into, bool isErr)
            {
                return (s, e) =>
                {
                    // Null data marks the end of that stream, not an empty line.
                    if (e.Data == null) return;
                    lock (sync) into.Add(e.Data);
                    if (log != null) log.Write("[" + tag + "] " + e.Data);
                    if (echo) { try { (isErr ? Console.Error : Console.Out).WriteLine(e.Data); } catch { } }
                    if (onLine != null) { try { onLine(e.Data, isErr); } catch { } }
                };
            }
            p.OutputDataReceived += handler(r.StdOut, false);
            p.ErrorDataReceived += handler(r.StdErr, true);
            try { p.Start(); }
            catch (Exception ex)
            {
                r.StartError = ex.Message;
                if (log != null) log.Write("[" + tag + "] cannot start " + file + ": " + ex.Message);
                p.Dispose();
                return r;
            }
            using (p)
            {
                if (ctl != null) ctl.Attach(p);
                try
                {
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // A negative timeout waits int.MaxValue ms, which is in practice no limit.
                    if (!p.WaitForExit(timeoutMs < 0 ? int.MaxValue : timeoutMs))
                    {
                        r.TimedOut = true;
                        ProcControl.Kill(p);
                        // After the kill the wait is bounded to 5 s so a child that lingers cannot
                        // hang the caller. The result keeps ExitCode -1 and any lines read so far.
                        p.WaitForExit(5000);
                        if (log != null) log.Write("[" + tag + "] timed out after " + timeoutMs + " ms");
                        return r;
                    }
                    p.WaitForExit(); // drains the redirected streams
                    // A cancel that arrived during the run reports -1 even though the killed child
                    // has a real exit code.
                    r.ExitCode = ctl != null && ctl.Cancelled ? -1 : p.ExitCode;
                }
                finally { if (ctl != null) ctl.Detach(); }
            }
            if (log != null) log.Write("[" + tag + "] exit " + r.ExitCode);
            return r;
        }

        /// <summary>Runs a child on the caller's console (compose pull shows its own progress).</summary>
        public static ProcResult RunInherit(string file, string args, int timeoutMs, IDictionary<string, string> env, string workDir)
        {
            var r = new ProcResult();
            var psi = Info(file, args, env, workDir);
            try
            {
                using (var p = Process.Start(psi))
                {
                    // With nothing redirected there is no output to drain, so a timeout kills the
                    // child and returns at once. A start failure lands in StartError through the
                    // catch.
                    if (!p.WaitForExit(timeoutMs < 0 ? int.MaxValue : timeoutMs))
                    {
                        r.TimedOut = true;
                        ProcControl.Kill(p);
                        return r;
                    }
                    r.ExitCode = p.ExitCode;
                }
            }
            catch (Exception ex) { r.StartError = ex.Message; }
            return r;
        }

        private static ProcessStartInfo Info(string file, string args, IDictionary<string, string> env, string workDir)
        {
            var psi = new ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            if (!string.IsNullOrEmpty(workDir)) psi.WorkingDirectory = workDir;
            if (env != null)
                foreach (var kv in env)
                {
                    // A null value removes a variable inherited from the caller instead of setting
                    // it.
                    if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key);
                    else psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            return psi;
        }

        public static string Join(params string[] args)
        {
            // A null array gives "". Example: Join("a b", "c") gives "a b" in double quotes
            // followed by a space and c.
            return string.Join(" ", (args ?? new string[0]).Select(Quote));
        }

        /// <summary>Quotes one argument by the Windows command-line rules (backslashes before a quote are doubled).</summary>
        public static string Quote(string a)
        {
            if (a == null) a = "";
            // Plain non-empty text is returned as is, while an empty argument becomes a pair of
            // double quotes so it still counts as an argument.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '"', '\'' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled and one more escapes the quote. Example:
                // one backslash then a quote becomes three backslashes then a quote.
                if (c == '"') { sb.Append('\\', slashes * 2 + 1).Append('"'); slashes = 0; continue; }
                sb.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. Example: a b
            // followed by a backslash becomes the same text quoted, with two backslashes before
            // the closing quote.
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }
    }

    public static class NativeProcess
    {
        /// <summary>Starts a child that outlives the caller (the self-update hand-off); nothing is redirected.</summary>
        public static void StartDetached(string exe, string args, string workDir)
        {
            var psi = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = false, CreateNoWindow = true };
            if (!string.IsNullOrEmpty(workDir)) psi.WorkingDirectory = workDir;
            // Disposing only releases the handle; the child keeps running after this returns.
            using (Process.Start(psi)) { }
        }
    }
}
