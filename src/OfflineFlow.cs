using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// The whole choose-a-file-then-install-it run. It fills a LaunchOutcome's ConsoleLines,
    /// Success, Failure and ExitCode; the window subscribes to the sink events like
    /// UserLaunchFlow's caller does.
    /// </summary>
    public static class OfflineFlow
    {
        /// <summary>Runs the offline install and returns what the window should show.</summary>
        public static LaunchOutcome Execute(IOfflineSink sink, ProcControl ctl, Logger log,
                                            string relaunchExe, OfflineOptions opt)
        {
            // Null options become the defaults, so OfflineRun never receives null.
            return new OfflineRun(sink, ctl, log, relaunchExe, opt ?? new OfflineOptions()).Execute();
        }

        /// <summary>--offline without its window, in a console.</summary>
        public static int RunConsole(string package, string kit, string installFolder)
        {
            Paths.EnsureDirs();
            var log = new Logger(Paths.Log("offline-install.log"), "ps", false);
            var o = Execute(new ConsoleOfflineSink(), null, log, null,
                new OfflineOptions { PackagePath = package, KitFile = kit, InstallFolder = installFolder,
                                     Echo = true });
            foreach (var l in o.ConsoleLines) Console.WriteLine(l);
            if (o.Failure != null)
            {
                Console.WriteLine(o.Failure.CodeLine.Length > 0
                    ? o.Failure.CodeLine + ": " + o.Failure.MessageShort : o.Failure.MessageShort);
                if (o.Failure.Hint.Length > 0) Console.WriteLine("What to try: " + o.Failure.Hint);
                Console.WriteLine("Log: " + o.Failure.LogFile);
            }
            return o.ExitCode;
        }

        private static readonly Regex LoadedLine =
            new Regex(@"^\s*Loaded image:\s*(\S.*?)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// One archive through `docker load -q`. Chunks are written to docker's standard input
        /// synchronously, hashed on the way, and checked against the manifest declaration once
        /// the whole entry has been read.
        /// </summary>
        public static List<string> LoadArchive(string docker, Stream entry, string name, PackageFileInfo decl,
                                               Logger log, ProcControl ctl, Action onChunk)
        {
            return LoadArchive(docker, "load -q", entry, name, decl, log, ctl, onChunk);
        }

        public static List<string> LoadArchive(string docker, string loadArgs, Stream entry, string name, PackageFileInfo decl,
                                               Logger log, ProcControl ctl, Action onChunk)
        {
            var loaded = new List<string>();
            var err = new List<string>();
            var psi = new ProcessStartInfo(docker, loadArgs)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                // docker's image names are ASCII; some of its messages are not - decode as UTF-8
                // and a mangled tag would silently never match an expectation.
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            var lockObj = new object();
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, ev) =>
                {
                    if (ev.Data == null) return;
                    lock (lockObj)
                    {
                        log.Append("    [docker load out] " + ev.Data);
                        var t = ParseLoadedLine(ev.Data);
                        if (t != null) loaded.Add(t);
                    }
                };
                p.ErrorDataReceived += (s, ev) =>
                {
                    if (ev.Data == null) return;
                    lock (lockObj)
                    {
                        err.Add(ev.Data);
                        log.Append("    [docker load err] " + ev.Data);
                    }
                };
                p.Start();
                if (ctl != null) ctl.Attach(p);   // Stop kills docker load and publishes Cancelled
                try
                {
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    var hashing = new HashingReadStream(entry);
                    // The hashing stream sits below the GZip layer, so size and SHA-256 are
                    // checked against the compressed bytes as stored in the package.
                    Stream stream = (name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ||
                                     name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
                        ? (Stream)new GZipStream(hashing, CompressionMode.Decompress)
                        : hashing;
                    bool pipeBroke = false;
                    var buf = new byte[1024 * 1024];
                    try
                    {
                        var stdin = p.StandardInput.BaseStream;
                        int r;
                        while ((r = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Writes are synchronous, so a read error or a cancel stops the feed
                            // before more data reaches docker.
                            stdin.Write(buf, 0, r);            // SYNC write - see the method's comment
                            onChunk();
                            // A cancel stops the feed; the check after WaitForExit then turns it
                            // into OperationCanceledException instead of a load error.
                            if (ctl != null && ctl.Cancelled) break;
                        }
                        stdin.Flush();
                    }
                    catch (IOException)                        // docker exited early: it has already said why
                    { pipeBroke = true; }
                    catch (InvalidDataException ide)
                    {
                        // the GZip header is fine but the stream is not: a truncated/corrupt member
                        try { p.Kill(); } catch { }
                        throw new OfflineException(OfflineErrors.PackageCorrupt,
                            name + " is damaged (its gzip data does not unpack): " + ide.Message, null, ide);
                    }
                    finally
                    {
                        // Without closing stdin, docker load waits for more input and WaitForExit
                        // never returns.
                        try { p.StandardInput.Close(); } catch { }   // EOF lets docker load finish
                    }
                    p.WaitForExit();
                    // WaitForExit without a timeout, called a second time, waits for the async
                    // output handlers to finish, so loaded and err are complete.
                    p.WaitForExit();   // drains the async error/output streams
                    if (ctl != null && ctl.Cancelled) throw new OperationCanceledException();
                    // A broken pipe fails the load even when docker exits 0, because the archive
                    // was not fully sent.
                    if (p.ExitCode != 0 || pipeBroke)
                    {
                        // The last non-blank stderr line is used as the detail, because docker
                        // prints its reason last.
                        var detail = (err.LastOrDefault(l => l.Trim().Length > 0) ?? "").Trim();
                        throw new OfflineException(OfflineErrors.ImageLoadFailed,
                            "docker load of " + name + " failed (exit " + p.ExitCode + ")" +
                            (detail.Length > 0 ? ": " + detail : "."));
                    }

                    // Every byte of the entry has been consumed - hash it now, before Close().
                    var sha = hashing.Finish();
                    if (decl != null)
                    {
                        // The size is checked before the hash, so a truncated entry gets the
                        // clearer byte-count message.
                        if (hashing.BytesRead != decl.Size)
                            throw new OfflineException(OfflineErrors.PackageCorrupt,
                                name + " has " + hashing.BytesRead + " bytes, the manifest says " +
                                decl.Size + ". The package changed after it was checked.");
                        if (!string.Equals(sha, decl.Sha256, StringComparison.Ordinal))
                            throw new OfflineException(OfflineErrors.PackageCorrupt,
                                name + " does not match its checksum (SHA-256). The package changed after it was checked.");
                    }
                }
                finally
                {
                    if (ctl != null) ctl.Detach();
                    // Kills docker if the method leaves by an exception while it is still running.
                    try { if (!p.HasExited) p.Kill(); } catch { }
                }
            }
            // The copy is taken under the lock, because output handlers may still hold it.
            lock (lockObj) return loaded.ToList();
        }

        // docker-compose.yaml (or .yml) in the install folder, else in its parent folder.
        public static string FindCompose(string installFolder)
        {
            foreach (var dir in new[] { installFolder, Path.GetDirectoryName(installFolder) })
            {
                // A root folder has no parent, so GetDirectoryName returns null and that candidate
                // is skipped.
                if (string.IsNullOrEmpty(dir)) continue;
                foreach (var name in new[] { "docker-compose.yaml", "docker-compose.yml" })
                {
                    var path = Path.Combine(dir, name);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The image reference from a `docker load` stdout line, with a Docker Hub host prefix
        /// removed: "docker.io/library/kafka:5.2.0" → "kafka:5.2.0"; a private registry stays a
        /// full reference.
        /// </summary>
        public static string ParseLoadedLine(string line)
        {
            var m = LoadedLine.Match(line ?? "");
            if (!m.Success) return null;
            var full = m.Groups[1].Value;
            // The longer library/ prefix comes before its host-only prefix, so
            // "docker.io/library/x" becomes "x" and not "library/x".
            foreach (var host in new[] { "docker.io/library/", "docker.io/",
                                         "index.docker.io/library/", "index.docker.io/",
                                         "registry-1.docker.io/library/", "registry-1.docker.io/" })
                if (full.StartsWith(host, StringComparison.OrdinalIgnoreCase))
                    return full.Substring(host.Length);
            return full;
        }

        public static string Fingerprint(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Path, size and write time together; a file replaced in place with the same size
                // and time gives the same fingerprint.
                return Path.GetFullPath(path) + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { return path ?? ""; }
        }
    }
}
