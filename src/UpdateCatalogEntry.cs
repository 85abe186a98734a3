using System;

namespace Garsania.Setup
{
    /// <summary>One module's entry in the release catalog: the tag per ring.</summary>
    public sealed class UpdateCatalogEntry
    {
        public string InternalName = "";
        public string ModuleType = "";
        public string GA = "";
        public string Beta = "";
        public string Alpha = "";

        /// <summary>The tag for a ring; Alpha falls back to Beta, Beta falls back to GA.</summary>
        public string For(string channel)
        {
            // A null channel counts as GA; an unknown name also falls through to GA.
            string c = (channel ?? "ga").ToLowerInvariant();
            if (c == "alpha" && Alpha.Length > 0) return Alpha;
            // Alpha with no tag of its own falls to Beta, and then to GA when Beta is empty too.
            if ((c == "alpha" || c == "beta") && Beta.Length > 0) return Beta;
            return GA;
        }
    }
}
