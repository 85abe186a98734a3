/*
 * Sets up the Garsania install folder and collects support data. Kit checks a kit zip, then
 * extracts it in steps: it unpacks the zip into a staging folder, copies the Docker folder that
 * matches the Windows build over the install folder, copies the other top-level entries, and
 * removes the legacy control scripts. Containers turns on the Windows Containers feature through
 * dism and records the outcome, including a pending reboot, in the shared status. The other types
 * serve the support bundle. SupportProcessRunner runs one command and captures its output,
 * EntryText writes capped, optionally redacted text entries, and ZipOut names, stamps and streams
 * entries into the bundle archive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Garsania.Setup {

    /// <summary>
    /// Handles the kit archive: choosing a folder by Windows build, checking the kit before
    /// install, extracting it into the install folder and cleaning up legacy control files. It
    /// holds no state beyond its constant name lists.
    /// </summary>
    public static class Kit
    {
        /// <summary>Docker kit folder for Server 2022 and later.</summary>
        public const string Folder2022 = "garsania-docker-windows";

        /// <summary>Docker kit folder for Server 2019.</summary>
        public const string Folder2019 = "garsania-docker-windows-2019";

        /// <summary>Control-app file names from older versions that must not be copied into a current install.</summary>
        public static readonly string[] LegacyControlFiles = { "garsania.exe", "run.ps1", "stop.ps1", "update.ps1", "collect-logs.ps1" };

        /// <summary>The legacy PowerShell control scripts, removed once Garsania Control replaces them.</summary>
        public static readonly string[] LegacyControlScripts = { "run.ps1", "stop.ps1", "update.ps1", "collect-logs.ps1" };

        public static bool IsLegacyControlFile(string fileName)
        {
            // Only the file name part is compared, without regard to case, so a full path ending
            // in RUN.PS1 matches. A null name becomes "" and matches nothing.
            return LegacyControlFiles.Contains(Path.GetFileName(fileName ?? ""), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Whether the exe at this path is Garsania Control (its FileDescription is "Garsania Control").</summary>
        public static bool IsControlExe(string path)
        {
            // Any failure to read version info, such as a missing file or a bad path, counts as
            // not Garsania Control. The ordinal comparison makes the description check
            // case-sensitive.
            try { return string.Equals(FileVersionInfo.GetVersionInfo(path).FileDescription, "Garsania Control", StringComparison.Ordinal); }
            catch { return false; }
        }

        /// <summary>Logs a warning when the garsania.exe in the install folder is not Garsania Control.</summary>
        public static void WarnIfLegacyControlExe(string installFolder, Logger log)
        {
            string control = Path.Combine(installFolder, "garsania.exe");
            // A missing exe raises no warning. Only an existing exe whose description differs
            // does, and nothing is logged without a logger.
            if (log != null && File.Exists(control) && !IsControlExe(control))
            {
                log.Write("WARNING: " + control + " is not Garsania Control (an older control app was kept); " +
                          "repair the Garsania installation (msiexec /fa <the installer>) to replace it.");
            }
        }

        /// <summary>Removes the legacy control scripts left in the install folder.</summary>
        public static List<string> RemoveLegacyControlScripts(string installFolder, Logger log)
        {
            var removed = new List<string>();
            // Each script is handled on its own. A missing file is skipped and a failed delete is
            // logged as a warning, so the loop carries on. The returned list holds only the names
            // actually deleted.
            foreach (string script in LegacyControlScripts)
            {
                string path = Path.Combine(installFolder, script);
                try
                {
                    if (!File.Exists(path)) { continue; }
                    File.Delete(path);
                    removed.Add(script);
                    if (log != null) { log.Write("Removed the legacy control script " + path + " (replaced by garsania.exe)"); }
                }
                catch (Exception e) { if (log != null) { log.Write("WARNING: could not remove " + path + ": " + e.Message); } }
            }
            return removed;
        }

        /// <summary>Which Docker folder to install for this Windows build: the 2019 kit on Server 2019 whenever it ships one, the 2022 kit otherwise.</summary>
        public static string PickFolder(IEnumerable<string> topLevelNames, int build)
        {
            // Names match without regard to case and duplicates collapse, so the per-entry
            // prefixes passed in by Check may repeat freely.
            var set = new HashSet<string>(topLevelNames, StringComparer.OrdinalIgnoreCase);
            // Example: build 17000 with both folders present gives the 2019 kit. Build 20348 or
            // higher, or a kit without the 2019 folder, falls through to the 2022 kit. Null means
            // neither folder fits the build.
            if (set.Contains(Folder2019) && build < 20348) { return Folder2019; }
            if (set.Contains(Folder2022)) { return Folder2022; }
            return null;
        }

        /// <summary>
        /// Validates the kit archive: it must hold a Windows Docker folder for this build
        /// with a docker-compose file in it.
        /// </summary>
        public static bool Check(string zip, int build, out string folder, out string error)
        {
            // The outputs are set first, so the caller sees empty strings on every failure path,
            // including the caught exceptions below.
            folder = ""; error = "";
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    var top = new List<string>();
                    // Backslashes are changed to slashes, so archives written with Windows
                    // separators still give the same top folders and compose paths.
                    var names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                    foreach (string n in names)
                    {
                        // Only entries inside a folder count. For
                        // "garsania-docker-windows/docker-compose.yml" the part before the first
                        // slash is taken. A root file (index -1) or a name starting with a slash
                        // (index 0) adds nothing.
                        int i = n.IndexOf('/');
                        if (i > 0) { top.Add(n.Substring(0, i)); }
                    }
                    string pick = PickFolder(top, build);
                    if (pick == null)
                    {
                        error = "This kit has no Windows Docker folder for this server. " +
                                "Check that it is the Windows kit from your trial e-mail.";
                        return false;
                    }
                    // The compose file must sit directly in the picked folder. A docker-compose
                    // file in a deeper subfolder does not pass the check.
                    bool hasCompose = names.Any(n =>
                        string.Equals(n, pick + "/docker-compose.yml", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(n, pick + "/docker-compose.yaml", StringComparison.OrdinalIgnoreCase));
                    if (!hasCompose)
                    {
                        error = "This kit has no docker-compose file in " + pick + ".";
                        return false;
                    }
                    folder = pick;
                    return true;
                }
            }
            catch (InvalidDataException) { error = "This file is not a readable zip. Use the kit file as downloaded."; return false; }
            catch (IOException e) { error = "The kit file cannot be read: " + e.Message; return false; }
            catch (UnauthorizedAccessException e) { error = "The kit file cannot be read: " + e.Message; return false; }
        }

        /// <summary>
        /// Extracts the kit archive in the install folder. On failure writes a failed status
        /// with an error code and a hint, and returns 1.
        /// </summary>
        public static int Extract(string installFolder, string kitId)
        {
            // All later paths, including the zip, the staging folder and the copy targets, are
            // built from the normalized folder.
            installFolder = Paths.NormalizeFolder(installFolder);
            var log = new Logger(Path.Combine(Paths.SupportLogDir, "extract-kit.log"), "ps", true);
            string zip = Path.Combine(installFolder, "garsania-kit.zip");
            // ExtractZip moves this stage forward as it works. After a throw it names the last
            // step reached, which picks the error code and hint below.
            string stage = "KIT_EXTRACT_FAILED";
            try
            {
                ExtractZip(zip, installFolder, log, ref stage);
                // The zip is deleted only after a full extraction. A failed delete is ignored and
                // does not change the success result.
                try { File.Delete(zip); } catch { }
                log.Write("Kit extraction completed successfully");
                return 0;
            }
            catch (Exception ex)
            {
                log.Write("ERROR: " + ex.Message);
                // KIT_INVALID gives GS-RUN-021 and KIT_COPY_FAILED gives GS-RUN-022. Anything
                // else, including an unzip failure while the stage is still KIT_EXTRACT_FAILED,
                // gives GS-RUN-020.
                string code = stage == "KIT_INVALID" ? "GS-RUN-021" : stage == "KIT_COPY_FAILED" ? "GS-RUN-022" : "GS-RUN-020";
                string hint = stage == "KIT_INVALID"
                    ? "The kit has no Windows Docker folder; check that the kit ID belongs to a Windows kit."
                    : stage == "KIT_COPY_FAILED"
                        ? "Files could not be copied into the install folder; check free space and antivirus exclusions for the install folder."
                        : "The kit archive is damaged or incomplete; run the installer again. If it repeats, an antivirus may be quarantining files from the archive.";
                // Reporting is best effort. A failing status write or telemetry call is logged,
                // and the method still returns 1.
                try
                {
                    Status.Write(new StatusArgs
                    {
                        Phase = "phase1", Step = "extract-kit", Result = "Failed", LastExitCode = 1,
                        Message = "Kit extraction failed (" + stage + "): " + ex.Message,
                        Logs = Status.Logs("extractKit", log.FilePath),
                        ErrorCode = code, ErrorName = stage, Hint = hint,
                    });
                    Telemetry.MsiFailure(stage, code, kitId, log);
                }
                catch (Exception e) { log.Write("failure report error (ignored): " + e.Message); }
                return 1;
            }
        }

        public static void ExtractZip(string zip, string installFolder, Logger log, ref string stage)
        {
            // Passing build 0 makes the overload below read the build from Os.Build().
            ExtractZip(zip, installFolder, log, ref stage, 0);
        }

        /// <summary>A positive build overrides Os.Build().</summary>
        public static void ExtractZip(string zip, string installFolder, Logger log, ref string stage, int build)
        {
            // The staging folder sits inside the install folder. The extracted tree is inspected
            // there before anything is copied over the install files.
            string stageDir = Path.Combine(installFolder, "_kit_extract");
            log.Write("Starting kit extraction from " + zip);

            // Clean up any existing temporary extraction directory
            if (Directory.Exists(stageDir))
            {
                try
                {
                    // A staging folder left from an earlier run is removed so stale folders cannot
                    // be picked. If that delete fails, extraction goes on into what remains.
                    Directory.Delete(stageDir, true);
                }
                catch { }
            }

            Directory.CreateDirectory(stageDir);
            log.Write("Extracting kit archive to " + stageDir);
            // While unzipping, the stage keeps whatever value the caller passed in. From Extract
            // that is KIT_EXTRACT_FAILED, so unzip errors map to it.
            ZipUtil.ExtractOverwrite(zip, stageDir);
            log.Write("Kit archive extracted successfully");

            if (build <= 0) { build = Os.Build(); }
            log.Write("Windows build number: " + build.ToString());

            // The choice is made from the folders actually extracted, not from zip entry names.
            // First then maps it back to the folder's real casing on disk.
            var kitDirs = Directory.GetDirectories(stageDir).Select(Path.GetFileName).ToList();
            string picked = PickFolder(kitDirs, build);
            string dockerFolder = picked != null ? Path.Combine(stageDir, kitDirs.First(n => string.Equals(n, picked, StringComparison.OrdinalIgnoreCase))) : null;
            if (dockerFolder != null) { log.Write("Selected Docker folder" + (picked == Folder2019 ? " for Server 2019" : "") + ": " + dockerFolder); }

            // The stage is set before the check, so the throw below is reported as an invalid kit.
            stage = "KIT_INVALID";
            if (dockerFolder == null)
            {
                log.Write("ERROR: No suitable Windows Docker folder found in the kit");
                throw new InvalidDataException("No suitable Windows Docker folder found in the kit");
            }

            // Copy Docker folder
            stage = "KIT_COPY_FAILED";
            // From here on, any exception in either copy pass is reported as KIT_COPY_FAILED.
            log.Write("Copying Docker files from " + dockerFolder + " to " + installFolder);
            // The Docker folder's contents land directly in the install folder. Legacy control
            // files in its top level are left out.
            CopyContents(dockerFolder, installFolder, true, log);

            // Copy other kit folders
            log.Write("Copying shared kit files to " + installFolder);
            // Every Docker and Kubernetes kit folder is skipped in this pass, including the one
            // just copied, so only shared top-level files and folders remain.
            string[] skipFolders = { "garsania-docker", Folder2022, Folder2019, "garsania-kubernetes" };
            foreach (string dir in Directory.GetFileSystemEntries(stageDir))
            {
                string name = Path.GetFileName(dir);
                // Legacy control files are not copied: Garsania Control replaces them.
                if (!skipFolders.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    // Top-level files named like legacy control files are skipped. A folder with
                    // such a name is still copied.
                    if (!Directory.Exists(dir) && IsLegacyControlFile(name))
                    {
                        log.Write("Skipping " + name + " (Garsania Control replaces it)");
                        continue;
                    }
                    log.Write("Copying " + name + " to install folder");
                    if (Directory.Exists(dir))
                    {
                        // Folders keep their name under the install folder and are copied without
                        // the legacy-control filter. Top-level files overwrite any copies already
                        // there.
                        CopyContents(dir, Path.Combine(installFolder, name));
                    }
                    else
                    {
                        File.Copy(dir, Path.Combine(installFolder, name), true);
                    }
                }
            }

            // Cleanup runs after both copy passes. Scripts left from an older install are removed,
            // and an older garsania.exe that nothing overwrote is reported.
            RemoveLegacyControlScripts(installFolder, log);
            WarnIfLegacyControlExe(installFolder, log);

            log.Write("Cleaning up temporary extraction directory");
            // Staging cleanup is best effort. A leftover folder is deleted at the start of the
            // next extraction.
            try { Directory.Delete(stageDir, true); }
            catch { }
        }

        /// <summary>
        /// A plain copy with no legacy filter and no logging.
        /// </summary>
        public static void CopyContents(string from, string to) { CopyContents(from, to, false, null); }

        /// <summary>skipLegacyControl: leave legacy control files out of the target folder.</summary>
        public static void CopyContents(string from, string to, bool skipLegacyControl, Logger log)
        {
            // Creates the target if needed and overwrites files already there. Existing target
            // files that are not in the source are left in place.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                if (skipLegacyControl && IsLegacyControlFile(file))
                {
                    if (log != null) { log.Write("Skipping " + Path.GetFileName(file) + " (Garsania Control replaces it)"); }
                    continue;
                }
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            // Subfolders recurse through the two-argument form, so the legacy filter applies only
            // to files directly in the first folder.
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyContents(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

    }

    /// <summary>
    /// Reads and enables the Windows Containers feature with dism, recording progress and reboot
    /// state through Status.
    /// </summary>
    public static class Containers
    {
        /// <summary>Reads the Windows Containers feature state (e.g. "Enabled") via dism /Get-FeatureInfo;
        /// "" when no state line is found.</summary>
        public static string State(Logger log = null)
        {
            // The call has a five-minute timeout. /English keeps the State label the same across
            // system languages, so the regex below can find it.
            ProcResult r = Proc.Run(Path.Combine(Paths.System32, "dism.exe"), "/English /Online /Get-FeatureInfo /FeatureName:Containers", 300000, null, "native");
            foreach (string line in r.StdOut)
            {
                // The first State line wins. For example, "State : Enable Pending" yields "Enable
                // Pending", trimmed at both ends.
                Match m = Regex.Match(line, @"^\s*State\s*:\s*(.+?)\s*$");
                if (m.Success) { return m.Groups[1].Value; }
            }
            // Output is logged only when no state line was found, to show why the caller gets an
            // empty state.
            if (log != null) { log.Write("dism Get-FeatureInfo exit " + r.ExitCode + ": " + r.OutText); }
            return "";
        }

        /// <summary>Phase 1 of the install flow: enables the Windows Containers feature.</summary>
        public static int Install()
        {
            Paths.EnsureDirs();
            var log = new Logger(Paths.Log("install-containers.log"), "ps", true);
            try
            {
                // Phase 1 is marked in progress before any dism call. A crash after this point
                // leaves an InProgress record rather than none.
                Status.Write(new StatusArgs { Phase = "phase1", Step = "start", Result = "InProgress", Message = "Phase 1 started (Containers feature)." });
                log.Write("Starting Windows Containers installation check...");

                string state = State(log);
                log.Write("Feature state: " + (state.Length > 0 ? state : "unknown"));

                // These are exact, case-sensitive matches against the English dism state names.
                // Any other value, including empty, leads to an install attempt.
                if (state == "Enabled")
                {
                    return Complete(false, 0, "Containers already installed; no reboot needed.", log);
                }
                if (state == "Enable Pending")
                {
                    return Complete(true, 3010, "Containers install already pending a reboot.", log);
                }

                log.Write("Installing Containers feature...");
                // The call may run up to one hour. /NoRestart leaves the reboot to the caller, who
                // learns of it through the pending state.
                ProcResult r = Proc.Run(Path.Combine(Paths.System32, "dism.exe"), "/English /Online /Enable-Feature /FeatureName:Containers /All /NoRestart /Quiet", 3600000, log, "dism");
                log.Write("dism Enable-Feature exit " + r.ExitCode);

                // Reboot exit codes are checked before the non-zero test, so they count as success
                // with a reboot pending.
                if (Status.IsRebootCode(r.ExitCode))
                {
                    return Complete(true, 3010, "Containers installed; reboot required (3010 treated as success-pending-reboot).", log);
                }
                if (r.ExitCode != 0)
                {
                    throw new InvalidOperationException("dism /Enable-Feature Containers failed: exit " + r.ExitCode);
                }

                // A zero exit is confirmed by reading the state again. A pending state still means
                // a reboot, and anything other than Enabled is a failure.
                string stateAfter = State(log);
                log.Write("Feature state after install: " + stateAfter);
                if (stateAfter == "Enable Pending")
                {
                    return Complete(true, 3010, "Containers installed; reboot required (3010 treated as success-pending-reboot).", log);
                }
                if (stateAfter != "Enabled")
                {
                    throw new InvalidOperationException("Containers feature state after install: " + (stateAfter.Length > 0 ? stateAfter : "unknown"));
                }

                return Complete(false, 0, "Containers installed; no reboot needed.", log);
            }
            catch (Exception e)
            {
                // Every failure ends here and returns 1 after a best-effort failed status, whether
                // it came from dism or from a status write inside Complete.
                log.Write("ERROR: " + e.Message);
                try
                {
                    Status.Write(new StatusArgs
                    {
                        Phase = "phase1", Step = "install-containers", Result = "Failed", LastExitCode = 1,
                        Message = e.Message, Logs = Status.Logs("installContainers", log.FilePath)
                    });
                }
                catch (Exception e2) { log.Write("status write failed: " + e2.Message); }
                return 1;
            }
        }

        /// <summary>
        /// Every success path comes through here and returns 0, even when a reboot is pending. The
        /// reboot shows in the saved state, in RebootPending and in LastExitCode (3010 when
        /// pending, 0 otherwise). The request time is saved only when a reboot is pending and is
        /// set to null otherwise.
        /// </summary>
        private static int Complete(bool rebootPending, long code, string message, Logger log)
        {
            Status.SaveState("rebootPending", rebootPending, "rebootRequestedUtc", rebootPending ? Utc.Now() : null);
            Status.Write(new StatusArgs
            {
                Phase = "phase1", Step = "install-containers", Result = "InProgress",
                LastExitCode = code, RebootPending = rebootPending,
                Message = message, Logs = Status.Logs("installContainers", log.FilePath)
            });
            log.Write(message);
            return 0;
        }
    }

    /// <summary>One command for the support bundle: executable, raw argument string, working folder and timeout.</summary>
    public sealed class CmdSpec
    {
        /// <summary>
        /// The executable path or name, handed to ProcessStartInfo as given.
        /// </summary>
        public string File = "";
        /// <summary>Raw argument string (ProcessStartInfo.Arguments); empty for most support commands.</summary>
        public string Args = "";
        public string WorkDir;            // null/"" → keep the current directory
        public int TimeoutMs = 60000;     // ≤0 → wait unbounded
    }

    /// <summary>Why a command ended without its own exit code (StartError ≠ null: it never began).</summary>
    public sealed class CmdResult
    {
        /// <summary>
        /// Stays -1 unless the process finished within its timeout and was not cancelled.
        /// </summary>
        public int ExitCode = -1;
        public string StartError;   // the process could not be started
        public bool TimedOut;
        public bool Cancelled;
        public string ErrTail = "";   // last stderr lines, for the log line

        /// <summary>
        /// True only for a run that started, finished, was not cancelled and exited with 0. A
        /// timeout or cancel leaves ExitCode at -1, whatever the process returned.
        /// </summary>
        public bool Ok
        {
            get { return StartError == null && !TimedOut && !Cancelled && ExitCode == 0; }
        }
    }

    /// <summary>Runs one command for the bundle: redirected stdout/stderr, below-normal priority, stopped
    /// on timeout/cancel, never opens a console window.</summary>
    public sealed class SupportProcessRunner : ISupportProcessRunner
    {
        /// <summary>
        /// Each output line goes to onLine as it arrives, with true for stderr. The callback runs
        /// on event threads, and its exceptions are swallowed so one bad line cannot stop the
        /// reading.
        /// </summary>
        public CmdResult Run(CmdSpec spec, Action<string, bool> onLine, CancellationToken ct)
        {
            var result = new CmdResult();
            var psi = new ProcessStartInfo(spec.File, spec.Args ?? "")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,   // closed immediately: nothing ever waits for console input
                CreateNoWindow = true,
                // Output is decoded as UTF-8.
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (!string.IsNullOrEmpty(spec.WorkDir)) { psi.WorkingDirectory = spec.WorkDir; }
            // Holds the last stderr lines. It is shared by the stderr handler and the final
            // snapshot, hence the locks.
            var tail = new Queue<string>();
            // Do not launch a child the user already cancelled
            try
            {
                // A token already cancelled before start returns Cancelled without creating a
                // process.
                if (ct.IsCancellationRequested) { result.Cancelled = true; return result; }
                using (var process = new Process { StartInfo = psi })
            {
                process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) { return; }
                    try { onLine(e.Data, false); } catch { }
                };
                process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) { return; }
                    // At most five lines are kept: each new line pushes out the oldest once the
                    // queue holds more than five.
                    lock (tail) { tail.Enqueue(e.Data); while (tail.Count > 5) { tail.Dequeue(); } }
                    try { onLine(e.Data, true); } catch { }
                };

                process.Start();
                // Setting the priority can fail, for example if the process has already exited.
                // The run then continues at normal priority.
                try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                try { process.StandardInput.Close(); } catch { }
                // The process is attached before the wait starts and detached in the finally
                // block, whatever the outcome.
                var tracked = new ProcControl();
                tracked.Attach(process);
                try
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Cancellation calls tracked.Cancel while the wait is running. The
                    // registration is disposed once the wait ends, so a later cancel does nothing
                    // here.
                    using (ct.Register(tracked.Cancel))
                    {
                        // A timeout of 0 or less waits int.MaxValue milliseconds, about 24.8 days.
                        if (!process.WaitForExit(spec.TimeoutMs <= 0 ? int.MaxValue : spec.TimeoutMs))
                        {
                            result.TimedOut = true;
                            tracked.Cancel();
                            try
                            {
                                // After a timeout the process gets five seconds to end following
                                // the cancel, then it is killed and given five more. Errors here
                                // are ignored, and the result keeps TimedOut.
                                if (!process.WaitForExit(5000))
                                {
                                    process.Kill();
                                    process.WaitForExit(5000);
                                }
                            }
                            catch { }
                            return result;
                        }
                        // A wait that ended because of cancellation is reported as Cancelled
                        // rather than with an exit code.
                        if (ct.IsCancellationRequested)
                        {
                            result.Cancelled = true;
                            try { process.WaitForExit(3000); } catch { }
                            return result;
                        }
                        // The parameterless wait follows the timed one so the redirected output is
                        // fully drained before the exit code is read.
                        process.WaitForExit();
                        result.ExitCode = process.ExitCode;
                    }
                }
                finally
                {
                    tracked.Detach();
                    // Assigned under the same lock the stderr handler uses, so the final snapshot
                    // cannot miss a straggling DataReceived event.
                    lock (tail) { result.ErrTail = string.Join(" | ", tail); }
                }
            }
            }
            catch (Exception e) { result.StartError = e.Message; }
            return result;
        }
    }

    public sealed class CommandRecord
    {
        /// <summary>
        /// A plain record with no logic. ExitCode starts at -1, as in CmdResult.
        /// </summary>
        public string Name = "", Command = "", Entry = "", Error = "";
        public int ExitCode = -1;
        public bool Ok, TimedOut, Truncated;
        public long Ms, Bytes;
    }

    public sealed class SupportBundleResult
    {
        /// <summary>
        /// A plain result holder. Its lists start empty rather than null.
        /// </summary>
        public string ZipPath = "";
        public long ZipBytes, SourceBytes;
        public int FilesAdded, FilesSkipped, Entries;
        public List<SupportIssue> Warnings = new List<SupportIssue>();
        public List<CommandRecord> Commands = new List<CommandRecord>();
        public string ManifestJson = "";
        public ScanResult Scan;
        public TimeSpan Duration;
    }

    /// <summary>Line-oriented entry writer shared by the commands: redaction filter, UTF-8 no BOM,
    /// per-entry size cap with an optional callback when the cap is reached.</summary>
    internal sealed class EntryText : IDisposable
    {
        private readonly StreamWriter _w;
        private readonly Redactor.LineFilter _filter;    // null: lines are written as they are
        private readonly long _max;
        private readonly Action _onLimit;
        private bool _closed;
        private readonly object _lock = new object();
        public long Bytes, Lines;
        public bool Truncated;

        public EntryText(Stream s, Redactor.LineFilter filter, long max, Action onLimit)
        {
            // Uses a 64 KiB buffer and no byte order mark. The writer owns the entry stream and
            // closes it in Dispose.
            _w = new StreamWriter(s, new UTF8Encoding(false), 65536);
            // A cap of 0 or less means no cap.
            _filter = filter; _max = max <= 0 ? long.MaxValue : max; _onLimit = onLimit;
        }

        public void Line(string line)
        {
            // The lock serializes writers on different threads, such as stdout and stderr handlers
            // feeding the same entry.
            lock (_lock)
            {
                // Nothing is written after the cap is reached
                if (_closed || Truncated) { return; }
                string outLine = _filter != null ? _filter.Apply(line) : line;
                _w.Write(outLine); _w.Write('\n');
                // Counts characters of the filtered line plus the newline. The line that crosses
                // the cap is still written whole, and later lines are dropped. Example: with a cap
                // of 10, a 6-character line brings the count to 7, a second brings it to 14, which
                // is over 10. Both are kept and Truncated is set.
                Bytes += outLine.Length + 1; Lines++;
                if (Bytes > _max)
                {
                    Truncated = true;
                    // The callback runs once, inside the lock, and its exceptions are ignored.
                    if (_onLimit != null) { try { _onLimit(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Raw bypasses the filter, the counters and the cap, so it can still append lines after
        /// truncation.
        /// </summary>
        public void Raw(string line)
        {
            lock (_lock)
            {
                if (_closed) { return; }
                _w.Write(line); _w.Write('\n');
            }
        }

        /// <summary>
        /// Later calls and later writes do nothing once the entry is closed.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_closed) { return; }
                _closed = true;
                _w.Dispose();
            }
        }
    }

    internal sealed class ZipOut
    {
        /// <summary>
        /// Every entry goes through NewEntry, which makes the name unique, stamps it and counts it.
        /// Added keeps at most 5000 file records, and ReadSkips lists files that could not be read
        /// fully.
        /// </summary>
        public readonly ZipArchive Zip;
        public readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<SkippedFile> ReadSkips = new List<SkippedFile>();
        public readonly List<JObj> Added = new List<JObj>();
        public int Entries;
        public long SourceBytes;
        private readonly CancellationToken _ct;
        private readonly ISupportSink _sink;
        // Progress ticks are throttled by time
        private readonly Stopwatch _tick = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -1000 lets the first unforced tick through at once.
        /// </summary>
        private long _lastTick = -1000;

        public ZipOut(ZipArchive zip, ISupportSink sink, CancellationToken ct) { Zip = zip; _sink = sink; _ct = ct; }

        /// <summary>ZIP timestamps are local DOS time: clamp out-of-range modifiedUtc to 1981-2106.</summary>
        public static DateTimeOffset Stamp(DateTime utc)
        {
            if (utc.Year < 1981) { utc = new DateTime(1981, 1, 1, 0, 0, 0, DateTimeKind.Utc); }
            if (utc.Year > 2106) { utc = new DateTime(2106, 1, 1, 0, 0, 0, DateTimeKind.Utc); }
            // The time is converted to local because ZIP stores local DOS time. A default DateTime
            // (year 1) is raised to the lower bound first.
            return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());
        }

        private string Unique(string name)
        {
            // Names compare without regard to case. A repeat gets ~2, ~3 and so on before the
            // extension: a second "app.log" becomes "app~2.log", and a name without an extension
            // simply gets the suffix.
            if (Names.Add(name)) { return name; }
            string ext = Path.GetExtension(name);
            string stem = name.Substring(0, name.Length - ext.Length);
            for (int i = 2; ; i++)
            {
                string cand = stem + "~" + i + ext;
                if (Names.Add(cand)) { return cand; }
            }
        }

        public ZipArchiveEntry NewEntry(string name, CompressionLevel level, DateTime? mtimeUtc = null)
        {
            ZipArchiveEntry e = Zip.CreateEntry(Unique(name), level);
            // Without a modified time, the entry is stamped with the current time.
            e.LastWriteTime = Stamp(mtimeUtc ?? DateTime.UtcNow);
            Entries++;
            return e;
        }

        public void AddText(string name, string text)
        {
            // The entry is opened, written and closed here, so it is complete when this returns. A
            // ZipArchive in create mode allows only one open entry at a time.
            using (Stream s = NewEntry(name, CompressionLevel.Fastest).Open())
            using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false))) { w.Write(text); }
        }

        public EntryText OpenText(string name, Redactor.LineFilter filter, long max, Action onLimit)
        {
            // The caller owns the returned writer and must dispose it before creating another
            // entry, since the entry stream stays open until then.
            return new EntryText(NewEntry(name, CompressionLevel.Fastest).Open(), filter, max, onLimit);
        }

        /// <summary>Throttled progress tick: at most one per 150 ms unless forced.</summary>
        public void Progress(SupportStep step, long done, long total, int doneFiles, int totalFiles, string item, bool force)
        {
            // Example: unforced ticks at 0, 100 and 160 ms send the first and the last. Force
            // always sends and restarts the 150 ms window.
            if (!force && _tick.ElapsedMilliseconds - _lastTick < 150) { return; }
            _lastTick = _tick.ElapsedMilliseconds;
            _sink.Progress(SupportProgress.Bytes(step, done, total, doneFiles, totalFiles, item, true));
        }

        /// <summary>Streams a file into its entry with the redaction pass fused into the copy.
        /// FileShare.Delete alongside Read/Write so files still held open by their writers can be read.</summary>
        public bool AddFile(BundleFile f, ref long done, long total, int doneFiles, int totalFiles, SupportStep step)
        {
            FileStream fs;
            // A file that cannot be opened is recorded as skipped, no entry is created, and the
            // method returns false.
            try { fs = new FileStream(f.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 80 * 1024, FileOptions.SequentialScan); }
            catch (Exception e) { ReadSkips.Add(new SkippedFile { Path = f.FullPath, Reason = "cannot be opened: " + e.Message, Length = f.Length }); return false; }
            using (fs)
            {
                // The length is fixed at open time. Bytes a writer appends afterwards are not
                // copied.
                long length = fs.Length;
                // Gzip files are stored without compression, since compressing them again gains
                // little.
                CompressionLevel level = f.EntryName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                    ? CompressionLevel.NoCompression      // already gzip: stored
                    : CompressionLevel.Fastest;
                long written = 0;
                bool readError = false;
                ZipArchiveEntry entry = NewEntry(f.EntryName, level, f.MtimeUtc);
                using (Stream entryStream = entry.Open())
                {
                    if (f.Redact == RedactMode.None)
                    {
                        byte[] buf = new byte[80 * 1024];
                        // The raw copy stops at the opened length, at end of data, or on a read
                        // error, which leaves a partial entry. Cancellation throws between chunks.
                        while (written < length)
                        {
                            _ct.ThrowIfCancellationRequested();
                            int n;
                            try { n = fs.Read(buf, 0, (int)Math.Min(buf.Length, length - written)); }
                            catch (IOException) { readError = true; break; }
                            if (n <= 0) { break; }
                            entryStream.Write(buf, 0, n);
                            written += n;
                            done += n;
                            Progress(step, done, total, doneFiles, totalFiles, f.EntryName, false);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Reader and writer both leave their streams open, and the outer
                            // usings close them. The reader honours a byte order mark and
                            // otherwise reads UTF-8.
                            using (StreamReader r = new StreamReader(fs, new UTF8Encoding(false), true, 65536, true))
                            using (StreamWriter w = new StreamWriter(entryStream, new UTF8Encoding(false), 65536, true))
                            {
                                // Full redaction rewrites the whole file; otherwise lines are redacted as they stream
                                if (f.Redact == RedactMode.Full) { w.Write(Redactor.ForFile(f.FullPath, r.ReadToEnd())); }
                                else { written = Redactor.Stream(r, w); }
                            }
                        }
                        catch (IOException e) when (!(e is PathTooLongException)) { readError = true; }
                        // Redacted files advance progress by their listed length in one step,
                        // since the redacted output size differs from the input.
                        done += f.Length;
                        // Clamps written at 0 in case Redactor.Stream returns a negative value. In
                        // Full mode it stays 0, so SourceBytes gains nothing for those files.
                        written = Math.Max(written, 0);
                    }
                }
                SourceBytes += written;
                JObj rec = new JObj();
                rec["entry"] = EntryNameOf(entry); rec["source"] = f.FullPath;
                // The manifest byte count is the listed source length for redacted files and the
                // copied byte count otherwise.
                rec["bytes"] = f.Redact != RedactMode.None ? f.Length : written;
                rec["modifiedUtc"] = SupportUtil.Iso(f.MtimeUtc);
                if (f.Redact != RedactMode.None) { rec["redacted"] = true; }
                // A read error keeps the entry but marks it partial. The file is also listed among
                // the skips, with the number of bytes copied so far.
                if (readError)
                {
                    rec["partial"] = true;
                    ReadSkips.Add(new SkippedFile { Path = f.FullPath, Reason = "read error after " + written + " bytes (the entry is partial)", Length = f.Length });
                }
                // Records beyond 5000 are dropped from the list, but the file is still added to
                // the archive and counted in Entries and SourceBytes.
                if (Added.Count < 5000) { Added.Add(rec); }
                return true;
            }
        }

        private static string EntryNameOf(ZipArchiveEntry e)
        {
            return e.FullName;
        }
    }
}
