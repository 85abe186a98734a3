/*
 * Turns single lines of compose progress output, either JSON objects or plain text, into
 * ComposeEvent records, and formats sizes and durations for display. Parse picks the JSON or plain
 * route by the first non-blank character. Both routes hand the id to Classify to settle Kind and
 * Id, and use TryBytes to recover counters written as text such as "3.1MB/200.3MB". A line that
 * fits neither route gives null. ByteFormat is a separate helper that renders sizes 1000-based and
 * elapsed time as mm:ss or h:mm:ss.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    public enum ResKind { Other, Image, Container, Network, Volume, Layer }

    public sealed class ComposeEvent
    {
        public ResKind Kind;
        public string Id = "";
        public string Parent = "";
        public string Text = "";
        public string State = "";
        public long Current;
        public long Total;

        /// <summary>
        /// True only for a counter update: a positive Total together with one of three progress
        /// texts, which is how LogThrottle and the aggregators tell ticks from stage changes.
        /// </summary>
        public bool IsTick
        {
            get
            {
                return Total > 0
                    && Current >= 0
                    && (Text == "Downloading" || Text == "Extracting" || Text == "Verifying Checksum");
            }
        }
    }

    public static class ComposeEventParser
    {
        /// <summary>
        /// Classify treats an id made of 12 to 64 lowercase hex characters as a layer.
        /// </summary>
        private static readonly Regex HexId =
            new Regex("^[0-9a-f]{12,64}$", RegexOptions.Compiled);

        /// <summary>
        /// The text group takes only letters, so a status of several words keeps just its first
        /// word, e.g. "Container shop-api-1 Started" gives kind Container, id shop-api-1, text
        /// Started.
        /// </summary>
        private static readonly Regex PlainRes = new Regex(
            "^\\s*(?<k>Image|Container|Network|Volume)\\s+(?<id>\\S+)\\s+(?<text>[A-Za-z]+)\\b(?<rest>.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Only these fixed layer phrases match; the rest of the line is searched for a byte
        /// counter.
        /// </summary>
        private static readonly Regex PlainLayer = new Regex(
            "^\\s*(?<id>[0-9a-f]{12,64})\\s+(?<text>Pulling fs layer|Preparing|Waiting|Downloading|Verifying Checksum|Download complete|Extracting|Pull complete|Already exists)\\b(?<rest>.*)$",
            RegexOptions.Compiled);

        // Byte counters look like "3.1MB/200.3MB" or sometimes "7.4kB/761B".
        private static readonly Regex Bytes = new Regex(
            @"(?<c>\d+(?:\.\d+)?)\s*(?<cu>[kKMGT]?i?B)\s*/\s*(?<t>\d+(?:\.\d+)?)\s*(?<tu>[kKMGT]?i?B)",
            RegexOptions.Compiled);

        /// <summary>Parse one line of compose's progress output. Returns null when it is not an event we know.</summary>
        public static ComposeEvent Parse(string line)
        {
            // Null and blank lines stop here, before t[0] is read on an empty trimmed string.
            if (string.IsNullOrWhiteSpace(line)) return null;
            string t = line.Trim();
            // The plain route gets the untrimmed line because both plain patterns allow leading
            // whitespace themselves.
            if (t[0] == '{') return ParseJson(t);
            return ParsePlain(line);
        }

        private static ComposeEvent ParseJson(string t)
        {
            JObj o;
            // Any exception while parsing makes the line yield null, so one malformed line does
            // not stop the stream.
            try { o = Json.ParseObject(t); } catch { return null; }
            if (o == null) return null;

            string id = o.Str("id") ?? "";
            // An event without an id cannot be keyed by the aggregators, so it is dropped.
            if (id.Length == 0) return null;

            var e = new ComposeEvent();
            e.Text = (o.Str("text") ?? "").Trim();
            e.State = (o.Str("status") ?? "").Trim();
            e.Parent = o.Str("parent_id") ?? "";
            // Negative counters clamp to 0, and a missing total stays 0, which keeps IsTick false.
            e.Current = Math.Max(0, o.Long("current") ?? 0);
            e.Total = Math.Max(0, o.Long("total") ?? 0);

            // Without counters in the JSON fields, look for them in the message text.
            long c2, t2;
            // Text and status are joined so a counter in either is found; Text "Downloading" with
            // State "3.1MB/200.3MB" gives Current 3100000 and Total 200300000.
            if (e.Total == 0 && TryBytes(e.Text + " " + e.State, out c2, out t2))
            {
                e.Current = c2; e.Total = t2;
            }

            // Runs before the state word is copied into Text, so the "Pulling"/"Pulled" image rule
            // sees only the JSON text; a non-empty parent_id makes an unprefixed id a layer.
            Classify(e, id, e.Parent.Length > 0);

            // A line can have no text at all, in which case the state word carries it.
            if (e.Text.Length == 0 && Regex.IsMatch(e.State, @"^[A-Za-z][A-Za-z ]{1,30}$") && !IsState(e.State)) e.Text = e.State;
            // State keeps only the four known state words; "Pulling" as State moves into an empty
            // Text and State becomes empty.
            if (e.State.Length > 0 && !IsState(e.State)) e.State = "";

            return e;
        }

        private static ComposeEvent ParsePlain(string line)
        {
            Match m = PlainRes.Match(line);
            if (m.Success)
            {
                var e = new ComposeEvent { Text = m.Groups["text"].Value.Trim() };
                // The kind word is joined to the id with a space so Classify splits it back the
                // same way as a JSON id like "Image nginx".
                Classify(e, m.Groups["k"].Value + " " + m.Groups["id"].Value, false);
                return e;
            }

            m = PlainLayer.Match(line);
            if (m.Success)
            {
                var e = new ComposeEvent
                {
                    Kind = ResKind.Layer,
                    Id = m.Groups["id"].Value,
                    Text = m.Groups["text"].Value
                };
                long c, t;
                // Counters are read only from the text after the status phrase.
                if (TryBytes(m.Groups["rest"].Value, out c, out t)) { e.Current = c; e.Total = t; }
                return e;
            }

            return null;
        }

        /// <summary>
        /// An id of the form "Kind name" sets Kind and keeps the name, e.g. "Container shop-api-1"
        /// gives Container and "shop-api-1"; otherwise the whole id stays, a hex id or a parent
        /// makes it a Layer, and the remaining ids become Image only when Text is "Pulling" or
        /// "Pulled", else Other.
        /// </summary>
        private static void Classify(ComposeEvent e, string id, bool hasParent)
        {
            int sp = id.IndexOf(' ');
            // sp > 0 needs a word before the space; an id with no space or a leading space gets an
            // empty head and falls through the switch.
            string head = sp > 0 ? id.Substring(0, sp) : "";
            switch (head)
            {
                case "Image":     e.Kind = ResKind.Image;     e.Id = id.Substring(sp + 1); return;
                case "Container": e.Kind = ResKind.Container; e.Id = id.Substring(sp + 1); return;
                case "Network":   e.Kind = ResKind.Network;   e.Id = id.Substring(sp + 1); return;
                case "Volume":    e.Kind = ResKind.Volume;    e.Id = id.Substring(sp + 1); return;
            }
            e.Id = id;
            if (HexId.IsMatch(id) || hasParent) { e.Kind = ResKind.Layer; return; }
            e.Kind = (e.Text == "Pulling" || e.Text == "Pulled") ? ResKind.Image : ResKind.Other;
        }

        private static bool IsState(string s)
        {
            return s == "Working" || s == "Done" || s == "Error" || s == "Warning";
        }

        /// <summary>
        /// Pull the current and total byte counts out of free text such as
        /// "3.1MB/200.3MB".
        /// </summary>
        public static bool TryBytes(string text, out long current, out long total)
        {
            // Outputs are zeroed first, so a false result always leaves 0 and 0.
            current = 0; total = 0;
            if (string.IsNullOrEmpty(text)) return false;
            Match m = Bytes.Match(text);
            if (!m.Success) return false;
            // Invariant culture makes "3.1" parse with a dot whatever the machine's locale.
            double c = double.Parse(m.Groups["c"].Value, CultureInfo.InvariantCulture) * Unit(m.Groups["cu"].Value);
            double tt = double.Parse(m.Groups["t"].Value, CultureInfo.InvariantCulture) * Unit(m.Groups["tu"].Value);
            current = (long)Math.Round(c);
            total = (long)Math.Round(tt);
            // A zero total returns false; current may exceed total, e.g. "7.4kB/761B" gives 7400
            // and 761 and returns true.
            return total > 0;
        }

        /// <summary>
        /// "MiB" gives 1024 * 1024 = 1048576, "MB" 1000000, "kB" 1000 and a bare "B" 1.
        /// </summary>
        private static double Unit(string u)
        {
            // "MB", "MiB", "kB", "B": an "i" makes the unit 1024-based.
            double mult = (u.Length == 3 && (u[1] == 'i' || u[1] == 'I')) ? 1024.0 : 1000.0;
            // Upper-casing the first letter lets "kB" and "KB" share a case; "B" reaches the
            // default.
            switch (char.ToUpperInvariant(u[0]))
            {
                case 'K': return mult;
                case 'M': return mult * mult;
                case 'G': return mult * mult * mult;
                case 'T': return mult * mult * mult * mult;
                default:  return 1;
            }
        }
    }

    public static class ByteFormat
    {
        /// <summary>A size the way compose reports them: 1000-based.</summary>
        public static string Size(long bytes)
        {
            // Negative sizes show as "0 B".
            double b = Math.Max(0, bytes);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // One decimal from MB up, e.g. 200300000 gives "200.3 MB"; kilobytes are rounded to
            // whole numbers, so 7400 gives "7 kB".
            if (b >= 1e12) return (b / 1e12).ToString("0.0", inv) + " TB";
            if (b >= 1e9)  return (b / 1e9).ToString("0.0", inv) + " GB";
            if (b >= 1e6)  return (b / 1e6).ToString("0.0", inv) + " MB";
            if (b >= 1e3)  return (Math.Round(b / 1e3)).ToString("0", inv) + " kB";
            return b.ToString("0", inv) + " B";
        }

        public static string Elapsed(TimeSpan t)
        {
            // A negative span shows as "00:00".
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            // TotalHours keeps counting past a day, e.g. 26 h 5 min 3 s gives "26:05:03"; under an
            // hour, 5 min 3 s gives "05:03".
            if (t.TotalHours >= 1)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:00}:{1:00}", t.Minutes, t.Seconds);
        }
    }
}
