using System;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>garsania.exe: a command runs headless in this console; no command is the window.</summary>
    public static class ControlProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string exeFolder = Path.GetDirectoryName(typeof(ControlProgram).Assembly.Location);
            // No arguments is the Control window; until the window is joined, ControlCli answers it
            // with the usage.
            return ControlCli.RunConsole(args, exeFolder);
        }
    }
}
