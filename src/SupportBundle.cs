/*
 * Builds a support ZIP in an output folder. Create lowers the thread's priority and hands off to
 * CreateCore, which checks that the folder is writable, clears stale partial files and scans for
 * files. CreateCore then fills one archive through a ZipOut in a fixed order: system facts, docker
 * output and container logs, log files, config files, and last a JSON manifest. Each external
 * command goes through RunToEntry, which streams its output into its own entry and returns a
 * CommandRecord; the manifest and the warnings are built from these records. The archive is
 * written under a .partial name and renamed only once sealed, after which Rotate trims older
 * bundles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;

namespace Garsania.Setup
{
    // Creates a diagnostic bundle (a ZIP) from the files the installer already owns: the
    // Garsania logs, the config files, docker diagnostics and the container logs, plus
    // system facts (system-info.txt, docker version/info/ps/stats/images, compose ps/
    // config). Config files, status.json/state.json, docker-compose config and the
    // installer logs are saved REDACTED; everything else is taken as-is. Nothing leaves
    // the machine unless the operator hands the file to Calvebex themselves.
    //
    // Memory stays flat however large the data is: log files are streamed straight into
    // the entry, command output is streamed line by line, and the zip is written
    // incrementally with ZipArchiveMode.Create.
    public static class SupportBundle
    {
        // garsania-support-20250105-143205.zip, optionally -2, -3 … when another bundle is
        // made in the same second (the first name is never overwritten).
        private static readonly Regex BundleName = new Regex(
            @"^garsania-support-(?<stamp>\d{8}-\d{6})(?:-(?<n>\d+))?\.zip$", RegexOptions.CultureInvariant);

        // Names used inside the ZIP are kept safe, so a container name can never break
        // path parsing.
        private static string SafeName(string s)
        {
            // Each character is either copied or replaced, so the length only changes at the trim
            // below; a null name is treated as empty.
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                // Control characters, the characters reserved in Windows file names, both path
                // separators and the space all become '_', so "my app:1" turns into "my_app_1".
                sb.Append(c < ' ' || "\\/:*?\"<>| ".IndexOf(c) >= 0 ? '_' : c);
            }
            // Leading and trailing dots and underscores are dropped, so a name made only of
            // reserved characters, such as "::", trims down to nothing.
            string r = sb.ToString().Trim('.', '_');
            // An empty result falls back to "container", and anything longer than 80 characters is
            // cut to its first 80.
            return r.Length == 0 ? "container" : (r.Length > 80 ? r.Substring(0, 80) : r);
        }

        // Keep at most `keep` bundle files (ordered by the time in the NAME, never by file
        // timestamps). Only names matching the pattern are touched: this never deletes the
        // support area, the bundle being returned (`protect`), or any partial file.
        public static List<string> Rotate(string outDir, int keep, string protect)
        {
            // Collects the full paths actually deleted; CreateCore discards this list.
            var removed = new List<string>();
            try
            {
                // Each tuple holds the path, the timestamp part of the name and the numeric
                // suffix.
                var found = new List<Tuple<string, string, int>>();
                // Only the top level of the folder is listed; subfolders are never searched.
                foreach (var f in Directory.GetFiles(outDir))
                {
                    Match m = BundleName.Match(Path.GetFileName(f));
                    // Names that do not match the whole pattern are skipped, including .partial
                    // files and the write probe.
                    if (!m.Success)
                    {
                        continue;
                    }
                    // An unsuffixed bundle gets 0, so it sorts after its -2 and -3 siblings from
                    // the same second. A suffix too large for an int throws here, and the outer
                    // catch then ends the rotation before anything is deleted.
                    int n = m.Groups["n"].Success
                        ? int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 0;
                    found.Add(Tuple.Create(f, m.Groups["stamp"].Value, n));
                }
                // The stamp is fixed-width digits, so an ordinal descending sort puts the newest
                // first. Ties within one second are broken by the larger suffix first, for example
                // -3, then -2, then the unsuffixed file.
                List<Tuple<string, string, int>> ordered = found.OrderByDescending(t => t.Item2, StringComparer.Ordinal)
                    .ThenByDescending(t => t.Item3).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    // The first keep entries survive. With keep 2 and five matching bundles, the
                    // ones at positions 2, 3 and 4 are deleted. A keep of zero or less deletes
                    // every match except protect.
                    if (i < keep)
                    {
                        continue;
                    }
                    // Case is ignored as Windows paths are case-insensitive; the match only works
                    // when protect was built from the same folder string that GetFiles was given.
                    if (protect != null && string.Equals(ordered[i].Item1, protect, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        File.Delete(ordered[i].Item1);
                        // A path is recorded only after its delete succeeded.
                        removed.Add(ordered[i].Item1);
                    }
                    catch
                    {
                        // An old bundle that is still open elsewhere is not worth failing
                        // the current run for.
                    }
                }
            }
            catch
            {
            }
            // A missing or unreadable folder lands in the outer catch and returns whatever was
            // removed so far.
            return removed;
        }

        // Partial files from a previous run that was killed (power, kill -9 of the client…)
        // are removed once they are old enough that no run can still be using them.
        private static void CleanPartials(string outDir)
        {
            try
            {
                // Only leftovers with the bundle prefix and the .partial extension are considered,
                // never finished bundles.
                foreach (var f in Directory.GetFiles(outDir, "garsania-support-*.zip.partial"))
                {
                    // A partial written to within the last hour is kept because a concurrent run
                    // may still be writing it; older ones are deleted, and any delete failure is
                    // ignored.
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1))
                    {
                        try
                        {
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // The bundle name uses LOCAL time (the zip member dates use UTC).
        private static string NextPath(string outDir, DateTime nowUtc)
        {
            // The fixed-width stamp format is what the BundleName pattern in Rotate parses back.
            string stamp = nowUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(outDir, "garsania-support-" + stamp + ".zip");
            int n = 2;
            // A name counts as taken if either the bundle or its .partial exists, so a run still
            // writing in the same second keeps its name. With the bundle and its -2 already
            // present, the loop ends on the -3 name.
            while (File.Exists(path) || File.Exists(path + ".partial"))
            {
                // The suffix starts at -2, for example garsania-support-20250105-143205-2.zip; the
                // unsuffixed name counts as the first.
                path = Path.Combine(outDir, "garsania-support-" + stamp + "-" + n + ".zip");
                n++;
            }
            return path;
        }

        /// <summary>
        /// Validates and normalizes the options, supplies a no-op sink when none is given, and runs
        /// CreateCore at lowered priority.
        /// </summary>
        public static SupportBundleResult Create(SupportOptions o, ISupportSink sink, CancellationToken ct)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }
            // Normalize runs before anything reads the options, so every later step sees the
            // normalized values.
            o.Normalize();
            // Replacing a null sink lets all later code call the sink without null checks.
            sink = sink ?? NullSupportSink.Instance;

            // The bundle is a background diagnostic: below-normal priority plus the
            // platform's low-priority mode keeps it from competing with other work.
            var originalPriority = Thread.CurrentThread.Priority;
            // Setting the priority can fail; the failure is ignored and the bundle is then built
            // at the thread's current priority.
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            }
            catch
            {
            }
            // The low-priority scope is disposed whether CreateCore returns or throws, after the
            // inner finally has restored the thread priority.
            using (Platform.LowPriority())
            {
                try
                {
                    return CreateCore(o, sink, ct);
                }
                finally
                {
                    try
                    {
                        // The earlier priority is put back so the caller's thread is not left
                        // lowered after the call.
                        Thread.CurrentThread.Priority = originalPriority;
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static SupportBundleResult CreateCore(SupportOptions o, ISupportSink sink, CancellationToken ct)
        {
            var total = Stopwatch.StartNew();
            // A fixed NowUtc in the options makes the bundle name, the manifest time and the
            // command headers reproducible; otherwise one current UTC time is taken and used for
            // all of them.
            DateTime now = o.NowUtc.HasValue ? o.NowUtc.Value : DateTime.UtcNow;
            // A runner supplied in the options replaces the real process runner.
            ISupportProcessRunner runner = o.Runner ?? new SupportProcessRunner();
            var res = new SupportBundleResult();
            // Collects step durations in milliseconds for the manifest.
            var timings = new JObj();

            string outDir = SupportUtil.Full(o.ResolvedOutDir);
            try
            {
                Directory.CreateDirectory(outDir);
                // The probe name carries the process id so two runs writing into the same folder
                // do not remove each other's probe.
                string probe = Path.Combine(outDir, ".write-test-" + Process.GetCurrentProcess().Id);
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (Exception e)
            {
                // Any failure to create the folder or write the probe becomes an OutputUnwritable
                // error before any scanning starts.
                throw new SupportException(SupportErrors.OutputUnwritable,
                    "Cannot write to '" + outDir + "': " + e.Message, null, e);
            }
            // Stale partials are cleared before a name is chosen, so an old leftover no longer
            // forces a suffix.
            CleanPartials(outDir);
            ct.ThrowIfCancellationRequested();

            // 1) scan.
            var sw = Stopwatch.StartNew();
            sink.StepChanged(SupportStep.Scan, StepState.Running, "");
            ScanResult scan;
            try
            {
                // The scan decides which log and config files go into the bundle and how many
                // bytes are planned; it runs before the archive is opened.
                scan = SupportScan.Run(o, now, sink, ct);
            }
            catch (SupportException)
            {
                // Only a SupportException marks the step failed; any other exception from the scan
                // propagates with the step still shown as running.
                sink.StepChanged(SupportStep.Scan, StepState.Failed, "");
                throw;
            }
            res.Scan = scan;
            timings["scanMs"] = sw.ElapsedMilliseconds;
            // The detail reads, for example, "12 log file(s), " followed by the formatted planned
            // byte size.
            sink.StepChanged(SupportStep.Scan, StepState.Done,
                scan.Logs.Count + " log file(s), " + ByteFormat.Size(scan.LogBytes));
            // Scan warnings are kept for the manifest and also shown to the operator.
            foreach (SupportIssue w in scan.Warnings)
            {
                res.Warnings.Add(w);
                sink.Message(w.Code + " " + w.Message);
            }

            string finalPath = NextPath(outDir, now);
            // Everything is written under the .partial name; the final name only appears once the
            // archive is sealed.
            string partial = finalPath + ".partial";
            FileStream fs = null;
            ZipArchive zip = null;
            // Set once the rename succeeds; the finally block deletes the partial only while this
            // is still false.
            bool published = false;
            try
            {
                // FileShare.None keeps other processes from opening the file while it is being
                // written.
                fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                // With leaveOpen false, disposing the archive also closes the file stream.
                zip = new ZipArchive(fs, ZipArchiveMode.Create, false);
                // ZipOut carries progress reporting, cancellation, byte counting and the list of
                // added entries that the manifest reads later.
                var zo = new ZipOut(zip, sink, ct);

                // 2) system facts: system-info.txt, the scheduled tasks, ports and firewall.
                sw.Restart();
                // With SkipSystem set, the step is only reported as skipped, and its timing is
                // still recorded.
                if (!o.SkipSystem)
                {
                    sink.StepChanged(SupportStep.System, StepState.Running, "");
                    ct.ThrowIfCancellationRequested();
                    // A host component replaces the built-in system facts entirely with its own
                    // text and commands.
                    if (o.Host != null)
                    {
                        // The selected component adds its own system facts.
                        zo.AddText("system/system-info.txt", o.Host.SystemText(now));
                        foreach (SupportCmdSpec sc in o.Host.SystemCommands(o, scan, now))
                        {
                            ct.ThrowIfCancellationRequested();
                            CommandRecord sr = RunSpec(zo, runner, ct, sc, o, now);
                            res.Commands.Add(sr);
                            // Optional host commands that fail are still recorded in the manifest
                            // but raise no warning.
                            if (!sr.Ok && !sc.Optional)
                            {
                                AddCommandWarning(res, sink, sr);
                            }
                        }
                    }
                    else
                    {
                        // On the built-in path, both scheduled-task queries are redacted and their
                        // failures are recorded without a warning.
                        zo.AddText("system/system-info.txt", SupportSystemInfo.Build(now));
                        res.Commands.Add(RunToEntry(zo, runner, ct, "scheduled task Garsania Control self-update",
                            Path.Combine(Paths.System32, "schtasks.exe"),
                            Proc.Join(new[] { "/query", "/tn", "\\CALVEBEX\\Garsania Control self-update", "/v", "/fo", "LIST" }),
                            "system/self-update-task.txt", true, null, o.CommandTimeoutMs, 0, now));
                        res.Commands.Add(RunToEntry(zo, runner, ct, "scheduled task Garsania disk check",
                            Path.Combine(Paths.System32, "schtasks.exe"),
                            Proc.Join(new[] { "/query", "/tn", "\\CALVEBEX\\Garsania disk check", "/v", "/fo", "LIST" }),
                            "system/disk-check-task.txt", true, null, o.CommandTimeoutMs, 0, now));
                        // The Garsania ports, the firewall profiles, the port proxies and
                        // the HNS networks.
                        AddPortDiagnostics(zo, runner, ct, o, now, res);
                    }
                    sink.StepChanged(SupportStep.System, StepState.Done, "");
                }
                else
                {
                    sink.StepChanged(SupportStep.System, StepState.Skipped, "");
                }
                timings["systemMs"] = sw.ElapsedMilliseconds;

                // 3) docker diagnostics and the container logs.
                sw.Restart();
                // RunDocker reports its own step states and returns early when docker does not
                // answer.
                RunDocker(o, scan, zo, runner, sink, ct, res, now);
                timings["dockerMs"] = sw.ElapsedMilliseconds;

                // 4) Garsania logs.
                sw.Restart();
                sink.StepChanged(SupportStep.Logs, StepState.Running, "");
                {
                    long copied = 0;
                    int idx = 0, added = 0;
                    foreach (BundleFile f in scan.Logs)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Progress is reported before each file with the bytes copied so far, so
                        // the current file name shows while it is copied.
                        zo.Progress(SupportStep.Logs, copied, scan.LogBytes, idx, scan.Logs.Count, f.EntryName, true);
                        // AddFile advances copied through the ref argument and returns false when
                        // the file could not be read; such a file is not counted.
                        if (zo.AddFile(f, ref copied, scan.LogBytes, idx, scan.Logs.Count, SupportStep.Logs))
                        {
                            added++;
                        }
                        idx++;
                    }
                    // The closing report uses the planned total for both values, so progress ends
                    // at full even when some files were skipped.
                    zo.Progress(SupportStep.Logs, scan.LogBytes, scan.LogBytes, scan.Logs.Count, scan.Logs.Count, "", true);
                    sink.StepChanged(SupportStep.Logs, StepState.Done, added + " file(s)");
                    // FilesAdded sums log and config files only; command output and text entries
                    // are not counted.
                    res.FilesAdded += added;
                }
                timings["logsMs"] = sw.ElapsedMilliseconds;

                // 5) config — redacted.
                sw.Restart();
                sink.StepChanged(SupportStep.Config, StepState.Running, "");
                {
                    long copied = 0;
                    int idx = 0, added = 0;
                    foreach (BundleFile f in scan.Config)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (zo.AddFile(f, ref copied, scan.ConfigBytes, idx, scan.Config.Count, SupportStep.Config))
                        {
                            added++;
                        }
                        idx++;
                    }
                    sink.StepChanged(SupportStep.Config, StepState.Done, added + " file(s)");
                    res.FilesAdded += added;
                }
                timings["configMs"] = sw.ElapsedMilliseconds;

                // 6) manifest, then seal the archive and publish it with a rename.
                sw.Restart();
                sink.StepChanged(SupportStep.Finalize, StepState.Running, "");
                ct.ThrowIfCancellationRequested();

                // Read failures during copying and folders the scan could not open are combined
                // into one warning; for example, 2 locked files and 1 unreadable folder give "3
                // file(s) or folder(s)".
                int readSkipped = zo.ReadSkips.Count;
                if (readSkipped > 0 || scan.DirsUnreadable > 0)
                {
                    var w2 = new SupportIssue("GS-LOG-102",
                        (readSkipped + scan.DirsUnreadable) + " file(s) or folder(s) could not be read (locked, access denied or path too long); see bundle-manifest.json.");
                    res.Warnings.Add(w2);
                    sink.Message(w2.Code + " " + w2.Message);
                }
                res.SourceBytes = zo.SourceBytes;
                // Files the scan excluded are added to files that failed while being copied.
                res.FilesSkipped = scan.SkippedTotal + zo.ReadSkips.Count;

                timings["finalizeMs"] = 0L;
                // The total is taken before the manifest is built, so manifest writing and sealing
                // are not included.
                timings["totalMs"] = total.ElapsedMilliseconds;

                // The manifest is built last so it can include every warning, command record and
                // added entry gathered above.
                JObj manifest = BuildManifest(o, now, scan, zo, res, timings);
                res.ManifestJson = Json.Serialize(manifest, true);
                zo.AddText("bundle-manifest.json", res.ManifestJson);

                res.Entries = zo.Entries;
                // Disposing the archive writes its central directory. The rename must come after
                // this and after the stream is closed, or the published file would be unreadable
                // or still locked.
                zip.Dispose();
                // Clearing the reference keeps the finally block from disposing it a second time.
                zip = null;
                fs.Dispose();
                fs = null;

                // The target name was free when NextPath checked it; from here on the finished
                // bundle exists under its final name.
                File.Move(partial, finalPath);
                published = true;
                res.ZipPath = finalPath;
                // The reported size is that of the sealed, published file.
                res.ZipBytes = new FileInfo(finalPath).Length;

                // Rotation runs only after publishing and protects the new bundle, so it survives
                // even when keep is zero.
                Rotate(outDir, o.Keep, finalPath);
                sink.StepChanged(SupportStep.Finalize, StepState.Done, ByteFormat.Size(res.ZipBytes));
                res.Duration = total.Elapsed;
                return res;
            }
            catch (OperationCanceledException)
            {
                // The finally block below removes the partial, and the cancellation is then passed
                // on unchanged.
                sink.Message("Cancelled: the partial bundle is deleted.");
                throw;
            }
            catch (SupportException)
            {
                // Errors that already carry a support code pass through without wrapping.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is reported against the finalize step, whichever step it came
                // from, and wrapped as CollectionFailed with the original as the inner exception.
                sink.StepChanged(SupportStep.Finalize, StepState.Failed, e.Message);
                throw new SupportException(SupportErrors.CollectionFailed,
                    "The bundle could not be completed: " + e.Message, null, e);
            }
            finally
            {
                try
                {
                    // These disposals only take effect on failure paths, because the success path
                    // has already set both references to null.
                    if (zip != null)
                    {
                        zip.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
                catch
                {
                }
                if (!published)
                {
                    // Never leave a truncated ZIP behind. A previous bundle, if any, is untouched.
                    try
                    {
                        if (File.Exists(partial))
                        {
                            File.Delete(partial);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Turns the options, scan figures, copy results, command records and timings into one JSON
        /// object. The counts mix scan-time plans with copy-time results so a reader can compare
        /// the two.
        /// </summary>
        private static JObj BuildManifest(SupportOptions o, DateTime now, ScanResult scan,
            ZipOut zo, SupportBundleResult res, JObj timings)
        {
            var m = new JObj();
            m["tool"] = "garsania-support-bundle";
            m["toolVersion"] = o.ToolVersion;
            m["createdUtc"] = SupportUtil.Iso(now);
            m["machine"] = Environment.MachineName;

            var options = new JObj();
            options["days"] = (long)o.Days;
            options["maxBytes"] = o.MaxBytes;
            options["dockerTail"] = (long)o.DockerTail;
            options["dockerLogMaxBytes"] = o.DockerLogMaxBytes;
            // An empty or blank install folder is recorded as "(default)" rather than as an empty
            // string.
            options["installDir"] = string.IsNullOrWhiteSpace(o.InstallDir) ? "(default)" : o.InstallDir;
            options["maxConfigBytes"] = o.MaxConfigBytes;
            m["options"] = options;

            var roots = new List<object>();
            foreach (string r in scan.Roots)
            {
                roots.Add(r);
            }
            m["roots"] = roots;
            m["installRoot"] = scan.InstallRoot;
            m["composeFile"] = scan.ComposeFile;

            var counts = new JObj();
            counts["logFilesCollected"] = (long)scan.Logs.Count;
            counts["logBytesPlanned"] = scan.LogBytes;
            counts["logBytesCandidates"] = scan.CandidateBytes;
            counts["configFiles"] = (long)scan.Config.Count;
            counts["entriesInZip"] = (long)(zo.Entries + 1); // + the manifest itself
            counts["sourceBytesCopied"] = zo.SourceBytes;
            // This is the same total that CreateCore stores in FilesSkipped.
            counts["filesSkipped"] = (long)(scan.SkippedTotal + zo.ReadSkips.Count);
            counts["budgetExceeded"] = scan.BudgetExceeded;
            counts["filesVisited"] = (long)scan.Visited;
            m["counts"] = counts;

            var excluded = new JObj();
            excluded["archivesExcluded"] = (long)scan.ArchivesExcluded;
            excluded["olderThanWindow"] = (long)scan.OutsideWindow;
            excluded["reparsePointsNotFollowed"] = (long)scan.ReparseSkipped;
            excluded["foldersUnreadable"] = (long)scan.DirsUnreadable;
            m["excluded"] = excluded;

            var skippedList = new List<object>();
            // Scan skips come first, then read failures, and the combined list is cut at
            // MaxSkippedListed. filesSkipped still counts them all, so the list can be shorter
            // than that count.
            foreach (SkippedFile s in scan.Skipped.Concat(zo.ReadSkips).Take(ScanResult.MaxSkippedListed))
            {
                var j = new JObj();
                j["path"] = s.Path;
                j["reason"] = s.Reason;
                j["bytes"] = s.Length;
                skippedList.Add(j);
            }
            m["skipped"] = skippedList;
            // Recording the cap lets a reader tell a cut list from a complete one.
            m["skippedListedMax"] = (long)ScanResult.MaxSkippedListed;

            var warnings = new List<object>();
            // res.Warnings already holds the unreadable-files warning, which is added just before
            // this method is called.
            foreach (SupportIssue w in res.Warnings)
            {
                var j = new JObj();
                j["code"] = w.Code;
                j["message"] = w.Message;
                warnings.Add(j);
            }
            m["warnings"] = warnings;

            var cs = new List<object>();
            foreach (CommandRecord r in res.Commands)
            {
                var j = new JObj();
                j["name"] = r.Name;
                j["ok"] = r.Ok;
                j["exitCode"] = (long)r.ExitCode;
                j["timedOut"] = r.TimedOut;
                j["truncated"] = r.Truncated;
                j["ms"] = r.Ms;
                j["bytes"] = r.Bytes;
                j["entry"] = r.Entry;
                // The error field appears only for failed commands, because RunToEntry leaves
                // Error empty for successful ones.
                if (r.Error.Length > 0)
                {
                    j["error"] = r.Error;
                }
                cs.Add(j);
            }
            m["commands"] = cs;

            m["timings"] = timings;
            // The file list is copied before the manifest entry is added, so the manifest does not
            // list itself.
            m["files"] = new List<object>(zo.Added.Cast<object>());
            // This text only describes the redaction done elsewhere; it does not control it.
            m["redaction"] = "Config files, status.json / state.json, docker-compose config and installer logs: " +
                             "values of password / secret / token / key / credential entries and user:password@ in URLs " +
                             "are replaced with ***. Garsania logs and container logs are copied unchanged.";
            return m;
        }

        /// <summary>
        /// Resolves the executables and leading arguments, uses docker version to check that the
        /// engine answers, then runs the built-in queue, the host's docker commands, the stack
        /// commands and one logs command per container, each into its own entry.
        /// </summary>
        private static void RunDocker(SupportOptions o, ScanResult scan, ZipOut zo, ISupportProcessRunner runner,
            ISupportSink sink, CancellationToken ct, SupportBundleResult res, DateTime now)
        {
            sink.StepChanged(SupportStep.Docker, StepState.Running, "");

            // `docker compose` / `docker-compose` / `docker`: taken from the selected
            // component, or else looked up for the installer.
            string docker, compose;
            // When set, each ends with a space so it can be placed directly in front of a
            // subcommand.
            string dargs = "", cargs = ""; // extra arguments in front of the subcommands
            // This label only changes the names recorded in entries and the manifest, not what is
            // run.
            string composeFlavour = o.Host != null ? "docker compose" : "docker-compose";
            bool composeKnown = true;
            if (o.Host != null)
            {
                docker = o.Host.DockerExe() ?? "docker";
                string[] cmd = o.Host.ComposeCommand();
                // A null or empty compose command turns off the compose ps and config steps below.
                composeKnown = cmd != null && cmd.Length > 0;
                compose = composeKnown ? cmd[0] : "docker";
                if (composeKnown && cmd.Length > 1)
                {
                    // For a command of {"docker", "compose"} the executable is "docker" and cargs
                    // becomes "compose ".
                    cargs = Proc.Join(cmd.Skip(1).ToArray()) + " "; // e.g. "compose"
                }
                // A one-element command is a standalone compose binary, so the label switches to
                // the standalone form.
                if (composeKnown && cmd.Length == 1)
                {
                    composeFlavour = "docker-compose";
                }
                var engine = o.Host as ISupportEngineHost;
                string[] engineCmd = engine != null ? engine.EngineCommand() : null;
                // An engine host replaces the docker executable and its leading arguments, but not
                // the compose command chosen above.
                if (engineCmd != null && engineCmd.Length > 0)
                {
                    docker = engineCmd[0]; // e.g. "nerdctl"
                    if (engineCmd.Length > 1)
                    {
                        dargs = Proc.Join(engineCmd.Skip(1).ToArray()) + " ";
                    }
                }
            }
            else
            {
                // Without a host, both tools are looked up, and each falls back to its bare name
                // for the process runner to resolve.
                docker = Docker.Exe("docker") ?? "docker";
                compose = Docker.Exe("docker-compose") ?? "docker-compose";
            }

            // Shorthand for the built-in docker commands: the common timeout, no size cap and the
            // shared time.
            Func<string, string, string, string, bool, string, CommandRecord> run =
                (name, file, args, entry, redact, workDir) =>
                    RunToEntry(zo, runner, ct, name, file, args, entry, redact, workDir,
                        o.CommandTimeoutMs, 0, now);

            // `docker version` first: it proves docker is reachable before the
            // (slower) attempts below.
            CommandRecord ver = run("docker version", docker, dargs + "version", "docker/docker-version.txt", true, null);
            res.Commands.Add(ver);
            // When version fails, everything else in this step is skipped, including the container
            // list and logs; only the version entry and its record remain.
            if (!ver.Ok)
            {
                var w = new SupportIssue("GS-LOG-103",
                    "docker is not available or not answering (" + ver.Error + "); the other docker diagnostics and the container logs are skipped.");
                res.Warnings.Add(w);
                sink.Message(w.Code + " " + w.Message);
                sink.StepChanged(SupportStep.Docker, StepState.Skipped, "docker not available");
                return;
            }
            // Each tuple holds display name, executable, arguments, entry path, redaction flag and
            // working folder; every built-in entry here is redacted.
            var queue = new List<Tuple<string, string, string, string, bool, string>>
            {
                Tuple.Create("docker info", docker, dargs + "info", "docker/docker-info.txt", true, (string)null),
                Tuple.Create("docker ps -a --no-trunc", docker, dargs + "ps -a --no-trunc", "docker/docker-ps.txt", true, (string)null),
                Tuple.Create("docker images", docker, dargs + "images", "docker/docker-images.txt", true, (string)null),
                Tuple.Create("docker stats --no-stream", docker, dargs + "stats --no-stream", "docker/docker-stats.txt", true, (string)null)
            };

            // A docker-stack file is not run through compose here.
            bool swarmStack = scan.ComposeFile.Length > 0 &&
                              Path.GetFileName(scan.ComposeFile).StartsWith("docker-stack", StringComparison.OrdinalIgnoreCase);
            // Compose commands need a known compose file, a known compose command, and a file that
            // is not a stack file.
            if (scan.ComposeFile.Length > 0 && composeKnown && !swarmStack)
            {
                // Quoting keeps a path with spaces as one argument.
                string cf = Proc.Quote(scan.ComposeFile);
                // Both compose commands run with the install root as working folder.
                queue.Add(Tuple.Create(composeFlavour + " ps", compose, cargs + "-f " + cf + " ps", "docker/compose-ps.txt", true, scan.InstallRoot));
                queue.Add(Tuple.Create(composeFlavour + " config (redacted)", compose, cargs + "-f " + cf + " config", "docker/compose-config.txt", true, scan.InstallRoot));
            }

            // The containers, for the per-container logs.
            var containers = new List<string[]>(); // id, name, image, status
            // The list is parsed in memory and never written to the bundle. At most 500 lines are
            // kept, so at most 500 containers get their logs collected.
            Tuple<List<string>, CmdResult> list = RunCapture(runner, ct, docker,
                dargs + "ps -a --no-trunc --format \"{{.ID}}|{{.Names}}|{{.Image}}|{{.Status}}\"", o.CommandTimeoutMs, 500);
            foreach (string l in list.Item1)
            {
                // Splitting into at most four parts keeps any '|' in the status inside the last
                // field.
                string[] f = l.Split(new[] { '|' }, 4);
                // Lines without a name field or with an empty id are dropped.
                if (f.Length >= 2 && f[0].Trim().Length > 0)
                {
                    containers.Add(new[] { f[0].Trim(), f[1].Trim(), f.Length > 2 ? f[2].Trim() : "", f.Length > 3 ? f[3].Trim() : "" });
                }
            }
            // A failed listing is recorded with its reason but raises no warning, and no entry is
            // written for it; the container list may then be empty or partial.
            if (!list.Item2.Ok)
            {
                res.Commands.Add(new CommandRecord
                {
                    Name = "docker ps (container list)",
                    Command = "docker ps -a --format",
                    Ok = false,
                    ExitCode = list.Item2.ExitCode,
                    TimedOut = list.Item2.TimedOut,
                    Error = Failure(list.Item2)
                });
            }

            // The component's own docker commands.
            if (o.Host != null)
            {
                // The host receives the parsed container list, so it can add per-container
                // commands; an empty file in a spec means the resolved docker executable.
                foreach (SupportCmdSpec sc in o.Host.DockerCommands(scan, containers))
                {
                    // Only name, file, arguments, entry, redaction and working folder are carried
                    // over, so these run with the common timeout and no size cap.
                    queue.Add(Tuple.Create(sc.Name,
                        sc.File.Length > 0 ? sc.File : docker, sc.Args, sc.Entry, sc.Redact, sc.WorkDir));
                }
            }
            var stackHost = o.Host as ISupportStackHost;
            List<SupportCmdSpec> specs = stackHost != null
                ? stackHost.StackCommands(o, scan) : new List<SupportCmdSpec>();
            // This total drives the progress count across all three loops; docker version and the
            // container listing are not part of it.
            int totalCmd = queue.Count + specs.Count + containers.Count;
            int done = 0;
            foreach (Tuple<string, string, string, string, bool, string> q in queue)
            {
                ct.ThrowIfCancellationRequested();
                zo.Progress(SupportStep.Docker, 0, 0, done, totalCmd, q.Item1, true);
                CommandRecord rec = run(q.Item1, q.Item2, q.Item3, q.Item4, q.Item5, q.Item6);
                res.Commands.Add(rec);
                // Queue commands raise a warning only on failure, since they run without a size
                // cap.
                if (!rec.Ok)
                {
                    AddCommandWarning(res, sink, rec);
                }
                done++;
            }
            foreach (SupportCmdSpec sc in specs)
            {
                ct.ThrowIfCancellationRequested();
                zo.Progress(SupportStep.Docker, 0, 0, done, totalCmd, sc.Name, true);
                // The spec object itself is changed, so it keeps the resolved docker executable
                // afterwards.
                if (sc.File.Length == 0)
                {
                    sc.File = docker;
                }
                CommandRecord rec = RunSpec(zo, runner, ct, sc, o, now);
                res.Commands.Add(rec);
                // Stack commands keep their own timeout, cap and timeout note through RunSpec, and
                // a cut at the cap also raises a warning.
                if (!rec.Ok || rec.Truncated)
                {
                    AddCommandWarning(res, sink, rec);
                }
                done++;
            }

            // Container logs: docker logs --timestamps --since N days --tail M, streamed
            // into the entry, bounded by a size cap and a timeout (both recorded).
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] c in containers)
            {
                ct.ThrowIfCancellationRequested();
                zo.Progress(SupportStep.Docker, 0, 0, done, totalCmd, "logs of " + c[1], true);
                // A container without a name uses the first 12 characters of its id; an id shorter
                // than 12 is used whole.
                string name = SafeName(c[1].Length > 0 ? c[1] : c[0].Substring(0, Math.Min(12, c[0].Length)));
                int n = 2;
                // Names must be unique regardless of case: containers named "web" and "Web" give
                // web.log and Web-2.log, and a third gets a -3 name.
                while (!usedNames.Add(name))
                {
                    name = SafeName(c[1]) + "-" + n;
                    n++;
                }
                // These lines become comment lines at the top of the log entry, ahead of the
                // command's own output.
                string[] header =
                {
                    "Container: " + c[1],
                    "Container ID: " + c[0],
                    "Image: " + c[2],
                    "Status: " + c[3],
                    "Collected (UTC): " + SupportUtil.Iso(now),
                    "Options: --timestamps --since " + (o.Days * 24) + "h --tail " + o.DockerTail
                };
                // The window is given in hours, so 7 days become --since 168h. Container logs are
                // not redacted and use their own timeout and byte cap.
                CommandRecord rec = RunToEntry(zo, runner, ct, "docker logs " + c[1], docker,
                    dargs + "logs --timestamps --since " + (o.Days * 24) + "h --tail " + o.DockerTail + " " + c[0],
                    "docker/logs/" + name + ".log", false, null, o.DockerLogTimeoutMs, o.DockerLogMaxBytes, now, header);
                res.Commands.Add(rec);
                if (!rec.Ok || rec.Truncated)
                {
                    AddCommandWarning(res, sink, rec);
                }
                done++;
            }
            // The final report sets the count to the total, so progress ends at full.
            zo.Progress(SupportStep.Docker, 0, 0, totalCmd, totalCmd, "", true);
            sink.StepChanged(SupportStep.Docker, StepState.Done, containers.Count + " container(s)");
        }

        // A component command spec (SupportCmdSpec) rendered exactly like a built-in one.
        private static CommandRecord RunSpec(ZipOut zo, ISupportProcessRunner runner, CancellationToken ct,
            SupportCmdSpec spec, SupportOptions o, DateTime now)
        {
            // A spec timeout of zero or less falls back to the common command timeout; the spec's
            // byte cap and timeout note are passed through.
            return RunToEntry(zo, runner, ct, spec.Name, spec.File, spec.Args, spec.Entry,
                spec.Redact, spec.WorkDir,
                spec.TimeoutMs > 0 ? spec.TimeoutMs : o.CommandTimeoutMs, spec.MaxBytes, now, null, spec.TimeoutNote);
        }

        private static void AddCommandWarning(SupportBundleResult res, ISupportSink sink, CommandRecord rec)
        {
            // A truncated record gets the size-limit text even though it counts as OK; otherwise
            // the record's failure reason is used.
            var w = new SupportIssue("GS-LOG-104",
                rec.Name + (rec.Truncated ? " was cut at the size limit" : " failed: " + rec.Error));
            res.Warnings.Add(w);
            sink.Message(w.Code + " " + w.Message);
        }

        private static string Failure(CmdResult r)
        {
            // The checks are ordered: a start failure wins over a timeout, and a timeout over a
            // cancel. Only a process that ran to its end reports its exit code, with the stderr
            // tail appended when there is one, for example "exit 1 (no such container)".
            if (r.StartError != null)
            {
                return "could not start: " + r.StartError;
            }
            if (r.TimedOut)
            {
                return "timed out";
            }
            if (r.Cancelled)
            {
                return "cancelled";
            }
            return "exit " + r.ExitCode + (r.ErrTail.Length > 0 ? " (" + r.ErrTail + ")" : "");
        }

        // Runs a command and keeps its first lines — for parsing the result in memory
        // (`docker ps --format`), never for the bundle.
        private static Tuple<List<string>, CmdResult> RunCapture(ISupportProcessRunner runner,
            CancellationToken ct, string file, string args, int timeoutMs, int maxLines)
        {
            var lines = new List<string>();
            // Output flagged as error is ignored. Lines after the first maxLines are dropped, but
            // the process still runs to its end or its timeout.
            CmdResult r = runner.Run(new CmdSpec { File = file, Args = args, TimeoutMs = timeoutMs }, (l, e) =>
            {
                if (!e)
                {
                    // The lock guards the list in case the runner calls back from more than one
                    // thread.
                    lock (lines)
                    {
                        if (lines.Count < maxLines)
                        {
                            lines.Add(l);
                        }
                    }
                }
            }, ct);
            // A user cancel surfaces here as an exception rather than as a short list.
            ct.ThrowIfCancellationRequested();
            return Tuple.Create(lines, r);
        }

        // The Garsania listening ports in one bundle entry, plus the firewall/NAT facts
        // and the HNS snapshot. A failing port check records why it could not run.
        private static void AddPortDiagnostics(ZipOut zo, ISupportProcessRunner runner, CancellationToken ct,
            SupportOptions o, DateTime now, SupportBundleResult result)
        {
            try
            {
                // Uses the configured install folder, or the default one when none is set.
                string dir = !string.IsNullOrEmpty(o.InstallDir) ? o.InstallDir : Paths.DefaultInstallFolder;
                PortReport report = PortHealth.Measure(new SystemPortHost(null), dir, null);
                // The entry holds the readable lines first, then the same report as indented JSON.
                zo.AddText("system/ports.txt", string.Join("\r\n", report.TextLines().ToArray()) + "\r\n\r\n" +
                    Json.Serialize(report.ToJson(), true) + "\r\n");
            }
            catch (Exception e)
            {
                // A failing port check still produces the entry, with the reason, and the firewall
                // commands below still run.
                zo.AddText("system/ports.txt", "The port check failed: " + e.Message + "\r\n");
            }
            string netsh = Path.Combine(Paths.System32, "netsh.exe");
            result.Commands.Add(RunToEntry(zo, runner, ct, "firewall profiles",
                netsh, "advfirewall show allprofiles", "system/firewall-profiles.txt", true, null,
                o.CommandTimeoutMs, 0, now));
            result.Commands.Add(RunToEntry(zo, runner, ct, "port proxies",
                netsh, "interface portproxy show all", "system/portproxy.txt", true, null,
                o.CommandTimeoutMs, 0, now));
            string hnsDiag = Path.Combine(Paths.System32, "hnsdiag.exe");
            // hnsdiag runs only where the tool exists; when it is missing, no entry and no command
            // record are added.
            if (File.Exists(hnsDiag))
            {
                result.Commands.Add(RunToEntry(zo, runner, ct, "HNS networks and endpoints",
                    hnsDiag, "list all", "system/hnsdiag.txt", true, null, o.CommandTimeoutMs, 0, now));
            }
        }

        // Runs an executable, writes a header + stdout + stderr into an entry, and
        // records what happened. The output is STREAMED (line by line) through the
        // entry's optional redaction filter; `maxBytes` additionally caps the entry
        // (0 = unlimited) — used for container logs. When `timeoutNote` is given, a
        // timeout is expected and the note is written instead of a failure.
        private static CommandRecord RunToEntry(ZipOut zo, ISupportProcessRunner runner, CancellationToken ct,
            string name, string file, string args, string entry, bool redact, string workDir,
            int timeoutMs, long maxBytes, DateTime now, string[] header = null, string timeoutNote = "")
        {
            // The recorded command line is the executable followed by its arguments, with no
            // trailing space when there are none.
            var rec = new CommandRecord { Name = name, Command = file + (string.IsNullOrEmpty(args) ? "" : " " + args), Entry = entry };
            var sw = Stopwatch.StartNew();
            // A linked source lets the size cap stop only this command, while the outer token
            // still tells a user cancel apart from a cap.
            using (var limitCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The callback fires when the entry reaches maxBytes and cancels the running
                // process through the linked token.
                EntryText et = zo.OpenText(entry, redact ? new Redactor.LineFilter() : null, maxBytes, () =>
                {
                    limitCts.Cancel(); // this command hit ITS limit, not a user cancel
                });
                try
                {
                    // Raw lines bypass the redaction filter.
                    et.Raw("# " + name);
                    et.Raw("# command: " + rec.Command);
                    if (header != null)
                    {
                        foreach (string h in header)
                        {
                            et.Raw("# " + h);
                        }
                    }
                    et.Raw("# started (UTC): " + SupportUtil.Iso(DateTime.UtcNow));
                    et.Raw("");
                    // Standard output and error both go through the filter in the order they
                    // arrive.
                    CmdResult r = runner.Run(new CmdSpec { File = file, Args = args, WorkDir = workDir, TimeoutMs = timeoutMs }, (line, err) =>
                    {
                        et.Line(line);
                    }, limitCts.Token);
                    rec.ExitCode = r.ExitCode;
                    rec.TimedOut = r.TimedOut;
                    rec.Truncated = et.Truncated;
                    // Only the outer token counts as a user cancel; a cancel from the size cap
                    // does not.
                    bool userCancelled = ct.IsCancellationRequested;
                    // Without a cut or a note, a command is OK only when it started, did not time
                    // out, was not cancelled by the user and exited with 0.
                    rec.Ok = r.StartError == null && !r.TimedOut && !userCancelled && (r.ExitCode == 0 || et.Truncated);
                    if (et.Truncated)
                    {
                        rec.Ok = true; // a deliberate, recorded cut at the size limit
                    }
                    // A timeout counts as expected, and so as OK, only when a note is given, the
                    // process started and the user did not cancel.
                    bool expectedTimeout = !string.IsNullOrEmpty(timeoutNote) && r.TimedOut && r.StartError == null && !userCancelled;
                    if (expectedTimeout)
                    {
                        rec.Ok = true;
                    }
                    // For example, a process that exits with 2 and writes no stderr records "exit
                    // 2", and a timed-out one without a note records "timed out".
                    rec.Error = rec.Ok ? "" : Failure(r);
                    et.Raw("");
                    // Only one closing note is written: a truncation takes precedence over an
                    // expected timeout, which takes precedence over a failure.
                    if (et.Truncated)
                    {
                        et.Raw("# TRUNCATED: stopped after " + ByteFormat.Size(maxBytes) + " (docker logs size limit)");
                    }
                    else if (expectedTimeout)
                    {
                        et.Raw("# " + timeoutNote);
                    }
                    else if (!rec.Ok)
                    {
                        et.Raw("# FAILED: " + rec.Error);
                    }
                    et.Raw("# finished (UTC): " + SupportUtil.Iso(DateTime.UtcNow) + ", exit " + r.ExitCode +
                           ", " + sw.ElapsedMilliseconds + " ms, " + et.Lines + " line(s)");
                    rec.Bytes = et.Bytes;
                }
                finally
                {
                    // The entry is closed even when the runner throws, so the archive can still be
                    // sealed or disposed.
                    et.Dispose();
                }
                rec.Ms = sw.ElapsedMilliseconds;
            }
            // A user cancel is raised only after the entry is closed and the record is filled,
            // which leads CreateCore to delete the partial bundle.
            ct.ThrowIfCancellationRequested();
            return rec;
        }
    }
}
