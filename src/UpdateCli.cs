/*
 * Runs the update command line: it parses the arguments, sends each mode to a handler, and turns
 * the handler's result or a thrown update error into console text and an exit code. Apply puts a
 * confirmation callback on the options; the update flow calls it with the plan, and the
 * acknowledgements gathered there flow into the final report. Support types in the same namespace
 * provide the state paths, an exclusive run lock, and in-place file writes that stay visible
 * through bind mounts. They also provide timestamped compose backups with rotation and restore,
 * and the Docker/Compose adapter the update flow runs against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Garsania.Setup
{
    public static class UpdateCli
    {
        /// <summary>
        /// Default cap on how many tags --versions prints; with --all, 0 is passed instead of this
        /// number.
        /// </summary>
        const int VersionsShown = 40;

        // The console program: ^C is caught (a killed process can leave Compose mid-way) and the log goes to
        // the update log.
        public static int RunConsole(string[] args)
        {
            var ctx = new UpdateCliContext();
            // Only Linux gets a host set here; elsewhere the context keeps the host it was
            // constructed with.
            if (Platform.IsLinux) ctx.Host = new LinuxHost();
            // A failure to create the support log folder is ignored so the command still runs; the
            // logger is pointed at the update log regardless.
            try { Directory.CreateDirectory(Paths.SupportLogDir); } catch { }
            ctx.Log = new Logger(UpdatePaths.UpdateLog, "iso");
            ctx.Ctl = new ProcControl();
            // Setting e.Cancel keeps the process alive after ^C, so the run stops through
            // ProcControl instead of being killed; the finally removes the handler so it does not
            // outlive this call.
            ConsoleCancelEventHandler onBreak = (s, e) => { e.Cancel = true; ctx.Ctl.Cancel(); };
            Console.CancelKeyPress += onBreak;
            try { return Run(args, ctx); }
            finally { Console.CancelKeyPress -= onBreak; }
        }

        /// <summary>
        /// Shared entry point that returns an exit code instead of throwing for
        /// UpdateMaintenanceException and UpdateException, printing their error text and hint.
        /// Other exception types are not caught here.
        /// </summary>
        public static int Run(string[] args, UpdateCliContext ctx)
        {
            TextWriter output = ctx.Out;
            UpdateArgs a = UpdateArgsParser.Parse(args);
            // No mode and no parse error means no command was given, so usage is printed and the
            // run counts as successful with exit 0.
            if (a.Mode == UpdateMode.None && a.Error.Length == 0)
            {
                output.WriteLine(UpdateText.Usage());
                return 0;
            }
            if (a.Error.Length > 0)
            {
                output.WriteLine(UpdateText.ErrorText(UpdateErrors.BadArguments, a.Error));
                output.WriteLine(UpdateText.Usage());
                return UpdateErrors.BadArguments.Exit;
            }
            // Callers that enter through Run directly may have no logger; a temp-folder log is
            // used so every handler below has one.
            if (ctx.Log == null) ctx.Log = new Logger(Path.Combine(Path.GetTempPath(), "garsania-update.log"), "iso");
            try
            {
                switch (a.Mode)
                {
                    case UpdateMode.List: return List(a, ctx);
                    case UpdateMode.Pins: return Pins(a, ctx);
                    case UpdateMode.Services: return Services(a, ctx);
                    case UpdateMode.Versions: return Versions(a, ctx);
                    case UpdateMode.Unpin: return Unpin(a, ctx);
                    // Plan and the default case both go to Apply; the true flag marks a dry run.
                    case UpdateMode.Plan: return Apply(a, ctx, true);
                    default: return Apply(a, ctx, false);
                }
            }
            catch (UpdateMaintenanceException m)
            {
                // Unlike the general update error below, a maintenance error always prints the
                // 'Nothing was changed' line with its hint appended, even when that hint is empty.
                output.WriteLine(UpdateText.ErrorText(m.Error, m.Message));
                output.WriteLine("Nothing was changed. " + m.Hint);
                return m.Error.Exit;
            }
            catch (UpdateException ex)
            {
                output.WriteLine(UpdateText.ErrorText(ex.Error, ex.Message));
                if (ex.Hint.Length > 0) output.WriteLine("What to try: " + ex.Hint);
                return ex.Error.Exit;
            }
        }

        /// <summary>
        /// Without a package path this prints the online listing. With one, it resolves that
        /// package against the installed stack and prints the file name, format, size, image refs
        /// and the plan from the installed version.
        /// </summary>
        static int List(UpdateArgs a, UpdateCliContext ctx)
        {
            TextWriter output = ctx.Out;
            if (a.Options.PackagePath.Length > 0)
            {
                InstalledStack stack = InstalledStack.Locate(a.Options.InstallFolder, ctx.Host.WindowsBuild());
                UpdateResolution r = UpdateFlow.ResolveFor(stack, a.Options, ctx.Log, ctx.Host, ctx.Http, null);
                output.WriteLine("Package:    " + r.Package.FileName + " (format " + r.Package.FormatVersion + ", " +
                                 ByteFormat.Size(r.Package.FileSize) + ")");
                output.WriteLine("Images:     " + string.Join(", ", r.Package.Refs));
                foreach (string l in UpdateText.PlanLines(r.Plan, stack.Version))
                    output.WriteLine(l);
                return 0;
            }
            var listing = UpdateFlow.List(a.Options, ctx.Log, ctx.Host, ctx.Http, true);
            foreach (string l in UpdateText.ListingLines(listing)) output.WriteLine(l);
            return 0;
        }

        /// <summary>
        /// Returns null instead of throwing when no installation is found, so Unpin gets null
        /// rather than an error.
        /// </summary>
        static InstalledStack TryLocate(UpdateArgs a, UpdateCliContext ctx)
        {
            try { return InstalledStack.Locate(a.Options.InstallFolder, ctx.Host.WindowsBuild()); }
            catch (UpdateException) { return null; }
        }

        /// <summary>
        /// Shows a pin's stored timestamp in local time as yyyy-MM-dd HH:mm; RoundtripKind keeps a
        /// UTC marker so ToLocalTime converts correctly, and a value that does not parse is printed
        /// exactly as stored.
        /// </summary>
        static string Since(PinEntry p)
        {
            DateTime dt;
            return DateTime.TryParse(p.PinnedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt)
                ? dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                : p.PinnedAt;
        }

        static int Pins(UpdateArgs a, UpdateCliContext ctx)
        {
            TextWriter output = ctx.Out;
            List<PinEntry> all = AdvancedUpdate.Pins(a.Options.Pins);
            if (all.Count == 0) { output.WriteLine("Nothing is pinned."); return 0; }
            output.WriteLine("Pinned (an update leaves these services where they are; garsania update --unpin <service>|all removes a pin):");
            // The empty case returned above, so Max never sees an empty list; the column is as
            // wide as the longest service name but never narrower than the 7-character 'Service'
            // header, e.g. names of length 4 and 12 give 12.
            int w = Math.Max(7, all.Max(p => p.Service.Length));
            output.WriteLine("  " + "Service".PadRight(w) + "  " + "Version".PadRight(22) + "Pinned at         By");
            foreach (PinEntry p in all)
                output.WriteLine("  " + p.Service.PadRight(w) + "  " + p.Version.PadRight(22) + Since(p).PadRight(18) + p.PinnedBy);
            return 0;
        }

        static int Services(UpdateArgs a, UpdateCliContext ctx)
        {
            TextWriter output = ctx.Out;
            foreach (string line in ServiceLines(AdvancedUpdate.Overview(
                InstalledStack.Locate(a.Options.InstallFolder, ctx.Host.WindowsBuild()),
                a.Options.Channel, ctx.Http, ctx.Log, a.Options.Pins)))
                output.WriteLine(line);
            return 0;
        }

        /// <summary>
        /// Builds the services overview as a list of lines, so the table can be produced without a
        /// console: installed version and folder, an optional recommended Core Hub version, an
        /// optional catalog note, a padded table of rows and one line per stale pin.
        /// </summary>
        public static List<string> ServiceLines(AdvancedOverview ov)
        {
            var o = new List<string>();
            o.Add("Installed:  Garsania " + ov.Installed.Version + (ov.Installed.Variant.Length > 0 ? " (" + ov.Installed.Variant + ")" : "") + " in " + ov.Installed.InstallFolder);
            if (ov.Recommended.Length > 0) o.Add("Recommended Core Hub: " + ov.Recommended + " (newest GA)");
            if (ov.CatalogError.Length > 0)
                o.Add("Note: the catalog could not be fully read (" + ov.CatalogError + "); what is installed and pinned is shown without the latest versions.");
            // Max throws on an empty sequence, so an empty overview falls back to the header
            // widths; 7 and 9 are the lengths of 'Service' and 'Installed', which keeps the
            // headers aligned with the data.
            int w = Math.Max(7, ov.Rows.Count == 0 ? 7 : ov.Rows.Max(r => r.Service.Length));
            int iw = Math.Max(9, ov.Rows.Count == 0 ? 9 : ov.Rows.Max(r => r.InstalledVersion.Length));
            o.Add("  " + "Service".PadRight(w) + "  " + "Kind".PadRight(11) + "  " + "Installed".PadRight(iw) + "  " + "Pinned".PadRight(14) + "  Latest");
            foreach (ServiceRow r in ov.Rows)
                o.Add("  " + r.Service.PadRight(w) + "  " + r.KindText.PadRight(11) + "  " + r.InstalledVersion.PadRight(iw) + "  " +
                      (r.Pinned ? r.Pin.Version : "-").PadRight(14) + "  " + (r.Latest.Length > 0 ? PinText.VersionOfTag(r.Latest) : "") +
                      (r.Note.Length > 0 ? "  [" + r.Note + "]" : ""));
            // Pins for services the compose file no longer lists are reported separately, each
            // with the unpin command that clears it.
            foreach (PinEntry stale in ov.StalePins)
                o.Add("  Pinned but not in the compose file: " + stale.Service + " " + stale.Version + " (garsania update --unpin " + stale.Service + " removes it)");
            return o;
        }

        static int Versions(UpdateArgs a, UpdateCliContext ctx)
        {
            TextWriter output = ctx.Out;
            InstalledStack stack = InstalledStack.Locate(a.Options.InstallFolder, ctx.Host.WindowsBuild());
            ComposeImage svc = UpdateResolver.FindServiceImage(stack, a.VersionsOf, true);
            // The list's Hidden count reports how many tags the limit left out; it drives the '...
            // and N older versions' line below.
            ServiceTagList list = AdvancedUpdate.Tags(stack, a.VersionsOf, a.Options.Channel, ctx.Http, ctx.Log,
                a.Options.Pins, a.All ? 0 : VersionsShown);
            output.WriteLine(svc.Service + " (" + svc.NormalRepo + "), installed " + (svc.Tag.Length > 0 ? svc.Tag : "?") +
                             ". Versions that can be pinned, newest first:");
            if (list.Count == 0) output.WriteLine("  none found");
            foreach (ServiceTag t in list)
            {
                var marks = new List<string>();
                if (t.Installed) marks.Add("installed");
                if (t.Pinned) marks.Add("pinned");
                if (t.Latest) marks.Add("latest");
                // A note of 'pinned' would repeat the mark added just above, so only other notes
                // are appended.
                if (t.Note.Length > 0 && t.Note != "pinned") marks.Add(t.Note);
                output.WriteLine("  " + t.Tag + (marks.Count > 0 ? "   <- " + string.Join(", ", marks) : ""));
            }
            if (list.Hidden > 0) output.WriteLine("  ... and " + list.Hidden + " older versions (garsania update --versions " + a.VersionsOf + " --all lists them all)");
            if (list.Note.Length > 0) output.WriteLine(list.Note);
            // The extra hint about unreleased builds is printed only when the service's repository
            // maps to the Core Hub name.
            if (ImageClassifier.SolrotixName(svc.Repo) == "garsania-core-hub")
                output.WriteLine("The released Core Hub versions come from api.backoffice.example. A build that is not released (beta, alpha) can be pinned by its version too (for example 2.3.0.1.65607f29d2); Docker Hub must have its image.");
            return 0;
        }

        static int Unpin(UpdateArgs a, UpdateCliContext ctx)
        {
            TextWriter output = ctx.Out;
            // TryLocate may pass null when no installation is found; an empty list of removed pins
            // prints 'Nothing was pinned.' and still exits 0.
            List<PinEntry> removed = AdvancedUpdate.Unpin(TryLocate(a, ctx), a.UnpinWhat, a.Options.Pins);
            if (removed.Count == 0) { output.WriteLine("Nothing was pinned."); return 0; }
            foreach (PinEntry p in removed)
                output.WriteLine("Unpinned " + p.Service + " (was " + p.Version + ").");
            output.WriteLine("No image was changed. The next update moves " + (removed.Count == 1 ? "it" : "them") + " like the other services.");
            return 0;
        }

        /// <summary>
        /// Runs or plans an update through UpdateFlow.Execute, with dry selecting planning. It may
        /// first ask for a channel warning, then installs o.Confirm, which prints the plan and
        /// decides whether to go on. Acknowledgements given in that callback are kept in o.Acks and
        /// handed to Report.
        /// </summary>
        static int Apply(UpdateArgs a, UpdateCliContext ctx, bool dry)
        {
            TextWriter output = ctx.Out;
            UpdateOptions o = a.Options;

            // A package path means an offline update from a file, and the channel warning below is
            // skipped for it.
            bool offline = o.PackagePath.Length > 0;
            // The double channel confirmation is asked only for a real online run with no explicit
            // target, a channel other than ga and no --yes. Any answer other than yes to either
            // question cancels with exit 0; every channel other than beta gets the alpha wording.
            if (!dry && !offline && o.Target == null && o.Channel != "ga" && !a.Yes)
            {
                output.WriteLine("WARNING: switching to the " + o.Channel.ToUpperInvariant() + " channel. " +
                    (o.Channel == "beta"
                        ? "Beta versions may contain bugs and are not recommended for production use."
                        : "Alpha versions are experimental and may be unstable."));
                if (!Ask(ctx, "Proceed with the " + o.Channel.ToUpperInvariant() + " channel? (yes/no)") ||
                    !Ask(ctx, "Confirm again - use the " + o.Channel.ToUpperInvariant() + " channel? (yes/no)"))
                {
                    output.WriteLine("Update cancelled.");
                    return 0;
                }
            }

            o.Confirm = (UpdatePlan plan) =>
            {
                // The plan is printed together with the acks held so far.
                foreach (string l in UpdateText.PlanLines(plan, plan.From, o.Acks))
                    output.WriteLine(l);
                PinInfo pin = plan.Pin;
                // When the plan carries a persisted pin, its prompts replace the single general
                // question below; that question is not asked in this case.
                if (pin != null && pin.Persist)
                {
                    foreach (PinPrompt p in pin.Prompts)
                    {
                        // A prompt is skipped only when all of its ack bits are already set: with
                        // Acks holding A|B, a prompt needing A passes, but one needing A|C is
                        // asked.
                        if ((o.Acks & p.Ack) == p.Ack) continue;
                        // With --yes the callback approves at the first prompt not yet
                        // acknowledged and returns without adding that prompt's ack to o.Acks.
                        if (a.Yes) return true;
                        output.WriteLine();
                        output.WriteLine(p.Title);
                        output.WriteLine(p.Text);
                        // A no to any prompt rejects the plan; a yes records the prompt's ack, so
                        // later prompts and the final report see it.
                        if (!Ask(ctx, "Do you want to proceed? (yes/no)")) return false;
                        o.Acks |= p.Ack;
                    }
                    return true;
                }
                // Without a persisted pin, --yes approves directly; otherwise a single yes/no
                // question decides.
                return a.Yes || Ask(ctx, "Do you want to proceed? (yes/no)");
            };

            UpdateOutcome outcome = UpdateFlow.Execute(o, new ConsoleUpdateSink(output, offline), ctx.Ctl, ctx.Log, ctx.Host, ctx.Http, null);
            // o.Acks is read after Execute returns, so it includes every prompt answered yes
            // during the run.
            return Report(outcome, ctx, dry, o.Acks);
        }

        /// <summary>
        /// Only an answer of 'yes', trimmed and in any letter case, counts as consent; 'y', an
        /// empty line, end of input (null) or a read that throws all count as no.
        /// </summary>
        static bool Ask(UpdateCliContext ctx, string question)
        {
            ctx.Out.WriteLine(question);
            string ans = null;
            try { ans = ctx.ReadLine(); } catch { }
            return string.Equals((ans ?? "").Trim(), "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints an outcome according to its kind and returns the outcome's own ExitCode, so the
        /// flow chooses the exit status, not this method. have is the set of acks used when a
        /// planned outcome's plan lines are printed.
        /// </summary>
        static int Report(UpdateOutcome o, UpdateCliContext ctx, bool dry, PinAck have = PinAck.None)
        {
            TextWriter output = ctx.Out;
            switch (o.Kind)
            {
                case UpdateKind.Planned:
                    foreach (string l in UpdateText.PlanLines(o.Plan, o.From, have)) output.WriteLine(l);
                    output.WriteLine(o.Message);
                    break;
                case UpdateKind.Succeeded:
                    output.WriteLine(o.Message);
                    // Of all warnings, only the two texts about Core Hub's one-way data migration
                    // are printed, and only on an exact match; any other warning text is not
                    // shown.
                    foreach (string w in o.Warnings.Where(x =>
                        x == "Core Hub migrates its database when it starts with a newer version, and that migration is one-way. If the update is rolled back, only the images and the compose file are restored; Core Hub keeps its own .bak copies of its data. Back up the data folder first if you need to be able to return to the old version." ||
                        x == "Core Hub goes back to an older version. Its data migration is one-way: data written by the newer version may not be readable by the older one, and Core Hub may not start. Core Hub's data folder is copied to the update backup folder first; restoring that copy is the only way back to the data as it is now."))
                        output.WriteLine("Note: " + w);
                    // Each backup line is printed only when the outcome names a folder.
                    if (o.BackupDir.Length > 0) output.WriteLine("Backup of the previous compose file and .env: " + o.BackupDir);
                    if (o.DataBackupDir.Length > 0)
                        output.WriteLine("Backup of Core Hub's data folder: " + o.DataBackupDir +
                                         " (to go back to that data: stop Garsania, copy the folders in it back over the data folder, start Garsania)");
                    break;
                case UpdateKind.UpToDate:
                case UpdateKind.Cancelled:
                    output.WriteLine(o.Message);
                    break;
                case UpdateKind.Maintenance:
                    output.WriteLine(UpdateText.ErrorText(o.Error, o.Message));
                    output.WriteLine("Nothing was changed. " + o.Hint);
                    break;
                // Every other kind, RolledBack included, is reported as a failure; a missing Error
                // falls back to UpdateErrors.Unexpected, and the log path is added so the details
                // can be found.
                default:
                    output.WriteLine(UpdateText.ErrorText(o.Error ?? UpdateErrors.Unexpected, o.Message));
                    if (o.Kind == UpdateKind.RolledBack) output.WriteLine("The previous configuration was restored.");
                    if (o.Hint.Length > 0) output.WriteLine("What to try: " + o.Hint);
                    foreach (string w in o.Warnings.Where(x =>
                        x == "Core Hub migrates its database when it starts with a newer version, and that migration is one-way. If the update is rolled back, only the images and the compose file are restored; Core Hub keeps its own .bak copies of its data. Back up the data folder first if you need to be able to return to the old version." ||
                        x == "Core Hub goes back to an older version. Its data migration is one-way: data written by the newer version may not be readable by the older one, and Core Hub may not start. Core Hub's data folder is copied to the update backup folder first; restoring that copy is the only way back to the data as it is now."))
                        output.WriteLine("Note: " + w);
                    if (o.BackupDir.Length > 0) output.WriteLine("Backup: " + o.BackupDir);
                    if (o.DataBackupDir.Length > 0) output.WriteLine("Backup of Core Hub's data folder: " + o.DataBackupDir);
                    if (ctx.Log != null) output.WriteLine("Log: " + ctx.Log.FilePath);
                    break;
            }
            return o.ExitCode;
        }
    }

    // ---------------------------------------------------------------- update support
    public static class UpdatePaths
    {
        /// <summary>
        /// Root of the update state: an override folder gets a garsania-data subfolder, Linux uses
        /// the state directory, and other platforms use a folder under ProgramData. LockFile,
        /// BackupsDir and PinsFile all derive from it.
        /// </summary>
        public static string Root
        {
            get
            {
                return Paths.RootOverride != null
                    ? Path.Combine(Paths.RootOverride, "garsania-data")
                    : (Platform.IsLinux ? Paths.LinuxStateDir : Path.Combine(Paths.ProgramData, @"SOLROTIX17\Garsania"));
            }
        }
        public static string LockFile { get { return Path.Combine(Root, "update.lock"); } }
        public static string BackupsDir { get { return Path.Combine(Root, "backups"); } }
        public static string PinsFile { get { return Path.Combine(Root, "pins.json"); } }
        public static IEnumerable<string> PinsReadFiles
        {
            get
            {
                // Only a non-root Linux run without a root override gets one fixed system path as
                // an extra pins file to read; every other case yields an empty array.
                if (!Platform.IsLinux || Paths.RootOverride != null || Platform.IsRoot) return new string[0];
                return new[] { "/var/lib/garsania/pins.json" };
            }
        }
        /// <summary>
        /// The stage folder goes under the cache folder and the update log under the support log
        /// folder, not under Root.
        /// </summary>
        public static string StageDir { get { return Path.Combine(Paths.CacheDir, "update-stage"); } }
        public static string UpdateLog { get { return Path.Combine(Paths.SupportLogDir, "update.log"); } }
    }

    // An exclusive file lock for the duration of a run - a second run on the same installation does not start.
    // The pid and start time are written into it, so an operator looking for the holder can tell who has it.
    public sealed class UpdateLock : IDisposable
    {
        /// <summary>
        /// The held handle; Dispose sets it to null, so a second Dispose does nothing.
        /// </summary>
        FileStream _fs;
        readonly string _path;
        UpdateLock(FileStream fs, string path) { _fs = fs; _path = path; }

        /// <summary>
        /// FileShare.None makes a second open of the same file fail with IOException; that failure,
        /// or missing access, returns null, meaning the lock was not obtained.
        /// </summary>
        public static UpdateLock TryAcquire(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                try
                {
                    // SetLength(0) first drops an earlier holder's text before the new pid and
                    // start time are written; if writing fails, the lock is still returned because
                    // the open handle is what holds it.
                    fs.SetLength(0);
                    byte[] content = System.Text.Encoding.UTF8.GetBytes(
                        "pid=" + System.Diagnostics.Process.GetCurrentProcess().Id +
                        ";started=" + DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                    fs.Write(content, 0, content.Length); fs.Flush();
                }
                catch { }
                return new UpdateLock(fs, path);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Closes the handle before deleting the file, so the delete happens only after the lock is
        /// released; failures of either step are ignored.
        /// </summary>
        public void Dispose()
        {
            FileStream fs = _fs; _fs = null;
            if (fs == null) return;
            try { fs.Dispose(); } catch { }
            try { File.Delete(_path); } catch { }
        }
    }

    // Writes the file IN PLACE: a bind mount is the file's inode, so truncating the existing file is visible
    // inside the container, and renaming a new file over it is not.
    public static class InPlaceFile
    {
        /// <summary>
        /// OpenOrCreate does not truncate, so the new bytes overwrite from the start and SetLength
        /// cuts any leftover tail: an old 100-byte file written with 60 bytes ends at 60 bytes. The
        /// wide FileShare lets the write go ahead while others hold the file open.
        /// </summary>
        public static void WriteAllBytes(string path, byte[] bytes)
        {
            using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.SetLength(bytes.Length);
                fs.Flush();
            }
        }

        public static void WriteAllText(string path, string text, System.Text.Encoding encoding)
        {
            // The encoding's preamble, such as a byte-order mark for encodings that emit one, is
            // written ahead of the text bytes.
            byte[] pre = encoding.GetPreamble(), body = encoding.GetBytes(text);
            var b = new byte[pre.Length + body.Length];
            Buffer.BlockCopy(pre, 0, b, 0, pre.Length);
            Buffer.BlockCopy(body, 0, b, pre.Length, body.Length);
            WriteAllBytes(path, b);
        }

        /// <summary>
        /// Reads the whole source into memory, then writes it over the target in place.
        /// </summary>
        public static void CopyOver(string from, string to)
        {
            WriteAllBytes(to, File.ReadAllBytes(from));
        }
    }

    /// <summary>
    /// Keeps copies of the compose file, its .env and the proxy files in timestamped folders under
    /// a root, and provides rotation and restore for them.
    /// </summary>
    public static class UpdateBackups
    {
        /// <summary>
        /// Rotation leaves Keep backup folders, except that the newest KeepDataBackups folders
        /// holding a core-hub-data copy are never deleted by it, so more than Keep can remain.
        /// </summary>
        public const int Keep = 5;
        public const int KeepDataBackups = 2;
        public const string ProxyDir = "proxy";
        /// <summary>
        /// Paths relative to the proxy folder beside the compose file; Create copies them and
        /// Restore writes them back.
        /// </summary>
        public static readonly string[] ProxyFiles = { "traefik.yml", "certs.yml" };

        public static string Create(string root, DateTime now, string composeFile, GsVersion from, GsVersion to)
        {
            Directory.CreateDirectory(root);
            if (Platform.IsLinux) Platform.Chmod(root, 448);
            // The name is built from the local time passed in; a second backup in the same second
            // gets -1, -2 and so on, which DirName also accepts.
            string name = now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string dir = Path.Combine(root, name);
            for (int i = 1; Directory.Exists(dir); i++)
                dir = Path.Combine(root, name + "-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dir);
            // The compose file is required, and File.Copy throws if it is missing; .env and proxy
            // files are copied only if they exist, and backup.json records which ones were taken.
            File.Copy(composeFile, Path.Combine(dir, Path.GetFileName(composeFile)), true);
            string env = Path.Combine(Path.GetDirectoryName(composeFile), ".env");
            bool hasEnv = File.Exists(env);
            if (hasEnv) File.Copy(env, Path.Combine(dir, ".env"), true);
            var proxyFiles = new List<object>();
            foreach (string file in ProxyFiles)
            {
                string src = Path.Combine(Path.GetDirectoryName(composeFile), ProxyDir, file);
                if (File.Exists(src))
                {
                    Directory.CreateDirectory(Path.Combine(dir, ProxyDir));
                    File.Copy(src, Path.Combine(dir, ProxyDir, file), true);
                    proxyFiles.Add("proxy/" + file);
                }
            }
            var json = new JObj();
            json["createdUtc"] = Utc.Now();
            json["composeFile"] = composeFile;
            json["composeName"] = Path.GetFileName(composeFile);
            json["hasEnv"] = hasEnv;
            json["proxyFiles"] = proxyFiles;
            json["from"] = from != null ? from.ToString() : null;
            json["to"] = to != null ? to.ToString() : null;
            File.WriteAllText(Path.Combine(dir, "backup.json"), Json.Serialize(json, true),
                new System.Text.UTF8Encoding(false));
            // Rotation runs after the new folder exists, so the new backup counts among the Keep
            // that remain.
            Rotate(root, Keep);
            return dir;
        }

        /// <summary>
        /// Only names of the form yyyyMMdd-HHmmss with an optional -n suffix are treated as
        /// backups; other folders in the root are never listed or rotated.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex DirName =
            new System.Text.RegularExpressions.Regex(@"^\d{8}-\d{6}(-\d+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public static List<string> List(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return new List<string>();
                // An ordinal sort of these fixed-width timestamp names puts the oldest first, and
                // a suffixed name sorts right after its unsuffixed one.
                return Directory.GetDirectories(root).Where(d => DirName.IsMatch(Path.GetFileName(d))).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).ToList();
            }
            catch { return new List<string>(); }
        }

        public static void Rotate(string root, int keep)
        {
            List<string> all = List(root);
            List<string> withData = all.Where(d => Directory.Exists(Path.Combine(d, "core-hub-data"))).ToList();
            // Skip keeps the last KeepDataBackups entries of withData, the newest folders with a
            // data copy; with 3 such folders and KeepDataBackups 2, the oldest of them is not
            // protected.
            var keepData = new HashSet<string>(withData.Skip(Math.Max(0, withData.Count - KeepDataBackups)), StringComparer.Ordinal);
            // Only the oldest all.Count - keep folders are visited: with 8 folders and keep 5,
            // indexes 0 to 2. A protected folder is skipped, not replaced by a newer one, and a
            // folder that fails to delete stays.
            for (int i = 0; i < all.Count - keep; i++)
            {
                if (keepData.Contains(all[i])) continue;
                try { Directory.Delete(all[i], true); } catch { }
            }
        }

        /// <summary>
        /// Throws FileNotFoundException before touching anything if the backup lacks the compose
        /// file. Otherwise the compose file and .env are copied back in place, so bind-mounted
        /// files change inside running containers.
        /// </summary>
        public static void Restore(string backupDir, string composeFile)
        {
            string src = Path.Combine(backupDir, Path.GetFileName(composeFile));
            if (!File.Exists(src)) throw new FileNotFoundException("The backup has no " + Path.GetFileName(composeFile) + ": " + backupDir);
            InPlaceFile.CopyOver(src, composeFile);
            string env = Path.Combine(backupDir, ".env");
            if (File.Exists(env)) InPlaceFile.CopyOver(env, Path.Combine(Path.GetDirectoryName(composeFile), ".env"));
            foreach (string file in ProxyFiles)
            {
                string saved = Path.Combine(backupDir, ProxyDir, file);
                if (File.Exists(saved))
                {
                    string target = Path.Combine(Path.GetDirectoryName(composeFile), ProxyDir, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Proxy files are written with File.WriteAllBytes rather than InPlaceFile; a
                    // .env or proxy file missing from the backup leaves the current one as it is.
                    File.WriteAllBytes(target, File.ReadAllBytes(saved));
                }
            }
        }
    }

    public sealed class RunningContainer
    {
        /// <summary>
        /// Every field starts as an empty string, so a partly filled row has no nulls.
        /// </summary>
        public string Name = "", Image = "", State = "", Service = "", Health = "", Id = "";
    }

    // One adapter for everything the update feature does against Docker and Compose.
    public sealed class SystemUpdateHost : IUpdateHost, IVolumeHost, IStackProbe, IKitNetworkHost
    {
        /// <summary>
        /// True on every platform except Linux.
        /// </summary>
        public bool ManagesKitNetwork { get { return !Platform.IsLinux; } }

        /// <summary>
        /// Returns null rather than a failed result when the docker executable is not found, so
        /// callers must handle both.
        /// </summary>
        public ProcResult RunDocker(System.Collections.Generic.IList<string> args)
        {
            string docker = Docker.Exe("docker");
            return docker == null ? null : Proc.Run(docker, Proc.Join(args.ToArray()));
        }

        public List<StackContainer> StackContainers(string installFolder)
        {
            string docker = Docker.Exe("docker");
            if (docker == null) return null;
            // The probe gets a runner that returns the output lines, or null for a non-zero exit,
            // so a failing docker call reads as no data rather than as output.
            return new DockerStackProbe(args =>
            {
                ProcResult r = Proc.Run(docker, Proc.Join(args.ToArray()));
                return r.ExitCode != 0 ? null : r.StdOut;
            }).StackContainers(installFolder);
        }

        public string VolumeMountpoint(string name)
        {
            string docker = Docker.Exe("docker");
            if (docker == null) return null;
            // Returns the first non-blank trimmed output line, or null when docker is missing, the
            // inspect fails or nothing is printed.
            ProcResult r = Proc.Run(docker, Proc.Join("volume", "inspect", "--format", "{{.Mountpoint}}", name));
            if (r.ExitCode != 0) return null;
            return r.StdOut.Select(l => (l ?? "").Trim()).FirstOrDefault(l => l.Length > 0);
        }

        public bool DockerRunning() { return Docker.ServiceRunning(); }
        public string ComposeExe() { return Docker.Exe("docker-compose"); }
        public string DockerDataRoot() { return Docker.DataRoot(); }
        public int WindowsBuild() { return Os.Build(); }
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
        public DateTime Now { get { return DateTime.Now; } }
        public void Sleep(int ms) { Thread.Sleep(ms); }

        /// <summary>
        /// -1 means the free space could not be determined, for example when the path's root cannot
        /// be resolved.
        /// </summary>
        public long FreeBytes(string path)
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; }
            catch { return -1; }
        }

        public ProcResult Compose(System.Collections.Generic.IList<string> args, string workDir,
            System.Collections.Generic.IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl)
        {
            string exe = ComposeExe();
            // A missing compose executable comes back as a result with StartError set, not as an
            // exception.
            if (exe == null) return new ProcResult { StartError = "docker-compose was not found" };
            return Proc.Run(exe, Proc.Join(args.ToArray()), -1, null, "compose", false, env, workDir, onLine, ctl);
        }

        public List<RunningContainer> Containers()
        {
            string docker = Docker.Exe("docker");
            if (docker == null) return new List<RunningContainer>();
            // Each output line holds name, image, state and labels separated by |, which
            // UpdateFlow.ParseContainers splits; a missing docker or a failing ps gives an empty
            // list, not null.
            ProcResult r = Proc.Run(docker, Proc.Join("ps", "--format", "{{.Names}}|{{.Image}}|{{.State}}|{{.Labels}}"));
            if (r.ExitCode != 0) return new List<RunningContainer>();
            return UpdateFlow.ParseContainers(r.StdOut);
        }

        public List<string> LoadArchive(Stream entry, string name, PackageFileInfo decl, Logger log, ProcControl ctl, Action onChunk)
        {
            string docker = Docker.Exe("docker");
            // Unlike the other members, a missing docker here throws OfflineException with
            // ImageLoadFailed instead of returning an empty or null result.
            if (docker == null) throw new OfflineException(OfflineErrors.ImageLoadFailed, "docker.exe was not found.", null, null);
            return OfflineFlow.LoadArchive(docker, entry, name, decl, log, ctl, onChunk);
        }
    }
}
