/*
 * Repairs the stack's ports in a fixed order and reports what it did. PortRepair.Run measures the
 * ports, turns disabled Docker container firewall rules on again, recreates the affected compose
 * services when ports do not answer or container rules are missing, and restarts Docker's
 * networking around a stop and start of Garsania when ports still do not answer, then measures
 * once more. Every side effect goes through IPortRepairHost; SystemPortRepairHost implements it
 * with netsh, docker-compose and the Windows service controller. The report r is replaced after
 * each action, so later decisions see the state that action left, and the result is a
 * PortFixOutcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Garsania.Setup
{
    /// <summary>
    /// Turns Docker's Windows Firewall rules for its containers on again through netsh.
    /// </summary>
    public static class ContainerRules
    {
        /// <summary>
        /// A full path under System32, so the rule change does not depend on which netsh the search
        /// path finds first.
        /// </summary>
        public static string Netsh
        {
            get { return Path.Combine(Paths.System32, "netsh.exe"); }
        }

        /// <summary>
        /// The rule's display name is quoted, because it may contain spaces.
        /// </summary>
        public static string EnableArguments(string displayName)
        {
            // Double quotes are removed before the name is quoted, so the name cannot close the
            // quoted argument early; dir=in limits the change to inbound rules. Example: Docker
            // "web" becomes name="Docker web".
            return "advfirewall firewall set rule name=\"" + displayName.Replace("\"", "") + "\" dir=in new enable=yes";
        }

        /// <summary>First failing exit code (0 when all succeeded), logging each rule.</summary>
        public static int Enable(
            IEnumerable<string> names,
            Logger log,
            Func<string, string, ProcResult> run = null
        )
        {
            // Tests pass run to replace the process call; without it each rule is changed by
            // running netsh through Proc.Run.
            Func<string, string, ProcResult> exec =
                run
                ?? ((exe, args) => Proc.Run(exe, args, 60000, null, "native", false, null, null, null, null));
            int first = 0;
            // Duplicate names run once, every rule is tried even after a failure, and only the
            // first non-zero exit code is kept, so later failures show only in the log. Example:
            // exits 0, 1, 2 return 1.
            foreach (string name in names.Distinct())
            {
                ProcResult r = exec(Netsh, EnableArguments(name));
                if (log != null)
                {
                    log.Write("netsh " + EnableArguments(name) + " -> " + r.ExitCode);
                }
                if (r.ExitCode != 0 && first == 0)
                {
                    first = r.ExitCode;
                }
            }
            return first;
        }
    }

    /// <summary>
    /// What the port repair did and what it left: the measurements before and after, and
    /// the lines describing each.
    /// </summary>
    public sealed class PortFixOutcome
    {
        public PortReport Before;
        public PortReport After;
        public List<string> Done = new List<string>();
        public List<string> Left = new List<string>();
        /// <summary>
        /// Success depends only on the final measurement, not on whether each step worked; with no
        /// After report the outcome is not Ok and ExitCode becomes ProblemExit.
        /// </summary>
        public bool Ok
        {
            get { return After != null && !After.Low; }
        }
        public int ExitCode
        {
            get { return Ok ? 0 : PortRepair.ProblemExit; }
        }
    }

    /// <summary>Decisions for the repair, kept free of WMI and services so they are testable.</summary>
    public static class PortRepair
    {
        public const int ProblemExit = 5;


        /// <summary>
        /// True when any port's verdict points at absent or switched-off container rules, or when
        /// the report lists containers without rules or disabled rules; Run uses it to decide
        /// whether suspected security software, rather than Docker's rules, explains the failure.
        /// </summary>
        static bool RulesMissingOrDisabled(PortReport r)
        {
            return r.Ports.Any(p =>
                p.Firewall == FwVerdict.NoContainerRules || p.Firewall == FwVerdict.ContainerRulesOff
            )
                || r.ContainersWithoutRules.Count > 0
                || r.DisabledContainerRules.Count > 0;
        }

        public static PortFixOutcome Run(
            IPortHost probe,
            IPortRepairHost fix,
            string folder,
            Logger log,
            Action<int> sleep,
            Action<PortFixStep, StepState, string> step = null,
            int waitSeconds = 90
        )
        {
            // A do-nothing callback when none is given, so every step below can report without a
            // null check.
            step = step ?? ((s, st, d) => { });
            var outcome = new PortFixOutcome();
            try
            {
                outcome.Before = PortHealth.Measure(probe, folder);
                PortReport r = outcome.Before;
                if (log != null)
                {
                    log.Write("ports before the fix: " + r.Summary);
                }

                // Disabled container rules are switched on first, and r is then replaced by a
                // fresh WaitReachable measurement, so the decisions below see the ports after the
                // rule change rather than before it.
                if (r.DisabledContainerRules.Count > 0)
                {
                    step(PortFixStep.Firewall, StepState.Running,
                         r.DisabledContainerRules.Count + " rule" + (r.DisabledContainerRules.Count == 1 ? "" : "s"));
                    int code = fix.EnableContainerRules(r.DisabledContainerRules, log);
                    if (code == 0)
                    {
                        outcome.Done.Add(
                            "Turned Docker's Windows Firewall rules for its containers on again ("
                                + r.DisabledContainerRules.Count
                                + ")."
                        );
                        step(PortFixStep.Firewall, StepState.Done, "");
                    }
                    else
                    {
                        outcome.Left.Add("Docker's Windows Firewall rules could not be turned on (netsh exit " + code + ").");
                        step(PortFixStep.Firewall, StepState.Failed, "netsh exit " + code);
                    }
                    r = PortHealth.WaitReachable(probe, folder, 15, sleep);
                }
                else
                {
                    // Rules decided by a Block rule or Group Policy are not changed by this step;
                    // the detail text tells which of the two cases applied.
                    step(PortFixStep.Firewall, StepState.Skipped,
                         r.Ports.Any(p => p.Firewall == FwVerdict.BlockedByRule || p.Firewall == FwVerdict.GroupPolicyOnly)
                            ? "a Block rule or Group Policy decides: not changed"
                            : "nothing to change");
                }

                // firewallDecides marks a cause outside Docker's own rules: a Block rule, Group
                // Policy, or all inbound traffic blocked. Suspected security software also counts
                // when the container rules are neither missing nor disabled.
                bool firewallDecides = r.Ports.Any(p =>
                    p.Firewall == FwVerdict.BlockedByRule
                    || p.Firewall == FwVerdict.GroupPolicyOnly
                    || p.Firewall == FwVerdict.AllInboundBlocked
                );
                if (r.SecuritySuspected && !RulesMissingOrDisabled(r))
                {
                    firewallDecides = true;
                }
                bool missingRules = r.Ports.Any(p =>
                    p.Firewall == FwVerdict.NoContainerRules || p.Firewall == FwVerdict.ContainerRulesOff
                ) || r.ContainersWithoutRules.Count > 0;
                // Recreating is wanted when a port does not answer or container rules are missing;
                // whenever firewallDecides is set, both the Recreate and Network steps are
                // reported as skipped instead.
                bool recreate = r.HasUnreachable || missingRules;

                if (recreate && !firewallDecides)
                {
                    // ControlPaths is asked first, then InstalledStack; when neither finds a
                    // compose file the code becomes -1 and no process runs, so the step is
                    // reported as failed.
                    string composeFile =
                        ControlPaths.FindCompose(folder) ?? InstalledStack.FindCompose(folder);
                    // Services come from the unreachable ports when there are any, otherwise from
                    // the blocked ports, plus the containers without rules; empty names are
                    // dropped and duplicates removed. Example: unreachable ports of web and web
                    // plus a rule-less db give web, db.
                    var services = (r.HasUnreachable ? r.Unreachable : r.Blocked).Select(p => p.Service)
                    .Concat(r.ContainersWithoutRules)
                    .Where(s => s.Length > 0)
                    .Distinct()
                    .ToList();
                    step(PortFixStep.Recreate, StepState.Running, string.Join(", ", services.ToArray()));
                    int code = composeFile == null
                        ? -1
                        : fix.Recreate(composeFile, services, log);
                    if (code == 0)
                    {
                        // The wait is capped at 60 even when waitSeconds is larger, and the
                        // recreate counts as done only when no port is left unreachable or
                        // blocked.
                        r = PortHealth.WaitReachable(probe, folder, Math.Min(waitSeconds, 60), sleep);
                        bool ok = !r.HasUnreachable && !r.HasBlocked;
                        step(PortFixStep.Recreate, ok ? StepState.Done : StepState.Failed, ok ? "" : "still not answering");
                        if (ok)
                        {
                            outcome.Done.Add(
                                "Recreated " + string.Join(", ", services.ToArray())
                                + ": Docker set up their network and Windows Firewall rules again, the ports answer."
                            );
                        }
                    }
                    else
                    {
                        step(PortFixStep.Recreate, StepState.Failed, "docker-compose exit " + code);
                    }

                    // Networking is restarted only when ports still do not answer and none is
                    // blocked; with security software suspected the step is skipped, as its detail
                    // text says.
                    if (r.HasUnreachable && !r.HasBlocked && r.SecuritySuspected)
                    {
                        step(PortFixStep.Network, StepState.Skipped, r.SecurityProductsText + " is the likely cause: restarting Docker does not help");
                    }
                    else if (r.HasUnreachable && !r.HasBlocked)
                    {
                        step(PortFixStep.Network, StepState.Running, "");
                        // Garsania must stop before Docker's networking restarts; if stopping
                        // fails nothing else is touched.
                        ControlOutcome stop = fix.Stop(folder);
                        // When stopping fails, Docker and hns are left alone and Start is not
                        // called.
                        if (!stop.Ok)
                        {
                            outcome.Left.Add("Garsania could not be stopped to restart Docker's networking: " + stop.Message);
                            step(PortFixStep.Network, StepState.Failed, "stop failed");
                        }
                        else
                        {
                            // The networking result only changes the wording of the Done line
                            // below; Garsania is started again whether or not the restart worked.
                            bool networking = fix.RestartNetworking(log);
                            ControlOutcome start = fix.Start(folder);
                            if (!start.Ok)
                            {
                                outcome.Left.Add("Garsania did not start again after Docker's networking was restarted: " + start.Message);
                                step(PortFixStep.Network, StepState.Failed, "start failed");
                            }
                            else
                            {
                                r = PortHealth.WaitReachable(probe, folder, waitSeconds, sleep);
                                step(PortFixStep.Network, r.HasUnreachable ? StepState.Failed : StepState.Done,
                                     r.HasUnreachable ? "still not answering" : "");
                                if (!r.HasUnreachable)
                                {
                                    outcome.Done.Add(
                                        "Restarted Docker's networking"
                                        + (networking ? "" : " (Docker only: the hns service could not be restarted)")
                                        + " and Garsania: the port answers again."
                                    );
                                }
                            }
                        }
                    }
                    else
                    {
                        step(PortFixStep.Network, StepState.Skipped, "not needed");
                    }
                }
                else
                {
                    step(PortFixStep.Recreate, StepState.Skipped,
                         firewallDecides ? "a Block rule or Group Policy decides" : "every port answers");
                    step(PortFixStep.Network, StepState.Skipped, "not needed");
                }

                step(PortFixStep.Check, StepState.Running, "");
                // The final report is a fresh measurement independent of r, and each problem kind
                // still present adds one Left line carrying its error code.
                outcome.After = PortHealth.Measure(probe, folder);
                if (outcome.After.HasUnreachable)
                {
                    outcome.Left.Add(outcome.After.UnreachableMessage + " " + ControlErrors.PortNotReachable.CodeLine + ".");
                }
                if (outcome.After.HasBlocked)
                {
                    outcome.Left.Add(outcome.After.BlockedMessage + " " + ControlErrors.PortBlockedByFirewall.CodeLine + ".");
                }
                if (outcome.After.SecuritySuspected)
                {
                    outcome.Left.Add(
                        outcome.After.SecurityMessage + " "
                            + ControlErrors.PortBlockedBySecuritySoftware.CodeLine + ". "
                            + outcome.After.SecurityFix
                    );
                }
                step(PortFixStep.Check, outcome.After.Low ? StepState.Failed : StepState.Done, outcome.After.Summary);
                if (log != null)
                {
                    log.Write("ports after the fix: " + outcome.After.Summary);
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Write("ports fix failed: " + ex);
                }
                outcome.Left.Add("The repair stopped: " + ex.Message);
                // After falls back to the last measurement, or to an empty PortReport when none
                // was taken, so Ok and ExitCode can be read after a failed repair.
                outcome.After = outcome.After ?? outcome.Before ?? new PortReport();
            }
            return outcome;
        }

        /// <summary>
        /// Listed in the order Run reports its steps: firewall rules, recreate, networking, final
        /// check.
        /// </summary>
        public static readonly string[] StepTitles = new[]
        {
            "Docker's Windows Firewall rules",
            "Recreating the containers Docker must set up again",
            "Restarting Docker networking",
            "Checking the ports again",
        };
    }

    /// <summary>The real host: the already-elevated application itself.</summary>
    public sealed class SystemPortRepairHost : IPortRepairHost
    {
        /// <summary>
        /// Runs docker-compose for Recreate and is handed to the stop and start operations.
        /// </summary>
        readonly IControlHost _host;
        readonly Logger _log;
        public SystemPortRepairHost(IControlHost host, Logger log)
        {
            _host = host;
            _log = log;
        }
        public int EnableContainerRules(IList<string> names, Logger log)
        {
            return ContainerRules.Enable(names, log);
        }
        /// <summary>
        /// Runs compose from the compose file's directory with BASE_PATH set to it;
        /// --force-recreate with --no-deps recreates only the listed services and leaves their
        /// dependencies as they are. Compose output lines are appended to the log, tagged out or
        /// err.
        /// </summary>
        public int Recreate(string composeFile, IEnumerable<string> services, Logger log)
        {
            string folder = Path.GetDirectoryName(composeFile);
            var args = new List<string> { "-f", composeFile, "up", "-d", "--force-recreate", "--no-deps" };
            args.AddRange(services);
            if (log != null)
            {
                log.Write("Running: docker-compose " + string.Join(" ", args.ToArray()));
            }
            ProcResult r = _host.Compose(args, folder, new Dictionary<string, string>
            {
                { "BASE_PATH", folder },
            }, (line, err) => { if (log != null) log.Append("    [compose " + (err ? "err" : "out") + "] " + line); }, new ProcControl());
            return r.ExitCode;
        }
        /// <summary>
        /// Returns false when Docker could not be stopped or started; it returns true only when hns
        /// was restarted as well, and a failed hns restart still lets Docker start again.
        /// </summary>
        public bool RestartNetworking(Logger log)
        {
            // Docker is stopped, hns restarted, then Docker started again.
            bool hns = true;
            try
            {
                Svc("docker", false, log);
                try
                {
                    Svc("hns", false, log);
                    Svc("hns", true, log);
                }
                catch (Exception ex)
                {
                    hns = false;
                    if (log != null)
                    {
                        log.Write("could not restart hns: " + ex.Message);
                    }
                }
                Svc("docker", true, log);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Write("could not restart Docker's networking: " + ex.Message);
                }
                return false;
            }
            return hns;
        }

        /// <summary>
        /// Start or Stop is issued only when the service is not already in, or moving toward, the
        /// target state, and a stopped service is left as it is; waits of up to 120 seconds that
        /// run out throw, and the exception reaches the catch blocks in RestartNetworking.
        /// </summary>
        static void Svc(string name, bool start, Logger log)
        {
            using (var sc = new ServiceController(name))
            {
                if (log != null)
                {
                    log.Write((start ? "Starting" : "Stopping") + " the " + name + " service (now " + sc.Status + ")");
                }
                if (start)
                {
                    if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                        sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
                }
                else if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    if (sc.Status != ServiceControllerStatus.StopPending)
                        sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
                }
            }
        }
        /// <summary>
        /// Stop and Start log through the logger given to the constructor, not a per-call one, and
        /// each uses a new ProcControl.
        /// </summary>
        public ControlOutcome Stop(string folder)
        {
            return ControlOps.Stop(new ControlRun { Folder = folder, Host = _host, Log = _log, Ctl = new ProcControl() });
        }
        public ControlOutcome Start(string folder)
        {
            return ControlOps.Start(new ControlRun { Folder = folder, Host = _host, Log = _log, Ctl = new ProcControl() });
        }
    }
}
