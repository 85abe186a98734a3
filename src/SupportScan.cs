/*
 * Decides which log, config and installer files go into a support bundle and returns them in a
 * ScanResult along with counts, skips and warnings. Run resolves the install root from a compose
 * file location, then gathers files in this order: installer log folders, self-update output,
 * installer state files, and a bounded walk of the install root. Two shared sets hold the full
 * paths already taken and the entry names already used, so a file is bundled at most once and
 * every entry name is unique. The walk also shares the visited-file counter and cancellation
 * checks. Size and count limits are applied at the end, when candidates are sorted.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Garsania.Setup
{
    public static class SupportScan
    {
        // Directories never descended into: source control and dependency caches.
        static readonly string[] PruneDirs =
            new string[] { ".git", "node_modules" };

        /// <summary>
        /// Matches ".log" and ".err", optionally followed by a rotation number (such as "app.log.3"
        /// or "x.err.12"), plus gzipped ".log.gz" files.
        /// </summary>
        static readonly Regex LogName = new Regex(
            @"\.(log|err)(\.\d+)?$|\.log\.gz$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Files taken from the installer's own log folders.
        static readonly Regex InstallerName = new Regex(
            @"\.(log|err|txt|json)(\.\d+)?$|\.log\.gz$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches folder names "log" or "logs" and names ending in a separator followed by log(s),
        /// such as "nginx-logs", "app_log" or "svc.logs".
        /// </summary>
        static readonly Regex LogDirName = new Regex(
            @"^(logs?|.*[-_.]logs?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches "compose.yml", "docker-compose.override.yaml" and similar names; the character
        /// class keeps the match inside one path segment.
        /// </summary>
        static readonly Regex ComposeName = new Regex(
            @"^(docker-)?compose[^\\/]*\.ya?ml$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Extension-only test; .env files are detected separately by IsEnvName.
        /// </summary>
        static readonly Regex ConfigExt = new Regex(
            @"\.(ya?ml|xml|json)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A null name is treated as empty, which does not match.
        /// </summary>
        public static bool IsLogDir(string name)
        {
            return LogDirName.IsMatch(name ?? "");
        }

        /// <summary>
        /// inLogDir is true when this folder or any ancestor was a log folder, so a plain ".txt"
        /// file only counts as a log there.
        /// </summary>
        public static bool IsLogFile(string name, bool inLogDir)
        {
            // Archives are rejected before the name patterns run, so a rotated archive with a
            // log-like name is never taken.
            if (SupportUtil.IsArchive(name))
            {
                return false;
            }
            if (LogName.IsMatch(name))
            {
                return true;
            }
            return inLogDir && name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts ".env", ".env.local" and "prod.env", ignoring case because the name is
        /// lowercased first.
        /// </summary>
        static bool IsEnvName(string name)
        {
            var n = (name ?? "").ToLowerInvariant();
            return n == ".env" || n.StartsWith(".env.", StringComparison.Ordinal)
                || n.EndsWith(".env", StringComparison.Ordinal);
        }

        /// <summary>
        /// Archives are excluded first, then .env-style names, then yaml, xml or json files.
        /// </summary>
        public static bool IsConfigFile(string name)
        {
            if (SupportUtil.IsArchive(name))
            {
                return false;
            }
            if (IsEnvName(name))
            {
                return true;
            }
            return ConfigExt.IsMatch(name);
        }

        // A drive root or a system folder would scan the whole machine. Refused.
        public static bool IsTooBroad(string path)
        {
            // An empty resolved path counts as too broad, so an unusable input is refused rather
            // than scanned.
            var full = SupportUtil.Full(path);
            if (full.Length == 0) return true;

            string root;
            try { root = Path.GetPathRoot(Path.GetFullPath(path)) ?? ""; }
            catch { root = ""; }
            // The root's trailing separators are trimmed before the comparison, so "C:\" is
            // compared as "C:". If root resolution throws, root is empty and this check is
            // skipped.
            if (full.Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                return true;   /* drive root */
            }

            // Only exact matches with these folders are refused; a subfolder such as Program
            // Files\App still passes.
            var banned = new List<string>
            {
                Paths.ProgramFiles, Paths.ProgramData, Paths.SystemRoot,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            };
            // Adds "<drive>\Users" for the drive the path is on, which catches profile folders on
            // drives other than the system drive.
            if (root.TrimEnd('\\', '/').Length > 0)
            {
                banned.Add(Path.Combine(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, "Users"));
            }
            /* POSIX system folders too */
            banned.AddRange(new[] { "/usr", "/etc", "/var", "/home", "/Users", "/Applications", "/opt" });
            // The extra Linux folders are refused only when the platform reports Linux; the
            // shorter POSIX list above is added on every platform.
            if (Platform.IsLinux)
            {
                banned.AddRange(new[] { "/root", "/tmp", "/srv", "/boot", "/dev", "/proc", "/sys", "/run",
                    "/mnt", "/media", "/lib", "/lib64", "/bin", "/sbin", "/snap", "/usr/local", "/usr/share",
                    "/var/lib", "/var/log", "/var/tmp", "/etc/docker" });
            }
            // Each entry is resolved through SupportUtil.Full before comparing, so entries and the
            // input use the same normalized form.
            foreach (var b in banned)
            {
                // Special folders that resolve to empty on this platform are skipped instead of
                // matching an empty path.
                if (!string.IsNullOrEmpty(b) && full.Equals(SupportUtil.Full(b), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // A well-known compose file name first, else the first compose file in
        // the folder, else the shallowest one found below it.
        public static string FindCompose(string dir)
        {
            // Fixed names are checked in priority order, so docker-compose.yml wins over
            // compose.yaml when both exist.
            foreach (var n in new[] { "docker-compose.yml", "docker-compose.yaml", "compose.yml", "compose.yaml" })
            {
                var p = Path.Combine(dir, n);
                if (File.Exists(p)) return p;
            }
            try
            {
                // Name variants at the top level are sorted by name, ignoring case, to give a
                // deterministic pick; an unreadable folder falls through to the deeper search.
                var stack = Directory.GetFiles(dir)
                    .Where(f => ComposeName.IsMatch(Path.GetFileName(f)))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (stack != null) return stack;
            }
            catch { /* fall back to the deep search */ }

            // The same pattern as ComposeName, written as a string for Docker.ComposeFiles.
            var found = Docker.ComposeFiles(dir, "^(docker-)?compose[^\\\\/]*\\.ya?ml$", 2).ToList();
            // When nothing is found and the platform is Linux, the ControlPaths.StackNames files
            // directly in dir are tried last.
            if (found.Count == 0)
            {
                if (Platform.IsLinux)
                {
                    foreach (var n in ControlPaths.StackNames)
                    {
                        var p = Path.Combine(dir, n);
                        if (File.Exists(p)) return p;
                    }
                }
                return null;
            }
            // Depth is the number of separators in the relative path, so "a/compose.yml" (1) beats
            // "a/b/compose.yml" (2). Ties prefer names starting with docker-compose.yml, then the
            // path.
            return found
                .OrderBy(f => SupportUtil.Relative(dir, f).Count(c => c == '\\' || c == '/'))
                .ThenBy(f => Path.GetFileName(f).StartsWith("docker-compose.yml", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                .First();
        }

        /// <summary>
        /// ResolveInstallRoot runs first and can throw for a bad explicit InstallDir before
        /// anything is collected. Cancellation surfaces as OperationCanceledException from any walk
        /// step.
        /// </summary>
        public static ScanResult Run(SupportOptions o, DateTime nowUtc, ISupportSink sink,
                                     System.Threading.CancellationToken ct)
        {
            // With a null sink, progress calls go to NullSupportSink.Instance, so later calls need
            // no null checks.
            sink = sink ?? NullSupportSink.Instance;
            var res = new ScanResult();
            // The age window applies only to install-folder logs. With Days = 7 and now at noon,
            // files last written earlier than noon seven days ago count as OutsideWindow.
            var cutoff = nowUtc.AddDays(-o.Days);
            // Both the configured output folder and the default one are excluded from every
            // source, so the scan never collects from the bundle output folders.
            var outDirs = new List<string>
            {
                SupportUtil.Full(o.ResolvedOutDir),
                SupportUtil.Full(SupportOptions.DefaultOutDir)
            };
            /* Files already taken and entry names already used. */
            var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds entry names inside the bundle; Unique adds a ~N suffix on collision, so two
            // sources with the same relative path do not overwrite each other.
            var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tick = System.Diagnostics.Stopwatch.StartNew();
            // Starting at -1000 makes the first note call report at once. After that, updates are
            // throttled to at most one every 150 ms.
            long lastTick = -1000;
            Action<string> note = (dir) =>
            {
                if (tick.ElapsedMilliseconds - lastTick < 150) return;
                lastTick = tick.ElapsedMilliseconds;
                sink.Progress(SupportProgress.Bytes(SupportStep.Scan, 0, 0, res.Visited, 0, dir, true));
            };

            // Walks that reach a file first claim it, so collection order decides a file's Kind
            // and entry name.
            ResolveInstallRoot(o, res);
            if (res.InstallRoot.Length > 0) res.Roots.Add(res.InstallRoot);

            /* Installer logs. */
            var installerLogs = new List<BundleFile>();
            var installLogs = new List<BundleFile>();
            var configCands = new List<Tuple<BundleFile, int, int>>();
            // Keys become the entry prefix, e.g. "installer/installer-logs/...". When the options
            // give no list, the two default log folders are used.
            var dirs = o.InstallerDirs ?? new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("support-logs", Paths.SupportLogDir),
                new KeyValuePair<string, string>("installer-logs", Paths.LogDir)
            };
            foreach (var d in dirs)
            {
                ct.ThrowIfCancellationRequested();
                var dir = SupportUtil.Full(d.Value);
                if (!Directory.Exists(dir)) continue;
                // A source folder under an output folder is skipped entirely.
                if (outDirs.Any(od => SupportUtil.IsUnder(dir, od))) continue;
                res.Roots.Add(dir);
                var label = d.Key;
                // Depth 4 limits these folders to four levels below dir. Archives are counted and
                // dropped before the name test.
                Walk(dir, 4, o, res, outDirs, ct, note, (fi, depth, inLog) =>
                {
                    if (SupportUtil.IsArchive(fi.Name))
                    {
                        res.ArchivesExcluded++;
                        return;
                    }
                    // InstallerName also takes .txt and .json files, with no log-folder
                    // requirement and no age window.
                    if (!InstallerName.IsMatch(fi.Name)) { return; }
                    // Add returns false for a path already taken, which drops duplicates that
                    // appear in two listed folders.
                    if (!chosen.Add(fi.FullName)) { return; }
                    installerLogs.Add(new BundleFile
                    {
                        FullPath = fi.FullName, Kind = "installer-log", Length = fi.Length,
                        MtimeUtc = fi.LastWriteTimeUtc, Redact = RedactMode.Line,
                        EntryName = Unique(entries, SupportUtil.EntryName("installer/" + label,
                            SupportUtil.Relative(dir, fi.FullName)))
                    });
                });
            }

            /* The self-update service's last result and its recent install logs
             * explain a failed auto-update. */
            try
            {
                // Options can override the self-update folder; otherwise SelfUpdatePaths.Root is
                // used.
                var suDir = SupportUtil.Full(o.SelfUpdateDir ?? SelfUpdatePaths.Root);
                if (Directory.Exists(suDir) && !outDirs.Any(od => SupportUtil.IsUnder(suDir, od)))
                {
                    res.Roots.Add(suDir);
                    var picked = new List<FileInfo>();
                    var last = new FileInfo(Path.Combine(suDir, "last-result.json"));
                    if (last.Exists) picked.Add(last);
                    var logsDir = Path.Combine(suDir, "logs");
                    if (Directory.Exists(logsDir))
                    {
                        // Only the three most recent msiexec logs are kept: newest write time
                        // first, with ties broken by name, descending.
                        picked.AddRange(new DirectoryInfo(logsDir).GetFiles("msiexec-*.log")
                            .OrderByDescending(f => f.LastWriteTimeUtc)
                            .ThenByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase)
                            .Take(3));
                    }
                    foreach (var fi in picked)
                    {
                        // These files bypass Walk, so reparse points are checked here directly.
                        if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if (!chosen.Add(fi.FullName)) continue;
                        installerLogs.Add(new BundleFile
                        {
                            FullPath = fi.FullName, Kind = "installer-log", Length = fi.Length,
                            MtimeUtc = fi.LastWriteTimeUtc, Redact = RedactMode.Line,
                            EntryName = Unique(entries, SupportUtil.EntryName("installer/self-update",
                                SupportUtil.Relative(suDir, fi.FullName)))
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in this block skips the whole self-update source and records one
                // skip.
                res.Skip(o.SelfUpdateDir ?? SelfUpdatePaths.Root, "unreadable: " + ex.Message, 0);
            }

            /* Installer state files (status + state of that install). */
            var instFiles = o.InstallerFiles ?? new List<string> { Paths.StatusPath, Paths.StatePath };
            // Each state file is handled on its own, so one unreadable file does not stop the
            // others.
            foreach (var p in instFiles)
            {
                try
                {
                    var fi = new FileInfo(p);
                    if (!fi.Exists || (fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (outDirs.Any(od => SupportUtil.IsUnder(fi.FullName, od))) continue;
                    // State files share the config size cap but not the MaxConfigFiles count.
                    if (fi.Length > o.MaxConfigBytes)
                    {
                        res.Skip(fi.FullName, "installer file too large", fi.Length);
                        continue;
                    }
                    // The dedup check comes after the size check, so an oversized file is reported
                    // as too large even if it was already taken.
                    if (!chosen.Add(fi.FullName)) continue;
                    res.Config.Add(new BundleFile
                    {
                        FullPath = fi.FullName, Kind = "installer-file", Length = fi.Length,
                        MtimeUtc = fi.LastWriteTimeUtc, Redact = RedactMode.Full,
                        EntryName = Unique(entries, "installer/" + SupportUtil.EntryName("", fi.Name))
                    });
                    // ConfigBytes covers both state files and the configs added below.
                    res.ConfigBytes += fi.Length;
                }
                catch (Exception ex)
                {
                    res.Skip(p, "unreadable: " + ex.Message, 0);
                }
            }

            /* The install folder's own logs (bounded walk). */
            if (res.InstallRoot.Length > 0)
            {
                var root = res.InstallRoot;
                Walk(root, 12, o, res, outDirs, ct, note, (fi, depth, inLog) =>
                {
                    var name = fi.Name;
                    if (SupportUtil.IsArchive(name))
                    {
                        res.ArchivesExcluded++;
                        return;
                    }
                    // Contains rather than Add: a file is claimed only once it passes the log or
                    // config tests below.
                    if (chosen.Contains(fi.FullName)) return;
                    if (IsLogFile(name, inLog))
                    {
                        // Old logs only increment OutsideWindow; they are not recorded as skips.
                        if (fi.LastWriteTimeUtc < cutoff)
                        {
                            res.OutsideWindow++;
                            return;
                        }
                        // Log candidates are claimed now because the byte budget is applied later
                        // to the list, not to the set.
                        chosen.Add(fi.FullName);
                        installLogs.Add(new BundleFile
                        {
                            FullPath = fi.FullName, Kind = "install-log", Length = fi.Length,
                            MtimeUtc = fi.LastWriteTimeUtc,
                            EntryName = Unique(entries, SupportUtil.EntryName("install",
                                SupportUtil.Relative(root, fi.FullName)))
                        });
                    }
                    else if (!inLog && IsConfigFile(name))
                    {
                        // Config files inside log folders are ignored; oversized ones are recorded
                        // as skips with their size.
                        if (fi.Length > o.MaxConfigBytes)
                        {
                            res.Skip(fi.FullName, "config file larger than " + ByteFormat.Size(o.MaxConfigBytes),
                                     fi.Length);
                            return;
                        }
                        // Compose and .env files are ranked ahead of other configs when the count
                        // limit applies.
                        bool rec = ComposeName.IsMatch(name) || IsEnvName(name);
                        configCands.Add(Tuple.Create(new BundleFile
                        {
                            FullPath = fi.FullName, Kind = "config", Length = fi.Length,
                            MtimeUtc = fi.LastWriteTimeUtc, Redact = RedactMode.Full,
                            EntryName = SupportUtil.EntryName("config",
                                SupportUtil.Relative(root, fi.FullName))
                        }, rec ? 0 : 1, depth));
                    }
                });
            }

            // Config entry names are made unique only when the file is actually taken, so rejected
            // candidates leave their names free.
            int taken = 0;
            // Order is compose/.env first, then shallower depth, then path. For example, with
            // MaxConfigFiles = 2 and candidates [.env at depth 2, app.json at depth 0, compose.yml
            // at depth 1], compose.yml and .env are kept and app.json is skipped.
            foreach (var c in configCands.OrderBy(t => t.Item2).ThenBy(t => t.Item3)
                                         .ThenBy(t => t.Item1.FullPath, StringComparer.OrdinalIgnoreCase))
            {
                // Every candidate past the limit is logged as a skip with its size, so the
                // manifest lists what was left out.
                if (taken >= o.MaxConfigFiles)
                {
                    res.Skip(c.Item1.FullPath, "config file limit (" + o.MaxConfigFiles + ")",
                             c.Item1.Length);
                    continue;
                }
                var f = c.Item1;
                // Entry names are assigned in this sorted order, so the ~N suffixes are
                // deterministic for the same file set.
                f.EntryName = Unique(entries, f.EntryName);
                res.Config.Add(f);
                res.ConfigBytes += f.Length;
                taken++;
            }

            /* Installer logs go in first, then the install folder's logs, newest
             * first, as long as they fit the size limit. */
            var candidates = installerLogs.OrderByDescending(f => f.MtimeUtc)
                .ThenBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
                .Concat(installLogs.OrderByDescending(f => f.MtimeUtc)
                .ThenBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)).ToList();
            // Greedy first fit: a file that does not fit is skipped, but smaller later files can
            // still fit. With MaxBytes 10 and sizes 6, 5 and 3 in order, 6 and 3 are kept (9
            // bytes) and 5 is skipped.
            long got = 0;
            foreach (var f in candidates)
            {
                res.CandidateBytes += f.Length;
                // CandidateBytes is the total of all candidates, kept or not.
                if (got + f.Length <= o.MaxBytes) { res.Logs.Add(f); got += f.Length; }
                else
                {
                    res.BudgetExceeded = true;
                    res.Skip(f.FullPath, "over the size limit of " + ByteFormat.Size(o.MaxBytes), f.Length);
                }
            }
            // LogBytes excludes config bytes, which are tracked separately in ConfigBytes.
            res.LogBytes = got;
            if (res.BudgetExceeded)
            {
                res.Warnings.Add(new SupportIssue("GS-LOG-101",
                    res.SkippedTotal + " file(s) did not fit the " + ByteFormat.Size(o.MaxBytes)
                    + " limit; the newest files were kept (listed in bundle-manifest.json)."));
            }
            if (res.ScanLimitHit)
            {
                res.Warnings.Add(new SupportIssue("GS-LOG-106",
                    "The folder scan stopped after " + o.ScanMaxFiles + " files."));
            }
            // A final report of 1/1 marks the scan step complete, sent regardless of the 150 ms
            // throttle.
            sink.Progress(SupportProgress.Bytes(SupportStep.Scan, 1, 1, res.Visited, res.Visited, "", true));
            return res;
        }

        /// <summary>
        /// The first free name wins. If "a/app.log" is taken, the next is "a/app~2.log", then
        /// "a/app~3.log". A name with no extension becomes "name~2".
        /// </summary>
        static string Unique(HashSet<string> used, string name)
        {
            if (used.Add(name)) return name;
            // Only the last extension is split off, so "x.log.gz" becomes "x.log~2.gz".
            var ext = Path.GetExtension(name);
            var stem = name.Substring(0, name.Length - ext.Length);
            // The loop ends because each candidate is new text and the set is finite.
            for (int i = 2; ; i++)
            {
                var candidate = stem + "~" + i + ext;
                if (used.Add(candidate)) return candidate;
            }
        }

        /// <summary>
        /// An explicit InstallDir that is too broad or missing throws. The default folder only adds
        /// GS-LOG-105 warnings and may leave InstallRoot unset.
        /// </summary>
        static void ResolveInstallRoot(SupportOptions o, ScanResult res)
        {
            // A whitespace-only InstallDir counts as not given, so the default folder is used.
            bool given = !string.IsNullOrWhiteSpace(o.InstallDir);
            var dir = given ? Paths.NormalizeFolder(o.InstallDir) : Paths.DefaultInstallFolder;
            // The breadth check applies only to an explicit folder; the default folder is not
            // checked.
            if (given && IsTooBroad(dir))
            {
                throw new SupportException(SupportErrors.InstallDirTooBroad,
                    "'" + dir + "' is a drive root or a system folder.", null, null);
            }
            // A missing default folder is not an error; collection continues without
            // install-folder files.
            if (!Directory.Exists(dir))
            {
                if (given)
                {
                    throw new SupportException(SupportErrors.InstallDirNotFound,
                        "The folder '" + dir + "' does not exist.", null, null);
                }
                res.Warnings.Add(new SupportIssue("GS-LOG-105", "No Garsania folder found at " + dir
                    + "; only the installer logs and the diagnostics are collected."));
                return;
            }
            // InstallRoot becomes the compose file's folder, which can be a subfolder of dir when
            // the compose file was found deeper down.
            var compose = FindCompose(dir);
            if (compose != null)
            {
                res.ComposeFile = compose;
                res.InstallRoot = SupportUtil.Full(Path.GetDirectoryName(compose));
                return;
            }
            // An explicit folder without a compose file is still walked for logs, but ComposeFile
            // stays unset.
            if (given)
            {
                res.InstallRoot = SupportUtil.Full(dir);
                res.Warnings.Add(new SupportIssue("GS-LOG-105", "No docker-compose file in " + dir
                    + "; its log files are collected, docker-compose diagnostics are skipped."));
                return;
            }
            // With the default folder and no compose file, InstallRoot stays unset, so Run skips
            // the install walk.
            res.Warnings.Add(new SupportIssue("GS-LOG-105", "No docker-compose file in " + dir
                + "; only the installer logs and the diagnostics are collected."));
        }

        /// <summary>
        /// Traverses depth-first with an explicit stack, so deep trees cannot overflow the call
        /// stack. Files at maxDepth are still read; their subfolders are not queued.
        /// </summary>
        static void Walk(string root, int maxDepth, SupportOptions o, ScanResult res,
                         List<string> outDirs, System.Threading.CancellationToken ct,
                         Action<string> note, Action<FileInfo, int, bool> onFile)
        {
            // Each tuple holds the folder path, its depth below root, and whether the folder or an
            // ancestor is a log folder.
            var stack = new Stack<Tuple<string, int, bool>>();
            stack.Push(Tuple.Create(root, 0, false));
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var cur = stack.Pop();
                var dir = cur.Item1;
                int depth = cur.Item2;
                bool inLog = cur.Item3;
                // Progress is reported per folder popped, subject to the throttle in note.
                note(dir);

                var di = new DirectoryInfo(dir);
                try
                {
                    foreach (var fi in di.EnumerateFiles())
                    {
                        // res.Visited is shared across all walks in one Run. The cancellation
                        // token is checked every 1024 files, in addition to the per-folder check.
                        if ((++res.Visited & 1023) == 0) ct.ThrowIfCancellationRequested();
                        // Hitting ScanMaxFiles ends this whole walk, not just this folder, and
                        // sets ScanLimitHit for the GS-LOG-106 warning.
                        if (res.Visited > o.ScanMaxFiles)
                        {
                            res.ScanLimitHit = true;
                            return;
                        }
                        try
                        {
                            // Linked files and folders are counted and never followed, which also
                            // prevents loops through junctions or symlinks.
                            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                res.ReparseSkipped++;
                                continue;
                            }
                            onFile(fi, depth, inLog);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { res.Skip(fi.FullName, "unreadable: " + ex.Message, 0); }
                    }
                    // Folders at the depth limit still had their files processed above; only
                    // descent stops here.
                    if (depth >= maxDepth) continue;
                    foreach (var sub in di.EnumerateDirectories())
                    {
                        try
                        {
                            if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                res.ReparseSkipped++;
                                continue;
                            }
                            // PruneDirs are skipped by name, ignoring case, at any depth.
                            if (PruneDirs.Contains(sub.Name, StringComparer.OrdinalIgnoreCase)) continue;
                            // Output folders found inside the scanned tree are skipped, so earlier
                            // bundles are not rescanned.
                            if (outDirs.Any(od => SupportUtil.IsUnder(sub.FullName, od))) continue;
                            // The log-folder flag is inherited, so "logs/2024/app.txt" is still
                            // treated as inside a log folder.
                            stack.Push(Tuple.Create(sub.FullName, depth + 1,
                                                    inLog || IsLogDir(sub.Name)));
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { res.Skip(sub.FullName, "unreadable: " + ex.Message, 0); }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A folder that fails to enumerate is counted and logged; files already
                    // processed from it remain, and the walk continues with the rest of the stack.
                    res.DirsUnreadable++;
                    res.Skip(dir, "folder unreadable: " + ex.Message, 0);
                }
            }
        }
    }
}
