using System;
using System.IO;
using System.IO.Compression;

namespace Garsania.Setup
{
    // ================================ Zip ===================================
    // Extraction by hand: ExtractToDirectory fails on an existing entry ("already
    // exists"). Here every entry is written over the existing one. Entries outside
    // the target (zip-slip) are rejected with an error; for a valid archive this
    // changes nothing.

    public static class ZipUtil
    {
        public static void ExtractOverwrite(string zip, string dest)
        {
            using (var z = ZipFile.OpenRead(zip))
            {
                string baseDir = Path.GetFullPath(dest);
                // The trailing separator makes the prefix test exact, so a "dest2" folder does not
                // pass as being inside "dest".
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
                foreach (var e in z.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(baseDir, e.FullName));
                    // GetFullPath resolves "..", so an entry that climbs out of the target fails
                    // this test; entries taken before the bad one stay written.
                    if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("zip entry outside the target: " + e.FullName);
                    // An entry ending with a separator is a folder entry and has no content to
                    // write.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target, true); }
                }
            }
        }
    }
}
