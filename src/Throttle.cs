using System;

namespace Garsania.Setup
{
    /// <summary>The GUI's serial queue throttle: at most one trigger per window.</summary>
    sealed class Throttle
    {
        readonly int _ms; DateTime _last = DateTime.MinValue;
        public Throttle(int ms) { _ms = ms; }
        public bool Due()
        {
            var now = DateTime.UtcNow;
            // _last starts at MinValue, so the first call is always due; for example, with ms =
            // 500, calls at 0 and 300 ms give true, then false.
            if ((now - _last).TotalMilliseconds < _ms) return false;
            _last = now; return true;
        }
    }
}
