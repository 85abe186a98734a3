/*
 * Holds the request and outcome of one collect-logs run and the session that turns one into the
 * other. SupportSession.Run first validates and pre-checks the upload identity (a voucher, or the
 * legacy ticket and e-mail pair), then builds the bundle, then uploads it or records why not, and
 * can delete the local zip afterwards. Every failure it meets, including cancellation and
 * exceptions, ends in Fail, which stamps error, exit code, message and hint onto the same outcome
 * so data gathered earlier stays on it. ConsoleSupportSink is the console view of the steps and
 * progress reported during the run.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Garsania.Setup
{
    // One request, one outcome and the small helpers the collector and the uploader share.
    public sealed class SupportRequest
    {
        /// <summary>
        /// Parse fills Bundle; it never touches Upload, which keeps its defaults unless a configure
        /// callback changes it.
        /// </summary>
        public SupportOptions Bundle = new SupportOptions();
        public UploadOptions Upload = new UploadOptions();
        /// <summary>
        /// Identity fields start empty, not null, so the blank checks in Parse and WantsUpload
        /// treat "not given" and "" alike.
        /// </summary>
        public string Ticket = "";
        public string Email = "";
        public string Voucher = "";
        public bool LocalOnly;            // make the bundle, do not upload (--local-only / --no-upload)
        public bool DeleteAfterUpload;    // remove the local bundle after a verified upload

        /// <summary>The official way to tie the bundle to a ticket: the voucher copied from the ticket
        /// page or from the ticket e-mail. Legacy ticket number + e-mail address pairs are still accepted.</summary>
        public bool UsesVoucher { get { return !LocalOnly && !string.IsNullOrWhiteSpace(Voucher); } }
        /// <summary>
        /// True when not local-only and any identity field is filled; a lone ticket or e-mail still
        /// counts, so the validation in Run, not this test, reports an incomplete pair.
        /// </summary>
        public bool WantsUpload
        {
            get
            {
                return !LocalOnly && (!string.IsNullOrWhiteSpace(Voucher)
                    || !string.IsNullOrWhiteSpace(Ticket) || !string.IsNullOrWhiteSpace(Email));
            }
        }
    }

    /// <summary>
    /// ExitCode stays 0 and Error null unless Fail runs; RunConsole treats a non-null Error as
    /// failure.
    /// </summary>
    public sealed class SupportOutcome
    {
        public int ExitCode;
        public SupportError Error;
        public string Message = "";
        public string Hint = "";
        public bool Cancelled;

        public SupportBundleResult Bundle;   // null when collection never ran or the bundle was not written
        public PreCheckResult PreCheck;
        public UploadResult Upload;
        public bool LocalDeleted;
    }

    /// <summary>Runs one request from start to finish, without a window and without ending the process.</summary>
    public static class SupportSession
    {
        /// <summary>
        /// Failures met inside the try become an outcome instead of escaping. Order matters: the
        /// identity is checked before the bundle is built, so wrong input costs no packaging time,
        /// while a blocking pre-check status only marks the upload as blocked.
        /// </summary>
        public static SupportOutcome Run(SupportRequest r, ISupportSink sink, System.Threading.CancellationToken ct)
        {
            // A null sink becomes the shared no-op sink, so the code below reports without null
            // checks.
            sink = sink ?? NullSupportSink.Instance;
            var o = new SupportOutcome();
            var ticket = "";
            var email = "";
            var portalKey = "";
            string why;
            // Upload intent and voucher use are read once from the request and drive both the
            // pre-check and the upload branch.
            var upload = r.WantsUpload;
            var usesVoucher = r.UsesVoucher;
            var uploadBlocked = false;

            try
            {
                if (upload)
                {
                    if (usesVoucher)
                    {
                        // The voucher is the whole filing instruction: the portal works out the ticket (and its
                        // e-mail address) from it, so giving the ticket number or the e-mail as well would make
                        // two answers that can disagree.
                        if (!string.IsNullOrWhiteSpace(r.Ticket) || !string.IsNullOrWhiteSpace(r.Email))
                            return Fail(o, SupportErrors.BadArguments,
                                "A voucher cannot be combined with a ticket number or an e-mail address: "
                                + "use the voucher, or the legacy ticket number and e-mail address.");
                        // On success portalKey holds the value that CheckVoucher and
                        // UploadWithVoucher receive; on failure why carries the reason shown to
                        // the operator.
                        if (!SupportValidation.Voucher(r.Voucher, out portalKey, out why))
                            return Fail(o, SupportErrors.VoucherInvalid, why);

                        sink.Message("Checking the voucher with the support portal...");
                        o.PreCheck = SupportUpload.CheckVoucher(portalKey, r.Upload, sink, ct);
                        sink.Message(o.PreCheck.Message);
                        // A rejected voucher stops the run with the pre-check's own error before
                        // anything is collected; any other non-Ok status lets the bundle be built
                        // but blocks the upload.
                        if (o.PreCheck.Status == PreCheckStatus.Rejected) return Fail(o, o.PreCheck.Error, o.PreCheck.Message);
                        if (o.PreCheck.Status != PreCheckStatus.Ok) uploadBlocked = true;
                    }
                    else
                    {
                        // The checked ticket and e-mail come back in the locals ticket and email,
                        // which the pre-check and the upload use instead of the raw request
                        // fields.
                        if (!SupportValidation.Ticket(r.Ticket, out ticket, out why))
                            return Fail(o, SupportErrors.TicketInvalid, why);
                        if (!SupportValidation.Email(r.Email, out email, out why))
                            return Fail(o, SupportErrors.EmailInvalid, why);

                        sink.Message("Validating the ticket number and e-mail address with the upload server...");
                        o.PreCheck = SupportUpload.PreCheck(ticket, email, r.Upload, ct);
                        sink.Message(o.PreCheck.Message);
                        // Unlike the voucher path, only Unreachable blocks the upload here; any
                        // other status that is not Rejected goes on to the real upload.
                        if (o.PreCheck.Status == PreCheckStatus.Rejected)
                            return Fail(o, SupportErrors.CredentialsRejected, o.PreCheck.Message);
                        // Wrong input is corrected before the bundle is made, so the packaging time is not wasted.
                        // Network trouble keeps the local-first behaviour: the bundle is made regardless,
                        // and the upload step reports the outage afterwards.
                        if (o.PreCheck.Status == PreCheckStatus.Unreachable) uploadBlocked = true;
                    }
                }

                // A SupportException from collection keeps its own hint; cancellation is not
                // caught here and reaches the outer handler.
                try { o.Bundle = SupportBundle.Create(r.Bundle, sink, ct); }
                catch (SupportException se) { return Fail(o, se.Error, se.Message, se.Hint); }

                if (upload)
                {
                    if (uploadBlocked)
                    {
                        // Only a voucher pre-check with status Failed counts as a refusal; every
                        // other blocked case, including each legacy one, is reported as the
                        // servers being unreachable.
                        var rejected = usesVoucher && o.PreCheck.Status == PreCheckStatus.Failed;
                        sink.StepChanged(SupportStep.Upload, StepState.Skipped,
                            rejected ? "the portal refused the request" : "servers not reachable");
                        SupportError outage = rejected ? SupportErrors.UploadFailed : SupportErrors.UploadUnreachable;
                        // For an outage the voucher pre-check's own hint is preferred when it has
                        // one; the zip path is always appended so the operator can send the file
                        // by hand.
                        var hint = (usesVoucher && !rejected && o.PreCheck.Hint.Length > 0
                                ? o.PreCheck.Hint : outage.PlatformHint)
                            + " The bundle is at: " + o.Bundle.ZipPath;
                        // An upload result is recorded even though nothing was sent, so callers
                        // reading o.Upload see why.
                        o.Upload = new UploadResult
                        {
                            Status = rejected ? UploadStatus.Failed : UploadStatus.Unreachable,
                            Error = outage, Message = o.PreCheck.Message, Hint = hint,
                            Method = usesVoucher ? "Portal" : ""
                        };
                        return Fail(o, outage, o.PreCheck.Message, hint);
                    }

                    if (usesVoucher)
                        o.Upload = SupportUpload.UploadWithVoucher(o.Bundle.ZipPath, portalKey, r.Upload, o.PreCheck, sink, ct);
                    else
                        o.Upload = SupportUpload.Upload(o.Bundle.ZipPath, ticket, email, r.Upload, sink, ct);
                    // A failed upload keeps o.Bundle on the outcome, so the console still prints
                    // where the zip is.
                    if (!o.Upload.Success) return Fail(o, o.Upload.Error, o.Upload.Message, o.Upload.Hint);

                    o.Message = o.Upload.Message;
                    if (r.DeleteAfterUpload)
                    {
                        // DeleteLocalAfterUpload decides whether the zip goes; the message then
                        // says deleted, could not be deleted after a verified upload, or kept
                        // because the upload was not verified.
                        o.LocalDeleted = SupportUpload.DeleteLocalAfterUpload(o.Upload, o.Bundle.ZipPath);
                        o.Message += o.LocalDeleted
                            ? " The local copy was deleted."
                            : (o.Upload.Verified ? " The local copy could not be deleted." : " The local copy was kept because the upload could not be verified.");
                    }
                }
                else
                {
                    sink.StepChanged(SupportStep.Upload, StepState.Skipped, "local only");
                    // With LocalOnly off this branch is reached only when no identity was given,
                    // and only then is the voucher hint added.
                    o.Message = "Support bundle saved: " + o.Bundle.ZipPath
                        + (r.LocalOnly ? "" : ". To upload it, run again with --voucher (the voucher of your support ticket), or send the file to support.");
                }
                return o;
            }
            catch (OperationCanceledException)
            {
                // Cancelled is set before Fail so callers can tell a cancellation apart even
                // though Fail fills the same fields as for other errors.
                o.Cancelled = true;
                // An existing zip means collection had finished, so the cancellation came in the
                // upload phase; the file is kept and named in the hint.
                if (o.Bundle != null && o.Bundle.ZipPath.Length > 0 && File.Exists(o.Bundle.ZipPath))
                    return Fail(o, SupportErrors.Cancelled, "Cancelled during the upload.",
                        "The upload was stopped" + (usesVoucher ? " and dropped on the support portal" : "")
                        + ". The finished bundle is kept: " + o.Bundle.ZipPath);
                return Fail(o, SupportErrors.Cancelled, "Cancelled.");
            }
            catch (SupportException se) { return Fail(o, se.Error, se.Message, se.Hint); }
            catch (Exception ex) { return Fail(o, SupportErrors.CollectionFailed, ex.Message); }
        }

        /// <summary>
        /// Changes and returns the outcome passed in rather than a new one, so Bundle, PreCheck and
        /// Upload set earlier survive into the failure.
        /// </summary>
        static SupportOutcome Fail(SupportOutcome o, SupportError e, string message, string hint = null)
        {
            o.Error = e;
            o.ExitCode = e.Exit;
            o.Message = message;
            o.Hint = hint ?? e.PlatformHint;
            return o;
        }
    }

    /// <summary>The console view of one collect-logs run: log lines on standard output, throttled progress.</summary>
    internal sealed class ConsoleSupportSink : ISupportSink
    {
        readonly System.IO.TextWriter _out;
        readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// _last starts 10 s in the past and _lastPct at -1, so the first determinate update always
        /// prints.
        /// </summary>
        long _last = -10000;
        int _lastPct = -1;

        public ConsoleSupportSink(System.IO.TextWriter o) { _out = o; }

        public void StepChanged(SupportStep step, StepState state, string note)
        {
            // Steps print 1-based: the third step shows '[3/7]'. Titles is indexed by the enum's
            // numeric value, so the SupportStep order and the Titles order must match.
            var idx = (int)step + 1;
            var title = SupportSteps.Titles[(int)step];
            switch (state)
            {
                case StepState.Running:
                    _out.WriteLine("[" + idx + "/" + SupportSteps.Titles.Length + "] " + title + "...");
                    break;
                case StepState.Done:
                    // Done prints nothing without a note; the step's Running line already
                    // announced it.
                    if (!string.IsNullOrEmpty(note)) _out.WriteLine("      done: " + note);
                    break;
                case StepState.Skipped:
                    _out.WriteLine("      skipped" + (string.IsNullOrEmpty(note) ? "" : ": " + note));
                    break;
                case StepState.Failed:
                    _out.WriteLine("      FAILED" + (string.IsNullOrEmpty(note) ? "" : ": " + note));
                    break;
            }
        }

        public void Progress(SupportProgress p)
        {
            // Indeterminate updates are dropped, and a line prints at most every 5 seconds and
            // only when the rounded percent changed: after a 12% line, 12% again after 6 s is
            // skipped, and 13% after 3 s waits until 5 s have passed.
            if (!p.Determinate) return;
            var now = _sw.ElapsedMilliseconds;
            if (now - _last < 5000 || p.Percent == _lastPct) return;
            _last = now; _lastPct = p.Percent;
            _out.WriteLine("      " + p.Percent + "%  " + p.Headline + (p.Item.Length > 0 ? "  " + p.Item : ""));
        }

        /// <summary>
        /// Messages are indented like the step notes so they read as part of the current step.
        /// </summary>
        public void Message(string line) { _out.WriteLine("      " + line); }
    }
}
