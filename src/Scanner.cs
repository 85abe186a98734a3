/*
 * Plain records for a file scan: BundleFile describes a file that goes into the bundle,
 * SkippedFile one left out with its reason, and ScanResult gathers both lists together with
 * counters, byte totals, roots and warnings. Skip, the only method, counts every skipped file but
 * keeps details only while the list is shorter than MaxSkippedListed, so SkippedTotal can be
 * larger than Skipped.Count.
 */
using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    /// <summary>One file taken into the bundle.</summary>
    public sealed class BundleFile
    {
        public long Length;
        public DateTime MtimeUtc;
        public RedactMode Redact;
        public string FullPath = "";
        public string EntryName = "";
        public string Kind = "";
    }

    /// <summary>One file left out of the bundle, with the reason.</summary>
    public sealed class SkippedFile
    {
        public long Length;
        public string Path = "";
        public string Reason = "";
    }

    /// <summary>Everything the scan found.</summary>
    public sealed class ScanResult
    {
        public int SkippedTotal;
        public long LogBytes;
        public long CandidateBytes;
        public long ConfigBytes;
        public int Visited;
        public int ArchivesExcluded;
        public int OutsideWindow;
        public int ReparseSkipped;
        public int DirsUnreadable;
        public bool BudgetExceeded;
        public bool ScanLimitHit;

        /// <summary>Skipped files beyond this count are only counted, not listed.</summary>
        public const int MaxSkippedListed = 2000;

        public string InstallRoot = "";
        public string ComposeFile = "";
        public List<string> Roots = new List<string>();
        public List<BundleFile> Logs = new List<BundleFile>();
        public List<BundleFile> Config = new List<BundleFile>();
        public List<SkippedFile> Skipped = new List<SkippedFile>();
        public List<SupportIssue> Warnings = new List<SupportIssue>();

        public void Skip(string path, string reason, long length)
        {
            // After 2,500 calls SkippedTotal is 2500 while Skipped holds only the first 2000
            // entries.
            SkippedTotal++;
            if (Skipped.Count < MaxSkippedListed)
                Skipped.Add(new SkippedFile { Path = path, Reason = reason, Length = length });
        }
    }
}
