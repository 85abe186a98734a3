using System;
using System.Diagnostics;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>garsania.com: the console front. No arguments starts the window exe beside it; a command runs here once elevation is checked.</summary>
    public static class ControlConsoleProgram
    {
        public static int Main(string[] args)
        {
            string exeFolder = Path.GetDirectoryName(typeof(ControlConsoleProgram).Assembly.Location);
            return ControlConsole.Run(args, exeFolder, ControlElevation.IsElevated, StartWindow, Console.Error, ControlCli.RunConsole);
        }

        /// <summary>Starts garsania.exe without waiting for it; the console returns at once.</summary>
        private static void StartWindow(string windowExe)
        {
            var psi = new ProcessStartInfo(windowExe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(windowExe) };
            using (Process.Start(psi)) { }
        }
    }
}
