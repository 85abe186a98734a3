using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    public sealed class ServicesSnapshot
    {
        public int Started, Total;
        public bool Determinate;     // Total is only known once the expected count is set
        public double Fraction;
        public string Headline = "";
        public string Detail = "";
    }

    /// <summary>
    /// Turns the create / start lines into "n of m services", and says which one it is
    /// working on. A service counts as started once all of its replicas are running.
    /// </summary>
    public sealed class UpAggregator
    {
        private sealed class ContainerState { public string Text = ""; public long Seq; }

        private readonly Dictionary<string, ContainerState> _containers = new Dictionary<string, ContainerState>();
        private string[] _services = new string[0];
        private int _expected;
        private long _seq;

        /// <summary>The service names, so replicas of one service count once.</summary>
        public string[] Services { get { return _services; } set { _services = value ?? new string[0]; if (_services.Length > 0) _expected = _services.Length; } }
        public int Expected { get { return _expected; } set { _expected = value; } }

        public void Apply(ComposeEvent e)
        {
            if (e == null || e.Kind != ResKind.Container) return;
            ContainerState c;
            if (!_containers.TryGetValue(e.Id, out c)) { c = new ContainerState(); _containers[e.Id] = c; }
            // An event without text keeps the last known text but still counts as the freshest
            // one.
            if (e.Text.Length > 0) c.Text = e.Text;
            c.Seq = ++_seq;
        }

        private static bool Up(string t)
        {
            return t == "Started" || t == "Running" || t == "Healthy";
        }

        /// <summary>
        /// Partial credit per state lets the bar move while containers are created, before any are
        /// started.
        /// </summary>
        private static double Weight(string t)
        {
            switch (t)
            {
                case "Started": case "Running": case "Healthy": return 1.0;
                case "Waiting": case "Starting":                 return 0.6;
                case "Created": case "Recreated":                return 0.35;
                case "Creating": case "Recreate":                return 0.1;
                default:                                         return 0;
            }
        }

        private static string Verb(string t)
        {
            switch (t)
            {
                case "Creating": case "Recreate": return "Creating";
                case "Created":  case "Recreated": return "Created";
                case "Starting": return "Starting";
                case "Waiting":  return "Waiting for";
                case "Started":  case "Running":  return "Started";
                case "Healthy":  return "Healthy:";
                case "Stopping": return "Stopping";
                case "Stopped":  return "Stopped";
                case "Removing": return "Removing";
                case "Removed":  return "Removed";
                default:         return "";
            }
        }

        /// <summary>
        /// "shop-api-1" → "api". Container names carry the project name,
        /// the service name and (with scaling) a replica number, and names contain
        /// hyphens themselves, so the service is matched from the list rather than
        /// guessed out of the last two segments.
        /// </summary>
        public string ServiceName(string container)
        {
            // The trailing replica number is stripped first: "shop-api-1" becomes "shop-api".
            string name = Regex.Replace(container.Trim(), @"[-_]\d+$", "");
            string best = null;
            foreach (string s in _services)
            {
                if (s.Length == 0) continue;
                if (name == s || name.EndsWith("-" + s) || name.EndsWith("_" + s))
                    if (best == null || s.Length > best.Length) best = s;
            }
            // A container that matches no listed service is counted under its own stripped name.
            return best ?? name;
        }

        public ServicesSnapshot Snapshot()
        {
            var s = new ServicesSnapshot();

            // One state per service, the least far along among its replicas.
            var worst = new Dictionary<string, double>();
            var up = new Dictionary<string, bool>();
            foreach (KeyValuePair<string, ContainerState> kv in _containers)
            {
                string svc = ServiceName(kv.Key);
                double w = Weight(kv.Value.Text);
                // A service is only as far along as its slowest replica.
                worst[svc] = worst.TryGetValue(svc, out double cur) ? Math.Min(cur, w) : w;
                bool isUp = Up(kv.Value.Text);
                // A service counts as up only if every replica is up.
                up[svc] = up.TryGetValue(svc, out bool prev) ? prev && isUp : isUp;
            }

            s.Started = 0;
            foreach (bool v in up.Values) if (v) s.Started++;
            // Total never drops below the number of services actually seen, even when Expected is
            // smaller or zero.
            s.Total = Math.Max(_expected, worst.Count);
            s.Determinate = _expected > 0;

            double fraction = 0;
            foreach (double w in worst.Values) fraction += w;
            // Example: with 4 expected and weights 1, 0.6 and 0.35 seen, the fraction is 1.95 / 4,
            // about 0.49.
            s.Fraction = _expected > 0 ? Math.Min(1, fraction / _expected) : 0;

            s.Headline = s.Total > 0
                ? s.Started + " of " + s.Total + " services started"
                : "Creating the services";

            // Prefer what is happening now, over the order things finished in.
            KeyValuePair<string, ContainerState>? newestPending = null, best = null;
            foreach (KeyValuePair<string, ContainerState> kv in _containers)
            {
                if (!Up(kv.Value.Text) && Verb(kv.Value.Text).Length > 0)
                    if (newestPending == null || kv.Value.Seq > newestPending.Value.Value.Seq) newestPending = kv;
            }
            foreach (KeyValuePair<string, ContainerState> kv in _containers)
            {
                if (Verb(kv.Value.Text).Length > 0)
                    if (best == null || kv.Value.Seq > best.Value.Value.Seq) best = kv;
            }
            // The newest container not yet up is preferred; only when all are up is the newest
            // event of any kind shown.
            KeyValuePair<string, ContainerState>? pick = newestPending ?? best;
            s.Detail = pick != null ? (Verb(pick.Value.Value.Text) + " " + ServiceName(pick.Value.Key)).Trim() : "";
            return s;
        }
    }
}
