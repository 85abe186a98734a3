using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// A version that is not offered, and why.
    /// </summary>
    public sealed class SkippedVersion
    {
        public GsVersion Version;
        public string Image = "";
        public string Reason = "";
    }

    /// <summary>
    /// The versions an installed stack can be updated to.
    /// </summary>
    public sealed class UpdateListing
    {
        public InstalledStack Installed;
        public GsVersion Bound;
        /// <summary>
        /// This assumes Offered is kept in ascending order, so the last item is the newest; it is
        /// null when nothing is offered.
        /// </summary>
        public GsVersion Newest { get { return Offered.Count > 0 ? Offered[Offered.Count - 1] : null; } }
        public string Channel = "ga";
        public List<GsVersion> Available = new List<GsVersion>();   // every version the index holds
        public List<GsVersion> Offered = new List<GsVersion>();     // what the operator may choose
        public List<SkippedVersion> Skipped = new List<SkippedVersion>();
        public List<PinEntry> Pins = new List<PinEntry>();
    }

    /// <summary>
    /// An offline package's own answers, taken BEFORE Docker is asked
    /// anything: what it is, what is in it, and whether it can be loaded
    /// on this host at all (format, declared platform).
    ///
    /// The file is never extracted; it is READ as a stream, entry by
    /// entry, recording the image archives' names and the RepoTags
    /// inside them.
    /// </summary>
    public sealed class UpdatePackageInfo
    {
        public string Path = "";
        public string FileName = "";
        public long FileSize;
        public int FormatVersion = 1;
        public string DeclaredVersion = "";
        public OfflinePackage Package;
        public List<string> Refs = new List<string>();
        public Dictionary<string, List<string>> TagsByFile =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        public List<string> ImageEntries = new List<string>();

        /// <summary>Whether a file name reads as an update package for this platform.</summary>
        public static bool LooksLikeUpdatePackage(string name)
        {
            string lower = (name ?? "").ToLowerInvariant();
            // Only the prefix and the extension are checked, so any architecture or version text
            // in between is accepted here.
            return lower.StartsWith(Platform.IsLinux ? "garsania-update-linux" : "garsania-update-windows")
                   && lower.EndsWith(".tar.gz");
        }

        /// <summary>The version a package's file name carries; "" when it carries none.</summary>
        public static string VersionFromFileName(string name)
        {
            // The version must have three or four numeric parts; a name with any other shape
            // yields "" rather than throwing.
            Match m = Regex.Match(name ?? "",
                Platform.IsLinux
                    ? @"^garsania-update-linux-(?:amd64|arm64)-(\d+\.\d+\.\d+(?:\.\d+)?)\.tar\.gz$"
                    : @"^garsania-update-windows-amd64-(\d+\.\d+\.\d+(?:\.\d+)?)\.tar\.gz$",
                RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            return m.Groups[1].Value;
        }

        /// <summary>The last update package in a folder by name; "" when there is none.</summary>
        public static string FindIn(string folder)
        {
            try
            {
                // Any exception, including an access error, ends as "", just as an empty folder
                // does.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return "";
                List<string> names = Directory.GetFiles(folder)
                                              .Select(System.IO.Path.GetFileName)
                                              .Where(LooksLikeUpdatePackage)
                                              .ToList();
                if (names.Count == 0) return "";
                // This is a name order, not a numeric one: "…-1.10.0" sorts before "…-1.9.0", so
                // names[Count-1] is not always the highest version.
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return System.IO.Path.Combine(folder, names[names.Count - 1]);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The newest Core Hub version among the package's refs that suits
        /// the variant; null when there is none.
        /// </summary>
        public GsVersion CoreVersion(string variant)
        {
            GsVersion best = null;
            foreach (string imageRef in Refs)
            {
                string repo, tag;
                ComposeRetag.Split(imageRef, out repo, out tag);
                if (ImageClassifier.NormalizeRepo(repo) != "calvebex/garsania-core-hub") continue;
                if (Platform.IsLinux)
                {
                    // On Linux, Usable compares the variant with the architecture suffix removed;
                    // the Windows branch below accepts tags that carry no variant.
                    if (!UpdatePackageLinux.Usable(repo, tag, variant)) continue;
                }
                else
                {
                    string tagVariant = UpdateTags.VariantOf(tag);
                    if (tagVariant.Length > 0 && tagVariant != variant) continue;
                }
                GsVersion v = GsVersion.FromTag(tag);
                // Refs whose tag is not a readable version are ignored; with none left the result
                // is null.
                if (v != null && (best == null || v > best)) best = v;
            }
            return best;
        }

        /// <summary>Maps an offline package error to the matching update error.</summary>
        public static UpdateException MapOffline(OfflineException ex)
        {
            UpdateError e = UpdateErrors.PackageUnreadable;
            // Any offline error other than these two is reported as PackageUnreadable.
            if (ex.Error == OfflineErrors.PackageCorrupt) e = UpdateErrors.PackageCorrupt;
            else if (ex.Error == OfflineErrors.ImageLoadFailed) e = UpdateErrors.ImageLoadFailed;
            return new UpdateException(e, ex.Message, null, ex, null);
        }

        /// <summary>One pass over the package, reading only headers along
        /// the way and one small manifest.json per image archive.</summary>
        public static UpdatePackageInfo Inspect(string path, Action<long, long, string> progress,
                                                Func<bool> cancelled)
        {
            UpdatePackageInfo info = new UpdatePackageInfo { Path = path ?? "", FileName = System.IO.Path.GetFileName(path ?? "") };
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new UpdateException(UpdateErrors.PackageUnreadable, "The update package was not found: " + path, null, null, null);

            // The file name is checked before the package is opened, so a wrong-platform name
            // fails without reading the file.
            if (Platform.IsLinux) UpdatePackageLinux.CheckFileName(info.FileName);

            OfflinePackage o;
            try
            {
                o = OfflinePackage.Open(path);
            }
            catch (OfflineException ex)
            {
                throw UpdatePackageInfo.MapOffline(ex);
            }
            info.Package = o;
            info.FileSize = o.FileSize;
            info.FormatVersion = o.FormatVersion;
            info.DeclaredVersion = o.GarsaniaVersion;

            if (Platform.IsLinux) UpdatePackageLinux.CheckManifestPlatform(o);

            // v2 packages carry their archives' RepoTags in the header.
            // Only when an entry has none (or the package is older) is the
            // archive itself read.
            HashSet<string> needsScan = new HashSet<string>(StringComparer.Ordinal);
            // Only "image" entries are collected. Each v2 entry either contributes its header
            // RepoTags or is added to needsScan, never both.
            if (o.IsV2)
            {
                foreach (PackageFileInfo f in o.Files.Where(delegate(PackageFileInfo f) { return f.Kind == "image"; }))
                {
                    if (f.RepoTags.Count > 0)
                    {
                        info.TagsByFile[f.Path] = f.RepoTags.ToList();
                        info.Refs.AddRange(f.RepoTags);
                    }
                    else needsScan.Add(f.Path);
                }
            }
            if (!o.IsV2 || needsScan.Count > 0)
                UpdatePackageInfo.Scan(info, o.IsV2 ? needsScan : null, progress, cancelled);
            // Deduplication happens after the header and scan passes have both added their refs.
            info.Refs = info.Refs.Distinct().ToList();

            if (Platform.IsLinux)
            {
                // For v2 packages this adds every image entry, including ones Scan already added,
                // so ImageEntries can hold duplicates. That does not affect CheckContent's result.
                if (o.IsV2)
                    info.ImageEntries.AddRange(o.Files.Where(delegate(PackageFileInfo f) { return f.Kind == "image"; })
                                                .Select(delegate(PackageFileInfo f) { return f.Path; }));
                UpdatePackageLinux.CheckContent(info);
            }

            return info;
        }

        private static void Scan(UpdatePackageInfo info, HashSet<string> only, Action<long, long, string> progress, Func<bool> cancelled)
        {
            try
            {
                using (FileStream fs = OfflinePackage.OpenFile(info.Path))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                {
                    TarReader reader = new TarReader(gz);
                    TarEntry entry;
                    while ((entry = reader.Next()) != null)
                    {
                        // Cancellation is checked once per tar entry, so one large entry is read
                        // through before the check runs again.
                        if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        if (!entry.IsFile) continue;
                        string name = TarReader.NormalizeName(entry.Name);
                        if (name == "manifest.json") continue;
                        bool want = only != null ? only.Contains(name) : OfflinePackage.IsImageName(name);
                        if (!want) continue;
                        // A foreign-architecture archive is still recorded, so CheckContent can
                        // refuse a package whose archives are all foreign, but its tags are never
                        // read.
                        info.ImageEntries.Add(name);
                        if (Platform.IsLinux && UpdatePackageLinux.ForeignArch(name)) continue;
                        if (progress != null) progress(fs.Position, info.FileSize, name);
                        // InnerTags reads from reader.Data for the current entry only; the outer
                        // reader is expected to skip any unread remainder on Next().
                        List<string> tags = UpdatePackageInfo.InnerTags(reader.Data, name);
                        info.TagsByFile[name] = tags;
                        info.Refs.AddRange(tags);
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                throw new UpdateException(UpdateErrors.PackageUnreadable, "The package is damaged or incomplete: " + ex.Message, null, ex, null);
            }
            catch (IOException ex)
            {
                throw new UpdateException(UpdateErrors.PackageUnreadable, "The package cannot be read: " + ex.Message, null, ex, null);
            }
        }

        // Streams one image archive and reads the RepoTags from its
        // manifest.json.  Stops at the first manifest entry.
        public static List<string> InnerTags(Stream data, string name)
        {
            List<string> tags = new List<string>();
            // The gzip wrapper is created with leaveOpen true, so the outer tar stream is not
            // closed along with it.
            TarReader reader = new TarReader(name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                                             || name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase)
                ? new GZipStream(data, CompressionMode.Decompress, true) : data);
            TarEntry e;
            while ((e = reader.Next()) != null)
            {
                if (!e.IsFile || TarReader.NormalizeName(e.Name) != "manifest.json") continue;
                // A manifest larger than 4 MiB is not read, and the archive then yields no tags.
                if (e.Size > 4L * 1024 * 1024) break;
                byte[] raw = new byte[e.Size];
                int got = 0;
                while (got < raw.Length)
                {
                    int n = reader.Data.Read(raw, got, raw.Length - got);
                    // A short read parses whatever was received; if that is truncated JSON, it
                    // falls into the FormatException path and no tags are returned.
                    if (n <= 0) break;
                    got += n;
                }
                object doc;
                try { doc = Json.Parse(System.Text.Encoding.UTF8.GetString(raw, 0, got)); }
                catch (FormatException) { break; }
                List<object> arr = doc as List<object>;
                if (arr == null) break;
                foreach (JObj o in arr.OfType<JObj>())
                {
                    List<object> all = o.Arr("RepoTags");
                    if (all == null) continue;
                    foreach (object t in all)
                    {
                        string s = Convert.ToString(t, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(s)) tags.Add(s.Trim());
                    }
                }
                // Only the first manifest.json is used, whether or not it contained any tags.
                break;
            }
            return tags;
        }
    }

    /// Pure decisions behind the Linux handling of offline packages:
    /// package architecture and OS, which refs suit Core Hub's build
    /// variant, and which archives belong in the docker load.
    public static class UpdatePackageLinux
    {
        /// <summary>
        /// The lookaround requires a separator or a string end on both sides, so "amd64" inside a
        /// longer word does not match.
        /// </summary>
        private static readonly Regex ArchToken = new Regex(
            @"(?:^|[-_.])(amd64|arm64|x86_64|aarch64)(?=[-_.]|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The architecture a file or entry name says it is for,
        /// in Docker's own spelling (x86_64 reads as amd64); "" when the
        /// name carries none.</summary>
        public static string ArchOf(string name)
        {
            Match m = ArchToken.Match(Path.GetFileName(name ?? ""));
            if (!m.Success) return "";
            string t = m.Groups[1].Value.ToLowerInvariant();
            return t == "x86_64" ? "amd64" : (t == "aarch64" ? "arm64" : t);
        }

        public static bool ForeignArch(string name)
        {
            string arch = ArchOf(name);
            // A name with no architecture token is never treated as foreign.
            return arch.Length > 0 && arch != Platform.Arch;
        }

        /// <summary>Whether a name or tag reads as Windows.</summary>
        public static bool LooksWindows(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            return t.Contains("windows") || t.Contains("win-nanoserver");
        }

        public static string VariantText(string variant)
        {
            return String.IsNullOrEmpty(variant) ? "the plain Core Hub variant"
                                                 : "the " + variant + " Core Hub variant";
        }

        /// <summary>The name says which platform and architecture a
        /// package is: a Windows name or another architecture is refused.</summary>
        public static void CheckFileName(string fileName)
        {
            if (LooksWindows(fileName))
                throw new UpdateException(UpdateErrors.PackageNotForThisStack,
                    "'" + fileName + "' is a Windows package. This server runs Linux: " +
                    "use a garsania-update-linux-" + Platform.Arch + "-<version>.tar.gz package.", null, null, null);
            string arch = ArchOf(fileName);
            // A name with no architecture token passes this check; only an explicit other
            // architecture is refused.
            if (arch.Length > 0 && arch != Platform.Arch)
                throw new UpdateException(UpdateErrors.PackageNotForThisStack,
                    "'" + fileName + "' is a package for " + arch + ", this server is " +
                    Platform.Arch + ". Use the " + Platform.Arch + " package.", null, null, null);
        }

        /// <summary>The package's own manifest says which platform it was
        /// built for: a Windows-platform package is refused as Windows,
        /// any other platform other than this one is refused as that.</summary>
        public static void CheckManifestPlatform(OfflinePackage p)
        {
            string name = (p.PlatformName ?? "").Trim().ToLowerInvariant();
            // An empty platform in the manifest skips this check, so the file-name and content
            // checks are all that remain.
            if (name.Length == 0) return;
            if (name.StartsWith("windows"))
                throw new UpdateException(UpdateErrors.PackageNotForThisStack,
                    "This package is for " + p.PlatformName + " (Windows). This server runs Linux: " +
                    "use a garsania-update-linux-" + Platform.Arch + "-<version>.tar.gz package.", null, null, null);
            string want = "linux-" + Platform.Arch;
            if (name != want)
                throw new UpdateException(UpdateErrors.PackageNotForThisStack,
                    "This package is for " + p.PlatformName + ", this server is " + want + ".", null, null, null);
        }

        /// <summary>If every image archive inside is for another
        /// architecture, the package as a whole does not belong on this
        /// host whatever its name says.</summary>
        public static void CheckContent(UpdatePackageInfo info)
        {
            // No image entries means there is nothing to judge by, so the package is allowed.
            if (info.ImageEntries.Count == 0) return;
            List<string> home = info.ImageEntries.Where(delegate(string n) { return !ForeignArch(n); }).ToList();
            if (home.Count > 0) return;
            List<string> others = info.ImageEntries.Select(ArchOf).Where(delegate(string a) { return a.Length > 0; }).Distinct().ToList();
            throw new UpdateException(UpdateErrors.PackageNotForThisStack,
                "The image archives of this package are for " + String.Join("/", others.ToArray()) +
                ", this server is " + Platform.Arch + ". Use the " + Platform.Arch + " package.", null, null, null);
        }

        /// <summary>Whether an image archive is streamed into
        /// 'docker load' for this install.  An archive with known RepoTags
        /// is kept when any of them is untagged or usable; anything the
        /// package does not say falls back to the name.</summary>
        public static bool WantArchive(UpdatePackageInfo info, string name, string variant,
                                       string chronosTag = "")
        {
            if (ForeignArch(name)) return false;
            List<string> tags;
            // An archive with no known tags is always loaded, because there is nothing to filter
            // it on.
            if (!info.TagsByFile.TryGetValue(name, out tags) || tags.Count == 0) return true;
            // Only one Chronos family is loaded; other refs follow the variant.
            string fam = ChronosFamily(info.Refs, chronosTag);
            return tags.Any(delegate(string t) {
                string r, g;
                ComposeRetag.Split(t, out r, out g);
                // An untagged ref keeps the archive no matter what variant or Chronos family
                // applies.
                return g.Length == 0 || (Usable(r, g, variant) && ChronosKeep(r, g, fam));
            });
        }

        /// <summary>Which Chronos family (plain or debian) to load for the
        /// installed tag, among the usable Chronos refs present.  "" means
        /// none fits.</summary>
        public static string ChronosFamily(IEnumerable<string> refs, string installedTag)
        {
            bool plain = false, deb = false;
            foreach (string t in refs)
            {
                string r, g;
                ComposeRetag.Split(t, out r, out g);
                if (ImageClassifier.NormalizeRepo(r) != "calvebex/garsania-chronos") continue;
                // Passing "" as the variant is harmless here because Chronos is not Core Hub, so
                // only the numeric, non-Windows, same-architecture rule applies.
                if (!Usable(r, g, "")) continue;
                if (UpdateTags.IsDebianTag(g)) deb = true;
                else plain = true;
            }
            if (!UpdateTags.ChronosWantsDebian(installedTag)) return plain ? "plain" : "";
            // An installed tag that wants debian falls back to plain only when the installed tag
            // is not itself debian; otherwise the result is "", which drops every Chronos ref.
            return deb ? "debian" : (plain && !UpdateTags.IsDebianTag(installedTag) ? "plain" : "");
        }

        /// <summary>True when ref stays in a load for family:
        /// non-Chronos refs always stay; a Chronos ref only in its own build family.</summary>
        public static bool ChronosKeep(string repo, string tag, string family)
        {
            if (ImageClassifier.NormalizeRepo(repo) != "calvebex/garsania-chronos") return true;
            // An empty family keeps no Chronos ref at all.
            return family.Length > 0 && (family == "debian") == UpdateTags.IsDebianTag(tag);
        }

        /// <summary>Usable for this install's variant.  A Core Hub ref must
        /// carry exactly the install's normalized variant and a version;
        /// other refs need a numeric tag that is not for the other
        /// architecture.</summary>
        public static bool Usable(string repo, string tag, string variant)
        {
            if (LooksWindows(tag)) return false;
            // With amd64 as the host, the variant "amd64" and "" both normalise to plain, and
            // "debian-amd64" matches "debian".
            if (ImageClassifier.NormalizeRepo(repo) == "calvebex/garsania-core-hub")
                return String.Equals(NormVariant(UpdateTags.VariantOf(tag)), NormVariant(variant), StringComparison.Ordinal)
                       && GsVersion.FromTag(tag) != null;
            // Tags like "latest" are refused because the first character must be a digit.
            return tag.Length > 0 && Char.IsDigit(tag[0]) && !OtherArchSuffix(tag);
        }

        // The variant with this host's architecture suffix taken off:
        // "<arch>" reads as plain and "debian-<arch>" as debian.
        public static string NormVariant(string v)
        {
            v = v ?? "";
            string arch = Platform.Arch;
            // With no known host architecture, the variant is returned unchanged.
            if (arch.Length == 0) return v;
            if (v == arch) return "";
            if (v == "debian-" + arch) return "debian";
            return v;
        }

        // The tag without this host's "-<arch>" suffix.
        public static string HostPlain(string tag)
        {
            tag = tag ?? "";
            string arch = Platform.Arch;
            if (arch.Length > 0 && tag.EndsWith("-" + arch, StringComparison.Ordinal))
                return tag.Substring(0, tag.Length - arch.Length - 1);
            return tag;
        }

        // A tag for the OTHER architecture ("-arm64" on an amd64 host).
        public static bool OtherArchSuffix(string tag)
        {
            foreach (string arch in new string[] { "amd64", "arm64" })
                if (arch != Platform.Arch && (tag ?? "").EndsWith("-" + arch, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Whether any ref in the package reads as Windows.</summary>
        public static bool WindowsRefs(IEnumerable<string> refs)
        {
            return refs.Any(delegate(string r) { return LooksWindows(r); });
        }
    }

    public sealed class UpdateResolution
    {
        public bool Offline;
        public UpdateKind Kind { get { return Plan != null && Plan.HasChanges ? UpdateKind.Planned : UpdateKind.UpToDate; } }
        public string Channel = "ga";
        public InstalledStack Installed;
        public GsVersion Bound;
        public UpdateListing Listing;
        public GsVersion Target;
        public UpdatePlan Plan;
        public UpdatePackageInfo Package;
        public List<string> Notes = new List<string>();
    }
}
