/*
 * Builds the text the update command shows: the usage, the lines of an update plan, the lines of a
 * version listing and the error line. Usage chooses the Windows or Linux text by platform, and
 * both end with the same advanced block on pins and single services. PlanLines and ListingLines
 * only read the plan or listing they are given and return a list of lines. That leaves writing
 * them to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    // ---------------------------------------------------------------------------------------------
    // Wording: the update's usage text, the plan lines and the listing lines.
    // ---------------------------------------------------------------------------------------------

    public static class UpdateText
    {
        public static string Usage()
        {
            // The two texts differ in the package file name, the default folder, the
            // --beta/--alpha short words and a closing line on running as root.
            if (Platform.IsLinux) return UsageLinux();
            // Lines are joined with "\n" on both platforms.
            return string.Join("\n", new[]
            {
                "garsania update: update the Garsania platform installed on this server",
                "",
                "  garsania update --list [--channel ga|beta|alpha] [--folder <path>]",
                "  garsania update --dry-run [--version <x.y.z.w>|latest] [--channel ...] [--package <file>]",
                "  garsania update [--version <x.y.z.w>|latest] [--channel ga|beta|alpha] [-y]",
                "  garsania update --package <garsania-update-windows-amd64-<version>.tar.gz> [-y]",
                "",
                "  --list       show the installed version and the versions this server can move to",
                "  --dry-run    show what would change, change nothing",
                "  --version    the version to move to (default: the newest offered)",
                "  --channel    release channel for the upper bound (default ga); beta and alpha ask twice unless -y",
                "  --package    update from a package file, no internet needed (Windows Server 2022 or later)",
                "  --folder     the install folder (or the compose file); default C:\\Program Files\\Garsania",
                "  -y, --yes    do not ask for confirmation",
            }.Concat(AdvancedUsage()));
        }

        static string UsageLinux()
        {
            return string.Join("\n", new[]
            {
                "garsania update: update the Garsania platform installed on this server",
                "",
                "  garsania update --list [--channel ga|beta|alpha] [--folder <path>]",
                "  garsania update --dry-run [--version <x.y.z.w>|latest] [--channel ...] [--package <file>]",
                "  garsania update [--version <x.y.z.w>|latest] [--channel ga|beta|alpha] [-y]",
                "  garsania update --package <garsania-update-linux-<amd64|arm64>-<version>.tar.gz> [-y]",
                "",
                "  --list       show the installed version and the versions this server can move to",
                "  --dry-run    show what would change, change nothing",
                "  --version    the version to move to (default: the newest offered)",
                "  --channel    release channel for the upper bound (default ga); --beta and --alpha are short for --channel beta / alpha; beta and alpha ask twice unless -y",
                "  --package    update from a package file, no internet needed",
                "  --folder     the install folder (or the compose file); default /opt/garsania",
                "  -y, --yes    do not ask for confirmation",
            }.Concat(AdvancedUsage()).Concat(new[]
            {
                "",
                "Run it as root (sudo garsania update ...) or as a user who can use Docker and write the compose file.",
            }));
        }

        /// <summary>
        /// Shared by both platform texts and always placed after the basic options.
        /// </summary>
        static string[] AdvancedUsage()
        {
            return new[]
            {
                "",
                "Advanced: pins and one service",
                "  garsania update --services [--channel ...]      the services, what they run, what is pinned, the latest",
                "  garsania update --versions <service> [--all]    the versions of one service that can be pinned (core-hub = Core Hub); the newest 40, --all for every one",
                "  garsania update --pin <service>=<version> --i-understand-pinning [--allow-downgrade] [--dry-run] [-y]",
                "                                                  pin a service to a version (any published one, older included); core-hub pins Core Hub",
                "  garsania update --pins                          what is pinned (an update leaves pinned services where they are)",
                "  garsania update --unpin <service>|all           remove a pin; no image changes",
                "  garsania update --service <service> [--version <v>] [-y]    update one service only",
                "",
                "  --pin        a pin needs --i-understand-pinning (-y alone never replaces it); a version older than the installed one also needs --allow-downgrade,",
                "               and a Core Hub downgrade backs up Core Hub's data folder first. Without the flags the console asks.",
                "  --service    only that compose service's image changes, only that service is recreated (core-hub = Core Hub)",
            };
        }

        /// <summary>
        /// The pin lines say what is still needed, judged against the acknowledgements in have;
        /// with the default None every needed acknowledgement is listed.
        /// </summary>
        public static List<string> PlanLines(UpdatePlan plan, GsVersion installed, PinAck have = PinAck.None)
        {
            var lines = new List<string>();
            // An unknown installed version prints as "?"; the variant is added only when there is
            // one.
            lines.Add("Installed Garsania: " + (installed != null ? installed.ToString() : "?")
                      + (plan.Variant.Length > 0 ? " (" + plan.Variant + ")" : ""));
            ImageChange core = plan.CoreHubChange;
            // Reports the core-hub move on its own line, from the new tag, before the pins and
            // changes.
            if (core != null)
                lines.Add("Moves Core Hub to: " + PinText.VersionOfTag(core.NewTag));
            if (plan.Pinned.Count > 0)
                lines.Add("Pinned, left as they are: " + string.Join(", ",
                    plan.Pinned.Select(p => p.Service + " " + PinText.VersionOfTag(p.PinnedTag))));
            // Only a pin that will be kept is described; a plan whose pin is not kept gets no pin
            // lines.
            if (plan.Pin != null && plan.Pin.Persist)
            {
                lines.Add("Pin: " + (plan.Pin.IsCoreHub ? "Core Hub" : plan.Pin.Service) + " -> " + plan.Pin.Tag
                          + (plan.Pin.IsDowngrade ? "  (a downgrade)" : "")
                          + "; it stays until it is unpinned");
                if (plan.Pin.DataBackup)
                    lines.Add("Core Hub's data folder is copied to the update backup folder first (the free space is checked first; if it cannot be copied, nothing changes).");
                // Empty when the given acknowledgements already cover what the pin needs, and then
                // no "Needs:" line is added.
                string missing = plan.Pin.MissingText(have);
                if (missing.Length > 0)
                    lines.Add("Needs: " + missing + " (the console asks when it runs interactively)");
            }
            // Returns early, so a plan without changes shows neither a disk estimate nor warnings.
            if (!plan.HasChanges)
            {
                lines.Add("No image changes.");
                return lines;
            }
            lines.Add("Image changes (" + plan.Changes.Count + "):");
            // Service names are padded to the longest name in the plan: with "db" and "core-hub"
            // the width is 8, so the arrows line up. Math.Max keeps the width at least 1.
            foreach (ImageChange c in plan.Changes)
                lines.Add("  " + c.Service.PadRight(Math.Max(1, plan.Changes.Max(x => x.Service.Length))) + "  "
                          + c.OldRef + " -> " + c.NewRef
                          + (c.Downgrade ? "  (older)" : ""));
            // A size of zero or less is left out rather than printed as zero.
            if (plan.EstimatedBytes > 0)
                lines.Add("Disk needed (rough): " + ByteFormat.Size(plan.EstimatedBytes));
            foreach (string w in plan.Warnings) lines.Add("WARNING: " + w);
            return lines;
        }

        /// <summary>
        /// The lines in order: installed, an optional variant-switch note, channel, offered,
        /// newest, what is not offered and why, then pins.
        /// </summary>
        public static List<string> ListingLines(UpdateListing l)
        {
            var lines = new List<string>();
            lines.Add("Installed:  Garsania " + l.Installed.Version + (l.Installed.Variant.Length > 0 ? " (" + l.Installed.Variant + ")" : "")
                      + " in " + l.Installed.InstallFolder);
            if (l.Installed.SwitchesVariant)
                lines.Add("Note:       " + l.Installed.VariantSwitchNote + " (" + l.Installed.Variant + " -> " + l.Installed.TargetVariant + ")");
            lines.Add("Channel:    " + l.Channel.ToUpperInvariant() + " (latest " + l.Bound + ")");
            // An empty offer list is shown as "none (up to date)", not as an empty line.
            lines.Add("Offered:    " + (l.Offered.Count > 0 ? string.Join(", ", l.Offered.Select(v => v.ToString()))
                                                              : "none (up to date)"));
            if (l.Newest != null) lines.Add("Newest:     " + l.Newest);
            foreach (SkippedVersion s in l.Skipped)
                lines.Add("Not offered: " + s.Version + " (" + s.Reason + ")");
            if (l.Pins.Count > 0)
                lines.Add("Pinned:     " + string.Join(", ", l.Pins.Select(p => p.Service + " " + p.Version))
                          + " (an update leaves them where they are; garsania update --pins, --unpin)");
            // The core-hub pin is found by matching the installed core-hub service name; with no
            // core-hub known, or no pin on it, the extra note is left out.
            PinEntry coreHubPin = l.Installed.CoreHub != null
                ? l.Pins.FirstOrDefault(p => p.Service == l.Installed.CoreHub.Service) : null;
            if (coreHubPin != null)
                lines.Add("Note:       Core Hub is pinned to " + coreHubPin.Version
                          + ": the versions above are not applied by an update until you unpin it.");
            return lines;
        }

        /// <summary>
        /// The error's own code line comes first, followed by ": " and the message.
        /// </summary>
        public static string ErrorText(UpdateError e, string message)
        {
            return e.CodeLine + ": " + message;
        }
    }
}
