using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Garsania.Setup
{
    /// <summary>
    /// The single entry point of the update flow: resolving what to deploy,
    /// refusing what the host does not allow, and running the update.
    /// </summary>
    public static class UpdateFlow
    {
        public const int CancelledExit = 1223;

        public static UpdateOutcome Execute(UpdateOptions opt, IUpdateSink sink,
            ProcControl ctl, Logger log)
        {
            return Execute(opt, sink, ctl, log, Platform.IsLinux ? (IUpdateHost)new LinuxHost() : new SystemUpdateHost(), new WebUpdateHttp(), null);
        }

        /// <summary>Injects the host, the transport and a prior resolution.</summary>
        public static UpdateOutcome Execute(UpdateOptions opt, IUpdateSink sink,
            ProcControl ctl, Logger log, IUpdateHost host, IUpdateHttp http, UpdateResolution resolved)
        {
            // Null options, sink or logger fall back to defaults, so callers may pass null for any
            // of them.
            opt = opt ?? new UpdateOptions();
            if (log == null) log = new Logger(Paths.Log("update.log"), "iso", false);
            return new UpdateRun(opt, sink ?? new UpdateSinkBase(), ctl, log, host, http).Execute(resolved);
        }

        /// <summary>Resolve the plan against the stack installed in the configured folder.</summary>
        public static UpdateResolution Resolve(UpdateOptions opt, Logger log,
            IUpdateHost host, IUpdateHttp http, IUpdateSink sink)
        {
            InstalledStack inst = InstalledStack.Locate(opt.InstallFolder, host.WindowsBuild());
            return ResolveFor(inst, opt, log, host, http, sink);
        }

        /// <summary>
        /// Resolution against a stack already located. A plan the host refuses
        /// is thrown here, so every caller inherits the refusal.
        /// </summary>
        public static UpdateResolution ResolveFor(InstalledStack inst, UpdateOptions opt,
            Logger log, IUpdateHost host, IUpdateHttp http, IUpdateSink sink)
        {
            // The plan is fully resolved before the guard sees it, so refusal can depend on the
            // final plan.
            UpdateResolution res = ResolvePlan(inst, opt, log, host, http, sink);
            IPlanGuard guard = host as IPlanGuard;
            // A host that does not implement IPlanGuard refuses nothing.
            UpdateException refused = guard == null ? null : guard.Refuse(res.Plan);
            if (refused != null) throw refused;
            return res;
        }

        static UpdateResolution ResolvePlan(InstalledStack inst, UpdateOptions opt,
            Logger log, IUpdateHost host, IUpdateHttp http, IUpdateSink sink)
        {
            // A path that is empty or only whitespace means an online update.
            bool offline = !String.IsNullOrWhiteSpace(opt.PackagePath);
            UpdateResolver res = new UpdateResolver(new UpdateCatalog(http), log) { Pins = PinSet.Open(opt.Pins) };

            // This check runs before the package is inspected, so bad arguments fail without
            // reading the file.
            if (offline && opt.Target != null)
                throw new UpdateException(UpdateErrors.BadArguments,
                    "A package updates everything it carries; it cannot be combined with one service or a pin.",
                    null, null, null);

            if (offline)
            {
                UpdateResolver.CheckOfflineSupported(inst, host.WindowsBuild());

                UpdatePackageInfo pkg = UpdatePackageInfo.Inspect(
                    opt.PackagePath.Trim().Trim('"'),
                    delegate(long pos, long total, string name)
                    {
                        // The sink may be null here, since this path does not substitute a default
                        // as Execute does.
                        if (sink != null) sink.FilesProgress(OfflineProgress.Bytes(pos, total,
                            "Reading " + System.IO.Path.GetFileName(name)));
                    }, null);
                return res.ResolveOffline(inst, pkg);
            }
            // A target wins over Version, which is only used for a full online update.
            if (opt.Target != null) return res.ResolveTargeted(inst, opt.Channel, opt.Target);
            return res.ResolveOnline(inst, opt.Channel, opt.Version);
        }

        /// <summary>
        /// The catalog as a listing for the installed stack and channel;
        /// <paramref name="verifyImages"/> asks the resolver to verify the images.
        /// </summary>
        public static UpdateListing List(UpdateOptions opt, Logger log, IUpdateHost host,
            IUpdateHttp http, bool verifyImages)
        {
            InstalledStack inst = InstalledStack.Locate(opt.InstallFolder, host.WindowsBuild());
            return new UpdateResolver(new UpdateCatalog(http), log)
                { Pins = PinSet.Open(opt.Pins) }.List(inst, opt.Channel, verifyImages);
        }

        /// <summary>
        /// Running containers, one <c>Name|Image|State|Labels</c> line each,
        /// paired with the compose service read from the labels when present.
        /// Lines with fewer than three fields are skipped.
        /// </summary>
        public static List<RunningContainer> ParseContainers(IEnumerable<string> lines)
        {
            List<RunningContainer> out_ = new List<RunningContainer>();
            foreach (string raw in lines ?? new string[0])
            {
                // The limit of four keeps pipes inside the labels in the fourth field.
                string[] f = (raw ?? "").Split(new char[] { '|' }, 4);
                if (f.Length < 3) continue;
                RunningContainer row = new RunningContainer
                    { Name = f[0].Trim(), Image = f[1].Trim(), State = f[2].Trim().ToLowerInvariant() };
                if (f.Length > 3)
                {
                    string service = ComposeLabels.Service(f[3]);
                    // An empty service name leaves Service at its default instead of setting it to
                    // an empty string.
                    if (service.Length > 0) row.Service = service;
                }
                out_.Add(row);
            }
            return out_;
        }

        /// <summary>
        /// Running containers with their health, taken from the status field,
        /// so an unhealthy container can be told apart from one that is merely up.
        /// </summary>
        public static List<RunningContainer> ParseContainersWithStatus(IEnumerable<string> lines)
        {
            List<RunningContainer> out_ = new List<RunningContainer>();
            foreach (string raw in lines ?? new string[0])
            {
                // Name|Image|State|Status, optionally followed by Id and Labels.
                // With five fields the last one is the Id only when it looks like
                // a hex container id; otherwise it is the labels.
                string[] f = (raw ?? "").Split(new char[] { '|' }, 6);
                if (f.Length < 4) continue;
                RunningContainer c = new RunningContainer
                    { Name = f[0].Trim(), Image = f[1].Trim(),
                      State = f[2].Trim().ToLowerInvariant(), Health = HealthOf(f[3]) };
                // With six fields the fifth is always the Id. With exactly five it is taken as the
                // Id only when it is 12 to 64 lowercase hex characters, so "web|img|running|Up
                // 2m|3f2a9c1b7d4e" gets an Id and "web|img|running|Up 2m|a=b" is read as labels.
                // An uppercase hex id counts as labels.
                bool idLabeled = f.Length > 5 || (f.Length == 5
                    && System.Text.RegularExpressions.Regex.IsMatch(f[4].Trim(), "^[0-9a-f]{12,64}$"));
                if (idLabeled) c.Id = f[4].Trim();
                string service = f.Length > 5 ? f[5]
                    : (f.Length == 5 && !idLabeled) ? f[4] : "";
                if (service.Length > 0)
                {
                    string svc = ComposeLabels.Service(service);
                    if (svc.Length > 0) c.Service = svc;
                }

                out_.Add(c);
            }
            return out_;
        }

        /// <summary>
        /// The health from a container's status text, such as
        /// <c>Up 3 minutes (unhealthy)</c>; empty when none is reported.
        /// </summary>
        public static string HealthOf(string status)
        {
            string s = (status ?? "").ToLowerInvariant();
            // The parentheses keep "(unhealthy)" from matching "(healthy)".
            if (s.Contains("(unhealthy)")) return "unhealthy";
            if (s.Contains("(health: starting)")) return "starting";
            if (s.Contains("(healthy)")) return "healthy";
            return "";
        }
    }
}
