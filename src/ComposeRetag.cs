using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    public sealed class RetagResult
    {
        public string Content = "";
        public List<string> Changes = new List<string>();
        public List<string> Unmatched = new List<string>();
    }

    /// <summary>
    /// Makes the image references of a compose file agree with the images this machine
    /// has actually loaded, so that all services start from the same build.
    /// </summary>
    public static class ComposeRetag
    {
        // An image line, quoted or not. Indentation differs between files, so match
        // from the start of the line.
        private static readonly Regex ImageLine = new Regex(
            @"(?m)^(?<pre>[ \t]*(?:-[ \t]+)?image[ \t]*:[ \t]*[""']?)(?<ref>[^""'\s#]+)(?<post>[""']?)",
            RegexOptions.CultureInvariant);

        /// <summary>Split a reference into repository and tag. A digest reference yields an empty tag.</summary>
        public static void Split(string reference, out string repo, out string tag)
        {
            string r = reference ?? "";
            int at = r.IndexOf('@');
            if (at >= 0) { repo = r.Substring(0, at); tag = ""; return; }
            // The tag colon is searched after the last slash, so a registry port such as
            // "host:5000/app" is not taken as a tag.
            int slash = r.LastIndexOf('/');
            int colon = r.IndexOf(':', slash + 1);
            if (colon < 0) { repo = r; tag = ""; return; }
            repo = r.Substring(0, colon); tag = r.Substring(colon + 1);
        }

        // Windows builds from 20348 on get the ltsc2022 variant, older ones ltsc2019.
        // A build of 0 means it is unknown and is treated as modern.
        private static string HostVariant(int build)
        {
            return build > 0 && build < 20348 ? "ltsc2019" : "ltsc2022";
        }

        private static string OtherVariant(int build)
        {
            return build > 0 && build < 20348 ? "ltsc2022" : "ltsc2019";
        }

        /// <summary>
        /// Pick which of the loaded refs to use in place of the current one.
        ///
        /// The current ref wins if it is loaded. Otherwise the last candidate with the
        /// same variant as the current tag is kept; failing that, the last candidate for
        /// this host's variant, avoiding the other variant, and as a last resort the last
        /// candidate of all.
        /// </summary>
        public static string Choose(IList<string> candidates, string current, int build)
        {
            // Comparison is exact, so a ref that is loaded is never rewritten.
            if (candidates.Contains(current)) return current;

            string repo, currentTag;
            Split(current, out repo, out currentTag);

            var set = candidates.ToList();

            foreach (string variant in new[] { "ltsc2019", "ltsc2022" })
            {
                // Both variants are tried in turn; a tag naming a variant keeps that variant when
                // any loaded candidate has it.
                if (currentTag.IndexOf(variant, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var kept = set.Where(c => c.IndexOf(variant, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    if (kept.Count > 0) return kept[kept.Count - 1];
                }
            }

            // Candidates of the other host's variant are dropped unless that would leave none.
            var withoutOtherVariant = set.Where(c => c.IndexOf(OtherVariant(build), StringComparison.OrdinalIgnoreCase) < 0).ToList();
            if (withoutOtherVariant.Count > 0) set = withoutOtherVariant;

            var sameVariant = set.Where(c => c.IndexOf(HostVariant(build), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (sameVariant.Count > 0) return sameVariant[sameVariant.Count - 1];

            // Candidates are in load order without duplicates, so "last" means the most recently
            // listed ref.
            return set[set.Count - 1];
        }

        /// <summary>
        /// Rewrite every image reference whose repository is loaded on this machine to
        /// the reference this machine actually has.
        ///
        /// Only refs that are already on this machine are candidates; references to
        /// repositories this machine does not carry at all are left alone and reported
        /// as unmatched.
        /// </summary>
        public static RetagResult Rewrite(string content, IEnumerable<string> loadedRefs, int build)
        {
            var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string l in loadedRefs ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                string repo, tag;
                Split(l.Trim(), out repo, out tag);
                // A ref without a tag is not a pin this could be rewriting to.
                if (tag.Length == 0) continue;
                List<string> refs;
                if (!map.TryGetValue(repo, out refs)) { refs = new List<string>(); map[repo] = refs; }
                // Refs are stored trimmed, and repeats are skipped so the order of first sight is
                // kept.
                if (!refs.Contains(l.Trim())) refs.Add(l.Trim());
            }

            var res = new RetagResult();
            res.Content = ImageLine.Replace(content ?? "", m =>
            {
                string current = m.Groups["ref"].Value;
                string repo, tag;
                Split(current, out repo, out tag);
                List<string> loaded;
                // Repos are compared exactly, so a repo written differently in the file and in the
                // loaded list does not match.
                if (!map.TryGetValue(repo, out loaded))
                {
                    if (!res.Unmatched.Contains(current)) res.Unmatched.Add(current);
                    return m.Value;
                }
                string pick = Choose(loaded, current, build);
                if (pick == current) return m.Value;
                res.Changes.Add(current + " -> " + pick);
                // The prefix and closing quote are kept, so indentation and quoting survive the
                // rewrite.
                return m.Groups["pre"].Value + pick + m.Groups["post"].Value;
            });
            return res;
        }

        /// <summary>Rewrite a compose file on disk, leaving it alone when nothing changed. Returns the decisions taken.</summary>
        public static RetagResult RewriteFile(string composeFile, IEnumerable<string> loadedRefs, int build)
        {
            byte[] raw = File.ReadAllBytes(composeFile);
            // A byte order mark is detected so the file can be written back with one only if it
            // had one.
            bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            string text = new UTF8Encoding(false).GetString(raw, bom ? 3 : 0, raw.Length - (bom ? 3 : 0));
            RetagResult r = Rewrite(text, loadedRefs, build);
            // The file is only rewritten when a reference changed, so an unchanged file keeps its
            // bytes and timestamp.
            if (r.Changes.Count > 0)
                File.WriteAllText(composeFile, r.Content, new UTF8Encoding(bom));
            return r;
        }

        public static List<string> ImagesOf(string content)
        {
            // Refs are returned in first-seen order with repeats removed.
            return ImageLine.Matches(content ?? "").Cast<Match>()
                .Select(m => m.Groups["ref"].Value).Distinct().ToList();
        }
    }
}
