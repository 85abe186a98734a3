/*
 * Collects the names that identify this machine and its users, and replaces them in log text with
 * placeholders. ForMachine gathers host, domain and user names from system calls, environment
 * variables and given accounts. Each Add method normalizes a name, skips short, generic or
 * duplicate ones, and clears its category's cached pattern. Apply then rebuilds any cleared
 * pattern and replaces hosts, users and domains in that order, so a host name that contains the
 * domain is replaced whole first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>
    /// Names known on this machine (host names, user names, domains) that the scrubber replaces
    /// wherever they appear as whole words. Generic names and names shorter than three characters
    /// are not collected.
    /// </summary>
    public sealed class ScrubContext
    {
        /// <summary>
        /// Cached patterns, null until Apply builds them. Apply only rebuilds a pattern whose field
        /// is null, which each Add method ensures after it adds.
        /// </summary>
        private Regex _hosts;
        private Regex _users;
        private Regex _domains;

        public readonly List<string> Hosts = new List<string>();
        public readonly List<string> Users = new List<string>();
        public readonly List<string> Domains = new List<string>();

        private static readonly HashSet<string> GenericUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system", "root", "administrator", "administrators", "localservice", "networkservice",
            "local service", "network service", "nt authority", "nt service", "builtin", "users",
            "everyone", "authenticated users", "guest", "nobody", "daemon", "www-data"
        };

        private static readonly HashSet<string> GenericHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "localhost", "localdomain", "local", "(none)", "workgroup"
        };

        private static string Norm(string value)
        {
            // Null becomes "". Sanitize keeps printable ASCII and turns tabs into spaces, and the
            // result is trimmed.
            return LogExcerpt.Sanitize(value ?? "").Trim();
        }

        private static void Add(List<string> to, string name, HashSet<string> skip)
        {
            string normalized = Norm(name);
            // The length is checked after normalizing, so "PC" or " ab " is never collected. The
            // generic lists ignore case.
            if (normalized.Length < 3 || (skip != null && skip.Contains(normalized))) { return; }
            // The duplicate check ignores case: "Host1" then "HOST1" keeps only "Host1".
            if (to.Any(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase))) { return; }
            to.Add(normalized);
        }

        public ScrubContext AddHost(string name)
        {
            Add(Hosts, name, GenericHosts);
            _hosts = null;
            return this;
        }

        /// <summary>Adds a user; a DOMAIN\user or user@domain form adds its domain as well.</summary>
        public ScrubContext AddUser(string name)
        {
            string user = Norm(name);
            int slash = user.IndexOf('\\');
            if (slash > 0)
            {
                AddDomain(user.Substring(0, slash));
                user = user.Substring(slash + 1);
            }
            int at = user.IndexOf('@');
            if (at > 0)
            {
                AddDomain(user.Substring(at + 1));
                user = user.Substring(0, at);
            }
            Add(Users, user, GenericUsers);
            _users = null;
            return this;
        }

        public ScrubContext AddDomain(string name)
        {
            // Domains are filtered against the generic host names, so "WORKGROUP" or "local" is
            // skipped.
            Add(Domains, name, GenericHosts);
            _domains = null;
            return this;
        }

        /// <summary>The names of this machine and its current user, read from the system and from
        /// environment variables (through <paramref name="get"/> when given), plus the given accounts.</summary>
        public static ScrubContext ForMachine(Func<string, string> get, params string[] accounts)
        {
            var ctx = new ScrubContext();
            if (get == null) { get = n => Environment.GetEnvironmentVariable(n); }
            string machineName = "";
            string hostName = "";
            string domainName = "";
            // A failed system read leaves "", which Add drops because it is shorter than three
            // characters.
            try { machineName = Environment.MachineName; } catch { }
            try
            {
                IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
                hostName = props.HostName;
                domainName = props.DomainName;
            }
            catch { }
            foreach (string variable in new[] { "COMPUTERNAME", "HOSTNAME", "HOST" })
            {
                // A getter that throws skips only that variable.
                try { ctx.AddHost(get(variable)); } catch { }
            }
            ctx.AddHost(machineName);
            ctx.AddHost(hostName);
            foreach (string host in new[] { machineName, hostName })
            {
                // Only dotless names are qualified: "PC01" with domain "corp.local" also adds
                // "PC01.corp.local".
                if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(domainName) && host.IndexOf('.') < 0)
                {
                    ctx.AddHost(host + "." + domainName);
                }
            }
            ctx.AddDomain(domainName);
            foreach (string variable in new[] { "USERDOMAIN", "USERDNSDOMAIN", "LOGONSERVER" })
            {
                try
                {
                    string value = get(variable);
                    // LOGONSERVER has the form "\\SERVER", so the leading backslashes are removed
                    // first.
                    if (!string.IsNullOrEmpty(value)) { ctx.AddDomain(value.TrimStart('\\')); }
                }
                catch { }
            }
            foreach (string variable in new[] { "USERNAME", "USER", "LOGNAME", "SUDO_USER" })
            {
                try { ctx.AddUser(get(variable)); } catch { }
            }
            try { ctx.AddUser(Environment.UserName); } catch { }
            foreach (string account in accounts ?? new string[0])
            {
                ctx.AddUser(account);
            }
            return ctx;
        }

        // Longest names first, so that a name inside a longer one does not win.
        private static Regex Names(List<string> names)
        {
            if (names.Count == 0) { return null; }
            // The names are escaped so that dots match literally. The regex tries alternatives in
            // order, so with "PC01.corp.local" before "PC01" the whole name becomes one [host].
            string alternatives = string.Join("|", names.OrderByDescending(x => x.Length).Select(x => Regex.Escape(x)));
            // The only boundaries checked are letters, digits and underscore. A hyphen or dot is
            // not, so in "PC01-backup" the "PC01" is still replaced.
            return new Regex("(?<![A-Za-z0-9_])(?:" + alternatives + ")(?![A-Za-z0-9_])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        internal string Apply(string s)
        {
            if (_hosts == null && Hosts.Count > 0) { _hosts = Names(Hosts); }
            if (_users == null && Users.Count > 0) { _users = Names(Users); }
            if (_domains == null && Domains.Count > 0) { _domains = Names(Domains); }
            // Hosts go first, so a qualified host name is replaced before the domain pass could
            // split it into "PC01.[domain]".
            if (_hosts != null) { s = _hosts.Replace(s, "[host]"); }
            if (_users != null) { s = _users.Replace(s, "[user]"); }
            if (_domains != null) { s = _domains.Replace(s, "[domain]"); }
            return s;
        }
    }
}
