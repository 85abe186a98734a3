/*
 * Masks secret values in text by passing each line through a LineFilter, which runs a fixed series
 * of regex passes: swarm tokens, URL credentials, proxy credentials, one leading key/value or
 * quoted list item, command-line flags, inline key=value pairs and JSON pairs. IsSensitiveKey
 * decides from a key name alone whether its value is secret. Values that are empty, already masked
 * or a single $NAME or ${NAME} reference are left as they are. Text and Stream keep one LineFilter
 * for all lines, so a YAML block scalar opened under a secret key goes on masking its
 * deeper-indented lines, while Line starts a fresh filter on each call. XML-shaped text first gets
 * a whole-text pass over element texts and attribute values.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// Masks secret values (passwords, tokens, keys, credentials in URLs)
    /// in log and configuration text, line by line.
    /// </summary>
    public static class Redactor
    {
        /// <summary>
        /// Later passes compare values against this mask and leave them alone, so a value masked by
        /// one pass is not masked again by another.
        /// </summary>
        public const string Mask = "***";

        // Any key containing one of these is a secret.
        private static readonly string[] SecretWords = new string[]
        {
            "password", "passwd", "passphrase", "pwd", "secret", "token", "credential",
            "apikey", "api_key", "api-key", "api.key", "privatekey", "private_key",
            "private-key", "private.key", "authorization", "bearer", "requirepass",
            "masterauth", "sastoken", "connectionpassword"
        };

        // Keys ending in "key" that name data, not a secret.
        private static readonly string[] KeyNamesNotSecret = new string[]
        {
            "primarykey", "primarykeys", "foreignkey", "partitionkey", "sortkey", "shardkey",
            "shardingkey", "clusterkey", "hashkey", "uniquekey", "indexkey", "rowkey",
            "orderkey", "groupkey", "joinkey", "businesskey", "naturalkey"
        };

        private static readonly Regex SwarmToken =
            new Regex(@"SWMTKN-[0-9A-Za-z-]+", RegexOptions.CultureInvariant);
        // scheme://user:password@
        private static readonly Regex UrlCreds =
            new Regex(@"(?<scheme>[A-Za-z][A-Za-z0-9+.\-]*://)(?<user>[^\s/:@""'<>]*):(?<pw>[^\s/""'<>]+)@", RegexOptions.CultureInvariant);
        // user:password@host (proxy settings)
        private static readonly Regex BareCreds =
            new Regex(@"(?<=^|[\s=:""'])(?<user>[^\s:@/""'=]+):(?<pw>[^\s@/""']+)@(?=[A-Za-z0-9.\-]+(?::\d+)?(?:[/\s""']|$))", RegexOptions.CultureInvariant);
        // key: value / key=value at the start of a line (YAML, .env, ini)
        private static readonly Regex Lead =
            new Regex(@"^(?<pre>\s*(?:-\s+)?(?:export\s+)?(?<q>[""']?)(?<key>[A-Za-z0-9_.\-]+)\k<q>(?<sep>\s*[:=]\s*))(?<val>.*)$", RegexOptions.CultureInvariant);
        // - "KEY=value" list items (compose environment)
        private static readonly Regex ListQuoted =
            new Regex(@"^(?<pre>\s*-\s+)(?<q>[""'])(?<key>[A-Za-z0-9_.\-]+)(?<sep>\s*=\s*)(?<val>.*?)\k<q>(?<tail>\s*,?\s*)$", RegexOptions.CultureInvariant);
        // --flag value / --flag=value
        private static readonly Regex Flag =
            new Regex(@"(?<![A-Za-z0-9])(?<flag>--?[A-Za-z][A-Za-z0-9_\-]*)(?<sep>[ =])(?<val>""[^""]*""|'[^']*'|[^\s""']+)", RegexOptions.CultureInvariant);
        // key=value anywhere in the line (connection strings, query strings)
        private static readonly Regex Inline =
            new Regex(@"(?<![A-Za-z0-9_.\-])(?<key>[A-Za-z0-9_.\-]+)(?<sep>[ \t]*=[ \t]*)(?<val>""(?:[^""\\]|\\.)*""|'[^']*'|[^;&\s,""'<>)}\]]+)", RegexOptions.CultureInvariant);
        // "key": value
        private static readonly Regex JsonPair =
            new Regex(@"(?<pre>""(?<key>[^""\\]+)""\s*:\s*)(?<val>""(?:[^""\\]|\\.)*""|[^\s,}\]{\[]+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a YAML block-scalar indicator such as "|", "|-" or "&gt;+2", with an optional
        /// comment; when it is the value of a secret key, the more-indented lines after it are
        /// masked.
        /// </summary>
        private static readonly Regex BlockScalar =
            new Regex(@"^[|>][+\-0-9]*\s*(#.*)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The whole value must be exactly one variable reference; text around it, as in "pre${X}",
        /// makes it a literal.
        /// </summary>
        private static readonly Regex VarRef =
            new Regex(@"^\$(?:\{[A-Za-z_][A-Za-z0-9_]*\}|[A-Za-z_][A-Za-z0-9_]*)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows backslash escapes and is anchored only at the start, so text after the closing
        /// quote, such as a comment, stays outside the match.
        /// </summary>
        private static readonly Regex DoubleQuoted =
            new Regex(@"^""(?:[^""\\]|\\.)*""", RegexOptions.CultureInvariant);
        /// <summary>
        /// Uses YAML's doubled '' as the escape for a quote inside single quotes.
        /// </summary>
        private static readonly Regex SingleQuoted =
            new Regex(@"^'(?:[^']|'')*'", RegexOptions.CultureInvariant);
        /// <summary>
        /// A bare JSON scalar runs up to the next comma, closing brace or bracket, or whitespace.
        /// </summary>
        private static readonly Regex UnquotedJson =
            new Regex(@"^[^,}\]\s]+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only elements whose content is plain text or one CDATA block match, since the content
        /// may not contain '&lt;' or '&gt;'; the closing tag must repeat the same name, and
        /// Singleline lets the text span lines.
        /// </summary>
        private static readonly Regex XmlElement =
            new Regex(@"<(?<n>[A-Za-z_][\w:.\-]*)(?<a>[^<>]*)>(?<t>(?:<!\[CDATA\[.*?\]\]>)|[^<>]+)</\k<n>\s*>", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static readonly Regex XmlTag =
            new Regex(@"<[A-Za-z_][^<>]*>", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// The value runs lazily up to the same quote character that opened it, so a double-quoted
        /// value may contain single quotes.
        /// </summary>
        private static readonly Regex XmlAttr =
            new Regex(@"(?<an>[^\s=<>/""']+)(?<eq>\s*=\s*)(?<q>[""'])(?<av>.*?)\k<q>", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        // Attributes whose VALUE names a setting (<add key="Password" value="..."/>).
        private static readonly Regex AttrKeyNames =
            new Regex(@"^(name|key|id|property|setting|param|parameter|variable)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>True if a setting with this name holds a secret.</summary>
        public static bool IsSensitiveKey(string key)
        {
            // Secret words are checked before the exclusion list, so "primarykey_password" is
            // still secret, while the exclusions run before the word split, so "partition_key" is
            // not caught by its "key" part.
            string k = (key ?? "").Trim().Trim('"', '\'', '-').ToLowerInvariant();
            if (k.Length == 0) return false;
            foreach (string w in SecretWords)
                if (k.Contains(w)) return true;

            // Squashing makes "Primary-Key", "primary_key" and "primaryKey" all compare as
            // "primarykey"; EndsWith also excludes names such as "table_primarykey".
            string squashed = k.Replace("_", "").Replace("-", "").Replace(".", "").Replace(" ", "");
            foreach (string n in KeyNamesNotSecret)
                if (squashed == n || squashed.EndsWith(n, StringComparison.Ordinal)) return false;

            // Short markers count only as whole parts: "db_pass" and "ssh.key" are secret, but
            // "compass" is not matched through "pass".
            foreach (string part in k.Split(new char[] { '_', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (part == "key" || part == "pass" || part == "pw" || part == "auth" || part == "sas") return true;

            // The camelCase fallback catches names like "encryptionKey", which squashes to
            // "encryptionkey".
            return squashed.Length > 3 && squashed.EndsWith("key", StringComparison.Ordinal);
        }

        /// <summary>Docker swarm join tokens.</summary>
        public static string MaskSwarmTokens(string s)
        {
            // The cheap IndexOf test spares the regex on most lines; only the part after the
            // prefix is replaced, so "SWMTKN-" stays visible.
            if (!string.IsNullOrEmpty(s) && s.IndexOf("SWMTKN-", StringComparison.Ordinal) >= 0)
                return SwarmToken.Replace(s, "SWMTKN-***");
            return s;
        }

        /// <summary>
        /// Trims whitespace and a trailing comma, strips one pair of matching quotes and tests the
        /// rest: "\"${DB_PASS}\"," becomes ${DB_PASS} and counts as a reference.
        /// </summary>
        private static bool IsVarRef(string v)
        {
            string t = (v ?? "").Trim().TrimEnd(',').Trim();
            if (t.Length >= 2)
            {
                if ((t[0] == '"' && t[t.Length - 1] == '"') || (t[0] == '\'' && t[t.Length - 1] == '\''))
                    t = t.Substring(1, t.Length - 2);
            }
            return VarRef.IsMatch(t);
        }

        private static bool IsEmptyQuoted(string v)
        {
            string t = (v ?? "").Trim();
            return t == "\"\"" || t == "''";
        }

        /// <summary>
        /// Looks back from just before idx for the last '&lt;' and the last '&gt;'; the position is
        /// inside a tag when the '&lt;' is the later one, as at key in "&lt;add key=" where there
        /// is no '&gt;' yet.
        /// </summary>
        private static bool InsideTag(string s, int idx)
        {
            int open = s.LastIndexOf('<', Math.Max(0, idx - 1));
            if (open < 0) return false;
            int close = s.LastIndexOf('>', Math.Max(0, idx - 1));
            return open > close;
        }

        /// <summary>
        /// Keeps the quote style of the value so the line still parses; only the first character is
        /// checked.
        /// </summary>
        private static string MaskQuoted(string val)
        {
            if (val.Length >= 2 && val[0] == '"') return "\"***\"";
            if (val.Length >= 2 && val[0] == '\'') return "'***'";
            return Mask;
        }

        /// <summary>One line on its own.</summary>
        public static string Line(string line)
        {
            // A fresh filter means block-scalar state never carries over from one call to the
            // next.
            return new LineFilter().Apply(line);
        }

        /// <summary>Whole text, keeping its line endings.</summary>
        public static string Text(string text, bool xml)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // The XML pass runs over the whole text before the line split because elements and
            // tags may span lines.
            if (xml) text = Xml(text);

            var filter = new LineFilter();
            var sb = new StringBuilder(text.Length);
            int pos = 0;
            // Splits on '\n' only and keeps each line's own ending: "a\r\nb" gives "a" with
            // "\r\n", then "b" with none, so a text that ends in a newline gets no extra empty
            // line.
            while (pos < text.Length)
            {
                int nl = text.IndexOf('\n', pos);
                string line, eol;
                if (nl < 0)
                {
                    line = text.Substring(pos);
                    eol = "";
                    pos = text.Length;
                }
                else
                {
                    // The nl > pos test keeps an empty line from reading before its own start; a
                    // '\r' that is not right before '\n' stays in the line.
                    bool crlf = nl > pos && text[nl - 1] == '\r';
                    line = text.Substring(pos, nl - pos - (crlf ? 1 : 0));
                    eol = crlf ? "\r\n" : "\n";
                    pos = nl + 1;
                }
                sb.Append(filter.Apply(line)).Append(eol);
            }
            return sb.ToString();
        }

        /// <summary>Text of a file; XML-shaped files get the element/attribute pass too.</summary>
        public static string ForFile(string fileName, string text)
        {
            string l = (fileName ?? "").ToLowerInvariant();
            return Text(text, l.EndsWith(".xml") || l.EndsWith(".config") || l.EndsWith(".xaml") || l.EndsWith(".csproj"));
        }

        /// <summary>Masks secret element texts and attribute values.</summary>
        public static string Xml(string text)
        {
            // An element's text is secret when the element name is secret, or when a naming
            // attribute such as name or key holds a secret name: in <setting
            // name="ApiKey">abc</setting>, abc is masked.
            text = XmlElement.Replace(text, m =>
            {
                string name = m.Groups["n"].Value;
                string inner = m.Groups["t"].Value;
                string trimmed = inner.Trim();
                if (trimmed.Length == 0 || trimmed == Mask || IsVarRef(trimmed)) return m.Value;

                bool sensitive = IsSensitiveKey(name);
                if (!sensitive)
                {
                    foreach (Match attr in XmlAttr.Matches(m.Groups["a"].Value))
                    {
                        if (AttrKeyNames.IsMatch(attr.Groups["an"].Value) && IsSensitiveKey(attr.Groups["av"].Value))
                        {
                            sensitive = true;
                            break;
                        }
                    }
                }
                if (!sensitive) return m.Value;

                // The whitespace around the text is kept; the element is rebuilt from its name and
                // its original attribute string.
                string leading = inner.Substring(0, inner.Length - inner.TrimStart().Length);
                string trailing = inner.Substring(inner.TrimEnd().Length);
                return "<" + name + m.Groups["a"].Value + ">" + leading + Mask + trailing + "</" + name + ">";
            });

            // With a secret naming attribute only the "value" attribute is masked, so <add
            // key="Password" value="x"/> gives value="***"; independently, any non-naming
            // attribute whose own name is secret, such as password="x", is masked.
            return XmlTag.Replace(text, tag =>
            {
                MatchCollection attrs = XmlAttr.Matches(tag.Value);
                if (attrs.Count == 0) return tag.Value;

                bool nameSensitive = false;
                foreach (Match attr in attrs)
                {
                    if (AttrKeyNames.IsMatch(attr.Groups["an"].Value) && IsSensitiveKey(attr.Groups["av"].Value))
                    {
                        nameSensitive = true;
                        break;
                    }
                }

                return XmlAttr.Replace(tag.Value, a =>
                {
                    string an = a.Groups["an"].Value;
                    string av = a.Groups["av"].Value;
                    if (av.Length == 0 || av == Mask || IsVarRef(av)) return a.Value;

                    bool mask = (nameSensitive && an.Equals("value", StringComparison.OrdinalIgnoreCase))
                             || (!AttrKeyNames.IsMatch(an) && IsSensitiveKey(an));
                    if (!mask) return a.Value;
                    return an + a.Groups["eq"].Value + a.Groups["q"].Value + Mask + a.Groups["q"].Value;
                });
            });
        }

        /// <summary>Copies a reader line by line, masked, with '\n' endings. Returns the characters written.</summary>
        public static long Stream(TextReader r, TextWriter w)
        {
            // ReadLine drops the original endings and '\n' is written after every line; the count
            // includes those newlines.
            var filter = new LineFilter();
            long written = 0;
            string line;
            while ((line = r.ReadLine()) != null)
            {
                string masked = filter.Apply(line);
                w.Write(masked);
                w.Write('\n');
                written += masked.Length + 1;
            }
            return written;
        }

        /// <summary>
        /// Stateful per-stream filter: remembers a secret YAML block scalar
        /// (key: |) so its indented lines are masked too.
        /// </summary>
        public sealed class LineFilter
        {
            /// <summary>
            /// -1 means no block scalar is open; otherwise it holds the indentation of the secret
            /// key line that opened one.
            /// </summary>
            private int _blockIndent = -1;

            public string Apply(string line)
            {
                if (line == null) return null;

                // Inside a block, blank lines pass through and keep it open, deeper lines become
                // their indent in spaces plus the mask, and the first line not indented deeper
                // closes the block and is then filtered normally: after "  token: |", "    abc"
                // becomes "    ***".
                if (_blockIndent >= 0)
                {
                    if (line.Trim().Length == 0) return line;
                    int indent = Indent(line);
                    if (indent > _blockIndent) return new string(' ', indent) + Mask;
                    _blockIndent = -1;
                }

                // The credential passes run on every line whatever its keys; BareCreds runs only
                // on lines that mention "proxy", because the user:pw@host shape also turns up in
                // other text.
                string s = MaskSwarmTokens(line);
                s = UrlCreds.Replace(s, "${scheme}${user}:***@");
                if (s.IndexOf("proxy", StringComparison.OrdinalIgnoreCase) >= 0)
                    s = BareCreds.Replace(s, "${user}:***@");

                // A quoted list item and a leading key are alternatives, so only one of the two
                // runs on a line: - "DB_PASSWORD=x" becomes - "DB_PASSWORD=***".
                Match listItem = ListQuoted.Match(s);
                if (listItem.Success)
                {
                    string val = listItem.Groups["val"].Value;
                    if (IsSensitiveKey(listItem.Groups["key"].Value) && val.Trim().Length > 0 && !IsVarRef(val))
                        s = listItem.Groups["pre"].Value + listItem.Groups["q"].Value + listItem.Groups["key"].Value
                          + listItem.Groups["sep"].Value + Mask + listItem.Groups["q"].Value + listItem.Groups["tail"].Value;
                }
                else
                {
                    Match lead = Lead.Match(s);
                    if (lead.Success && IsSensitiveKey(lead.Groups["key"].Value))
                        s = LeadValue(s, lead);
                }

                // These passes run even after a leading value has been masked; they skip values
                // already equal to the mask.
                s = Flag.Replace(s, FlagEval);
                string whole = s;
                s = Inline.Replace(s, m => InlineEval(m, whole, false));
                // JSON pairs need a double-quoted key, so lines without '"' skip this pass.
                if (s.IndexOf('"') >= 0)
                    s = JsonPair.Replace(s, JsonEval);
                return s;
            }

            /// <summary>
            /// The order of checks decides the result: empty, empty-quoted and reference values
            /// first, then block scalars, then nested structures, quoted values, JSON-style bare
            /// scalars, and last the plain case.
            /// </summary>
            private string LeadValue(string s, Match m)
            {
                string val = m.Groups["val"].Value;
                string pre = m.Groups["pre"].Value;
                string v = val.TrimStart();
                if (v.Length == 0 || IsEmptyQuoted(v) || IsVarRef(v)) return s;

                if (BlockScalar.IsMatch(v))
                {
                    // Indent stops at '-', so for a list item "  - key: |" the block starts at the
                    // dash's column.
                    _blockIndent = Indent(pre);
                    return s;
                }
                // Nested objects/lists are handled by the other passes.
                if (v[0] == '{' || v[0] == '[') return s;

                // Only the quoted part is replaced, and text after it is kept; an unclosed quote
                // falls through to the later cases.
                if (v[0] == '"')
                {
                    Match q = DoubleQuoted.Match(v);
                    if (q.Success) return pre + "\"***\"" + v.Substring(q.Length);
                }
                else if (v[0] == '\'')
                {
                    Match q = SingleQuoted.Match(v);
                    if (q.Success) return pre + "'***'" + v.Substring(q.Length);
                }

                // Quoted key: a JSON line - mask only a bare scalar.
                if (m.Groups["q"].Value.Length > 0)
                {
                    // A quoted key marks a JSON line: "\"password\": 1234," becomes "\"password\":
                    // \"***\",", emitting a string to keep the JSON valid, while null, true, false
                    // and anything that is not a bare scalar are kept.
                    Match bare = UnquotedJson.Match(v);
                    if (bare.Success && bare.Value != "null" && bare.Value != "true" && bare.Value != "false")
                        return pre + "\"***\"" + v.Substring(bare.Length);
                    return s;
                }

                // In the plain case everything after the separator except trailing whitespace is
                // replaced, an inline comment included: "pass=abc # x" becomes "pass=***".
                string trailing = val.Substring(val.TrimEnd().Length);
                return pre + Mask + trailing;
            }

            private static string FlagEval(Match m)
            {
                string flag = m.Groups["flag"].Value;
                string val = m.Groups["val"].Value;
                // A value starting with '-' is the next flag, as in "--password --verbose", and is
                // kept; "--token=abc" becomes "--token=***".
                if (!IsSensitiveKey(flag.TrimStart('-')) || val.StartsWith("-") || val == Mask || IsVarRef(val) || val.Length == 0)
                    return m.Value;
                return flag + m.Groups["sep"].Value + MaskQuoted(val);
            }

            private static string InlineEval(Match m, string whole, bool nested = false)
            {
                string key = m.Groups["key"].Value;
                string val = m.Groups["val"].Value;

                if (!IsSensitiveKey(key))
                {
                    // A quoted value may itself be a key=value list (connection string).
                    if (!nested && val.Length > 2 && (val[0] == '"' || val[0] == '\'') && val.IndexOf('=') > 0)
                    {
                        // Connection string: in ConnectionString="Server=x;Password=y" the inner
                        // text is masked to Server=x;Password=*** and rewrapped in the same quote;
                        // the nested flag stops any deeper recursion.
                        string inner = val.Substring(1, val.Length - 2);
                        string masked = Inline.Replace(inner, m3 => InlineEval(m3, inner, true));
                        if (masked != inner)
                            return key + m.Groups["sep"].Value + val[0] + masked + val[0];
                    }
                    return m.Value;
                }

                if (val == Mask || val.Length == 0 || IsEmptyQuoted(val) || IsVarRef(val))
                    return m.Value;

                // key="..." / auth="..." as an XML attribute is a setting name, not a secret.
                string lower = key.ToLowerInvariant();
                // This check applies only at the top level; InsideTag uses the line as it stood
                // before this pass, which matches the indexes Replace reports.
                if (!nested && (lower == "key" || lower == "auth") && InsideTag(whole, m.Index))
                    return m.Value;

                return key + m.Groups["sep"].Value + MaskQuoted(val);
            }

            private static string JsonEval(Match m)
            {
                string val = m.Groups["val"].Value;
                // Besides non-secret keys, it keeps masked or empty strings, references and the
                // JSON literals null, true and false; any other value, number or string, becomes
                // the string "***".
                if (!IsSensitiveKey(m.Groups["key"].Value) || val == "\"***\"" || IsEmptyQuoted(val) || IsVarRef(val)
                    || val == "null" || val == "true" || val == "false")
                    return m.Value;
                return m.Groups["pre"].Value + "\"***\"";
            }

            /// <summary>
            /// Spaces and tabs each count as one column.
            /// </summary>
            private static int Indent(string s)
            {
                int i = 0;
                while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) i++;
                return i;
            }
        }
    }
}
