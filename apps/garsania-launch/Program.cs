using System;
using System.Threading;
using System.Windows.Forms;
using Garsania.Setup.Gui;

namespace Garsania.Setup
{
    /// <summary>
    /// garsania-launch.exe, the launch window: `user-launch` starts the platform after the install,
    /// `--offline [package] [kit]` opens the offline install window. The exit code is the window's.
    /// </summary>
    public static class LaunchProgram
    {
        public const string Usage = "Usage: garsania-launch user-launch\r\n       garsania-launch --offline [package.tar.gz] [kit.zip]";

        [STAThread]
        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode != "user-launch" && (mode != "--offline" || args.Length > 3))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // One launch window per session; a second one has nothing to do.
            bool owned;
            using (Mutex single = UserLaunch.AcquireSingleInstance(out owned))
            {
                if (!owned) return 0;
                try
                {
                    OfflineOptions offline = mode != "--offline" ? null : new OfflineOptions
                    {
                        Gui = true,
                        PackagePath = args.Length > 1 ? args[1] : "",
                        KitFile = args.Length > 2 ? args[2] : "",
                    };
                    // An error on the window's thread ends in the window's failure view, not in a crash dialog.
                    LaunchForm form = null;
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    Application.ThreadException += (s, e) => { if (form != null) form.ShowCrash(e.Exception); };
                    form = new LaunchForm(false, null, offline);
                    if (offline != null) form.AdminNeeded = !ControlElevation.IsElevated();
                    Application.Run(form);
                    return form.ExitCode;
                }
                finally
                {
                    try { single.ReleaseMutex(); } catch { }
                }
            }
        }
    }
}
