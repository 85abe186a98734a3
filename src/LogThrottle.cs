using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    /// <summary>
    /// Keeps the log readable. Progress ticks of a layer are only logged on the first
    /// line and at each 10% step of each stage; every other event is always logged.
    /// </summary>
    public sealed class LogThrottle
    {
        private readonly Dictionary<string, string> _last = new Dictionary<string, string>();

        public bool ShouldLog(ComposeEvent e)
        {
            if (e == null || !e.IsTick) return true;
            // Keyed by parent and id, matching how layers are tracked when pulled.
            string key = e.Parent + "|" + e.Id;
            // Steps run 0 to 10; 55 of 200 bytes gives step 2, so only a change of step or stage
            // is logged.
            string step = e.Text + ":" + (int)Math.Min(10, e.Current * 10 / e.Total);
            string prev;
            if (_last.TryGetValue(key, out prev) && prev == step) return false;
            _last[key] = step;
            return true;
        }
    }
}
