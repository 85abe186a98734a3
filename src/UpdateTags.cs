using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// The Core Hub tags on Docker Hub: <c>#.#.#.#-win-nanoserver-ltsc2019</c> /
    /// <c>-ltsc2022</c> on Windows, and on Debian-family Linux the baseline <c>#.#.#.#</c>
    /// plus <c>#.#.#.#-debian</c> and <c>#.#.#.#-debian-v3</c>.
    /// </summary>
    public static class UpdateTags
    {
        /// <summary>
        /// The empty variant stands for "any"; on Linux it is also the baseline tag with no suffix.
        /// </summary>
        public const string VariantAny = "";

        /// <summary>
        /// Windows Core Hub tags spell out their nanoserver generation; the Linux tags
        /// carry no such variant at all.
        /// </summary>
        public static readonly string[] Variants = new string[] { "ltsc2019", "ltsc2022" };

        /// <summary>
        /// The tags on this host's OS line, as written on the host and the hubs: the
        /// nanoserver variant on Windows, a family tag on Linux ("" for the baseline
        /// that has Debian dropped).
        /// </summary>
        public static string Suffix(string variant)
        {
            if (Platform.IsLinux)
            {
                // On Linux the baseline tag has no suffix at all, and any other family is appended
                // after a dash.
                return string.IsNullOrEmpty(variant) ? "" : "-" + variant;
            }
            // On Windows an empty variant still gives "-win-nanoserver-", so a real variant is
            // needed.
            return "-win-nanoserver-" + variant;
        }

        /// <summary>
        /// The suffix on the modules' tags: the same as <see cref="Suffix"/> on Windows,
        /// none on Linux.
        /// </summary>
        public static string ModuleSuffix(string variant)
        {
            return Platform.IsLinux ? "" : Suffix(variant);
        }

        public static string Tag(GsVersion v, string variant)
        {
            return v.ToString() + Suffix(variant);
        }

        public static readonly Regex GarsaniaTag = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)-win-nanoserver-ltsc(2019|2022)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The optional group 5 holds the whole dash-separated family in lowercase, for example
        /// debian-v3.
        /// </summary>
        public static readonly Regex LinuxTag = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)(?:-([a-z0-9]+(?:-[a-z0-9]+)*))?$", RegexOptions.CultureInvariant);

        public static bool IsDebianTag(string tag)
        {
            // A plain substring check, so both -debian and -debian-v3 count.
            return (tag ?? "").Contains("-debian");
        }

        /// <summary>
        /// Whether Chronos follows the Debian images: only on Linux, when the installed
        /// tag is a Debian one or the CPU does not support the v3 level.
        /// </summary>
        public static bool ChronosWantsDebian(string installedTag)
        {
            if (!Platform.IsLinux) return false;
            // On Linux, a CPU below the v3 level always follows Debian, whatever tag is installed.
            return IsDebianTag(installedTag) || !CpuLevel.SupportsV3();
        }

        public static bool TryParseTag(string tag, out GsVersion version, out string variant)
        {
            version = null; variant = "";
            // Only the current OS's pattern is tried, so Windows tags never parse on Linux, and
            // the reverse.
            Match m = (Platform.IsLinux ? LinuxTag : GarsaniaTag).Match(tag ?? "");
            if (!m.Success) return false;
            int a, b, c, d;
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out a) ||
                !int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out b) ||
                !int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out c) ||
                !int.TryParse(m.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out d))
            {
                return false;
            }
            version = new GsVersion(a, b, c, d);
            // The Linux variant is the whole family tag (debian, debian-v3, ...; empty on
            // the Debian-dropped baseline).
            variant = Platform.IsLinux ? m.Groups[5].Value : ("ltsc" + m.Groups[5].Value);
            return true;
        }

        public static string VariantOf(string tag)
        {
            if (Platform.IsLinux)
            {
                // The variant is the FULL family tag (debian-v3, debian, the empty
                // Debian-dropped baseline).
                Match lm = LinuxLead.Match((tag ?? "").Trim());
                // Unlike TryParseTag, this also accepts a commit group and any characters after
                // the dash.
                return lm.Success ? lm.Groups[1].Value : "";
            }
            string t = (tag ?? "").ToLowerInvariant();
            foreach (string v in Variants)
            {
                // The first variant found anywhere in the tag wins, checked in Variants order.
                if (t.IndexOf(v, StringComparison.Ordinal) >= 0) return v;
            }
            return "";
        }

        private static readonly Regex LinuxLead = new Regex(@"^\d+\.\d+\.\d+\.\d+(?:\.[0-9a-f]{7,40})?(?:-(.*))?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// One page of the repository's tag list. A page Docker Hub sends that we cannot
        /// read is an error, not an empty list: "no versions found" must not be confused
        /// with "the catalog is gone".
        /// </summary>
        public static HubPage ParsePage(string json)
        {
            JObj root;
            try { root = Json.ParseObject(json); }
            catch (FormatException ex)
            {
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "Docker Hub sent a tag list that is not valid JSON (" + ex.Message + ").", null, ex);
            }
            if (root == null)
            {
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "Docker Hub sent a tag list that is not a JSON object.");
            }

            // An empty Next means this is the last page.
            HubPage page = new HubPage { Next = root.Str("next") ?? "" };
            List<object> results = root.Arr("results");
            if (results == null)
            {
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "Docker Hub sent a tag list without results.");
            }

            // Entries that are not JSON objects are skipped silently.
            foreach (JObj r in results.OfType<JObj>())
            {
                HubTag t = new HubTag { Name = r.Str("name") ?? "" };
                // -1 tells a missing size apart from a size of zero.
                t.FullSize = r.Long("full_size") ?? -1;
                GsVersion v; string variant;
                if (TryParseTag(t.Name, out v, out variant))
                {
                    t.Version = v;
                    t.Variant = variant;
                }
                // Tags that are not Core Hub versions (latest, a release candidate) are
                // kept but carry no version.
                page.Tags.Add(t);
            }
            return page;
        }
    }

    /// <summary>One tag as the repository lists it.</summary>
    public sealed class HubTag
    {
        public GsVersion Version;
        public string Name = "";
        public string Variant = "";
        /// <summary>Hub lists a size for the image; -1 when this page does not carry one.</summary>
        public long FullSize = -1;
    }

    /// <summary>One page of the list, and where the next one starts.</summary>
    public sealed class HubPage
    {
        public List<HubTag> Tags = new List<HubTag>();
        public string Next = "";
    }
}
