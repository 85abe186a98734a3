using System.IO;

namespace Garsania.Setup
{
    /// <summary>One metadata command of the host files and details section (Windows or Linux).</summary>
    public sealed class SupportCmdSpec
    {
        public string Name = "";
        public string File = "";
        public string Args = "";
        public string WorkDir;
        public int TimeoutMs;
        public long MaxBytes;
        public bool Optional;
        /// <summary>
        /// With an empty entry the command runs but its output is written to no file of the bundle.
        /// </summary>
        public string Entry = "";    // bundle entry path; empty = no file
        public bool Redact = true;   // keep off for metadata that can never hold a secret
        /// <summary>What is reported when the command runs too long.
        /// Empty keeps the default note.</summary>
        public string TimeoutNote = "";
    }
}
