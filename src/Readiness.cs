/*
 * Data carriers for a readiness report: Facts gathers what was found about the machine, including
 * OS, disks, memory, endpoints, proxy, security software, Defender, ports and installer policy;
 * Check records one evaluated rule; Report collects the checks with the overall result. Only Check
 * and Report have behavior, turning their fields into JSON objects under camelCase keys, so
 * renaming a field leaves the output unchanged while renaming a key changes it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    public sealed class Check
    {
        public string Code;
        public string Name;
        public string Severity;
        public string Result;
        public string Message;
        public string Hint;
        public string Evidence;
        public bool Overridden;

        /// <summary>
        /// All eight fields are written on every call, with Overridden stored as a bool.
        /// </summary>
        public JObj ToJson()
        {
            return new JObj
            {
                ["code"] = Code,
                ["name"] = Name,
                ["severity"] = Severity,
                ["result"] = Result,
                ["message"] = Message,
                ["hint"] = Hint,
                ["evidence"] = Evidence,
                ["overridden"] = Overridden,
            };
        }
    }

    /// <summary>
    /// Attempts starts at 1 and Error at an empty string, so an endpoint that was tried once and
    /// never failed reads as one attempt with no error text.
    /// </summary>
    public sealed class Endpoint
    {
        public string Code;
        public string Url;
        public bool Ok;
        public string Error = "";
        public int? Status;
        public string FirstError;
        public int Attempts = 1;
    }

    public sealed class AvFinding
    {
        public string Vendor;
        public string Name;
        public string Source;
        public string Confidence;

        public AvFinding(string v, string n, string s, string c)
        {
            Vendor = v;
            Name = n;
            Source = s;
            Confidence = c;
        }
    }

    public sealed class DiskFact
    {
        public string Drive;
        public double FreeBytes;
        public List<string> Roles = new List<string>();
    }

    public sealed class DefenderFacts
    {
        public bool Present;
        public bool RealTime;
        public int CfaMode;
        public List<string> CfaProtected = new List<string>();
        public List<string> CfaAllowed = new List<string>();
        public List<string> AsrIds = new List<string>();
        public List<int> AsrActions = new List<int>();
        public List<string> ExclusionPath = new List<string>();
        public List<string> ExclusionProcess = new List<string>();
    }

    public sealed class PortFact
    {
        public int Port;
        public bool InUse;
        public bool Garsania;
        public List<string> Listeners = new List<string>();
        public List<string> Containers = new List<string>();
        public string Note = "";
    }

    /// <summary>
    /// Status starts as "skipped", so a fact that was never filled in reads as skipped rather than
    /// as a result.
    /// </summary>
    public sealed class KitFact
    {
        public string Status = "skipped";
        public string Error = "";
        public int HttpStatus;
    }

    public sealed class DockerPortInfo
    {
        public int Port;
        public bool Garsania;
        public List<string> Containers = new List<string>();
    }

    /// <summary>
    /// Nullable members can hold null, which keeps an unknown value apart from false or zero, while
    /// every list starts empty rather than null.
    /// </summary>
    public sealed class Facts
    {
        public string Caption = "";
        public int? ProductType;
        public string Build = "";
        public bool? Is64;
        public string Arch = "";
        public bool? IsAdmin;
        public bool? IsElevated;
        public List<string> DockerDesktop = new List<string>();
        public List<DiskFact> Disks = new List<DiskFact>();
        public double? RamBytes;
        public double? RamInstalledBytes;
        public List<Endpoint> Endpoints = new List<Endpoint>();
        public ProxyInfo Proxy;
        public List<AvFinding> Av = new List<AvFinding>();
        public DefenderFacts Defender;
        public List<string> DockerPaths = new List<string>();
        public List<PortFact> Ports = new List<PortFact>();
        public long? DisableMsi;
        public bool AppLockerMsiEnforced;
        public bool MsiPolicyKnown;
        public KitFact Kit;
    }

    public sealed class Report
    {
        public string Context;
        public string Result;
        public string ErrorCode;
        public string ErrorName;
        public string Message;
        public string Hint;
        public string TelemetryCode;
        public string TimestampUtc;
        public int ExitCode;
        public List<Check> Checks = new List<Check>();

        /// <summary>
        /// Rebuilt from Checks on every read; only checks whose Result is exactly "warn" count,
        /// compared case-sensitively.
        /// </summary>
        public List<Check> Warnings
        {
            get { return Checks.Where(c => c.Result == "warn").ToList(); }
        }

        /// <summary>
        /// Each warning carries only code, name, message and hint; severity, result and evidence
        /// appear only in the full check list.
        /// </summary>
        public List<object> WarningsJson()
        {
            var list = new List<object>();
            foreach (Check c in Warnings)
            {
                var w = new JObj();
                w["code"] = c.Code;
                w["name"] = c.Name;
                w["message"] = c.Message;
                w["hint"] = c.Hint;
                list.Add(w);
            }
            return list;
        }

        public List<object> ChecksJson()
        {
            return Checks.Select(c => (object)c.ToJson()).ToList();
        }

        public JObj ToJson()
        {
            // Warnings and checks are both derived from Checks when the JSON is built, so the two
            // lists cannot disagree; numbers are stored as long.
            return new JObj
            {
                ["schemaVersion"] = 1L,
                ["context"] = Context,
                ["result"] = Result,
                ["errorCode"] = ErrorCode,
                ["errorName"] = ErrorName,
                ["message"] = Message,
                ["hint"] = Hint,
                ["exitCode"] = (long)ExitCode,
                ["telemetryCode"] = TelemetryCode,
                ["warnings"] = WarningsJson(),
                ["checks"] = ChecksJson(),
                ["timestampUtc"] = TimestampUtc,
            };
        }
    }
}
