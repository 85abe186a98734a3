using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// One row of the advanced window: one container of the installed stack, with its installed tag,
    /// the newest tag it can move to, and its pin state.
    /// </summary>
    public sealed class ServiceRow
    {
        public string Service = "";       // service name
        public string Repo = "";          // image path on the registry
        public string Name = "";          // row label
        public ImageKind Kind;
        public PinEntry Pin;              // pin entry for this container, else null
        public string InstalledTag = "";  // the container's tag
        public string Latest = "";        // newest tag this container can move to ("" = current or unknown)
        public string Note = "";          // pin state, or the reason the row cannot be acted on
        public bool IsCoreHub;
        public bool CanChange = true;

        /// <summary>Pinned in this installation.</summary>
        public bool Pinned { get { return Pin != null; } }

        /// <summary>Dotted version of the installed tag.</summary>
        public string InstalledVersion { get { return PinText.VersionOfTag(InstalledTag); } }

        public string KindText { get
        {
            switch (Kind)
            {
                case ImageKind.CoreHub: return "Core Hub";
                case ImageKind.Module: return "Module";
                case ImageKind.ThirdParty: return "Third-party";
                default: return "Image";
            }
        } }
    }

    /// <summary>
    /// Everything the advanced window prints: one row per container of the installed stack, the registry
    /// channel and the recommended set. The Core Hub row is the one marked <see cref="ServiceRow.IsCoreHub"/>.
    /// </summary>
    public sealed class AdvancedOverview
    {
        public List<ServiceRow> Rows = new List<ServiceRow>();
        public InstalledStack Installed;
        public ServiceRow CoreHub { get { return Rows.FirstOrDefault(r => r.IsCoreHub); } }
        public string Channel = "ga";             // ga or prerelease
        public string Recommended = "";           // the newest set this installation can move to
        // Pin entries whose container is no longer installed.
        public List<PinEntry> StalePins = new List<PinEntry>();
        // Why the catalog could not be read.
        public string CatalogError = "";
    }

    /// <summary>One tag as the advanced window lists it, with its installed, pinned and latest state.</summary>
    public sealed class ServiceTag
    {
        public string Tag = "";
        public string Version = "";     // dotted version the selector shows
        public string Note = "";        // pinned and installed/latest state
        public bool Installed;
        public bool Pinned;
        public bool Latest;
        public bool Prerelease;

        public override string ToString()
        {
            return Tag + (Note.Length > 0 ? "  (" + Note + ")" : "");
        }
    }

    public sealed class ServiceTagList : List<ServiceTag>
    {
        public int Hidden;        // further versions exist that are not listed
        public string Note = "";  // catalog-wide note, such as a registry error
    }

    /// <summary>
    /// How the advanced window names, accepts and orders tags of an image family: a dotted version,
    /// optionally with a word after it, and the variant suffix the family's tags carry.
    /// </summary>
    public static class UpdateTagRules
    {
        /// <summary>The suffix a service's tags carry, or "" when its tags are the plain dotted version.
        /// Outside Linux every image but the Core Hub takes the installation's variant suffix; the Core
        /// Hub takes its target variant's suffix; on Linux other images keep the suffix of their installed
        /// tag, or none.</summary>
        public static string SuffixFor(InstalledStack inst, ImageKind kind, string installedTag)
        {
            // Outside Linux the suffix depends on the variant and not on the installed tag, so a
            // tag with a different suffix is not accepted here.
            if (!Platform.IsLinux && kind != ImageKind.CoreHub) { return UpdateTags.Suffix(inst.Variant); }
            if (kind == ImageKind.CoreHub) { return UpdateTags.Suffix(inst.TargetVariant); }
            // Matches "1.4.2-alpine" and gives "-alpine"; a tag without a dash gives "", and a tag
            // that does not match the pattern also gives "".
            var m = System.Text.RegularExpressions.Regex.Match(installedTag ?? "", @"^\d+(?:\.\d+){1,3}(?:\.[A-Za-z][A-Za-z0-9]*)?(-.+)?$");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>Whether a word after the version is a build hash: at least seven lowercase hex digits.</summary>
        private static bool LooksLikeHash(string w)
        {
            return w.Length >= 7 && System.Text.RegularExpressions.Regex.IsMatch(w, "^[0-9a-f]+$");
        }

        /// <summary>'tag' as the version it carries: the family's suffix is stripped, then the rest must be
        /// a dotted version of two to four numbers, optionally followed by a word that starts with a letter
        /// and is not a build hash. Any other tag is rejected.</summary>
        public static bool TryServiceTag(string tag, string suffix, out string versionText)
        {
            versionText = "";
            tag = (tag ?? "").Trim();
            if (suffix.Length > 0)
            {
                // Compared ordinally, so a suffix with different letter case is not treated as the
                // family's.
                if (!tag.EndsWith(suffix, StringComparison.Ordinal)) { return false; }
                tag = tag.Substring(0, tag.Length - suffix.Length);
            }
            var m = VersionPart.Match(tag);
            if (!m.Success) { return false; }
            // "1.4.2.abcdef1" is refused because the word is a hash; "1.4.2.beta" is accepted and
            // "1.4.2.beta" is its version.
            if (m.Groups["w"].Success && LooksLikeHash(m.Groups["w"].Value)) { return false; }
            versionText = m.Groups["v"].Value;
            return true;
        }

        /// <summary>The tag for a typed input: the input itself when it is a tag of this family, or the
        /// input with the family's suffix appended when only the suffix is missing. Otherwise null, with
        /// the reason in 'problem'.</summary>
        public static string ServiceTagFromInput(string input, string suffix, out string problem)
        {
            problem = "";
            string t = (input ?? "").Trim();
            string v;
            if (TryServiceTag(t, suffix, out v)) { return t; }
            // Only when the input lacks the suffix: "1.4.2" with "-alpine" becomes "1.4.2-alpine",
            // while an input that has the suffix and fails is reported, not changed.
            if (suffix.Length > 0 && !t.EndsWith(suffix, StringComparison.Ordinal) && TryServiceTag(t + suffix, suffix, out v))
            {
                return t + suffix;
            }
            problem = "'" + t + "' is not a version of this image: use a version such as 1.4.2"
                + (suffix.Length > 0 ? " (the tag then ends in " + suffix + ")" : "") + ".";
            return null;
        }

        private static readonly Regex VersionPart = new Regex(@"^(?<v>\d+(?:\.\d+){1,3}(?:\.(?<w>[A-Za-z][A-Za-z0-9]*))?)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The hash part allows lowercase hex only, so an upper-case build name ends up in 'rest'
        /// and is refused as a wrong suffix.
        /// </summary>
        private static readonly Regex CoreInput = new Regex(@"^(?<v>\d+\.\d+\.\d+\.\d+(?:\.[0-9a-f]{7,40})?)(?<rest>.*)$", RegexOptions.CultureInvariant);

        /// <summary>'input' as a Core Hub tag, or null with the reason in 'problem':
        ///  - the version must have four numeric parts, optionally followed by a build name of 7 to 40
        ///    lowercase hex digits ("2.2.11.12", "2.3.0.1.65607f29d2");
        ///  - whatever follows must be exactly this installation's variant suffix.
        /// The returned tag is the version with the installation's suffix.</summary>
        public static string CoreTagFromInput(InstalledStack inst, string input, out string versionText, out string problem)
        {
            problem = "";
            versionText = "";
            string t = (input ?? "").Trim();
            var m = CoreInput.Match(t);
            // The suffix comes from the target variant, which SuffixFor also uses for the Core
            // Hub.
            string suffix = UpdateTags.Suffix(inst.TargetVariant);
            if (!m.Success)
            {
                problem = "'" + t + "' is not a Core Hub version: use a 4-part version such as 2.2.11.12 (or a build such as 2.3.0.1.65607f29d2).";
                return null;
            }
            string rest = m.Groups["rest"].Value;
            if (rest.Length > 0 && rest != suffix)
            {
                // An input that spells out this installation's own suffix is accepted; any other
                // suffix is refused.
                problem = "'" + t + "' is not an image of this installation's variant" + (suffix.Length > 0 ? " (" + suffix.TrimStart('-') + ")" : " (the plain Core Hub tag)")
                    + ": give the version only, for example " + m.Groups["v"].Value + ".";
                return null;
            }
            versionText = m.Groups["v"].Value;
            // The returned tag always uses the installation's suffix, whether or not the input
            // spelled it out.
            return versionText + suffix;
        }

        /// <summary>Orders two tags by version through <see cref="GsVersion"/> where it can compare them
        /// and tells them apart, otherwise ordinally.</summary>
        public static int CompareTags(string a, string b)
        {
            int c;
            // Equal versions are still told apart ordinally, so two different tags never compare
            // as equal and the sort order stays stable.
            if (GsVersion.TryCompareLoose(a, b, out c) && c != 0) { return c; }
            return String.CompareOrdinal(a, b);
        }
    }
}
