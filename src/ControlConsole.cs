/*
 * Console entry point that decides between the window and the headless commands. With no arguments
 * it starts garsania.exe from the exe folder through startWindow. Otherwise it parses the
 * arguments only to decide whether elevation is needed, and hands the original argv, not the
 * parsed result, to cli. Parse errors, help, version and read-only self-update runs skip the
 * elevation check so their output is shown.
 */
using System;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>The console front of garsania: no arguments opens the window, a command runs in the console once elevation is checked.</summary>
    public static class ControlConsole
    {
        public const string ComName = "garsania.com";

        public static string NotElevatedLine()
        {
            return "garsania: this command needs an elevated terminal. Open Command Prompt or PowerShell with Run as administrator and run it again. (" + ControlErrors.NotElevated.CodeLine + ")";
        }

        public static int Run(string[] argv, string exeFolder, Func<bool> isElevated, Action<string> startWindow, TextWriter err, Func<string[], string, int> cli)
        {
            argv = argv ?? new string[0];
            if (argv.Length == 0)
            {
                // The window executable must sit in the same folder as this console program.
                var windowExe = Path.Combine(exeFolder ?? "", "garsania.exe");
                if (!File.Exists(windowExe))
                {
                    err.WriteLine("garsania: " + windowExe + " was not found.");
                    return 1;
                }
                try
                {
                    startWindow(windowExe);
                    return 0;
                }
                catch (Exception e)
                {
                    err.WriteLine("garsania: could not open the window: " + e.Message);
                    return 1;
                }
            }

            var args = ControlArgsParser.Parse(argv);
            // Parse errors skip the check so cli can print the error and usage rather than an
            // elevation message.
            var needsNoElevation = args.Error.Length > 0
                                   || args.Command == ControlCommand.Help
                                   || args.Command == ControlCommand.Version
                                   || (args.Command == ControlCommand.SelfUpdate && SelfUpdateArgsParser.OnlyReads(args.Rest));
            if (!needsNoElevation && !isElevated())
            {
                err.WriteLine(NotElevatedLine());
                // Exits with NotElevated's own code, separate from the codes the commands return.
                return ControlErrors.NotElevated.Exit;
            }
            // The raw argv is passed on; cli parses it again.
            return cli(argv, exeFolder ?? "");
        }
    }
}
