/*
 * Turns the self-update command line into one of several paths and maps each result to console
 * lines and an exit code. The paths are usage text, a local MSI diagnosis, applying a dropped
 * plan, a version check, or a prompted install. RunConsole builds the system environment and the
 * support log, then hands a context to Run. Run parses the arguments, makes sure a log exists,
 * builds one SelfUpdateEngine and dispatches in a fixed priority. Engine outcomes are printed by
 * Check, Install and Report and logged by Note, which also writes last-result.json on quiet runs
 * that are not plan applications. SelfUpdateDiagnose builds the PASS/FAIL lines for --verify-file
 * from the environment alone, without the engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace Garsania.Setup
{
    /// <summary>
    /// The console face of the control self-update: garsania.exe self-update.
    /// Exit codes: 0 done or nothing due, 4 (--check) a newer version exists,
    /// 301-317 GS-SUP-xxx as in docs/installer-error-codes.md.
    /// </summary>
    public static class SelfUpdateCli
    {
        /// <summary>
        /// The lines are joined with a bare \n, so the whole text is one string that Run prints
        /// with a single WriteLine.
        /// </summary>
        public static string Usage()
        {
            return string.Join("\n", new[]
            {
                "garsania self-update [--check] [--quiet] [-y]",
                "",
                "  --check    show the running and the newest version of Garsania Control; exit 0 = up to date, 4 = a newer version exists",
                "  -y         do not ask before installing",
                "  --verify-file <msi> [--expect-version X] [--expect-sha256 H] [--expect-size N]",
                "             diagnostic, installs nothing, no elevation needed: runs the checks on a local MSI (size / SHA-256 when given, Authenticode and the revocation mode used,",
                "             signer, CALVEBEX, ProductVersion), one PASS / FAIL line each; exit 0 = all passed, else the GS-SUP code of the first failed check",
                "  --quiet    for the scheduled task: no question, no output unless something fails; the Settings switch applies",
                "",
                "Garsania Control downloads the newer signed setup wizard, checks it (size, SHA-256, signature, signer, version) and installs it in the background:",
                "no restart is needed and Garsania keeps running. HKLM\\SOFTWARE\\Policies\\CALVEBEX\\Garsania DisableControlSelfUpdate = 1 turns it off.",
                "Exit codes: 0 done; 4 (--check) update available; 301-317 GS-SUP-001..017 (docs/installer-error-codes.md).",
            });
        }

        /// <summary>Runs the verb and returns the exit code. exeFolder is the folder garsania.exe runs from.</summary>
        public static int RunConsole(string[] args, string exeFolder)
        {
            // RunConsole is the production entry. Run takes a prepared context, so a caller can
            // pass its own environment, streams and log instead.
            var ctx = new SelfUpdateContext { Env = new SystemSelfUpdateEnv(exeFolder) };
            // Creating the support log folder is best effort. Any failure is swallowed so that the
            // logger is still constructed.
            try { Directory.CreateDirectory(Paths.SupportLogDir); } catch { }
            ctx.Log = new Logger(SelfUpdatePaths.Log, "iso", false);
            return Run(args, ctx);
        }

        /// <summary>
        /// Parse errors are answered before a log or engine is needed, so a bad command line never
        /// reaches the engine. The dispatch order means --verify-file wins over an apply plan,
        /// which wins over --check. With none of them the default is an install.
        /// </summary>
        public static int Run(string[] args, SelfUpdateContext ctx)
        {
            SelfUpdateArgs a = SelfUpdateArgsParser.Parse(args);
            // Help is tested before Error, so when the parser sets Help the usage is printed and 0
            // returned even if Error is also set.
            if (a.Help) { ctx.Out.WriteLine(Usage()); return 0; }
            if (a.Error.Length > 0)
            {
                ctx.Err.WriteLine("[ERROR] " + SelfUpdateErrors.BadArguments.CodeLine + ": " + a.Error);
                ctx.Err.WriteLine(Usage());
                // Bad arguments exit with 316, after the error line and the usage are written to
                // the error stream.
                return SelfUpdateErrors.BadArguments.Exit;
            }
            // A context without a log gets a fallback log file in the temp folder, so every later
            // path can write to ctx.Log without a null check.
            if (ctx.Log == null)
                ctx.Log = new Logger(Path.Combine(Path.GetTempPath(), "garsania-self-update.log"), "iso", false);

            SelfUpdateEngine engine = new SelfUpdateEngine(ctx.Env, ctx.Http, ctx.Log);

            // args may be null, and the empty array keeps the join from failing. The raw arguments
            // and the running version are logged before any action.
            ctx.Log.Write("self-update " + string.Join(" ", args ?? new string[0]) + " (running " + ctx.Env.CurrentVersion + ")");

            // The diagnosis uses only the environment and never the engine, so it installs
            // nothing.
            if (a.VerifyFile.Length > 0) return VerifyFileCommand(a, ctx);
            if (a.ApplyPlan.Length > 0) return Apply(a, engine, ctx);
            if (a.Check) return Check(a, engine, ctx);
            return Install(a, engine, ctx);
        }

        /// <summary>
        /// Prints every diagnosis line, counts the failures and keeps the error of the first failed
        /// line, whose exit becomes the process exit. Example: size passes, then sha256 and
        /// authenticode fail; the summary reads "2 of N checks failed (first: GS-SUP-007 ...)" and
        /// the exit is 307.
        /// </summary>
        private static int VerifyFileCommand(SelfUpdateArgs a, SelfUpdateContext ctx)
        {
            List<DiagLine> lines = SelfUpdateDiagnose.Run(ctx.Env, a);
            int fails = 0;
            SelfUpdateError firstError = null;
            foreach (DiagLine l in lines)
            {
                // Each name is padded to 13 columns so the detail texts line up.
                ctx.Out.WriteLine((l.Pass ? "PASS  " : "FAIL  ") + l.Name.PadRight(13) + " " + l.Detail);
                if (!l.Pass) { fails++; if (firstError == null) firstError = l.Error; }
            }
            if (fails == 0)
            {
                ctx.Out.WriteLine("All " + lines.Count + " checks passed. Nothing was installed.");
                return 0;
            }
            // firstError is set here: fails is above 0, and every failed line carries a non-null
            // error, because the add helper in SelfUpdateDiagnose keeps the error for failed lines
            // only.
            ctx.Out.WriteLine(fails + " of " + lines.Count + " checks failed (first: " + firstError.CodeLine + "). Nothing was installed.");
            return firstError.Exit;
        }

        /// <summary>
        /// The helper entry: runs one dropped plan (SelfUpdatePlan.Parse) and reports its outcome.
        /// </summary>
        private static int Apply(SelfUpdateArgs a, SelfUpdateEngine engine, SelfUpdateContext ctx)
        {
            // A plan that cannot be read or parsed is logged and left null. engine.Apply is still
            // called with it, so the engine's outcome decides the report and the exit.
            SelfUpdatePlan plan = null;
            try { plan = SelfUpdatePlan.Parse(ctx.Env.ReadText(a.ApplyPlan)); }
            catch (Exception ex) { ctx.Log.Write("plan unreadable: " + ex.Message); }
            SelfUpdateOutcome outcome = engine.Apply(plan);
            return Report(outcome, a, ctx);
        }

        /// <summary>
        /// Asks the engine for a check-only outcome; Quiet marks the request as automatic. A Failed
        /// outcome goes through Report for its error lines and exit. Available prints both versions
        /// unless quiet and exits 4. Any other kind exits 0, printing the versions for UpToDate or
        /// only the message otherwise.
        /// </summary>
        private static int Check(SelfUpdateArgs a, SelfUpdateEngine engine, SelfUpdateContext ctx)
        {
            SelfUpdateOutcome o = engine.Check(new SelfUpdateRequest { Automatic = a.Quiet, CheckOnly = true });
            if (o.Kind == SelfUpdateKind.Failed) return Report(o, a, ctx);
            if (o.Kind == SelfUpdateKind.Available)
            {
                if (!a.Quiet)
                {
                    ctx.Out.WriteLine("Garsania Control " + o.Current + " (installed)");
                    ctx.Out.WriteLine("Available: " + o.Latest);
                }
                // Note gets 4 as well, so the log and last-result.json record the same exit the
                // process returns.
                Note(o, a, ctx, SelfUpdateConst.UpdateAvailableExit);
                return SelfUpdateConst.UpdateAvailableExit;
            }
            if (!a.Quiet)
            {
                if (o.Kind == SelfUpdateKind.UpToDate)
                {
                    ctx.Out.WriteLine("Garsania Control " + o.Current + " (installed)");
                    ctx.Out.WriteLine("Latest: " + o.Latest + ". " + o.Message);
                }
                else ctx.Out.WriteLine(o.Message);
            }
            Note(o, a, ctx, 0);
            return 0;
        }

        /// <summary>
        /// Checks first, then asks, then runs. A policy block on an interactive run is reported
        /// here with its own error line and hint. On a quiet run it falls through to Report, which
        /// prints nothing for that kind and returns 0, so a scheduled run blocked by policy exits 0
        /// and is recorded as off-by-policy.
        /// </summary>
        private static int Install(SelfUpdateArgs a, SelfUpdateEngine engine, SelfUpdateContext ctx)
        {
            SelfUpdateOutcome o = engine.Check(new SelfUpdateRequest { Automatic = a.Quiet, CheckOnly = true });
            if (o.Kind == SelfUpdateKind.DisabledByPolicy && !a.Quiet)
            {
                SelfUpdateError policy = SelfUpdateErrors.DisabledByPolicy;
                ctx.Err.WriteLine("[ERROR] " + policy.CodeLine + ": " + o.Message);
                ctx.Err.WriteLine("Fix: " + policy.Hint);
                Note(o, a, ctx, policy.Exit);
                return policy.Exit;
            }
            // Any kind but Available, whether up to date, switched off by setting, in maintenance
            // or failed, is reported and ends the run without installing.
            if (o.Kind != SelfUpdateKind.Available) return Report(o, a, ctx);
            if (!a.Quiet && !a.Yes)
            {
                ctx.Out.WriteLine("Update Garsania Control from " + o.Current + " to " + o.Latest + "? Garsania keeps running; the Garsania Control window and commands close while the files are replaced.");
                ctx.Out.Write("Type yes to continue: ");
                // Closed input gives null, which becomes an empty answer and so declines. Only y
                // or yes continue, in any case, after trimming.
                string answer = (ctx.ReadLine() ?? "").Trim();
                if (!answer.Equals("y", StringComparison.OrdinalIgnoreCase) && !answer.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Out.WriteLine("Nothing was changed. (Use -y to skip this question.)");
                    // Declining returns 0 without calling Note, so this case leaves no outcome
                    // line in the log.
                    return 0;
                }
            }
            // A new request without CheckOnly starts the real run. The outcome of the earlier
            // check is not passed to it.
            return Report(engine.Run(new SelfUpdateRequest { Automatic = a.Quiet }), a, ctx);
        }

        /// <summary>
        /// A Failed outcome writes its code line, its message and, when non-empty, its hint to the
        /// error stream and returns the error's exit. Any other outcome writes its message unless
        /// quiet and returns 0. o.Error and o.Hint are read without null checks, so a Failed
        /// outcome must carry both.
        /// </summary>
        private static int Report(SelfUpdateOutcome o, SelfUpdateArgs a, SelfUpdateContext ctx)
        {
            if (o.Kind == SelfUpdateKind.Failed)
            {
                ctx.Err.WriteLine("[ERROR] " + o.Error.CodeLine + ": " + o.Message);
                if (o.Hint.Length > 0) ctx.Err.WriteLine("Fix: " + o.Hint);
                Note(o, a, ctx, o.Error.Exit);
                return o.Error.Exit;
            }
            if (!a.Quiet && o.Message.Length > 0) ctx.Out.WriteLine(o.Message);
            Note(o, a, ctx, 0);
            return 0;
        }

        /// <summary>
        /// The console line for one outcome, and its word for the log: up-to-date,
        /// available, off-by-policy, off-by-setting, maintenance, handed-over, installed,
        /// already-current, cancelled, deferred or failed.
        /// </summary>
        public static string Outcome(SelfUpdateOutcome o, out string word)
        {
            // Each listed kind maps to a fixed word and line. Failed and any unlisted kind fall to
            // default, where four errors are reported as deferred instead of failed. Example: an
            // InUse error with message M gives "deferred: " plus the in-use text and "(GS-SUP-014:
            // M)", with the word deferred.
            switch (o.Kind)
            {
                case SelfUpdateKind.UpToDate:
                    word = "up-to-date";
                    return "up to date: latest " + o.Latest + " (running " + o.Current + ")";
                case SelfUpdateKind.Available:
                    word = "available";
                    return "update available: " + o.Latest + " (running " + o.Current + ")";
                case SelfUpdateKind.DisabledByPolicy:
                    word = "off-by-policy";
                    return "off by policy (DisableControlSelfUpdate = 1)";
                case SelfUpdateKind.DisabledBySetting:
                    word = "off-by-setting";
                    return "off by setting (Update Garsania Control automatically is off)";
                case SelfUpdateKind.Maintenance:
                    word = "maintenance";
                    return "maintenance: the update service is paused";
                case SelfUpdateKind.HandedOff:
                    word = "handed-over";
                    return "handed over: updating " + o.Current + " to " + o.Latest;
                case SelfUpdateKind.Installed:
                    word = "installed";
                    return "installed " + o.Latest + " (was " + o.Current + ")";
                case SelfUpdateKind.AlreadyCurrent:
                    word = "already-current";
                    return "already installed: " + o.Current;
                case SelfUpdateKind.Cancelled:
                    word = "cancelled";
                    return "cancelled";
                default:
                    SelfUpdateError e = o.Error;
                    // This is a reference comparison. It matches because each error is one shared
                    // static instance in SelfUpdateErrors.
                    if (e == SelfUpdateErrors.InUse || e == SelfUpdateErrors.SetupIncomplete
                        || e == SelfUpdateErrors.AlreadyRunning
                        || e == SelfUpdateErrors.InstallBusy)
                    {
                        word = "deferred";
                        return "deferred: " + (e == SelfUpdateErrors.InUse ? "Garsania Control window or command open"
                            : e == SelfUpdateErrors.SetupIncomplete ? "the Garsania setup is not finished"
                            : e == SelfUpdateErrors.AlreadyRunning ? "another update is running"
                            : "Windows Installer is busy")
                            + " (" + e.Code + ": " + o.Message + ")";
                    }
                    word = "failed";
                    // e may be null here, and then the line holds only the message.
                    return "failed: " + (e != null ? e.CodeLine + ": " : "") + o.Message;
            }
        }

        /// <summary>
        /// Every run reports, not only the failures: the line goes to the log (exit code in
        /// parentheses), and a quiet scheduled-task run also records it in last-result.json,
        /// the only trace such a run leaves.
        /// </summary>
        private static void Note(SelfUpdateOutcome o, SelfUpdateArgs a, SelfUpdateContext ctx, int exit)
        {
            // Logging failures are swallowed, so reporting cannot change the exit code. The result
            // file is written only for quiet runs that are not plan applications. A failure while
            // writing it is logged, and that log write is guarded too.
            string word;
            string line = Outcome(o, out word);
            try { ctx.Log.Write("self-update: " + line + " (exit " + exit + ")"); } catch { }
            if (!a.Quiet || a.ApplyPlan.Length > 0) return;
            try
            {
                // If securing the folder throws, RecordRun is skipped and the catch logs the
                // reason.
                ctx.Env.EnsureSecureFolder(ctx.Env.Root);
                SelfUpdateResultIo.RecordRun(ctx.Env,
                    Path.Combine(ctx.Env.Root, "last-result.json"),
                    ctx.Env.Now, word, line, exit);
            }
            catch (Exception ex) { try { ctx.Log.Write("could not record the run in last-result.json: " + ex.Message); } catch { } }
        }
    }

    /// <summary>One --verify-file line.</summary>
    public sealed class DiagLine
    {
        public string Name = "";
        public bool Pass;
        public string Detail = "";
        /// <summary>
        /// Null on a passing line. On a failed line it supplies the code and the exit used in the
        /// summary.
        /// </summary>
        public SelfUpdateError Error;
    }

    /// <summary>
    /// `garsania self-update --verify-file <msi>`: every check of an update download on
    /// a local MSI, one PASS or FAIL line each, nothing installed, no elevation needed —
    /// site preflight when a download is suspicious.
    /// </summary>
    public static class SelfUpdateDiagnose
    {
        /// <summary>
        /// Builds the lines in a fixed order: file, size, sha256, authenticode, signer, calvebex,
        /// productversion. It returns early only when the file is missing. The size and sha256
        /// lines appear only when an expectation was given; the productversion line always appears.
        /// The add helper drops the error on passing lines, so only failed lines carry one.
        /// </summary>
        public static List<DiagLine> Run(ISelfUpdateEnv env, SelfUpdateArgs a)
        {
            List<DiagLine> lines = new List<DiagLine>();
            Action<string, bool, string, SelfUpdateError> add = (n, p, d, e) => lines.Add(new DiagLine { Name = n, Pass = p, Detail = d, Error = p ? null : e });

            string file = a.VerifyFile;
            // A missing file is reported as bad arguments (316), and no other check runs.
            if (!env.FileExists(file)) { add("file", false, file + " does not exist.", SelfUpdateErrors.BadArguments); return lines; }
            long size = env.FileSize(file);
            add("file", true, file + " (" + size.ToString(CultureInfo.InvariantCulture) + " bytes)", null);

            // An ExpectSize of zero or less means no size line.
            if (a.ExpectSize > 0)
                add("size", size == a.ExpectSize, size == a.ExpectSize ? size + " bytes, as expected" : size + " bytes, expected " + a.ExpectSize, SelfUpdateErrors.SizeMismatch);

            if (a.ExpectSha256.Length > 0)
            {
                // The computed hash is lowercased and compared ordinally with ExpectSha256. A null
                // hash becomes empty and fails against any given value.
                string hash = (env.Sha256(file) ?? "").ToLowerInvariant();
                add("sha256", hash == a.ExpectSha256, hash == a.ExpectSha256 ? hash + ", as expected" : hash + ", expected " + a.ExpectSha256, SelfUpdateErrors.HashMismatch);
            }

            // When the environment gives no signature facts, a default SignatureFacts with status
            // "no answer" is used. Its Valid is false and its Subject empty, so the authenticode
            // and signer lines fail.
            SignatureFacts sig = env.Signature(file) ?? new SignatureFacts { Status = "no answer" };

            add("authenticode", sig.Valid, (sig.Valid ? "valid" : "NOT valid") + " (" + sig.Status + "); revocation: " + (sig.Revocation.Length > 0 ? sig.Revocation : "unknown")
                + (sig.Note.Length > 0 ? "; " + sig.Note : ""), SelfUpdateErrors.SignatureInvalid);
            // The signer line and the calvebex line both fail as GS-SUP-009. An empty subject
            // fails both of them.
            add("signer", sig.Subject.Length > 0, sig.Subject.Length > 0 ? sig.Subject : "no signer certificate could be read", SelfUpdateErrors.SignerNotCalvebex);
            bool moloSigner = SelfUpdateSigner.IsCalvebex(sig.Subject);
            add("calvebex", moloSigner, moloSigner ? "the signer has a CN or O containing CALVEBEX" : "the signer has no CN or O containing CALVEBEX", SelfUpdateErrors.SignerNotCalvebex);

            // parsedVer is true only when a ProductVersion was read and it parses under the strict
            // rule: three numbers, optionally followed by a run of zeros.
            string pv = env.MsiProductVersion(file);
            SelfVersion ver, expect = null;
            bool parsedVer = !string.IsNullOrEmpty(pv) && SelfVersion.TryParse(pv, out ver);
            // Without --expect-version the line only requires a readable ProductVersion, not one
            // that parses.
            if (a.ExpectVersion.Length > 0)
            {
                // both sides go through the same parser: 15.1.1 must pass against a
                // ProductVersion of 15.1.1.0, the form MSIs and the catalog use
                SelfVersion.TryParse(a.ExpectVersion, out expect);
                bool match = parsedVer && SelfVersion.TryParse(pv, out ver) && ver.Equals(expect);
                add("productversion", match, (string.IsNullOrEmpty(pv) ? "not readable" : pv) + (match ? ", as expected" : ", expected " + a.ExpectVersion), SelfUpdateErrors.VersionMismatch);
            }
            else add("productversion", !string.IsNullOrEmpty(pv), string.IsNullOrEmpty(pv) ? "the ProductVersion of the MSI could not be read" : pv + " (no --expect-version given)", SelfUpdateErrors.VersionMismatch);

            return lines;
        }
    }
}
