/*
 * Measures the stack's ports once per run and writes a warning event while they are low, or one
 * information event when they are healthy again after a warning. The level of the last written
 * event is kept in a small JSON state file, so a recovery event depends on an earlier run having
 * stored "warning" there. The state file is updated only after the sink accepted the event, so a
 * failed event write leaves the old level in place and the same transition is tried again on the
 * next run. Failures are logged when a logger is given, and Run does not throw.
 */
using System;
using System.Linq;
using System.IO;

namespace Garsania.Setup
{
    /// <summary>
    /// Shallow check of the stack's ports that writes an event when they turn bad and
    /// another when they answer again.
    /// </summary>
    public static class PortCheck
    {
        /// <summary>
        /// Event ID written while the ports are low; Information is written at most once per
        /// recovery, because the level stored after it is "ok".
        /// </summary>
        public const int Warning = 3060;
        public const int Information = 3062;

        /// <summary>
        /// Default location of the remembered level; Run takes its state path as a parameter, so
        /// callers choose between this file and another.
        /// </summary>
        public static string StateFile
        {
            get { return Path.Combine(UpdatePaths.Root, "port-check.json"); }
        }

        /// <summary>
        /// Returns the event ID written this run (0 when nothing changed or there is
        /// nothing to say).
        /// </summary>
        public static int Run(
            IPortHost host,
            string folder,
            IDiskAlertSink sink,
            string stateFile,
            Logger log
        )
        {
            try
            {
                PortReport report = PortHealth.Measure(host, folder);
                if (log != null)
                {
                    log.Write("port-check: " + report.Summary);
                }
                // Nothing to report here while the proxy is not running.
                if (!report.ProxyRunning)
                {
                    return 0;
                }

                // A missing or unreadable state file counts as "not low before", so a first run on
                // a healthy stack cannot produce a recovery event.
                bool wasLow = false;
                try
                {
                    JObj prior = JsonFile.Read(stateFile);
                    wasLow = prior != null && prior.Str("level") == "warning";
                }
                catch
                { /* first run */
                }
                // Cases: low now gives 3060 whatever the prior level; not low but prior "warning"
                // gives 3062; not low and prior anything else gives 0. In that last case nothing
                // is written and the state file is left untouched.
                int id = report.Low ? Warning : wasLow ? Information : 0;
                if (id == 0)
                {
                    return 0;
                }

                // The warning text joins only the parts that apply: each of the three problem
                // kinds adds its error code line and message when present, the Where drops the
                // empty strings, and the fix hint always ends it.
                string message = id == Information
                    ? "The ports of Garsania answer again: " + report.Summary + ". (Event " + id + ")"
                    : string.Join(
                        " ",
                        new[]
                        {
                            report.HasUnreachable ? ControlErrors.PortNotReachable.CodeLine + ": " + report.UnreachableMessage : "",
                            report.SecuritySuspected ? ControlErrors.PortBlockedBySecuritySoftware.CodeLine + ": " + report.SecurityMessage : "",
                            report.HasBlocked ? ControlErrors.PortBlockedByFirewall.CodeLine + ": " + report.BlockedMessage : "",
                            "Fix: open Garsania Control and choose Fix, or run garsania ports --fix. (Event " + id + ")",
                        }.Where(x => x.Length > 0).ToArray()
                    );
                try
                {
                    sink.Write(
                        id,
                        id == Warning ? DiskLevel.Warning : DiskLevel.Information,
                        message
                    );
                    if (log != null)
                    {
                        log.Write("port-check: wrote event " + id);
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.Write("port-check: could not write event " + id + ": " + ex.Message);
                    }
                    // Returning here also skips the state update, so the stored level still
                    // matches the last event that was actually written.
                    return 0;
                }
                try
                {
                    var state = new JObj();
                    // Because id is non-zero here, a low report stores "warning" and a recovered
                    // one stores "ok", which stops further recovery events.
                    state["level"] = report.Low ? "warning" : "ok";
                    state["updatedUtc"] = Utc.Now();
                    JsonFile.WriteAtomic(stateFile, state);
                }
                catch
                { /* remembering the level is best-effort */
                }
                return id;
            }
            catch (Exception ex)
            {
                try
                {
                    // The logger is wrapped as well, so even a failing logger cannot make Run
                    // throw.
                    if (log != null)
                    {
                        log.Write("port-check failed: " + ex.Message);
                    }
                }
                catch
                { /* never fatal */
                }
                return 0;
            }
        }
    }
}
