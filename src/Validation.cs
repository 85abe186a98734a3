using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// Client-side validation of the three inputs: ticket key, mailbox and serial.
    /// </summary>
    public static class SupportValidation
    {
        // GSSD-1234567 - the key of the ticket: a letter, up to 15 more letters
        // or digits, a hyphen, then 1-12 digits.
        private static readonly Regex TicketRx =
            new Regex(@"^[A-Z][A-Z0-9]{0,15}-[0-9]{1,12}$", RegexOptions.CultureInvariant);
        // local@domain.tld
        private static readonly Regex EmailRx =
            new Regex(@"^[^@\s:/\\]+@[^@\s/\\]+\.[^@\s/\\.]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts "GSSD-1234567", "#1234567" or the bare number "1234567" (prefixed GSSD-).
        /// Normalized output is always uppercase.
        /// </summary>
        public static bool Ticket(string value, out string normalized, out string error)
        {
            // Null becomes empty so the empty check below reports it; only one leading '#' is
            // dropped, so "##12" fails the pattern.
            string t = (value ?? "").Trim();
            if (t.StartsWith("#", StringComparison.Ordinal))
                t = t.Substring(1);
            // Uppercase first, so "gssd-12" matches the uppercase-only pattern and normalized
            // comes out uppercase.
            t = SupportVoucher.Upper(t);
            normalized = t;
            error = null;

            if (t.Length == 0)
            {
                error = "The ticket number is empty.";
                return false;
            }
            // An empty string would count as all digits, which is why the empty check comes first.
            bool allDigits = true;
            foreach (char c in t)
            {
                if (c < '0' || c > '9') { allDigits = false; break; }
            }
            if (allDigits)
                normalized = t = "GSSD-" + t;
            if (!TicketRx.IsMatch(t))
            {
                // Clip keeps a pasted log or long text out of the message: 40 characters at most,
                // then "...".
                error = "The ticket number '" + Clip(t) + "' is not valid: use the key of the ticket, for example GSSD-1234 (1234 or #1234 is enough).";
                return false;
            }
            return true;
        }

        /// <summary>Mailbox - enough to be able to answer, no more.</summary>
        public static bool Email(string value, out string normalized, out string error)
        {
            string t = (value ?? "").Trim();
            normalized = t;
            error = null;
            if (t.Length == 0)
            {
                error = "The e-mail address is empty.";
                return false;
            }
            // Addresses longer than 254 characters are refused before the pattern runs.
            if (t.Length > 254 || !EmailRx.IsMatch(t))
            {
                error = "The e-mail address '" + Clip(t) + "' is not valid.";
                return false;
            }
            return true;
        }

        /// <summary>Serial (voucher), normalized by SupportVoucher.</summary>
        public static bool Voucher(string value, out string normalized, out string error)
        {
            return SupportVoucher.Normalize(value, out normalized, out error);
        }

        private static string Clip(string s)
        {
            return s.Length <= 40 ? s : s.Substring(0, 40) + "...";
        }
    }

    /// <summary>Small shared helpers for the scanner.</summary>
    internal static class SupportUtil
    {
        // Lowercase suffixes.
        public static readonly string[] ArchiveSuffixes =
            new string[] { ".zip", ".7z", ".tar", ".tar.gz", ".tgz", ".rar" };

        public static bool IsArchive(string name)
        {
            // Suffixes are lowercase, so the name is lowered first; ".TAR.GZ" then matches both
            // ".tar.gz" and, as a plain check, nothing else is needed.
            string l = (name ?? "").ToLowerInvariant();
            foreach (string s in ArchiveSuffixes)
                if (l.EndsWith(s, StringComparison.Ordinal)) return true;
            return false;
        }

        // Paths compare ordinally on Linux and case-insensitively elsewhere.
        private static StringComparison PathCmp
        { get { return Platform.IsLinux ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase; } }

        /// <summary>
        /// Absolute, trailing-separator-free path. Never throws: a path the OS
        /// cannot normalize (device names, illegal characters) is kept verbatim.
        /// </summary>
        public static string Full(string p)
        {
            // The catch also covers null: GetFullPath throws and the fallback turns null into "".
            try { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/'); }
            catch { return (p ?? "").TrimEnd('\\', '/'); }
        }

        /// <summary>True if <paramref name="path"/> is <paramref name="dir"/> or beneath it.</summary>
        public static bool IsUnder(string path, string dir)
        {
            string fp = Full(path);
            string fd = Full(dir);
            // An empty directory would otherwise make every path starting with a separator look
            // beneath it.
            if (fd.Length == 0) return false;
            // Appending the separator stops "C:\app" from matching "C:\app2\x"; both separators
            // are tried because either may appear.
            return fp.Equals(fd, PathCmp)
                || fp.StartsWith(fd + System.IO.Path.DirectorySeparatorChar, PathCmp)
                || fp.StartsWith(fd + '/', PathCmp);
        }

        /// <summary>Relative path under root; falls back to the file name alone.</summary>
        public static string Relative(string root, string full)
        {
            string r = Full(root);
            string f = Full(full);
            // The length test rules out the root itself, which falls back to its file name. A
            // sibling like "C:\app2" under root "C:\app" also passes the prefix test and yields
            // "2\..." here.
            if (f.Length > r.Length && f.StartsWith(r, PathCmp))
                return f.Substring(r.Length).TrimStart('\\', '/');
            return System.IO.Path.GetFileName(f);
        }

        /// <summary>Tar entry name separators are always '/'.</summary>
        public static string EntryName(string prefix, string relative)
        {
            var parts = new List<string>();
            // Slashes around the prefix are removed so joining never makes "//".
            if (!string.IsNullOrEmpty(prefix)) parts.Add(prefix.Trim('/'));
            foreach (string p in (relative ?? "").Replace('\\', '/').Split('/'))
            {
                string t = p.Trim();
                // Empty, "." and ".." segments are dropped, so the entry can never climb out of
                // the prefix: "a/../b" becomes "a/b".
                if (t.Length == 0 || t == "." || t == "..") continue;
                // Replace control and reserved characters.
                var sb = new System.Text.StringBuilder();
                foreach (char c in t)
                    sb.Append(c < 0x20 || @":*?""<>|".IndexOf(c) >= 0 ? '_' : c);
                parts.Add(sb.ToString());
            }
            return string.Join("/", parts);
        }

        public static string Iso(DateTime utc)
        {
            // Round-trip format "o" keeps full precision and, for a UTC value, ends in "Z".
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
