/*
 * Holds the fixed data and lookups of the Garsania control tool: a catalog of errors and warnings
 * with codes, exit codes and help text, the tool's name, version and log path, the rules that
 * locate the install folder, and the cleanup of retired desktop shortcuts. ControlErrors maps an
 * exit code or a code string back to its record. ControlPaths.Resolve picks the install folder
 * from an explicit option, the running exe, the state file and a default, in that order. Its file
 * checks go through a replaceable existence test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Garsania.Setup
{
    /// <summary>
    /// Each record takes a code, a name, an exit code and two help texts. The fourth argument is
    /// worded for Windows and the fifth for Linux. Several warnings pass null as the fifth.
    /// </summary>
    public static class ControlErrors
    {
        /// <summary>
        /// The six failures use exit codes 250 to 255 in order. ForExit finds a record by this
        /// number, so each code must stay unique within All.
        /// </summary>
        public static readonly ControlError NoCompose = new ControlError("GS-CTL-001", "CONTROL_NO_COMPOSE",
            250,
            @"Give the folder that holds docker-compose.yml with --folder, or install Garsania first (the default folder is C:\Program Files\Garsania).",
            "Give the folder that holds docker-compose.yml with --folder, or install Garsania first (the default folder is /opt/garsania).");
        public static readonly ControlError DockerNotAvailable = new ControlError("GS-CTL-002", "CONTROL_DOCKER_NOT_AVAILABLE",
            251,
            "Docker and Docker Compose must be installed and the docker service must be running (Start-Service docker). Run the Garsania setup again if Docker is missing.",
            "Docker Engine and Docker Compose (the docker compose plugin, or docker-compose) must be installed and the Docker daemon must be running (sudo systemctl start docker). Run the Linux installer again if Docker is missing. Podman works too when Garsania was installed on it (sudo garsania install --runtime podman): then Podman, Docker Compose v2 and the Podman socket (systemctl [--user] start podman.socket) are what must be there.");
        public static readonly ControlError StartFailed = new ControlError("GS-CTL-003", "CONTROL_START_FAILED",
            252,
            "docker-compose could not start the services. Check that this server can reach Docker Hub the first time (images are downloaded), then run start again. The launch log has docker-compose's messages: C:\\GarsaniaSupport\\Logs\\launch-platform.log.",
            "docker compose could not start the services. Check that this server can reach Docker Hub the first time (images are downloaded), then run start again. The launch log has docker compose's messages: launch-platform.log in /var/log/garsania (as root) or ~/.local/state/garsania/logs.");
        public static readonly ControlError NotUp = new ControlError("GS-CTL-004", "CONTROL_NOT_UP",
            253,
            "docker-compose finished, but no Garsania service is running. Run garsania status to see the services, and garsania collect-logs to send the logs to support.",
            "docker compose finished, but no Garsania service is running. Run garsania status to see the services, and docker compose logs in the Garsania folder to see why.");
        public static readonly ControlError StopFailed = new ControlError("GS-CTL-005", "CONTROL_STOP_FAILED",
            254,
            @"docker-compose could not stop the services. Check that the docker service is running, then run stop again. The control log has the message: C:\GarsaniaSupport\Logs\control.log.",
            "docker compose could not stop the services. Check that the Docker daemon is running, then run stop again. The control log has the message: control.log in /var/log/garsania (as root) or ~/.local/state/garsania/logs.");
        public static readonly ControlError BadArguments = new ControlError("GS-CTL-006", "CONTROL_BAD_ARGUMENTS",
            255,
            "Run garsania --help for the commands and options.", null);
        /// <summary>
        /// Breaks the 250-255 run with 740. ForExit still finds it because it searches All by
        /// value, not by position.
        /// </summary>
        public static readonly ControlError NotElevated = new ControlError("GS-CTL-007", "CONTROL_NOT_ELEVATED",
            740,
            "Open Command Prompt or PowerShell with Run as administrator and run the command again. (garsania --help and --version work in any terminal.)",
            "Run the command with sudo, or add your user to the docker group (sudo usermod -aG docker $USER, then sign in again). (garsania --help and --version work for everyone.)");
        /// <summary>
        /// Only these seven records are searched by ForExit. The warnings below are left out and
        /// are reached only through ForCode.
        /// </summary>
        public static readonly ControlError[] All = new[] { NoCompose, DockerNotAvailable, StartFailed, NotUp, StopFailed, BadArguments, NotElevated };

        // Health warnings (no exit codes)

        /// <summary>The GS-CTL-008 hint under Podman: its storage folder and the storage configuration file.</summary>
        public static string LowDiskSpacePodmanHint(string storage, string conf)
        {
            // Builds the Podman version of the GS-CTL-008 text around the two given paths. The
            // LowDiskSpace record below carries the Docker wording.
            return "Free space on that file system or extend it. Podman's storage (" + storage + ", or graphroot in " + conf + ") holds the images, containers and volumes of Garsania and grows with every update: clean up other files on its file system, or move the storage to a bigger disk.";
        }

        /// <summary>
        /// Warnings carry exit code 0. No entry in All uses 0, so ForExit(0) returns null rather
        /// than a warning.
        /// </summary>
        public static readonly ControlError LowDiskSpace = new ControlError("GS-CTL-008", "LOW_DISK_SPACE",
            0,
            @"Free space on that drive or extend it. Docker's data-root (C:\ProgramData\docker, or the data-root of C:\ProgramData\docker\config\daemon.json) holds the container images and data of Garsania, so it grows with every update: clean up other files on its drive, or move the data-root to a bigger disk.",
            "Free space on that file system or extend it. Docker's data root (/var/lib/docker, or the data-root of /etc/docker/daemon.json) holds the images, containers and volumes of Garsania and grows with every update: clean up other files on its file system, or move the data root to a bigger disk.");

        /// <summary>
        /// This port warning and the two after it have null Linux text, and their wording names
        /// Windows services and Windows Firewall.
        /// </summary>
        public static readonly ControlError PortNotReachable = new ControlError("GS-CTL-009",
            "PORT_NOT_REACHABLE", 0,
            "Run garsania ports --fix (or Fix in Garsania Control): it recreates the service that publishes the port, then restarts Docker's networking (the hns and docker services) if that is not enough. If the port still does not answer, security software or another NAT on this server keeps Docker from publishing it: run garsania collect-logs and send the bundle to support.",
            null);
        public static readonly ControlError PortBlockedByFirewall = new ControlError("GS-CTL-010",
            "PORT_BLOCKED_BY_FIREWALL", 0,
            "Run garsania ports --fix (or Fix in Garsania Control): it turns Docker's Windows Firewall rules for its containers ('Compartment ...') on again, or recreates the service that publishes the port so Docker creates them again. A Block rule, or Group Policy that ignores local rules, is your administrator's to change.",
            null);
        public static readonly ControlError PortBlockedBySecuritySoftware = new ControlError("GS-CTL-011",
            "PORT_BLOCKED_BY_SECURITY_SOFTWARE", 0,
            "Ask your security team to allow inbound traffic to Docker's containers on these TCP ports in that product's firewall policy (dockerd.exe and the Garsania containers; Windows Firewall already allows it). Garsania cannot change it, and restarting Docker does not help.",
            null);
        public static readonly ControlError[] Warnings = new[] { LowDiskSpace, PortNotReachable, PortBlockedByFirewall, PortBlockedBySecuritySoftware };

        /// <summary>
        /// Returns the first record in All whose Exit matches, or null. For example, 253 gives
        /// NotUp and 0 gives null.
        /// </summary>
        public static ControlError ForExit(int exit)
        {
            foreach (ControlError e in All)
            {
                if (e.Exit == exit) return e;
            }
            return null;
        }

        /// <summary>
        /// Compares Code ignoring case, searching All before Warnings, so a failure wins over a
        /// warning if both ever shared a code. An unknown or null code returns null.
        /// </summary>
        public static ControlError ForCode(string code)
        {
            foreach (ControlError e in All)
            {
                if (string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase)) return e;
            }
            foreach (ControlError w in Warnings)
            {
                if (string.Equals(w.Code, code, StringComparison.OrdinalIgnoreCase)) return w;
            }
            return null;
        }
    }

    /// <summary>
    /// Names shared by the CLI handler and the window.
    /// </summary>
    public static class ControlInfo
    {
        public const string Name = "Garsania Control";
        public const string ExeName = "garsania.exe";

        /// <summary>
        /// Prefers the assembly's informational version, trimmed, when it is present and not blank.
        /// Otherwise it uses the assembly version number. Any exception on the way yields "0.0.0"
        /// instead of failing the caller.
        /// </summary>
        public static string Version()
        {
            try
            {
                System.Reflection.Assembly asm = typeof(ControlInfo).Assembly;
                object[] info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
                if (info.Length > 0)
                {
                    string infoText = ((System.Reflection.AssemblyInformationalVersionAttribute)info[0]).InformationalVersion;
                    if (!string.IsNullOrWhiteSpace(infoText)) return infoText.Trim();
                }
                // Reached when the informational attribute is missing or holds only whitespace.
                return asm.GetName().Version.ToString();
            }
            catch
            {
                return "0.0.0";
            }
        }

        /// <summary>
        /// Computed on each read from Paths.SupportLogDir, so it follows whatever that property
        /// returns at the time.
        /// </summary>
        public static string LogFile
        {
            get { return Path.Combine(Paths.SupportLogDir, "control.log"); }
        }
    }

    public static class ControlPaths
    {
        /// <summary>
        /// The .yaml name is listed first, but HasCompose only needs any one of the two to exist.
        /// </summary>
        public static readonly string[] ComposeNames = { "docker-compose.yaml", "docker-compose.yml" };
        public static readonly string[] StackNames = { "docker-stack.yaml", "docker-stack.yml" };
        public const string LinuxKitFolder = "garsania-docker";

        /// <summary>
        /// Resolve the install folder: an explicit --folder wins (also a path to
        /// the yml file itself), then the folder of the running garsania.exe
        /// when it has a compose file, then the folder of the state file, then
        /// the default install folder. The file checks go through fileExists so
        /// tests can run without touching the disk.
        /// </summary>
        public static string Resolve(string explicitFolder, string exeFolder, string stateFolder,
            Func<string, bool> fileExists = null)
        {
            // Linux goes to its own resolver before any Windows rule runs, so the explicit-folder
            // handling below is Windows only.
            if (Platform.IsLinux) return ResolveLinux(explicitFolder, exeFolder, stateFolder, fileExists);
            if (!string.IsNullOrWhiteSpace(explicitFolder))
            {
                // Whitespace is trimmed before the quotes, so a value like " \"C:\\Garsania\" "
                // loses both.
                string folder = explicitFolder.Trim().Trim('"');
                // A path ending in .yml or .yaml with a directory part is cut to that directory,
                // so "D:\\Garsania\\docker-compose.yml" becomes "D:\\Garsania". A bare
                // "docker-compose.yml" has no directory and is kept as the folder.
                if (Regex.IsMatch(Path.GetFileName(folder), @"\.ya?ml$", RegexOptions.IgnoreCase) &&
                    !string.IsNullOrEmpty(Path.GetDirectoryName(folder)))
                {
                    folder = Path.GetDirectoryName(folder);
                }
                return Paths.NormalizeFolder(folder);
            }
            // The exe folder is tested as given but returned normalized.
            if (!string.IsNullOrWhiteSpace(exeFolder) && HasCompose(exeFolder, fileExists)) return Paths.NormalizeFolder(exeFolder);
            // The state folder is normalized before the test, unlike the exe folder above.
            if (!string.IsNullOrWhiteSpace(stateFolder) && HasCompose(Paths.NormalizeFolder(stateFolder), fileExists))
            {
                return Paths.NormalizeFolder(stateFolder);
            }
            // The default is returned without checking that a compose file is there.
            return Paths.DefaultInstallFolder;
        }

        // Linux: the exe folder also counts when it has a stack file, when its parent
        // has the compose file, or when it holds the garsania-docker kit folder.
        private static string ResolveLinux(string explicitFolder, string exeFolder, string stateFolder,
            Func<string, bool> fileExists)
        {
            if (!string.IsNullOrWhiteSpace(explicitFolder))
            {
                string folder = explicitFolder.Trim().Trim('"');
                if (Regex.IsMatch(Path.GetFileName(folder), @"\.ya?ml$", RegexOptions.IgnoreCase) &&
                    !string.IsNullOrEmpty(Path.GetDirectoryName(folder)))
                {
                    folder = Path.GetDirectoryName(folder);
                }
                return Paths.NormalizeFolder(folder);
            }
            // On Linux the exe folder is tried three ways, in order: it holds a compose or stack
            // file, its parent holds a compose file, or its kit subfolder holds one.
            if (!string.IsNullOrWhiteSpace(exeFolder))
            {
                string exeStack = Paths.NormalizeFolder(exeFolder);
                if (HasCompose(exeStack, fileExists) || HasStack(exeStack, fileExists)) return exeStack;
                // running from inside the kit folder: its parent is the stack folder
                string parent = Path.GetDirectoryName(exeStack);
                if (!string.IsNullOrEmpty(parent) && HasCompose(parent, fileExists)) return Paths.NormalizeFolder(parent);
                // When only the garsania-docker kit subfolder has a compose file, the exe folder
                // itself is returned, not the kit folder.
                if (HasCompose(Path.Combine(exeStack, LinuxKitFolder), fileExists)) return exeStack;
            }
            if (!string.IsNullOrWhiteSpace(stateFolder))
            {
                // On Linux a stack file alone is enough for the state folder to count.
                if (HasCompose(Paths.NormalizeFolder(stateFolder), fileExists) ||
                    HasStack(Paths.NormalizeFolder(stateFolder), fileExists)) return Paths.NormalizeFolder(stateFolder);
            }
            return Paths.DefaultInstallFolder;
        }

        // A docker-stack file in the folder (Linux only).
        public static bool HasStack(string folder, Func<string, bool> fileExists = null)
        {
            // Always false on Windows, whatever files exist, so stack files play no part in
            // resolution there.
            if (!Platform.IsLinux || string.IsNullOrWhiteSpace(folder)) return false;
            Func<string, bool> exists = fileExists ?? File.Exists;
            foreach (string name in StackNames)
            {
                if (exists(Path.Combine(folder, name))) return true;
            }
            return false;
        }

        /// <summary>
        /// A blank folder is false without calling the existence test. Otherwise the test defaults
        /// to File.Exists when none is passed.
        /// </summary>
        public static bool HasCompose(string folder, Func<string, bool> fileExists = null)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            Func<string, bool> exists = fileExists ?? File.Exists;
            foreach (string name in ComposeNames)
            {
                if (exists(Path.Combine(folder, name))) return true;
            }
            return false;
        }

        /// <summary>The install folder recorded in the state file, or "" when there is none.</summary>
        public static string StateFolder()
        {
            // Any failure while reading the state, including a parse error, gives "", the same
            // result as no state file.
            try
            {
                JObj state = Status.ReadState();
                // A non-root user on Linux reads the state file in /var/lib directly.
                if (state == null && Platform.IsLinux && !Platform.IsRoot)
                {
                    state = JsonFile.Read("/var/lib/garsania/state.json");
                }
                // A state without installFolder also gives "", so callers can treat blank as "no
                // recorded folder".
                return state == null ? "" : state.Str("installFolder") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>The docker-compose file in a folder, or "".</summary>
        public static string FindCompose(string folder)
        {
            // Delegates to InstalledStack, which decides which file name wins.
            return InstalledStack.FindCompose(folder);
        }

        /// <summary>The .env file next to a compose file.</summary>
        public static string EnvFile(string composeFile)
        {
            // A compose path without a directory part yields a bare ".env", which is relative to
            // the current directory.
            return Path.Combine(Path.GetDirectoryName(composeFile) ?? "", ".env");
        }
    }

    /// <summary>Where the garsania.exe desktop shortcut lives and what it is called.</summary>
    public static class ControlShortcut
    {
        /// <summary>
        /// Name of the desktop shortcut; ObsoleteLinkNames below lists names that RemoveObsolete
        /// deletes.
        /// </summary>
        public const string LinkName = "Garsania Control.lnk";
        public const string Description = "Garsania Control";

        /// <summary>Old shortcut names that are removed.</summary>
        public static readonly string[] ObsoleteLinkNames = new[] { "Garsania CLI.lnk" };

        /// <summary>The shortcut's target: garsania.exe in the install folder.</summary>
        public static string ExePath(string installFolder)
        {
            // A null install folder gives just "garsania.exe" with no directory.
            return Path.Combine(installFolder ?? "", ControlInfo.ExeName);
        }

        /// <summary>
        /// Deletes retired shortcuts from the given desktop folders; the name alone decides.
        /// </summary>
        public static List<string> RemoveObsolete(IEnumerable<string> folders, Logger log)
        {
            // Collects only the paths that were actually deleted. Missing files and failed
            // deletions are not included.
            var removed = new List<string>();
            // A null list counts as empty, and empty entries are skipped. Folders that differ only
            // in case are visited once, so a shortcut is not tried twice.
            foreach (string folder in (folders ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string name in ObsoleteLinkNames)
                {
                    string path = Path.Combine(folder, name);
                    try
                    {
                        // A missing shortcut is skipped without logging.
                        if (!File.Exists(path)) continue;
                        File.Delete(path);
                        removed.Add(path);
                        if (log != null) log.Write("Removed the old shortcut " + path);
                    }
                    catch (Exception e)
                    {
                        // One failure is logged as a warning and the loop goes on with the other
                        // names and folders. The log argument may be null, in which case nothing
                        // is written.
                        if (log != null) log.Write("WARNING: could not remove the old shortcut " + path + ": " + e.Message);
                    }
                }
            }
            return removed;
        }
    }
}
