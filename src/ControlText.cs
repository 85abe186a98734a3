/*
 * Builds the usage text printed for help, for argument errors and for the no-window case, choosing
 * the Windows or the Linux wording. Each text is a fixed list of lines joined with "\n", so output
 * looks the same whatever the platform's newline is, and WriteLine adds the final line break. The
 * exit codes listed here are written out by hand, so a change to ControlErrors, NotRunningExit or
 * the other tools' codes must be repeated in both texts.
 */
using System.Linq;

namespace Garsania.Setup
{
    public static class ControlText
    {
        /// <summary>garsania --help: the Windows or the Linux text by the host OS (Platform.IsLinux).</summary>
        public static string Usage()
        {
            // The platform is read at every call, so tests that need a fixed text call Usage(bool)
            // instead.
            return Usage(Platform.IsLinux);
        }

        public static string Usage(bool linux)
        {
            // The Linux text is a separate list, not an edit of the Windows one, so a change must
            // be made in both.
            if (linux) return UsageLinux();
            // The status exit code 3 here matches NotRunningExit; the ports code 5 is the Windows
            // text's statement of PortRepair.ProblemExit.
            return string.Join("\n", new[]
            {
                "Garsania Control: start, stop and look after the Garsania platform on this server",
                "",
                "Usage: garsania [command] [options]      (no command: the window)",
                "",
                "  run, start          start Garsania (the images are downloaded the first time)",
                "  stop                stop Garsania; your data is kept",
                "  restart             stop, then start",
                "  status [--json]     what is running, the installed version, the address, the Docker state",
                "  update [options]    update Garsania to a newer version (garsania update --help)",
                "  collect-logs [opts] collect a support bundle, upload it to support if you want (garsania collect-logs --help)",
                "  open                open Garsania in the browser",
                "  ports [--json]      do the ports Garsania publishes (80, 443, ...) answer here, and does Windows Firewall let other computers in",
                "  ports --fix         repair them: the firewall rule, then Docker's port publishing",
                "  self-update [opts]  update Garsania Control itself (garsania self-update --help)",
                "",
                "  --folder <path>     the Garsania folder (default: the folder of garsania.exe, else C:\\Program Files\\Garsania)",
                "  --help, --version",
                "",
                "Run it from an administrator Command Prompt or PowerShell.",
                "Exit codes: 0 done; status: 3 = Garsania is not running; ports: 5 = a port does not answer or is blocked (GS-CTL-009/010);",
                "250-255 GS-CTL-001..006 (docs/garsania-control.md); update: 201-227 and 229 (GS-UPD); collect-logs: 230-244 (GS-LOG);",
                "self-update: 4 = --check found a newer version, 301-317 (GS-SUP); 1223 stopped with Ctrl+C."
            });
        }

        /// <summary>
        /// Only reached through Usage(true) or on a Linux host.
        /// </summary>
        private static string UsageLinux()
        {
            // Describes the Linux folder default and the root or docker-group requirement instead
            // of the Windows administrator prompt.
            return string.Join("\n", new[]
            {
                "Garsania Control: start, stop and look after the Garsania platform on this server",
                "",
                "Usage: garsania <command> [options]",
                "       garsania            in a terminal: the interactive screen (the same as garsania tui); in a script or a pipe: this help",
                "",
                "  install [options]   install Garsania on this server (Docker Engine, your kit, Garsania Control); updates it when it is already installed: garsania install --help",
                "  tui                 the interactive terminal screen: the state, start, stop, update, pins, logs (needs a terminal)",
                "  run, start          start Garsania (the images are downloaded the first time)",
                "  stop                stop Garsania; your data is kept",
                "  restart             stop, then start",
                "  status [--json]     what is running, the installed version, the address, the Docker state",
                "  open                show the address of Garsania (opens the browser when this session has a desktop)",
                "  update [options]    update the Garsania platform (online, or --package <file> offline): garsania update --help",
                "  collect-logs [options]   collect logs and diagnostics into one zip, optionally upload it to CALVEBEX support: garsania collect-logs --help",
                "  self-update [options]    update Garsania Control itself, or set up its daily check (--enable-auto): garsania self-update --help",
                "",
                "  --folder <path>     the Garsania folder (default: the folder of garsania when it holds docker-compose.yml, else its parent folder, else /opt/garsania)",
                "  --help, --version",
                "",
                "Run it as root (sudo garsania ...) or as a user who can use Docker (a member of the docker group).",
                "Exit codes: 0 done; status: 3 = Garsania is not running; 250-255 GS-CTL-001..006 (docs/garsania-control.md); 228 = GS-CTL-007, needs root or the docker group;",
                "update: 201-227 and 229 (GS-UPD); collect-logs: 230-244 (GS-LOG); self-update: 4 = --check found a newer version, 101-117 (GS-SUP-001..017); 130 stopped with Ctrl+C."
            });
        }
    }
}
