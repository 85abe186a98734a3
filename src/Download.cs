/*
 * Downloads a file with the Windows curl.exe and records a failure for the installer. Run builds
 * the curl arguments around the system proxy and logs every curl line to the download log and to
 * the caller's log. It accepts the result only when curl exits 0 and the file reaches minBytes. On
 * failure it deletes the file, maps the error name to a code and a hint, and writes a failed
 * status, with retry fields in phase2. A phase1 failure is also reported to telemetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Garsania.Setup
{
    // ========================= kit download (curl.exe) =========================

    public static class Download
    {
        /// <summary>
        /// Text.NormalizeKitId normalizes the kit ID before it becomes part of the archive name.
        /// </summary>
        public static string KitUrl(string kitId) { return "https://downloads.example/garsania-trials/" + Text.NormalizeKitId(kitId) + "-trial-kit.zip"; }

        /// <summary>
        /// Maps the error names that callers pass to the error codes stored in status.json; a name
        /// not listed falls back to the kit-download code.
        /// </summary>
        private static readonly Dictionary<string, string> FailCode = new Dictionary<string, string> {
            { "KIT_DOWNLOAD_FAILED", "GS-RUN-010" }, { "COMPOSE_DOWNLOAD_FAILED", "GS-RUN-011" }, { "DOCKER_INSTALL_FAILED", "GS-RUN-012" }
        };

        // A failed phase-2 download feeds the automatic retry: retry pending, failures so far, attempt limit.
        internal static void ResumeDecides(StatusArgs a)
        {
            // A missing or unreadable state.json reads as null, so failures starts at 0 and
            // maxAttempts at 3.
            JObj s = Status.ReadState();
            a.RetryPending = true;
            a.Failures = s != null ? (s.Long("failures") ?? 0) : 0;
            a.MaxAttempts = s != null ? (s.Long("maxAttempts") ?? 3) : 3;
        }

        /// <summary>
        /// Returns 0 on success and 1 otherwise; minBytes rejects a short or empty body that curl
        /// still reports as success.
        /// </summary>
        public static int Run(string url, string outFile, string errorCode, string kitId, string step, string phase, long minBytes, Logger caller)
        {
            Paths.EnsureDirs();
            var log = new Logger(Paths.Log("download.log"), "plain", true);     // the download log, timestamped
            Action<string> say = delegate(string m)
            {                           // to BOTH logs: timestamping is per-writer (AppendAllText opens and closes), hence separate instances
                log.Write(m);
                if (caller != null && caller.FilePath != log.FilePath) caller.Write(m);
            };
            string curl = Path.Combine(Paths.System32, "curl.exe");
            ProxyInfo px = Proxy.System(url);
            // -f turns an HTTP error status into curl exit 22, -L follows redirects, and -sS hides
            // progress but keeps error text.
            var args = new List<string>{ "-f","-L","-sS","--retry","3","--retry-delay","5","--connect-timeout","30","-o",outFile };
            // An empty user and password in -U ":" with --proxy-anyauth lets curl authenticate to
            // the proxy with the running account's Windows credentials.
            if (!string.IsNullOrEmpty(px.Uri)) args.AddRange(new[]{ "--proxy",px.Uri,"--proxy-anyauth","-U",":" });
            args.Add(url);
            say(step + ": " + url + " -> " + outFile + " (proxy: " + (!string.IsNullOrEmpty(px.Uri) ? px.Uri + " from " + px.Source : px.Source) + ")");
            try { Directory.CreateDirectory(Path.GetDirectoryName(outFile)); } catch { }
            var r = Proc.Run(curl, Proc.Join(args.ToArray()), 21600000, null, "native", false);
            foreach (string l in r.AllLines) say("curl: " + l);
            int code = r.ExitCode;
            long size = File.Exists(outFile) ? new FileInfo(outFile).Length : 0;
            if (code == 0 && size >= minBytes) { say(step + ": OK (" + size + " bytes)"); return 0; }
            // Example: exit 0 with 120 bytes against a minBytes of 1000 gives the empty-file case,
            // and exit 6 gives the network/TLS case.
            string why = code == 22 ? "HTTP error from the server (wrong kit ID, or the file is not published)"
                       : new[]{5,6,7,28,35,56,60}.Contains(code) ? ("network/TLS error (curl " + code + ")")
                       : code == 0 ? ("empty file (" + size + " bytes)") : ("curl exit " + code);
            string msg = step + " failed: " + why + ". URL " + url + (!string.IsNullOrEmpty(px.Uri) ? " via proxy " + px.Uri : "") + ".";
            say(msg);
            try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
            string detail;
            if (!FailCode.TryGetValue(errorCode, out detail)) detail = "GS-RUN-010";  // unknown code -> kit-download code
            string hint = !string.IsNullOrEmpty(px.Uri) ? "Allow the host on the proxy " + px.Uri + ", or check the proxy credentials for the computer account."
                                                        : "Check HTTPS (443) access from this server. Behind a proxy, set it machine-wide: netsh winhttp set proxy <host:port>.";
            if (errorCode == "KIT_DOWNLOAD_FAILED" && code == 22) hint = "Check the kit ID (12 hexadecimal characters from your trial e-mail).";
            try {
                // A short file leaves curl's exit code at 0, so 1 is recorded instead and a failed
                // result never carries lastExitCode 0.
                var so = new StatusArgs { Phase = phase, Step = step, Result = "Failed", LastExitCode = (long)(code != 0 ? code : 1), Message = msg,
                    Logs = Status.Logs("download", log.FilePath), ErrorCode = detail, ErrorName = errorCode, Hint = hint };
                if (phase == "phase2") ResumeDecides(so);
                Status.Write(so);
            }
            catch (Exception ex) { say("status write failed: " + ex.Message); }
            if (phase == "phase1") Telemetry.MsiFailure(errorCode, detail, kitId, log);
            return 1;
        }
    }
}
