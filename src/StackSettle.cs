using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Win32;

namespace Garsania.Setup
{
    // =============================== Stack settle ========================
    // Settle of the stack, judged from what docker reports right before docker
    // compose up: no container of the stack in a transient state (created,
    // restarting, removing / removal in progress) and the conductor container
    // running and stable for StableSeconds. A new container ID or a higher
    // restart count of the conductor starts that stability wait again. After
    // MaxSeconds Wait reports Settled=false; Up then goes on with docker compose
    // up anyway and, if that fails, classifies the failure and retries.
    // Skipped = true when docker cannot be reached through the probe, so there
    // is nothing to settle.
    public sealed class SettleOutcome
    {
        public bool Settled = true;
        public bool Skipped;
        public int WaitedSeconds;
        public string Why = "";
    }

    public static class StackSettle
    {
        public const string ConductorService = "garsania-conductor";
        public const int StableSeconds = 20, PollMs = 2000, MaxSeconds = 120,
                         MaxRetries = 2, TransientWaitMs = 5000;
        private static readonly Regex Conflict = new Regex(
            @"Conflict\.\s+The container name" +
            @"|container name .{0,200}is already in use" +
            @"|removal of container .{0,200}is already in progress" +
            @"|is already in progress",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Windows HCS transient: "hcs::CreateComputeSystem ... Element not found"
        // right after a container remove, before HCS is ready for a re-create
        // under the same name; plus the generic HCS failures with that context.
        private static readonly Regex HcsTransient = new Regex(
            @"hcs::CreateComputeSystem|hcsshim::CreateComputeSystem|Element not found" +
            @"|The requested operation failed|0x80070490|\bHCS\b.{0,80}(?:not found|failed)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Last docker compose up failure this run, classified: set by Up.
        public static string LastFailure = "";

        public static bool IsNameConflict(ProcResult r)
        {
            return r != null && r.ExitCode != 0 && r.AllLines.Any(l => l != null && Conflict.IsMatch(l));
        }

        public static string ConflictLine(ProcResult r)
        {
            string hit = r == null ? null : r.AllLines.FirstOrDefault(x => x != null && Conflict.IsMatch(x));
            var s = (hit == null ? "" : hit).Trim();
            return s.Length <= 220 ? s : s.Substring(0, 217) + "...";
        }

        public static bool IsHcsTransient(ProcResult r)
        {
            return r != null && r.ExitCode != 0 && r.AllLines.Any(l => l != null && HcsTransient.IsMatch(l));
        }

        public static string TransientLine(ProcResult r)
        {
            string hit = r == null ? null : r.AllLines.FirstOrDefault(x => x != null && HcsTransient.IsMatch(x));
            var s = (hit == null ? "" : hit).Trim();
            return s.Length <= 220 ? s : s.Substring(0, 217) + "...";
        }

        // Transient states a container of the stack can be caught in.
        private static bool Moving(string state)
        {
            return state == "created" || state == "restarting" || state == "removing" || state.StartsWith("removal");
        }

        // Waits for the Garsania folder stack to reach a settled state as reported
        // by docker right now. Skipped = true when docker cannot be reached through
        // the probe.
        public static SettleOutcome Wait(IStackProbe probe, string folder,
            Func<DateTime> utcNow, Action<int> sleep, Func<bool> cancelled, Action<string> say)
        {
            // Settled starts true on a new outcome, so a Skipped return also reads as settled;
            // only the timeout or cancel path sets it false.
            var o = new SettleOutcome();
            if (probe == null) { o.Skipped = true; return o; }
            var start = utcNow();
            string conductorId = null;
            // -1 means no restart count is known yet; the restart check needs both counts at 0 or
            // more, so a probe that reports -1 never counts as a restart.
            int conductorRestarts = -1;
            var lastRunningAt = DateTime.MinValue;   // when the current conductor container was first seen running
            // Time of the last seen recreate or restart; the stability clock never starts earlier
            // than this, even when StartedUtc is older.
            var sawConductorExit = DateTime.MinValue;
            string lastWhy = null;
            while (true)
            {
                List<StackContainer> cs;
                try { cs = probe.StackContainers(folder); }
                catch { cs = null; }
                var now = utcNow();
                // A probe that throws or returns null ends the wait at once as Skipped, so an
                // unreachable docker costs no waiting.
                if (cs == null) { o.Skipped = true; o.Settled = true; return o; }   // docker not reachable: nothing to settle
                var why = new List<string>();
                foreach (var c in cs.Where(x => Moving(x.State)))
                    why.Add("container " + c.Name + " is " + c.State);
                // The conductor does the container (re)creation, so the prerequisite is
                // its state: running and stable for StableSeconds now, and the other
                // stack containers done with transient states.
                var cond = cs.Where(x => x.Service == ConductorService).OrderBy(x => x.State == "running" ? 0 : 1).FirstOrDefault();
                if (cond != null && cond.State == "running")
                {
                    bool recreated = conductorId != null && cond.Id != conductorId;
                    // A restart counts only for the same container ID; a new ID is handled as a
                    // recreate, so one change never counts as both.
                    bool restarted = conductorId != null && !recreated && cond.RestartCount >= 0 && conductorRestarts >= 0 && cond.RestartCount > conductorRestarts;
                    // The first sighting or a new ID resets the fallback start time used when the
                    // probe gives no StartedUtc.
                    if (conductorId == null || recreated) lastRunningAt = now;
                    if (recreated) { why.Add("the conductor container was recreated"); sawConductorExit = now; }
                    if (restarted) { why.Add("the conductor restarted"); sawConductorExit = now; }
                    conductorId = cond.Id;
                    conductorRestarts = cond.RestartCount;
                    // Example: StartedUtc 10 s ago but a restart seen 3 s ago gives stable = 3, so
                    // the 20 s wait goes on.
                    var since = cond.StartedUtc > DateTime.MinValue ? cond.StartedUtc : lastRunningAt;
                    if (sawConductorExit > since) since = sawConductorExit;
                    int stable = (int)Math.Max(0d, (now - since).TotalSeconds);
                    if (stable < StackSettle.StableSeconds) why.Add("the conductor has been running for less than " + StackSettle.StableSeconds + " s");
                }
                else if (cond != null)
                {
                    // A conductor that is seen but not running clears the tracking, so its next
                    // running sighting counts as a first sighting, not a recreate.
                    conductorId = null;
                    conductorRestarts = -1;
                }
                o.WaitedSeconds = (int)Math.Max(0d, (now - start).TotalSeconds);
                if (why.Count == 0)
                {
                    o.Settled = true;
                    o.Why = "";
                    return o;
                }
                o.Why = string.Join("; ", why);
                // The reason is reported only when its text changes, so a poll every 2 s does not
                // repeat the same line.
                if (o.Why != lastWhy)
                {
                    if (say != null) say("Waiting for the Garsania stack to settle before docker compose up: " + o.Why +
                        ". (The conductor recreates services by itself right after it starts.)");
                    lastWhy = o.Why;
                }
                // The limit is checked after the reasons are built, so the returned Why always
                // holds the last reasons. Cancellation is checked only at this point, once per
                // poll.
                if ((now - start).TotalSeconds >= MaxSeconds || (cancelled != null && cancelled())) { o.Settled = false; return o; }
                sleep(PollMs);
            }
        }
        // docker compose up with the settle and the classified retries: settle first,
        // then docker compose up; a container-name conflict or a Windows HCS transient
        // after a failed attempt gets the settle again, then beforeRetry, and at most
        // MaxRetries more attempts; a different failure or the last attempt returns
        // the failure. LastFailure holds the classified reason.
        public static ProcResult Up(IStackProbe probe, string folder, Func<DateTime> utcNow,
            Action<int> sleep, Func<bool> cancelled, Action<string> say, Action<string> warn,
            Func<ProcResult> runUp, Action beforeRetry)
        {
            Settle(probe, folder, utcNow, sleep, cancelled, say, warn);
            // A cancel during the first settle returns a made-up failure and never runs docker
            // compose up.
            if (cancelled != null && cancelled()) return new ProcResult { ExitCode = 1, StartError = "stopped while waiting for the stack to settle" };
            LastFailure = "";
            var r = runUp();
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                // Up to 1 + MaxRetries runs in all, so 3 with MaxRetries = 2.
                if (r.ExitCode == 0 || (cancelled != null && cancelled())) break;
                bool nameConflict = IsNameConflict(r);
                // A name conflict is checked first, so output that matches both patterns is
                // handled as a conflict with no fixed wait.
                bool hcs = !nameConflict && IsHcsTransient(r);
                if (!nameConflict && !hcs) break;   // a different failure: no retry for it
                if (nameConflict && say != null) say("docker compose up failed because a container name is already in use or being removed (" +
                    ConflictLine(r) + "). The conductor is probably recreating services at the same moment. Waiting for the stack to settle, then trying again (retry " + attempt + " of " + MaxRetries + ").");
                if (hcs && say != null) say("docker compose up failed with a transient error of the container runtime (" +
                    TransientLine(r) + "). Waiting " + (TransientWaitMs / 1000) + " s and trying again (retry " + attempt + " of " + MaxRetries + ").");
                // The fixed wait runs for an HCS transient, or when there is no probe and the
                // settle would return at once; both branches of the conditional wait
                // TransientWaitMs.
                if (probe == null || hcs) sleep(hcs ? TransientWaitMs : TransientWaitMs);   // Windows HCS transient: a short fixed wait
                Settle(probe, folder, utcNow, sleep, cancelled, say, warn);
                if (cancelled != null && cancelled()) break;
                if (beforeRetry != null) beforeRetry();
                r = runUp();
            }
            // Empty when the failure matched neither pattern, or when the run succeeded.
            if (r.ExitCode != 0) LastFailure = IsNameConflict(r) ? ConflictLine(r) : IsHcsTransient(r) ? TransientLine(r) : "";
            return r;
        }

        // Reports the settle result of a single attempt through say, and a
        // warning when the allowance ran out.
        private static void Settle(IStackProbe probe, string folder, Func<DateTime> utcNow,
            Action<int> sleep, Func<bool> cancelled, Action<string> say, Action<string> warn)
        {
            var o = Wait(probe, folder, utcNow, sleep, cancelled, say);
            // Nothing is reported when docker could not be reached; when the stack settled with no
            // wait, nothing is reported either.
            if (o.Skipped) return;
            if (o.Settled) { if (o.WaitedSeconds > 0 && say != null) say("The Garsania stack is settled (waited " + o.WaitedSeconds + " s)."); return; }
            // A cancel also ends Wait with Settled=false; no timeout warning is given in that
            // case.
            if (cancelled != null && cancelled()) return;
            string why = "The Garsania stack did not settle within " + MaxSeconds + " s (" + o.Why + "); going on with docker compose up anyway.";
            if (say != null) say("WARNING: " + why);
            if (warn != null) warn(why);
        }
    }
}
