using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Garsania.Setup
{
    // Can the editors reach the address the published port uses. Asked through Windows rather than
    // through Core, because the thing that fails is what leaves the portal grey: 127.0.0.1 means the
    // server itself, so it does not exercise the host port binding at all, and when a firewall sits
    // between us and the container it is the firewall that must be asked, not Docker and not the container.
    public sealed class PortReport
    {
        public List<PortResult> Ports = new List<PortResult>();

        // The address the failing address is the failure of: this server's own outward facing address,
        // which is what the editors put in the editor URL and what a browser elsewhere on the network
        // uses. Empty when Windows did not find one to measure.
        public string HostIp = "";

        // Why no firewall verdict came back, for the message. Empty when one did.
        public string FirewallError = "";

        // What the eye needs: which firewall rules the answer turned on, and which containers' Docker
        // rules are gone. Garsania turns nothing on, so these say what is missing and expect an IT admin.
        public List<string> DisabledContainerRules = new List<string>();
        public List<string> ContainersWithoutRules = new List<string>();
        public List<string> ContainersRulesOff = new List<string>();
        public FwProfile ActiveProfile = FwProfile.None;
        public List<string> SecurityProducts = new List<string>();

        public bool BackendBlocked
        {
            get { return ContainersWithoutRules.Count > 0 || ContainersRulesOff.Count > 0; }
        }

        public bool ProxyRunning;

        // The host's own firewall does its job (every relevant profile allows in, or lets Docker's
        // container rules through), nothing blocks the port and the proxy cannot be asked: the usual
        // cause is software the server runs besides Windows Defender. Says what to ask for.
        public bool SecuritySuspected
        {
            get
            {
                // Software is suspected only when all of these hold: some is installed, a port
                // fails, no container rule is off or missing, and no firewall verdict on a failing
                // port explains the failure.
                return SecurityProducts.Count > 0 && HasUnreachable && !BackendBlocked
                    && Unreachable.All(p => !FirewallEval.Explains(p.Firewall));
            }
        }

        public string SecurityProductsText
        {
            get
            {
                return string.Join(", ", SecurityProducts.Select(x =>
                {
                    var i = x.IndexOf(" (");
                    // Keeps only the product's name before its " (" detail, so "A (x)" and "A (y)"
                    // collapse into "A" through Distinct. With i > 0 required, a string that
                    // starts with " (" is kept whole.
                    return i > 0 ? x.Substring(0, i) : x;
                }).Distinct().ToArray());
            }
        }

        public IEnumerable<PortResult> Unreachable { get { return Ports.Where(p => p.NotReachable || p.AddressOnlyFails); } }
        public IEnumerable<PortResult> Blocked { get { return Ports.Where(p => p.Blocked); } }
        public bool HasUnreachable { get { return Unreachable.Any(); } }
        public bool HasBlocked { get { return Blocked.Any() || BackendBlocked; } }

        public PortLevel Level
        {
            get
            {
                // Order matters. No ports gives Unknown before any problem is looked at, and a
                // problem wins over the not-running case.
                if (Ports.Count == 0) return PortLevel.Unknown;
                if (Ports.Any(p => p.Problem) || BackendBlocked) return PortLevel.Warning;
                // Closed firewall and Garsania not even up yet: not wrong, not established either.
                if (!ProxyRunning && FirewallError.Length > 0) return PortLevel.Unknown;
                return PortLevel.Ok;
            }
        }

        public bool Low { get { return Level == PortLevel.Warning; } }

        private bool Any(FwVerdict v) { return Ports.Any(p => p.Firewall == v); }

        // GS-CTL-010 can be fixed without admin rights, but only when a Windows Firewall rule is what
        // stops the local address. And only when that local block is what the missing address is the
        // sign of: when the addresses do not agree the Windows Firewall rules are not what Docker uses
        // to route the port, and enabling them does not make the address answer.
        // GS-CTL-011 has no fix at all: nothing of Windows' own refuses the connection, software the
        // server runs besides Windows does, and only that software's administrator can allow it through.
        public bool FirewallFixable { get { return Any(FwVerdict.ContainerRulesOff) || Any(FwVerdict.NoContainerRules) || BackendBlocked; } }
        public bool NetworkFixable
        {
            get
            {
                return HasUnreachable
                    && !Any(FwVerdict.BlockedByRule) && !Any(FwVerdict.GroupPolicyOnly) && !Any(FwVerdict.AllInboundBlocked)
                    && !SecuritySuspected;
            }
        }
        public bool Fixable { get { return FirewallFixable || NetworkFixable; } }

        private static string List(IEnumerable<PortResult> ps)
        {
            // Invariant culture keeps port numbers free of group separators, so 8443 never prints
            // as "8.443".
            return string.Join(", ", ps.Select(p => p.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }
        public string PortsText { get { return List(Ports); } }

        // The summary the portal shows. Port evidence leads the headline: container and network state
        // already have their own line (State / Health / Network), so this says only what is about the
        // ports, and what is about the ports is that they are open. when the proxy is running the local
        // connect succeeded, which doubles as an end to end check that Docker published the port; while
        // it is not running Docker trouble must not show as the portal being down (which is a Warning).
        public string Summary
        {
            get
            {
                if (Ports.Count == 0) return "no published port";

                var bits = new List<string>();
                if (HasUnreachable) bits.Add(List(Unreachable) + " not answering on this server");
                if (Blocked.Any()) bits.Add(List(Blocked) + " blocked by Windows Firewall");
                // A container can appear in both lists. Distinct names it once.
                if (BackendBlocked) bits.Add("Windows Firewall cuts off " + string.Join(", ", ContainersWithoutRules.Concat(ContainersRulesOff).Distinct().ToArray()));
                if (bits.Count > 0) return string.Join("; ", bits.ToArray());

                // With the proxy down, no connect was made. What is left to say depends only on
                // whether the firewall could be read.
                if (!ProxyRunning) return PortsText + (FirewallError.Length > 0 ? " (not checked: Garsania is not running)" : ": firewall open (answering is checked while Garsania runs)");

                return PortsText + (FirewallError.Length > 0 ? " answering (firewall not read)" : " open");
            }
        }

        // Said when the outside address does not answer. The cause depends on what else was checked:
        // when a rule blocks the port the address is the sign of that block, and the fix is the rule;
        // when only the address fails the cause is Docker's or the host's, and the fix is not a rule.
        public string UnreachableMessage
        {
            get
            {
                if (!HasUnreachable) return "";
                var gone = Ports.Where(p => p.NotReachable).ToList();
                var only = Ports.Where(p => p.AddressOnlyFails).ToList();
                var bits = new List<string>();
                var accepted = gone.Where(p => p.NoAnswer).ToList();
                // Ports that accepted a connection but sent no HTTP answer get their own sentence.
                // The rest of gone are those that refused outright.
                gone = gone.Where(p => !p.NoAnswer).ToList();
                if (accepted.Count > 0)
                    bits.Add("Port " + List(accepted) + " accepts connections but gives no answer within " + (PortHealth.HttpTimeoutMs / 1000) + " s"
                        + (BackendBlocked ? ": the proxy cannot reach the containers behind it (GS-CTL-010)." : ": the proxy cannot reach Core Hub."));
                if (gone.Count > 0)
                    bits.Add("Port " + List(gone) + " does not answer on this server (127.0.0.1"
                        + (HostIp.Length > 0 ? " and " + HostIp : "") + ") although " + string.Join(", ", gone.Select(p => p.Service).Distinct().ToArray())
                        + " is running"
                        + (HasBlocked ? ": Windows Firewall drops it (GS-CTL-010)."
                            : SecuritySuspected ? ": Windows Firewall lets it in, so " + SecurityProductsText + " probably drops it (GS-CTL-011)."
                            : ": Docker did not publish it, or something on this server drops it."));
                if (only.Count > 0)
                    bits.Add("Port " + List(only) + " answers on 127.0.0.1 but not on " + HostIp + ".");
                return string.Join(" ", bits.ToArray());
            }
        }

        // What the firewall in force turns on: names the rule (a real one by name, the missing ones by
        // what kind is missing) and the profile, so the fix is aimed at the right card.
        public string BlockedMessage
        {
            get
            {
                if (!HasBlocked) return "";
                var bits = new List<string>();
                // Every message names the one active profile. With None it is whatever ProfileText
                // gives for None.
                var p = FirewallEval.ProfileText(ActiveProfile);
                var rules = Ports.Where(x => x.Firewall == FwVerdict.BlockedByRule).ToList();
                var rulesOff = Ports.Where(x => x.Firewall == FwVerdict.ContainerRulesOff).ToList();
                var absent = Ports.Where(x => x.Firewall == FwVerdict.NoContainerRules).ToList();
                var policy = Ports.Where(x => x.Firewall == FwVerdict.GroupPolicyOnly).ToList();
                // Ports stopped by the same Block rule share one sentence, for example "rule 'X'
                // blocks port 443, 80".
                foreach (var g in rules.GroupBy(x => x.FirewallRule))
                    bits.Add("The Windows Firewall rule '" + g.Key + "' blocks port " + List(g) + ", for this server too.");
                if (rulesOff.Count > 0)
                    bits.Add("Docker's Windows Firewall rules for its containers (" + DisabledContainerRules.Count + " 'Compartment ...' rule" + (DisabledContainerRules.Count == 1 ? "" : "s")
                        + ") are turned off, so Windows Firewall drops port " + List(rulesOff) + " (" + p + " profile).");
                if (absent.Count > 0)
                    bits.Add("Docker's Windows Firewall rules for its containers ('Compartment ...') are missing, so Windows Firewall drops port " + List(absent) + " (" + p + " profile).");
                if (ContainersWithoutRules.Count > 0)
                    bits.Add("Docker's Windows Firewall rules are missing for " + string.Join(", ", ContainersWithoutRules.ToArray())
                        + ", so the proxy cannot reach " + (ContainersWithoutRules.Count == 1 ? "it" : "them") + ".");
                if (ContainersRulesOff.Count > 0)
                    bits.Add("Docker's Windows Firewall rules for " + string.Join(", ", ContainersRulesOff.ToArray())
                        + " are turned off, so the proxy cannot reach " + (ContainersRulesOff.Count == 1 ? "it" : "them") + ".");
                var allOff = Ports.Where(x => x.Firewall == FwVerdict.AllInboundBlocked).ToList();
                if (allOff.Count > 0)
                    bits.Add("Windows Firewall blocks all incoming connections on the " + p + " profile (\"Block all incoming connections, including those in the list of allowed apps\"), so it drops port " + List(allOff) + ".");
                if (policy.Count > 0)
                    bits.Add("Group Policy makes Windows Firewall ignore local rules on the " + p + " profile (\"Apply local firewall rules: No\"), Docker's rules for its containers included, so it drops port " + List(policy) + ".");
                return string.Join(" ", bits.ToArray());
            }
        }

        // What to do about the unreachable address. Decided the way the evidence goes, not by which port
        // in the list is looked at: a Windows Firewall rule that blocks this server is fixed where that
        // rule is, Docker's per-container rules where those are; what is left is the network.
        public string UnreachableFix
        {
            get
            {
                // When a firewall block is present it explains the failure, so its fix is given
                // instead of the software or network one.
                if (!HasBlocked)
                {
                    if (SecuritySuspected) return SecurityFix;
                    return ControlErrors.PortNotReachable.Hint;
                }
                return BlockedFix;
            }
        }

        public string SecurityMessage
        {
            get
            {
                if (!SecuritySuspected) return "";
                return "Probably blocked by " + SecurityProductsText + ": port " + List(Unreachable)
                    + " does not answer while Windows Firewall and Docker's rules let it in, and "
                    + SecurityProductsText + (SecurityProducts.Count == 1 ? " is" : " are") + " installed ("
                    + string.Join("; ", SecurityProducts.ToArray()) + ").";
            }
        }

        public string SecurityFix
        {
            get
            {
                return "Ask your security team to allow inbound traffic to Docker's containers on TCP "
                    + PortsText + " in the " + SecurityProductsText + " firewall policy (dockerd.exe and the Garsania containers)."
                    + " Garsania cannot change it, and restarting Docker does not help.";
            }
        }

        public string BlockedFix
        {
            get
            {
                // The most general block is answered first. A Group Policy that ignores local
                // rules makes every rule-level fix useless, and blocking all inbound overrides any
                // single rule.
                if (Any(FwVerdict.GroupPolicyOnly))
                    return "Ask the administrator of the Group Policy to set \"Apply local firewall rules\" to Yes for this server (Docker's rules for its containers are local rules)."
                        + " A rule for port 443 does not help: traffic to a container is judged by its own rules. Garsania cannot change Group Policy.";
                if (Any(FwVerdict.AllInboundBlocked))
                    return "Turn off \"Block all incoming connections\" for that profile (wf.msc > Windows Defender Firewall Properties, or the Group Policy that sets it). Garsania does not change firewall settings.";
                if (Any(FwVerdict.BlockedByRule))
                    return "Remove or turn off that Block rule (wf.msc, or the Group Policy that sets it), then check again. Garsania never removes a rule it did not create.";
                return ControlErrors.PortBlockedByFirewall.Hint;
            }
        }

        // One block for the install report and the chat message: every port with what was asked of it,
        // then each thing that stops it and what to do about it.
        public List<string> TextLines()
        {
            var l = new List<string>();
            l.Add("Ports    : " + Summary);
            foreach (var p in Ports)
            {
                var bits = new List<string>();
                if (!p.ServiceRunning) bits.Add(p.Service + " not running");
                else
                {
                    // Inside: not connected is "no answer". Connected with no HTTP check is
                    // "answers". Http < 0 is "accepts, no answer". Otherwise the status is shown,
                    // for example "answers (HTTP 302)".
                    bits.Add("127.0.0.1 " + (p.Local == true ? (p.Http.HasValue ? (p.Http.Value >= 0 ? "answers (HTTP " + p.Http.Value + ")" : "accepts, no answer") : "answers") : "no answer"));
                    // Address is null when no host address was measured, and then the line is left
                    // out.
                    if (p.Address != null) bits.Add(HostIp + " " + (p.Address == true ? "answers" : "no answer"));
                }
                bits.Add("firewall: " + VerdictText(p));
                l.Add("          " + p.Port + " (" + p.Service + "): " + string.Join(", ", bits.ToArray()));
            }
            if (SecurityProducts.Count > 0) l.Add("          security software: " + string.Join("; ", SecurityProducts.ToArray()));
            if (HasUnreachable)
            {
                l.Add("[WARNING] " + ControlErrors.PortNotReachable.CodeLine + ": " + UnreachableMessage);
                // A separate fix line is written only when no firewall or software warning below
                // will give one.
                if (!HasBlocked && !SecuritySuspected) l.Add("Fix: " + UnreachableFix);
            }
            if (SecuritySuspected)
            {
                l.Add("[WARNING] " + ControlErrors.PortBlockedBySecuritySoftware.CodeLine + ": " + SecurityMessage);
                l.Add("Fix: " + SecurityFix);
            }
            if (HasBlocked)
            {
                l.Add("[WARNING] " + ControlErrors.PortBlockedByFirewall.CodeLine + ": " + BlockedMessage);
                l.Add("Fix: " + BlockedFix);
            }
            return l;
        }

        // What the firewall said about a port, in words the report can put after the port's number.
        public string VerdictText(PortResult p)
        {
            switch (p.Firewall)
            {
                case FwVerdict.Off: return "off for the " + FirewallEval.ProfileText(ActiveProfile) + " profile";
                case FwVerdict.DefaultAllow: return "allows inbound by default";
                case FwVerdict.Open: return "allowed by " + p.FirewallRule;
                case FwVerdict.BlockedByRule: return "BLOCKED by rule '" + p.FirewallRule + "'";
                case FwVerdict.ContainerRulesOff: return "BLOCKED (Docker's container rules are turned off)";
                case FwVerdict.NoContainerRules: return "BLOCKED (Docker's container rules are missing)";
                case FwVerdict.GroupPolicyOnly: return "BLOCKED (Group Policy ignores local rules, Docker's included)";
                case FwVerdict.AllInboundBlocked: return "BLOCKED (all incoming connections are blocked)";
                default: return "not read" + (FirewallError.Length > 0 ? " (" + FirewallError + ")" : "");
            }
        }

        // The dashboard part.
        public JObj ToJson()
        {
            var o = new JObj();
            // Level's three values become the JSON strings "warning", "ok" and "unknown".
            o["level"] = Level == PortLevel.Warning ? "warning" : Level == PortLevel.Ok ? "ok" : "unknown";
            o["summary"] = Summary;
            // Empty strings become null so the portal sees "absent" rather than "".
            o["hostIp"] = HostIp.Length > 0 ? HostIp : null;
            o["firewallProfile"] = ActiveProfile != FwProfile.None ? FirewallEval.ProfileText(ActiveProfile) : null;
            o["firewallError"] = FirewallError.Length > 0 ? FirewallError : null;
            o["fixable"] = Fixable;
            if (DisabledContainerRules.Count > 0) o["disabledContainerRules"] = DisabledContainerRules.Cast<object>().ToList();
            if (ContainersWithoutRules.Count > 0) o["containersWithoutRules"] = ContainersWithoutRules.Cast<object>().ToList();
            if (ContainersRulesOff.Count > 0) o["containersRulesOff"] = ContainersRulesOff.Cast<object>().ToList();
            // One entry per fault the report knows about, each with the code Garsania documents, the
            // message the portal prints after it and the fix.
            var w = new List<object>();
            // The JSON lists firewall before software, while TextLines lists software before
            // firewall.
            if (HasUnreachable) { var x = new JObj(); x["code"] = ControlErrors.PortNotReachable.Code; x["message"] = UnreachableMessage; x["fix"] = UnreachableFix; w.Add(x); }
            if (HasBlocked) { var x = new JObj(); x["code"] = ControlErrors.PortBlockedByFirewall.Code; x["message"] = BlockedMessage; x["fix"] = BlockedFix; w.Add(x); }
            if (SecuritySuspected) { var x = new JObj(); x["code"] = ControlErrors.PortBlockedBySecuritySoftware.Code; x["message"] = SecurityMessage; x["fix"] = SecurityFix; w.Add(x); }
            o["warnings"] = w;
            o["securityProducts"] = SecurityProducts.Cast<object>().ToList();
            var ports = new List<object>();
            foreach (var p in Ports)
            {
                var x = new JObj();
                // Numbers go in as long, as the http code below does.
                x["port"] = (long)p.Port;
                x["service"] = p.Service;
                x["serviceRunning"] = p.ServiceRunning;
                // Null means not measured, which is different from false, meaning measured and not
                // answering.
                x["local"] = p.Local.HasValue ? (object)p.Local.Value : null;
                x["address"] = p.Address.HasValue ? (object)p.Address.Value : null;
                x["http"] = p.Http.HasValue ? (object)(long)p.Http.Value : null;
                x["firewall"] = p.Firewall.ToString();
                x["firewallRule"] = p.FirewallRule.Length > 0 ? p.FirewallRule : null;
                ports.Add(x);
            }
            o["ports"] = ports;
            return o;
        }
    }

    public static class PortHealth
    {
        public const int ConnectTimeoutMs = 2000;
        public const int HttpTimeoutMs = 10000;

        public static PortReport Measure(IPortHost host, string folder, List<KitPort> ports = null)
        {
            var r = new PortReport();
            ports = ports ?? ComposePorts.ForFolder(folder);

            List<RunningContainer> cs;
            // Failures when reading containers or the host address are swallowed into empty
            // values, so Measure always returns a report. An empty container list makes every port
            // "not running".
            try { cs = host.Containers() ?? new List<RunningContainer>(); } catch { cs = new List<RunningContainer>(); }
            try { r.HostIp = host.PrimaryHostIp() ?? ""; } catch { r.HostIp = ""; }
            FirewallState fw;
            // A null firewall state becomes Error "not read", and a failing read keeps its
            // exception text. Either way FirewallError is non-empty, and BackendRules returns
            // early.
            try { fw = host.Firewall() ?? new FirewallState { Error = "not read" }; } catch (Exception e) { fw = new FirewallState { Error = e.Message }; }
            r.FirewallError = fw.Error ?? "";
            r.ActiveProfile = fw.Active;
            r.DisabledContainerRules = FirewallEval.DisabledContainerRules(fw).Select(x => x.Label).ToList();
            r.SecurityProducts = (fw.SecurityProducts ?? new List<string>()).ToList();

            foreach (var p in ports)
            {
                var res = new PortResult { Port = p.Port, Service = p.Service };
                // A container belongs to the port's service when its compose service matches. When
                // the container has no service label, its name only has to end with the service
                // name, ignoring case. The check for backend below must use the same test, or
                // ServiceRunning and the firewall's container id would disagree.
                res.ServiceRunning = cs.Any(c => c.State == "running" && (c.Service == p.Service
                    || (c.Service.Length == 0 && c.Name.EndsWith(p.Service, StringComparison.OrdinalIgnoreCase))));

                // The address is measured only while the proxy is running: while it is not, "does not
                // answer" is Garsania being down and is reported that way; measuring it too, with a
                // timeout on each, makes every check the portal polls slow by the length of those
                // timeouts.
                if (res.ServiceRunning)
                {
                    // Set once any port's service runs and never cleared. Level and Summary read
                    // it as "the proxy is up".
                    r.ProxyRunning = true;
                    res.Local = SafeConnect(host, "127.0.0.1", p.Port);
                    // HostIp is empty when no outward address was found. In that case Address
                    // stays null, and the port can never count as AddressOnlyFails.
                    if (r.HostIp.Length > 0) res.Address = SafeConnect(host, r.HostIp, p.Port);
                    // The request gives the verdict, connect does not: a proxy up with nothing
                    // behind the port still accepts, so accepted is not reachable.
                    if (res.Local == true && (p.Port == 443 || p.Port == 80))
                    {
                        int code;
                        try { code = host.Http((p.Port == 443 ? "https" : "http") + "://127.0.0.1/", HttpTimeoutMs); }
                        catch { code = -2; }
                        // -2 (refused, or the call threw) leaves Http null, so the report falls
                        // back to the plain connect result. -1 is kept, and any negative Http is
                        // printed as "accepts, no answer".
                        if (code != -2) res.Http = code;
                    }
                }

                var backend = cs.FirstOrDefault(c => c.State == "running" && (c.Service == p.Service
                    || (c.Service.Length == 0 && c.Name.EndsWith(p.Service, StringComparison.OrdinalIgnoreCase))));
                string ruleName;
                res.Firewall = FirewallEval.Evaluate(fw, p.Port, backend != null ? backend.Id : null, out ruleName);
                res.FirewallRule = ruleName;
                r.Ports.Add(res);
            }
            BackendRules(r, fw, cs, folder);
            return r;
        }

        // Docker filters the published port into the container's own compartment on the host, and
        // Windows Firewall lets traffic in there only through the "Compartment ..." rules Docker adds
        // for each container. Checked only where a profile in force blocks inbound by default and
        // applies local rules.
        private static void BackendRules(PortReport r, FirewallState fw, List<RunningContainer> cs, string folder)
        {
            // No per-container check is made when the firewall was not read or Docker reported no
            // container compartments.
            if (fw.Error.Length > 0 || fw.ContainerCompartments.Count == 0) return;
            // With no active profile known, every profile is treated as in force, so a block on
            // any of them counts.
            var active = fw.Active == FwProfile.None ? FwProfile.All : fw.Active;
            var applicable = fw.Profiles.Where(p => (active & p.Profile) != 0).ToList();
            // Nothing to check when no profile applies or every applicable profile lets inbound
            // in. It also stops when Group Policy ignores local rules, because that case already
            // has its own verdict and per-container findings would only repeat it.
            if (applicable.Count == 0
                || applicable.All(p => !p.Enabled || p.DefaultInboundAllow)
                || applicable.Any(p => p.Enabled && !p.DefaultInboundAllow && p.LocalRulesIgnored))
                return;

            var services = ComposePorts.ServicesOf(folder);
            var rules = fw.Rules.Where(FirewallEval.IsContainerRule).ToList();
            // An empty service list from the compose folder means every running, labelled
            // container is checked, not none.
            foreach (var c in cs.Where(x => x.State == "running" && x.Id.Length > 0 && x.Service.Length > 0
                && (services.Count == 0 || services.Contains(x.Service))))
            {
                var comp = fw.CompartmentOf(c.Id);
                // A container without a known compartment (0 or less) has no rules to look for and
                // is skipped rather than reported as missing.
                if (comp <= 0) continue;
                var mine = rules.Where(x => x.CompartmentId == comp).ToList();
                if (mine.Count == 0) { r.ContainersWithoutRules.Add(c.Service); continue; }
                // One disabled compartment rule is enough: the endpoint rule and the per-port
                // listener rule together are the path in, and the firewall cuts it off without both.
                if (mine.Any(x => !x.Enabled)) r.ContainersRulesOff.Add(c.Service);
            }
        }

        private static bool SafeConnect(IPortHost h, string host, int port)
        {
            try { return h.Connect(host, port, ConnectTimeoutMs); } catch { return false; }
        }

        // Docker publishes the port when it has started the proxy, after the container is up: measure
        // again for a while before reporting the port as refused.
        public static PortReport WaitReachable(IPortHost host, string folder, int seconds, Action<int> sleep, Func<bool> cancelled = null)
        {
            // A negative wait is clamped to 0, so the loop still measures once.
            var until = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds));
            while (true)
            {
                var r = Measure(host, folder);
                // The report is measured before any exit test, so even a 0 second wait or an early
                // cancel always returns a fresh measurement. The loop sleeps 3000 ms between
                // tries, so the last try can start up to 3 s after the deadline.
                if (!r.HasUnreachable || DateTime.UtcNow >= until || (cancelled != null && cancelled())) return r;
                sleep(3000);
            }
        }
    }

    // What answers on this machine and how: TCP connects against the address the editors use, and one
    // GET against the local proxy where HTTPS is published. No certificate checking, because the
    // proxy serves the install's own certificate and this asks whether it is up, not whether it is trusted.
    // The Windows side is asked through Windows: which ports the firewall in force lets in.
    public sealed class SystemPortHost : IPortHost
    {
        private readonly IControlHost _ctl;
        public SystemPortHost(IControlHost ctl = null) { _ctl = ctl ?? new SystemControlHost(); }

        public bool Connect(string host, int port, int timeoutMs)
        {
            using (var c = new TcpClient(AddressFamily.InterNetwork))
            {
                // BeginConnect is waited on for at most timeoutMs (2000 ms from Measure). On
                // timeout the method returns false without EndConnect, and disposing the client
                // ends the pending attempt. A connect that completes with an error is caught by
                // EndConnect and also gives false, so callers see only true or false.
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                try { c.EndConnect(ar); return c.Connected; } catch { return false; }
            }
        }

        public string PrimaryHostIp() { return _ctl.PrimaryHostIp(); }
        public List<RunningContainer> Containers() { return _ctl.Containers(); }
        public FirewallState Firewall() { return WindowsFirewall.Read(PrimaryHostIp()); }

        public int Http(string url, int timeoutMs)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.AllowAutoRedirect = false;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Proxy = null;
                req.KeepAlive = false;
                req.ServerCertificateValidationCallback = (s, cert, ch, e) => true;
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode;
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                if (r != null) { using (r) return (int)r.StatusCode; }
                // A WebException that carries a response still counts as an answer, so a 4xx or
                // 5xx comes back as its status code. Without a response, a timeout or any other
                // status gives -1, which means accepted but no answer, and ConnectFailure gives
                // -2, which means not accepted. Every other exception also gives -2.
                return e.Status == WebExceptionStatus.Timeout ? -1 : e.Status == WebExceptionStatus.ConnectFailure ? -2 : -1;
            }
            catch { return -2; }
        }
    }
}
