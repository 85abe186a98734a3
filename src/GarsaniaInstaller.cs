/*
 * Reads an offline installer package, a gzip-compressed tar, and checks it against its
 * manifest.json. Open scans only the first entries to parse the manifest, and Verify later streams
 * the whole archive once to check every entry's size and SHA-256 while copying the chosen Docker
 * engine zip and the compose file into a staging folder. PackageInfo and KitInfo turn that
 * inspection into text for display, OfflineFiles finds candidate files in a folder, and
 * InstallPlan decides whether the install can go ahead. Platform keeps the OS, root and
 * architecture answers in static fields that tests can override. CpuLevel answers whether the
 * machine can run x86-64-v3 code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Garsania.Setup
{
/// <summary>
/// One file listed in manifest.json. Path is normalized the same way as tar entry names, so Verify
/// can match them by ordinal comparison. Sha256 holds 64 lower-case hex characters for manifest
/// entries, and RepoTags is filled only for images. Entries that Verify builds for older packages
/// carry only Path, Kind and Size.
/// </summary>
public sealed class PackageFileInfo
{
    public string Path = "";
    public string Kind = "";
    public string Sha256 = "";
    public long Size;
    public string Version = "";
    public List<string> RepoTags = new List<string>();

    /// <summary>
    /// The last path segment; Verify uses it to name the staged file, and ParseManifest matches the
    /// engine version pattern against it.
    /// </summary>
    public string FileName { get { return System.IO.Path.GetFileName(Path); } }
}

/// <summary>
/// The outcome of Verify. Checksums is true only for format 2 packages, where entries were checked
/// against the manifest. EngineZip and ComposeExe are staged file paths and stay empty when nothing
/// of that kind was extracted.
/// </summary>
public sealed class VerifyResult
{
    public bool Checksums;
    public List<PackageFileInfo> Images = new List<PackageFileInfo>();
    public string EngineZip = "";
    public string EngineVersion = "";
    public string ComposeExe = "";
}

// -------------------------------------------------------------------------
// Opening an offline package. The archive can hold many images and runs to
// gigabytes, so the installer reads it once and uses its own manifest to
// check and unpack each file.
// -------------------------------------------------------------------------
public sealed class OfflinePackage
{
    /// <summary>
    /// Compared case-insensitively with the manifest's "platform" value.
    /// </summary>
    public const string Platform = "windows-amd64";
    /// <summary>
    /// Cap checked before the manifest buffer is allocated, so a bad size field cannot force a huge
    /// allocation.
    /// </summary>
    public const int MaxManifestBytes = 4 * 1024 * 1024;

    public string FilePath = "";
    /// <summary>
    /// Stays 1 for packages without a manifest; ParseManifest sets it to 2.
    /// </summary>
    public int FormatVersion = 1;
    public string PlatformName = "";
    public string GarsaniaVersion = "";
    public string CreatedUtc = "";
    public long FileSize;
    public List<PackageFileInfo> Files = new List<PackageFileInfo>();

    public bool IsV2 { get { return FormatVersion >= 2; } }
    public IEnumerable<PackageFileInfo> Engines { get { return Files.Where(f => f.Kind == "docker-engine"); } }
    /// <summary>
    /// Only the first compose entry is returned, even if the manifest lists several.
    /// </summary>
    public PackageFileInfo Compose { get { return Files.FirstOrDefault(f => f.Kind == "compose"); } }
    public int ImageCount { get { return Files.Count(f => f.Kind == "image"); } }

    /// <summary>
    /// Case-insensitive suffix test; null counts as an empty name and gives false.
    /// </summary>
    public static bool IsImageName(string name)
    {
        string low = (name ?? "").ToLowerInvariant();
        return low.EndsWith(".tar") || low.EndsWith(".tar.gz") || low.EndsWith(".tgz");
    }

    /// <summary>
    /// All manifest and opening errors share the PackageUnreadable code and keep the original
    /// exception as inner.
    /// </summary>
    private static OfflineException Unreadable(string msg, Exception inner = null)
    {
        return new OfflineException(OfflineErrors.PackageUnreadable, msg, inner: inner);
    }

    /// Open the package for sequential, read-only access; other readers may
    /// open it at the same time.
    public static OfflinePackage Open(string path)
    {
        // Any failure to open the file, such as a missing file or denied access, becomes an
        // OfflineException with PackageUnreadable.
        FileStream fs;
        try { fs = OpenFile(path); }
        catch (Exception ex) { throw Unreadable("The package file cannot be opened: " + ex.Message, ex); }
        // The stream is disposed as soon as the manifest is read, so only the start of the archive
        // is decompressed here.
        using (fs) return Open(fs, path, fs.Length);
    }

    internal static FileStream OpenFile(string path)
    {
        // FileShare.Read lets other readers in but blocks writers while the package is open; the 1
        // MiB buffer and SequentialScan suit one pass from front to back.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
    }

    /// Read the manifest from a stream. The caller owns (and disposes) the
    /// stream.
    public static OfflinePackage Open(Stream raw, string path, long length)
    {
        // FilePath is stored for Verify, which reopens the file by path instead of reusing this
        // stream.
        OfflinePackage p = new OfflinePackage();
        p.FilePath = path ?? "";
        p.FileSize = length;
        try
        {
            // leaveOpen is true, so disposing the GZipStream does not close the caller's stream.
            using (GZipStream gz = new GZipStream(raw, CompressionMode.Decompress, true))
            {
                TarReader tr = new TarReader(gz);
                TarEntry e;
                int entries = 0;
                // At most 64 entries are read, counting directories and other non-file entries, so
                // a manifest further into the archive is not found and the package is rejected.
                while (entries++ < 64 && (e = tr.Next()) != null)
                {
                    if (!e.IsFile) continue;
                    string name = TarReader.NormalizeName(e.Name);
                    if (name == "manifest.json")
                    {
                        // A manifest larger than 4 MiB is rejected before its data is read.
                        if (e.Size > MaxManifestBytes)
                            throw Unreadable("manifest.json is too large (" + e.Size + " bytes).");
                        byte[] buf = new byte[e.Size];
                        int got = 0;
                        // Read may return fewer bytes than asked for, so it loops; if the entry
                        // ends early, only the bytes received are decoded.
                        while (got < buf.Length)
                        {
                            int c = tr.Data.Read(buf, got, buf.Length - got);
                            if (c <= 0) break;
                            got += c;
                        }
                        p.ParseManifest(Encoding.UTF8.GetString(buf, 0, got));
                        return p;
                    }
                    // An image archive reached before any manifest marks the older layout, which
                    // has no checksums to check.
                    if (IsImageName(name))
                    {
                        // An old concatenation: no manifest, the archive opens
                        // with its first image.
                        p.FormatVersion = 1;
                        return p;
                    }
                }
            }
        }
        catch (OfflineException) { throw; }
        catch (InvalidDataException ex) { throw Unreadable("The file is not a readable Garsania package (" + ex.Message + ")", ex); }
        catch (IOException ex) { throw Unreadable("The package cannot be read: " + ex.Message, ex); }
        // Reached when the archive ends, or 64 entries have been read, without a manifest or an
        // image.
        throw Unreadable("The file is not a Garsania platform package: it has no manifest.json and no Docker image archive at its start.");
    }

    private void ParseManifest(string text)
    {
        JObj root;
        try { root = Json.ParseObject(text); }
        catch (FormatException ex) { throw Unreadable("manifest.json is not valid JSON (" + ex.Message + ").", ex); }
        if (root == null) throw Unreadable("manifest.json is not a JSON object.");

        // A missing formatVersion counts as 0. For example, 3 gets the "newer installer" message
        // and 1 or a missing value gets the "not formatVersion 2" message.
        long format = root.Long("formatVersion") ?? 0;
        if (format > 2)
            throw Unreadable("This package uses format " + format + ", newer than this installer understands. Use a newer installer.");
        if (format < 2)
            throw Unreadable("manifest.json does not say formatVersion 2.");

        FormatVersion = 2;
        PlatformName = root.Str("platform") ?? "";
        // An empty platform is accepted, and when Platform.IsLinux is true the platform is not
        // checked at all.
        if (PlatformName.Length > 0
            && !Garsania.Setup.Platform.IsLinux
            && !string.Equals(PlatformName, OfflinePackage.Platform, StringComparison.OrdinalIgnoreCase))
            throw Unreadable("This package is for " + PlatformName + ", not for Windows (" + OfflinePackage.Platform + ").");

        GarsaniaVersion = root.Str("garsaniaVersion") ?? "";
        CreatedUtc = root.Str("createdUtc") ?? "";
        List<object> list = root.Arr("files");
        if (list == null || list.Count == 0) throw Unreadable("manifest.json lists no files.");

        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JObj o in list.OfType<JObj>())
        {
            PackageFileInfo f = new PackageFileInfo();
            // Normalized with the same routine Verify applies to tar names; otherwise a listed
            // file would never match its entry and would be reported missing.
            f.Path = TarReader.NormalizeName(o.Str("path") ?? "");
            f.Kind = (o.Str("kind") ?? "").Trim().ToLowerInvariant();
            f.Version = o.Str("version") ?? "";
            f.Sha256 = (o.Str("sha256") ?? "").Trim().ToLowerInvariant();
            // Rejects an empty path, any ".." segment and a drive prefix such as "C:", so no
            // listed path can point outside the staging folder.
            if (f.Path.Length == 0 || f.Path.Split('/').Any(s => s == "..") || Regex.IsMatch(f.Path, "^[A-Za-z]:"))
                throw Unreadable("manifest.json has a file with an unusable path '" + o.Str("path") + "'.");
            // Duplicates are found after normalization, so two spellings that normalize to the
            // same path also count as one path listed twice.
            if (!seen.Add(f.Path)) throw Unreadable("manifest.json lists " + f.Path + " twice.");
            // A missing size becomes -1 and is rejected; a size of 0 is accepted.
            long size = o.Long("size") ?? -1;
            if (size < 0) throw Unreadable("manifest.json has no size for " + f.Path + ".");
            f.Size = size;
            // The value was trimmed and lower-cased first, so upper-case hex in the manifest
            // passes.
            if (!Regex.IsMatch(f.Sha256, "^[0-9a-f]{64}$"))
                throw Unreadable("manifest.json has no valid sha256 for " + f.Path + ".");
            // Image entries must have a tar name; repoTags is optional, and blank tags are dropped
            // while the others are trimmed.
            if (f.Kind == "image")
            {
                if (!IsImageName(f.Path))
                    throw Unreadable("manifest.json lists " + f.Path + " as an image, but it is not a .tar or .tar.gz.");
                List<object> tags = o.Arr("repoTags");
                if (tags != null)
                    foreach (object t in tags)
                    {
                        string v = Convert.ToString(t, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(v)) f.RepoTags.Add(v.Trim());
                    }
            }
            else if (f.Kind == "docker-engine" && f.Version.Length == 0)
            {
                // Fills a missing engine version from the file name: "docker-28.5.2.zip" gives
                // "28.5.2". A name that does not match leaves Version empty.
                Match m = Regex.Match(f.FileName, @"^docker-(\d+\.\d+\.\d+)\.zip$", RegexOptions.IgnoreCase);
                if (m.Success) f.Version = m.Groups[1].Value;
            }
            // Entries of any other kind are kept too, and Verify requires each one to be present
            // in the archive.
            Files.Add(f);
        }
        // Every accepted format 2 manifest lists at least one image.
        if (ImageCount == 0) throw Unreadable("manifest.json lists no Docker images.");
    }

    /// The engine for this Windows build: its own release line, preferring
    /// the exact version Garsania tests against.
    public static PackageFileInfo PickEngine(IEnumerable<PackageFileInfo> engines, int build)
    {
        // Keeps the engines that Docker.EngineCompatible accepts for this build; with none, the
        // result is null and no engine is extracted.
        List<PackageFileInfo> ok = engines.Where(e => Docker.EngineCompatible(build, e.Version)).ToList();
        if (ok.Count == 0) return null;
        string wanted = Docker.VersionFor(build);
        // An exact match with Docker.VersionFor(build) wins; otherwise the highest VersionKey,
        // with ties going to the first in list order.
        return ok.FirstOrDefault(e => e.Version == wanted) ?? ok.OrderByDescending(e => VersionKey(e.Version)).First();
    }

    /// <summary>
    /// Packs up to four dotted parts into one number, three decimal digits each. "28.5.2" gives
    /// (28*1000+5)*1000+2 = 28005002.
    /// </summary>
    private static long VersionKey(string v)
    {
        long key = 0;
        foreach (string part in (v ?? "").Split('.').Take(4))
        {
            int n;
            // A part that fails to parse, including one with a sign or spaces under
            // NumberStyles.None, leaves n at 0.
            int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out n);
            // Parts above 999 are capped at 999 so they cannot spill into the next part's digits.
            key = key * 1000 + Math.Min(n, 999);
        }
        return key;
    }

    /// Stream the packaged engine and compose files out of the archive while
    /// hashing each: that read is the check that the download was not damaged,
    /// and the image data does not get read twice.
    public VerifyResult Verify(string stageDir, int build, Action<long, long, string> progress, Func<bool> cancelled, Logger log)
    {
        VerifyResult r = new VerifyResult();
        // For older packages nothing can be checked, so callers can tell from this flag whether
        // the images were checksummed.
        r.Checksums = IsV2;
        // The engine is chosen before streaming, because only that one entry gets written to disk.
        PackageFileInfo engine = IsV2 ? PickEngine(Engines, build) : null;

        // Holds every manifest path; each is removed once verified, so anything left at the end is
        // missing from the archive.
        Dictionary<string, PackageFileInfo> expect = new Dictionary<string, PackageFileInfo>(StringComparer.Ordinal);
        foreach (PackageFileInfo f in Files) expect[f.Path] = f;
        // One 1 MiB buffer is reused for every entry.
        byte[] buf = new byte[1024 * 1024];
        // OfflineException and cancellation pass through unchanged. Gzip format errors and IO
        // errors become PackageUnreadable.
        try
        {
            using (FileStream fs = OpenFile(FilePath))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            {
                TarReader tr = new TarReader(gz);
                TarEntry e;
                long lastReport = 0;
                while ((e = tr.Next()) != null)
                {
                    // Cancellation is checked before each entry and again at every progress report
                    // inside large entries.
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                    if (!e.IsFile) continue;
                    string name = TarReader.NormalizeName(e.Name);
                    PackageFileInfo f = null;
                    // manifest.json is never looked up, and in older packages f stays null, so
                    // nothing is extracted there.
                    if (name != "manifest.json" && IsV2) expect.TryGetValue(name, out f);
                    // Of the engines, only the object PickEngine returned is written, checked by
                    // reference; every compose entry is written. All other entries are only
                    // hashed.
                    bool extract = f != null && ((f.Kind == "docker-engine" && engine != null && object.ReferenceEquals(f, engine)) || f.Kind == "compose");
                    string staged = null;
                    FileStream w = null;
                    if (extract)
                    {
                        Directory.CreateDirectory(stageDir);
                        staged = System.IO.Path.Combine(stageDir, f.FileName);
                        // FileMode.Create overwrites a staged file left by an earlier run.
                        w = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
                    }
                    long n = 0;
                    string digest = "";
                    try
                    {
                        // Every entry is read to its end, even when it is not written, so the
                        // digest covers all its bytes and the tar reader ends up at the next
                        // header.
                        using (HashingReadStream hs = new HashingReadStream(tr.Data))
                        {
                            int c;
                            while ((c = hs.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (w != null) w.Write(buf, 0, c);
                                n += c;
                                // Progress counts compressed bytes read from the file against
                                // FileSize. A report goes out each time more than 4 MiB has passed
                                // since the last one, so it works the same for small and very
                                // large entries.
                                if (fs.Position - lastReport > 4 * 1024 * 1024)
                                {
                                    lastReport = fs.Position;
                                    if (progress != null) progress(fs.Position, FileSize, name);
                                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                                }
                            }
                            digest = hs.Finish();
                        }
                    }
                    finally { if (w != null) w.Dispose(); }
                    // One final report per entry, so progress reaches the entry's end even when
                    // fewer than 4 MiB passed.
                    if (progress != null) progress(fs.Position, FileSize, name);
                    if (name == "manifest.json") continue;
                    // Format 2 entries are checked against the manifest. In older packages, images
                    // are found only by file name and recorded with their byte count and no
                    // checksum.
                    if (IsV2)
                    {
                        // An entry the manifest does not list is logged and skipped; it is not an
                        // error.
                        if (f == null)
                        {
                            if (log != null) log.Write("package entry not in the manifest, ignored: " + name);
                            continue;
                        }
                        // Size is compared before the digest, so a truncated entry gets the
                        // clearer byte-count message.
                        if (n != f.Size)
                            throw new OfflineException(OfflineErrors.PackageCorrupt, name + " has " + n + " bytes, the manifest says " + f.Size + ". The package is damaged or incomplete.");
                        if (!string.Equals(digest, f.Sha256, StringComparison.Ordinal))
                            throw new OfflineException(OfflineErrors.PackageCorrupt, name + " does not match its checksum (SHA-256). The package is damaged or incomplete.");
                        expect.Remove(name);
                        // Only verified entries reach the result; the engine is recorded only when
                        // it was the one extracted.
                        if (f.Kind == "image") r.Images.Add(f);
                        else if (f.Kind == "docker-engine" && extract) { r.EngineZip = staged; r.EngineVersion = f.Version; }
                        else if (f.Kind == "compose") r.ComposeExe = staged;
                    }
                    else if (IsImageName(name))
                        r.Images.Add(new PackageFileInfo { Path = name, Kind = "image", Size = n });
                }
            }
        }
        catch (OfflineException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException ex) { throw new OfflineException(OfflineErrors.PackageUnreadable, "The package is damaged or incomplete: " + ex.Message, inner: ex); }
        catch (IOException ex) { throw new OfflineException(OfflineErrors.PackageUnreadable, "The package cannot be read: " + ex.Message, inner: ex); }

        // With three listed files missing, for example, the message names the first and adds " and
        // 2 more files".
        if (IsV2 && expect.Count > 0)
            throw new OfflineException(OfflineErrors.PackageCorrupt,
                "The package is incomplete: " + expect.Keys.First() + (expect.Count > 1 ? " and " + (expect.Count - 1) + " more files" : "") + " listed in the manifest are missing from the archive.");
        // A format 2 package cannot get here with no images, because the manifest requires one and
        // the missing-file check runs first. This catches older packages that hold no image at
        // all.
        if (r.Images.Count == 0)
            throw new OfflineException(OfflineErrors.PackageUnreadable, "The package has no Docker image archives.");
        return r;
    }
}

/// -------------------------------------------------------------------------
/// What the two files the admin has been asked for actually are. Every
/// listing below says whether the file still exists rather than assuming it
/// does.
/// -------------------------------------------------------------------------
public sealed class PackageInfo
{
    /// <summary>
    /// Separator shared with KitInfo.Summary.
    /// </summary>
    public const string Dot = " · ";

    public string Path = "";
    public string FileName = "";
    public long SizeBytes;
    public bool Valid;
    public string Error = "";
    public string GarsaniaVersion = "";
    public int FormatVersion;
    public bool HasEngine;
    public string EngineVersions = "";
    public bool HasCompose;
    public int ImageCount;

    /// <summary>
    /// When invalid, the text is the error. Otherwise it joins version, size and engine presence
    /// with Dot; an empty GarsaniaVersion means the package had no manifest.
    /// </summary>
    public string Summary
    {
        get
        {
            if (!Valid) return Error;
            List<string> bits = new List<string>();
            bits.Add(GarsaniaVersion.Length > 0 ? "Garsania " + GarsaniaVersion : "Older package format");
            bits.Add(ByteFormat.Size(SizeBytes));
            bits.Add(HasEngine ? "Docker engine included" : "No Docker engine");
            return string.Join(Dot, bits);
        }
    }

    /// <summary>
    /// Never throws. Every failure ends up in Error with Valid false, and a null path fails in
    /// FileInfo and is reported as unreadable. Only the manifest is read here; checksums are
    /// checked later by Verify.
    /// </summary>
    public static PackageInfo Inspect(string path)
    {
        PackageInfo p = new PackageInfo { Path = path ?? "", FileName = System.IO.Path.GetFileName(path ?? "") };
        try
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) { p.Error = "The file was not found."; return p; }
            p.SizeBytes = fi.Length;
            OfflinePackage op = OfflinePackage.Open(path);
            p.Valid = true;
            p.FormatVersion = op.FormatVersion;
            p.GarsaniaVersion = op.GarsaniaVersion;
            p.HasEngine = op.Engines.Any();
            p.HasCompose = op.Compose != null;
            // Blank versions are left out of the list. InstallPlan splits this string on ", " to
            // get the versions back.
            p.EngineVersions = string.Join(", ", op.Engines.Select(e => e.Version).Where(v => v.Length > 0));
            p.ImageCount = op.ImageCount;
        }
        catch (OfflineException ex) { p.Error = ex.Message; }
        catch (Exception ex) { p.Error = "The file cannot be read: " + ex.Message; }
        return p;
    }
}

/// <summary>
/// The kit file as found on disk, with Error holding the reason whenever Valid is false.
/// </summary>
public sealed class KitInfo
{
    public string Path = "";
    public string FileName = "";
    public long SizeBytes;
    public bool Valid;
    public string Error = "";
    public string KitId = "";
    public string FolderName = "";

    public string Summary
    {
        get
        {
            if (!Valid) return Error;
            List<string> bits = new List<string>();
            bits.Add(KitId.Length > 0 ? "Kit ID " + KitId : "Kit file");
            bits.Add(ByteFormat.Size(SizeBytes));
            return string.Join(PackageInfo.Dot, bits);
        }
    }

    public static KitInfo Inspect(string path, int build)
    {
        KitInfo k = new KitInfo { Path = path ?? "", FileName = System.IO.Path.GetFileName(path ?? "") };
        // KitId comes from the file name alone, so it is set even when the file turns out to be
        // missing or invalid.
        k.KitId = OfflineFiles.KitIdFromFileName(k.FileName);
        try
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) { k.Error = "The file was not found."; return k; }
            k.SizeBytes = fi.Length;
            string folder, why;
            // Kit.Check decides validity and supplies the folder name or the reason shown to the
            // user.
            if (!Kit.Check(path, build, out folder, out why)) { k.Error = why; return k; }
            k.FolderName = folder;
            k.Valid = true;
        }
        catch (Exception ex) { k.Error = "The file cannot be read: " + ex.Message; }
        return k;
    }
}

/// Where the two files were found.
public static class OfflineFiles
{
    /// <summary>
    /// Exactly 12 hex characters followed by "-trial-kit.zip", case-insensitive.
    /// </summary>
    private static readonly Regex KitName = new Regex(@"^([0-9a-fA-F]{12})-trial-kit\.zip$", RegexOptions.IgnoreCase);

    public static string KitIdFromFileName(string name)
    {
        Match m = KitName.Match(name ?? "");
        // The captured ID goes through Text.NormalizeKitId; a name that does not match gives "".
        return m.Success ? Text.NormalizeKitId(m.Groups[1].Value) : "";
    }

    /// <summary>
    /// Looser than KitName: any prefix is accepted, so FindKitIn also finds kits whose ID
    /// KitIdFromFileName cannot read.
    /// </summary>
    public static bool LooksLikeKit(string name)
    {
        return (name ?? "").EndsWith("-trial-kit.zip", StringComparison.OrdinalIgnoreCase);
    }

    public static bool LooksLikePackage(string name)
    {
        string low = (name ?? "").ToLowerInvariant();
        return low.StartsWith("garsania-platform-windows") && low.EndsWith(".tar.gz");
    }

    /// The platform package in a folder (garsania-platform-windows-amd64-X.tar.gz);
    /// with several, the last by name.
    public static string FindPackageIn(string folder)
    {
        // Names such as "garsania-platform-windows-arm64-2.0.tar.gz" also match here, and the
        // amd64 filter narrows the list below.
        List<string> found = ListFiles(folder).Where(LooksLikePackage).ToList();
        if (found.Count == 0) return "";
        // Prefer the amd64 build when there are others.
        List<string> mine = found.Where(n => n.ToLowerInvariant().StartsWith("garsania-platform-windows-amd64")).ToList();
        if (mine.Count > 0) found = mine;
        // Sorted as text, not by version number: of "...-amd64-2.0.tar.gz" and
        // "...-amd64-2.1.tar.gz", the 2.1 file comes last and is returned.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return System.IO.Path.Combine(folder, found[found.Count - 1]);
    }

    public static string FindKitIn(string folder)
    {
        List<string> found = ListFiles(folder).Where(LooksLikeKit).ToList();
        // Ambiguous means not found: never guess a licence.
        if (found.Count != 1) return "";
        // The one match, returned as a full path in the searched folder.
        return System.IO.Path.Combine(folder, found[0]);
    }

    /// <summary>
    /// Returns bare file names. A missing or empty folder, or any listing error, gives an empty
    /// list instead of an exception.
    /// </summary>
    private static IEnumerable<string> ListFiles(string folder)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder).Select(System.IO.Path.GetFileName).ToList();
        }
        catch { return new string[0]; }
    }
}

/// What the install will do, and why when it cannot do it.
public sealed class InstallPlan
{
    /// <summary>
    /// CanInstall stays false unless every check in Evaluate passes; Blocker and Warning are set by
    /// the check that fails.
    /// </summary>
    public bool CanInstall;
    public OfflineError Blocker;
    public string Warning = "";
    public bool NeedsEngineFromPackage;

    /// Docker has to be there, or be carried by the package in a version
    /// that suits this Windows build; the same goes for Docker Compose.
    public static InstallPlan Evaluate(PackageInfo pkg, KitInfo kit, bool dockerInstalled, bool composeInstalled, int build)
    {
        InstallPlan p = new InstallPlan();
        // With a missing or invalid package or kit, the plan is simply not installable, with no
        // Blocker or Warning, since those objects carry their own errors.
        if (pkg == null || !pkg.Valid || kit == null || !kit.Valid) return p;
        // Tells the caller to install the engine staged by Verify.
        p.NeedsEngineFromPackage = !dockerInstalled;

        if (!dockerInstalled)
        {
            if (!pkg.HasEngine)
            {
                p.Blocker = OfflineErrors.NoEngine;
                p.Warning = pkg.FormatVersion < 2
                    ? "This package has no Docker engine (older package format) and Docker is not installed on this computer. Install Docker first, or use a newer package."
                    : "This package has no Docker engine and Docker is not installed on this computer. Install Docker first, or use a package that includes it.";
                return p;
            }
            // If no packaged engine had a version, this list is empty and the compatibility check
            // is skipped.
            string[] engines = pkg.EngineVersions.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            if (engines.Length > 0 && !engines.Any(v => Docker.EngineCompatible(build, v)))
            {
                p.Blocker = OfflineErrors.EngineIncompatible;
                // The message names Docker.VersionFor(build) and one of two release lines, chosen
                // by build number.
                p.Warning = "This package carries Docker " + pkg.EngineVersions + ", but this Windows (build " + build
                    + ") needs " + Docker.VersionFor(build) + " or a " + (build > 0 && build < 20348 ? "28.5.2" : "29.x") + " release. Use a package built for this server.";
                return p;
            }
        }

        // Compose is checked whether or not Docker was installed, and a missing compose also uses
        // the NoEngine blocker.
        if (!composeInstalled && !pkg.HasCompose)
        {
            p.Blocker = OfflineErrors.NoEngine;
            p.Warning = "This package has no Docker Compose and it is not installed on this computer. Use a package that includes it.";
            return p;
        }

        p.CanInstall = true;
        return p;
    }
}

/// The platform the installer believes it is running on. Everything that
/// branches on it does so through here, and the tests switch it rather than
/// the machine they run on.
public static class Platform
{
    /// <summary>
    /// Read once when the type is first used; afterwards only Override changes the answer.
    /// </summary>
    private static readonly bool Detected = Environment.OSVersion.Platform == PlatformID.Unix;

    /// Tests only: pretend to be Linux on a Windows machine (or the reverse).
    public static bool? Override = null;

    public static bool IsLinux { get { return Override ?? Detected; } }

    /// UTF-8 for JSON files: with a preamble on Windows, none on Linux.
    public static Encoding JsonEncoding { get { return new UTF8Encoding(!IsLinux); } }

    /// Whether the process runs as root. On Windows this is always false.
    [DllImport("libc", SetLastError = false)]
    private static extern uint geteuid();

    /// <summary>
    /// Checked before anything else in IsRoot, so tests can claim root on any machine.
    /// </summary>
    public static bool? RootOverride = null;
    public static bool IsRoot
    {
        get
        {
            // Order: override, then false outside Linux, then the effective user ID. If the libc
            // call cannot be made, the user name "root" decides.
            if (RootOverride.HasValue) return RootOverride.Value;
            if (!IsLinux) return false;
            try { return geteuid() == 0; }
            catch { return Environment.UserName == "root"; }
        }
    }

    /// docker/compose/kit.json say "amd64" on Linux. RuntimeInformation gives
    /// "x64" from a 64-bit binary; anything else is reported as it is.
    public static string ArchOverride = null;
    public static string Arch
    {
        get
        {
            // An override is returned as is, without the x64 mapping.
            if (ArchOverride != null) return ArchOverride;
            string raw;
            try { raw = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(); }
            catch { return ""; }
            // Maps .NET's "x64" to "amd64". Others, such as "arm64", are returned lower-cased, and
            // a failure gives "", which SupportsV3 treats as not amd64.
            if (raw == "x64") return "amd64";
            return raw;
        }
    }

    /// Set a file's mode on Linux; false on Windows or when it fails.
    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, uint mode);

    public static bool Chmod(string path, int mode)
    {
        if (!IsLinux) return false;
        // True only when chmod returns 0; a failed call into libc also gives false.
        try { return chmod(path, (uint)mode) == 0; }
        catch { return false; }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setpriority(int which, uint who, int prio);

    [DllImport("libc", SetLastError = true)]
    private static extern int getpriority(int which, uint who);

    /// Lower the installer's CPU priority for the duration of a heavy step.
    /// Restored on Dispose. Never raises, never on Windows or under a Force
    /// scope (tests).
    public static IDisposable LowPriority()
    {
        // Nice level 10 only on real Linux with no Override set; a Force scope sets Override, so
        // it turns this off.
        return new NiceScope(IsLinux && !Override.HasValue ? (int?)10 : null);
    }

    /// <summary>
    /// Sets both overrides until the returned scope is disposed; nested scopes must be disposed in
    /// reverse order to restore correctly.
    /// </summary>
    public static IDisposable Force(bool linux, bool root = false)
    {
        return new Scope(linux, root);
    }

    /// <summary>
    /// Remembers the old priority and restores it only when this scope actually changed it.
    /// </summary>
    private sealed class NiceScope : IDisposable
    {
        private readonly int _old;
        private readonly bool _set;
        public NiceScope(int? nice)
        {
            if (!nice.HasValue) return;
            try
            {
                // which 0 with who 0 means the calling process.
                _old = getpriority(0, 0);
                // A process already at this nice value or higher is left alone, so the scope never
                // raises priority.
                if (_old >= nice.Value) return;
                _set = setpriority(0, 0, nice.Value) == 0;
            }
            catch { }
        }
        /// <summary>
        /// Restores the saved value only if the earlier set succeeded; errors here are swallowed.
        /// </summary>
        public void Dispose() { if (_set) { try { setpriority(0, 0, _old); } catch { } } }
    }

    /// <summary>
    /// Saves the previous overrides, including null, so Dispose returns to exactly the earlier
    /// state.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly bool? _linux;
        private readonly bool? _root;
        public Scope(bool linux, bool root)
        {
            _linux = Override; _root = RootOverride;
            Override = linux; RootOverride = root;
        }
        public void Dispose() { Override = _linux; RootOverride = _root; }
    }
}

/// CPU feature levels: whether this machine can run x86-64-v3 code.
public static class CpuLevel
{
    // Replaceable, so tests can supply their own answers.
    public static Func<string> LdSoHelp = RealLdSoHelp;
    /// <summary>
    /// Replaceable like LdSoHelp; it must return the text of /proc/cpuinfo, or null.
    /// </summary>
    public static Func<string> CpuInfo = RealCpuInfo;

    /// <summary>
    /// Tried in order; the first that exists is run.
    /// </summary>
    private static readonly string[] LoaderPaths = new[] { "/lib64/ld-linux-x86-64.so.2", "/lib/ld-linux-x86-64.so.2", "/usr/lib64/ld-linux-x86-64.so.2" };
    /// <summary>
    /// Each of these must appear in the cpuinfo flags for SupportsV3 to return true.
    /// </summary>
    public static readonly string[] V3Flags = new[] { "avx", "avx2", "bmi1", "bmi2", "f16c", "fma", "movbe", "xsave", "abm" };

    /// <summary>
    /// Runs "--help" on the first loader found and returns stdout and stderr joined. An exception
    /// returns null at once, without trying the remaining paths.
    /// </summary>
    private static string RealLdSoHelp()
    {
        foreach (string l in LoaderPaths)
        {
            try
            {
                if (!File.Exists(l)) continue;
                ProcResult r = Proc.Run(l, "--help", 10000, null, "native", false, null, null, null, null);
                return string.Join("\n", r.StdOut) + "\n" + string.Join("\n", r.StdErr);
            }
            catch { return null; }
        }
        return null;
    }

    private static string RealCpuInfo()
    {
        // A missing file or a read error gives null, which SupportsV3 treats as no evidence.
        try { return File.Exists("/proc/cpuinfo") ? File.ReadAllText("/proc/cpuinfo") : null; }
        catch { return null; }
    }

    public static bool SupportsV3()
    {
        if (Platform.Arch != "amd64") return true; // non-x64 has no v3 variant
        // Ask glibc first: it reports the level it will actually run.
        string help = null;
        try { help = LdSoHelp(); } catch { }
        // Only output that mentions x86-64-v3 is trusted, and then "(supported" decides. Output
        // without that mention falls through to the cpuinfo check.
        if (help != null && help.IndexOf("x86-64-v3", StringComparison.Ordinal) >= 0)
            return help.IndexOf("x86-64-v3 (supported", StringComparison.Ordinal) >= 0;

        // No glibc loader to run: read the CPUID flags ourselves.
        string ci = null;
        try { ci = CpuInfo(); } catch { }
        string flags = null;
        // Uses the first line starting with "flags" that has a colon; everything after the colon
        // is the flag list.
        foreach (string line in (ci ?? "").Split('\n'))
            if (line.StartsWith("flags"))
            {
                int colon = line.IndexOf(':');
                if (colon >= 0) { flags = line.Substring(colon + 1); break; }
            }
        // No flags: no evidence the CPU lacks v3.
        if (string.IsNullOrWhiteSpace(flags)) return true;
        // Splits on space, tab and carriage return. A CPU whose list lacks "movbe", for example,
        // gets false.
        HashSet<string> have = new HashSet<string>(flags.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        foreach (string f in V3Flags)
            if (!have.Contains(f)) return false;
        return true;
    }
}

/// A port and what it is for.
public sealed class KitPort
{
    /// <summary>
    /// Port 443 with Service "https" prints as "443 (https)"; with an empty Service it prints just
    /// "443".
    /// </summary>
    public int Port;
    public string Service = "";
    public override string ToString() { return Port + (Service.Length > 0 ? " (" + Service + ")" : ""); }
}
}
