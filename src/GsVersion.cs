/*
 * Parses and orders four-part versions. TryParse and Parse accept only a bare version; FromTag and
 * Leading read the version at the start of a tag and drop what follows. TryCompareLoose orders two
 * tags by up to four leading numbers without building a GsVersion. Equality, hashing and every
 * operator go through CompareTo, so equal versions share a hash.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// A Core Hub version: 4 numeric parts, #.#.#.#.
    /// The parts compare numerically (2.10.0.0 is newer than 2.9.19.0, which a
    /// string compare gets wrong).
    /// </summary>
    public sealed class GsVersion : IComparable<GsVersion>, IEquatable<GsVersion>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;
        public readonly int Build;

        public GsVersion(int major, int minor, int patch, int build)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            Build = build;
        }

        /// <summary>
        /// Anchored at both ends, so leading zeros are accepted but any suffix or surrounding text
        /// fails.
        /// </summary>
        private static readonly Regex Four = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)$", RegexOptions.CultureInvariant);

        // The 3-part form, accepted only where the caller asks for it.
        private static readonly Regex Three = new Regex(@"^(\d+)\.(\d+)\.(\d+)$", RegexOptions.CultureInvariant);

        private static readonly Regex Lead = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)(?:\.[0-9a-f]{7,40})?(?:[-_+].*)?$", RegexOptions.CultureInvariant);

        private static readonly Regex LeadingFour = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)(?:[.\-_+].*)?$", RegexOptions.CultureInvariant);

        public static bool TryParse(string s, out GsVersion v, bool allowThreePart = false)
        {
            v = null;
            string t = (s ?? "").Trim();
            Match m = Four.Match(t);
            // The four-part form is tried first; the three-part form is tried only when the caller
            // allows it.
            if (!m.Success && allowThreePart) m = Three.Match(t);
            if (!m.Success) return false;
            int[] parts = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // With the three-part regex, group 4 does not succeed, so parts[3] stays 0 and
                // "2.3.0" becomes 2.3.0.0. The regex already guarantees digits, so only a number
                // that overflows int fails here.
                if (m.Groups[i + 1].Success
                    && !int.TryParse(m.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
                {
                    return false;
                }
            }
            v = new GsVersion(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }

        public static GsVersion Parse(string s)
        {
            GsVersion v;
            if (!TryParse(s, out v))
            {
                // Parse never allows the three-part form.
                throw new FormatException("'" + s + "' is not a 4-part version (for example 2.3.0.1).");
            }
            return v;
        }

        /// <summary>
        /// "2.3.0.0-win-nanoserver-ltsc2022" to 2.3.0.0. A tag that does not start with four
        /// numbers is null, and everything about it is then ignored.
        /// </summary>
        public static GsVersion FromTag(string tag)
        {
            Match m = Lead.Match((tag ?? "").Trim());
            if (!m.Success) return null;
            int[] p = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // A part too large for int makes the whole tag count as carrying no version.
                if (!int.TryParse(m.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out p[i])) return null;
            }
            return new GsVersion(p[0], p[1], p[2], p[3]);
        }

        /// <summary>
        /// The version a free-form string starts with ("1.2.3.4-debian" to
        /// 1.2.3.4, a commit suffix "1.0.22.0.abc1234" to 1.0.22.0), or null when it does
        /// not start with one.
        /// </summary>
        public static GsVersion Leading(string s)
        {
            Match m = LeadingFour.Match((s ?? "").Trim());
            if (!m.Success) return null;
            int[] p = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(m.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out p[i])) return null;
            }
            return new GsVersion(p[0], p[1], p[2], p[3]);
        }

        public int CompareTo(GsVersion o)
        {
            // A null version sorts below every version.
            if ((object)o == null) return 1;
            if (Major != o.Major) return Major.CompareTo(o.Major);
            if (Minor != o.Minor) return Minor.CompareTo(o.Minor);
            if (Patch != o.Patch) return Patch.CompareTo(o.Patch);
            return Build.CompareTo(o.Build);
        }

        public bool Equals(GsVersion o) { return (object)o != null && CompareTo(o) == 0; }
        public override bool Equals(object o) { return Equals(o as GsVersion); }

        public override int GetHashCode()
        {
            return ((Major * 397 ^ Minor) * 397 ^ Patch) * 397 ^ Build;
        }

        public override string ToString()
        {
            return Major.ToString(CultureInfo.InvariantCulture) + "." +
                   Minor.ToString(CultureInfo.InvariantCulture) + "." +
                   Patch.ToString(CultureInfo.InvariantCulture) + "." +
                   Build.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// == and != accept null on either side. The relational operators call CompareTo on the
        /// left operand, so that operand must not be null; a null right operand counts as older.
        /// </summary>
        public static bool operator ==(GsVersion a, GsVersion b) { return (object)a == null ? (object)b == null : a.Equals(b); }
        public static bool operator !=(GsVersion a, GsVersion b) { return !(a == b); }
        public static bool operator >(GsVersion a, GsVersion b) { return a.CompareTo(b) > 0; }
        public static bool operator <(GsVersion a, GsVersion b) { return a.CompareTo(b) < 0; }
        public static bool operator >=(GsVersion a, GsVersion b) { return a.CompareTo(b) >= 0; }
        public static bool operator <=(GsVersion a, GsVersion b) { return a.CompareTo(b) <= 0; }

        /// <summary>
        /// Two version tags compared through their leading number groups only (tags may
        /// carry any build/commit suffix). Returns false when either carries no numbers.
        /// </summary>
        public static bool TryCompareLoose(string tagA, string tagB, out int result)
        {
            result = 0;
            long[] a = LeadNumbers(tagA);
            long[] b = LeadNumbers(tagB);
            // When either tag does not start with a digit, result stays 0 and false is returned.
            if (a == null || b == null) return false;
            for (int i = 0; i < 4; i++)
            {
                if (a[i] != b[i]) { result = a[i].CompareTo(b[i]); return true; }
            }
            return true;
        }

        private static long[] LeadNumbers(string tag)
        {
            // Captures one to four dot-separated numbers at the start. A fifth number, as in
            // "1.2.3.4.5", is ignored, and text such as "-debian" simply ends the capture.
            Match m = Regex.Match((tag ?? "").Trim(), @"^(\d+(?:\.\d+){0,3})(?!\d)");
            if (!m.Success) return null;
            long[] nums = new long[4];
            string[] parts = m.Groups[1].Value.Split('.');
            for (int i = 0; i < parts.Length && i < 4; i++)
            {
                long n;
                // Numbers are read as long, so larger groups than GsVersion accepts still compare.
                // A group past the long range makes the tag count as having no numbers.
                if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n)) return null;
                nums[i] = n;
            }
            return nums;
        }
    }
}
