using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// The read-mostly side of "garsania update" that the CLI delegates here: the status
    /// overview, the per-service tag list, the pin list and the unpin action. The unpin
    /// action takes the one update lock, so it never races another running update.
    /// </summary>
    public static class AdvancedUpdate
    {
        private static UpdateResolver Resolver(IUpdateHttp http, Logger log, IPinStore store)
        {
            // Every call opens the pin store afresh, so an overview or tag list reflects the pins
            // as stored at that moment.
            return new UpdateResolver(new UpdateCatalog(http), log) { Pins = PinSet.Open(store) };
        }

        /// <summary>The basic status (garsania update --status): installed, bound and pinned.</summary>
        public static AdvancedOverview Overview(string installFolder, string channel,
            IUpdateHost host, IUpdateHttp http, Logger log, IPinStore store)
        {
            // The installed stack is located with the host's Windows build, which the resolver
            // needs before it can compare anything.
            InstalledStack inst = InstalledStack.Locate(installFolder, host.WindowsBuild());
            return Resolver(http, log, store).Overview(inst, channel);
        }

        /// <summary>
        /// The same overview for a caller that has already located the installed stack.
        /// </summary>
        public static AdvancedOverview Overview(InstalledStack inst, string channel,
            IUpdateHttp http, Logger log, IPinStore store)
        {
            return Resolver(http, log, store).Overview(inst, channel);
        }

        /// <summary>The versions one service can be moved to, marked where they are installed or pinned.</summary>
        public static ServiceTagList Tags(InstalledStack inst, string service, string channel,
            IUpdateHttp http, Logger log, IPinStore store, int max = 0)
        {
            ServiceTagList tags = Resolver(http, log, store).AvailableTags(inst, service, channel);
            // Trimming only the tail past max keeps the catalog's order.
            // The installed and pinned ones are always shown though.
            if (max > 0 && tags.Count > max)
            {
                // The Note carries over so a trimmed list still explains itself; Hidden counts
                // what was dropped.
                ServiceTagList short_ = new ServiceTagList { Note = tags.Note };
                for (int i = 0; i < tags.Count; i++)
                {
                    // With max 5 and an installed tag at position 9, the result holds positions 0
                    // to 4 plus 9, and Hidden is the rest.
                    if (i < max || tags[i].Installed || tags[i].Pinned) short_.Add(tags[i]);
                }
                short_.Hidden = tags.Count - short_.Count;
                return short_;
            }
            return tags;
        }

        /// <summary>
        /// The pins as currently stored, without taking the update lock.
        /// </summary>
        public static List<PinEntry> Pins(IPinStore store)
        {
            return PinSet.Open(store).All;
        }

        /// <summary>
        /// Removes the pin on one service, or on all of them ('--unpin all'). Refused
        /// while another update holds the update lock.
        /// </summary>
        public static List<PinEntry> Unpin(InstalledStack inst, string what, IPinStore store)
        {
            PinSet pins = PinSet.Open(store);
            List<PinEntry> removed = new List<PinEntry>();
            // A null name is treated like an empty one, so both end up in the BadArguments error
            // below.
            string w = (what ?? "").Trim();
            if (w.Length == 0)
            {
                throw new UpdateException(UpdateErrors.BadArguments,
                    "--unpin needs a service name or all.");
            }

            if (string.Equals(w, "all", StringComparison.OrdinalIgnoreCase))
            {
                removed.AddRange(pins.All);
            }
            else
            {
                string service = null;
                List<PinEntry> all = pins.All;
                // The first pass matches the pinned service name itself, ignoring case.
                PinEntry hit = all.FirstOrDefault(p => string.Equals(p.Service, w, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    // The stored spelling is kept so the removal uses the exact key in the pin
                    // set.
                    service = hit.Service;
                }
                else if (inst != null)
                {
                    // Accept another name that resolves to the image of a pinned service.
                    ComposeImage img = UpdateResolver.FindServiceImage(inst, w, false);
                    // The image's service counts only when it is itself pinned; otherwise the name
                    // falls through to the error below.
                    if (img != null && all.Any(p => string.Equals(p.Service, img.Service,
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        service = img.Service;
                    }
                }
                if (service == null)
                {
                    throw new UpdateException(UpdateErrors.BadArguments,
                        "'" + w + "' is not pinned" + (all.Count > 0
                            ? " (pinned: " + string.Join(", ", all.Select(p => p.Service)) + ")."
                            : " (nothing is pinned)."));
                }
                // service came from an existing entry in all, so First cannot throw here.
                removed.Add(all.First(p => string.Equals(p.Service, service, StringComparison.OrdinalIgnoreCase)));
            }

            // Unpinning all with nothing pinned returns an empty list without touching the lock.
            if (removed.Count == 0) return removed;
            // The lock is taken only around the write, so reading and matching pins never block
            // another update.
            using (UpdateLock gate = UpdateLock.TryAcquire(UpdatePaths.LockFile))
            {
                if (gate == null)
                {
                    throw new UpdateException(UpdateErrors.AlreadyRunning,
                        "Another update is running on this computer (" + UpdatePaths.LockFile + " is in use). Unpin when it has finished.");
                }
                // The removals are committed together, so a lock failure leaves every pin as it
                // was.
                foreach (PinEntry e in removed) pins.Remove(e.Service);
                pins.Commit();
            }
            return removed;
        }
    }
}
