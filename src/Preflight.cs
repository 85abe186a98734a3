/*
 * Decides whether this server can take the install by turning a Facts snapshot into a list of
 * Check results, then summarising them. ParseWhoami, ParseNetstat, ParseDockerPs, AvFindings,
 * FindAvBlockText and FindCfaBlock turn raw command output and name lists into values that a
 * caller places in Facts. Run reads those facts under a context ("phase2", "ui", "report" or
 * another) that selects which checks apply. Every check's name, severity and telemetry code come
 * from the Catalogue through Entry, so each code passed to New must be listed there. MakeReport
 * then picks the first blocking check as the overall error, and FormatLines renders block and warn
 * lines for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    // Pre-flight checks for the installer: the catalogue and the checks themselves.
    // Every check takes a Facts snapshot gathered elsewhere; the checks perform no I/O.
    public static class Preflight
    {
        // ----- Catalogue ------------------------------------------------------
        // Every check with its severity ("B" block / "W" warn / "H") and its
        // telemetry code.

        public static readonly CatalogEntry[] Catalogue = new CatalogEntry[]
        {
            new CatalogEntry("GS-PRE-020", "CLIENT_EDITION",                "H", null),
            new CatalogEntry("GS-PRE-021", "UNSUPPORTED_WINDOWS_VERSION",   "H", null),
            new CatalogEntry("GS-PRE-022", "NOT_X64",                       "H", null),
            new CatalogEntry("GS-PRE-010", "NOT_ADMIN",                     "H", null),
            new CatalogEntry("GS-PRE-011", "NOT_ELEVATED",                  "H", null),
            new CatalogEntry("GS-PRE-012", "MSI_BLOCKED_BY_POLICY",         "H", null),
            new CatalogEntry("GS-PRE-070", "PS_SCRIPTS_BLOCKED_BY_POLICY",  "H", null),
            new CatalogEntry("GS-PRE-030", "KIT_ID_INVALID",                "H", null),
            new CatalogEntry("GS-PRE-031", "KIT_NOT_FOUND",                 "H", null),
            new CatalogEntry("GS-PRE-032", "OFFLINE_FILES_MISSING",         "H", null),
            new CatalogEntry("GS-PRE-001", "DOCKER_DESKTOP_PRESENT",        "H", "DOCKER_DESKTOP_PRESENT"),
            new CatalogEntry("GS-PRE-040", "PORTS_IN_USE",                  "B", null),
            new CatalogEntry("GS-PRE-051", "LOW_RAM",                       "H", "LOW_RAM"),
            new CatalogEntry("GS-PRE-052", "RAM_BELOW_RECOMMENDED",         "W", null),
            new CatalogEntry("GS-PRE-053", "LOW_CPU",                       "H", null),
            new CatalogEntry("GS-PRE-050", "LOW_DISK",                      "H", "LOW_DISK"),
            new CatalogEntry("GS-PRE-054", "DISK_BELOW_RECOMMENDED",        "W", null),
            new CatalogEntry("GS-PRE-060", "PROXY_DETECTED",                "W", null),
            new CatalogEntry("GS-PRE-062", "CALVEBEX_ENDPOINTS_UNREACHABLE",  "B", "NETWORK_BLOCKED"),
            new CatalogEntry("GS-PRE-061", "DOCKER_ENDPOINTS_UNREACHABLE",  "B", "NETWORK_BLOCKED"),
            new CatalogEntry("GS-PRE-063", "GITHUB_UNREACHABLE",            "B", "NETWORK_BLOCKED"),
            new CatalogEntry("GS-PRE-064", "TOOLS_MISSING",                 "H", null),
            new CatalogEntry("GS-PRE-081", "DEFENDER_CFA_PROTECTS_DOCKER",  "B", "AV_BLOCKED"),
            new CatalogEntry("GS-PRE-080", "DEFENDER_ASR_RISK",             "W", null),
            new CatalogEntry("GS-PRE-082", "DEFENDER_NO_DOCKER_EXCLUSIONS", "W", null),
            new CatalogEntry("GS-PRE-083", "THIRD_PARTY_AV_DETECTED",       "W", null),
            new CatalogEntry("GS-PRE-084", "AV_BLOCK_OBSERVED",             "B", "AV_BLOCKED"),
        };

        /// <summary>
        /// Thresholds are decimal bytes, not binary: 4e9 bytes is about 3.73 GiB. Run compares the
        /// RAM figure against MinRamBytes and RecRamBytes and the lowest free disk against
        /// MinDiskBytes; they are doubles so they compare directly with the double? RAM figures.
        /// </summary>
        public const double MinRamBytes = 4000000000;       // 4 GB (4e+09)
        public const double RecRamBytes = 8000000000;       // 8 GB (8e+09)
        public const double MinDiskBytes = 100000000000;    // 100 GB (1e+11)
        /// <summary>
        /// The two port numbers the product publishes; the port-conflict message in Run names the
        /// same 80 and 443 as literal text.
        /// </summary>
        public static readonly int[] Ports = new int[] { 80, 443 };

        /// <summary>
        /// Each row is {catalogue code, URL}, using the same three GS-PRE-06x codes that Run walks
        /// when grouping failing Endpoint facts, so a URL's code decides which message and severity
        /// its failure gets.
        /// </summary>
        public static readonly string[][] Endpoints = new string[][]
        {
            new string[] { "GS-PRE-062", "https://calvebex.com/garsania-trials/" },
            new string[] { "GS-PRE-062", "https://api.backoffice.calvebex.com/agent/core-hub/version" },
            new string[] { "GS-PRE-061", "https://download.docker.com/win/static/stable/x86_64/" },
            new string[] { "GS-PRE-061", "https://registry-1.docker.io/v2/" },
            new string[] { "GS-PRE-061", "https://auth.docker.io/token" },
            new string[] { "GS-PRE-061", "https://production.cloudflare.docker.com/" },
            new string[] { "GS-PRE-063", "https://github.com/docker/compose/releases/" },
            new string[] { "GS-PRE-063", "https://objects.githubusercontent.com/" },
        };

        public const string KitUserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";

        public const string DockerExclusionHint = "C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe";

        // Third-party AV / EDR product catalogue: vendor -> service or driver names.
        public static readonly KeyValuePair<string, string[]>[] AvVendors = new KeyValuePair<string, string[]>[]
        {
            new KeyValuePair<string, string[]>("CrowdStrike Falcon",    new string[] { "CSFalconService", "CSAgent" }),
            new KeyValuePair<string, string[]>("SentinelOne",           new string[] { "SentinelAgent", "SentinelStaticEngine", "SentinelHelperService", "SentinelMonitor" }),
            new KeyValuePair<string, string[]>("Sophos",                new string[] { "SAVService", "SEDService", "Sophos MCS Agent", "SophosFileScanner", "hmpalertsvc", "SophosED" }),
            new KeyValuePair<string, string[]>("Trend Micro",           new string[] { "ds_agent", "ntrtscan", "TMBMServer", "TmCCSF", "tmactmon", "tmevtmgr" }),
            new KeyValuePair<string, string[]>("Symantec / Broadcom SEP",new string[] { "SepMasterService", "SmcService", "SymEFASI", "SRTSP" }),
            new KeyValuePair<string, string[]>("McAfee / Trellix",      new string[] { "mfemms", "masvc", "McShield", "mfefire", "mfetp", "mfehidk" }),
            new KeyValuePair<string, string[]>("Carbon Black",          new string[] { "CbDefense", "CarbonBlack", "carbonblackk", "ctifile" }),
            new KeyValuePair<string, string[]>("Palo Alto Cortex XDR",  new string[] { "cyserver", "tlaservice", "cyvrfsfd", "tedrdrv" }),
            new KeyValuePair<string, string[]>("ESET",                  new string[] { "ekrn" }),
            new KeyValuePair<string, string[]>("Kaspersky",             new string[] { "AVP", "klnagent" }),
            new KeyValuePair<string, string[]>("Bitdefender",           new string[] { "EPSecurityService" }),
            new KeyValuePair<string, string[]>("Cylance",               new string[] { "CylanceSvc" }),
        };

        /// <summary>
        /// A hit on any of these service or driver names is a high-confidence Elastic Defend
        /// finding in AvFindings and stops the low-confidence Elastic Agent lookups.
        /// </summary>
        public static readonly string[] ElasticEndpointServices = new string[]
        {
            "ElasticEndpoint", "ElasticElam", "elastic-endpoint-driver",
        };

        /// <summary>
        /// Checked only when no Elastic Endpoint hit exists, and then reported with low confidence.
        /// </summary>
        public static readonly string[] ElasticAgentServices = new string[]
        {
            "Elastic Agent", "elastic-agent",
        };

        /// <summary>
        /// Folder suffixes, matched right after a backslash against paths with trailing backslashes
        /// trimmed, so "...\Elastic\Endpoint\" matches but "...\MyElastic\Endpoint" does not.
        /// </summary>
        public static readonly string[] ElasticEndpointDirs = new string[]
        {
            "Elastic\\Endpoint",
        };

        /// <summary>
        /// Matched the same way as the Endpoint folders, and only consulted when no Endpoint hit
        /// was found.
        /// </summary>
        public static readonly string[] ElasticAgentDirs = new string[]
        {
            "Elastic\\Agent",
        };

        // Defender ASR GUID -> rule name.
        public static readonly Dictionary<string, string> AsrRules = new Dictionary<string, string>()
        {
            { "01443614-cd74-433a-b99e-2ecdc07bfc25", "block executables unless they meet prevalence, age or trusted-list criteria" },
            { "5beb7efe-fd9a-4556-801d-275e5ffc04cc", "block execution of potentially obfuscated scripts" },
            { "c1db55ab-c21a-4637-bb3f-a12568109d35", "advanced protection against ransomware" },
        };

        /// <summary>
        /// Case-insensitive substrings that FindAvBlockText looks for in log lines.
        /// </summary>
        public static readonly string[] AvPatterns = new string[]
        {
            "hcsshim::ImportLayer", "failed to register layer", "Access is denied", "The process cannot access the file",
        };

        /// <summary>
        /// One Defender event as FindCfaBlock reads it: Id selects blocked (1123) or audit (1124)
        /// handling, TimeCreated is printed in sortable "s" format, and Message is searched for
        /// runtime words and path/process lines.
        /// </summary>
        public sealed class DefenderEvent
        {
            public int Id;
            public DateTime TimeCreated;
            public string Message = "";
        }

        // ----- Catalogue lookups ----------------------------------------------

        public static CatalogEntry Entry(string code)
        {
            // Exact, case-sensitive match on the code, returning null for an unknown code, so New
            // and MakeReport need codes that are in the Catalogue.
            return Catalogue.FirstOrDefault(c => c.Code == code);
        }

        /// <summary>
        /// Maps a check code to a process exit code: anything not shaped GS-PRE-ddd gives 1, a
        /// catalogue entry of severity W gives 0, and every other well-formed code gives 100 plus
        /// its three digits. Example: GS-PRE-040 gives 140, GS-PRE-052 gives 0, and null or
        /// "gs-pre-40" gives 1; a well-formed code absent from the Catalogue still gets 100 plus
        /// its number.
        /// </summary>
        public static int ExitCodeFor(string code)
        {
            Match m = Regex.Match(code ?? "", @"^GS-PRE-(\d{3})$");
            if (!m.Success)
            {
                return 1;
            }
            CatalogEntry e = Entry(code);
            if (e != null && e.Sev == "W")
            {
                return 0;
            }
            // The regex guarantees exactly three digits, so int.Parse cannot fail here and the
            // result lies between 100 and 1099.
            return 100 + int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // The block codes a GARSANIA_ACCEPT-style list may override. Only "B"
        // codes are kept; GS-PRE-050 is never on it.
        public static List<string> AcceptList(string value)
        {
            List<string> result = new List<string>();
            // Splits on runs of commas, semicolons and spaces, upper-cases each part and keeps it
            // only when it names a catalogue entry of severity B, dropping duplicates in
            // first-seen order. Example: "gs-pre-040; GS-PRE-062,gs-pre-040 GS-PRE-052" yields
            // GS-PRE-040 and GS-PRE-062, since GS-PRE-052 is a W entry.
            foreach (string part in Regex.Split(value ?? "", @"[,; ]+"))
            {
                string code = part.Trim().ToUpperInvariant();
                // Leading or trailing separators make Regex.Split return empty parts, which are
                // skipped here.
                if (code.Length == 0) continue;
                CatalogEntry e = Entry(code);
                if (e == null) continue;
                if (e.Sev != "B") continue;
                if (code == "GS-PRE-050") continue;
                if (!result.Contains(code)) result.Add(code);
            }
            return result;
        }

        // ----- Check execution ------------------------------------------------

        internal static Check New(string code, string result, string message,
            string hint = "", string evidence = "")
        {
            // An unknown code leaves entry null and reading entry.Name throws. Severity is copied
            // from the catalogue while result is the caller's choice, so an H entry can still
            // produce a "block" result.
            CatalogEntry entry = Entry(code);
            return new Check
            {
                Code = code, Name = entry.Name, Severity = entry.Sev,
                Result = result, Message = message, Hint = hint, Evidence = evidence,
            };
        }

        // whoami /groups output -> admin group membership and elevation. A deny-only
        // Administrators group counts as membership but not as elevation.
        public static void ParseWhoami(IEnumerable<string> lines, out bool isAdmin, out bool isElevated)
        {
            // admin records an Administrators line that is not deny-only and feeds only elevation;
            // adminPresent records any Administrators line and feeds only isAdmin.
            bool admin = false;
            bool adminPresent = false;
            // Copied into a list because the lines are read twice, once per line and once joined;
            // null input behaves as no lines.
            List<string> all = new List<string>(lines ?? new string[0]);
            foreach (string line in all)
            {
                if (line.Contains("S-1-5-32-544"))
                {
                    adminPresent = true;
                    if (line.IndexOf("deny only", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        admin = true;
                    }
                }
            }
            string joined = string.Join("\n", all);
            // Elevation needs a High (S-1-16-12288) or System (S-1-16-16384) integrity SID
            // anywhere in the output as well as an Administrators group that is not deny-only.
            // Example: a deny-only Administrators line with no High label gives isAdmin true and
            // isElevated false.
            bool highIntegrity = joined.Contains("S-1-16-12288") || joined.Contains("S-1-16-16384");
            isAdmin = adminPresent;
            isElevated = highIntegrity && admin;
        }

        /// <summary>
        /// Builds the check list in a fixed order, which MakeReport depends on because the first
        /// block in the list becomes the report's error. "phase2" skips OS, admin, kit, RAM, disk,
        /// proxy, ASR, exclusion and AV checks and the GS-PRE-062 endpoints; "ui" skips admin, kit
        /// and port checks; only "report" runs the MSI policy check. Docker Desktop, Controlled
        /// Folder Access and the GS-PRE-061 and GS-PRE-063 endpoint checks run in every context.
        /// </summary>
        public static List<Check> Run(Facts f, string context, IList<string> accept)
        {
            List<Check> checks = new List<Check>();
            bool isPhase2 = (context == "phase2");

            if (!isPhase2)
            {
                if (f.ProductType == 1)
                {
                    checks.Add(New("GS-PRE-020", "block",
                        "This is a client edition of Windows (" + f.Caption + "). Garsania for Windows needs Windows Server 2019, 2022 or 2025.",
                        "Use a Windows Server 2019/2022/2025 host, or the Linux/Docker kit.",
                        "ProductType=" + f.ProductType));
                }
                int build;
                // Blocks builds 1 to 17762 and 17764 to 20347; 17763 and anything from 20348 up
                // pass, and a missing, non-numeric or zero build skips the check. Example: 19041
                // blocks, while 17763 and 20500 pass.
                if (int.TryParse(f.Build ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out build)
                    && build > 0 && (build < 17763 || (build > 17763 && build < 20348)))
                {
                    string bStr = build.ToString(CultureInfo.InvariantCulture);
                    checks.Add(New("GS-PRE-021", "block",
                        "Windows build " + bStr + " is not supported. Garsania runs on Windows Server 2019 (build 17763), Windows Server 2022 (build 20348) and later.",
                        "Install Garsania on Windows Server 2019, 2022 or 2025.",
                        "build=" + bStr));
                }
                if (f.Is64 == false)
                {
                    checks.Add(New("GS-PRE-022", "block", "Garsania needs 64-bit (x64) Windows Server.",
                        "Use a 64-bit Windows Server.", "OSArchitecture=" + f.Arch));
                }
            }

            if (!isPhase2 && context != "ui")
            {
                // Not-admin and not-elevated are exclusive: GS-PRE-011 is only considered when the
                // account is not reported as a non-admin, so one run raises at most one of the
                // two.
                if (f.IsAdmin == false)
                {
                    checks.Add(New("GS-PRE-010", "block",
                        "This account is not a member of the local Administrators group.",
                        "Run the installer with an account that is a local administrator.",
                        "user groups lack S-1-5-32-544"));
                }
                else if (f.IsElevated == false)
                {
                    checks.Add(New("GS-PRE-011", "block",
                        "The installer is not running elevated. Silent installs (msiexec /qn) cannot show a UAC prompt, so Windows rejects them (msiexec 1625).",
                        "Start the installer from an elevated prompt (Run as administrator), or deploy it as SYSTEM (SCCM/Intune/GPO).",
                        "token lacks the High integrity level S-1-16-12288"));
                }
            }

            // MSI policy is judged only in the "report" context and only when the facts say the
            // policy could be read; DisableMSI of 1 or more and enforced AppLocker installer rules
            // each add a reason, and a single check lists them all.
            if (context == "report" && f.MsiPolicyKnown)
            {
                List<string> reasons = new List<string>();
                if (f.DisableMsi.HasValue && f.DisableMsi.Value >= 1)
                {
                    reasons.Add(@"Installer\DisableMSI=" + f.DisableMsi.Value.ToString());
                }
                if (f.AppLockerMsiEnforced)
                {
                    reasons.Add("AppLocker Windows Installer rules enforced");
                }
                if (reasons.Count > 0)
                {
                    checks.Add(New("GS-PRE-012", "block",
                        "Windows Installer is blocked by Group Policy (" + string.Join("; ", reasons) + ").",
                        "Ask your Windows admin to allow MSI installs on this server, or to deploy the Garsania MSI with SCCM/Intune/GPO (allow the CALVEBEX publisher in AppLocker).",
                        string.Join("; ", reasons)));
                }
            }

            // Only an explicit "notFound" status, in any case, blocks; other statuses and a
            // missing kit fact raise nothing here.
            if (!isPhase2 && context != "ui" && f.Kit != null && string.Equals(f.Kit.Status, "notFound", StringComparison.OrdinalIgnoreCase))
            {
                string hsStr = f.Kit.HttpStatus.ToString(CultureInfo.InvariantCulture);
                checks.Add(New("GS-PRE-031", "block",
                    "No Garsania kit with this kit ID exists on the CALVEBEX download server (HTTP " + hsStr + ").",
                    "Check the kit ID in your trial email (12 hexadecimal characters), or request a new trial kit.",
                    "HEAD https://calvebex.com/garsania-trials/<kit ID>-trial-kit.zip: HTTP " + hsStr));
            }

            // Blank entries are dropped, so a list holding only empty strings counts as no Docker
            // Desktop.
            List<string> existing = f.DockerDesktop.Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (existing.Count > 0)
            {
                checks.Add(New("GS-PRE-001", "block",
                    "Docker Desktop is installed. It conflicts with the native Docker Engine for Windows containers that Garsania installs (same C:\\Program Files\\Docker folder and docker_engine pipe).",
                    "Uninstall Docker Desktop (Settings > Apps), reboot, then run the Garsania installer again.",
                    string.Join("; ", existing)));
            }

            // A port held by a Garsania container is not a conflict.
            if (context != "ui")
            {
                List<PortFact> conflicts = new List<PortFact>();
                // Null port facts are skipped, and blank container names are removed before
                // ownership is judged.
                foreach (PortFact p in f.Ports.Where(x => x != null))
                {
                    List<string> containers = p.Containers.Where(x => !string.IsNullOrEmpty(x)).ToList();
                    // A port is Garsania's only when containers publish it and the Garsania flag
                    // is set; the flag alone, with no container names, still counts as a conflict.
                    bool garsaniaOwns = (containers.Count > 0) && p.Garsania;
                    // Example: port 80 in use with containers ["web"] and the flag set is not a
                    // conflict; port 443 in use with no container names is one, whatever the flag
                    // says.
                    if (p.InUse && !garsaniaOwns)
                    {
                        conflicts.Add(p);
                    }
                }
                if (conflicts.Count > 0)
                {
                    // Three lists filled in step, one entry per conflicting port in conflict
                    // order, so index i in each refers to the same port when the message is built.
                    List<string> howList = new List<string>();
                    List<string> evidenceList = new List<string>();
                    List<string> portStrings = new List<string>();
                    foreach (PortFact p in conflicts)
                    {
                        List<string> howParts = p.Listeners.Where(x => !string.IsNullOrEmpty(x)).ToList();
                        List<string> containerNames = p.Containers.Where(x => !string.IsNullOrEmpty(x)).ToList();
                        List<string> ev = new List<string>();
                        if (howParts.Count > 0)
                        {
                            ev.Add(string.Join(", ", howParts));
                        }
                        if (containerNames.Count > 0)
                        {
                            ev.Add("container " + string.Join(", ", containerNames));
                        }
                        // When neither a listener nor a container is named, the port is described
                        // as held by Windows itself.
                        howList.Add(ev.Count > 0 ? string.Join("; ", ev) : "reserved by Windows (HTTP.sys, for example IIS, or a port exclusion)");
                        string pStr = p.Port.ToString(CultureInfo.InvariantCulture);
                        portStrings.Add(pStr);
                        evidenceList.Add("port " + pStr + " inUse=True; listeners=" + string.Join(", ", howParts)
                            + "; containers=" + string.Join(", ", containerNames) + "; garsania=" + B(p.Garsania));
                    }
                    string msg;
                    // One port gets a singular sentence; several get "port N: how" pairs joined by
                    // semicolons, e.g. "Ports 80, 443 are in use (port 80: ...; port 443: ...)".
                    if (conflicts.Count == 1)
                    {
                        msg = "Port " + portStrings[0] + " is in use (" + howList[0] + "). Garsania publishes ports 80 and 443 on this server, so its containers cannot start.";
                    }
                    else
                    {
                        List<string> howParts = new List<string>();
                        for (int i = 0; i < conflicts.Count; i++)
                        {
                            howParts.Add("port " + portStrings[i] + ": " + howList[i]);
                        }
                        msg = "Ports " + string.Join(", ", portStrings) + " are in use (" + string.Join("; ", howParts) + "). Garsania publishes ports 80 and 443 on this server, so its containers cannot start.";
                    }
                    checks.Add(New("GS-PRE-040", "block", msg,
                        "Stop or reconfigure the service that uses the port (for IIS: stop the W3SVC service or remove its bindings on these ports), then run the installer again.",
                        string.Join("; ", evidenceList)));
                }
            }

            if (!isPhase2)
            {
                double? memBytes = null;
                // Uses the larger of the two RAM figures, ignoring missing ones. Example: 3.9e9
                // reported and 4.29e9 installed gives 4.29e9, which is at least MinRamBytes but
                // below RecRamBytes, so the result is the GS-PRE-052 warning rather than a block.
                foreach (double? c in new double?[] { f.RamBytes, f.RamInstalledBytes })
                {
                    if (c.HasValue && (!memBytes.HasValue || c.Value > memBytes.Value))
                    {
                        memBytes = c.Value;
                    }
                }
                // No figure, or a zero or negative one, raises no RAM check at all.
                if (memBytes.HasValue && memBytes.Value > 0)
                {
                    string mem = Text.Gb(memBytes.Value);
                    string evid = "TotalPhysicalMemory=" + Num(f.RamBytes)
                        + "; installed=" + Num(f.RamInstalledBytes)
                        + "; used=" + Num(memBytes);
                    if (memBytes.Value < MinRamBytes)
                    {
                        checks.Add(New("GS-PRE-051", "block",
                            "This server has " + mem + " GB RAM. Garsania runs 7 Windows containers and needs at least 4 GB (8 GB recommended).",
                            "Add memory (at least 4 GB, 8 GB recommended).", evid));
                    }
                    else if (memBytes.Value < RecRamBytes)
                    {
                        checks.Add(New("GS-PRE-052", "warn",
                            "This server has " + mem + " GB RAM. Garsania works, but 8 GB is recommended for 7 Windows containers.",
                            "Add memory if Garsania runs slowly.", evid));
                    }
                }

                // Every listed disk is compared and the one with least free space decides; the
                // evidence still lists all disks with their roles.
                List<DiskFact> systemDisks = f.Disks.Where(d => d != null).ToList();
                if (systemDisks.Count > 0)
                {
                    DiskFact worst = systemDisks.OrderBy(d => d.FreeBytes).First();
                    if (worst.FreeBytes < MinDiskBytes)
                    {
                        string evid = string.Join("; ", systemDisks.Select(d => d.Drive + " free=" + Text.Gb(d.FreeBytes) + " GB ("
                            + string.Join(",", d.Roles) + ")"));
                        // The hint follows the worst disk's roles: the system drive must be freed
                        // or extended, while any other disk can be relieved by moving Docker's
                        // data-root.
                        string hint = worst.Roles.Contains("system drive")
                            ? "Free space on " + worst.Drive + " or extend it. The system drive always needs 100 GB free, even when Docker's data-root is on another disk."
                            : "Free space on " + worst.Drive + ", or move Docker's data-root (C:\\ProgramData\\docker\\config\\daemon.json) to a disk with 100 GB free.";
                        checks.Add(New("GS-PRE-050", "block",
                            "Only " + Text.Gb(worst.FreeBytes) + " GB free on " + worst.Drive + " (" + string.Join(", ", worst.Roles) + "). Garsania needs at least 100 GB free for Windows container images and data.",
                            hint, evid));
                    }
                }
            }

            ProxyInfo p0 = f.Proxy;
            // The proxy warning is skipped in "phase2", but the proxy URI still tags every
            // unreachable-endpoint message below in every context.
            if (p0 != null && !string.IsNullOrEmpty(p0.Uri) && !isPhase2)
            {
                checks.Add(New("GS-PRE-060", "warn",
                    "A proxy is configured (" + p0.Uri + ", from " + p0.Source + "). The installer downloads through it.",
                    "If downloads fail, allow the Garsania and Docker hosts on the proxy. If it inspects TLS, import its CA into LocalMachine\\Root.",
                    p0.Source + ": " + p0.Uri));
            }

            string reachSuffix = (p0 != null && !string.IsNullOrEmpty(p0.Uri)) ? " via proxy " + p0.Uri : "";
            // Codes are handled in this order, so resulting checks appear as 062, 061, 063; each
            // code yields at most one check, naming the first failing endpoint's host and listing
            // every failing URL with its error as evidence.
            foreach (string code in new string[] { "GS-PRE-062", "GS-PRE-061", "GS-PRE-063" })
            {
                // CALVEBEX hosts are not checked in "phase2"; Docker and GitHub hosts still are.
                if (isPhase2 && code == "GS-PRE-062")
                {
                    continue;
                }
                List<Endpoint> bad = f.Endpoints.Where(e => e != null && e.Code == code && !e.Ok).ToList();
                if (bad.Count == 0) continue;
                Endpoint first = bad[0];
                // first.Url must be an absolute URI; the Uri constructor throws on a relative or
                // malformed string.
                string hostName = new Uri(first.Url).Host;
                string msg;
                string hint;
                if (code == "GS-PRE-062")
                {
                    msg = "Cannot reach CALVEBEX services (" + hostName + reachSuffix + "): " + first.Error + ".";
                    hint = "Allow HTTPS (443) to calvebex.com and api.backoffice.calvebex.com, directly or on your proxy.";
                }
                else if (code == "GS-PRE-061")
                {
                    msg = "Cannot reach Docker Hub / download.docker.com (" + hostName + reachSuffix + "): " + first.Error + ".";
                    hint = "Allow HTTPS (443) to download.docker.com, registry-1.docker.io, auth.docker.io and production.cloudflare.docker.com (the Garsania images are calvebex/* on Docker Hub), or configure a registry mirror.";
                }
                else
                {
                    msg = "Cannot reach GitHub (" + hostName + reachSuffix + ", Docker Compose download): " + first.Error + ".";
                    hint = "Allow HTTPS (443) to github.com and objects.githubusercontent.com.";
                }
                // GitHub failures only warn outside "phase2"; CALVEBEX and Docker failures always
                // block.
                string result = (code == "GS-PRE-063" && !isPhase2) ? "warn" : "block";
                checks.Add(New(code, result, msg, hint, string.Join("; ", bad.Select(x => x.Url + ": " + x.Error))));
            }

            // Defender: Controlled Folder Access over Docker's folders blocks; ASR rules
            // and missing exclusions only warn.
            DefenderFacts def = f.Defender;
            if (def != null && def.Present)
            {
                // Docker paths from the facts, or the default data-root when none are given, are
                // the targets a protected folder must be a prefix of.
                List<string> targets = f.DockerPaths.Where(x => !string.IsNullOrEmpty(x)).ToList();
                if (targets.Count == 0)
                {
                    targets.Add(@"C:\ProgramData\docker");
                }
                // CfaMode 1 is the only mode that can block. A protected folder hits when a target
                // starts with it, trailing backslash removed and case ignored. Example: protected
                // "C:\ProgramData\" covers target "C:\ProgramData\docker".
                if (def.CfaMode == 1)
                {
                    List<string> protectedHit = def.CfaProtected.Where(x => !string.IsNullOrEmpty(x))
                        .Where(p => { string pp = p.TrimEnd('\\'); return targets.Any(t => t.StartsWith(pp, StringComparison.OrdinalIgnoreCase)); })
                        .ToList();
                    // Any allowed application ending in \dockerd.exe suppresses the block; a bare
                    // "dockerd.exe" with no preceding backslash does not count.
                    List<string> allowed = def.CfaAllowed.Where(x => Regex.IsMatch(x ?? "", @"\\dockerd\.exe$", RegexOptions.IgnoreCase)).ToList();
                    if (protectedHit.Count > 0 && allowed.Count == 0)
                    {
                        checks.Add(New("GS-PRE-081", "block",
                            "Microsoft Defender Controlled Folder Access protects " + string.Join(", ", protectedHit)
                            + ", so dockerd.exe cannot write Windows container image layers.",
                            @"Allow Docker: Add-MpPreference -ControlledFolderAccessAllowedApplications 'C:\Program Files\Docker\dockerd.exe','C:\Program Files\Docker\docker.exe' (or remove the folder from the protected list), then run the installer again.",
                            "EnableControlledFolderAccess=1; protected: " + string.Join(", ", protectedHit)));
                    }
                }

                if (!isPhase2)
                {
                    List<string> asrHits = new List<string>();
                    // AsrIds and AsrActions are read as parallel lists by index; IDs are
                    // lower-cased before lookup, and an ID with no matching action entry is
                    // skipped.
                    for (int i = 0; i < def.AsrIds.Count; i++)
                    {
                        string id = (def.AsrIds[i] ?? "").ToLowerInvariant();
                        if (AsrRules.ContainsKey(id) && i < def.AsrActions.Count)
                        {
                            int act = def.AsrActions[i];
                            if (act == 1 || act == 6) // Block or Warn
                            {
                                asrHits.Add(id + " (" + AsrRules[id] + ")");
                            }
                        }
                    }
                    if (asrHits.Count > 0)
                    {
                        checks.Add(New("GS-PRE-080", "warn",
                            "Defender Attack Surface Reduction rules in Block/Warn mode can stop freshly downloaded dockerd.exe / docker-compose.exe and the installer scripts: " + string.Join("; ", asrHits) + ".",
                            "If the install fails, add ASR exclusions: Add-MpPreference -AttackSurfaceReductionOnlyExclusions 'C:\\Program Files\\Docker\\*','C:\\Program Files\\Garsania\\*','C:\\ProgramData\\CALVEBEX\\Garsania\\Installer\\*'.",
                            string.Join("; ", asrHits)));
                    }
                    // Missing either the data-root path exclusion or the dockerd.exe process
                    // exclusion raises the warning; the evidence shows which of the two was found.
                    if (def.RealTime)
                    {
                        bool excPath = def.ExclusionPath.Any(x => Regex.IsMatch(x ?? "", @"(?i)\\ProgramData\\docker"));
                        bool excProc = def.ExclusionProcess.Any(x => Regex.IsMatch(x ?? "", @"(?i)dockerd\.exe"));
                        if (!excPath || !excProc)
                        {
                            checks.Add(New("GS-PRE-082", "warn",
                                "Microsoft Defender real-time protection scans Docker's data folder; Microsoft recommends excluding it (performance and layer corruption).",
                                "Add-MpPreference -ExclusionPath 'C:\\ProgramData\\docker' -ExclusionProcess 'dockerd.exe','vmcompute.exe','vmwp.exe'",
                                "ExclusionPath has docker data-root: " + B(excPath) + "; ExclusionProcess has dockerd.exe: " + B(excProc)));
                        }
                    }
                }
            }

            List<AvFinding> av = f.Av.Where(x => x != null).ToList();
            if (av.Count > 0 && !isPhase2)
            {
                // Any confidence other than "low", including null, counts as high.
                List<AvFinding> high = av.Where(x => x.Confidence != "low").ToList();
                List<AvFinding> low = av.Where(x => x.Confidence == "low").ToList();
                // The folder named in the hint is the first Docker path containing "garsania" in
                // any case, with a fixed Program Files path as fallback.
                string kitFolder = f.DockerPaths.FirstOrDefault(x => Regex.IsMatch(x ?? "", @"(?i)garsania")) ?? @"C:\Program Files\Garsania";
                string detail = "";
                if (high.Count > 0)
                {
                    detail = "Security software detected: " + string.Join(", ", high.Select(x => x.Vendor).Distinct())
                        + " (" + string.Join(", ", high.Select(x => x.Name).Distinct())
                        + "). It can block Docker from writing or starting Windows container layers.";
                }
                // Low-confidence text is appended after the high-confidence text; Trim removes the
                // leading space when there was no high-confidence part.
                if (low.Count > 0)
                {
                    detail = (detail + " Lower confidence: " + string.Join(", ", low.Select(x => x.Vendor).Distinct())
                        + " (" + string.Join(", ", low.Select(x => x.Name).Distinct())
                        + ") is installed; if a protection integration (e.g. Elastic Defend) is added to it, it can block Docker the same way.").Trim();
                }
                string hint = "If Docker fails to start or pull images, ask your security team to exclude: C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe, containerd.exe / containerd-shim (if present), the image and layer folders C:\\ProgramData\\docker\\windowsfilter and C:\\ProgramData\\docker\\image, and the Garsania install and kit folders " + kitFolder + " (including garsania-kit.zip and _kit_extract).";
                // Vendor names starting with "Elastic", matched case-sensitively, add the
                // Elastic-specific instruction.
                if (av.Any(x => Regex.IsMatch(x.Vendor ?? "", @"^Elastic")))
                {
                    hint += " Elastic: add them as Trusted applications / Endpoint exceptions in the Elastic Defend integration policy (Kibana > Security > Manage).";
                }
                checks.Add(New("GS-PRE-083", "warn", detail, hint,
                    string.Join("; ", av.Select(x => x.Vendor + ": " + x.Name + " (" + x.Source + (x.Confidence == "low" ? ", low confidence" : "") + ")"))));
            }

            // A null accept list overrides nothing.
            IList<string> acceptList = accept ?? new List<string>();
            // Accepted block codes become warnings; GS-PRE-050 never does.
            foreach (Check c in checks)
            {
                // Only checks whose catalogue severity is B and whose result is block are
                // downgraded, and they are marked Overridden so FormatLines can say so; H blocks
                // stay blocks even when listed. The severity test repeats AcceptList's filter
                // because Run takes any IList.
                if (c.Result == "block" && c.Severity == "B" && c.Code != "GS-PRE-050" && acceptList.Contains(c.Code))
                {
                    c.Result = "warn";
                    c.Overridden = true;
                }
            }
            return checks;
        }

        private static string Num(double? v)
        {
            // "R" keeps the full round-trip value in evidence text, and a missing value prints as
            // empty, e.g. "installed=".
            return v.HasValue ? v.Value.ToString("R", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Fixed True/False text for evidence strings, independent of culture.
        /// </summary>
        private static string B(bool b) { return b ? "True" : "False"; }

        public static Report MakeReport(List<Check> checks, string context)
        {
            // The first block in list order fills every error field, so the order in which Run
            // adds checks decides which failure is reported when several block.
            Check firstBlock = checks.FirstOrDefault(c => c.Result == "block");
            Report r = new Report();
            r.Context = context;
            r.Checks = checks;
            r.TimestampUtc = Utc.Now();
            if (firstBlock != null)
            {
                r.Result = "block";
                r.ErrorCode = firstBlock.Code;
                r.ErrorName = firstBlock.Name;
                r.Message = firstBlock.Message;
                r.Hint = firstBlock.Hint;
                r.ExitCode = ExitCodeFor(firstBlock.Code);
                // Tel is null for entries without a telemetry code, which leaves TelemetryCode
                // null.
                r.TelemetryCode = Entry(firstBlock.Code).Tel;
            }
            else
            {
                // Without a block, any warning, including overridden blocks, makes the result
                // warn; otherwise pass.
                r.Result = checks.Any(c => c.Result == "warn") ? "warn" : "pass";
            }
            return r;
        }

        public static List<string> FormatLines(IEnumerable<Check> checks)
        {
            List<string> lines = new List<string>();
            foreach (Check c in checks)
            {
                // Results other than block and warn are not printed.
                if (c.Result != "block" && c.Result != "warn") continue;
                string tag = c.Result == "block" ? "[FAILED]" : "[WARNING]";
                lines.Add(tag + " " + c.Code + " " + c.Name + ": " + c.Message + (c.Overridden ? " (accepted with GARSANIA_ACCEPT)" : ""));
                if (!string.IsNullOrEmpty(c.Hint))
                {
                    // The hint goes on its own indented line directly after its check.
                    lines.Add("    Fix: " + c.Hint);
                }
            }
            return lines;
        }

        // TCP listeners parsed from `netstat -ano -p TCP` rows ("TCP 0.0.0.0:80
        // 0.0.0.0:0 LISTENING 4").
        public static List<KeyValuePair<int, int>> ParseNetstat(IEnumerable<string> lines, IList<int> ports)
        {
            List<KeyValuePair<int, int>> found = new List<KeyValuePair<int, int>>();
            foreach (string l in lines ?? new string[0])
            {
                string text = l ?? "";
                // The foreign address must end in :0, as listening rows do, and the trailing
                // number on the row is the PID. Example: "  TCP    [::]:443   [::]:0   LISTENING
                // 4" gives (443, 4).
                Match m = Regex.Match(text, @"^\s*TCP\s+\S+:(\d+)\s+\S+:0\s+.*?(\d+)\s*$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                int port = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int pid = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // ports must not be null; rows for other ports are dropped, and a repeated
                // port/PID pair, such as the IPv4 and IPv6 rows of one process, is kept once.
                if (!ports.Contains(port)) continue;
                if (found.Any(x => x.Key == port && x.Value == pid)) continue;
                found.Add(new KeyValuePair<int, int>(port, pid));
            }
            return found;
        }

        // docker ps output lines: "<id>|<Ports>|<image>|<labels>". A port counts as
        // Garsania's when every container publishing it runs a calvebex image or
        // belongs to a compose project that has one.
        public static List<DockerPortInfo> ParseDockerPs(IEnumerable<string> lines, IList<int> ports)
        {
            List<string[]> rows = new List<string[]>();
            foreach (string l in lines ?? new string[0])
            {
                // Splitting into at most four parts leaves any further '|' inside the labels
                // field; rows with fewer than four fields are ignored.
                string[] p = (l ?? "").Split(new char[] { '|' }, 4);
                if (p.Length < 4) continue;
                string project = "";
                Match pm = Regex.Match(p[3], @"(?:^|,)com\.docker\.compose\.project=([^,]*)", RegexOptions.IgnoreCase);
                if (pm.Success) project = pm.Groups[1].Value.Trim();
                // Row layout: [0] id, [1] Ports text, [2] compose project ("" if none), [3] "1" if
                // the image is calvebex/ or docker.io/calvebex/.
                rows.Add(new string[] { p[0].Trim(), p[1], project,
                    Regex.IsMatch(p[2].Trim(), @"^(docker\.io/)?calvebex/", RegexOptions.IgnoreCase) ? "1" : "0" });
            }
            // A compose project counts as the product's once any container in it runs a matching
            // image, so its other containers are accepted too.
            HashSet<string> garsaniaProjects = new HashSet<string>(rows.Where(r => r[2].Length > 0 && r[3] == "1").Select(r => r[2]));
            List<DockerPortInfo> result = new List<DockerPortInfo>();
            foreach (int port in ports)
            {
                List<string[]> forPort = rows.Where(r => r[1].IndexOf(":" + port.ToString(CultureInfo.InvariantCulture) + "->", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // A port with no publishing container is not Garsania's; one foreign container
                // clears the flag for the whole port.
                bool garsania = forPort.Count > 0;
                foreach (string[] r in forPort)
                {
                    if (r[2].Length > 0 && garsaniaProjects.Contains(r[2])) continue;
                    if (r[3] == "1") continue;
                    garsania = false;
                }
                // Every requested port gets an entry, even one with no containers, whose flag is
                // then false.
                result.Add(new DockerPortInfo { Port = port, Containers = forPort.Select(r => r[0]).ToList(), Garsania = garsania });
            }
            return result;
        }

        // First line that matches one of the AV block patterns, trimmed; "" if none.
        public static string FindAvBlockText(IEnumerable<string> lines)
        {
            // Lines are the outer loop, so the earliest matching line wins regardless of which
            // pattern it matched.
            foreach (string line in lines ?? new string[0])
            {
                foreach (string pattern in AvPatterns)
                {
                    if ((line ?? "").IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return line.Trim();
                    }
                }
            }
            return "";
        }

        // Third-party AV from service/driver, folder and SecurityCenter2 names. Known
        // vendor services, Elastic Endpoint services and folders, and non-Defender
        // SecurityCenter2 names are high confidence; Elastic Agent services and folders
        // are low confidence and only reported when no Elastic Endpoint hit was found.
        public static List<AvFinding> AvFindings(IList<string> services, IList<string> folders, IList<string> securityCenterNames)
        {
            List<AvFinding> findings = new List<AvFinding>();
            List<string> svc = (services ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).ToList();

            // Each known service name present, compared case-insensitively, adds its own
            // high-confidence finding, so one vendor can appear several times.
            foreach (KeyValuePair<string, string[]> v in AvVendors)
            {
                foreach (string n in v.Value)
                {
                    if (svc.Contains(n, StringComparer.OrdinalIgnoreCase))
                    {
                        findings.Add(new AvFinding(v.Key, n, "service/driver", "high"));
                    }
                }
            }

            List<AvFinding> elasticHits = new List<AvFinding>();
            foreach (string n in ElasticEndpointServices)
            {
                if (svc.Contains(n, StringComparer.OrdinalIgnoreCase))
                {
                    elasticHits.Add(new AvFinding("Elastic Defend", n, "service/driver", "high"));
                }
            }
            foreach (string p in (folders ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)))
            {
                foreach (string dir in ElasticEndpointDirs)
                {
                    if (p.TrimEnd('\\').EndsWith("\\" + dir, StringComparison.OrdinalIgnoreCase))
                    {
                        elasticHits.Add(new AvFinding("Elastic Defend", p, "folder", "high"));
                    }
                }
            }
            // SecurityCenter2 product names: Defender is skipped, Elastic names count
            // as Elastic Defend hits.
            foreach (string name in (securityCenterNames ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)))
            {
                if (Regex.IsMatch(name, @"Windows Defender|Microsoft Defender", RegexOptions.IgnoreCase))
                {
                    continue;
                }
                if (name.IndexOf("Elastic", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    elasticHits.Add(new AvFinding("Elastic Defend", name, "SecurityCenter2", "high"));
                }
                else
                {
                    findings.Add(new AvFinding(name, name, "SecurityCenter2", "high"));
                }
            }
            // Elastic Defend hits are appended after the vendor and other security-center
            // findings; only when there are none are Elastic Agent services and folders searched,
            // with low confidence.
            findings.AddRange(elasticHits);
            if (elasticHits.Count == 0)
            {
                foreach (string n in ElasticAgentServices)
                {
                    if (svc.Contains(n, StringComparer.OrdinalIgnoreCase))
                    {
                        findings.Add(new AvFinding("Elastic Agent", n, "service", "low"));
                    }
                }
                foreach (string p in (folders ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)))
                {
                    foreach (string dir in ElasticAgentDirs)
                    {
                        if (p.TrimEnd('\\').EndsWith("\\" + dir, StringComparison.OrdinalIgnoreCase))
                        {
                            findings.Add(new AvFinding("Elastic Agent", p, "folder", "low"));
                        }
                    }
                }
            }
            return findings;
        }

        // Evidence that Controlled Folder Access blocked the container runtime:
        //   1. a Defender event that mentions the runtime: 1123 (blocked), or 1124
        //      (audited) together with an access-denied line in the text;
        //   2. with CFA on, an access-denied line that names a protected folder and
        //      the runtime.
        // Returns "" when nothing matches.
        public static string FindCfaBlock(IEnumerable<DefenderEvent> events, string text, int cfaMode, IEnumerable<string> protectedFolders)
        {
            // Access-denied lines are collected from the text first, matching several spellings
            // including 0x80070005 and a whole-word "error 5".
            List<string> denied = (Regex.Split(text ?? "", @"\r?\n")
                .Where(l => Regex.IsMatch(l, @"(?i)access is denied|access denied|0x80070005|E_ACCESSDENIED|error 5\b"))
                .ToList());
            List<DefenderEvent> runtimeEvents = new List<DefenderEvent>();
            foreach (DefenderEvent ev in events ?? new DefenderEvent[0])
            {
                if (ev == null) continue;
                // Only events that mention the container runtime or Garsania are considered.
                if (Regex.IsMatch(ev.Message ?? "", @"(?i)docker|garsania|windowsfilter|containerd"))
                {
                    runtimeEvents.Add(ev);
                }
            }
            // Keeps up to two message lines mentioning path or process, joined by a space, as the
            // quoted detail.
            string UsefulLine(string msg)
            {
                List<string> took = (msg ?? "").Split('\n')
                    .Where(l => Regex.IsMatch(l, @"(?i)path|process"))
                    .Take(2).ToList();
                return string.Join(" ", took).Trim();
            }
            // Events are tried in the given order; the first 1123, or the first 1124 when any
            // access-denied line exists anywhere in the text, is returned.
            foreach (DefenderEvent ev in runtimeEvents)
            {
                string ts = ev.TimeCreated.ToString("s", CultureInfo.InvariantCulture);
                string line = UsefulLine(ev.Message);
                if (ev.Id == 1123)
                {
                    return "Defender Controlled Folder Access event 1123 (blocked) at " + ts + ": " + line;
                }
                if (ev.Id == 1124 && denied.Count > 0)
                {
                    return "Defender Controlled Folder Access event 1124 (audit) at " + ts + " with access denied: " + line + "; " + denied[0].Trim();
                }
            }
            // Fallback: with CFA on, one access-denied line must contain both a protected folder
            // (trailing backslash removed) and a runtime word. Example: folder "C:\ProgramData\"
            // and line "Access is denied: C:\ProgramData\docker\windowsfilter" match.
            if (cfaMode == 1 && denied.Count > 0)
            {
                foreach (string line in denied)
                {
                    foreach (string folder in (protectedFolders ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)))
                    {
                        string pp = folder.TrimEnd('\\');
                        if (line.IndexOf(pp, StringComparison.OrdinalIgnoreCase) >= 0
                            && Regex.IsMatch(line, @"(?i)docker|garsania|windowsfilter|containerd"))
                        {
                            return "Controlled Folder Access is on and protects " + pp + "; access denied: " + line.Trim();
                        }
                    }
                }
            }
            return "";
        }
    }
}
