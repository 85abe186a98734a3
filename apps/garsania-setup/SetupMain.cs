using System;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>
    /// garsania-setup.exe: the installer's entry points, one verb each. The exit code is the
    /// entry's own; no verb or an unknown one prints the usage and exits 2.
    /// </summary>
    public static class SetupMain
    {
        const string Usage =
@"garsania-setup.exe <verb> [arguments]

  launch [<install folder>]                      start the platform (docker-compose pull/up) in this console
  user-launch [--wait]                           the user-session launch; --wait keeps the window open
  offline-install <package> <kit> [<folder>]     install from the offline package and the kit file
  resume                                         the resume task's run (phase 2 after the reboot, then the launch)
  preflight [<folder>] [--kit <id>] [--context <c>]
                                                 the preflight report (context report, msi, phase2 or ui)
  download-kit <kit ID> [<install folder>]       phase 1: download the kit to <folder>\garsania-kit.zip
  extract-kit [<install folder>] [<kit ID>]      phase 1: unpack garsania-kit.zip in the install folder
  install-containers                             phase 1: enable the Windows Containers feature
  install-docker [<install folder>] [<version>]  phase 2: download and install the Docker engine
  download-compose                               phase 2: download and install docker-compose.exe
  disk-check-task [<install folder>] [--remove]  register (or remove) the hourly disk check task";

        public static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            Func<int, string> arg = i => args.Length > i ? args[i] : "";
            try
            {
                switch (verb)
                {
                    case "launch": return Launch.Run(arg(1), true, null);
                    case "user-launch": return UserLaunch.Run(Array.IndexOf(args, "--wait") > 0);
                    case "offline-install":
                        if (args.Length < 3) break;
                        return OfflineFlow.RunConsole(args[1], args[2], arg(3));
                    case "resume": return new Resume().Run();
                    case "preflight": return PreflightReport(args);
                    case "download-kit":
                        if (args.Length < 2) break;
                        return Download.Run(Download.KitUrl(args[1]), Path.Combine(Paths.NormalizeFolder(arg(2)), "garsania-kit.zip"),
                            "KIT_DOWNLOAD_FAILED", Text.NormalizeKitId(args[1]), "download-kit", "phase1", 1, null);
                    case "extract-kit": return Kit.Extract(arg(1), arg(2));
                    case "install-containers": return Containers.Install();
                    case "install-docker": return Engine.InstallEngine(arg(1), arg(2), new Logger(Paths.Log("install-docker.log"), "ps", false));
                    case "download-compose": return Engine.InstallCompose(new Logger(Paths.Log("download-compose.log"), "ps", false));
                    case "disk-check-task": return DiskCheckTask.Cmd(args.Length > 1 && args[1] != "--remove" ? args[1] : "", Array.IndexOf(args, "--remove") > 0);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("garsania-setup " + verb + ": unexpected error: " + ex);
                return 90;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // FactsProbe.Gather, Preflight.Run and MakeReport; the report goes to logs\preflight-<context>.json
        // and its block and warn lines to the console. The exit code is the report's (0, or 100 + the check).
        static int PreflightReport(string[] args)
        {
            string folder = "", kit = null, context = "report";
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--kit" && i + 1 < args.Length) kit = args[++i];
                else if (args[i] == "--context" && i + 1 < args.Length) context = args[++i];
                else folder = args[i];
            }
            Paths.EnsureDirs();
            var checks = Preflight.Run(FactsProbe.Gather(Paths.NormalizeFolder(folder), context, false, kit), context,
                Preflight.AcceptList(Environment.GetEnvironmentVariable("GARSANIA_ACCEPT")));
            Report r = Preflight.MakeReport(checks, context);
            string json = Paths.Log("preflight-" + context + ".json");
            JsonFile.WriteAtomic(json, r.ToJson());
            foreach (string l in Preflight.FormatLines(checks)) Console.WriteLine(l);
            Console.WriteLine("Preflight " + r.Result + (r.Result == "block" ? " (" + r.ErrorCode + " " + r.ErrorName + ")" : "") + ". Report: " + json);
            return r.ExitCode;
        }
    }
}
