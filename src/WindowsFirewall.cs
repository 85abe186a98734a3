/*
 * Reads the Windows Firewall state over WMI into a FirewallState: the profiles, the network
 * profile behind a host address, the inbound rules with their port, application and service
 * filters, and the container compartments. Rules are first collected by InstanceID, each filter
 * query then fills fields on the matching rule, and only rules left with a LocalPorts value are
 * returned. A failure while reading the firewall is stored in the state's Error instead of thrown,
 * and the list of third-party security products is read afterwards in its own try, so it is
 * attempted even when the firewall read failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Garsania.Setup
{
    /// <summary>
    /// Windows Firewall read over WMI from the active policy store in root\StandardCimv2.
    /// </summary>
    public static class WindowsFirewall
    {
        /// <summary>
        /// Namespace of the firewall and network classes; ActiveProfile queries it as well.
        /// </summary>
        const string Ns = "root\\StandardCimv2";

        /// <summary>
        /// The ActiveStore policy store returns the rules in effect from every source, local and
        /// Group Policy alike, rather than one store's rules.
        /// </summary>
        static ManagementScope Active()
        {
            var options = new ConnectionOptions { Timeout = TimeSpan.FromSeconds(30) };
            options.Context.Add("PolicyStore", "ActiveStore");
            return new ManagementScope(Ns, options);
        }

        /// <summary>
        /// Run a query and yield every object in the collection.  The searcher and its
        /// collection are disposed when the enumeration ends.
        /// </summary>
        static IEnumerable<ManagementBaseObject> Query(ManagementScope scope, string wql)
        {
            // The query carries the scope's context, which is how the ActiveStore choice reaches
            // each query. As an iterator, nothing runs until enumeration starts, and results are
            // streamed rather than collected first.
            using (
                var searcher = new ManagementObjectSearcher(
                    scope,
                    new ObjectQuery(wql),
                    new EnumerationOptions
                    {
                        Timeout = TimeSpan.FromSeconds(60),
                        ReturnImmediately = true,
                        Context = scope.Options.Context,
                    }
                )
            )
            using (var collection = searcher.Get())
            {
                foreach (ManagementBaseObject o in collection)
                {
                    yield return o;
                }
            }
        }

        /// <summary>
        /// Null or an unconvertible value becomes -1, which matches none of the codes compared
        /// below. Example: a missing Enabled gives -1, so a profile counts as enabled (-1 != 0)
        /// while a rule counts as disabled (-1 != 1).
        /// </summary>
        static int WmiInt(object v)
        {
            try
            {
                return v == null ? -1 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Null becomes an empty string, so the Length checks below also cover missing values.
        /// </summary>
        static string WmiString(object v)
        {
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static FirewallState Read(string hostIp)
        {
            var state = new FirewallState();
            try
            {
                ManagementScope scope = Active();
                scope.Connect();
                foreach (ManagementBaseObject o in Query(
                    scope,
                    "SELECT Name, Enabled, DefaultInboundAction, AllowLocalFirewallRules, "
                        + "AllowInboundRules FROM MSFT_NetFirewallProfile"
                ))
                {
                    FwProfile p;
                    // Names are matched without case, and only domain, private and public are
                    // kept; any other profile name is skipped.
                    switch (WmiString(o["Name"]).ToLowerInvariant())
                    {
                        case "domain":
                            p = FwProfile.Domain;
                            break;
                        case "private":
                            p = FwProfile.Private;
                            break;
                        case "public":
                            p = FwProfile.Public;
                            break;
                        default:
                            continue;
                    }
                    // DefaultInboundAction 2 is read as allow, and a 0 in AllowLocalFirewallRules
                    // or AllowInboundRules marks those rules as ignored; an unreadable value (-1)
                    // counts as not ignored.
                    state.Profiles.Add(
                        new FwProfileState
                        {
                            Profile = p,
                            Enabled = WmiInt(o["Enabled"]) != 0,
                            DefaultInboundAllow = WmiInt(o["DefaultInboundAction"]) == 2,
                            LocalRulesIgnored = WmiInt(o["AllowLocalFirewallRules"]) == 0,
                            InboundRulesIgnored = WmiInt(o["AllowInboundRules"]) == 0,
                        }
                    );
                }
                state.Active = ActiveProfile(hostIp);

                // Keyed by InstanceID without regard to case, so each filter class below can find
                // its rule through the same InstanceID.
                var rules = new Dictionary<string, FwRule>(StringComparer.OrdinalIgnoreCase);

                // Inbound rules only.  The filter classes below join on InstanceID.
                foreach (ManagementBaseObject o in Query(
                    scope,
                    "SELECT InstanceID, ElementName, RuleGroup, DisplayGroup, Enabled, "
                        + "Direction, Action, Profiles, PolicyStoreSource, PolicyStoreSourceType "
                        + "FROM MSFT_NetFirewallRule WHERE Direction = 1"
                ))
                {
                    // A rule without an InstanceID cannot be joined to its filters, so it is
                    // dropped.
                    string id = WmiString(o["InstanceID"]);
                    if (id.Length == 0)
                    {
                        continue;
                    }
                    int action = WmiInt(o["Action"]);
                    int profiles = WmiInt(o["Profiles"]);
                    // Action 2 or 3 counts as allow and 4 as block; any other value leaves both
                    // false. Profiles of 0 or less, unreadable included, means all three bits (7);
                    // otherwise only the low three bits are kept, so 5 keeps bits 1 and 4. A later
                    // rule with the same id replaces an earlier one.
                    rules[id] = new FwRule
                    {
                        Name = id,
                        DisplayName = WmiString(o["ElementName"]),
                        Group = WmiString(o["DisplayGroup"]),
                        Enabled = WmiInt(o["Enabled"]) == 1,
                        Inbound = true,
                        Allow = action == 2 || action == 3,
                        Block = action == 4,
                        Profiles = (FwProfile)(profiles <= 0 ? 7 : profiles & 0x7),
                        Source = WmiString(o["PolicyStoreSource"]),
                        FromGroupPolicy = WmiInt(o["PolicyStoreSourceType"]) == 2,
                    };
                }

                foreach (ManagementBaseObject f in Query(
                    scope,
                    "SELECT InstanceID, Protocol, LocalPort FROM MSFT_NetProtocolPortFilter"
                ))
                {
                    FwRule rule;
                    if (rules.TryGetValue(WmiString(f["InstanceID"]), out rule))
                    {
                        // An empty protocol is recorded as "Any". Filters whose InstanceID matches
                        // no collected inbound rule are ignored.
                        rule.Protocol = WmiString(f["Protocol"]).Length > 0 ? WmiString(f["Protocol"]) : "Any";
                        rule.LocalPorts = Wmi.Strings(f["LocalPort"]);
                    }
                }

                // Rules with no application or service filter simply never appear here.
                foreach (
                    ManagementBaseObject f in Query(
                        scope,
                        "SELECT InstanceID, AppPath FROM MSFT_NetApplicationFilter"
                    )
                )
                {
                    FwRule rule;
                    if (
                        rules.TryGetValue(WmiString(f["InstanceID"]), out rule)
                        && WmiString(f["AppPath"]).Length > 0
                    )
                    {
                        // An empty AppPath leaves Program as it was, so only rules tied to a
                        // concrete program get one.
                        rule.Program = WmiString(f["AppPath"]);
                    }
                }
                foreach (
                    ManagementBaseObject f in Query(
                        scope,
                        "SELECT InstanceID, ServiceName FROM MSFT_NetServiceFilter"
                    )
                )
                {
                    FwRule rule;
                    if (
                        rules.TryGetValue(WmiString(f["InstanceID"]), out rule)
                        && WmiString(f["ServiceName"]).Length > 0
                    )
                    {
                        rule.Service = WmiString(f["ServiceName"]);
                    }
                }

                // Container networks appear as compartments named "\Container_<id>".
                foreach (
                    ManagementBaseObject c in Query(
                        scope,
                        "SELECT CompartmentId, CompartmentDescription FROM MSFT_NetCompartment"
                    )
                )
                {
                    // Only positive compartment IDs whose description starts with the \Container_
                    // prefix are kept, keyed by the text after it. Example: "\Container_ab12" with
                    // id 5 stores ab12 -> 5.
                    string desc = WmiString(c["CompartmentDescription"]);
                    int cid = WmiInt(c["CompartmentId"]);
                    if (
                        cid > 0
                        && desc.StartsWith("\\Container_", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        state.ContainerCompartments[desc.Substring("\\Container_".Length)] = cid;
                    }
                }
                // LocalPorts is set only when a port filter matched the rule, so rules that no
                // filter matched are left out here unless their LocalPorts is already non-null.
                state.Rules = rules.Values.Where(x => x.LocalPorts != null).ToList();
            }
            catch (Exception ex)
            {
                // Whatever was read before the failure stays in state; later parts such as Rules
                // stay unset.
                state.Error = ex.Message;
            }

            try
            {
                // Its own failure is swallowed and leaves SecurityProducts as it was.
                state.SecurityProducts = SecurityProducts();
            }
            catch
            { /* never fatal */
            }
            return state;
        }

        /// <summary>
        /// Third-party security software installed here, found by service, install directory
        /// and SecurityCenter2, each named as "Vendor (name)" unless both are the same.
        /// Low-confidence findings are left out.
        /// </summary>
        public static List<string> SecurityProducts()
        {
            // A service name counts when its key exists under the services registry key; vendor,
            // Elastic endpoint and Elastic agent names are all checked the same way.
            var findings = Preflight
                .AvVendors.SelectMany(v => v.Value)
                .Concat(Preflight.ElasticEndpointServices)
                .Concat(Preflight.ElasticAgentServices)
                .Where(n => Reg.KeyExists("SYSTEM\\CurrentControlSet\\Services\\" + n))
                .ToList();

            // Install directories are looked for under Program Files, and only the ones that exist
            // are passed on.
            var dirs = Preflight
                .ElasticEndpointDirs.Concat(Preflight.ElasticAgentDirs)
                .Select(d => System.IO.Path.Combine(Paths.ProgramFiles, d))
                .Where(System.IO.Directory.Exists)
                .ToList();

            var products = new List<string>();
            // Both security classes are read, and a failure in one does not stop the other.
            foreach (var cls in new[] { "AntiVirusProduct", "FirewallProduct" })
            {
                try
                {
                    foreach (
                        ManagementBaseObject o in Wmi.Query(
                            "root\\SecurityCenter2",
                            "SELECT displayName FROM " + cls
                        )
                    )
                    {
                        string name = Convert.ToString(o["displayName"]);
                        if (!string.IsNullOrEmpty(name))
                        {
                            products.Add(name);
                        }
                    }
                }
                catch
                { /* SecurityCenter2 absent */
                }
            }

            // AvFindings combines services, directories and SecurityCenter2 names; the same
            // display name from both classes is passed once, and the formatted results are
            // deduplicated.
            return Preflight
                .AvFindings(findings, dirs, products.Distinct().ToList())
                .Where(f => f.Confidence != "low")
                .Select(f => f.Vendor == f.Name ? f.Vendor : f.Vendor + " (" + f.Name + ")")
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Which network profile(s) the given local IP is currently connected on.  Reads
        /// MSFT_NetConnectionProfile and MSFT_NetIPAddress and joins the two on the network
        /// interface index, which both classes carry.
        /// </summary>
        public static FwProfile ActiveProfile(string hostIp)
        {
            // Starts at None and ORs in a flag for each connection profile kept, so a machine on
            // two networks can report two profiles.
            var result = FwProfile.None;
            try
            {
                var interfaces = new HashSet<int>();
                // Without hostIp, or when no interface has that address, the set stays empty and
                // every connection profile is counted. Single quotes are removed so the address
                // cannot end the WQL string literal.
                if (!string.IsNullOrEmpty(hostIp))
                {
                    foreach (
                        ManagementBaseObject o in Wmi.Query(
                            Ns,
                            "SELECT InterfaceIndex FROM MSFT_NetIPAddress WHERE IPAddress = '"
                                + hostIp.Replace("'", "")
                                + "'"
                        )
                    )
                    {
                        interfaces.Add(WmiInt(o["InterfaceIndex"]));
                    }
                }
                foreach (
                    ManagementBaseObject o in Wmi.Query(
                        Ns,
                        "SELECT InterfaceIndex, NetworkCategory FROM MSFT_NetConnectionProfile"
                    )
                )
                {
                    if (interfaces.Count > 0 && !interfaces.Contains(WmiInt(o["InterfaceIndex"])))
                    {
                        continue;
                    }
                    // NetworkCategory 0, 1 and 2 map to Public, Private and Domain; any other
                    // value adds nothing.
                    switch (WmiInt(o["NetworkCategory"]))
                    {
                        case 0:
                            result |= FwProfile.Public;
                            break;
                        case 1:
                            result |= FwProfile.Private;
                            break;
                        case 2:
                            result |= FwProfile.Domain;
                            break;
                    }
                }
            }
            catch
            { /* firewall stack unreadable */
            }
            // A WMI failure returns whatever was collected before it, possibly None.
            return result;
        }
    }
}
