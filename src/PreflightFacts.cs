/*
 * Collects the machine facts that the preflight checks evaluate, filling one Facts object. Gather
 * covers OS identity, admin and elevation, installer policy, Docker Desktop traces, memory, free
 * space per drive, proxy, endpoint reachability, the kit download, port bindings, Defender
 * settings and other security products. Most probes sit in their own try, so a failing WMI
 * namespace, external tool or HTTP request leaves that fact at its default instead of stopping the
 * rest. WMI reads go through Wmi.Query, and HTTP probes are HEAD requests made by Probe after
 * Gather has called Net.EnableTls12. Defender facts come from WMI with a registry fallback, and
 * the event helpers search Defender's operational log for recent blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Garsania.Setup {
/// <summary>
/// The preflight probe: gathers the machine facts the preflight rules are checked against.
/// </summary>
public static class FactsProbe {
    /// <summary>
    /// context picks the probes that run: "phase2" skips the GS-PRE-062 endpoint, the kit HEAD runs
    /// only for "msi", "ps1" and "report" with a non-blank kitId, and "ui" skips the port probe.
    /// </summary>
    public static Facts Gather(string installFolder, string context, bool skipNetwork, string kitId = null) {
        Facts facts = new Facts();
        // A null or empty folder falls back to the default, so the disk rows and Docker paths
        // still have an install location.
        if (string.IsNullOrEmpty(installFolder)) installFolder = Paths.DefaultInstallFolder;
        // The variable can force network probes off but never on; any value other than exactly "1"
        // leaves the argument as passed.
        if (Environment.GetEnvironmentVariable("GARSANIA_PREFLIGHT_SKIP_NETWORK") == "1") skipNetwork = true;
        // Called before any HTTP probe because Probe and KitProbe use HttpWebRequest, which reads
        // these process-wide settings.
        Net.EnableTls12();

        // ---- identity; rule input ---------------------------------------------
        try {
            // Only the first row is read; if the query throws, every identity field keeps its
            // default.
            foreach (ManagementBaseObject o in Wmi.Query("root\\cimv2",
                "SELECT ProductType, Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem")) {
                facts.ProductType = Convert.ToInt32(o["ProductType"]);
                facts.Caption = Convert.ToString(o["Caption"]);
                facts.Build = Convert.ToString(o["BuildNumber"]);
                facts.Arch = Convert.ToString(o["OSArchitecture"]);
                // A substring test on the architecture text, so a value such as "64-bit" counts
                // and a missing value gives false.
                facts.Is64 = (facts.Arch ?? "").Contains("64");
                break;
            }
        } catch { }

        bool isAdmin, isElevated;
        // When Identity returns false, neither source answered, so IsAdmin and IsElevated keep
        // their defaults instead of being set to a guessed false.
        if (Identity(out isAdmin, out isElevated)) {
            facts.IsAdmin = isAdmin;
            facts.IsElevated = isElevated;
        }

        // Marked known before the read; a missing DisableMSI value leaves DisableMsi at its
        // default, and a value that won't convert to long is ignored.
        facts.MsiPolicyKnown = true;
        object msiPolicy = Reg.Value("SOFTWARE\\Policies\\Microsoft\\Windows\\Installer", "DisableMSI", RegistryHive.LocalMachine);
        if (msiPolicy != null) {
            try { facts.DisableMsi = Convert.ToInt64(msiPolicy); } catch { }
        }
        // Only the exact string "1" counts as enforced; a missing value becomes "" and so false.
        facts.AppLockerMsiEnforced = Convert.ToString(
            Reg.Value("SOFTWARE\\Policies\\Microsoft\\Windows\\SrpV2\\Msi", "EnforcementMode", RegistryHive.LocalMachine) ?? "") == "1";

        // ---- Docker Desktop ----------------------------------------------------
        string[] ddKeys = { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Docker Desktop",
                            "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Docker Desktop",
                            "SOFTWARE\\Docker Inc.\\Docker Desktop" };
        // Each trace found is recorded with its source, so the list can hold up to five entries,
        // and an empty list means no trace was seen.
        foreach (string k in ddKeys) if (Reg.KeyExists(k)) facts.DockerDesktop.Add("registry HKLM:\\" + k);
        if (Reg.KeyExists("SYSTEM\\CurrentControlSet\\Services\\com.docker.service")) facts.DockerDesktop.Add("service com.docker.service");
        string ddFile = Path.Combine(Paths.ProgramFiles, "Docker\\Docker\\Docker Desktop.exe");
        if (File.Exists(ddFile)) facts.DockerDesktop.Add("file " + ddFile);

        // ---- resources ---------------------------------------------------------
        try {
            // TotalPhysicalMemory is the memory the OS reports; the next query sums the installed
            // module capacities separately.
            foreach (ManagementBaseObject o in Wmi.Query("root\\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) {
                facts.RamBytes = Convert.ToDouble(o["TotalPhysicalMemory"]);
                break;
            }
        } catch { }
        try {
            double sum = 0;
            foreach (ManagementBaseObject o in Wmi.Query("root\\cimv2", "SELECT Capacity FROM Win32_PhysicalMemory")) sum += Convert.ToDouble(o["Capacity"]);
            // Left unset when the sum is zero, for example when the query returns no rows.
            if (sum > 0) facts.RamInstalledBytes = sum;
        } catch { }

        // disk rows: system drive, data-root and install folder, grouped per drive
        string dataRoot = Docker.DataRoot();
        // Duplicates are removed by ordinal, case-sensitive comparison, so the same path written
        // in different case stays twice.
        facts.DockerPaths = new string[] { dataRoot, Path.Combine(Paths.ProgramData, "docker"), installFolder }.Distinct(StringComparer.Ordinal).ToList();
        // Groups role names by drive so each drive gets one free-space query; e.g. system drive C:
        // and an install folder on C:\X give one C: row with roles "system drive" and "install
        // folder".
        List<KeyValuePair<string, List<string>>> roles = new List<KeyValuePair<string, List<string>>>();
        foreach (string[] r in new string[][] { new string[] { Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "system drive" },
                                                new string[] { dataRoot, "Docker data-root" },
                                                new string[] { installFolder, "install folder" } }) {
            // Entries without a leading drive letter, such as UNC paths or a null data-root, are
            // skipped and give no disk row.
            Match m = Regex.Match(r[0] ?? "", "^([A-Za-z]:)");
            if (!m.Success) continue;
            string drv = m.Groups[1].Value.ToUpperInvariant();
            // FirstOrDefault on this struct yields a pair with a null Key when no drive matches,
            // which is how a new group is detected; the inner list is shared, so adding to
            // row.Value updates the stored pair.
            KeyValuePair<string, List<string>> row = roles.FirstOrDefault(x => x.Key == drv);
            if (row.Key == null) { row = new KeyValuePair<string, List<string>>(drv, new List<string>()); roles.Add(row); }
            row.Value.Add(r[1]);
        }
        foreach (KeyValuePair<string, List<string>> g in roles) {
            try {
                // The drive placed in the WQL is the letter-and-colon captured by the regex above;
                // a drive with no WMI row, or a query that throws, produces no DiskFact.
                foreach (ManagementBaseObject o in Wmi.Query("root\\cimv2", "SELECT FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" + g.Key + "'")) {
                    DiskFact d = new DiskFact { Drive = g.Key, FreeBytes = Convert.ToDouble(o["FreeSpace"]) };
                    d.Roles.AddRange(g.Value);
                    facts.Disks.Add(d);
                    break;
                }
            } catch { }
        }

        // ---- the machine's proxy, once ----------------------------------------
        facts.Proxy = Proxy.System("https://calvebex.example/garsania-trials/");

        // ---- network + TLS interception ----------------------------------------
        if (!skipNetwork) {
            // Codes whose endpoint already failed; later endpoints with the same code are skipped,
            // so one unreachable service is reported once.
            HashSet<string> failedCodes = new HashSet<string>();
            foreach (string[] ep in Preflight.Endpoints) {
                string code = ep[0];
                string url = ep[1];
                // In the phase2 context this one endpoint code is never probed.
                if (context == "phase2" && code == "GS-PRE-062") continue;
                if (failedCodes.Contains(code)) continue;
                // The proxy is resolved per URL because the system configuration can route
                // different hosts differently.
                string epProxy = Proxy.System(url).Uri;
                Endpoint got = Probe(url, epProxy, 15);
                // The retry happens only when no HTTP status came back (DNS, refused connection,
                // timeout, TLS); any status, even an error, is taken as it is. The second record
                // replaces the first and keeps the first error in FirstError.
                if (!got.Ok && !got.Status.HasValue) {
                    Thread.Sleep(2000);
                    Endpoint again = Probe(url, epProxy, 15);
                    again.Attempts = 2;
                    again.FirstError = got.Error;
                    got = again;
                }
                got.Code = code;
                facts.Endpoints.Add(got);
                // Failed endpoints are still recorded; only their code is blocked for later
                // entries.
                if (!got.Ok) failedCodes.Add(code);
            }
        }

        // An empty KitFact stays in place when the kit probe doesn't run, so Kit is never null.
        facts.Kit = new KitFact();
        if (!skipNetwork && (context == "msi" || context == "ps1" || context == "report") && !string.IsNullOrWhiteSpace(kitId)) {
            try { facts.Kit = KitProbe(kitId); }
            catch (Exception ex) { facts.Kit = new KitFact { Status = "error", Error = ex.Message }; }
        }

        // ---- ports -------------------------------------------------------------
        if (context != "ui") {
            // A failure of the whole port probe leaves an empty list rather than null.
            try { facts.Ports = PortProbe(Preflight.Ports); } catch { facts.Ports = new List<PortFact>(); }
        }

        // ---- Defender ----------------------------------------------------------
        facts.Defender = Defender();

        // ---- third-party AV + EDR ----------------------------------------------
        List<string> svcNames = Preflight.AvVendors.SelectMany(v => v.Value)
            .Concat(Preflight.ElasticEndpointServices).Concat(Preflight.ElasticAgentServices)
            .Where(n => Reg.KeyExists("SYSTEM\\CurrentControlSet\\Services\\" + n)).ToList();
        // Only directories under Program Files are checked, and those that don't exist are
        // dropped.
        List<string> dirPaths = Preflight.ElasticEndpointDirs.Concat(Preflight.ElasticAgentDirs)
            .Select(d => Path.Combine(Paths.ProgramFiles, d)).Where(Directory.Exists).ToList();
        List<string> registered = new List<string>();
        // Products registered with Security Center, by display name; empty names are skipped, and
        // a query that throws leaves the list empty.
        try { foreach (ManagementBaseObject o in Wmi.Query("root\\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct")) { string dn = Convert.ToString(o["displayName"]); if (!string.IsNullOrEmpty(dn)) registered.Add(dn); } } catch { }
        // The installed services, existing directories and registered products are combined into
        // findings by Preflight.AvFindings.
        facts.Av = Preflight.AvFindings(svcNames, dirPaths, registered);

        return facts;
    }

    // ================================================================ identity

    /// <summary>
    /// Admin and elevation from the process token, with whoami /groups as the fallback.
    /// Returns false when neither could be queried.
    /// </summary>
    public static bool Identity(out bool isAdmin, out bool isElevated) {
        // Stays null when the token check throws; otherwise it holds the Administrator role result
        // for the current token.
        bool? native = null;
        try {
            native = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        } catch { }

        List<string> gl = null;
        try {
            // whoami gets 15 seconds, and its CSV lines are kept only on exit code 0 with output.
            ProcResult r = Proc.Run(Path.Combine(Paths.System32, "whoami.exe"), "/groups /fo csv /nh", 15000);
            if (r.ExitCode == 0 && r.StdOut.Count > 0) gl = r.StdOut;
        } catch { }
        bool hasHigh = false, hasAdmins = false;
        if (gl != null) Preflight.ParseWhoami(gl, out hasAdmins, out hasHigh);

        // False is returned only when both sources failed.
        if (!native.HasValue && gl == null) { isAdmin = false; isElevated = false; return false; }
        // The token check decides elevation, and whoami's high-integrity flag is used only when
        // that check threw. Example: the token check throws and whoami shows the high label but
        // not Administrators, which gives isElevated true and therefore isAdmin true.
        isElevated = native.HasValue ? native.Value : hasHigh;
        // Elevated implies admin; otherwise admin needs whoami's Administrators group, so a
        // non-elevated admin is detected only when whoami ran.
        isAdmin = isElevated || (gl != null && hasAdmins);
        return true;
    }

    // ================================================================ kit probe

    /// <summary>
    /// HEAD the kit — the exact URL the download will use (Download.KitUrl). Through the
    /// per-URL proxy resolution, and retried once after 2s for a transient.
    /// </summary>
    public static KitFact KitProbe(string kitId, int timeoutSec = 10) {
        // Returned with its default fields when the id does not normalise to a valid kit id.
        KitFact kit = new KitFact();
        try {
            string norm = Text.NormalizeKitId(kitId);
            if (!Text.IsKitId(norm)) return kit;
            string url = Download.KitUrl(norm);
            string urlProxy = Proxy.System(url).Uri;
            // A browser-like user agent replaces Probe's default one.
            Endpoint got = Probe(url, urlProxy, timeoutSec, "Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            // Same retry rule as in Gather: only when no status came back, and the second result
            // replaces the first.
            if (!got.Ok && !got.Status.HasValue) {
                Thread.Sleep(2000);
                got = Probe(url, urlProxy, timeoutSec, "Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            }
            if (got.Status.HasValue) kit.HttpStatus = got.Status.Value;
            // A status needs both Ok and an exact code: 200 is found and 404 is notFound. Anything
            // else is error, including 407 or a proxy gateway code where Ok is false, and a 403
            // where Ok is true; the probe's error text is used, or "HTTP <code>" when there is
            // none.
            if (got.Ok && kit.HttpStatus == 200) kit.Status = "found";
            else if (got.Ok && kit.HttpStatus == 404) kit.Status = "notFound";
            else { kit.Status = "error"; kit.Error = !string.IsNullOrEmpty(got.Error) ? got.Error : "HTTP " + kit.HttpStatus; }
        } catch (Exception ex) { kit.Status = "error"; kit.Error = ex.Message; }
        return kit;
    }

    // ================================================================ port probe

    /// Two-source port probe: bind is the truth, netstat + docker ps attribute.
    public static List<PortFact> PortProbe(IList<int> ports) {
        // Pairs of port and owning PID from netstat, used only to name the holders of busy ports.
        List<KeyValuePair<int, int>> listeners = new List<KeyValuePair<int, int>>();
        List<DockerPortInfo> infosList = new List<DockerPortInfo>();

        try {
            ProcResult ns = Proc.Run(Path.Combine(Paths.System32, "netstat.exe"), "-ano", 30000);
            // A failing or timed-out netstat leaves the list empty, and busy ports then carry no
            // listener names.
            if (ns.ExitCode == 0 && !ns.TimedOut) {
                listeners = Preflight.ParseNetstat(ns.StdOut, ports);
            }
        } catch { }

        try {
            string dockerExe = Docker.Exe("docker");
            // docker ps runs only when the CLI is found and the service is running.
            if (dockerExe != null && Docker.ServiceRunning()) {
                ProcResult psres = Proc.Run(dockerExe, "ps --format \"{{.Names}}|{{.Ports}}|{{.Image}}|{{.Labels}}\"", 20000);
                if (psres.ExitCode == 0 && !psres.TimedOut) {
                    // Blank lines are removed before parsing.
                    infosList = Preflight.ParseDockerPs(psres.StdOut.Where(x => x.Trim().Length > 0), ports);
                }
            }
        } catch { }

        List<PortFact> rows = new List<PortFact>();
        foreach (int port in ports) {
            PortFact fact = new PortFact { Port = port };
            TcpListener bind = null;
            try {
                // The bind decides InUse, not netstat: a port counts as busy only if binding on
                // all interfaces fails with in-use or access-denied.
                bind = new TcpListener(IPAddress.Any, port);
                // Exclusive use keeps the test bind from sharing a port another socket holds; if
                // setting it throws, the bind goes ahead without it.
                try { bind.ExclusiveAddressUse = true; } catch { }
                bind.Start();
            } catch (SocketException sx) {
                // Other socket errors leave InUse false and record the error code in Note.
                if (sx.SocketErrorCode == SocketError.AddressAlreadyInUse || sx.SocketErrorCode == SocketError.AccessDenied) fact.InUse = true;
                else fact.Note = "bind test failed: " + sx.SocketErrorCode.ToString();
            } catch (Exception ex) {
                fact.Note = "bind test failed: " + ex.Message;
            } finally {
                // The listener is stopped at once so the test does not keep the port.
                if (bind != null) { try { bind.Stop(); } catch { } }
            }

            // Attribution is filled only for busy ports; a free port ignores any netstat match.
            if (fact.InUse) {
                foreach (KeyValuePair<int, int> kv in listeners.Where(k => k.Key == port)) {
                    string proc;
                    // PID 4 is the System process, so it is given a fixed label instead of a
                    // process lookup.
                    if (kv.Value == 4) proc = "System (HTTP.sys)";
                    else {
                        // A PID whose process has exited or can't be opened is reported by number.
                        try { using (Process p = Process.GetProcessById(kv.Value)) { proc = p.ProcessName; } }
                        catch { proc = "PID " + kv.Value; }
                    }
                    // Deduplicated by name, so two listener rows from one process, e.g. IPv4 and
                    // IPv6, show once.
                    if (!fact.Listeners.Contains(proc)) fact.Listeners.Add(proc);
                }
                // Only the first container record for the port is used.
                DockerPortInfo pinfo = infosList.FirstOrDefault(k => k.Port == port);
                if (pinfo != null) {
                    fact.Containers = pinfo.Containers;
                    fact.Garsania = pinfo.Garsania;
                }
            }
            rows.Add(fact);
        }
        return rows;
    }

    /// <summary>Result of a HEAD, or the exception, folded into a record.</summary>
    public static Endpoint Probe(string url, string proxy, int timeoutSec, string userAgent = null) {
        // Ok stays false unless a response passes the proxy checks below; Status is set whenever
        // any HTTP response arrived.
        Endpoint r = new Endpoint { Url = url };
        HttpWebResponse resp = null;
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "HEAD";
            req.Timeout = timeoutSec * 1000;
            req.ReadWriteTimeout = timeoutSec * 1000;
            // Redirects are followed, so Status is the status of the last hop.
            req.AllowAutoRedirect = true;
            req.UserAgent = userAgent ?? "Mozilla/5.0 (Windows NT; Windows NT 10.0) GarsaniaInstaller";
            // An explicit proxy uses the logged-on user's default credentials; an empty one sets
            // Proxy to null, which turns off any default proxy.
            if (!string.IsNullOrEmpty(proxy)) {
                WebProxy wp = new WebProxy(proxy);
                wp.UseDefaultCredentials = true;
                req.Proxy = wp;
            } else {
                req.Proxy = null;
            }

            try {
                resp = (HttpWebResponse)req.GetResponse();
            } catch (WebException wx) {
                // An HTTP error status arrives as a WebException carrying a response, and it is
                // handled as a response, not as a failure.
                resp = wx.Response as HttpWebResponse;
                if (resp == null) {
                    r.Error = (wx.Message ?? "").Trim();   // DNS / refused / TLS / timeout
                    return r;
                }
            }

            int code = (int)resp.StatusCode;
            r.Status = code;
            // This error header marks an error page produced by a proxy rather than by the server.
            bool squid = !string.IsNullOrEmpty(resp.Headers["X-Squid-Error"]);
            // 407 fails with a status set, so callers that retry only status-less failures don't
            // retry it.
            if (code == 407) { r.Error = "HTTP 407 proxy authentication required"; return r; }
            // 502, 503 or 504 count as a proxy failure only when a proxy was set; without one they
            // count as Ok because a server answered.
            if (squid || (!string.IsNullOrEmpty(proxy) && (code == 502 || code == 503 || code == 504))) {
                r.Error = "HTTP " + code + " from the proxy";
                return r;
            }
            r.Ok = true;   // any other status means TLS and the proxy both held
            return r;
        } catch (Exception ex) {
            r.Error = (ex.Message ?? "").Trim();
            return r;
        } finally {
            // Closing the response frees its connection; errors on close are ignored.
            if (resp != null) { try { resp.Close(); } catch { } }
        }
    }



    /// <summary>
    /// WMI is tried first; any exception, including the two thrown when a class has no row, falls
    /// back to DefenderFromRegistry, so a missing preference row also discards the status already
    /// read.
    /// </summary>
    public static DefenderFacts Defender() {
        try {
            // Present is set here only on the WMI path; the fallback decides it from the registry.
            DefenderFacts def = new DefenderFacts { Present = true };
            bool have = false;
            foreach (ManagementBaseObject o in Wmi.Query("root\\Microsoft\\Windows\\Defender", "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus")) {
                def.RealTime = Convert.ToBoolean(o["RealTimeProtectionEnabled"]);
                have = true;
                break;
            }
            if (!have) throw new InvalidOperationException("no MSFT_MpComputerStatus");
            have = false;
            foreach (ManagementBaseObject o in Wmi.Query("root\\Microsoft\\Windows\\Defender", "SELECT * FROM MSFT_MpPreference")) {
                // A null Controlled Folder Access setting is read as 0.
                def.CfaMode = o["EnableControlledFolderAccess"] == null ? 0 : Convert.ToInt32(o["EnableControlledFolderAccess"]);
                // Wmi.Strings and Wmi.Ints accept a scalar, an array or null, so each list is
                // non-null even when the property is empty.
                def.CfaProtected = Wmi.Strings(o["ControlledFolderAccessProtectedFolders"]);
                def.CfaAllowed = Wmi.Strings(o["ControlledFolderAccessAllowedApplications"]);
                def.AsrIds = Wmi.Strings(o["AttackSurfaceReductionRules_Ids"]);
                def.AsrActions = Wmi.Ints(o["AttackSurfaceReductionRules_Actions"]);
                def.ExclusionPath = Wmi.Strings(o["ExclusionPath"]);
                def.ExclusionProcess = Wmi.Strings(o["ExclusionProcess"]);
                have = true;
                break;
            }
            if (!have) throw new InvalidOperationException("no MSFT_MpPreference");
            return def;
        } catch {
            return DefenderFromRegistry();
        }
    }

    /// <summary>
    /// Defender from the registry when the WMI provider is unavailable: the product keys
    /// and the policy keys are both read.
    /// </summary>
    public static DefenderFacts DefenderFromRegistry() {
        DefenderFacts def = new DefenderFacts();
        // Without the product key, Present stays false and every list stays empty.
        if (!Reg.KeyExists("SOFTWARE\\Microsoft\\Windows Defender")) return def;
        def.Present = true;
        def.RealTime = true;   // not readable from the registry; assumed on

        string[] roots = { "SOFTWARE\\Microsoft\\Windows Defender", "SOFTWARE\\Policies\\Microsoft\\Windows Defender" };
        // The product key is read first, then the policy key, so a policy mode value overwrites
        // the product one, while the folder and application lists from both keys are appended
        // together.
        foreach (string p in roots) {
            string cfa = p + "\\Windows Defender Exploit Guard\\Controlled Folder Access";
            if (!Reg.KeyExists(cfa)) continue;
            object v = Reg.Value(cfa, "EnableControlledFolderAccess", RegistryHive.LocalMachine);
            if (v != null) def.CfaMode = Convert.ToInt32(v);
            def.CfaProtected.AddRange(Reg.ValueNames(cfa + "\\ProtectedFolders"));
            def.CfaAllowed.AddRange(Reg.ValueNames(cfa + "\\AllowedApplications"));
        }
        return def;
    }

    /// <summary>Defender's own journaled block evidence.</summary>
    public static List<Preflight.DefenderEvent> DefenderEvents(int[] ids, int minutes) {
        List<Preflight.DefenderEvent> rows = new List<Preflight.DefenderEvent>();
        // A method of its own, so a runtime without the event log API (Mono) fails inside this try.
        // It reads the event properties without a lambda: under Mono the lambda's cached delegate
        // field made every lambda of FactsProbe fail to load, Gather included.
        try { ReadDefenderEvents(ids, minutes, rows); } catch { }
        // Holds whatever was read before any failure; an empty list means either no matching
        // events or an unreadable log.
        return rows;
    }

    static void ReadDefenderEvents(int[] ids, int minutes, List<Preflight.DefenderEvent> rows) {
        try {
            // The cast to long comes before the multiplication; e.g. 60 minutes gives 3600000
            // milliseconds for the timediff filter.
            long ms = (long)minutes * 60L * 1000L;
            // Builds the XPath id filter, e.g. ids 1123 and 1124 give "EventID=1123 or
            // EventID=1124".
            string idClause = string.Join(" or ", ids.Select(i => "EventID=" + i.ToString()));
            EventLogQuery q = new EventLogQuery("Microsoft-Windows-Windows Defender/Operational", PathType.LogName,
                "*[System[(" + idClause + ") and TimeCreated[timediff(@SystemTime) <= " + ms.ToString() + "]]]");
            using (EventLogReader rd = new EventLogReader(q)) {
                EventRecord rec;
                while ((rec = rd.ReadEvent()) != null) {
                    using (rec) {
                        string msg = "";
                        // The formatted description is preferred; when it is empty or throws, the
                        // raw property values are joined with newlines so the regex searches still
                        // have text.
                        try { msg = rec.FormatDescription() ?? ""; } catch { }
                        if (msg.Length == 0) {
                            try { foreach (EventProperty p in rec.Properties) msg += (msg.Length > 0 ? "\n" : "") + Convert.ToString(p.Value); } catch { }
                        }
                        rows.Add(new Preflight.DefenderEvent {
                            Id = rec.Id,
                            TimeCreated = rec.TimeCreated.HasValue ? rec.TimeCreated.Value : DateTime.Now,
                            Message = msg
                        });
                    }
                }
            }
        } catch { }
    }

    /// <summary>Recent Defender block involving the engine, as evidence text, or "".</summary>
    public static string FindAvBlockEvent(int minutes) {
        // The first returned event whose message mentions one of these terms, case-insensitively,
        // is the evidence.
        foreach (Preflight.DefenderEvent ev in DefenderEvents(new int[] { 1116, 1117, 1121, 1123 }, minutes)) {
            if (Regex.IsMatch(ev.Message, "(?i)docker|garsania|windowsfilter")) {
                // Up to three message lines that mention the terms, or "path" or "process", are
                // joined with spaces.
                string line = string.Join(" ", ev.Message.Split('\n').Where(l => Regex.IsMatch(l, "(?i)docker|garsania|path|process")).Take(3));
                // The time is written in the sortable "s" format.
                return "Defender event " + ev.Id + " at " + ev.TimeCreated.ToString("s") + ": " + line.Trim();
            }
        }
        // An empty string, not null, means no matching event.
        return "";
    }

    /// CFA ransomware-protection block.
    public static string FindCfaBlockEvidence(string text, int minutes) {
        // Reads events 1123 and 1124 only.
        List<Preflight.DefenderEvent> evs = DefenderEvents(new int[] { 1123, 1124 }, minutes);
        DefenderFacts def = Defender();
        // Mode 0 is used when Defender is not present.
        int mode = def.Present ? def.CfaMode : 0;
        List<string> folders = def.Present ? def.CfaProtected : new List<string>();
        // With no known protected folders, the docker folder under ProgramData is assumed, so the
        // search still has a target.
        if (folders.Count == 0) folders = new List<string> { Path.Combine(Paths.ProgramData, "docker") };
        return Preflight.FindCfaBlock(evs, text, mode, folders);
    }
}

/// <summary>
/// WMI queries with a 30-second connection and enumeration timeout.
/// </summary>
public static class Wmi {

    /// <summary>
    /// A lazy iterator: the searcher and collection are disposed when enumeration ends or the
    /// caller's foreach exits early, so the callers' break after the first row still releases them.
    /// </summary>
    public static IEnumerable<ManagementBaseObject> Query(string ns, string wql) {
        ManagementScope scope = new ManagementScope(ns);
        scope.Options.Timeout = TimeSpan.FromSeconds(30);
        ObjectQuery query = new ObjectQuery(wql);
        EnumerationOptions opts = new EnumerationOptions();
        opts.Timeout = TimeSpan.FromSeconds(30);
        // ReturnImmediately makes rows available as they arrive instead of after the whole result
        // is built.
        opts.ReturnImmediately = true;
        using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, query, opts))
        using (ManagementObjectCollection col = s.Get()) {
            foreach (ManagementBaseObject o in col) yield return o;
        }
    }

    /// <summary>
    /// Turns a null, scalar or array property into a list, skipping null elements; null gives an
    /// empty list.
    /// </summary>
    public static List<string> Strings(object v) {
        List<string> l = new List<string>();
        Array a = v as Array;
        if (a != null) { foreach (object x in a) if (x != null) l.Add(Convert.ToString(x)); }
        else if (v != null) l.Add(Convert.ToString(v));
        return l;
    }

    public static List<int> Ints(object v) {
        List<int> l = new List<int>();
        Array a = v as Array;
        // A non-numeric element makes Convert.ToInt32 throw out of Ints; inside Defender that
        // sends the read to the registry fallback.
        if (a != null) { foreach (object x in a) if (x != null) l.Add(Convert.ToInt32(x)); }
        else if (v != null) l.Add(Convert.ToInt32(v));
        return l;
    }
}

/// <summary>Shared HTTP plumbing: TLS 1.2 on, Expect: 100-continue off.</summary>
public static class Net {
    public static void EnableTls12() {
        // The |= adds TLS 1.2 to the enabled protocols without removing any, and each setting has
        // its own try so one failure doesn't skip the other.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        // With Expect: 100-continue off, request bodies go out without waiting for a server
        // go-ahead.
        try { ServicePointManager.Expect100Continue = false; } catch { }
    }
}
}
