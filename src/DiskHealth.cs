using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// Free and total bytes on the mount a path is on.
    /// </summary>
    public sealed class DiskSpace
    {
        public string Mount = "";
        /// <summary>
        /// -1 means not known. It is the value left when nothing was read.
        /// </summary>
        public long Free = -1;
        public long Total = -1;
    }

    /// <summary>
    /// One drive or mount the install depends on, with every role that needs it.
    /// </summary>
    public sealed class DiskDrive
    {
        public string Drive = "";                       // "D:" or "/srv"
        public List<string> Roles = new List<string>(); // what the install needs it for
        public DiskLevel Level;                         // the rule applied to this drive's free space
        public long Free = -1;
        public long Total = -1;                         // -1 when the size is not known

        /// <summary>Free space as a percentage of the total, 0 to 100, or -1 if unknown.</summary>
        public double FreePercent
        {
            // Example: 30 GB free of 400 GB gives 7.5. A zero or unknown total gives -1 instead of
            // dividing.
            get { return Total > 0 && Free >= 0 ? 100.0 * Free / Total : -1; }
        }

        public string RolesText
        {
            get { return string.Join(", ", Roles.ToArray()); }
        }

        public string FreeText
        {
            get
            {
                if (Free < 0) return "free space unknown";
                string txt = ByteFormat.Size(Free) + " free";
                if (Total > 0) txt += " of " + ByteFormat.Size(Total) + " (" + FreePercent.ToString("0", CultureInfo.InvariantCulture) + " %)";
                return txt;
            }
        }
    }

    public sealed class DiskReport
    {
        public List<DiskDrive> Drives = new List<DiskDrive>();
        public bool Linux;
        public string FixText;                          // server-specific step for the troubled drive

        /// <summary>The worst level over all checked drives; Unknown when no drive was checked.</summary>
        public DiskLevel Level
        {
            // Max relies on Critical being the highest DiskLevel value. Any one Unknown drive does
            // not hide a Warning drive on another mount.
            get { return Drives.Count > 0 ? Drives.Max(d => d.Level) : DiskLevel.Unknown; }
        }

        public bool Low
        {
            get { return Level >= DiskLevel.Warning; }
        }

        public IEnumerable<DiskDrive> LowDrives
        {
            // Critical drives come first, so the message starts with the worst one.
            get { return Drives.Where(d => d.Level >= DiskLevel.Warning).OrderByDescending(d => d.Level); }
        }

        public DiskDrive Lowest
        {
            // Chosen by the smallest free bytes, not by level, so it can differ from the drive
            // that set Level. Drives whose space is unknown are skipped.
            get { return Drives.Where(d => d.Free >= 0).OrderBy(d => d.Free).FirstOrDefault(); }
        }

        /// <summary>One sentence naming every troubled drive and what is tight on it.</summary>
        public string Message
        {
            get
            {
                // Only Warning and Critical drives appear here. When nothing is low, the result is
                // just ".", which is why callers check Low first.
                var parts = LowDrives.Select(d => "Only " + ByteFormat.Size(d.Free) + " free on " + d.Drive + " ("
                    + d.RolesText
                    + (d.Total > 0 ? "; " + d.FreePercent.ToString("0", CultureInfo.InvariantCulture) + " % of " + ByteFormat.Size(d.Total) : "")
                    + ")" + (d.Level == DiskLevel.Critical ? ", below the " + ByteFormat.Size(DiskHealth.CriticalBytes) + " Garsania needs to keep working" : ""));
                return string.Join(". ", parts.ToArray()) + ".";
            }
        }

        public string Fix
        {
            // A server-specific hint set by Measure wins, and blank falls back to the generic hint
            // for the platform.
            get { return string.IsNullOrWhiteSpace(FixText) ? ControlErrors.LowDiskSpace.HintFor(Linux) : FixText; }
        }

        public string Summary
        {
            get
            {
                if (Level == DiskLevel.Unknown) return "unknown (the free space could not be read)";
                DiskDrive d = Lowest;
                string txt = DiskHealth.LevelWord(Level);
                if (d != null) txt += ", " + ByteFormat.Size(d.Free) + " free on " + d.Drive;
                return txt;
            }
        }

        public List<string> TextLines()
        {
            List<string> lines = new List<string>();
            lines.Add("Disk     : " + Summary);
            foreach (DiskDrive d in Drives)
                lines.Add("          " + d.Drive + " (" + d.RolesText + "): " + d.FreeText + (d.Level == DiskLevel.Unknown ? "" : ", " + DiskHealth.LevelWord(d.Level)));
            if (Low)
            {
                lines.Add("[" + (Level == DiskLevel.Critical ? "CRITICAL" : "WARNING") + "] " + ControlErrors.LowDiskSpace.CodeLine + ": " + Message);
                lines.Add("Fix: " + Fix);
            }
            return lines;
        }

        public JObj ToJson()
        {
            JObj o = new JObj();
            o["level"] = DiskHealth.LevelName(Level);
            o["code"] = Low ? ControlErrors.LowDiskSpace.Code : null;
            o["message"] = Low ? Message : null;
            o["fix"] = Low ? Fix : null;
            JObj thresholds = new JObj();
            thresholds["criticalBelowFreeBytes"] = DiskHealth.CriticalBytes;
            thresholds["warningBelowFreeBytes"] = DiskHealth.WarningBytes;
            // Stored as long, so a fractional WarningPercent would lose its fraction in the JSON.
            thresholds["warningBelowFreePercent"] = (long)DiskHealth.WarningPercent;
            o["thresholds"] = thresholds;
            List<object> drives = new List<object>();
            foreach (DiskDrive d in Drives)
            {
                JObj o2 = new JObj();
                o2["drive"] = d.Drive;
                o2["roles"] = d.Roles.Cast<object>().ToList();
                // Unknown sizes (-1) are written as JSON null, not as -1.
                o2["freeBytes"] = d.Free >= 0 ? (object)d.Free : null;
                o2["totalBytes"] = d.Total >= 0 ? (object)d.Total : null;
                o2["freePercent"] = d.FreePercent >= 0 ? (object)Math.Round(d.FreePercent, 1) : null;
                o2["level"] = DiskHealth.LevelName(d.Level);
                drives.Add(o2);
            }
            o["drives"] = drives;
            return o;
        }
    }

    /// <summary>
    /// The free-space thresholds, the rule over one reading, and the measurement of
    /// every drive the install depends on.
    /// </summary>
    public static class DiskHealth
    {
        /// <summary>Below this free space Garsania has no room to keep working.</summary>
        public const long CriticalBytes = 5L * 1000 * 1000 * 1000;
        /// <summary>Below this free space (or below WarningPercent free) there is a warning.</summary>
        public const long WarningBytes = 20L * 1000 * 1000 * 1000;
        public const double WarningPercent = 10;

        public static string LevelName(DiskLevel l)
        {
            switch (l)
            {
                case DiskLevel.Critical: return "critical";
                case DiskLevel.Warning: return "warning";
                case DiskLevel.Ok: return "ok";
                default: return "unknown";
            }
        }

        public static string LevelWord(DiskLevel l)
        {
            switch (l)
            {
                case DiskLevel.Critical: return "CRITICAL";
                case DiskLevel.Warning: return "WARNING";
                case DiskLevel.Ok: return "OK";
                default: return "unknown";
            }
        }

        /// <summary>The rule over one drive's numbers (free and total bytes; -1 is not known).</summary>
        public static DiskLevel Level(long free, long total)
        {
            // Checks run worst first. 4 GB free is Critical whatever the total. 15 GB is Warning.
            // 30 GB of 400 GB (7.5 %) is Warning by percent. 30 GB with an unknown total is Ok.
            if (free < 0) return DiskLevel.Unknown;
            if (free < CriticalBytes) return DiskLevel.Critical;
            if (free < WarningBytes) return DiskLevel.Warning;
            if (total > 0 && 100.0 * free / total < WarningPercent) return DiskLevel.Warning;
            return DiskLevel.Ok;
        }

        /// <summary>
        /// Measures every drive the install depends on, once per drive and with every role
        /// that needs it.  Unmeasurable space stays unknown; it is never reported as OK.
        /// </summary>
        public static DiskReport Measure(IDiskHost host, string installFolder, bool linux)
        {
            DiskReport r = new DiskReport();
            r.Linux = linux;

            List<KeyValuePair<string, string>> paths = new List<KeyValuePair<string, string>>();
            // The system drive is checked only on Windows. On Linux the Docker data root takes its
            // place, as the first entry.
            if (!linux) Add(paths, Safe(() => host.SystemDrivePath()), "system drive");
            // A Linux host that supplies its own role name and hint replaces the generic "Docker
            // data root" label and the generic fix text.
            string dataRoot = linux && host is IDiskRoleNames ? Safe(() => ((IDiskRoleNames)host).DataRootRole()) : null;
            if (linux && host is IDiskRoleNames) r.FixText = Safe(() => ((IDiskRoleNames)host).DataRootHint());
            Add(paths, Safe(() => host.DockerDataRoot()), !string.IsNullOrWhiteSpace(dataRoot) ? dataRoot.Trim() : (linux ? "Docker data root" : "Docker data-root"));
            Add(paths, installFolder, "install folder");

            foreach (KeyValuePair<string, string> p in paths)
            {
                // Each host read goes through Safe, so a throwing host gives null and the drive
                // stays Unknown instead of aborting the whole report.
                DiskSpace space = Safe(() => host.Space(p.Key));
                bool readable = space != null && space.Free >= 0;
                // Paths are grouped by their mount, so C:\ and C:\Garsania make one drive with two
                // roles. An unreadable path is keyed by the path itself.
                string key = space != null && space.Mount.Length > 0 ? space.Mount : p.Key;
                // Linux mounts compare case-sensitively. Windows drive letters compare
                // case-insensitively.
                DiskDrive d = r.Drives.FirstOrDefault(x => string.Equals(x.Drive, key, linux ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
                if (d == null)
                {
                    d = new DiskDrive { Drive = key };
                    // The first path seen for a mount sets its numbers. Later paths on the same
                    // mount only add their role.
                    if (readable)
                    {
                        d.Free = space.Free;
                        d.Total = space.Total;
                        d.Level = Level(space.Free, space.Total);
                    }
                    r.Drives.Add(d);
                }
                if (!d.Roles.Contains(p.Value)) d.Roles.Add(p.Value);
            }
            return r;
        }

        private static void Add(List<KeyValuePair<string, string>> l, string path, string role)
        {
            // Blank paths are skipped, so a role whose path could not be found does not appear at
            // all.
            if (!string.IsNullOrWhiteSpace(path)) l.Add(new KeyValuePair<string, string>(path.Trim(), role));
        }

        private static T Safe<T>(Func<T> f) where T : class
        {
            try { return f(); } catch { return null; }
        }
    }

    /// <summary>The real reads for non-test runs; anything that cannot be read returns null, so the caller does not guess values.</summary>
    public class SystemDiskHost : IDiskHost
    {
        public virtual string SystemDrivePath()
        {
            if (Platform.IsLinux) return null;
            string drive = System.Environment.GetEnvironmentVariable("SystemDrive");
            // For example "C:" becomes "C:\". If the variable is unset, C:\ is assumed.
            return !string.IsNullOrEmpty(drive) ? drive.TrimEnd('\\') + "\\" : "C:\\";
        }

        public virtual string DockerDataRoot() { return Docker.DataRoot(); }

        public DiskSpace Space(string path)
        {
            try
            {
                string p = Path.GetFullPath(path);
                // Walks up to the nearest existing folder, so an install folder that does not
                // exist yet is still measured on its drive. It stops at the root.
                while (!Directory.Exists(p))
                {
                    string parent = Path.GetDirectoryName(p);
                    if (string.IsNullOrEmpty(parent) || parent == p) break;
                    p = parent;
                }
                DriveInfo info = new DriveInfo(p);
                return new DiskSpace
                {
                    Free = info.AvailableFreeSpace,
                    Total = info.TotalSize,
                    Mount = Platform.IsLinux ? MountOf(p) : (Path.GetPathRoot(p) ?? "").ToUpperInvariant()
                };
            }
            catch { return null; }
        }

        private static string MountOf(string path)
        {
            // Falls back to "/" when no longer mount matches or the drive list cannot be read.
            string mount = "/";
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    string dr = (drive.Name ?? "").TrimEnd('/');
                    if (dr.Length == 0) continue;
                    // The longest matching mount wins. Requiring the trailing "/" keeps "/srv"
                    // from matching "/srvdata".
                    if (dr.Length > mount.TrimEnd('/').Length && (path == dr || path.StartsWith(dr + "/", StringComparison.Ordinal)))
                        mount = dr;
                }
            }
            catch { }
            return mount;
        }
    }
}
