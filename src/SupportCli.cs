/*
 * Parses the collect-logs arguments into a SupportRequest, runs it through SupportSession.Run and
 * prints the outcome. Parse walks the arguments once, accepting both '--name value' and
 * '--name=value', and then checks combinations that single options cannot: voucher against ticket
 * or e-mail, delete against local-only, and half a ticket/e-mail pair. The parameterless
 * RunConsole wires Ctrl+C to a cancellation token and the real console streams, then calls the
 * stream-based overload. That overload parses, lets the caller complete the request, clears
 * identity for local-only runs, and maps the outcome to an exit code: 0 on success, the error's
 * Exit otherwise.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>
    /// The collect-logs command line of the Garsania Setup executable, parsed and run
    /// without a window so ticket and e-mail never end up in an application log.
    /// </summary>
    public static class SupportCli
    {
        /// <summary>
        /// Help text for Windows; it leaves out --no-upload, which Parse rejects there, while the
        /// Linux text adds the sudo/Docker note. UsageText prints the right one after every
        /// argument error and for --help.
        /// </summary>
        public const string Usage =
            "Usage: garsania collect-logs [options]\n" +
            "  --days N               files modified in the last N days (1-30, default 3)\n" +
            "  --max-mb N             size budget of log data in MB (default 1024)\n" +
            "  --tail N               docker logs: last N lines per container (default 50000)\n" +
            "  --install-dir <path>   the Garsania folder (the folder of docker-compose.yml); --folder <path> does the same\n" +
            "  --out <dir>            where the bundle is written (default %ProgramData%\\CALVEBEX\\Garsania\\support)\n" +
            "  --local-only           make the bundle, do not upload\n" +
            "  --voucher GSV-XXXX-XXXX-XXXX   upload into your support ticket (the voucher is on the ticket page of the support portal and in the ticket e-mail)\n" +
            "  --ticket X --email Y   legacy upload with the ticket number and the e-mail address of the ticket (not together with --voucher)\n" +
            "  --delete-after-upload  delete the local zip after a verified upload\n" +
            "Exit codes: 0 ok, 230-244 GS-LOG-001..018 (docs/installer-error-codes.md).";

        public const string UsageLinux =
            "Usage: garsania collect-logs [options]\n" +
            "  --days N               files modified in the last N days (1-30, default 3)\n" +
            "  --max-mb N             size budget of log data in MB (default 1024)\n" +
            "  --tail N               docker logs: last N lines per container (default 50000)\n" +
            "  --install-dir <path>   the Garsania folder (the folder of docker-compose.yml); --folder <path> does the same\n" +
            "  --out <dir>            where the bundle is written (default /var/lib/garsania/support as root, else ~/.local/state/garsania/support)\n" +
            "  --local-only           make the bundle, do not upload (--no-upload does the same)\n" +
            "  --voucher GSV-XXXX-XXXX-XXXX   upload into your support ticket (the voucher is on the ticket page of the support portal and in the ticket e-mail)\n" +
            "  --ticket X --email Y   legacy upload with the ticket number and the e-mail address of the ticket (not together with --voucher)\n" +
            "  --delete-after-upload  delete the local zip after a verified upload\n" +
            "Run it as root (sudo garsania collect-logs ...) or as a user who can use Docker.\n" +
            "Exit codes: 0 ok, 230-244 GS-LOG-001..018 (docs/installer-error-codes.md).";

        /// <summary>
        /// Chosen on each read from Platform.IsLinux, so the help shown matches the options Parse
        /// accepts on this host.
        /// </summary>
        public static string UsageText { get { return Platform.IsLinux ? UsageLinux : Usage; } }

        /// <summary>Returns false (with <paramref name="error"/> set) when the arguments are wrong;
        /// <paramref name="help"/> is returned for --help.</summary>
        public static bool Parse(string[] args, out SupportRequest request, out string error, out bool help)
        {
            // All three out values are assigned before the loop, so a caller gets a default
            // request even when parsing fails part way.
            request = new SupportRequest();
            error = null;
            help = false;

            // A null args array counts as empty and yields the default request; i is advanced
            // inside value() as well as by the loop.
            for (var i = 0; i < (args ?? new string[0]).Length; i++)
            {
                var raw = args[i];
                var name = raw;
                string inline = null;
                // Splits '--days=7' into the name '--days' and the inline value '7'. The '=' must
                // follow at least one name character, so '--=x' stays whole and falls through to
                // the unknown-option error; only the first '=' splits, so '--out=a=b' gives the
                // value 'a=b'.
                if (raw.StartsWith("--") && raw.IndexOf('=') > 2)
                {
                    name = raw.Substring(0, raw.IndexOf('='));
                    inline = raw.Substring(raw.IndexOf('=') + 1);
                }
                // Reads an option's value: the inline part if there was one, else the next
                // argument, advancing the captured loop index so that argument is not parsed again
                // as an option. It takes the next argument whatever it looks like, so '--out
                // --days' sets the folder to '--days'. It returns null only when the arguments ran
                // out.
                Func<string> value = () => inline != null ? inline
                    : (i + 1 < args.Length ? args[++i] : null);

                // Option names match regardless of case: '--DAYS' works like '--days'.
                switch ((name ?? "").ToLowerInvariant())
                {
                    // Help wins at once: later arguments are not read and the combination checks
                    // below are skipped, but an error in an earlier option has already returned
                    // false.
                    case "--help": case "-h": case "-?": help = true; return true;

                    case "--days":
                        int days;
                        // '--days 0', '--days 31' and '--days x' all fail with the same message;
                        // the ceiling comes from SupportOptions.MaxDays.
                        if (!Int(value(), out days) || days < 1 || days > SupportOptions.MaxDays) { error = "--days must be a number from 1 to " + SupportOptions.MaxDays + "."; return false; }
                        request.Bundle.Days = days;
                        break;
                    case "--max-mb":
                        int mb;
                        if (!Int(value(), out mb) || mb < 1) { error = "--max-mb must be a number of MB, 1 or more."; return false; }
                        // MB are binary: '--max-mb 5' gives 5 * 1024 * 1024 = 5,242,880 bytes. The
                        // cast to long comes before the multiplication, so even int.MaxValue MB
                        // does not overflow.
                        request.Bundle.MaxBytes = (long)mb * 1024 * 1024;
                        break;
                    case "--tail":
                        int tail;
                        if (!Int(value(), out tail) || tail < 1) { error = "--tail must be a number of lines, 1 or more."; return false; }
                        request.Bundle.DockerTail = tail;
                        break;
                    case "--install-dir": case "--folder":
                        var folder = value();
                        // The message echoes the option name as typed, so it names whichever of
                        // the two aliases was used.
                        if (string.IsNullOrWhiteSpace(folder)) { error = name + " needs a folder."; return false; }
                        request.Bundle.InstallDir = folder;
                        break;
                    case "--out":
                        var outDir = value();
                        if (string.IsNullOrWhiteSpace(outDir)) { error = "--out needs a folder."; return false; }
                        request.Bundle.OutDir = outDir;
                        break;
                    case "--local-only": case "--no-upload":
                        // '--no-upload' is only a Linux spelling; on other hosts it gets the same
                        // message as any unknown option.
                        if (name.ToLowerInvariant() == "--no-upload" && !Platform.IsLinux) { error = "Unknown option '" + raw + "'."; return false; } // the Linux CLI spelling
                        request.LocalOnly = true;
                        break;
                    case "--voucher":
                        // The voucher is the ticket's portal identity: it replaces the ticket number and
                        // e-mail address pair, so an empty value has to fail here rather than silently
                        // fall back to a local-only bundle.
                        var voucher = value();
                        if (string.IsNullOrWhiteSpace(voucher)) { error = "--voucher needs the voucher of your support ticket (GSV-XXXX-XXXX-XXXX)."; return false; }
                        request.Voucher = voucher;
                        break;
                    case "--ticket":
                        // Only a missing value fails here; an empty or malformed ticket is left to
                        // SupportValidation.Ticket when the session runs.
                        if (value() == null) { error = "--ticket needs a value."; return false; }
                        // value() has already moved i onto the consumed argument, so args[i] is
                        // that same value when it was not inline.
                        request.Ticket = inline != null ? inline : args[i];
                        break;
                    case "--email":
                        var email = value();
                        // As with --ticket, an empty string passes here; the pair check below and
                        // SupportValidation.Email deal with it.
                        if (email == null) { error = "--email needs a value."; return false; }
                        request.Email = email;
                        break;
                    case "--delete-after-upload":
                        request.DeleteAfterUpload = true;
                        break;
                    default:
                        error = "Unknown option '" + raw + "'.";
                        return false;
                }
            }

            // The voucher and the legacy pair both say "who is this for", so both at once is ambiguous.
            if (!string.IsNullOrWhiteSpace(request.Voucher)
                && (!string.IsNullOrWhiteSpace(request.Ticket) || !string.IsNullOrWhiteSpace(request.Email)))
            { error = "--voucher cannot be used with --ticket and --email: give the voucher of your support ticket, or (legacy) the ticket number and e-mail address."; return false; }
            // Deleting after the upload needs an upload, which --local-only rules out.
            if (request.DeleteAfterUpload && request.LocalOnly)
            { error = "--delete-after-upload cannot be used with --local-only."; return false; }
            // Half an identification is worse than none.
            if (!request.LocalOnly && string.IsNullOrWhiteSpace(request.Ticket) != string.IsNullOrWhiteSpace(request.Email))
            { error = "Give both --ticket and --email to upload, or --local-only."; return false; }
            // A valid request may still carry no identification; SupportSession then makes the
            // bundle locally and suggests a voucher.
            return true;
        }

        /// <summary>
        /// Invariant culture keeps parsing the same under every machine locale; the Integer style
        /// allows surrounding whitespace and a sign, so '-3' parses and is then rejected by the
        /// range checks.
        /// </summary>
        static bool Int(string s, out int n)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>The console entry point. 235 = invalid arguments.</summary>
        public static int RunConsole(string[] args)
        {
            // One token source per run; Ctrl+C cancels it instead of ending the process, so the
            // session can report the cancellation and keep a finished bundle.
            using (var cts = new CancellationTokenSource())
            {
                // Setting e.Cancel keeps the process alive; any exception from Cancel, for
                // instance once the source is disposed, is swallowed so the console handler never
                // throws.
                ConsoleCancelEventHandler handler = (s, e) => { e.Cancel = true; try { cts.Cancel(); } catch { } };
                Console.CancelKeyPress += handler;
                // On Linux the request gets a LinuxHost before the run; elsewhere Host stays null,
                // which SupportOptions takes as the real host. The handler is removed in finally,
                // before the using block disposes the source.
                try { return RunConsole(args, Console.Out, Console.Error, r => { if (Platform.IsLinux) r.Bundle.Host = new LinuxHost(); }, cts.Token); }
                finally { Console.CancelKeyPress -= handler; }
            }
        }

        /// <summary>Same, over supplied streams: what the tests drive (nothing read from Console).
        /// <paramref name="configure"/> may complete the request.</summary>
        public static int RunConsole(string[] args, TextWriter output, TextWriter error, Action<SupportRequest> configure, CancellationToken ct)
        {
            SupportRequest request; string bad; bool help;
            // Argument errors go to the error stream with code, name and reason, followed by the
            // usage text, and return 235 without starting the session.
            if (!Parse(args, out request, out bad, out help))
            { error.WriteLine("[ERROR] " + SupportErrors.BadArguments.Code + " " + SupportErrors.BadArguments.Name + ": " + bad); error.WriteLine(UsageText); return SupportErrors.BadArguments.Exit; }
            // Help is checked only after Parse succeeded; it prints to standard output and exits
            // 0.
            if (help) { output.WriteLine(UsageText); return 0; }
            // configure runs after parsing, so it can override anything the arguments set.
            if (configure != null) configure(request);
            // Local-only clears every identity field after configure, so WantsUpload turns false
            // and the session receives no identity even if configure filled one in.
            if (request.LocalOnly) { request.Ticket = ""; request.Email = ""; request.Voucher = ""; }

            // The header reflects the request after clearing, e.g. '(local only)' for a run with
            // no voucher, ticket or e-mail.
            output.WriteLine("Garsania support bundle" + (request.WantsUpload ? " (collect and upload)" : " (local only)")
                + ": last " + request.Bundle.Days + " day(s), up to " + ByteFormat.Size(request.Bundle.MaxBytes) + " of logs.");

            // Step and progress lines go to standard output through the console sink while the
            // session runs; Ctrl+C reaches it through ct.
            var outcome = SupportSession.Run(request, new ConsoleSupportSink(output), ct);

            // The bundle summary prints whenever a zip was produced, also when the upload then
            // failed, so the operator sees where the file is before the error.
            if (outcome.Bundle != null)
            {
                output.WriteLine();
                // When the zip was deleted after the upload the path is still shown, marked as
                // deleted.
                output.WriteLine("Bundle   : " + (outcome.LocalDeleted ? outcome.Bundle.ZipPath + " (deleted after the upload)" : outcome.Bundle.ZipPath));
                output.WriteLine("Size     : " + ByteFormat.Size(outcome.Bundle.ZipBytes) + " (" + outcome.Bundle.Entries + " entries, " + outcome.Bundle.FilesAdded + " files, " + outcome.Bundle.FilesSkipped + " skipped)");
                foreach (var w in outcome.Bundle.Warnings) output.WriteLine("Warning  : " + w.Code + " " + w.Message);
            }

            // Any outcome error, cancellation included, goes to the error stream with its code and
            // name, plus a 'Fix:' line when the hint is not empty, and the run exits with the
            // outcome's exit code.
            if (outcome.Error != null)
            {
                error.WriteLine("[ERROR] " + outcome.Error.Code + " " + outcome.Error.Name + ": " + outcome.Message);
                if (outcome.Hint.Length > 0) error.WriteLine("Fix: " + outcome.Hint);
                return outcome.ExitCode;
            }

            // Success prints the session's message, such as the saved path or the upload result,
            // and exits 0.
            output.WriteLine(outcome.Message);
            return 0;
        }
    }
}
