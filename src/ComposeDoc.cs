using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// A light scan of a compose file's YAML that keeps offsets: the span of each service under the
    /// top-level services: key, and each image: entry with the place of its repo:tag text in
    /// <see cref="Content"/>, so a tag can be replaced in place and the rest of the file keeps its
    /// bytes. An image: outside the services (an x- extension block that services merge) has no
    /// service name.
    /// </summary>
    public sealed class ComposeDoc
    {
        public string Content = "";
        public List<ComposeImage> Images = new List<ComposeImage>();
        /// <summary>The services a plain up starts: those without profiles.</summary>
        public List<string> RunnableServices = new List<string>();
        public List<ComposeService> Services = new List<ComposeService>();

        private static readonly Regex ServicesKey = new Regex(@"^services[ \t]*:[ \t]*(#.*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex Key = new Regex(@"^(?:""(?<n>[^""]+)""|'(?<n>[^']+)'|(?<n>[^\s:#""'-][^:#]*?))[ \t]*:(?:[ \t]|$)", RegexOptions.CultureInvariant);
        private static readonly Regex ImageKey = new Regex(@"^(?:-[ \t]+)?image[ \t]*:", RegexOptions.CultureInvariant);
        private static readonly Regex ProfilesKey = new Regex(@"^profiles[ \t]*:[ \t]*(?<v>[^#]*)", RegexOptions.CultureInvariant);

        private sealed class Line
        {
            public int Start, Indent;
            public string Text = "", Trimmed = "";
            public bool Content { get { return Trimmed.Length > 0 && Trimmed[0] != '#'; } }
        }

        public static ComposeDoc Parse(string content)
        {
            // A byte order mark read as text is dropped: the offsets count from the first real character.
            var doc = new ComposeDoc { Content = (content ?? "").TrimStart('\uFEFF') };
            var lines = new List<Line>();
            for (int pos = 0; pos <= doc.Content.Length; )
            {
                int nl = doc.Content.IndexOf('\n', pos);
                int end = nl < 0 ? doc.Content.Length : nl;
                string text = doc.Content.Substring(pos, end - pos).TrimEnd('\r');
                int indent = 0;
                while (indent < text.Length && (text[indent] == ' ' || text[indent] == '\t')) indent++;
                lines.Add(new Line { Start = pos, Indent = indent, Text = text, Trimmed = text.Trim() });
                if (nl < 0) break;
                pos = nl + 1;
            }

            int first = lines.FindIndex(l => l.Indent == 0 && ServicesKey.IsMatch(l.Trimmed));
            int last = first;
            if (first >= 0)
            {
                // The section runs to the next top-level key.
                while (last + 1 < lines.Count && !(lines[last + 1].Content && lines[last + 1].Indent == 0)) last++;
                int svcIndent = -1;
                for (int i = first + 1; i <= last; i++)
                {
                    Line l = lines[i];
                    if (!l.Content) continue;
                    if (svcIndent < 0) svcIndent = l.Indent;
                    Match m;
                    if (l.Indent != svcIndent || !(m = Key.Match(l.Trimmed)).Success) continue;
                    if (doc.Services.Count > 0) doc.Services[doc.Services.Count - 1].End = l.Start;
                    doc.Services.Add(new ComposeService { Name = m.Groups["n"].Value.Trim(), Start = l.Start, ChildIndent = -1 });
                }
                if (doc.Services.Count > 0)
                    doc.Services[doc.Services.Count - 1].End = last + 1 < lines.Count ? lines[last + 1].Start : doc.Content.Length;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                Line l = lines[i];
                if (!l.Content) continue;
                ComposeService svc = doc.Services.FirstOrDefault(s => l.Start > s.Start && l.Start < s.End);
                if (svc != null)
                {
                    if (svc.ChildIndent < 0) svc.ChildIndent = l.Indent;
                    // Only the service's own keys count; deeper lines belong to its other settings.
                    if (l.Indent != svc.ChildIndent) continue;
                    Match p = ProfilesKey.Match(l.Trimmed);
                    if (p.Success && p.Groups["v"].Value.Trim() != "[]") svc.HasProfiles = true;
                }
                else if (first >= 0 && i > first && i <= last) continue;
                Match im = ImageKey.Match(l.Trimmed);
                if (!im.Success) continue;
                ComposeImage img = ReadImage(l, l.Indent + im.Length);
                if (img == null) continue;
                img.Service = svc != null ? svc.Name : "";
                doc.Images.Add(img);
            }
            foreach (ComposeService s in doc.Services)
            {
                if (s.ChildIndent < 0) s.ChildIndent = lines.First(l => l.Start == s.Start).Indent + 2;
                if (!s.HasProfiles) doc.RunnableServices.Add(s.Name);
            }
            return doc;
        }

        /// <summary>The reference after "image:", quoted or not; null for an empty value or a YAML anchor, alias or block.</summary>
        private static ComposeImage ReadImage(Line l, int col)
        {
            string t = l.Text;
            while (col < t.Length && (t[col] == ' ' || t[col] == '\t')) col++;
            int from = col, to;
            if (col < t.Length && (t[col] == '"' || t[col] == '\''))
            {
                from = col + 1;
                to = t.IndexOf(t[col], from);
                if (to < 0) return null;
            }
            else
            {
                to = from;
                while (to < t.Length && !char.IsWhiteSpace(t[to]) && t[to] != '#') to++;
            }
            string r = t.Substring(from, to - from);
            if (r.Length == 0 || "&*|>".IndexOf(r[0]) >= 0) return null;
            int at = r.IndexOf('@');
            string repo, tag;
            ComposeRetag.Split(at >= 0 ? r.Substring(0, at) : r, out repo, out tag);
            return new ComposeImage
            {
                Ref = r, Repo = repo, Tag = tag, NormalRepo = ImageClassifier.NormalizeRepo(repo),
                HasDigest = at >= 0, HasVariable = r.IndexOf('$') >= 0,
                Index = l.Start + from, Length = r.Length,
            };
        }
    }

    public static class ComposeLabels
    {
        private static readonly Regex ServiceLabel = new Regex(@"(?:^|,)\s*com\.docker\.compose\.service=(?<v>[^,]*)", RegexOptions.CultureInvariant);

        /// <summary>The com.docker.compose.service label of a `docker ps` Labels text (k=v,k=v); "" when there is none.</summary>
        public static string Service(string labels)
        {
            Match m = ServiceLabel.Match(labels ?? "");
            return m.Success ? m.Groups["v"].Value.Trim() : "";
        }
    }
}
