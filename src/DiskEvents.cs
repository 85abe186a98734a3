/*
 * Turns the outcome objects of update, support collection, start/stop and port-fix runs into one
 * result model, and runs the low-disk check together with its scheduled task. The From factories
 * fill the title, subtitle, code, message, hint, note, rows and folder, and CopyText and CardText
 * render that model as text. DiskCheck.Run measures the drives and reads the level saved in the
 * state file. It then asks DiskEvents.For which event the change calls for, and writes that event
 * through an IDiskAlertSink. It saves the new level only when no event was due or the event was
 * written. DiskCheckTask registers or deletes the scheduled task that starts this check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Garsania.Setup
{
    /// <summary>
    /// The shared content of the result dialogues and pages: title, subtitle, code,
    /// message, hint, note, extra rows and the log and folder to open.  The clipboard
    /// text is one plain block so it can be pasted into a support ticket.
    /// </summary>
    public sealed class ResultModel
    {
        /// <summary>
        /// Shown as the note after a successful update whose warnings contain DowngradeWarning; it
        /// is chosen ahead of MigrationNote when both warnings are present.
        /// </summary>
        public const string DowngradeNote = "Core Hub went back to an older version. Its data migration is one-way, so data written by the newer version may not be readable. The copy of Core Hub's data folder made before the change is in the backup folder.";
        /// <summary>
        /// Shown after a successful update whose warnings contain MigrationWarning but not
        /// DowngradeWarning, and appended to the rollback note when the undone update carried
        /// MigrationWarning.
        /// </summary>
        public const string MigrationNote = "Core Hub migrates its database when it starts with a newer version, and the migration is one-way: you cannot go back to the previous version.";

        /// <summary>
        /// Matched against the outcome's warnings by exact text, so any change to this wording
        /// stops the downgrade note from appearing.
        /// </summary>
        private const string DowngradeWarning = "Core Hub goes back to an older version. Its data migration is one-way: data written by the newer version may not be readable by the older one, and Core Hub may not start. Core Hub's data folder is copied to the update backup folder first; restoring that copy is the only way back to the data as it is now.";
        /// <summary>
        /// Matched by exact text in the same way as DowngradeWarning, for both successful and
        /// rolled-back updates.
        /// </summary>
        private const string MigrationWarning = "Core Hub migrates its database when it starts with a newer version, and that migration is one-way. If the update is rolled back, only the images and the compose file are restored; Core Hub keeps its own .bak copies of its data. Back up the data folder first if you need to be able to return to the old version.";

        public string Title = "";
        public string Subtitle = "";
        public string Code = "";
        public string Message = "";
        public string Hint = "";
        public string Note = "";
        public string LogFile = "";
        public string FolderLabel = "Open folder";
        public string Folder = "";
        /// <summary>
        /// Each entry is a two-element label/value pair added through Row; CopyText prints them as
        /// "label: value" after the note.
        /// </summary>
        public List<string[]> Rows = new List<string[]>();

        public bool Success;

        public void Row(string label, string value)
        {
            // Rows with a null or empty value are dropped, so callers can pass optional values,
            // such as an empty backup path, without checking them first.
            if (!string.IsNullOrEmpty(value)) Rows.Add(new string[] { label, value });
        }

        /// <summary>
        /// The title comes first, even when it is empty. Then come the non-empty code, message,
        /// hint and note, every row and the log path; TrimEnd removes the final line break.
        /// </summary>
        public string CopyText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Title);
            if (Code.Length > 0) sb.AppendLine("Code: " + Code);
            if (Message.Length > 0) sb.AppendLine("Message: " + Message);
            if (Hint.Length > 0) sb.AppendLine("What to try: " + Hint);
            if (Note.Length > 0) sb.AppendLine(Note);
            foreach (string[] row in Rows)
                sb.AppendLine(row[0] + ": " + row[1]);
            if (LogFile.Length > 0) sb.AppendLine("Log: " + LogFile);
            return sb.ToString().TrimEnd();
        }

        public string CardText()
        {
            // Starts from Message and adds the hint and the note as separate paragraphs; the
            // title, code and rows are not part of this text. With an empty Message and a hint,
            // the text begins with two blank lines.
            StringBuilder sb = new StringBuilder(Message);
            if (Hint.Length > 0) sb.Append("\r\n\r\nWhat to try: " + Hint);
            if (Note.Length > 0) sb.Append("\r\n\r\n" + Note);
            return sb.ToString();
        }

        /// <summary>
        /// The fields shared by every kind are filled first. Null message, hint and log file become
        /// empty strings so later Length checks work, and the log folder stays the folder target
        /// unless a backup folder replaces it.
        /// </summary>
        public static ResultModel FromUpdate(UpdateOutcome o, string logFile)
        {
            ResultModel r = new ResultModel { LogFile = logFile ?? "", Folder = Paths.SupportLogDir, FolderLabel = "Open log folder", Message = o.Message ?? "", Hint = o.Hint ?? "" };
            // Set whenever the outcome carries an error, including on the success paths.
            if (o.Error != null) r.Code = o.Error.CodeLine;
            switch (o.Kind)
            {
                case UpdateKind.Succeeded:
                    r.Success = true;
                    // A pin plan means one service was set to a chosen version, and the title
                    // names that service instead of Garsania.
                    PinInfo pin = o.Plan != null ? o.Plan.Pin : null;
                    // Without a pin, Before and Now come from the From and To versions, and the
                    // backup row is always offered; Row drops it when BackupDir is empty.
                    if (pin == null)
                    {
                        r.Title = "Garsania is updated";
                        r.Subtitle = o.Message;
                        if (o.From != null) r.Row("Before", o.From.ToString());
                        if (o.To != null) r.Row("Now", o.To.ToString());
                        r.Row("Backup", o.BackupDir);
                    }
                    else
                    {
                        // A pin flagged IsCoreHub gets a fixed display name; any other pin is
                        // named by its service. A persisted pin reads "is pinned" and adds the row
                        // about unpinning.
                        string name = pin.IsCoreHub ? "Core Hub" : pin.Service;
                        r.Title = name + (pin.Persist ? " is pinned" : " is updated");
                        r.Subtitle = o.Message;
                        r.Row("Before", pin.InstalledVersion);
                        r.Row("Now", pin.Version);
                        if (pin.Persist) r.Row("Pinned", "Updates leave it as it is until you unpin it");
                        if (o.BackupDir.Length > 0) r.Row("Backup", o.BackupDir);
                        if (o.DataBackupDir.Length > 0) r.Row("Data backup", o.DataBackupDir);
                    }
                    // The downgrade note wins when both warnings are present; with neither, Note
                    // stays empty.
                    if (o.Warnings.Contains(DowngradeWarning)) r.Note = DowngradeNote;
                    else if (o.Warnings.Contains(MigrationWarning)) r.Note = MigrationNote;
                    if (o.BackupDir.Length > 0)
                    {
                        r.Folder = o.BackupDir;
                        r.FolderLabel = "Open backup folder";
                    }
                    // The message has already gone into Subtitle, so clearing it keeps CardText
                    // and CopyText from repeating it.
                    r.Message = "";
                    break;
                // Planned and up-to-date outcomes share one success card; the title names the
                // pinned service only when the plan carries a pin.
                case UpdateKind.UpToDate:
                case UpdateKind.Planned:
                    r.Success = true;
                    r.Title = o.Plan != null && o.Plan.Pin != null
                        ? (o.Plan.Pin.IsCoreHub ? "Core Hub" : o.Plan.Pin.Service) + " is up to date"
                        : "Garsania is up to date";
                    r.Subtitle = o.Message;
                    r.Message = "";
                    break;
                case UpdateKind.Cancelled:
                    r.Title = "The update was stopped";
                    // RollbackSucceeded picks the subtitle; the outcome's own message stays in
                    // Message for the card.
                    r.Subtitle = o.RollbackSucceeded ? "The previous version was restored." : "Nothing more was changed.";
                    r.Message = o.Message ?? "";
                    break;
                case UpdateKind.Maintenance:
                    r.Title = "Updates are paused";
                    r.Subtitle = "The CALVEBEX update service is in maintenance.";
                    r.Note = "Nothing was changed.";
                    break;
                case UpdateKind.RolledBack:
                    r.Title = "The update failed and was undone";
                    r.Subtitle = "The previous configuration was restored and started.";
                    r.Note = "Rollback: done. The previous images and configuration are running again." + (o.Warnings.Contains(MigrationWarning) ? " " + MigrationNote : "");
                    break;
                default:
                    // Any other kind is a failure. It is reported as not undone only when a
                    // rollback was tried and failed; otherwise it is reported as a failure that
                    // changed nothing.
                    if (o.RollbackAttempted && !o.RollbackSucceeded)
                    {
                        r.Title = "The update failed and could not be undone";
                        r.Subtitle = "Garsania may not be running. The backup has the previous configuration.";
                        // Example: rollback error "timeout" and backup folder X give "Rollback:
                        // failed (timeout). Backup: X"; with both empty the note is just
                        // "Rollback: failed.".
                        r.Note = "Rollback: failed" + (o.RollbackError.Length > 0 ? " (" + o.RollbackError + ")" : "") + "." + (o.BackupDir.Length > 0 ? " Backup: " + o.BackupDir : "");
                        if (o.BackupDir.Length > 0)
                        {
                            r.Folder = o.BackupDir;
                            r.FolderLabel = "Open backup folder";
                        }
                    }
                    else
                    {
                        r.Title = "The update failed";
                        r.Subtitle = "Something stopped the update. The details below help support find the cause.";
                        r.Note = "Nothing was changed.";
                    }
                    break;
            }
            if (!r.Success && r.Title.Length > 0 && r.Subtitle.Length == 0)
                r.Subtitle = "The details below help support find the cause.";
            return r;
        }

        public static ResultModel FromSupport(SupportOutcome o, SupportRequest req)
        {
            // Starts with the log folder and the control log. When a bundle file was written, the
            // folder target becomes the bundle's directory, and it falls back to the log folder if
            // GetDirectoryName returns null.
            ResultModel r = new ResultModel { Folder = Paths.SupportLogDir, FolderLabel = "Open log folder", LogFile = ControlInfo.LogFile };
            if (o.Bundle != null && o.Bundle.ZipPath.Length > 0)
            {
                r.Folder = Path.GetDirectoryName(o.Bundle.ZipPath) ?? r.Folder;
                r.FolderLabel = "Open folder";
                r.Row("File", o.Bundle.ZipPath);
                r.Row("Size", ByteFormat.Size(o.Bundle.ZipBytes));
                // Skipped files are mentioned only when their count is above zero, e.g. "12
                // entries, 10 files, 2 skipped".
                r.Row("Contents", o.Bundle.Entries.ToString() + " entries, " + o.Bundle.FilesAdded.ToString() + " files" + (o.Bundle.FilesSkipped > 0 ? ", " + o.Bundle.FilesSkipped.ToString() + " skipped" : ""));
            }
            if (o.Error == null)
            {
                r.Success = true;
                bool uploaded = o.Upload != null && o.Upload.Success;
                r.Title = uploaded ? "Logs uploaded to support" : "Support bundle is ready";
                r.Subtitle = o.Message;
                if (uploaded)
                {
                    // The ticket key returned by the upload is preferred. Otherwise the request's
                    // ticket is used after trimming spaces and a leading '#'. With neither, the
                    // row only says where the logs were uploaded.
                    string ticket = o.Upload.TicketKey.Length > 0
                        ? o.Upload.TicketKey
                        : req != null && req.Ticket.Trim().Length > 0 ? req.Ticket.Trim().TrimStart('#') : "";
                    r.Row("Uploaded", "to CALVEBEX support" + (ticket.Length > 0 ? ", ticket " + ticket : ""));
                    // Only a portal upload that was not verified gets this note.
                    if (o.Upload.Method == "Portal" && !o.Upload.Verified)
                        r.Note = "The portal could not confirm the size of the file, so the local copy was kept.";
                    if (o.LocalDeleted) r.Row("Local copy", "deleted after the upload");
                }
                else if (req != null && !req.WantsUpload)
                {
                    // Set only when the request did not ask for an upload; an upload that was
                    // wanted but did not succeed sets no note here.
                    r.Note = "It stays on this server. To send it, collect again with the voucher of your ticket, or send the file to support.";
                }
                IEnumerable<SupportIssue> warnings = o.Bundle != null ? o.Bundle.Warnings : new List<SupportIssue>();
                // At most the first two bundle warnings are appended, one per line after any
                // existing note, each as "code message".
                foreach (SupportIssue issue in warnings.Take(2))
                    r.Note = (r.Note.Length > 0 ? r.Note + "\r\n" : "") + issue.Code + " " + issue.Message;
                return r;
            }
            r.Code = o.Error.Code + " " + o.Error.Name;
            r.Message = o.Message;
            r.Hint = o.Hint;
            // Cancellation is recognised by the flag or by the error being the very
            // SupportErrors.Cancelled instance; ReferenceEquals does not match an equal copy. This
            // branch is tested first, so a cancelled run never gets the bundle-saved title.
            if (o.Cancelled || ReferenceEquals(o.Error, SupportErrors.Cancelled))
            {
                r.Title = "The collection was stopped";
                r.Subtitle = "The partial bundle was deleted. Nothing was changed in the Garsania folder.";
            }
            else if (o.Bundle == null && (ReferenceEquals(o.Error, SupportErrors.VoucherInvalid) || ReferenceEquals(o.Error, SupportErrors.VoucherExpired)))
            {
                r.Title = ReferenceEquals(o.Error, SupportErrors.VoucherExpired) ? "The voucher has expired" : "The voucher was not accepted";
                r.Subtitle = "Nothing was collected. Check the voucher on the ticket page of the support portal, then collect again.";
            }
            else if (o.Bundle == null && ReferenceEquals(o.Error, SupportErrors.RateLimited))
            {
                r.Title = "The support portal asks you to wait";
                r.Subtitle = "Nothing was collected. Try again in a while.";
            }
            else if (o.Bundle != null && o.Bundle.ZipPath.Length > 0)
            {
                r.Title = "The bundle is saved, but it was not uploaded";
                r.Subtitle = "The file is on this server: send it to support, or collect again later.";
            }
            else
            {
                r.Title = "The logs could not be collected";
                r.Subtitle = "The details below help support find the cause.";
            }
            return r;
        }

        public static ResultModel FromControl(ControlOutcome o, string what)
        {
            // A stop points at the control log; every other action points at the launch log.
            ResultModel r = new ResultModel { LogFile = what == "stop" ? ControlInfo.LogFile : Paths.LaunchLog, Folder = Paths.SupportLogDir, FolderLabel = "Open log folder", Message = o.Message ?? "", Hint = o.Hint ?? "" };
            if (o.Error != null) r.Code = o.Error.CodeLine;
            if (o.Ok)
            {
                r.Success = true;
                r.Title = what == "stop" ? "Garsania is stopped" : "Garsania is running";
                r.Subtitle = o.Message;
                r.Message = "";
                // On success the outcome's warning becomes the note, so CardText shows it after
                // the message.
                r.Note = o.Warning;
                return r;
            }
            // Only "stop" and "restart" are recognised; any other value of what is reported as a
            // start.
            r.Title = what == "stop" ? "Garsania could not stop" : what == "restart" ? "Garsania could not restart" : "Garsania could not start";
            r.Subtitle = "Something stopped it. The details below help support find the cause.";
            // A cancellation replaces the failure title and subtitle set just above.
            if (o.Cancelled)
            {
                r.Title = what == "stop" ? "Stopping was interrupted" : "Starting was stopped";
                r.Subtitle = "Run it again when you are ready.";
            }
            return r;
        }

        public static ResultModel FromPorts(PortFixOutcome o)
        {
            ResultModel r = new ResultModel { LogFile = ControlInfo.LogFile, Folder = Paths.SupportLogDir, FolderLabel = "Open log folder" };
            // A missing after-report is replaced by an empty one, so the summary, flags and fix
            // texts below are read without null checks.
            PortReport report = o.After ?? new PortReport();
            if (o.Ok)
            {
                r.Success = true;
                // Whether anything was done decides between "fixed" and "fine"; the done items,
                // joined by spaces, become the subtitle.
                r.Title = o.Done.Count > 0 ? "The Garsania ports are fixed" : "The Garsania ports are fine";
                r.Subtitle = o.Done.Count > 0 ? string.Join(" ", o.Done.ToArray()) : "Every port answers on this server and Windows Firewall lets other computers in. Nothing was changed.";
                r.Row("Ports", report.Summary);
                // Zero is treated as no known profile, so the row is left out.
                if (report.ActiveProfile != 0) r.Row("Network profile", FirewallEval.ProfileText(report.ActiveProfile));
                return r;
            }
            r.Title = "Not every Garsania port could be fixed";
            r.Subtitle = o.Done.Count > 0 ? "Done: " + string.Join(" ", o.Done.ToArray()) : "Nothing could be changed. The details below say what is left.";
            // The code and the hint follow the same priority: security software first, then a
            // firewall block, then an unreachable port. When none of the three applies, both stay
            // empty.
            r.Code = report.SecuritySuspected ? ControlErrors.PortBlockedBySecuritySoftware.CodeLine
                : report.HasBlocked ? ControlErrors.PortBlockedByFirewall.CodeLine
                : report.HasUnreachable ? ControlErrors.PortNotReachable.CodeLine : "";
            // The items still left, joined by spaces, become the message.
            r.Message = string.Join(" ", o.Left.ToArray());
            r.Hint = report.SecuritySuspected ? report.SecurityFix
                : report.HasBlocked ? report.BlockedFix
                : report.HasUnreachable ? report.UnreachableFix : "";
            return r;
        }
    }

    /// <summary>
    /// The Windows Application log entries written when a drive becomes low on space
    /// or recovers.
    /// </summary>
    public static class DiskEvents
    {
        /// <summary>
        /// The event source name and the log that WindowsEventLogSink registers and writes to.
        /// </summary>
        public const string Source = "Garsania";
        public const string LogName = "Application";

        /// <summary>
        /// Event IDs for low space, critically low space and recovery; Run compares its event ID
        /// with Information to pick the recovery text.
        /// </summary>
        public const int Warning = 3050;
        public const int Error = 3051;
        public const int Information = 3052;

        /// <summary>
        /// The event for the current level: a critical or warning level writes its own
        /// event; a return to OK from a low level writes Information; anything else
        /// writes nothing (0).
        /// </summary>
        public static int For(DiskLevel prev, DiskLevel now)
        {
            if (now == DiskLevel.Critical) return Error;
            if (now == DiskLevel.Warning) return Warning;
            // Recovery needs the previous level to be Warning or Critical; e.g. previous Critical
            // and now Ok gives 3052, while Ok followed by Ok gives 0. Warning and Critical return
            // their ID on every call, whatever the previous level.
            if (now == DiskLevel.Ok && prev >= DiskLevel.Warning) return Information;
            return 0;
        }
    }

    /// <summary>
    /// Accepts every event and discards it; with this sink Run counts each event as written and
    /// saves the new level.
    /// </summary>
    public sealed class NoDiskAlertSink : IDiskAlertSink
    {
        public void Write(int eventId, DiskLevel level, string message)
        {
        }
    }

    public sealed class WindowsEventLogSink : IDiskAlertSink
    {
        public void Write(int eventId, DiskLevel level, string message)
        {
            // If either of these calls throws, for example for lack of rights to create an event
            // source, the exception reaches Run, which logs it and keeps the old saved level.
            if (!EventLog.SourceExists(DiskEvents.Source))
                EventLog.CreateEventSource(new EventSourceCreationData(DiskEvents.Source, DiskEvents.LogName));
            // Any level other than Critical or Warning, including the recovery to Ok, is written
            // as Information.
            EventLogEntryType type = level == DiskLevel.Critical ? EventLogEntryType.Error
                : level == DiskLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;
            // A new EventLog is opened for each entry and disposed right after the write.
            using (EventLog eventLog = new EventLog(DiskEvents.LogName) { Source = DiskEvents.Source })
            {
                eventLog.WriteEntry(message, type, eventId);
            }
        }
    }

    public static class DiskAlertSinks
    {
        public static IDiskAlertSink Default()
        {
            // Real runs write to the Windows Application log; NoDiskAlertSink is the silent
            // alternative.
            return new WindowsEventLogSink();
        }
    }

    /// <summary>Where the disk check keeps the last level it saw.</summary>
    public static class DiskCheckPaths
    {
        public static string StateFile
        {
            get { return System.IO.Path.Combine(UpdatePaths.Root, "disk-check.json"); }
        }
    }

    public static class DiskCheck
    {
        /// <summary>
        /// A missing, unreadable or malformed file, or a level text other than the three names,
        /// gives Unknown. The text is compared case-insensitively, so "OK" reads as Ok.
        /// </summary>
        public static DiskLevel ReadLevel(string stateFile)
        {
            try
            {
                var state = JsonFile.Read(stateFile);
                switch (((state != null ? state.Str("level") : null) ?? "").ToLowerInvariant())
                {
                    case "critical": return DiskLevel.Critical;
                    case "warning": return DiskLevel.Warning;
                    case "ok": return DiskLevel.Ok;
                }
            }
            catch { }
            return DiskLevel.Unknown;
        }

        /// <summary>
        /// Writes the same lowercase names that ReadLevel parses, plus a UTC timestamp.
        /// </summary>
        private static void WriteLevel(string stateFile, DiskLevel level)
        {
            var state = new JObj();
            state["level"] = DiskHealth.LevelName(level);
            state["updatedUtc"] = Utc.Now();
            JsonFile.WriteAtomic(stateFile, state);
        }

        /// <summary>
        /// Measures the drives, writes an event when the level calls for one and saves the
        /// level once the event is written.  Returns the event ID written, or 0.  It only
        /// reads and reports; it never changes Docker or the install.
        /// </summary>
        public static int Run(IDiskHost host, string installFolder, bool linux, IDiskAlertSink sink, string stateFile, Logger log)
        {
            try
            {
                // The drives are measured before the saved level is read, and the whole run is
                // wrapped, so any failure is logged and returns 0.
                DiskReport report = DiskHealth.Measure(host, installFolder, linux);
                DiskLevel previous = ReadLevel(stateFile);
                DiskLevel level = report.Level;
                int eventId = DiskEvents.For(previous, level);
                // Each drive adds "drive roles: free text", separated by semicolons, so the log
                // lists every drive even when the level is Unknown.
                string line = "disk-check: " + report.Summary + " (" + string.Join("; ", report.Drives.ConvertAll(d => d.Drive + " " + d.RolesText + ": " + d.FreeText).ToArray()) + ")";
                if (log != null) log.Write(line);
                // An Unknown reading returns before anything is saved, so a failed measurement
                // never overwrites the last known level, and the next run still compares against
                // it.
                if (level == DiskLevel.Unknown) return 0;

                // When no event is due, the level is saved at once; when one is due, it is saved
                // only after the sink accepts it. A failed recovery write leaves the old low level
                // saved, so the next run issues the recovery event again.
                bool save = eventId == 0;
                if (eventId != 0)
                {
                    // The recovery text carries the summary; the low-space text carries the error
                    // code line, the report's message and fix. Both end with the event ID.
                    string message = eventId == DiskEvents.Information
                        ? "Garsania disk space is OK again: " + report.Summary + ". (Event " + eventId + ")"
                        : ControlErrors.LowDiskSpace.CodeLine + ": " + report.Message + " Fix: " + report.Fix + " (Event " + eventId + ")";
                    try
                    {
                        sink.Write(eventId, level, message);
                        save = true;
                        if (log != null) log.Write("disk-check: wrote event " + eventId);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log.Write("disk-check: could not write event " + eventId + ": " + ex.Message);
                    }
                }
                if (save)
                {
                    try
                    {
                        WriteLevel(stateFile, level);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log.Write("disk-check: could not save " + stateFile + ": " + ex.Message);
                    }
                }
                // Returns the event ID only when the event was written; a due event that failed,
                // and a run with no event, both return 0.
                return save ? eventId : 0;
            }
            catch (Exception ex)
            {
                // The logging itself may throw here, so it is guarded and the method still returns
                // 0.
                try
                {
                    if (log != null) log.Write("disk-check failed: " + ex.Message);
                }
                catch { }
                return 0;
            }
        }
    }

    /// <summary>The scheduled task that runs the disk check every hour.</summary>
    public static class DiskCheckTask
    {
        /// <summary>
        /// The task name and the single command-line argument the task passes to the program.
        /// </summary>
        public const string TaskName = "Garsania disk check";
        public const string Arguments = "disk-check";

        /// <summary>The program the task runs: garsania.com in the install folder.</summary>
        public static string ExePath(string installFolder)
        {
            return Path.Combine(installFolder, "garsania.com");
        }

        /// <summary>
        /// Registers or removes the task.  Returns 0 on success and 1 when the task could
        /// not be registered or something failed on the way.
        /// </summary>
        public static int Cmd(string installFolder, bool remove)
        {
            // The log directory has to exist before the logger below is created.
            Paths.EnsureDirs();
            var log = new Logger(Paths.Log("disk-check-task.log"), "ps", true);
            try
            {
                // Removal returns 0 once the delete call returns; only an exception gives 1.
                if (remove) { Tasks.Delete(TaskName, log); return 0; }
                // The folder is normalised before it is built into the program path that the task
                // runs.
                installFolder = Paths.NormalizeFolder(installFolder);
                // The register delegate turns the task XML into an exit code, and Install treats 0
                // as success.
                return Install(installFolder, log, xml => Tasks.Register(TaskName, xml, log).ExitCode) ? 0 : 1;
            }
            catch (Exception ex)
            {
                log.Write("disk-check-task failed: " + ex);
                return 1;
            }
        }

        /// <summary>
        /// Registers the hourly disk check, first due five minutes after "now".  Returns
        /// false when the registration did not succeed.
        /// </summary>
        public static bool Install(string installFolder, Logger log, Func<string, int> register, DateTime? now = null)
        {
            // Example: a now of 14:02 gives a first run at 14:07, which is logged as "every hour
            // from 14:07"; the now parameter lets a caller fix the clock.
            DateTime first = (now ?? DateTime.Now).AddMinutes(5);
            string xml = Tasks.DiskCheckXml(ExePath(installFolder), Arguments, first);
            // Any non-zero result from register means failure, and nothing is logged in that case.
            if (register(xml) == 0)
            {
                if (log != null) log.Write("Task \\CALVEBEX\\Garsania disk check registered (every hour from " + first.ToString("HH:mm") + ").");
                return true;
            }
            return false;
        }
    }
}
