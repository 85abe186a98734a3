using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// The installed stack as its compose file tells it: the Core Hub image and its version, the
    /// image variant it runs (ltsc2019/ltsc2022 on Windows, the tag family on Linux) and the variant
    /// this machine needs (by Windows build).
    /// </summary>
    public sealed class InstalledStack
    {
        public const string CoreRepo = "calvebex/garsania-core-hub";
        public const string ChronosRepo = "calvebex/garsania-chronos";

        public string ComposeFile = "", InstallFolder = "", Content = "", Variant = "", TargetVariant = "", VariantSource = "", VariantSwitchNote = "", ChronosTag = "";
        public GsVersion Version;
        public ComposeImage CoreHub;
        public ComposeDoc Doc;
        public bool HasBom, SwitchesVariant;

        /// <summary>The stack in a folder (blank: the default install folder), or in the compose file given instead.</summary>
        public static InstalledStack Locate(string folder, int build)
        {
            string f = (folder ?? "").Trim().Trim('"');
            string compose = Regex.IsMatch(f, @"\.ya?ml$", RegexOptions.IgnoreCase) && File.Exists(f)
                ? f : FindCompose(f = Paths.NormalizeFolder(f));
            if (compose == null)
                throw new UpdateException(UpdateErrors.NoCompose, "There is no docker-compose.yaml or docker-compose.yml in " + f + ".");
            return Read(compose, build);
        }

        public static InstalledStack Read(string composeFile, int build)
        {
            string path = Path.GetFullPath(composeFile);
            byte[] raw;
            try { raw = File.ReadAllBytes(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new UpdateException(UpdateErrors.NoCompose, "The compose file " + path + " cannot be read: " + e.Message, null, e);
            }
            bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            var s = new InstalledStack
            {
                ComposeFile = path, InstallFolder = Path.GetDirectoryName(path), HasBom = bom,
                Content = new UTF8Encoding(false).GetString(raw, bom ? 3 : 0, raw.Length - (bom ? 3 : 0)),
            };
            s.Doc = ComposeDoc.Parse(s.Content);
            // A service's own image is preferred to one in an extension block that services merge.
            s.CoreHub = s.Doc.Images.FirstOrDefault(i => i.NormalRepo == CoreRepo && i.Service.Length > 0)
                        ?? s.Doc.Images.FirstOrDefault(i => i.NormalRepo == CoreRepo);
            if (s.CoreHub == null)
                throw new UpdateException(UpdateErrors.NotAKit, path + " names no " + CoreRepo + " image: it is not a Garsania installation.");
            s.Version = s.CoreHub.HasVariable || s.CoreHub.HasDigest ? null : GsVersion.FromTag(s.CoreHub.Tag);
            if (s.Version == null)
                throw new UpdateException(UpdateErrors.NotAKit, "The Core Hub image in " + path + " (" + s.CoreHub.Ref + ") has no version tag.");
            ComposeImage chronos = s.Doc.Images.FirstOrDefault(i => i.NormalRepo == ChronosRepo);
            s.ChronosTag = chronos != null ? chronos.Tag : "";

            s.Variant = UpdateTags.VariantOf(s.CoreHub.Tag);
            s.VariantSource = "Core Hub image tag";
            s.TargetVariant = s.Variant;
            if (!Platform.IsLinux)
            {
                // Windows containers follow the host's build: ltsc2022 from build 20348, ltsc2019 below.
                string host = build <= 0 ? "" : build < 20348 ? "ltsc2019" : "ltsc2022";
                if (s.Variant.Length == 0)
                {
                    s.Variant = host.Length > 0 ? host : "ltsc2022";
                    s.VariantSource = host.Length > 0 ? "Windows build " + build : "default";
                }
                s.TargetVariant = host.Length > 0 ? host : s.Variant;
            }
            s.SwitchesVariant = s.TargetVariant != s.Variant;
            if (s.SwitchesVariant)
                s.VariantSwitchNote = "Windows build " + build + " runs " + s.TargetVariant + " images: the update moves Garsania's images from " +
                                      s.Variant + " to " + s.TargetVariant;
            return s;
        }

        /// <summary>
        /// docker-compose.yaml or .yml in the folder; on Linux also in its garsania-docker kit folder.
        /// Null when there is none.
        /// </summary>
        public static string FindCompose(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return null;
            try
            {
                foreach (string dir in Platform.IsLinux ? new[] { folder, Path.Combine(folder, ControlPaths.LinuxKitFolder) } : new[] { folder })
                    foreach (string name in ControlPaths.ComposeNames)
                    {
                        string p = Path.Combine(dir, name);
                        if (File.Exists(p)) return p;
                    }
            }
            catch (ArgumentException) { }
            return null;
        }
    }
}
