/*
 * Holds the shared parts of the control self-update: a fixed error table with codes, exits and
 * hints, the exception that carries one of those errors, constants and paths, a version type and
 * the pure reading of a catalog answer. SelfUpdateCatalog.Parse turns an HTTP status and a JSON
 * body into a maintenance flag, a no-release flag or an offer. It throws SelfUpdateException for
 * unreachable or unusable answers. The offer's Complete property then tells whether its hash and
 * size are there to check a download against. SelfVersion parses text with one of four patterns
 * and orders versions field by field. Errors are looked up by exit or code through the All array.
 */
using System;
using System.Globalization;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>
    /// One entry of the error table. Code and Name form CodeLine, Exit is the process exit code and
    /// Hint is the fix text. Errors are compared by reference elsewhere, so a new instance with an
    /// existing code would not match the static one.
    /// </summary>
    public sealed class SelfUpdateError
    {
        public readonly string Code, Name, Hint;
        public readonly int Exit;
        public SelfUpdateError(string code, string name, int exit, string hint) { Code = code; Name = name; Exit = exit; Hint = hint; }
        /// <summary>
        /// Example: "GS-SUP-016 SELFUPDATE_BAD_ARGUMENTS".
        /// </summary>
        public string CodeLine { get { return Code + " " + Name; } }
    }

    /// <summary>
    /// Codes GS-SUP-001 to GS-SUP-017 map in order to exits 301 to 317.
    /// </summary>
    public static class SelfUpdateErrors
    {
        // docs/installer-error-codes.md, block 301-317
        public static readonly SelfUpdateError DisabledByPolicy = new SelfUpdateError("GS-SUP-001", "SELFUPDATE_DISABLED_BY_POLICY", 301, "Your administrator turned the update of Garsania Control off (HKLM\\SOFTWARE\\Policies\\CALVEBEX\\Garsania, DisableControlSelfUpdate = 1). Install a newer setup wizard by hand, or remove the policy value.");
        public static readonly SelfUpdateError NotMsiInstall = new SelfUpdateError("GS-SUP-002", "SELFUPDATE_NOT_AN_MSI_INSTALL", 302, "This copy of garsania.exe is not the one the Garsania setup wizard installed, so it cannot update itself. Install the newest setup wizard (garsania-windows-setup-wizard.msi) instead.");
        public static readonly SelfUpdateError CatalogUnreachable = new SelfUpdateError("GS-SUP-003", "SELFUPDATE_CATALOG_UNREACHABLE", 303, "Check HTTPS (443) access to api.backoffice.calvebex.com from this server (behind a proxy, set it machine-wide: netsh winhttp set proxy <host:port>), then try again.");
        public static readonly SelfUpdateError CatalogIncomplete = new SelfUpdateError("GS-SUP-004", "SELFUPDATE_CATALOG_INCOMPLETE", 304, "The update service names a newer version but not the checksum or the size of its installer, so it is not installed. Nothing was changed. Try again later.");
        public static readonly SelfUpdateError DownloadFailed = new SelfUpdateError("GS-SUP-005", "SELFUPDATE_DOWNLOAD_FAILED", 305, "Check HTTPS (443) access to calvebex.com from this server (behind a proxy, set it machine-wide: netsh winhttp set proxy <host:port>), then try again. Nothing was changed.");
        public static readonly SelfUpdateError SizeMismatch = new SelfUpdateError("GS-SUP-006", "SELFUPDATE_SIZE_MISMATCH", 306, "The downloaded installer has not the size the update service announced (a proxy or the download server may have cut or changed it). It was deleted and nothing was changed. Try again later.");
        public static readonly SelfUpdateError HashMismatch = new SelfUpdateError("GS-SUP-007", "SELFUPDATE_HASH_MISMATCH", 307, "The downloaded installer does not match the SHA-256 the update service announced. It was deleted and nothing was changed. Try again later; if it repeats, tell CALVEBEX support.");
        public static readonly SelfUpdateError SignatureInvalid = new SelfUpdateError("GS-SUP-008", "SELFUPDATE_SIGNATURE_INVALID", 308, "The installer has no valid Authenticode signature (unsigned, altered or revoked, or the certificate chain is not trusted on this server). It was not run and nothing was changed.");
        public static readonly SelfUpdateError SignerNotCalvebex = new SelfUpdateError("GS-SUP-009", "SELFUPDATE_SIGNER_NOT_CALVEBEX", 309, "The installer is signed, but not by CALVEBEX. It was not run and nothing was changed.");
        public static readonly SelfUpdateError VersionMismatch = new SelfUpdateError("GS-SUP-010", "SELFUPDATE_VERSION_MISMATCH", 310, "The installer is not the version the update service announced (its ProductVersion differs). It was not run and nothing was changed. Try again later.");
        public static readonly SelfUpdateError AlreadyRunning = new SelfUpdateError("GS-SUP-011", "SELFUPDATE_ALREADY_RUNNING", 311, "Another update of Garsania Control is running on this computer. Wait for it to finish, then try again.");
        public static readonly SelfUpdateError InstallBusy = new SelfUpdateError("GS-SUP-012", "SELFUPDATE_INSTALL_BUSY", 312, "Windows Installer is busy with another installation (msiexec 1618). Garsania Control tried again for a few minutes. Nothing was changed; the next run tries again.");
        public static readonly SelfUpdateError InstallFailed = new SelfUpdateError("GS-SUP-013", "SELFUPDATE_INSTALL_FAILED", 313, "Windows Installer could not install the new version. The old one is still in place (the install is rolled back). The msiexec log is in C:\\ProgramData\\CALVEBEX\\Garsania\\self-update\\logs.");
        public static readonly SelfUpdateError InUse = new SelfUpdateError("GS-SUP-014", "SELFUPDATE_IN_USE", 314, "Another Garsania Control window or command is running from the install folder, so its files cannot be replaced. Close it (or wait for it to end) and try again. Nothing was changed.");
        public static readonly SelfUpdateError SetupIncomplete = new SelfUpdateError("GS-SUP-015", "SELFUPDATE_SETUP_INCOMPLETE", 315, "The Garsania setup has not finished (a restart, the second step or the first start is still pending). Garsania Control updates itself once it has. Nothing was changed.");
        public static readonly SelfUpdateError BadArguments = new SelfUpdateError("GS-SUP-016", "SELFUPDATE_BAD_ARGUMENTS", 316, "Run garsania self-update --help for the options.");
        public static readonly SelfUpdateError Unexpected = new SelfUpdateError("GS-SUP-017", "SELFUPDATE_UNEXPECTED", 317, "An unexpected error stopped the update. Nothing was changed. See C:\\GarsaniaSupport\\Logs\\self-update.log.");

        /// <summary>
        /// Lists all seventeen errors. ForExit and ForCode scan it in order and return the first
        /// match or null, so an error left out of this array cannot be found by lookup.
        /// </summary>
        public static readonly SelfUpdateError[] All = new[]
        {
            DisabledByPolicy, NotMsiInstall, CatalogUnreachable, CatalogIncomplete, DownloadFailed, SizeMismatch, HashMismatch, SignatureInvalid, SignerNotCalvebex,
            VersionMismatch, AlreadyRunning, InstallBusy, InstallFailed, InUse, SetupIncomplete, BadArguments, Unexpected
        };

        public static SelfUpdateError ForExit(int exit) { foreach (SelfUpdateError e in All) if (e.Exit == exit) return e; return null; }
        /// <summary>
        /// Codes compare ignoring case, so gs-sup-007 finds HashMismatch.
        /// </summary>
        public static SelfUpdateError ForCode(string code) { foreach (SelfUpdateError e in All) if (string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase)) return e; return null; }
    }

    public class SelfUpdateException : Exception
    {
        public readonly SelfUpdateError Error;
        /// <summary>The text shown after the error code line. Defaults to the error's own hint.</summary>
        public readonly string Hint;
        /// <summary>
        /// A null hint falls back to the error's own hint. error must not be null, because its Hint
        /// is read whenever hint is null.
        /// </summary>
        public SelfUpdateException(SelfUpdateError error, string message, string hint = null, Exception inner = null) : base(message, inner) { Error = error; Hint = hint ?? error.Hint; }
    }

    public static class SelfUpdateConst
    {
        /// <summary>
        /// Built on each read from UpdateCatalog.Api, so it follows that base address.
        /// </summary>
        public static string CatalogUrl { get { return UpdateCatalog.Api + "/agent/installer-online-windows-setup-wizard/version"; } }
        public const string CatalogName = "installer-online-windows-setup-wizard";
        public const string MsiUrl = "https://calvebex.com/gs-content/utils/garsania-windows-setup-wizard.msi";
        public const string MsiFileName = "garsania-windows-setup-wizard.msi";
        public const string TaskName = "Garsania Control self-update";
        public const string PolicyKey = @"SOFTWARE\Policies\CALVEBEX\Garsania";
        public const string PolicyValue = "DisableControlSelfUpdate";
        public const string RegistryKey = @"SOFTWARE\Garsania";
        public const string RegistryInstallFolder = "InstallFolder";
        public const string SignerName = "CALVEBEX";
        /// <summary>garsania.exe self-update --check: an update is available (distinct and testable).</summary>
        public const int UpdateAvailableExit = 4;
        /// <summary>Downloaded installers kept under self-update\ (the two newest).</summary>
        public const int KeepDownloads = 2;
        /// <summary>One-run logs kept in self-update\logs\.</summary>
        public const int KeepLogs = 20;
        /// <summary>
        /// 1024 × 1024 × 1024 = 1,073,741,824 bytes. An offer above this is not Complete.
        /// </summary>
        public const long MaxMsiBytes = 1024L * 1024 * 1024; // a byte bound in case the catalog lies; the size is checked against the catalog too
    }

    public static class SelfUpdatePaths
    {
        /// <summary>
        /// Every path below hangs off this folder. Downloads go into one folder per version, for
        /// example self-update\15.1.1\garsania-windows-setup-wizard.msi.
        /// </summary>
        public static string Root { get { return Path.Combine(UpdatePaths.Root, "self-update"); } }
        public static string LogsDir { get { return Path.Combine(Root, "logs"); } }
        public static string HelperDir { get { return Path.Combine(Root, "helper"); } }
        /// <summary>
        /// The lock file lives in Root, next to the per-version folders.
        /// </summary>
        public static string LockFile { get { return Path.Combine(Root, "self-update.lock"); } }
        public static string ResultFile { get { return Path.Combine(Root, "last-result.json"); } }
        /// <summary>
        /// The version text is used as a folder name as given; for example, 15.1.1 gives
        /// Root\15.1.1.
        /// </summary>
        public static string VersionDir(string version) { return Path.Combine(Root, version); }
        public static string MsiPath(string version) { return Path.Combine(VersionDir(version), SelfUpdateConst.MsiFileName); }
        /// <summary>
        /// SettingsFile sits beside the self-update folder, not inside it, and Log is in the
        /// support log folder, not under Root.
        /// </summary>
        public static string SettingsFile { get { return Path.Combine(UpdatePaths.Root, "control-settings.json"); } }
        public static string Log { get { return Path.Combine(Paths.SupportLogDir, "self-update.log"); } }
    }

    /// <summary>A dotted Garsania Control version (15.1.1): comparable, strictly parsed from the catalog.</summary>
    public sealed class SelfVersion : IComparable<SelfVersion>, IEquatable<SelfVersion>
    {
        /// <summary>
        /// Build stays 0 unless the text was parsed with allowBuild and had a fourth number.
        /// </summary>
        public readonly int Major, Minor, Patch, Build;
        public SelfVersion(int major, int minor, int patch) : this(major, minor, patch, 0) { }
        public SelfVersion(int major, int minor, int patch, int build) { Major = major; Minor = minor; Patch = patch; Build = build; }

        /// <summary>
        /// Strict by default: three dotted numbers, optionally followed by zeros ("15.1.1" or "15.1.1.0").
        /// With strict = false a suffix ("15.1.1-7", "15.1.1+x") is accepted and ignored.
        /// With allowBuild a fourth number is kept as the build.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Strict = new System.Text.RegularExpressions.Regex(@"^(\d+)\.(\d+)\.(\d+)(?:\.0+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex Lenient = new System.Text.RegularExpressions.Regex(@"^(\d+)\.(\d+)\.(\d+)(?:\.0+)?(?:[-+].*)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex StrictBuild = new System.Text.RegularExpressions.Regex(@"^(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex LenientBuild = new System.Text.RegularExpressions.Regex(@"^(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?(?:[-+].*)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        public static bool TryParse(string s, out SelfVersion v, bool strict = true) { return TryParse(s, out v, strict, false); }
        /// <summary>
        /// Input is trimmed, and null is taken as empty. Digits are parsed with NumberStyles.None,
        /// so no sign or spaces are accepted. A group too large for int makes the parse fail rather
        /// than overflow. In the non-build patterns the trailing zeros are not captured and
        /// allowBuild is false, so group 4 is never read and Build stays 0.
        /// </summary>
        public static bool TryParse(string s, out SelfVersion v, bool strict, bool allowBuild)
        {
            v = null;
            string t = (s ?? "").Trim();
            System.Text.RegularExpressions.Match m = (allowBuild ? (strict ? StrictBuild : LenientBuild) : (strict ? Strict : Lenient)).Match(t);
            if (!m.Success) return false;
            int a, b, c, d = 0;
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out a)) return false;
            if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out b)) return false;
            if (!int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out c)) return false;
            if (allowBuild && m.Groups[4].Success && !int.TryParse(m.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out d)) return false;
            v = new SelfVersion(a, b, c, d); return true;
        }
        /// <summary>
        /// Orders by major, minor, patch, then build. Any version sorts after null. Example:
        /// 15.1.10 is newer than 15.1.9 because the fields compare as numbers, 10 against 9.
        /// </summary>
        public int CompareTo(SelfVersion o) { if (o == null) return 1; int c = Major.CompareTo(o.Major); if (c != 0) return c; c = Minor.CompareTo(o.Minor); if (c != 0) return c; c = Patch.CompareTo(o.Patch); if (c != 0) return c; return Build.CompareTo(o.Build); }
        public bool Equals(SelfVersion o) { return o != null && CompareTo(o) == 0; }
        public override bool Equals(object o) { return Equals(o as SelfVersion); }
        /// <summary>
        /// Combines all four fields, consistent with Equals.
        /// </summary>
        public override int GetHashCode() { return ((((Major * 397 ^ Minor) * 397) ^ Patch) * 397) ^ Build; }
        public override string ToString() { return Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture) + "." + Patch.ToString(CultureInfo.InvariantCulture) + (Build > 0 ? "." + Build.ToString(CultureInfo.InvariantCulture) : ""); }

        /// <summary>true only when candidate is strictly newer than current (false on any doubt).</summary>
        public static bool IsNewer(SelfVersion candidate, SelfVersion current) { return candidate != null && current != null && candidate.CompareTo(current) > 0; }
    }

    /// <summary>A catalog answer for Garsania Control: its text version, its SHA-256, its byte size
    /// and its channel, before anything is downloaded.</summary>
    public sealed class SelfUpdateOffer
    {
        public string Version = "";
        public SelfVersion Parsed;
        /// <summary>
        /// Empty unless the catalog gave exactly 64 hex digits, which are then stored lowercased.
        /// </summary>
        public string Sha256 = "";
        /// <summary>
        /// Stays 0 when the catalog gives no size or a non-positive one, and the offer is then not
        /// Complete.
        /// </summary>
        public long SizeBytes;
        /// <summary>
        /// Parse sets this to "beta" or "ga".
        /// </summary>
        public string Channel = "ga";
        /// <summary>True when the catalog names what the download check needs (SHA-256, size).</summary>
        public bool Complete { get { return Sha256.Length == 64 && SizeBytes > 0 && SizeBytes <= SelfUpdateConst.MaxMsiBytes; } }
    }

    /// <summary>
    /// What one catalog read means for the updater: an offered Garsania Control, the service in
    /// maintenance, or no release (the network read itself is SelfUpdateEngine's; this is the pure part).
    /// </summary>
    public sealed class SelfUpdateCatalogAnswer
    {
        /// <summary>The service is in maintenance.</summary>
        public bool Maintenance;
        /// <summary>
        /// The trimmed maintenance message, which may be empty.
        /// </summary>
        public string MaintenanceMessage = "";
        /// <summary>No release of the chosen channel.</summary>
        public bool NoRelease;
        /// <summary>
        /// Null when Maintenance or NoRelease is set.
        /// </summary>
        public SelfUpdateOffer Offer;
    }

    public static class SelfUpdateCatalog
    {
        /// <summary>
        /// Exactly 64 hex digits in either case, the hex length of a SHA-256.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Hex64 = new System.Text.RegularExpressions.Regex("^[0-9a-fA-F]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Uses the GA channel and no build number, and treats an empty version as an error rather
        /// than NoRelease.
        /// </summary>
        public static SelfUpdateCatalogAnswer Parse(int status, string body, string error = "")
        { return Parse(status, body, error, "ga", false, false); }
        /// <summary>
        /// What one catalog read means. status is 200 (body is the JSON), 503 with the
        /// service's maintenance code (body is the JSON), anything else, or 0 when the
        /// request never arrived (error is its text). Throws SelfUpdateException.
        /// </summary>
        public static SelfUpdateCatalogAnswer Parse(int status, string body, string error, string channel,
            bool allowBuild, bool allowNoRelease)
        {
            SelfUpdateCatalogAnswer a = new SelfUpdateCatalogAnswer();
            // A 503 means maintenance only when its JSON code is MAINTENANCE_MODE. Any other 503,
            // including one with an unparsable body, falls through and is thrown as unreachable
            // with "HTTP 503".
            if (status == 503)
            {
                JObj m = null;
                try { m = Json.ParseObject(body ?? ""); } catch (FormatException) { }
                if (m != null && string.Equals(m.Str("code"), "MAINTENANCE_MODE", StringComparison.OrdinalIgnoreCase))
                {
                    a.Maintenance = true;
                    a.MaintenanceMessage = (m.Str("message") ?? "").Trim();
                    return a;
                }
            }
            // Status 0 means no response arrived. The transport error text is appended when there
            // is one.
            if (status == 0) throw new SelfUpdateException(SelfUpdateErrors.CatalogUnreachable, "Cannot reach api.backoffice.calvebex.com" + (string.IsNullOrEmpty(error) ? "." : ": " + error));
            if (status != 200) throw new SelfUpdateException(SelfUpdateErrors.CatalogUnreachable, "api.backoffice.calvebex.com answered HTTP " + status + " for the Garsania Control version.");
            JObj o = null;
            // A FormatException turns into null, so bad JSON ends in the same unreachable error as
            // a missing object.
            try { o = Json.ParseObject(body ?? ""); } catch (FormatException) { }
            if (o == null) throw new SelfUpdateException(SelfUpdateErrors.CatalogUnreachable, "The answer of api.backoffice.calvebex.com for the Garsania Control version is not valid JSON.");
            // "beta" in any case picks the Beta keys; anything else, null included, picks GA.
            // Example: beta reads latestVersionBeta, latestVersionBetaSha256 and
            // latestVersionBetaSizeBytes.
            bool beta = string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase);
            string suffix = beta ? "Beta" : "GA";
            SelfUpdateOffer offer = new SelfUpdateOffer { Version = (o.Str("latestVersion" + suffix) ?? "").Trim(), Channel = beta ? "beta" : "ga" };
            // An empty version means NoRelease only when that is allowed. Otherwise it fails the
            // parse below and throws CatalogIncomplete.
            if (offer.Version.Length == 0 && allowNoRelease) { a.NoRelease = true; return a; }
            SelfVersion parsed;
            // This is a strict parse, so a suffix such as -7 makes the version unusable.
            // allowBuild decides whether a fourth, non-zero number is accepted.
            if (!SelfVersion.TryParse(offer.Version, out parsed, true, allowBuild))
                throw new SelfUpdateException(SelfUpdateErrors.CatalogIncomplete,
                    "The update service gives no usable Garsania Control version ('" + offer.Version + "').");
            offer.Parsed = parsed;
            string sha = (o.Str("latestVersion" + suffix + "Sha256") ?? "").Trim();
            // A malformed hash is dropped rather than thrown, and the offer is then not Complete.
            if (Hex64.IsMatch(sha)) offer.Sha256 = sha.ToLowerInvariant();
            long? size = o.Long("latestVersion" + suffix + "SizeBytes");
            if (size.HasValue && size.Value > 0L) offer.SizeBytes = size.Value;
            a.Offer = offer;
            return a;
        }
    }

    /// <summary>What the signature check showed (the GS-SUP-008 / -009 inputs).</summary>
    public sealed class SignatureFacts
    {
        /// <summary>
        /// Only Valid decides the authenticode line in the diagnosis.
        /// </summary>
        public bool Valid;
        /// <summary>
        /// Subject is empty when no signer certificate could be read, and then both signer lines
        /// fail.
        /// </summary>
        public string Subject = "", Status = "", Note = "";
        /// <summary>Revocation mode of the verification.</summary>
        public string Revocation = "";
    }
}
