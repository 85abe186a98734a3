/*
 * Finds the published host TCP ports in a compose text and names the service that publishes each.
 * `Parse` walks each service's slice of the text line by line. It finds a `ports:` key at the
 * service's child indent, then reads short-form items such as `"8080:80"` and long-form items
 * built from `published:`/`protocol:` keys. `Add` keeps only the first service that publishes a
 * given port. `ForFolder` locates the compose file and returns the `KitDefaults` ports, labelled
 * reverse-proxy, when the file is missing or unreadable or yields no port. `ServicesOf` reads the
 * same file for its runnable service names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    public static class ComposePorts
    {
        public static readonly int[] KitDefaults = { 80, 443, 8090 };

        private static readonly Regex PortsKey = new Regex(@"^\s*ports\s*:\s*(#.*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex ShortItem = new Regex("^\\s*-\\s*[\"']?(?<v>[^\"'#\\s]+)[\"']?\\s*(#.*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex LongItemStart = new Regex("^\\s*-\\s*(?<k>[A-Za-z_]+)\\s*:\\s*[\"']?(?<v>[^\"'#\\s]*)[\"']?\\s*(#.*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex LongKey = new Regex("^\\s*(?<k>[A-Za-z_]+)\\s*:\\s*[\"']?(?<v>[^\"'#\\s]*)[\"']?\\s*(#.*)?$", RegexOptions.CultureInvariant);

        public static List<KitPort> Parse(string composeText)
        {
            var list = new List<KitPort>();
            // A null text is parsed as empty, which yields an empty list.
            var doc = ComposeDoc.Parse(composeText ?? "");
            foreach (var svc in doc.Services)
            {
                // Services that declare profiles contribute no ports at all.
                if (svc.HasProfiles) continue;

                // The service's text is the range Start..End of Content. CRLF is normalised so
                // that splitting on '\n' leaves no stray '\r' for the regexes.
                var lines = doc.Content.Substring(svc.Start, svc.End - svc.Start)
                    .Replace("\r\n", "\n").Split('\n');

                // A value of -1 means no ports block is open; otherwise it holds the column of the
                // open block's `ports:` key.
                int blockIndent = -1;                      // отступ ключей ports:
                Dictionary<string, string> longItem = null;// текущий элемент list-формы
                int longItemKeyColumn = -1;
                // A long item is emitted only when it has `published` and its protocol is missing
                // or tcp, and `published` is plain digits from 1 to 65535. The pending item is
                // cleared either way. It is flushed before each new item, when the block ends, and
                // after the service's last line, so a trailing item is not lost.
                Action flushLong = delegate
                {
                    if (longItem == null) return;
                    string target;
                    longItem.TryGetValue("published", out target);
                    string proto;
                    longItem.TryGetValue("protocol", out proto);
                    if (!string.IsNullOrEmpty(target)
                        && (string.IsNullOrEmpty(proto)
                            || proto.Equals("tcp", StringComparison.OrdinalIgnoreCase)))
                    {
                        int p;
                        if (int.TryParse(target, NumberStyles.None, CultureInfo.InvariantCulture, out p)
                            && p > 0 && p < 65536) Add(list, p, svc.Name);
                    }
                    longItem = null;
                };

                for (int li = 0; li < lines.Length; li++)
                {
                    string raw = lines[li];
                    string trimmed = raw.Trim();
                    // Blank and comment-only lines are skipped without closing the block.
                    if (trimmed.Length == 0 || trimmed[0] == '#') continue;

                    // A tab counts as one column, the same as a space.
                    int indent = 0;
                    while (indent < raw.Length && (raw[indent] == ' ' || raw[indent] == '\t')) indent++;

                    if (blockIndent < 0)
                    {
                        // Only a `ports:` key exactly at the service's child indent opens a block,
                        // so a deeper nested `ports:` is ignored.
                        if (indent == svc.ChildIndent && PortsKey.IsMatch(raw))
                            blockIndent = indent;
                        continue;
                    }

                    bool isItem = trimmed.StartsWith("-");
                    // A line at or left of the `ports:` column closes the block, except a dash at
                    // that same column, as in `ports:` followed by `- "80:80"`. The closing line
                    // is itself checked for a new `ports:` key.
                    if (indent <= blockIndent && !(indent == blockIndent && isItem))
                    {
                        flushLong();
                        blockIndent = (indent == svc.ChildIndent && PortsKey.IsMatch(raw)) ? indent : -1;
                        continue;
                    }

                    if (isItem)
                    {
                        flushLong();
                        Match shortMatch;
                        // Начало long-формы ловим по виду строки, конец --- по отступу ключа.
                        Match lis = LongItemStart.Match(raw);
                        // Lines such as `- published: 8080` start a long item. A line containing
                        // "::" or whose value begins with a digit falls through to the short form.
                        if (lis.Success && !trimmed.Contains("::")
                            && !Regex.IsMatch(trimmed, @"^-\s*[""']?\d"))
                        {
                            longItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            longItem[lis.Groups["k"].Value] = lis.Groups["v"].Value;
                            // Later keys of the item must sit at this column or deeper. In `  -
                            // target: 80` the key column is 4, so `    published: 8080` (indent 4)
                            // joins the item.
                            longItemKeyColumn = raw.IndexOf(lis.Groups["k"].Value, StringComparison.Ordinal);
                        }
                        else if ((shortMatch = ShortItem.Match(raw)).Success)
                        {
                            int p = ShortPublished(shortMatch.Groups["v"].Value);
                            if (p > 0) Add(list, p, svc.Name);
                        }
                    }
                    else if (longItem != null && indent >= longItemKeyColumn)
                    {
                        Match m = LongKey.Match(raw);
                        // Indented lines that are not a simple `key: value` pair are ignored.
                        if (m.Success) longItem[m.Groups["k"].Value] = m.Groups["v"].Value;
                    }
                }
                flushLong();
            }
            return list;
        }

        /// <summary>Опубликованный порт короткой формы; контейнерный порт не считается.</summary>
        public static int ShortPublished(string v)
        {
            if (string.IsNullOrEmpty(v) || v.IndexOf('$') >= 0) return 0;   // ${VAR} читать нечем
            string s = v;
            int slash = s.IndexOf('/');
            if (slash >= 0)
            {
                if (!s.Substring(slash + 1).Equals("tcp", StringComparison.OrdinalIgnoreCase)) return 0;
                s = s.Substring(0, slash);
            }
            // `host_ip:published:target` --- опубликован средний сегмент,
            // `published:target` или `port`  --- первый.
            string[] parts = s.Split(':');
            string published = parts.Length == 1 ? parts[0] : parts[parts.Length - 2];
            // `8000-8010:80` gives 0 here.
            if (published.IndexOf('-') >= 0) return 0;   // интервал, не порт
            int p;
            return (int.TryParse(published, NumberStyles.None, CultureInfo.InvariantCulture, out p)
                    && p > 0 && p < 65536) ? p : 0;
        }

        public static HashSet<string> ServicesOf(string folder)
        {
            try
            {
                // A null folder, a missing file or any exception while reading ends in an empty,
                // case-insensitive set.
                string composeFile = folder == null ? null :
                    (ControlPaths.FindCompose(folder) ?? InstalledStack.FindCompose(folder));
                if (composeFile != null)
                    return new HashSet<string>(ComposeDoc.Parse(File.ReadAllText(composeFile)).RunnableServices,
                        StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private static void Add(List<KitPort> l, int port, string service)
        {
            // The scan is linear, and when two services publish the same port the first one parsed
            // keeps it.
            if (l.Any(x => x.Port == port)) return;
            l.Add(new KitPort { Port = port, Service = service });
        }

        /// <summary>Порты пакета по его compose; если не разобрать --- штатные 80/443/8090.</summary>
        public static List<KitPort> ForFolder(string folder)
        {
            try
            {
                string composeFile = ControlPaths.FindCompose(folder) ?? InstalledStack.FindCompose(folder);
                if (composeFile != null)
                {
                    var parsed = Parse(File.ReadAllText(composeFile));
                    if (parsed.Count > 0) return parsed;
                }
            }
            catch { }
            // Reached on any exception as well as when no port is parsed.
            return KitDefaults.Select(p => new KitPort { Port = p, Service = "reverse-proxy" }).ToList();
        }
    }
}
