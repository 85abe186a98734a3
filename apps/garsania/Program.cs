using System;
using System.IO;
using System.Windows.Forms;
using Garsania.Setup.Gui;

namespace Garsania.Setup
{
    /// <summary>garsania.exe: a command runs headless in this console; no command is the window.</summary>
    public static class ControlProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string exeFolder = Path.GetDirectoryName(typeof(ControlProgram).Assembly.Location);
            if (args.Length == 0)
            {
                // The Control window, for the folder and with the host the commands use.
                var ctx = new ControlContext { ExeFolder = exeFolder ?? "" };
                if (Platform.IsLinux) new LinuxHost().Use(ctx);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ControlForm(false, null, ControlCli.ResolveFolder("", ctx), ctx.Host));
                return 0;
            }
            return ControlCli.RunConsole(args, exeFolder);
        }
    }
}
