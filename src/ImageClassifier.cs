using System;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// Tells Core Hub, module and third-party images apart by their repository: every image of the
    /// calvebex namespace is CALVEBEX's, garsania-core-hub is Core Hub, the apps of
    /// <see cref="ThirdPartyApps"/> (or an image the catalog calls third-party) are third-party, and
    /// the rest are modules. Images of any other namespace are Other.
    /// </summary>
    public static class ImageClassifier
    {
        public const string Namespace = "calvebex/";

        /// <summary>The third-party apps CALVEBEX builds and the catalog keeps versions of.</summary>
        public static string[] ThirdPartyApps = { "traefik", "prometheus", "grafana", "portainer" };

        private static readonly string[] HubPrefixes = { "docker.io/", "index.docker.io/", "registry-1.docker.io/" };

        public static ImageKind Classify(string repo, string moduleType)
        {
            string name = SolrotixName(repo);
            if (name.Length == 0) return ImageKind.Other;
            if (name == UpdateCatalog.CoreHubRepo) return ImageKind.CoreHub;
            if (ThirdPartyApps.Contains(name, StringComparer.OrdinalIgnoreCase)) return ImageKind.ThirdParty;
            // The catalog's word for an image it does not build itself ("thirdParty", "third-party").
            string type = new string((moduleType ?? "").Where(char.IsLetter).ToArray()).ToLowerInvariant();
            return type == "thirdparty" ? ImageKind.ThirdParty : ImageKind.Module;
        }

        /// <summary>The repository as Docker Hub names it: lower case, without the docker.io host and library/.</summary>
        public static string NormalizeRepo(string repo)
        {
            string r = (repo ?? "").Trim().ToLowerInvariant();
            foreach (string host in HubPrefixes)
                if (r.StartsWith(host, StringComparison.Ordinal)) { r = r.Substring(host.Length); break; }
            if (r.StartsWith("library/", StringComparison.Ordinal)) r = r.Substring("library/".Length);
            return r;
        }

        /// <summary>The image's name in the calvebex namespace ("garsania-core-hub"); "" when it is not a CALVEBEX image.</summary>
        public static string SolrotixName(string repo)
        {
            string r = NormalizeRepo(repo);
            if (!r.StartsWith(Namespace, StringComparison.Ordinal)) return "";
            string name = r.Substring(Namespace.Length);
            return name.IndexOf('/') >= 0 ? "" : name;
        }

        /// <summary>The same CALVEBEX image name under the maker's other name; "" when it is not a CALVEBEX image.</summary>
        public static string MoloName(string repo) { return SolrotixName(repo); }

        /// <summary>
        /// The catalog's app name of a third-party image (/agent/&lt;name&gt;/version): on Windows
        /// the versions differ per nanoserver variant, so the variant is part of the name.
        /// </summary>
        public static string ThirdPartyCatalogName(string name, string variant)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            return Platform.IsLinux || string.IsNullOrEmpty(variant) ? n : n + "-" + variant;
        }
    }
}
