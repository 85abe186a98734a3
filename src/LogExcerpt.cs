using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// Prepares log text for a support report: takes the lines of the current run from each log,
    /// scrubs every line, and builds a length-limited excerpt for the report.
    /// </summary>
    public static class LogExcerpt
    {
        public const int MaxLines = 40;
        public const int MaxLineChars = 200;
        /// <summary>
        /// Measured on the lines joined with "\n", so each line break counts as one character.
        /// </summary>
        public const int MaxChars = 1800;
        public const int MaxBodyBytes = 4000;
        // Longest source line that is scrubbed; a longer one is cut first.
        private const int MaxSourceLine = 1000;
        // Largest amount read from the end of any one file (512 KiB).
        private const int MaxTailBytes = 524288;

        // Hosts that may stay in the excerpt. Anything else becomes [host].
        public static readonly string[] AllowedHosts = new string[]
        {
            "calvebex.com", "docker.com", "docker.io", "gitlab.com", "github.com", "githubusercontent.com",
            "microsoft.com", "windowsupdate.com", "cloudfront.net", "amazonaws.com", "garsania.com"
        };

        private static readonly RegexOptions O = RegexOptions.CultureInvariant;
        private static readonly RegexOptions OI = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // A URL whose userinfo already ends in "***@": whatever stands between the scheme and
        // "***@" is dropped.
        private static readonly Regex UrlUserLeft = new Regex(@"(?<scheme>[A-Za-z][A-Za-z0-9+.\-]*://)[^\s/@""'<>]*\*\*\*@", O);
        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+", O);
        private static readonly Regex Ipv4 = new Regex(@"\b\d{1,3}(?:\.\d{1,3}){3}\b", O);
        // Whole colon-sequences only: a match never starts or ends next to a letter, digit,
        // colon or dot.
        private static readonly Regex Ipv6 = new Regex(
            @"(?<![0-9A-Za-z:.])(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}|(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})?::(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})?)(?:%[0-9A-Za-z._\-]+)?(?![0-9A-Za-z:])", O);
        /// <summary>
        /// The look-arounds reject a six-pair run that is part of a longer colon or dash sequence,
        /// so such a run is left for the IPv6 rule.
        /// </summary>
        private static readonly Regex Mac = new Regex(@"(?<![0-9A-Za-z:\-])[0-9A-Fa-f]{2}(?:[:\-][0-9A-Fa-f]{2}){5}(?![0-9A-Za-z:\-])", O);
        // A profile folder: the name is up to three space-separated tokens when a path
        // separator follows, otherwise one token.
        private static readonly Regex WinProfile = new Regex(
            @"(?<pre>(?<![A-Za-z0-9])[A-Za-z]:(?:\\\\|\\|/)Users(?:\\\\|\\|/))(?<name>[^\\/\s:*?""<>|']+(?: [^\\/\s:*?""<>|']+){0,2}(?=[\\/])|[^\\/\s:*?""<>|']+)", OI);
        private static readonly Regex LinuxHome = new Regex(@"(?<pre>(?<![A-Za-z0-9._\-])/home/)(?<name>[^/\s""':]+)", O);
        // A network path: the server name and any share path behind it.
        private static readonly Regex Unc = new Regex(
            @"(?<![A-Za-z0-9:\\\]\).,_\-])(?:\\\\){1,2}(?![.?]\\)(?<srv>[^\\/\s""'<>|:]+)(?<share>(?:\\\\|\\)[^\s""'<>|]*)?", O);
        /// <summary>
        /// Runs after the URL rules, so it only sees dotted names that are not URL hosts; a name
        /// needs at least two dots and a final part of two or more letters, which makes "a.b.com"
        /// match and "host.com" not.
        /// </summary>
        private static readonly Regex Fqdn = new Regex(@"\b[a-z0-9-]+(?:\.[a-z0-9-]+)+\.[a-z]{2,}\b", OI);
        // The host of a URL, also behind masked userinfo.
        private static readonly Regex UrlHost = new Regex(@"(?<pre>\b[A-Za-z][A-Za-z0-9+.\-]*://(?:\*\*\*@)?)(?<host>[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+)(?![A-Za-z0-9\-]|\.[A-Za-z0-9\-])", O);
        // Dotted .NET type names, which the FQDN rule would otherwise take for hosts.
        private static readonly Regex DotNetName = new Regex(@"^(?:System|Microsoft|Windows|Garsania)(?:\.[A-Za-z0-9_]+)+$", O);
        // A URL's query string; the URL up to it stays.
        private static readonly Regex UrlQuery = new Regex(@"(?<url>\b[A-Za-z][A-Za-z0-9+.\-]*://[^\s""'<>?]*)\?[^\s""'<>]*", O);
        // Lines about the telemetry proxy; they are left out of the excerpt.
        private static readonly Regex TelemetryNoise = new Regex(@"\btelemetry (?:payload|attempt|proxy)\b|\btelemetry=", O);

        /// <summary>A time stamp at the start of a line: date and time, optionally in brackets,
        /// separated by a space or "T".</summary>
        private static readonly Regex Stamp = new Regex(@"^\[?(?<d>\d{4}-\d{2}-\d{2})[ T](?<t>\d{2}:\d{2}:\d{2})\]?", O);

        /// <summary>Keeps printable ASCII only; tabs become spaces, other characters are dropped.</summary>
        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '\r') { continue; }
                if (ch == '\t') { sb.Append(' '); }
                else if (ch >= ' ' && ch <= '~') { sb.Append(ch); }
            }
            return sb.ToString();
        }

        /// <summary>Reads the time stamp at the start of a line.</summary>
        public static bool TryStamp(string line, out DateTime when)
        {
            when = DateTime.MinValue;
            Match m = Stamp.Match(line ?? "");
            return m.Success && DateTime.TryParseExact(m.Groups["d"].Value + " " + m.Groups["t"].Value, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out when);
        }

        /// <summary>The last lines of one file, read without loading the whole file; when the
        /// read starts inside the file, the first, partial line is skipped. A log another process
        /// holds open still opens. Empty when the file is missing or cannot be read.</summary>
        public static List<string> Tail(string path)
        {
            var result = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) { return result; }
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    // With a 2,000,000-byte file the read starts at byte 1,475,712, so the first
                    // piece of text is a partial line and is skipped below.
                    long start = Math.Max(0L, fs.Length - MaxTailBytes);
                    fs.Seek(start, System.IO.SeekOrigin.Begin);
                    // The encoding is detected from the byte order mark only when the read starts
                    // at byte 0, since only then is a mark there to read.
                    using (var sr = new System.IO.StreamReader(fs, new UTF8Encoding(false), true))
                    {
                        var all = sr.ReadToEnd().Split('\n');
                        for (int i = start > 0 ? 1 : 0; i < all.Length; i++) { result.Add(all[i].TrimEnd('\r')); }
                    }
                }
            }
            catch { /* an unreadable file is reported as missing, not guessed at */ }
            return result;
        }

        private sealed class Entry
        {
            public DateTime When;
            public int File;
            public int Seq;
            public string Text;
        }

        /// <summary>This run's lines of several files, scrubbed and ordered by time stamp; lines
        /// with the same stamp keep the order of the files and then of the lines. A line without a
        /// stamp takes the stamp of the line before it. Lines before a file's first stamp, lines
        /// older than <paramref name="since"/> (to the second) and telemetry lines are left out.</summary>
        public static List<string> ThisRun(IEnumerable<string> files, DateTime since, ScrubContext ctx)
        {
            var entries = new List<Entry>();
            int fileIndex = 0;
            // Drops the fraction of a second, so a line stamped in the same second as 'since' is
            // kept.
            var sinceSecond = new DateTime(since.Year, since.Month, since.Day, since.Hour, since.Minute, since.Second);
            foreach (var file in files ?? new string[0])
            {
                var matched = new List<string>();
                var whenOf = new List<DateTime>();
                DateTime current = DateTime.MinValue; bool started = false;
                foreach (var line in Tail(file))
                {
                    DateTime w;
                    if (TryStamp(line, out w)) { current = w; started = true; }
                    // A line without a stamp is judged by the last stamp above it; lines before
                    // the file's first stamp have none and are dropped.
                    if (!started || current < sinceSecond || TelemetryNoise.IsMatch(line)) { continue; }
                    matched.Add(line); whenOf.Add(current);
                }
                // Each file gets a new line filter, so its state never carries across files;
                // ScrubLines shares one filter over all the lines it is given.
                var filter = new Redactor.LineFilter();
                for (int i = 0; i < matched.Count; i++)
                {
                    string clean = Scrub(matched[i], ctx, filter);
                    if (clean.Length > 0) { entries.Add(new Entry { When = whenOf[i], File = fileIndex, Seq = i, Text = clean }); }
                }
                fileIndex++;
            }
            return entries.OrderBy(e => e.When).ThenBy(e => e.File).ThenBy(e => e.Seq).Select(e => e.Text).ToList();
        }

        /// <summary>The scrubbed lines after the last line that contains <paramref name="marker"/>,
        /// up to the end of the file, without telemetry lines.</summary>
        public static List<string> AfterMarker(string file, string marker, ScrubContext ctx)
        {
            var all = Tail(file);
            int at = -1;
            // Searches from the end, so a marker written more than once picks the latest run; the
            // search only covers the part Tail read.
            for (int i = all.Count - 1; i >= 0; i--) { if (all[i].IndexOf(marker, StringComparison.Ordinal) >= 0) { at = i; break; } }
            if (at < 0) { return new List<string>(); }
            return ScrubLines(all.Skip(at + 1).Where(l => !TelemetryNoise.IsMatch(l)), ctx);
        }

        /// <summary>Scrubs one line: addresses, names known on this machine, profile folders,
        /// network paths, hosts and URL query strings are replaced by placeholders, and the result
        /// is trimmed to <see cref="MaxLineChars"/>. Empty for a blank line.</summary>
        public static string Scrub(string line, ScrubContext ctx, Redactor.LineFilter filter = null)
        {
            string clean = Sanitize(line);
            // Cut before scrubbing, so the length of the regex work on any one line is bounded;
            // the limit is applied to the sanitized text.
            if (clean.Length > MaxSourceLine) { clean = clean.Substring(0, MaxSourceLine); }
            if (clean.Trim().Length == 0) { return ""; }
            clean = (filter ?? new Redactor.LineFilter()).Apply(clean);
            clean = UrlUserLeft.Replace(clean, "${scheme}***@");
            clean = Email.Replace(clean, "[email]");
            // IPv4 and MAC first; an IPv6-looking run is replaced only when it has a hex digit.
            clean = Ipv4.Replace(clean, "[ip]");
            clean = Mac.Replace(clean, "[mac]");
            // Matches such as "::" contain no hex digit and are kept, so the "::" in type names
            // and scopes survives.
            clean = Ipv6.Replace(clean, m => System.Text.RegularExpressions.Regex.IsMatch(m.Value, "[0-9A-Fa-f]")
                ? "[ip]" : m.Value);
            // Names known on this machine go before the generic folder rules.
            if (ctx != null) { clean = ctx.Apply(clean); }
            clean = WinProfile.Replace(clean, m => ProfileName(m, m.Groups["pre"].Value));
            clean = LinuxHome.Replace(clean, m => ProfileName(m, m.Groups["pre"].Value));
            // A network path is scrubbed before the generic FQDN rule, which would only see the
            // server name.
            clean = Unc.Replace(clean, m => m.Groups["share"].Success && m.Groups["share"].Length > 1
                ? @"\\[host]\..." : @"\\[host]");
            clean = UrlHost.Replace(clean, m => Allowed(m.Groups["host"].Value) ? m.Value : m.Groups["pre"].Value + "[host]");
            clean = Fqdn.Replace(clean, HostName);
            // Runs last, so the hosts in the URL have already been checked; only the part from "?"
            // to the first space or quote is dropped.
            clean = UrlQuery.Replace(clean, "${url}");
            string trimmed = clean.Trim();
            // Cut after scrubbing, so a placeholder can be shortened but never an unscrubbed
            // value; TrimEnd removes a space left at the cut.
            if (trimmed.Length > MaxLineChars) { trimmed = trimmed.Substring(0, MaxLineChars).TrimEnd(); }
            return trimmed;
        }

        // A profile folder name becomes [user], except the shared folders and a name already replaced.
        private static string ProfileName(Match m, string pre)
        {
            string name = m.Groups["name"].Value.Trim();
            // "[user]" is on this list because ScrubContext may already have replaced the name,
            // and the bracketed form then stays as it is.
            if (new System.Collections.Generic.HashSet<string>(new[] { "[user]", "public", "default", "default user", "all users" },
                StringComparer.OrdinalIgnoreCase).Contains(name)) { return m.Value; }
            return pre + "[user]";
        }

        // A dotted token keeps its shape when it is an allowed host, a file name or a .NET type
        // name; anything else becomes [host].
        private static string HostName(Match m)
        {
            string value = m.Value, lower = value.ToLowerInvariant();
            if (Allowed(value)) { return value; }
            // Takes the part after the last dot, so "setup.log" and "app.config.bak" keep their
            // shape, while "db.corp.lan" becomes [host].
            string ext = lower.Substring(lower.LastIndexOf('.') + 1);
            if (FileExtensions.Contains(ext)) { return value; }
            // The last part must start with an upper-case letter, so "System.Net.Http" stays while
            // a lower-case dotted name under those prefixes becomes [host].
            if (DotNetName.IsMatch(value) && char.IsUpper(value.Substring(value.LastIndexOf('.') + 1)[0])) { return value; }
            return "[host]";
        }

        private static bool Allowed(string name)
        {
            string lower = name.ToLowerInvariant();
            // Matches the whole name or a name ending in ".domain", so "registry-1.docker.io" is
            // allowed while "evildocker.io" is not.
            foreach (string a in AllowedHosts) { if (lower == a || lower.EndsWith("." + a, StringComparison.Ordinal)) { return true; } }
            return false;
        }

        private static readonly HashSet<string> FileExtensions = new HashSet<string>(new[] {
            "log", "txt", "json", "yml", "yaml", "xml", "tmp", "bak", "old",
            "zip", "gz", "tgz", "tar", "exe", "dll", "msi", "msu", "cab",
            "ps1", "psm1", "sh", "bat", "cmd", "cs", "py", "js", "ini", "conf",
            "cfg", "env", "pem", "crt", "cer", "key", "sql", "csv", "md", "html", "htm", "lock",
            "pid", "sock", "service", "timer" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Scrubs each line with one shared line filter; lines that scrub to nothing are
        /// dropped.</summary>
        public static List<string> ScrubLines(IEnumerable<string> lines, ScrubContext ctx)
        {
            var filter = new Redactor.LineFilter();
            var result = new List<string>();
            foreach (var l in lines ?? new string[0])
            {
                string clean = Scrub(l, ctx, filter);
                if (clean.Length > 0) { result.Add(clean); }
            }
            return result;
        }

        /// <summary>Keeps the last <see cref="MaxLines"/> lines, then removes the oldest until the
        /// joined text fits in <see cref="MaxChars"/>.</summary>
        public static List<string> Limit(IList<string> lines)
        {
            var result = new List<string>(lines ?? new List<string>());
            while (result.Count > MaxLines) { result.RemoveAt(0); }
            // The oldest lines are removed first, so the excerpt keeps the end of the run; a
            // single line longer than MaxChars removes itself and leaves the list empty.
            while (result.Count > 0 && Join(result).Length > MaxChars) { result.RemoveAt(0); }
            return result;
        }

        public static string Join(IList<string> lines)
        {
            return string.Join("\n", lines).Trim();
        }

        /// <summary>The serialized body built with the largest excerpt that keeps it within
        /// 'maxBytes' bytes. 'build' receives the excerpt text, or null when no line is left.</summary>
        public static string Fit(Func<string, JObj> build, IList<string> lines, int maxBytes = MaxBodyBytes)
        {
            var kept = Limit(lines);
            while (true)
            {
                string body = Json.Serialize(build(kept.Count > 0 ? Join(kept) : null), false);
                // An empty list stops the loop even when the body without an excerpt is still
                // larger than maxBytes, so the loop always ends.
                if (kept.Count == 0 || Encoding.UTF8.GetByteCount(body) <= maxBytes) { return body; }
                // Bytes are counted on the serialized UTF-8 body, so escaping can make it larger
                // than the character limit alone allows.
                kept.RemoveAt(0);
            }
        }
    }
}
