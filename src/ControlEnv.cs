using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>Proxy settings kept in the .env file next to the compose file.</summary>
    public sealed class ProxySettings
    {
        public string Http = "";
        public string Https = "";

        public bool Equal(ProxySettings o)
        {
            return o != null && Http == o.Http && Https == o.Https;
        }
    }

    /// <summary>
    /// Reading, writing and validating the proxy settings in the .env file
    /// (a KEY=VALUE file). Every unrelated line of the file is left as it was,
    /// and a byte order mark is kept only when the file had one.
    /// </summary>
    public static class ControlEnv
    {
        public const string HttpKey = "PROXY_HTTP";
        public const string HttpsKey = "PROXY_HTTPS";

        /// <summary>
        /// Matches KEY=VALUE with an optional leading "export"; the value is trimmed, and comments
        /// and blank lines do not match.
        /// </summary>
        static readonly Regex Line = new Regex(@"^\s*(?:export\s+)?(?<k>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<v>.*?)\s*$",
            RegexOptions.CultureInvariant);

        static string Unquote(string v)
        {
            v = (v ?? "").Trim();
            // Only one matching pair of quotes around the whole value is removed; no escapes are
            // read, so "a\"b" keeps its backslash.
            if (v.Length >= 2 && ((v[0] == '"' && v[v.Length - 1] == '"') || (v[0] == '\'' && v[v.Length - 1] == '\'')))
            {
                return v.Substring(1, v.Length - 2);
            }
            return v;
        }

        /// <summary>The settings read from .env text; the last line with a key wins.</summary>
        public static ProxySettings Parse(string envText)
        {
            var s = new ProxySettings();
            // Splitting on '\n' and trimming '\r' reads both LF and CRLF files.
            foreach (string line in (envText ?? "").Split('\n'))
            {
                Match m = Line.Match(line.TrimEnd('\r'));
                if (!m.Success) continue;
                // Key names match case-sensitively, so proxy_http is ignored.
                if (m.Groups["k"].Value == HttpKey) s.Http = Unquote(m.Groups["v"].Value);
                else if (m.Groups["k"].Value == HttpsKey) s.Https = Unquote(m.Groups["v"].Value);
            }
            return s;
        }

        /// <summary>The .env file, or the empty settings when there is none.</summary>
        public static ProxySettings Read(string envFile)
        {
            try
            {
                // An unreadable file gives empty settings as well, the same as a missing one.
                return File.Exists(envFile) ? Parse(File.ReadAllText(envFile)) : new ProxySettings();
            }
            catch
            {
                return new ProxySettings();
            }
        }

        /// <summary>
        /// Validates a proxy address and makes it canonical: an empty string removes the
        /// proxy, otherwise it must be an http(s) address (a missing scheme counts as http)
        /// and is returned as scheme://host[:port].
        /// </summary>
        public static bool ValidateProxy(string input, out string normalized, out string error)
        {
            normalized = "";
            error = "";
            string x = (input ?? "").Trim();
            // Empty input is valid and leaves normalized empty, which Apply takes as "remove the
            // key".
            if (x.Length == 0) return true;
            // Spaces, quotes and '#' would change how the .env line is read, so they are refused
            // before parsing.
            if (x.IndexOfAny(new[] { ' ', '\t', '"', '\'', '#' }) >= 0)
            {
                error = "A proxy address has no spaces or quotes.";
                return false;
            }
            if (x.IndexOf("://", StringComparison.Ordinal) < 0) x = "http://" + x;
            Uri u;
            if (!Uri.TryCreate(x, UriKind.Absolute, out u) ||
                (u.Scheme != "http" && u.Scheme != "https") ||
                string.IsNullOrEmpty(u.Host))
            {
                error = "Use an address like http://proxy.example.com:8080.";
                return false;
            }
            // Only the host and an optional port are an address here.
            if (!string.IsNullOrEmpty(u.PathAndQuery) && u.PathAndQuery != "/")
            {
                error = "Use only the host and the port, like http://proxy.example.com:8080.";
                return false;
            }
            normalized = u.Scheme + "://" + u.Host +
                         ((!u.IsDefaultPort || x.IndexOf(":" + u.Port, StringComparison.Ordinal) >= 0) ? ":" + u.Port : "");
            return true;
        }

        /// <summary>
        /// The .env text with the settings applied: known keys are rewritten where they
        /// first stand (duplicates removed), cleared keys are dropped,
        /// a missing key is appended, and everything else stays as it was.
        /// </summary>
        public static string Apply(string envText, ProxySettings p)
        {
            string text = envText ?? "";
            // Line endings follow the file: CRLF when it has any or is empty, otherwise LF when it
            // has any, otherwise CRLF.
            string eol = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : text.Contains("\n") ? "\n" : "\r\n";
            var lines = text.Length == 0 ? new List<string>() :
                text.Replace("\r\n", "\n").Split('\n').ToList();
            // A final newline leaves an empty last item from Split; dropping it keeps the file
            // from gaining a blank line on every save.
            if (text.EndsWith("\n") && lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            var want = new Dictionary<string, string> { { HttpKey, p.Http ?? "" }, { HttpsKey, p.Https ?? "" } };
            var seen = new HashSet<string>();
            var output = new List<string>();
            foreach (string line in lines)
            {
                Match m = Line.Match(line);
                string key = m.Success ? m.Groups["k"].Value : null;
                if (key != null && want.ContainsKey(key))
                {
                    // Only the first line with a key is rewritten, at its place; later ones are
                    // dropped, so Parse, where the last line wins, reads back the new value.
                    if (!seen.Contains(key))
                    {
                        seen.Add(key);
                        // An empty value removes the key's line instead of writing "KEY=".
                        if (want[key].Length > 0) output.Add(key + "=" + want[key]);
                    }
                    continue;
                }
                output.Add(line);
            }
            foreach (string key in new[] { HttpKey, HttpsKey })
            {
                if (!seen.Contains(key) && want[key].Length > 0) output.Add(key + "=" + want[key]);
            }
            // When nothing is left the file is written empty, not as a lone line ending.
            if (output.Count == 0) return "";
            return string.Join(eol, output) + eol;
        }

        /// <summary>Saves the settings into the .env file, keeping its byte order mark if it had one.</summary>
        public static void Write(string envFile, ProxySettings p)
        {
            string old = "";
            bool bom = false;
            if (File.Exists(envFile))
            {
                byte[] b = File.ReadAllBytes(envFile);
                bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
                // The mark is cut off before decoding so the first key's line still matches the
                // key pattern.
                old = new System.Text.UTF8Encoding(false).GetString(b, bom ? 3 : 0, b.Length - (bom ? 3 : 0));
            }
            // The mark is written only when the file had one; a new file is written without.
            File.WriteAllText(envFile, Apply(old, p), new System.Text.UTF8Encoding(bom));
        }
    }

    public sealed class ServiceStatus
    {
        public string Name = "";
        public string Image = "";
        public string State = "not created";
        public string Replicas = "";
        /// <summary>The container's health check result when it has one (e.g. "healthy", "unhealthy"); "" otherwise.</summary>
        public string Health = "";

        /// <summary>
        /// Only the exact state "running" counts; "restarting" or "paused" do not.
        /// </summary>
        public bool Running { get { return State == "running"; } }
        // A running container whose health check has failed counts as unhealthy.
        public bool Unhealthy { get { return Running && Health == "unhealthy"; } }
        public string StateText
        {
            get
            {
                // Stack services show their task count instead of health.
                if (Replicas.Length > 0) return State + " (" + Replicas + ")";        // e.g. "running (0/0)"
                // Health is shown only for a running container that is not healthy, e.g. "running
                // (starting)".
                return (Health.Length > 0 && Running && Health != "healthy") ? State + " (" + Health + ")" : State;
            }
        }
    }

    public sealed class ControlStatus
    {
        public ControlState State;
        public string InstallFolder = "";
        public string ComposeFile = "";
        public string Version = "";
        public string CoreHubTag = "";
        public string Variant = "";
        public string HostIp = "";
        public bool DockerInstalled;
        public bool DockerServiceRunning;
        public bool ComposeInstalled;
        /// <summary>The container engine; "Docker" by default.</summary>
        public string Engine = "Docker";
        /// <summary>Where the engine runs; empty when unknown.</summary>
        public string EngineMode = "";
        /// <summary>Non-empty when the docker daemon is in a swarm; shown as its running state.</summary>
        public string SwarmText = "";
        public int Expected;
        public int Running;
        public List<ServiceStatus> Services = new List<ServiceStatus>();
        public List<string> Warnings = new List<string>();
        /// <summary>The disk space report; null when it has not run.</summary>
        public DiskReport Disk;
        /// <summary>The port probe's report; null when it has not run.</summary>
        public PortReport Ports;

        public IEnumerable<ServiceStatus> UnhealthyServices { get { return Services.Where(s => s.Unhealthy); } }

        public static string StateName(ControlState s)
        {
            switch (s)
            {
                case ControlState.Running: return "running";
                case ControlState.Partial: return "partial";
                case ControlState.Stopped: return "stopped";
                case ControlState.DockerDown: return "docker-not-running";
                default: return "not-installed";
            }
        }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case ControlState.Running: return "Running";
                    case ControlState.Partial: return "Partly running";
                    case ControlState.Stopped: return "Stopped";
                    case ControlState.DockerDown: return "Docker not running";
                    default: return "Not installed";
                }
            }
        }

        /// <summary>
        /// The UI address: the detected IP, or localhost, over https.
        /// </summary>
        public string Url { get { return HostIp.Length > 0 ? "https://" + HostIp : "https://localhost"; } }
        public bool UrlFromHost { get { return HostIp.Length > 0; } }

        public JObj ToJson()
        {
            // unknown values are null
            JObj json = new JObj();
            json["state"] = StateName(State);
            json["installFolder"] = InstallFolder;
            // Empty text is written as null, so JSON readers see the value as unknown rather than
            // blank.
            json["composeFile"] = ComposeFile.Length > 0 ? ComposeFile : null;
            json["version"] = Version.Length > 0 ? Version : null;
            json["coreHubTag"] = CoreHubTag.Length > 0 ? CoreHubTag : null;
            json["variant"] = Variant.Length > 0 ? Variant : null;
            json["url"] = HostIp.Length > 0 ? Url : null;
            JObj docker = new JObj();
            docker["installed"] = DockerInstalled;
            docker["serviceRunning"] = DockerServiceRunning;
            docker["composeInstalled"] = ComposeInstalled;
            // The plain Docker engine adds no engine or mode keys; in a swarm the engine is
            // reported as "swarm" instead of its name.
            if (Engine != "Docker")
            {
                docker["engine"] = SwarmText.Length > 0 ? "swarm" : Engine.ToLowerInvariant();
                docker["mode"] = EngineMode.Length > 0 ? EngineMode : null;
            }
            if (SwarmText.Length > 0) docker["swarm"] = SwarmText;
            json["docker"] = docker;
            JObj services = new JObj();
            services["expected"] = (long)Expected;
            services["running"] = (long)Running;
            var list = new List<object>();
            foreach (ServiceStatus s in Services)
            {
                JObj service = new JObj();
                service["name"] = s.Name;
                service["running"] = s.Running;
                service["state"] = s.State;
                // health: present only when the container has one
                // replicas: how many tasks run, e.g. "0/0" or "2/2"
                if (s.Health.Length > 0) service["health"] = s.Health;
                service["image"] = s.Image.Length > 0 ? s.Image : null;
                if (s.Replicas.Length > 0) service["replicas"] = s.Replicas;
                list.Add(service);
            }
            services["list"] = list;
            json["services"] = services;
            if (Warnings.Count > 0) json["warnings"] = Warnings.Cast<object>().ToList();
            if (Disk != null) json["disk"] = Disk.ToJson();
            if (Ports != null) json["ports"] = Ports.ToJson();
            return json;
        }

        public List<string> TextLines()
        {
            var lines = new List<string>();
            if (State == ControlState.NotInstalled)
            {
                lines.Add("Garsania: not installed (no docker-compose.yaml / .yml in " + InstallFolder + ")");
                // Width 8 lines up with "Garsania: " on this shorter line; width 9 below matches
                // the "Services : " labels.
                lines.Add(EngineLabelText(8) + ": " + DockerText());
                if (Disk != null) lines.AddRange(Disk.TextLines());
                return lines;
            }
            lines.Add("Garsania : " + StateText +
                (Version.Length > 0 ? ", version " + Version + (Variant.Length > 0 ? " (" + Variant + ")" : "") : ""));
            lines.Add("Services : " + Running + " of " + Expected + " running");
            if (SwarmText.Length > 0)
            {
                // in a swarm every service is listed
                foreach (ServiceStatus s in Services) lines.Add("          " + s.Name + ": " + s.StateText);
            }
            else
            {
                // Outside a swarm only services that are down or unhealthy are listed, so a
                // healthy stack shows just the count.
                foreach (ServiceStatus s in Services.Where(s => !s.Running || s.Unhealthy))
                {
                    lines.Add("          " + s.Name + ": " + s.StateText);      // e.g. "console (unhealthy)"
                }
            }
            // The address is shown only when at least part of the stack runs.
            if (State == ControlState.Running || State == ControlState.Partial)
            {
                lines.Add("Address  : " + Url + (UrlFromHost ? "" : " (this computer)"));
            }
            lines.Add(EngineLabelText(9) + ": " + DockerText());
            foreach (string warning in Warnings) lines.Add("          Warning: " + warning);
            lines.Add("Folder   : " + InstallFolder);
            if (Disk != null) lines.AddRange(Disk.TextLines());
            if (Ports != null) lines.AddRange(Ports.TextLines());
            return lines;
        }

        public string EngineText()
        {
            return DockerText();
        }

        // the engine's name padded to the label column; a longer name keeps a single space before ":"
        string EngineLabelText(int width = 9)
        {
            // A name of width or more characters keeps a single space before ':', e.g. "Docker"
            // becomes "Docker   " and "Podman" also pads to 9.
            return Engine.Length < width ? Engine.PadRight(width) : Engine + " ";
        }

        string DockerText()
        {
            if (!DockerInstalled) return "not installed";
            // In a swarm the swarm text stands for the running state, so EngineMode is not shown.
            if (SwarmText.Length > 0)
            {
                // the daemon is in a swarm - that is the running state
                return DockerServiceRunning ? SwarmText : "daemon not running";
            }
            if (DockerServiceRunning)
            {
                return "running" + (Engine != "Docker" && EngineMode.Length > 0 ? " (" + EngineMode + ")" : "");
            }
            // On Windows the commands use the "docker" service.
            if (!Platform.IsLinux) return "service not running";
            // Under Podman on Linux the commands use the socket, so its state is named instead of
            // a daemon.
            return Engine == "Docker" ? "daemon not running" : "socket not running";
        }
    }
}
