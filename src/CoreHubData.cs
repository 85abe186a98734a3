using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// Core Hub's data before a downgrade: the folders and named volumes its compose service mounts,
    /// measured against the free space of the backups folder (Check), then copied into the run's
    /// backup folder while Core Hub is stopped (Copy).
    /// </summary>
    public static class CoreHubData
    {
        public const string BackupFolder = "core-hub-data";

        private static readonly Regex VolumesKey = new Regex(@"^volumes[ \t]*:[ \t]*(#.*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex LongKey = new Regex(@"^(?:-[ \t]+)?(?<k>[A-Za-z_]+)[ \t]*:(?:[ \t]+[""']?(?<v>[^""'#]*?)[""']?)?[ \t]*(#.*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex BasePath = new Regex(@"\$\{BASE_PATH(?:[:]?[-?][^}]*)?\}|\$BASE_PATH\b", RegexOptions.CultureInvariant);
        private static readonly Regex VolumeName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9_.-]*$", RegexOptions.CultureInvariant);

        public static DataBackupPlan Check(InstalledStack inst, string folder, string backupsDir, IUpdateHost host, IVolumeHost volumes)
        {
            var plan = new DataBackupPlan { Root = backupsDir };
            string composeDir = Path.GetDirectoryName(inst.ComposeFile);
            if (string.IsNullOrEmpty(composeDir)) composeDir = folder;
            string project = Regex.Replace(Path.GetFileName(composeDir.TrimEnd('/', '\\')).ToLowerInvariant(), "[^a-z0-9_-]", "");
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> sources = Mounts(inst);
            if (sources.Count == 0) plan.Missing.Add("a data volume of " + (inst.CoreHub.Service.Length > 0 ? inst.CoreHub.Service : "Core Hub"));
            foreach (string raw in sources)
            {
                string src = BasePath.Replace(raw, folder.Replace("$", "$$"));
                // The engine's socket or pipe is no data.
                if (src.EndsWith(".sock", StringComparison.Ordinal) || src.Contains("/pipe/") || src.Contains("\\pipe\\")) continue;
                var ds = new DataSource();
                if (VolumeName.IsMatch(src))
                {
                    ds.Named = true;
                    ds.Name = src;
                    string mp = volumes == null ? null : volumes.VolumeMountpoint(project + "_" + src) ?? volumes.VolumeMountpoint(src);
                    if (mp == null || !Directory.Exists(mp)) { plan.Missing.Add("volume " + src); continue; }
                    ds.Source = mp;
                }
                else
                {
                    if (src.IndexOf('$') >= 0) { plan.Missing.Add(raw); continue; }
                    if (src.StartsWith("~")) src = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + src.Substring(1);
                    ds.Source = Path.GetFullPath(Path.Combine(composeDir, src));
                    if (File.Exists(ds.Source)) continue;
                    if (!Directory.Exists(ds.Source)) { plan.Missing.Add(ds.Source); continue; }
                }
                string t = ds.Named ? ds.Name : Path.GetFileName(ds.Source.TrimEnd('/', '\\'));
                if (t.Length == 0) t = "data";
                ds.Target = t;
                for (int i = 2; !targets.Add(ds.Target); i++) ds.Target = t + "-" + i;
                try { plan.Bytes += new DirectoryInfo(ds.Source).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    throw new UpdateException(UpdateErrors.DataBackupFailed, "Core Hub's data in " + ds.Source + " cannot be read: " + e.Message, null, e);
                }
                plan.Sources.Add(ds);
            }
            plan.FreeBytes = host.FreeBytes(backupsDir);
            if (plan.FreeBytes >= 0 && plan.FreeBytes < plan.Bytes)
                throw new UpdateException(UpdateErrors.DataBackupFailed, "Core Hub's data needs about " + ByteFormat.Size(plan.Bytes) +
                    ", but only " + ByteFormat.Size(plan.FreeBytes) + " are free for " + backupsDir + ". Nothing was changed.");
            return plan;
        }

        /// <summary>Copies every source into dir\core-hub-data\&lt;target&gt;; returns that folder.</summary>
        public static string Copy(DataBackupPlan plan, string dir, Action<string> say)
        {
            string root = Path.Combine(dir, BackupFolder);
            try
            {
                foreach (DataSource s in plan.Sources)
                {
                    string to = Path.Combine(root, s.Target);
                    if (say != null) say("Copying " + s.Source + " to " + to);
                    Directory.CreateDirectory(to);
                    foreach (string d in Directory.GetDirectories(s.Source, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(Path.Combine(to, d.Substring(s.Source.Length).TrimStart('/', '\\')));
                    foreach (string f in Directory.GetFiles(s.Source, "*", SearchOption.AllDirectories))
                        File.Copy(f, Path.Combine(to, f.Substring(s.Source.Length).TrimStart('/', '\\')), true);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new UpdateException(UpdateErrors.DataBackupFailed, "Core Hub's data could not be copied to " + root + ": " + e.Message, null, e);
            }
            return root;
        }

        /// <summary>The sources of the volumes: entries of Core Hub's service, short (src:target[:mode]) or long (source:).</summary>
        private static List<string> Mounts(InstalledStack inst)
        {
            var list = new List<string>();
            ComposeService svc = inst.Doc.Services.FirstOrDefault(s => s.Name == inst.CoreHub.Service);
            if (svc == null) return list;
            int block = -1;
            foreach (string raw in inst.Doc.Content.Substring(svc.Start, svc.End - svc.Start).Replace("\r", "").Split('\n'))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                int indent = raw.Length - raw.TrimStart(' ', '\t').Length;
                if (indent <= svc.ChildIndent) { block = indent == svc.ChildIndent && VolumesKey.IsMatch(t) ? indent : -1; continue; }
                if (block < 0) continue;
                Match m = LongKey.Match(t);
                if (m.Success)
                {
                    if (m.Groups["k"].Value == "source") list.Add(m.Groups["v"].Value.Trim());
                }
                else if (t.StartsWith("-"))
                {
                    string s = t.Substring(1).Trim().Trim('"', '\'');
                    int sep = Separator(s);
                    if (sep > 0) list.Add(s.Substring(0, sep));
                }
            }
            return list;
        }

        /// <summary>The colon between source and target: not a drive letter's, not inside ${...}; -1 without a source.</summary>
        private static int Separator(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '$' && i + 1 < s.Length && s[i + 1] == '{') { int close = s.IndexOf('}', i); if (close < 0) return -1; i = close; continue; }
                if (s[i] != ':') continue;
                if (i == 1 && char.IsLetter(s[0])) continue;
                return i;
            }
            return -1;
        }
    }
}
