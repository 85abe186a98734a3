/*
 * Turns the update command's words into an UpdateArgs record, bundles what one update run is wired
 * with, and prints an update's steps to a console. UpdateArgsParser.Parse reads every word first
 * and stops at the first unknown option or missing value. It then checks the combination in a
 * fixed order, and only after that fills in the options, the pin or service target and the mode.
 * UpdateCliContext carries the writer, line reader, host and transport that an entry point passes
 * on. ConsoleUpdateSink turns step changes and progress snapshots into numbered lines; its
 * progress state is reset by each step that starts running.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    // ---------------------------------------------------------------------------------------------
    // The update command's words, read once and as a whole: known options kept for later
    // questions within the same run, unknown ones refused.
    // ---------------------------------------------------------------------------------------------

    public sealed class UpdateArgs
    {
        /// <summary>
        /// ChannelGiven records that a channel word was given at all, so later checks can refuse it
        /// where it does not apply, even when its value equals the default.
        /// </summary>
        public bool Yes, ChannelGiven;
        public UpdateMode Mode = UpdateMode.Apply;
        public UpdateOptions Options = new UpdateOptions();
        /// <summary>
        /// Empty means no error; Parse returns as soon as this is set, so it holds at most one
        /// message, the first problem found.
        /// </summary>
        public string Error = "";

        // A --versions inquiry's wanted service; "" for every other mode.
        public string VersionsOf = "";
        // An --unpin request's wanted service; "" for every other mode.
        public string UnpinWhat = "";
        // --all on a --versions inquiry: every version, not the newest 40.
        public bool All;
    }

    /// <summary>
    /// Parsing runs in two passes: a word-by-word scan that only records what was seen, then a
    /// cross-check of the whole set.
    /// </summary>
    public static class UpdateArgsParser
    {
        static bool ValidVersion(string v)
        {
            GsVersion g;
            // Used only for --version without --service; "latest" is let through before this is
            // asked.
            return GsVersion.TryParse(v, out g, false);
        }

        public static UpdateArgs Parse(IEnumerable<string> args)
        {
            var out_ = new UpdateArgs();
            // ToList works on a copy, so dropping a leading "update" word leaves the caller's
            // sequence as it was; a null sequence parses as no words, which means Apply mode with
            // default options.
            var list = (args ?? new string[0]).ToList();
            // The command word is matched case-insensitively and only in first place; "update"
            // anywhere else is an unknown option.
            if (list.Count > 0 && string.Equals(list[0], "update", StringComparison.OrdinalIgnoreCase))
                list.RemoveAt(0);

            // These are recorded, not acted on: whether a combination is allowed is only known
            // once every word has been read.
            bool list_only = false, dry = false, help = false, pinsOnly = false, servicesOnly = false;
            bool ackFlag = false, downgradeFlag = false;
            string pinRaw = null, serviceRaw = null, versionsRaw = null, unpinRaw = null;
            int pinCount = 0;
            for (int i = 0; i < list.Count; i++)
            {
                string raw = list[i];
                string key = raw, val = null;
                // Only words starting with "--" are split at '=', and only when '=' is not the
                // first character: "--channel=Beta" gives key "--channel" and value "Beta", while
                // "-y=1" stays one unknown key.
                int eq = raw.StartsWith("--") ? raw.IndexOf('=') : -1;
                if (eq > 0) { key = raw.Substring(0, eq); val = raw.Substring(eq + 1); }
                // Supplies an option's value, either the part after '=' or the next word. The
                // lambda shares the loop variable i, so taking the next word also advances the
                // loop past it.
                Func<string> take = () =>
                {
                    if (val != null) return val;
                    // A following word that starts with '-' is not taken as a value, so "--version
                    // --yes" fails with "--version needs a value." instead of swallowing --yes.
                    if (i + 1 < list.Count && !list[i + 1].StartsWith("-")) return list[++i];
                    // Returns "" rather than null so the callers' Trim() still works; the error
                    // set here ends the parse at the check after the switch.
                    out_.Error = key + " needs a value."; return "";
                };
                // Keys are compared lower-cased, so "--DRY-RUN" matches; the error message still
                // quotes the word as it was typed.
                switch (key.ToLowerInvariant())
                {
                    case "--list": list_only = true; break;
                    case "--pins": pinsOnly = true; break;
                    case "--services": servicesOnly = true; break;
                    case "--versions": versionsRaw = take().Trim(); break;
                    case "--unpin": unpinRaw = take().Trim(); break;
                    case "--pin": pinRaw = take().Trim(); pinCount++; break;
                    case "--service": serviceRaw = take().Trim(); break;
                    case "--i-understand-pinning": ackFlag = true; break;
                    case "--allow-downgrade": downgradeFlag = true; break;
                    case "--all": out_.All = true; break;
                    case "--dry-run": case "--dryrun": dry = true; break;
                    case "--yes": case "-y": out_.Yes = true; break;
                    case "--help": case "-h": case "-?": help = true; break;
                    case "--version": out_.Options.Version = take().Trim(); break;
                    case "--channel":
                        out_.Options.Channel = take().Trim().ToLowerInvariant();
                        out_.ChannelGiven = true;
                        break;
                    // Short words for the "beta"/"alpha" channels, Linux only: on Windows they are
                    // unknown options and --channel is the way.
                    case "--beta":
                    case "--alpha":
                        // On other platforms these words get exactly the same message as any
                        // unknown option.
                        if (!Platform.IsLinux) { out_.Error = "Unknown option '" + raw + "'."; break; }
                        // The channel is the key without its two dashes: "--beta" gives "beta".
                        out_.Options.Channel = key.Substring(2).ToLowerInvariant();
                        out_.ChannelGiven = true;
                        break;
                    // Surrounding double quotes are stripped, so a quoted path that reached the
                    // program with its quotes still names the file.
                    case "--package": out_.Options.PackagePath = take().Trim().Trim('"'); break;
                    case "--folder": out_.Options.InstallFolder = take().Trim().Trim('"'); break;
                    default: out_.Error = "Unknown option '" + raw + "'."; break;
                }
                // Stops at the first bad word; later words are never looked at.
                if (out_.Error.Length > 0) return out_;
            }
            // Help goes ahead of every combination check, so "--help --list --pins" shows usage.
            // An unknown word before or after it has already returned an error, though.
            if (help) { out_.Mode = UpdateMode.Help; return out_; }

            var o = out_.Options;
            // A non-empty package path means an offline update, which rules out the online-only
            // options checked below.
            bool packaged = o.PackagePath.Length > 0;
            // Counts the modes that must stand alone; more than one of them is refused first.
            int inquiries = (list_only ? 1 : 0) + (pinsOnly ? 1 : 0) + (servicesOnly ? 1 : 0)
                             + (versionsRaw != null ? 1 : 0) + (unpinRaw != null ? 1 : 0);
            bool pinOrService = pinRaw != null || serviceRaw != null;
            // Only the first matching rule reports. For example, "--pins --channel beta" passes
            // the inquiry rule, because --channel is not in its list, and fails on the next one.
            // "--services --channel beta" passes both. For "--pin chronos" IndexOf('=') is -1, and
            // for "--pin =1.0" it is 0, so both fail the "<service>=<version>" rule. The
            // version-format rule is skipped with --service, where the version goes into the
            // target as given.
            if (inquiries > 1)
                out_.Error = "--list, --pins, --services, --versions and --unpin each stand alone: give one of them.";
            else if (list_only && (pinOrService || ackFlag || downgradeFlag))
                out_.Error = "--list only lists: it takes no --pin or --service.";
            else if (inquiries == 1 && !list_only && (pinOrService || packaged || dry || out_.Yes || ackFlag
                                                      || downgradeFlag || o.Version.Length > 0))
                out_.Error = "--pins, --services, --versions and --unpin only list or unpin: they take no update options (--channel and --folder apply to some).";
            else if ((pinsOnly || unpinRaw != null) && out_.ChannelGiven)
                out_.Error = "--channel does not apply to --pins and --unpin.";
            else if (versionsRaw != null && versionsRaw.Length == 0)
                out_.Error = "--versions needs a service name.";
            else if (unpinRaw != null && unpinRaw.Length == 0)
                out_.Error = "--unpin needs a service name or all.";
            else if (pinCount > 1)
                out_.Error = "Pin one service at a time: give --pin once.";
            else if (pinRaw != null && serviceRaw != null)
                out_.Error = "--pin and --service cannot be used together: --pin <service>=<version> already names the service.";
            else if (pinRaw != null && (packaged || o.Version.Length > 0))
                out_.Error = packaged ? "--pin pins an image from Docker Hub; it cannot be used with --package."
                                      : "--pin <service>=<version> names the version: --version does not apply.";
            else if (serviceRaw != null && packaged)
                out_.Error = "--service updates one image from Docker Hub; it cannot be used with --package.";
            else if (serviceRaw != null && serviceRaw.Length == 0)
                out_.Error = "--service needs a service name.";
            else if (out_.All && versionsRaw == null)
                out_.Error = "--all goes with --versions <service>.";
            // The pinning flags only go with --pin, and --pin names both the service and the version.
            else if ((ackFlag || downgradeFlag) && pinRaw == null)
                out_.Error = "--i-understand-pinning and --allow-downgrade only go with --pin.";
            else if (pinRaw != null && pinRaw.IndexOf('=') <= 0)
                out_.Error = "--pin needs <service>=<version>, for example --pin chronos=0.2.4 or --pin core-hub=2.2.11.12.";
            else if (pinRaw != null && pinRaw.Substring(pinRaw.IndexOf('=') + 1).Trim().Length == 0)
                out_.Error = "--pin needs a version after the =.";
            else if (list_only && dry)
                out_.Error = "--list and --dry-run cannot be used together.";
            else if (packaged && o.Version.Length > 0)
                out_.Error = "--version applies to online updates; the package decides the version.";
            else if (packaged && out_.ChannelGiven)
                out_.Error = "--channel applies to online updates only.";
            else if (!UpdateCatalog.ValidChannel(o.Channel))
                out_.Error = "'" + o.Channel + "' is not a channel: use ga, beta or alpha.";
            else if (serviceRaw == null && o.Version.Length > 0 && !string.Equals(o.Version, "latest", StringComparison.OrdinalIgnoreCase) && !ValidVersion(o.Version))
                out_.Error = "'" + o.Version + "' is not a version: use a 4-part version such as 2.3.0.1, or latest.";
            // Nothing below runs on a refused combination, so Acks, Target and Mode keep their
            // defaults in an error result.
            if (out_.Error.Length > 0) return out_;

            // The acknowledgements: --i-understand-pinning acknowledges a pin and its version;
            // --allow-downgrade a target below the installed version.
            PinAck ack = PinAck.None;
            if (ackFlag) ack |= PinAck.Pin | PinAck.Version;
            if (downgradeFlag) ack |= PinAck.Downgrade;
            // Set even without --pin; there it is always None, because the checks above refuse
            // either flag without --pin.
            o.Acks = ack;

            // The checks above guarantee a '=' after at least one character and a non-empty
            // version, so both substrings exist. "--pin chronos=0.2.4" gives service "chronos" and
            // version "0.2.4".
            if (pinRaw != null)
            {
                int eq = pinRaw.IndexOf('=');
                o.Target = new UpdateTarget { Service = pinRaw.Substring(0, eq).Trim(),
                                              Version = pinRaw.Substring(eq + 1).Trim(), Pin = true };
            }
            else if (serviceRaw != null)
                o.Target = new UpdateTarget { Service = serviceRaw, Version = o.Version, Pin = false };

            // Unused inquiry fields stay "" rather than null, as the field comments state.
            out_.VersionsOf = versionsRaw ?? "";
            out_.UnpinWhat = unpinRaw ?? "";
            // Validation lets at most one inquiry through, so this order only decides between the
            // rest: --list wins over --dry-run, which wins over a plain update.
            out_.Mode = pinsOnly ? UpdateMode.Pins : servicesOnly ? UpdateMode.Services
                      : versionsRaw != null ? UpdateMode.Versions : unpinRaw != null ? UpdateMode.Unpin
                      : list_only ? UpdateMode.List : dry ? UpdateMode.Plan : UpdateMode.Apply;
            // DryRun follows the mode, so it is true only for Plan; --dry-run with an inquiry is
            // refused earlier.
            o.DryRun = out_.Mode == UpdateMode.Plan;
            return out_;
        }
    }

    // ---------------------------------------------------------------------------------------------
    // One update run's plumbing: the log, the process control, the output stream, the
    // confirmation reader, the host, and the transport, named once for every update entry point.
    // ---------------------------------------------------------------------------------------------

    public sealed class UpdateCliContext
    {
        /// <summary>
        /// Log and Ctl have no default and stay null until the caller sets them; the other members
        /// default to the console and the system host and web transport.
        /// </summary>
        public Logger Log;
        public ProcControl Ctl;
        public System.IO.TextWriter Out = Console.Out;
        public Func<string> ReadLine = Console.ReadLine;
        public IUpdateHost Host = new SystemUpdateHost();
        public IUpdateHttp Http = new WebUpdateHttp();

        public UpdateCliContext() { }
    }

    // ---------------------------------------------------------------------------------------------
    // The console sink: one line per step and its outcome. Progress lines tick every 10 percent,
    // never louder.
    // ---------------------------------------------------------------------------------------------

    public sealed class ConsoleUpdateSink : UpdateSinkBase
    {
        /// <summary>
        /// The writer that every line goes to; write failures are swallowed in Write.
        /// </summary>
        readonly System.IO.TextWriter _w;
        /// <summary>
        /// Chosen once by offline or online, it gives both the step's title and the total in the
        /// "[n/total]" prefix, so the step order has to match the chosen array.
        /// </summary>
        readonly string[] _titles;
        /// <summary>
        /// The last printed percentage for each progress kind; -10 sits in band -1, so the first
        /// 0..9% report always prints.
        /// </summary>
        int _lastPull = -10, _lastFiles = -10;
        /// <summary>
        /// When file progress last printed; it lets a line through every 30 seconds even when the
        /// band does not change.
        /// </summary>
        DateTime _lastFilesAt = DateTime.MinValue;

        public ConsoleUpdateSink(System.IO.TextWriter w, bool offline)
        {
            _w = w;
            _titles = offline ? UpdateSteps.OfflineTitles : UpdateSteps.OnlineTitles;
        }

        public override void StepChanged(UpdateStep step, StepState state, string note)
        {
            string line;
            switch (state)
            {
                case StepState.Running:
                    // Steps are shown 1-based: step index 1 prints as "[2/total] title...".
                    line = "[" + ((int)step + 1) + "/" + _titles.Length + "] " + _titles[(int)step] + "...";
                    // A new step starts its progress bands afresh, so a step whose progress starts
                    // below the previous step's last band still prints.
                    _lastPull = -10; _lastFiles = -10;
                    break;
                case StepState.Done: line = "      done" + (!string.IsNullOrEmpty(note) ? " (" + note + ")" : ""); break;
                case StepState.Skipped: line = "      skipped" + (!string.IsNullOrEmpty(note) ? " (" + note + ")" : ""); break;
                case StepState.Failed: line = "      FAILED" + (!string.IsNullOrEmpty(note) ? ": " + note : ""); break;
                // Any other state prints nothing.
                default: return;
            }
            Write(line);
        }

        public override void PullProgress(PullSnapshot s)
        {
            if (!s.Determinate) return;
            // The cast truncates: a fraction of 0.376 gives 37, band 3.
            int pct = (int)(s.Fraction * 100.0);
            // Prints only when the tens band changes: 37% after 31% is silent, 40% prints. The
            // -10 start puts band 0 apart, so 0..9% prints once.
            if (pct / 10 == _lastPull / 10) return;
            _lastPull = pct;
            Write("      " + pct + "%  " + s.Headline);
        }

        public override void FilesProgress(OfflineProgress p)
        {
            // Progress without a known fraction prints nothing.
            if (!p.Determinate) return;
            int pct = (int)(p.Fraction * 100.0);
            // Silent only when both the band is unchanged and less than 30 seconds have passed
            // since the last line: 42% after 41% prints if 30 seconds went by.
            if (pct / 10 == _lastFiles / 10 && (DateTime.UtcNow - _lastFilesAt).TotalSeconds < 30) return;
            _lastFiles = pct; _lastFilesAt = DateTime.UtcNow;
            Write("      " + pct + "%  " + p.Headline + (p.Detail.Length > 0 ? "  " + p.Detail : ""));
        }

        public override void Warning(string text) { }

        void Write(string s)
        {
            // A failing writer does not interrupt the update; the line is simply lost.
            try { _w.WriteLine(s); } catch { }
        }
    }
}
