using System;
using System.Collections.Generic;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>Bundle options shared by the Windows and Linux collectors. A CLI (--days, --max-mb, --tail, --out)
    /// fills this and calls <see cref="SupportSession"/>.Run.</summary>
    public sealed class SupportOptions
    {
        /// <summary>The default size budget of the collected log data.</summary>
        public const long DefaultMaxBytes = 1024L * 1024 * 1024;    // 1 GiB

        public string InstallDir = "";                   // Garsania install folder (the folder with docker-compose.yml)
        public int Days = 3;                             // files modified in the last N days
        public long MaxBytes = DefaultMaxBytes;
        public int DockerTail = 50000;                   // docker logs: last N lines per container
        /// <summary>Hard cap for one raw docker log stream.</summary>
        public long DockerLogMaxBytes = 256L * 1024 * 1024;
        /// <summary>
        /// --days is checked against this ceiling at parse time and clamped to it in Normalize.
        /// </summary>
        public const int MaxDays = 30;                   // the ceiling of --days
        /// <summary>
        /// Resolved through ResolvedOutDir; a blank value counts as empty.
        /// </summary>
        public string OutDir = "";                       // empty = ProgramData\CALVEBEX\Garsania\support (%GSROOT%/support on Linux)
        public int Keep = 3;                             // retention: newest N Garsania-Support-*.zip beside the folder

        public long MaxConfigBytes = 5L * 1024 * 1024;   // one CALVEBEX configuration file; over it: metadata only + warning
        public int MaxConfigFiles = 300;
        public int ScanMaxFiles = 1000000;               // file system walk limit

        public int CommandTimeoutMs = 60 * 1000;         // metadata commands
        public int DockerLogTimeoutMs = 10 * 60 * 1000;  // docker logs per container

        public string ToolVersion = "1.0";

        // Test seams ----------------------------------------------------------
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>> InstallerDirs; // extra downloads\installer candidates (key = path)
        public System.Collections.Generic.List<string> InstallerFiles;             // extra exact files to include (tests)
        public string SelfUpdateDir;                     // override of CALVEBEX\syncservice-selfupdate (Windows)
        /// <summary>
        /// The null test seams fall back to the real host, real processes and the real clock.
        /// </summary>
        public ISupportHost Host;                        // null = the real host
        public ISupportProcessRunner Runner;             // null = really start processes
        public DateTime? NowUtc;                         // fixed clock (tests)
        /// <summary>Collect only the essential system group.</summary>
        public bool SkipSystem;

        /// <summary>The folder the bundle is written to: the operator's choice, else ProgramData\CALVEBEX\Garsania\support.</summary>
        public string ResolvedOutDir { get { return string.IsNullOrWhiteSpace(OutDir) ? DefaultOutDir : OutDir; } }

        /// <summary>The built-in folder of one host.</summary>
        public static string DefaultOutDir
        {
            get { return Platform.IsLinux ? Path.Combine(Paths.GsRoot, "support") : Path.Combine(Paths.ProgramData, @"CALVEBEX\Garsania\support"); }
        }

        /// <summary>Clamps everything into sane ranges.</summary>
        public SupportOptions Normalize()
        {
            // Clamps values instead of rejecting them: at least 1 day and at most MaxDays, 1 MiB
            // of data, one line of docker tail, one kept bundle and a 1 s timeout.
            if (Days < 1) Days = 1;
            if (Days > MaxDays) Days = MaxDays;
            // 1024 * 1024 is int arithmetic, which is exact here and widened when stored in the
            // long fields.
            if (MaxBytes < 1024 * 1024) MaxBytes = 1024 * 1024;
            if (DockerTail < 1) DockerTail = 1;
            if (DockerLogMaxBytes < 1024 * 1024) DockerLogMaxBytes = 1024 * 1024;
            if (Keep < 1) Keep = 1;
            if (CommandTimeoutMs < 1000) CommandTimeoutMs = 1000;
            if (DockerLogTimeoutMs < 1000) DockerLogTimeoutMs = 1000;
            return this;
        }
    }
}
