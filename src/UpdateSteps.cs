/*
 * Holds the updater's shared vocabulary: the titles of its five steps in online and offline mode,
 * a sink whose event handlers do nothing, the table of numbered errors with their exit codes and
 * per-platform hints, the exception that carries one of those errors, and the option and outcome
 * records of a run. A caller builds a StepList with NewList and moves each step through Set.
 * Failures travel as UpdateException, so every place that catches one prints the same code line
 * and hint. UpdateErrors.ForExit and ForCode map a bare exit code or code string back to its entry
 * in the table.
 */
using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    /// <summary>
    /// The updater's steps and their titles, for the online and the offline update.
    /// </summary>
    public static class UpdateSteps
    {
        /// <summary>
        /// Index i here and in OfflineTitles names the same step, so a StepList built in either
        /// mode takes the same step numbers; adding or reordering a title needs the same change in
        /// the other array and in the UpdateStep values.
        /// </summary>
        public static readonly string[] OnlineTitles =
        {
            "Checking the installation",
            "Backing up the configuration",
            "Downloading the new images",
            "Restarting Garsania services",
            "Checking the services are running",
        };

        // Offline has no download: the same five steps say "the package".
        public static readonly string[] OfflineTitles =
        {
            "Checking the package and the installation",
            "Backing up the configuration",
            "Loading the images from the package",
            "Restarting Garsania services",
            "Checking the services are running",
        };

        /// <summary>
        /// Offline picks the package titles and online the download titles; the StepList is built
        /// from that one array.
        /// </summary>
        public static StepList NewList(bool offline)
        {
            return new StepList(offline ? OfflineTitles : OnlineTitles);
        }

        public static void Set(StepList list, UpdateStep step, StepState state, string note)
        {
            // The step goes in by its numeric enum value, which is used as its position in the
            // title array: UpdateStep's values must run 0 to 4 in the order of the titles above,
            // or a state is shown against the wrong title.
            list.Set((int)step, state, note);
        }
    }

    /// <summary>
    /// An update sink that ignores every event; a runner overrides only what it shows.
    /// </summary>
    public class UpdateSinkBase : IUpdateSink
    {
        /// <summary>
        /// Every handler is an empty virtual, so a derived runner overrides only the events it
        /// shows and the rest are dropped; a runner that overrides just StepChanged and Log never
        /// sees pull, file, service or verify progress.
        /// </summary>
        public virtual void StepChanged(UpdateStep step, StepState state, string note) { }
        public virtual void PullProgress(PullSnapshot s) { }
        public virtual void FilesProgress(OfflineProgress p) { }
        public virtual void ServicesProgress(ServicesSnapshot s) { }
        public virtual void VerifyProgress(int running, int expected) { }
        public virtual void Log(string line) { }
        public virtual void Warning(string text) { }
    }

    /// <summary>
    /// One of the updater's error codes: the code, its name, the process exit code and the hint
    /// shown on Windows and on Linux.
    /// </summary>
    public sealed class UpdateError
    {
        /// <summary>
        /// UpdateErrors.ForCode matches this ignoring case.
        /// </summary>
        public readonly string Code;     // "GS-UPD-001"
        public readonly string Name;     // "UPDATE_NO_COMPOSE"
        /// <summary>
        /// UpdateErrors.ForExit returns the first entry in All with this value, so two errors
        /// sharing one exit code would leave the later one unreachable that way.
        /// </summary>
        public readonly int Exit;
        public readonly string Hint;     // what to do next
        /// <summary>
        /// Equals Hint when the constructor gets no Linux text, so it is null only if Hint is null
        /// too.
        /// </summary>
        public readonly string LinuxHint;

        public UpdateError(string code, string name, int exit, string hint, string linuxHint = null)
        {
            Code = code; Name = name; Exit = exit;
            Hint = hint;
            LinuxHint = linuxHint ?? hint;
        }

        /// <summary>
        /// For NoCompose this gives "GS-UPD-001 UPDATE_NO_COMPOSE".
        /// </summary>
        public string CodeLine { get { return Code + " " + Name; } }
        /// <summary>
        /// Platform.IsLinux is read on each call, so the Windows or Linux text is chosen when the
        /// hint is asked for, not when the error is built.
        /// </summary>
        public string PlatformHint { get { return Platform.IsLinux ? LinuxHint : Hint; } }
    }

    /// <summary>
    /// Each error is one shared readonly instance, so code can hold the field itself and look it up
    /// again by exit code or code string.
    /// </summary>
    public static class UpdateErrors
    {
        /// <summary>
        /// Linear search in the order of All: ForExit(229) returns PinStoreFailed, while an exit
        /// code with no entry, such as 1 or 0, returns null.
        /// </summary>
        public static UpdateError ForExit(int exit)
        {
            foreach (var e in All) if (e.Exit == exit) return e;
            return null;
        }

        /// <summary>
        /// Ignores case, so "gs-upd-025" finds PinConfirmationRequired; a null or unknown code
        /// matches nothing and returns null.
        /// </summary>
        public static UpdateError ForCode(string code)
        {
            foreach (var e in All) if (string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        /// <summary>
        /// Arguments run code, name, exit code, Windows hint, Linux hint; the Windows text names
        /// C:\ paths and docker-compose, the Linux text /opt or /var paths and docker compose.
        /// </summary>
        public static readonly UpdateError NoCompose = new UpdateError(
            "GS-UPD-001", "UPDATE_NO_COMPOSE", 201,
            "Give the folder that holds docker-compose.yml with --folder, or use the default install folder (C:\\Program Files\\Garsania).",
            "Give the folder that holds docker-compose.yml with --folder, or use the default install folder (/opt/garsania).");

        public static readonly UpdateError NotAKit = new UpdateError(
            "GS-UPD-002", "UPDATE_NOT_A_GARSANIA_KIT", 202,
            "The compose file must name a calvebex/garsania-core-hub image with a version tag such as 2.3.0.0-win-nanoserver-ltsc2022. Pin that tag to a version and run the update again.",
            "The compose file must name a calvebex/garsania-core-hub image with a version tag such as 2.3.0.1 (or 2.3.0.1-debian). Pin that tag to a version and run the update again.");

        public static readonly UpdateError DockerNotRunning = new UpdateError(
            "GS-UPD-003", "UPDATE_DOCKER_NOT_RUNNING", 203,
            "Start the docker service (Start-Service docker; Docker Compose must be installed too) and run the update again.",
            "Start the Docker daemon (sudo systemctl start docker; Docker Compose must be installed too) and run the update again.");

        /// <summary>
        /// Only one hint is given, so LinuxHint repeats it and both platforms show this text.
        /// </summary>
        public static readonly UpdateError AlreadyRunning = new UpdateError(
            "GS-UPD-004", "UPDATE_ALREADY_RUNNING", 204,
            "Another update is running on this computer. Wait for it to finish, then run the update again.");

        public static readonly UpdateError LowDisk = new UpdateError(
            "GS-UPD-005", "UPDATE_LOW_DISK", 205,
            "Free space on the drive of the Docker data folder (C:\\ProgramData\\docker by default), then run the update again.",
            "Free space on the file system of the Docker data folder (/var/lib/docker by default), then run the update again.");

        public static readonly UpdateError CatalogUnreachable = new UpdateError(
            "GS-UPD-006", "UPDATE_CATALOG_UNREACHABLE", 206,
            "Check HTTPS (443) access to updates.example and hub.docker.com from this server (behind a proxy, set it machine-wide: netsh winhttp set proxy <host:port>), or update from a package file instead.",
            "Check HTTPS (443) access to updates.example and hub.docker.com from this server (behind a proxy, set HTTPS_PROXY for this command and give the Docker daemon its proxy too), or update from a package file instead.");

        /// <summary>
        /// UpdateMaintenanceException always builds its exception from this entry, so its hint and
        /// exit code 207 come from here.
        /// </summary>
        public static readonly UpdateError Maintenance = new UpdateError(
            "GS-UPD-007", "UPDATE_MAINTENANCE", 207,
            "The CALVEBEX update service is in maintenance. Nothing was changed. Try again later.");

        public static readonly UpdateError Downgrade = new UpdateError(
            "GS-UPD-008", "UPDATE_DOWNGRADE_REFUSED", 208,
            "An update only goes forward: Core Hub migrates its data to the new version and cannot read it back. Choose a newer version.");

        public static readonly UpdateError SameVersion = new UpdateError(
            "GS-UPD-009", "UPDATE_SAME_VERSION", 209,
            "This version is already installed. Choose a newer one.");

        public static readonly UpdateError VersionNotAvailable = new UpdateError(
            "GS-UPD-010", "UPDATE_VERSION_NOT_AVAILABLE", 210,
            "List the versions that can be installed on this server (garsania update --list) and choose one of them.");

        public static readonly UpdateError ImageMissing = new UpdateError(
            "GS-UPD-011", "UPDATE_IMAGE_MISSING", 211,
            "CALVEBEX lists this version but Docker Hub has no Core Hub image of it for this server's image variant. Choose another version (garsania update --list shows the ones that can be installed here).");

        public static readonly UpdateError PackageUnreadable = new UpdateError(
            "GS-UPD-012", "UPDATE_PACKAGE_UNREADABLE", 212,
            "Use the update package exactly as downloaded (a .tar.gz, not unpacked) and compare its size with the download page.");

        public static readonly UpdateError PackageCorrupt = new UpdateError(
            "GS-UPD-013", "UPDATE_PACKAGE_CORRUPT", 213,
            "The package failed its checksum: it was damaged in the download or the copy. Download it again, then choose it again.");

        public static readonly UpdateError PackageNotForThisStack = new UpdateError(
            "GS-UPD-014", "UPDATE_PACKAGE_NOT_FOR_THIS_STACK", 214,
            "Use an update package built for this server's Windows container variant (ltsc2019 or ltsc2022) and for the images this installation runs.",
            "Use an update package built for this server (Linux, the same CPU architecture, amd64 or arm64) and for the images this installation runs.");

        public static readonly UpdateError ImageLoadFailed = new UpdateError(
            "GS-UPD-015", "UPDATE_IMAGE_LOAD_FAILED", 215,
            "Check that the docker service is running and that the drive of the Docker data folder has free space, then try again. The log has the message from docker.",
            "Check that the Docker daemon is running and that the file system of the Docker data folder (/var/lib/docker by default) has free space, then try again. The log has the message from docker.");

        public static readonly UpdateError BackupFailed = new UpdateError(
            "GS-UPD-016", "UPDATE_BACKUP_FAILED", 216,
            "The compose file and .env could not be copied to C:\\ProgramData\\CALVEBEX\\Garsania\\backups. Check free space and permissions there. Nothing was changed.",
            "The compose file and .env could not be copied to the backups folder (/var/lib/garsania/backups as root, else ~/.local/state/garsania/backups). Check free space and permissions there. Nothing was changed.");

        public static readonly UpdateError ComposeWriteFailed = new UpdateError(
            "GS-UPD-017", "UPDATE_COMPOSE_WRITE_FAILED", 217,
            "The compose file could not be written (read-only, or locked by another program). Close the program that has it open and try again.",
            "The compose file could not be written (read-only, or owned by another user). Run the command with sudo, or make the file writable, and try again.");

        public static readonly UpdateError PullFailed = new UpdateError(
            "GS-UPD-018", "UPDATE_PULL_FAILED", 218,
            "docker-compose could not download the new images (network, proxy or registry). The previous configuration was restored and the running services were not touched.",
            "docker compose could not download the new images (network, proxy or registry). The previous configuration was restored and the running services were not touched.");

        public static readonly UpdateError StartFailed = new UpdateError(
            "GS-UPD-019", "UPDATE_START_FAILED", 219,
            "docker-compose could not start the services with the new images. The previous configuration was restored.",
            "docker compose could not start the services with the new images. The previous configuration was restored.");

        public static readonly UpdateError VerifyFailed = new UpdateError(
            "GS-UPD-020", "UPDATE_VERIFY_FAILED", 220,
            "The services did not all come up with the new images in time. The previous configuration was restored.");

        public static readonly UpdateError RollbackFailed = new UpdateError(
            "GS-UPD-021", "UPDATE_ROLLBACK_FAILED", 221,
            "The update failed and the previous configuration could not be started again. The backup folder has the old docker-compose.yml and .env: copy them back and run docker-compose up -d.",
            "The update failed and the previous configuration could not be started again. The backup folder has the old docker-compose.yml and .env: copy them back and run docker compose up -d.");

        public static readonly UpdateError Unexpected = new UpdateError(
            "GS-UPD-022", "UPDATE_UNEXPECTED", 222,
            "An unexpected error stopped the update. See the update log.",
            "An unexpected error stopped the update. See update.log in /var/log/garsania (as root) or ~/.local/state/garsania/logs.");

        public static readonly UpdateError BadArguments = new UpdateError(
            "GS-UPD-023", "UPDATE_BAD_ARGUMENTS", 223,
            "Run garsania update --help for the options.");

        public static readonly UpdateError OfflineUnsupported = new UpdateError(
            "GS-UPD-024", "UPDATE_OFFLINE_NOT_SUPPORTED", 224,
            "Offline updates need Windows Server 2022 or later (the update packages carry ltsc2022 images only). On Windows Server 2019 use the online update.");

        /// <summary>
        /// The hint names the same flags as PinInfo.FlagPin and PinInfo.FlagDowngrade, so a change
        /// to either constant needs the same change in this wording.
        /// </summary>
        public static readonly UpdateError PinConfirmationRequired = new UpdateError(
            "GS-UPD-025", "UPDATE_PIN_CONFIRMATION_REQUIRED", 225,
            "A pin needs the person's confirmation: answer the questions in the console or the window, or give --i-understand-pinning (and --allow-downgrade for a downgrade) on the command line. -y alone never replaces them.");

        public static readonly UpdateError ServicePinned = new UpdateError(
            "GS-UPD-026", "UPDATE_SERVICE_PINNED", 226,
            "A pinned service is only changed by pinning it again (garsania update --pin <service>=<version>). To let updates move it, remove the pin first: garsania update --unpin <service>.");

        public static readonly UpdateError DataBackupFailed = new UpdateError(
            "GS-UPD-027", "UPDATE_DATA_BACKUP_FAILED", 227,
            "Core Hub's data folder could not be backed up before the downgrade, so nothing was changed. Check free space and permissions in C:\\ProgramData\\CALVEBEX\\Garsania\\backups.",
            "Core Hub's data folder could not be backed up before the downgrade, so nothing was changed. Check free space and permissions in the backups folder (/var/lib/garsania/backups as root, else ~/.local/state/garsania/backups).");

        /// <summary>
        /// FilePinStore raises this for a pin file that cannot be read, parsed or written, and
        /// MemoryPinStore for its simulated failed save.
        /// </summary>
        public static readonly UpdateError PinStoreFailed = new UpdateError(
            "GS-UPD-029", "UPDATE_PIN_STORE_FAILED", 229,
            "The pin file (pins.json in C:\\ProgramData\\CALVEBEX\\Garsania) could not be read or written. If it is damaged, fix or delete it; until it can be read no update is applied, so a pinned version is never moved by mistake.",
            "The pin file (pins.json in /var/lib/garsania as root, else ~/.local/state/garsania) could not be read or written. If it is damaged, fix or delete it (use sudo if it belongs to root); until it can be read no update is applied, so a pinned version is never moved by mistake.");

        /// <summary>
        /// Static fields are initialised in textual order, so this array must stay below every
        /// error it lists: an error declared after it would be null here and make ForExit and
        /// ForCode throw on reaching it. An error left out of the array is never found by either
        /// lookup.
        /// </summary>
        public static readonly UpdateError[] All =
        {
            NoCompose, NotAKit, DockerNotRunning, AlreadyRunning, LowDisk, CatalogUnreachable,
            Maintenance, Downgrade, SameVersion, VersionNotAvailable, ImageMissing, PackageUnreadable,
            PackageCorrupt, PackageNotForThisStack, ImageLoadFailed, BackupFailed, ComposeWriteFailed,
            PullFailed, StartFailed, VerifyFailed, RollbackFailed, Unexpected, BadArguments, OfflineUnsupported,
            PinConfirmationRequired, ServicePinned, DataBackupFailed, PinStoreFailed,
        };
    }

    /// <summary>
    /// Carries the error so the console and the window show the same code and hint.
    /// </summary>
    public class UpdateException : Exception
    {
        /// <summary>
        /// The table entry whose code line and exit code are reported for this failure.
        /// </summary>
        public readonly UpdateError Error;
        /// <summary>
        /// Either the text given to the constructor or, when none was given, the platform hint of
        /// Error as it stood at construction.
        /// </summary>
        public readonly string Hint;
        public readonly string Image;

        /// <summary>
        /// When hint is null the fallback reads error.PlatformHint, so error must not be null in
        /// that case or the constructor throws NullReferenceException; Image becomes an empty
        /// string when none is given.
        /// </summary>
        public UpdateException(UpdateError error, string message, string hint = null, Exception inner = null, string image = null)
            : base(message, inner)
        {
            Error = error;
            Hint = hint ?? error.PlatformHint;
            Image = image ?? "";
        }
    }

    public sealed class UpdateMaintenanceException : UpdateException
    {
        /// <summary>
        /// A null, empty or whitespace-only message is replaced by the default text; any other is
        /// trimmed, so "  down for upgrade \n" becomes "down for upgrade".
        /// </summary>
        public UpdateMaintenanceException(string message)
            : base(UpdateErrors.Maintenance,
                string.IsNullOrWhiteSpace(message) ? "OTA updates are currently undergoing maintenance" : message.Trim())
        { }
    }

    /// <summary>
    /// What the person asked for.
    /// </summary>
    public sealed class UpdateOptions
    {
        /// <summary>Installation folder; blank means the default install folder.</summary>
        public string InstallFolder = "";
        /// <summary>Release channel: ga or test.</summary>
        public string Channel = "ga";
        /// <summary>The release version to apply (for example 2.3.0.2).</summary>
        public string Version = "";
        /// <summary>Offline update from a package file; blank means online.</summary>
        public string PackagePath = "";
        public bool DryRun;
        /// <summary>How long the post-restart verification waits for every service to be up.</summary>
        public int VerifyTimeoutSeconds = 300;
        /// <summary>Called with the plan before anything changes; returning false cancels.</summary>
        public Func<UpdatePlan, bool> Confirm;
        /// <summary>An explicit target: one upstream service, or a release version with or without pins.</summary>
        public UpdateTarget Target;
        /// <summary>What the person already provided (flags, dialog answers, or the interface's checkboxes).</summary>
        public PinAck Acks = PinAck.None;
        /// <summary>Overrides the platform's pin file.</summary>
        public IPinStore Pins;
        /// <summary>Account name stored with a pin.</summary>
        public string PinnedBy = "";
    }

    /// <summary>
    /// Starts out as a failure: Kind is Failed and ExitCode is 1, which lies outside 201 to 229, so
    /// ForExit(1) finds no entry and Error stays null until a run sets it.
    /// </summary>
    public sealed class UpdateOutcome
    {
        /// <summary>
        /// Derived from ExitCode alone, so setting Kind, Error or Message does not change it; only
        /// an ExitCode of 0 counts as success.
        /// </summary>
        public bool Ok { get { return ExitCode == 0; } }
        public UpdateKind Kind = UpdateKind.Failed;
        /// <summary>0 on success, else the exit code (201 .. 229 for the update errors).</summary>
        public int ExitCode = 1;
        public UpdateError Error;
        public string Message = "";
        public string Hint = "";
        public bool RollbackAttempted;
        public bool RollbackSucceeded;
        public string RollbackError = "";
        /// <summary>
        /// Kept apart from Message, so the first failure stays readable after a rollback adds its
        /// own error in RollbackError.
        /// </summary>
        public string OriginalError = "";
        public string BackupDir = "";
        /// <summary>
        /// Separate from BackupDir, which holds the copied configuration; this one is for a data
        /// folder copy.
        /// </summary>
        public string DataBackupDir = "";
        /// <summary>
        /// Both lists start empty, so a reader can iterate them without a null check.
        /// </summary>
        public List<string> Warnings = new List<string>();
        public List<string> ConsoleLines = new List<string>();
        public UpdatePlan Plan;
        public GsVersion From;
        public GsVersion To;
        /// <summary>True when the update came from a package file.</summary>
        public bool Offline;
        public bool PinWritten;
    }
}
