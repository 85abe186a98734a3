using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// Which Core Hub versions an update may move onto, and what an explicit request is
    /// checked against. A request that names a version goes exactly to it (a downgrade,
    /// a staying, or a version above the channel's latest all fail).
    /// </summary>
    public static class UpdateOffers
    {
        /// <summary>
        /// The Core Hub versions an update or a switch may move onto: those above the
        /// installed one and not above the bound (the channel's latest, empty for
        /// --force). Sorted oldest first.
        /// </summary>
        public static List<GsVersion> Offered(IEnumerable<GsVersion> available, GsVersion installed, GsVersion bound)
        {
            // Distinct and the sort use GsVersion equality and order, so duplicate versions from
            // several variants collapse into one.
            return available.Where(v => v != null && v > installed && (bound == null || v <= bound))
                .Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Validates an explicit version request ("latest" or empty means none): a
        /// malformed string, a version not above the installed one, above the channel's
        /// latest or not released is an error. On success <paramref name="wanted"/> is
        /// null for a newest request or the parsed version.
        /// </summary>
        public static UpdateException CheckRequested(string requested, GsVersion installed, GsVersion bound,
            string channel, IEnumerable<GsVersion> available, out GsVersion wanted)
        {
            wanted = null;
            string t = (requested ?? "").Trim();
            // Empty and "latest" succeed with wanted null, meaning "take the newest".
            if (t.Length == 0 || string.Equals(t, "latest", StringComparison.OrdinalIgnoreCase)) return null;
            // Three-part input is refused here, so "2.3.0" is an error, not 2.3.0.0.
            if (!GsVersion.TryParse(t, out wanted))
            {
                return new UpdateException(UpdateErrors.BadArguments,
                    "'" + t + "' is not a version: use a 4-part version such as 2.3.0.1, or latest.");
            }
            // The order is downgrade, then same version, then above the bound, then not released,
            // so the first failing rule names the error.
            if (wanted < installed)
            {
                return new UpdateException(UpdateErrors.Downgrade,
                    "Version " + wanted + " is older than the installed " + installed + ". An update does not go back to an older version.");
            }
            if (wanted == installed) return new UpdateException(UpdateErrors.SameVersion, "Version " + wanted + " is already installed.");
            if (bound != null && wanted > bound)
            {
                return new UpdateException(UpdateErrors.VersionNotAvailable,
                    "Version " + wanted + " is newer than the latest " + channel.ToUpperInvariant() + " release (" + bound + ").");
            }
            // Contains uses GsVersion equality, so any variant of the version counts as released.
            if (!available.Contains(wanted))
            {
                return new UpdateException(UpdateErrors.VersionNotAvailable,
                    "Version " + wanted + " is not a released Core Hub version for " + UpdateCatalog.HostOsName + " (garsania update --list shows the released versions newer than the installed one).");
            }
            return null;
        }
    }
}
