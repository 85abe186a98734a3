/*
 * Defines the failures of a collect-logs run as SupportError values, each with a code string, a
 * name, a process exit code and the hint shown to the operator, plus an optional Linux wording.
 * SupportErrors holds one static instance per failure and lists them in All, so ForExit can map an
 * exit code back to its error. SupportException carries one of these out of the collector and
 * uploader until SupportSession.Run turns it into an outcome, and SupportIssue records problems
 * that do not stop the run.
 */
namespace Garsania.Setup
{
    /// <summary>A collect-logs/upload failure with the stable error code from the support documentation
    /// and the hint the operator reads (<see cref="Code"/> + text, no screenshot needed).</summary>
    public sealed class SupportError
    {
        /// <summary>
        /// Printed by the console as '[ERROR] &lt;Code&gt; &lt;Name&gt;: &lt;reason&gt;'.
        /// </summary>
        public readonly string Code;
        public readonly string Name;
        /// <summary>
        /// Process exit code; every entry in SupportErrors uses a distinct value from 230 to 244,
        /// so ForExit is unambiguous.
        /// </summary>
        public readonly int Exit;
        /// <summary>What the operator reads: what happened and the exact action to take.</summary>
        public readonly string Hint;
        /// <summary>The Linux-specific action for the same code.</summary>
        public readonly string LinuxHint;

        /// <summary>
        /// A null linuxHint makes LinuxHint equal to Hint, so entries that give a single hint show
        /// it on every host.
        /// </summary>
        public SupportError(string code, string name, int exit, string hint, string linuxHint = null)
        { Code = code; Name = name; Exit = exit; Hint = hint; LinuxHint = linuxHint ?? hint; }

        /// <summary>
        /// The hint for the host the code runs on; SupportException and SupportSession.Fail use it
        /// whenever no hint of their own is given.
        /// </summary>
        public string PlatformHint { get { return Platform.IsLinux ? LinuxHint : Hint; } }
    }

    /// <summary>One entry per code. Codes 236-244 are GS-LOG-010..018.</summary>
    public static class SupportErrors
    {
        /// <summary>
        /// The first five entries cover the bundle itself: the output folder, the install folder
        /// checks, collection failure and cancellation.
        /// </summary>
        public static readonly SupportError OutputUnwritable = new SupportError("GS-LOG-001", "OUTPUT_UNWRITABLE", 230,
            "The bundle folder (C:\\ProgramData\\CALVEBEX\\Garsania\\support by default) could not be created or written. Run as an administrator, free some disk space, or choose another folder.",
            "The bundle folder (/var/lib/garsania/support as root, else ~/.local/state/garsania/support) could not be created or written. Run it with sudo, free some disk space, or choose another folder with --out.");
        public static readonly SupportError InstallDirNotFound = new SupportError("GS-LOG-002", "INSTALL_DIR_NOT_FOUND", 231,
            "The Garsania folder you chose does not exist. Choose the folder that holds docker-compose.yml (C:\\Program Files\\Garsania after a setup-wizard install).",
            "The Garsania folder you chose does not exist. Choose the folder that holds docker-compose.yml (/opt/garsania after the Linux installer).");
        public static readonly SupportError InstallDirTooBroad = new SupportError("GS-LOG-003", "INSTALL_DIR_TOO_BROAD", 232,
            "That folder is a drive root or a system folder; only the Garsania folder itself is collected. Choose the folder that holds docker-compose.yml.",
            "That folder is the root of the file system or a system folder; only the Garsania folder itself is collected. Choose the folder that holds docker-compose.yml.");
        /// <summary>
        /// Also the catch-all for any unexpected exception in SupportSession.Run, with the
        /// exception's message as the reason.
        /// </summary>
        public static readonly SupportError CollectionFailed = new SupportError("GS-LOG-004", "COLLECTION_FAILED", 233,
            "The bundle could not be completed. Nothing was changed in the Garsania folder. The log has the details; try again, or run the collection with fewer days / a smaller size limit.");
        /// <summary>
        /// This text is the default; SupportSession.Run replaces it with one naming the bundle path
        /// when a finished bundle exists at cancellation.
        /// </summary>
        public static readonly SupportError Cancelled = new SupportError("GS-LOG-005", "CANCELLED", 234,
            "The collection was cancelled. The partial bundle was deleted; nothing was changed in the Garsania folder.");
        /// <summary>
        /// Returned by RunConsole for parse errors and by SupportSession.Run when a voucher comes
        /// with a ticket number or e-mail.
        /// </summary>
        public static readonly SupportError BadArguments = new SupportError("GS-LOG-006", "BAD_ARGUMENTS", 235,
            "See the usage text for the options.");
        /// <summary>
        /// The legacy ticket/e-mail path: input rejected locally (TicketInvalid, EmailInvalid) or
        /// by the server pre-check (CredentialsRejected).
        /// </summary>
        public static readonly SupportError TicketInvalid = new SupportError("GS-LOG-010", "TICKET_INVALID", 236,
            "Enter the key of your support ticket, for example GSSD-1234 (1234 or #1234 is enough). Better: use the voucher of the ticket (--voucher GSV-XXXX-XXXX-XXXX).");
        public static readonly SupportError EmailInvalid = new SupportError("GS-LOG-011", "EMAIL_INVALID", 237,
            "Enter the e-mail address you used to open the ticket.");
        public static readonly SupportError CredentialsRejected = new SupportError("GS-LOG-012", "CREDENTIALS_REJECTED", 238,
            "The upload server did not accept this ticket number and e-mail address. Check both against your support e-mail.");
        /// <summary>
        /// UploadUnreachable and UploadFailed are also what SupportSession.Run reports when a
        /// pre-check blocked the upload: unreachable servers give the first, a voucher request the
        /// portal refused gives the second.
        /// </summary>
        public static readonly SupportError UploadUnreachable = new SupportError("GS-LOG-013", "UPLOAD_UNREACHABLE", 239,
            "The CALVEBEX upload servers could not be reached (HTTPS 443 and FTP 21). A firewall or proxy may block them. The bundle is kept on this computer: send the file to support manually.",
            "The CALVEBEX upload servers could not be reached (HTTPS 443 and FTP 21). A firewall or proxy may block them (behind a proxy, set HTTPS_PROXY for this command). The bundle is kept on this computer: send the file to support manually.");
        public static readonly SupportError UploadFailed = new SupportError("GS-LOG-014", "UPLOAD_FAILED", 240,
            "The upload did not complete. The bundle is kept on this computer: try again later or send the file to support manually.");

        /// <summary>Voucher codes.</summary>
        public static readonly SupportError VoucherInvalid = new SupportError("GS-LOG-015", "VOUCHER_INVALID", 241,
            "Copy the voucher again from the ticket page of the support portal or from the e-mail about the ticket; it looks like GSV-XXXX-XXXX-XXXX. If the portal still does not accept it, ask support to issue a new one.");
        /// <summary>
        /// VoucherExpired, UploadTooLarge and RateLimited have no Linux hint, so every host shows
        /// the same text.
        /// </summary>
        public static readonly SupportError VoucherExpired = new SupportError("GS-LOG-016", "VOUCHER_EXPIRED", 242,
            "The voucher is no longer valid because the ticket was closed more than 30 days ago. Ask support to reopen the ticket (the voucher works again) or to issue a new one.");
        public static readonly SupportError UploadTooLarge = new SupportError("GS-LOG-017", "UPLOAD_TOO_LARGE", 243,
            "The support portal accepts up to 5 GiB per upload. The bundle is kept on this computer: collect again with fewer days (--days) or a smaller size limit (--max-mb), or send the file to support another way.");
        public static readonly SupportError RateLimited = new SupportError("GS-LOG-018", "UPLOAD_RATE_LIMITED", 244,
            "The support portal received too many requests from this address, or too many wrong vouchers. Wait a while (up to an hour after wrong vouchers) and run it again. If the bundle was made it is kept on this computer.");

        /// <summary>
        /// Fifteen entries, one per exit code from 230 to 244; a new error must be added here too
        /// or ForExit will not find it.
        /// </summary>
        public static readonly SupportError[] All =
        {
            OutputUnwritable, InstallDirNotFound, InstallDirTooBroad, CollectionFailed, Cancelled,
            BadArguments, TicketInvalid, EmailInvalid, CredentialsRejected, UploadUnreachable,
            UploadFailed, VoucherInvalid, VoucherExpired, UploadTooLarge, RateLimited
        };

        /// <summary>
        /// Linear search through All; returns null for any value not listed, including 0 for
        /// success.
        /// </summary>
        public static SupportError ForExit(int exit)
        {
            foreach (var c in All) if (c.Exit == exit) return c;
            return null;
        }
    }

    /// <summary>Thrown internally with a stable code; <see cref="SupportSession.Run"/> turns it into a
    /// <see cref="SupportOutcome"/>.</summary>
    public sealed class SupportException : System.Exception
    {
        /// <summary>
        /// Error supplies the code and exit value; Hint is the hint passed in or, when none was
        /// given, the error's PlatformHint.
        /// </summary>
        public readonly SupportError Error;
        public readonly string Hint;
        public SupportException(SupportError error, string message, string hint = null, System.Exception inner = null)
            : base(message, inner)
        { Error = error; Hint = hint ?? error.PlatformHint; }
    }

    /// <summary>One non-fatal problem found while collecting (unreadable folder, one container whose logs
    /// could not be read, a file read after changing): the run continues and the summary lists them.</summary>
    public sealed class SupportIssue
    {
        public string Code = "";
        public string Message = "";
        /// <summary>
        /// Stores the pair as given; a null argument replaces the empty default with null.
        /// </summary>
        public SupportIssue(string code, string message) { Code = code; Message = message; }
    }
}
