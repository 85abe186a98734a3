/*
 * Installs or keeps the docker engine and installs docker-compose. InstallEngine picks a target
 * version, reads the installed one through a replaceable delegate, and either keeps it (rewriting
 * log settings and starting the service) or downloads the release archive. It then hands the
 * archive to InstallEngineFromZip, which extracts it and copies docker.exe and dockerd.exe with
 * hash checks into the docker folder and System32. That step also merges log settings into
 * daemon.json, registers the service when absent and starts it. An engine install failure is
 * logged, written as a status record and returned as 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;

namespace Garsania.Setup
{
    public static class Engine
    {
        /// <summary>
        /// Public and assignable, so the version check InstallEngine uses can be swapped without
        /// changing it; it returns "" unless both the CLI and the service exist.
        /// </summary>
        public static Func<string> InstalledVersionProbe = delegate
        {
            return Docker.EngineInstalled() ? Docker.InstalledEngineVersion() : "";
        };

        /// <summary>
        /// Also assignable; InstallEngine calls it instead of KeepInstalled directly, and any
        /// exception it throws becomes exit code 1.
        /// </summary>
        public static Action<Logger> KeepInstalledAction = KeepInstalled;

        // Never replace a newer installed engine.
        public static bool ShouldKeepInstalled(string installed, string target, int build)
        {
            int[] inst = Docker.ParseVersion(installed);
            int[] targ = Docker.ParseVersion(target);
            // An unreadable version on either side means replace, so a failed probe ("") always
            // leads to a fresh install.
            if (inst == null || targ == null) return false;
            // On pre-20348 builds an installed 29.x engine is replaced even though it is newer,
            // e.g. installed 29.3.0, target 28.5.2 on build 17763 gives false.
            if (build > 0 && build < 20348 && inst[0] >= 29) return false;
            // Keeps equal or newer, e.g. installed 29.3.0 against target 29.2.1 on build 20348
            // gives true.
            return Docker.CompareVersions(installed, target) >= 0;
        }

        // install-docker-engine.ps1.
        public static int InstallEngine(string installFolder, string version, Logger log)
        {
            installFolder = Paths.NormalizeFolder(installFolder);
            if (string.IsNullOrEmpty(version)) version = Docker.VersionFor(Os.Build());
            string installed = "";
            // A throwing probe is logged and treated as nothing installed, which leads to a fresh
            // install.
            try { installed = InstalledVersionProbe() ?? ""; }
            catch (Exception e) { log.Write("could not read the installed Docker engine version: " + e.Message); }
            if (ShouldKeepInstalled(installed, version, Os.Build()))
            {
                log.Write("Docker engine " + installed + " is already installed (this setup carries " + version + "); keeping it: no download, the docker service is not stopped.");
                try { KeepInstalledAction(log); return 0; }
                catch (Exception e)
                {
                    log.Write("ERROR: " + e.Message);
                    return 1;
                }
            }
            if (installed.Length > 0) log.Write("Docker engine " + installed + " is installed; replacing it with " + version + ".");
            string zip = Path.Combine(installFolder, "docker.zip");
            // A non-zero download result is returned unchanged, before anything is extracted or
            // the service is touched.
            int rc = Download.Run(Docker.ZipUrl(version), zip, "DOCKER_INSTALL_FAILED", "", "download-docker", "phase2", 1, log);
            if (rc != 0) return rc;
            try
            {
                InstallEngineFromZip(zip, installFolder, version, log);
                // The ~395 MB archive goes only after the whole engine install path
                // succeeded; until then it is the resume-decides sentinel.
                try { File.Delete(zip); } catch { }
                return 0;
            }
            catch (Exception e)
            {
                log.Write("ERROR: " + e.Message);
                try
                {
                    StatusArgs args = new StatusArgs {
                        Phase = "phase2", Step = "install-docker", Result = "Failed", LastExitCode = 1,
                        Message = "Docker engine install failed: " + e.Message,
                        Logs = Status.Logs("engine", log.FilePath),
                        ErrorCode = "GS-RUN-012", ErrorName = "DOCKER_INSTALL_FAILED",
                        Hint = "See " + log.FilePath + ". If an antivirus is installed, exclude C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe."
                    };
                    // Status writing is best effort: any exception here is swallowed so the
                    // original failure still returns 1.
                    Download.ResumeDecides(args);
                    Status.Write(args);
                }
                catch { }
                return 1;
            }
        }

        public static void InstallEngineFromZip(string zip, string extractRoot, string version, Logger log)
        {
            // The archive unpacks into a docker subfolder. Removing the old one first keeps stale
            // files from a previous extract out of the copies. A failed removal is only logged,
            // and extraction then overwrites what it can.
            string inner = Path.Combine(extractRoot, "docker");
            if (Directory.Exists(inner))
            {
                try { Directory.Delete(inner, true); }
                catch (Exception e) { log.Write("could not remove the old docker folder: " + e.Message); }
            }
            log.Write("Extracting " + zip + " to " + extractRoot);
            ZipUtil.ExtractOverwrite(zip, extractRoot);
            Directory.CreateDirectory(Paths.DockerDir);
            // Each binary lands both in the docker folder and in System32, matching the two places
            // Docker.Exe searches.
            CopyBinary(Path.Combine(inner, "docker.exe"), new[] {
                Path.Combine(Paths.DockerDir, "docker.exe"), Path.Combine(Paths.System32, "docker.exe") }, log);
            CopyBinary(Path.Combine(inner, "dockerd.exe"), new[] {
                Path.Combine(Paths.DockerDir, "dockerd.exe"), Path.Combine(Paths.System32, "dockerd.exe") }, log);
            // Logging is configured before registration and start, so a newly started service sees
            // the merged daemon.json.
            ConfigureLogging(log);
            if (!Docker.ServiceExists())
            {
                log.Write("Registering the docker service (dockerd --register-service)");
                // Registration runs only when no docker service exists. A non-zero exit throws,
                // which InstallEngine turns into a status failure and exit code 1.
                ProcResult r = Proc.Run(Path.Combine(Paths.DockerDir, "dockerd.exe"), "--register-service",
                    120000, log, "dockerd", false, null, null, null, null);
                if (r.ExitCode != 0) throw new InvalidOperationException("dockerd --register-service exited " + r.ExitCode);
            }
            StartService(log);
            log.Write("Docker engine " + version + " installed and running.");
        }

        // ensure-docker-service-running / configure-docker-logging.
        public static void KeepInstalled(Logger log)
        {
            // Used on the keep path; unlike InstallEngineFromZip it does not register the service,
            // so StartService throws if none exists.
            ConfigureLogging(log);
            StartService(log);
        }

        // copy-docker-compose: a bundled docker-compose.exe in the bin folder.
        public static void InstallComposeFrom(string source, Logger log)
        {
            Directory.CreateDirectory(Paths.DockerDir);
            string target = Path.Combine(Paths.DockerDir, "docker-compose.exe");
            // Exceptions from either copy propagate to the caller. System32 gets its copy from the
            // docker-folder file, not from source.
            File.Copy(source, target, true);
            File.Copy(target, Path.Combine(Paths.System32, "docker-compose.exe"), true);
            log.Write("docker-compose.exe copied to " + Paths.DockerDir + " and " + Paths.System32);
        }

        public static int InstallCompose(Logger log)
        {
            Directory.CreateDirectory(Paths.DockerDir);
            string target = Path.Combine(Paths.DockerDir, "docker-compose.exe");
            // Downloads straight into the docker folder, so a failed copy to System32 still leaves
            // a usable file there.
            int rc = Download.Run(Docker.ComposeUrl, target, "COMPOSE_DOWNLOAD_FAILED", "", "download-compose", "phase2", 1, log);
            if (rc != 0) return rc;
            try { File.Copy(target, Path.Combine(Paths.System32, "docker-compose.exe"), true); log.Write("docker-compose.exe copied to " + Paths.System32); return 0; }
            catch (Exception e) { log.Write("ERROR copying docker-compose.exe: " + e.Message); return 1; }
        }

        private static string Sha256(string f)
        {
            // BitConverter produces uppercase hex, and source and targets both go through this
            // method, so equal files give equal strings.
            using (FileStream s = File.OpenRead(f))
            using (HashAlgorithm h = Sha256Hash.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "");
        }

        // A busy target stops the docker service for the copy; it is restarted afterwards.
        public static void CopyBinary(string source, string[] targets, Logger log)
        {
            // The source hash is taken once and compared against every target before and after
            // copying.
            if (!File.Exists(source)) throw new FileNotFoundException("not found: " + source);
            string hash = Sha256(source);
            bool serviceStopped = false;
            try
            {
                foreach (string target in targets)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An identical target is skipped without stopping the service.
                    if (File.Exists(target) && Sha256(target) == hash) { log.Write("[copy-docker-binary] " + target + " is already up to date"); continue; }
                    try { File.Copy(source, target, true); }
                    catch (IOException) when (Docker.ServiceRunning())
                    {
                        log.Write("[copy-docker-binary] " + target + " is in use; stopping the docker service");
                        using (var sc = new ServiceController("docker"))
                        { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120)); }
                        // Once stopped, the service stays stopped for the remaining targets and is
                        // restarted only in the finally block.
                        serviceStopped = true;
                        File.Copy(source, target, true);
                    }
                    if (Sha256(target) != hash) throw new IOException("hash mismatch after copying to " + target);
                    log.Write("[copy-docker-binary] " + source + " -> " + target);
                }
            }
            finally
            {
                if (serviceStopped)
                {
                    // Restarts only a service this call stopped, without waiting for Running; a
                    // failed restart is logged, not thrown.
                    try { using (var sc = new ServiceController("docker")) sc.Start(); }
                    catch (Exception e) { log.Write("[copy-docker-binary] restart failed: " + e.Message); }
                }
            }
        }

        // configure-docker-logging.ps1: merge the three log keys into daemon.json
        // (PowerShell ConvertFrom-Json on an empty file = no object = start a
        // fresh config) and rewrite it UTF-8 without BOM.
        public static void ConfigureLogging(Logger log)
        {
            string configDir = Path.Combine(Paths.ProgramData, @"docker\config");
            Directory.CreateDirectory(configDir);
            string daemon = Path.Combine(configDir, "daemon.json");
            JObj cfg = null;
            if (File.Exists(daemon))
            {
                // The previous file is kept as daemon.json.backup, overwriting any earlier backup.
                File.Copy(daemon, daemon + ".backup", true);
                // Unparsable content, or a null result from the parser, is replaced by an empty
                // object. Parsed keys such as data-root, which Docker.DataRoot reads, survive the
                // merge.
                try { cfg = Json.ParseObject(File.ReadAllText(daemon)); } catch { cfg = null; }
            }
            if (cfg == null) cfg = new JObj();
            cfg["log-driver"] = "json-file";
            JObj opts = new JObj();
            opts["mode"] = "non-blocking";
            opts["max-buffer-size"] = "4m";
            opts["max-size"] = "100m";
            opts["max-file"] = "10";
            // log-opts is replaced as a whole, so any other options previously under it are
            // dropped; all values are written as strings.
            cfg["log-opts"] = opts;
            File.WriteAllText(daemon, Json.Serialize(cfg, true), new UTF8Encoding(false));
            log.Write("daemon.json written: " + Json.Serialize(cfg, false));
        }

        public static void StartService(Logger log)
        {
            // Constructing the controller or reading Status throws if no docker service is
            // registered.
            using (var sc = new ServiceController("docker"))
            {
                if (sc.Status == ServiceControllerStatus.Running) { log.Write("docker service already running"); return; }
                // ServiceController.Start() throws InvalidOperationException while
                // the service is in StartPending ("cannot be started in the current
                // state"); dockerd service registration puts it there for moments
                // on every install. Start only a Stopped service, then WaitForStatus
                // absorbs the StartPending window PowerShell's Start-Service waited out.
                if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                // Throws a timeout exception if the service is not Running within 120 s, which
                // InstallEngine reports as a failed install.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
                log.Write("docker service running");
            }
        }
    }
}
