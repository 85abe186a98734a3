using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>Order fixed: it indexes SupportSteps.Titles and Weights.</summary>
    public enum SupportStep { Scan, System, Docker, Logs, Config, Finalize, Upload }

    public enum PreCheckStatus { Ok, Rejected, Unreachable, Failed }

    public enum UploadStatus { None, Uploaded, Rejected, Unreachable, Failed }

    /// <summary>Line redacts each line; Full runs Redactor.ForFile on the whole file.</summary>
    public enum RedactMode { None, Line, Full }

    public interface ISupportSink
    {
        void StepChanged(SupportStep step, StepState state, string note);
        void Progress(SupportProgress p);
        void Message(string text);
    }

    /// <summary>The platform's collector (SupportOptions.Host); null means the built-in Windows path.</summary>
    public interface ISupportHost
    {
        string SystemText(DateTime now);
        IEnumerable<SupportCmdSpec> SystemCommands(SupportOptions o, ScanResult scan, DateTime now);
        string DockerExe();
        string[] ComposeCommand();
        IEnumerable<SupportCmdSpec> DockerCommands(ScanResult scan, List<string[]> containers);
    }

    public interface ISupportStackHost : ISupportHost
    {
        List<SupportCmdSpec> StackCommands(SupportOptions o, ScanResult scan);
    }

    public interface ISupportEngineHost : ISupportHost
    {
        string[] EngineCommand();
    }

    public interface ISupportProcessRunner
    {
        CmdResult Run(CmdSpec spec, Action<string, bool> onLine, CancellationToken ct);
    }

    /// <summary>
    /// The voucher of a support ticket: GSV- and 12 letters (A-Z) or digits in three groups of four,
    /// GSV-XXXX-XXXX-XXXX. Case, spaces, dashes, underscores and invisible characters from a copy
    /// are noise; the GSV- may be left out.
    /// </summary>
    public static class SupportVoucher
    {
        const string Prefix = "GSV";
        const int BodyLength = 12;
        const string Shape = "GSV-XXXX-XXXX-XXXX";

        public static string Upper(string s)
        {
            return (s ?? "").ToUpperInvariant();
        }

        static bool Noise(char c)
        {
            UnicodeCategory k = char.GetUnicodeCategory(c);
            return char.IsWhiteSpace(c) || c == '_' || k == UnicodeCategory.DashPunctuation || k == UnicodeCategory.Format;
        }

        static bool Allowed(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }

        /// <summary>The characters after the prefix, noise dropped; a doubled prefix (GSV- typed,
        /// then a whole voucher pasted behind it) counts once. Null when a character is not allowed.</summary>
        static string Body(string s, out char bad)
        {
            var sb = new StringBuilder();
            bad = '\0';
            foreach (char c in Upper(s))
            {
                if (Noise(c)) continue;
                if (!Allowed(c)) { bad = c; return null; }
                sb.Append(c);
            }
            string b = sb.ToString();
            if (b.StartsWith(Prefix, StringComparison.Ordinal)) b = b.Substring(Prefix.Length);
            if (b.Length > BodyLength && b.StartsWith(Prefix, StringComparison.Ordinal)) b = b.Substring(Prefix.Length);
            return b;
        }

        static string Format(string body)
        {
            var sb = new StringBuilder(Prefix);
            for (int i = 0; i < body.Length; i++)
            {
                if (i % 4 == 0) sb.Append('-');
                sb.Append(body[i]);
            }
            return sb.ToString();
        }

        static string BadChar(char c)
        {
            return "The voucher holds only the letters A-Z and the digits 0-9; '" + c + "' is not one of them. It looks like " + Shape + ".";
        }

        public static bool Normalize(string value, out string normalized, out string error)
        {
            string t = Upper(value).Trim();
            normalized = t;
            error = null;
            char bad;
            string body = Body(t, out bad);
            if (body == null) { error = BadChar(bad); return false; }
            if (body.Length == 0) { error = "The voucher is empty. It looks like " + Shape + "."; return false; }
            if (body.Length != BodyLength)
            {
                error = "The voucher '" + (t.Length <= 40 ? t : t.Substring(0, 40) + "...") + "' is not valid: it has " + body.Length
                    + " letters or digits after GSV, not " + BodyLength + ". It looks like " + Shape + ".";
                return false;
            }
            normalized = Format(body);
            return true;
        }

        /// <summary>While typing: upper case, spaces and invisible characters out, any dash or '_'
        /// as one '-', a doubled GSV- dropped. Never longer than the input.</summary>
        public static string Typing(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in Upper(s))
            {
                if (char.IsWhiteSpace(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                bool dash = Noise(c);
                if (dash && sb.Length > 0 && sb[sb.Length - 1] == '-') continue;
                sb.Append(dash ? '-' : c);
            }
            string t = sb.ToString();
            if (t.StartsWith(Prefix, StringComparison.Ordinal))
            {
                string rest = t.Substring(Prefix.Length).TrimStart('-');
                if (rest.StartsWith(Prefix, StringComparison.Ordinal) && rest.Replace("-", "").Length > BodyLength) t = rest;
            }
            return t;
        }

        /// <summary>After a paste or on leaving the field: the full GSV-XXXX-XXXX-XXXX shape as far as
        /// the text goes; text with a wrong character or too long keeps the typing form.</summary>
        public static string Settle(string s)
        {
            string t = Typing(s);
            char bad;
            string body = Body(t, out bad);
            // "G" or "GS" is the prefix begun, not a first letter of the voucher.
            if (body == null || body.Length == 0 || body.Length > BodyLength || Prefix.StartsWith(t, StringComparison.Ordinal)) return t;
            return Format(body);
        }

        /// <summary>What can no longer become a voucher by typing on; null while it still can.</summary>
        public static string LiveProblem(string s)
        {
            char bad;
            string body = Body(s, out bad);
            if (body == null) return BadChar(bad);
            if (body.Length > BodyLength) return "The voucher is too long: after GSV it has " + BodyLength + " letters or digits, " + Shape + ".";
            return null;
        }
    }

    public enum SelfUpdateKind { Failed, UpToDate, Available, DisabledByPolicy, DisabledBySetting, Maintenance, HandedOff, Installed, AlreadyCurrent, Cancelled }

    public enum SelfUpdateGateResult { Allowed, DisabledByPolicy, DisabledBySetting }

    /// <summary>msiexec 0, 3010 and 1618 map to the first three.</summary>
    public enum MsiOutcome { Ok, OkRestartPending, Busy, Failed }
}
