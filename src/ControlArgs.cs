/*
 * Holds the outcome of reading command-line arguments, with Error for a failure message.
 */
using System.Collections.Generic;

namespace Garsania.Setup
{
    public sealed class ControlArgs
    {
        public ControlCommand Command;
        public string Folder = "";
        public bool Json;
        public bool Fix;
        public List<string> Rest = new List<string>();
        public string Error = "";
    }
}
