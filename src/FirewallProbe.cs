/*
 * Models a snapshot of the host firewall and decides whether inbound TCP to a port would get
 * through. The snapshot holds profiles, rules and the compartment of each container. `Evaluate`
 * checks in a fixed order: an unreadable snapshot, disabled profiles, a port-matching block rule,
 * block-all, default-allow and group-policy-only. Only after those does it look at Docker's
 * per-compartment container rules. `Blocks` sorts the resulting verdicts into blocking and
 * non-blocking. `PortResult` combines reachability probe results with a verdict into problem
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    public sealed class FwProfileState
    {
        public FwProfile Profile;
        /// <summary>
        /// A profile defaults to enabled, so a profile without that reading is treated as active in
        /// `Evaluate`.
        /// </summary>
        public bool Enabled = true;
        public bool DefaultInboundAllow;
        /// <summary>
        /// Used by `GroupPolicyOnly`: when set on an enabled default-block profile, only rules with
        /// `FromGroupPolicy` are honoured.
        /// </summary>
        public bool LocalRulesIgnored;
        /// <summary>
        /// Maps to the "block all inbound connections" setting that `Evaluate` turns into
        /// `AllInboundBlocked`.
        /// </summary>
        public bool InboundRulesIgnored;
    }

    public sealed class FwRule
    {
        public string Name = "";
        public string DisplayName = "";
        public string Group = "";
        public bool Enabled;
        public bool Inbound;
        /// <summary>
        /// Allow and Block are separate flags: block searches test Block, and `IsContainerRule`
        /// requires Allow.
        /// </summary>
        public bool Allow;
        public bool Block;
        public bool FromGroupPolicy;
        public FwProfile Profiles = FwProfile.All;   // Profile=Any
        public string Protocol = "Any";              // 6 = TCP
        /// <summary>
        /// Each entry may hold a comma list or an `a-b` range; an empty list means every port.
        /// </summary>
        public List<string> LocalPorts = new List<string>();
        public string Program = "Any";
        public string Service = "Any";
        public string Source = "";

        public string Label { get { return DisplayName.Length > 0 ? DisplayName : Name; } }

        /// <summary>Номер компартмента из имени правила; -1 у правила иной природы.</summary>
        public int CompartmentId
        {
            get
            {
                // Не-ASCII цифры отвергаются.
                Match m = Regex.Match(DisplayName ?? "", @"^Compartment (\d+) - ");
                int c;
                return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None,
                       CultureInfo.InvariantCulture, out c) ? c : -1;
            }
        }
    }

    public sealed class FirewallState
    {
        public List<FwProfileState> Profiles = new List<FwProfileState>();
        public List<FwRule> Rules = new List<FwRule>();
        public FwProfile Active;
        /// <summary>
        /// Any non-empty text makes `Evaluate` return Unknown and makes `DisabledContainerRules`
        /// return nothing.
        /// </summary>
        public string Error = "";           // не прочитали = НЕИЗВЕСТНО, не «открыто»
        public List<string> SecurityProducts = new List<string>();

        public Dictionary<string, int> ContainerCompartments =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Компартмент контейнера по id или -1.</summary>
        public int CompartmentOf(string containerId)
        {
            if (string.IsNullOrEmpty(containerId)) return -1;
            int c;
            if (ContainerCompartments.TryGetValue(containerId, out c)) return c;
            // Matching by prefix in both directions lets a short id such as "3f2a" find a
            // full-length key and the reverse. When several keys share a prefix, whichever the
            // enumeration yields first wins.
            foreach (var kv in ContainerCompartments)
                if (kv.Key.StartsWith(containerId, StringComparison.OrdinalIgnoreCase)
                    || containerId.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return -1;
        }

        public FwProfileState Of(FwProfile p)
        {
            // Returns null when the snapshot has no entry for that profile.
            return Profiles.FirstOrDefault(x => x.Profile == p);
        }
    }

    public static class FirewallEval
    {
        public const string ContainerRulesLabel = "Docker's container rules (HNS)";

        /// <summary>
        /// The whole display name must be "Compartment &lt;digits&gt; - " followed by a GUID in
        /// 8-4-4-4-12 hex form.
        /// </summary>
        private static readonly Regex ContainerRuleName =
            new Regex(@"^Compartment \d+ - [0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$",
                RegexOptions.CultureInvariant);

        /// <summary>Компартментные правила контейнеров Docker: узнаются по имени.</summary>
        public static bool IsContainerRule(FwRule r)
        {
            return r != null && r.Inbound && r.Allow
                && r.DisplayName != null
                && ContainerRuleName.IsMatch(r.DisplayName);
        }

        /// <summary>Покрывает ли входящее TCP-правило порт.</summary>
        public static bool CoversPort(FwRule r, int port)
        {
            if (!r.Protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase)
                && !r.Protocol.Equals("Any", StringComparison.OrdinalIgnoreCase)
                && r.Protocol != "6") return false;   // правило про UDP/ICMP не покрывает
            // Example: LocalPorts ["80,443", "8000-8100"] and port 8090. The segments 80 and 443
            // miss, then the range gives a=8000 and b=8100, which covers it. Text that is neither
            // a number nor a range, and a segment starting with '-', are skipped.
            if (r.LocalPorts.Count == 0) return true;  // LPort=Any
            foreach (string piece in r.LocalPorts ?? new List<string>())
            {
                foreach (string part in (piece ?? "").Split(','))
                {
                    string seg = part.Trim();
                    if (seg.Equals("Any", StringComparison.OrdinalIgnoreCase) || seg == "*") return true;
                    int dash = seg.IndexOf('-');
                    int a, b;
                    if (dash > 0
                        && int.TryParse(seg.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out a)
                        && int.TryParse(seg.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out b))
                    {
                        if (port >= a && port <= b) return true;
                    }
                    else if (int.TryParse(seg, NumberStyles.None, CultureInfo.InvariantCulture, out a) && a == port)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Правило не привязано ни к программе, ни к службе.</summary>
        private static bool AnyProgram(FwRule r)
        {
            // Empty, "Any" and "*" all count as unrestricted for both program and service.
            return (r.Program.Length == 0 || r.Program.Equals("Any", StringComparison.OrdinalIgnoreCase) || r.Program == "*")
                && (r.Service.Length == 0 || r.Service.Equals("Any", StringComparison.OrdinalIgnoreCase) || r.Service == "*");
        }

        /// <summary>На включённом профиле, запрещающем входящие по умолчанию,
        /// местные правила не действуют --- действуют только правила групповой политики.</summary>
        private static bool GroupPolicyOnly(FirewallState fw, List<FwProfileState> profiles)
        {
            // True when any of the given profiles is enabled, blocks inbound by default and
            // ignores local rules.
            return profiles.Any(p => p.Enabled && !p.DefaultInboundAllow && p.LocalRulesIgnored);
        }

        /// <summary>Профили, действующие в данный момент.</summary>
        private static List<FwProfileState> ActiveProfiles(FirewallState fw)
        {
            // An unknown active profile (None) is widened to All, so every known profile is
            // evaluated; profiles are compared as bit flags.
            FwProfile active = fw.Active == FwProfile.None ? FwProfile.All : fw.Active;
            return fw.Profiles.Where(p => (active & p.Profile) != 0).ToList();
        }

        public static List<FwRule> DisabledContainerRules(FirewallState fw)
        {
            // An unreadable snapshot reports no disabled rules rather than guessing.
            if (fw == null || fw.Error.Length > 0) return new List<FwRule>();
            return fw.Rules.Where(r => IsContainerRule(r) && !r.Enabled).ToList();
        }

        public static FwVerdict Evaluate(FirewallState fw, int port, out string matched)
        {
            return Evaluate(fw, port, null, out matched);
        }

        public static FwVerdict Evaluate(FirewallState fw, int port, string containerId, out string matched)
        {
            matched = "";
            if (fw == null || fw.Error.Length > 0 || fw.Profiles.Count == 0) return FwVerdict.Unknown;

            FwProfile active = fw.Active == FwProfile.None ? FwProfile.All : fw.Active;
            List<FwProfileState> act = ActiveProfiles(fw);
            if (act.Count == 0) return FwVerdict.Unknown;
            // Off is returned only when every active profile is disabled.
            if (act.All(p => !p.Enabled)) return FwVerdict.Off;   // проверенный факт, не «порт открыт»
            bool gpoOnly = GroupPolicyOnly(fw, act);

            // Блокирующее правило побеждает разрешающее; учитываем только то,
            // что покрывает действующие профили и не привязано к программе.
            FwRule block = fw.Rules.FirstOrDefault(r =>
                r.Inbound && r.Enabled && r.Block
                && (r.Profiles & active) != 0
                && AnyProgram(r)
                && CoversPort(r, port)
                && (!gpoOnly || r.FromGroupPolicy));
            if (block != null) { matched = block.Label; return FwVerdict.BlockedByRule; }

            // «Блокировать все входящие подключения» перекрывает любое разрешающее
            // правило --- проверяется до DefaultInboundAllow.
            if (act.Any(p => p.Enabled && p.InboundRulesIgnored)) return FwVerdict.AllInboundBlocked;

            // Действующие профили выключены или разрешают входящие по умолчанию.
            if (act.All(p => !p.Enabled || p.DefaultInboundAllow)) return FwVerdict.DefaultAllow;

            // Действуют только правила групповой политики --- см. GroupPolicyOnly.
            if (gpoOnly) return FwVerdict.GroupPolicyOnly;

            // Правила контейнеров; при известном компартменте --- только его.
            List<FwRule> rules = fw.Rules.Where(IsContainerRule).ToList();
            int comp = fw.CompartmentOf(containerId);
            // Example: a container in compartment 3 is judged only by "Compartment 3 - ..." rules.
            // An unknown (-1) or zero compartment keeps every container rule.
            if (comp > 0) rules = rules.Where(r => r.CompartmentId == comp).ToList();
            if (rules.Count == 0) return FwVerdict.NoContainerRules;
            // A single disabled rule in the set gives ContainerRulesOff even when others are
            // enabled.
            FwRule off = rules.FirstOrDefault(r => !r.Enabled);
            if (off != null) { matched = off.Label; return FwVerdict.ContainerRulesOff; }
            matched = ContainerRulesLabel;
            return FwVerdict.Open;
        }

        public static bool Blocks(FwVerdict v)
        {
            // Unknown, Off, DefaultAllow and Open are the verdicts that do not count as blocking.
            return v == FwVerdict.BlockedByRule || v == FwVerdict.ContainerRulesOff
                   || v == FwVerdict.NoContainerRules || v == FwVerdict.GroupPolicyOnly
                   || v == FwVerdict.AllInboundBlocked;
        }

        public static bool Explains(FwVerdict v)
        {
            // It accepts the same set of verdicts as `Blocks`.
            return Blocks(v);
        }

        public static string ProfileText(FwProfile p)
        {
            // Flags are listed in a fixed order; for example, Domain|Public gives "Domain,
            // Public".
            if (p == FwProfile.None) return "unknown";
            var parts = new List<string>();
            if ((p & FwProfile.Domain) != 0) parts.Add("Domain");
            if ((p & FwProfile.Private) != 0) parts.Add("Private");
            if ((p & FwProfile.Public) != 0) parts.Add("Public");
            return string.Join(", ", parts.ToArray());
        }
    }

    public sealed class PortResult
    {
        public int Port;
        public string Service = "";
        public bool ServiceRunning;
        public bool? Local;        // ответ на 127.0.0.1
        public bool? Address;      // ответ по адресу ПК; null --- не проверяли
        /// <summary>
        /// -1 is read by `NoAnswer` as the port giving no response.
        /// </summary>
        public int? Http;          // ответ на порту
        public string FirewallRule = "";

        // Служба запущена, на localhost жива, а ответа нет.
        public bool NoAnswer
        {
            get { return ServiceRunning && Local == true && Http == -1; }
        }

        // 127.0.0.1 не отвечает или ответа нет
        public bool NotReachable
        {
            // A service that is not running never counts as unreachable.
            get { return ServiceRunning && (Local == false || NoAnswer); }
        }

        // На localhost жив, а по адресу --- нет.
        public bool AddressOnlyFails { get { return ServiceRunning && Local == true && Address == false; } }

        public FwVerdict Firewall;

        public bool Blocked { get { return FirewallEval.Blocks(Firewall); } }

        /// <summary>
        /// When the service is not running, only a blocking firewall verdict can make this true.
        /// </summary>
        public bool Problem { get { return NotReachable || AddressOnlyFails || Blocked; } }
    }
}
