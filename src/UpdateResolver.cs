/*
 * Works out, without changing anything on disk, which image tags an installed stack should move
 * to, and reports what it chose, skipped or refused. The resolve methods follow the same path.
 * They read pins and classify the compose file's images against the update catalog and Docker Hub.
 * Then they fill a PlanTargets with tags by repository or by service and pass it to
 * UpdatePlanner.Build. Each resulting plan gets its notes as warnings and a disk-space estimate,
 * and its first blocker is thrown as an UpdateException. Pins count only when the caller has
 * assigned Pins before resolving, and List, Overview and AvailableTags only report without
 * building a plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    /// <summary>Picks what the stack updates to (resolve only, nothing changes on disk).</summary>
    public sealed class UpdateResolver
    {
        /// <summary>Estimate when the catalog has no size of an offered image: 10 GB of download.</summary>
        public const long DefaultDownloadBytes = 10000000000L;
        /// <summary>A pulled image is expanded in the image store on top of its download size: the estimate
        /// doubles the downloaded sizes.</summary>
        public const int ExpandFactor = 2;
        /// <summary>
        /// Names a user may give for the Core Hub service in FindServiceImage, compared ignoring
        /// case; any of them selects inst.CoreHub whatever its compose service is called.
        /// </summary>
        private static readonly string[] CoreAliases = { "core-hub", "corehub", "garsania-core-hub" };
        /// <summary>
        /// Source of release lists, channel bounds, catalog entries and Docker Hub tag lookups;
        /// every Docker Hub check in this class goes through it.
        /// </summary>
        private readonly UpdateCatalog _catalog;
        /// <summary>
        /// May be null: Say then drops the message, so no result depends on logging.
        /// </summary>
        private readonly Logger _log;
        /// <summary>Services frozen against updates; pins are only honoured where the caller filled this in.</summary>
        public PinSet Pins;
        /// <summary>The CPU lacks x86-64-v3: the plain Garsania Chronos image cannot run there, so the plan
        /// moves it to the -debian image (message shown in the plan review).</summary>
        public const string ChronosCpuNote = "this CPU lacks x86-64-v3: switching Garsania Chronos to the -debian image";
        /// <summary>
        /// Null for a missing PinSet or a null or empty service name, so callers can treat null
        /// alone as "not pinned"; otherwise the answer is Pins.Get.
        /// </summary>
        private PinEntry PinOf(string service)
        {
            return Pins != null && service != null && service.Length > 0 ? Pins.Get(service) : null;
        }
        /// <summary>All the stack's services that run this repository are pinned: updating it would be
        /// meaningless.</summary>
        private bool AllPinned(InstalledStack inst, string repo)
        {
            // Every image of the stack that uses this repository, across all services; with none,
            // Count is zero and the repository counts as not pinned.
            List<ComposeImage> c = inst.Doc.Images.Where(i => i.NormalRepo == repo).ToList();
            // Example: two services run repository X and only one is pinned, so All fails and X
            // stays eligible for an update.
            return c.Count > 0 && c.All(i => PinOf(i.Service) != null);
        }
        /// <summary>
        /// Maps each pinned compose service to its pin with ordinal keys; a service that appears
        /// with several images is written again with the same entry. Empty when Pins is null, so
        /// PlanTargets.Pinned is then empty too.
        /// </summary>
        private Dictionary<string, PinEntry> PinMap(InstalledStack inst)
        {
            Dictionary<string, PinEntry> map = new Dictionary<string, PinEntry>(StringComparer.Ordinal);
            if (Pins != null)
            {
                foreach (ComposeImage img in inst.Doc.Images)
                {
                    PinEntry p = PinOf(img.Service);
                    if (p != null) map[img.Service] = p;
                }
            }
            return map;
        }
        /// <summary>
        /// Pins is not set here; a caller that wants pins honoured assigns it after construction
        /// and before resolving.
        /// </summary>
        public UpdateResolver(UpdateCatalog catalog, Logger log)
        {
            _catalog = catalog;
            _log = log;
        }

        private void Say(string m)
        {
            if (_log != null) _log.Write(m);
        }

        // ---------------- offline refusals ---------------

        /// <summary>Offline updates are unsupported on Windows Server 2019 (an ltsc2019 install or a build
        /// below 20348), refused before any work. Linux has no such refusal.</summary>
        public static void CheckOfflineSupported(InstalledStack inst, int windowsBuild)
        {
            if (Platform.IsLinux) return;
            // The ltsc2019 variant refuses on its own; the build is used only when known (above
            // zero). Example: build 17763 is refused, 20348 passes, and 0 leaves only the variant
            // test.
            if (inst.Variant == "ltsc2019" || (windowsBuild > 0 && windowsBuild < 20348))
            {
                throw new UpdateException(UpdateErrors.OfflineUnsupported,
                    "Offline updates need Windows Server 2022 or later; this server is " +
                    (inst.Variant == "ltsc2019" ? "an ltsc2019 install" : "Windows build " + windowsBuild) + ". Use the online update on Windows Server 2019.");
            }
        }

        // ---------------- image classification of the installed stack ------------------

        private sealed class Classified
        {
            /// <summary>
            /// The first compose image seen for the repository; its tag is what later steps compare
            /// against.
            /// </summary>
            public ComposeImage Image;
            public string Repo = "";
            /// <summary>
            /// Empty when SolrotixName does not recognize the repository; ClassifyOne then stops
            /// with Kind Other.
            /// </summary>
            public string Name = "";
            public ImageKind Kind;
            /// <summary>
            /// Filled only when the catalog was asked for the module type; null for Other, CoreHub
            /// and ThirdParty, and when the catalog has no entry.
            /// </summary>
            public UpdateCatalogEntry Entry;
        }
        /// <summary>
        /// One Classified per distinct normalized repository, in compose order; a repository used
        /// by several services is classified once, from its first image.
        /// </summary>
        private List<Classified> ClassifyAll(InstalledStack inst)
        {
            var result = new List<Classified>();
            foreach (ComposeImage img in inst.Doc.Images)
            {
                if (result.Any(x => x.Repo == img.NormalRepo)) continue;
                result.Add(ClassifyOne(inst, img));
            }
            return result;
        }
        /// <summary>
        /// Asks the catalog only when the repository alone leaves the kind open.
        /// </summary>
        private Classified ClassifyOne(InstalledStack inst, ComposeImage img)
        {
            string repo = img.NormalRepo;
            var c = new Classified { Repo = repo, Name = ImageClassifier.SolrotixName(repo), Image = img };
            if (c.Name.Length == 0) { c.Kind = ImageKind.Other; return c; }
            // First pass with no module type: CoreHub and ThirdParty are decided by the
            // repository, so no catalog lookup is made for them.
            ImageKind early = ImageClassifier.Classify(repo, null);
            if (early == ImageKind.CoreHub || early == ImageKind.ThirdParty) { c.Kind = early; return c; }
            // Otherwise the catalog entry's ModuleType decides; a missing entry classifies with
            // null, as in the first pass.
            c.Entry = _catalog.ImageInfo(c.Name);
            c.Kind = ImageClassifier.Classify(repo, c.Entry != null ? c.Entry.ModuleType : null);
            return c;
        }

        /// <summary>The core image of a version in the installed image variant (null: there is none).</summary>
        private HubTag CoreImage(InstalledStack inst, GsVersion version)
        {
            // The tag is built from the target variant, not the installed one, so a stack that
            // switches variant is checked against the variant it moves to.
            return _catalog.TagInfo("garsania-core-hub", UpdateTags.Tag(version, inst.TargetVariant));
        }

        // ---------------- online listing (garsania update --list) ----------------------

        /// <summary>The consolidated listing over the catalog, Docker Hub and the installation data.
        /// <paramref name="verifyImages"/> off: the offered set is not checked against Docker Hub.</summary>
        public UpdateListing List(InstalledStack inst, string channel, bool verifyImages)
        {
            // A null channel means ga; lowering lets GA or Beta pass ValidChannel. The resolve and
            // overview methods below normalize the same way.
            channel = (channel ?? "ga").ToLowerInvariant();
            if (!UpdateCatalog.ValidChannel(channel))
                throw new UpdateException(UpdateErrors.BadArguments, "'" + channel + "' is not a channel: use ga, beta or alpha.");
            var l = new UpdateListing { Installed = inst, Channel = channel };
            // Only pins of services present in this stack, sorted by service ignoring case for
            // display.
            l.Pins = PinMap(inst).Values.OrderBy(p => p.Service, StringComparer.OrdinalIgnoreCase).ToList();
            // Bound is the highest Core Hub version the channel allows; Offered takes from the
            // released versions those the log line below counts as newer than the installed one.
            l.Bound = _catalog.CoreHubBound(channel);
            l.Available = _catalog.CoreHubReleases();
            List<GsVersion> offered = UpdateOffers.Offered(l.Available, inst.Version, l.Bound);
            Say("channel " + channel + ": catalog bound " + l.Bound + ", " + l.Available.Count + " released version(s) for "
                + UpdateCatalog.HostOsName + ", " + offered.Count + " newer than " + inst.Version);
            // Without verification the catalog's offer is returned as it is, and Skipped stays
            // empty.
            if (!verifyImages)
            {
                l.Offered = offered;
                return l;
            }
            // Each offered version needs a core-hub image in the target variant on Docker Hub; one
            // without is listed under Skipped with the missing tag, and the order of offered is
            // kept.
            foreach (GsVersion v in offered)
            {
                if (CoreImage(inst, v) != null) l.Offered.Add(v);
                else l.Skipped.Add(new SkippedVersion { Version = v, Image = "calvebex/garsania-core-hub",
                    Reason = "no " + UpdateTags.Tag(v, inst.TargetVariant) + " image of calvebex/garsania-core-hub on Docker Hub" });
            }
            return l;
        }

        // ---------------- online resolution (garsania update --apply) ------------------

        public UpdateResolution ResolveOnline(InstalledStack inst, string channel, string requested)
        {
            // A null scope makes the resolution cover every service of the stack.
            return ResolveOnline(inst, channel, requested, null);
        }
        public UpdateResolution ResolveOnline(InstalledStack inst, string channel, string requested, HashSet<string> scope)
        {
            channel = (channel ?? "ga").ToLowerInvariant();
            if (!UpdateCatalog.ValidChannel(channel))
                throw new UpdateException(UpdateErrors.BadArguments, "'" + channel + "' is not a channel: use ga, beta or alpha.");
            var r = new UpdateResolution { Installed = inst, Channel = channel };

            // Read once and shared by the resolution and its listing, so both report the same
            // bound and release list.
            GsVersion bound = _catalog.CoreHubBound(channel);
            List<GsVersion> released = _catalog.CoreHubReleases();
            r.Bound = bound;
            var listing = new UpdateListing { Installed = inst, Channel = channel, Bound = bound, Available = released };
            r.Listing = listing;

            // A pinned Core Hub keeps its pin: refused when asked to move it, silent in an update naming nothing.
            GsVersion wanted = null;
            // The Core Hub pin counts only when the core service is inside the scope; a scoped
            // update of other services ignores it.
            PinEntry corePin = PinOf(inst.CoreHub.Service);
            bool corePinned = corePin != null && (scope == null || scope.Contains(inst.CoreHub.Service));
            if (corePinned)
            {
                // An empty request or "latest" in any case is accepted silently and leaves Core
                // Hub where it is; any other request is refused, naming both ways out.
                string req = (requested ?? "").Trim();
                if (req.Length > 0 && !string.Equals(req, "latest", StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException(UpdateErrors.ServicePinned,
                        "Core Hub is pinned to " + corePin.Version + ", so it is not moved to " + req +
                        ". Unpin it first (garsania update --unpin " + inst.CoreHub.Service +
                        "), or pin it to " + req + " (garsania update --pin core-hub=" + req + ").");
            }
            else
            {
                // Checks the request against the installed version, bound, channel and releases,
                // and returns an error as a value that is thrown here; when wanted comes back
                // null, the newest version with an image is picked below.
                UpdateException bad = UpdateOffers.CheckRequested(requested, inst.Version, bound, channel, released, out wanted);
                if (bad != null) throw bad;
            }

            List<Classified> cls = ClassifyAll(inst);
            // Download sizes keyed by normalized repository for EstimateOnline; a changed
            // repository missing here makes the whole estimate the 10 GB default.
            var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
            // Stays null when Core Hub does not move: it is pinned, or no offered version has an
            // image.
            GsVersion coreTarget = null;

            List<GsVersion> offered = UpdateOffers.Offered(released, inst.Version, bound);
            // A pinned Core Hub gets no target, so the listing shows the catalog's offer without
            // Docker Hub checks.
            if (corePinned)
            {
                listing.Offered = offered;
            }
            else if (wanted != null)
            {
                // A version that was asked for must exist on Docker Hub in the target variant; its
                // absence is a refusal, not a skip.
                HubTag st = CoreImage(inst, wanted);
                if (st == null)
                    throw new UpdateException(UpdateErrors.ImageMissing,
                        "Docker Hub has no " + UpdateTags.Tag(wanted, inst.TargetVariant) + " image of calvebex/garsania-core-hub, so Garsania cannot move to " + wanted + " on this server.",
                        null, null, "calvebex/garsania-core-hub");
                sizes["calvebex/garsania-core-hub"] = st.FullSize;
                coreTarget = wanted;
                // The unchecked offered set up to the requested version.
                listing.Offered = offered.Where(v => v <= wanted).ToList();
            }
            else
            {
                // Newest first: versions without an image are recorded as skipped until the first
                // one with an image becomes the target, and the loop stops there. Example: offered
                // 1.2, 1.3 and 1.4 with no 1.4 image gives 1.4 skipped, 1.3 as the target, and 1.2
                // never checked.
                foreach (GsVersion v in offered.OrderByDescending(x => x))
                {
                    HubTag st = CoreImage(inst, v);
                    if (st != null)
                    {
                        coreTarget = v;
                        sizes["calvebex/garsania-core-hub"] = st.FullSize;
                        listing.Offered.Add(v);
                    }
                    else
                    {
                        listing.Skipped.Add(new SkippedVersion { Version = v, Image = "calvebex/garsania-core-hub",
                            Reason = "no " + UpdateTags.Tag(v, inst.TargetVariant) + " image of calvebex/garsania-core-hub on Docker Hub" });
                    }
                    if (coreTarget != null) break;
                }
                // Sorted in GsVersion's default ordering, so the listing does not keep the
                // newest-first order of the walk.
                listing.Offered.Sort();
            }
            r.Target = coreTarget;

            // To stays null when Core Hub does not move; OnlyServices passes the scope on, and
            // Pinned carries the stack's pins.
            var t = new PlanTargets { From = inst.Version, To = coreTarget, Variant = inst.TargetVariant,
                OnlyServices = scope, Pinned = PinMap(inst) };
            var notes = new List<string>();
            // The kind of every distinct repository, including those that get no new tag.
            foreach (Classified c in cls) t.KindByRepo[c.Repo] = c.Kind;
            if (corePinned)
            {
                // The "since" part appears only when the pin carries a timestamp, which PinSince
                // formats.
                notes.Add("Core Hub is pinned to " + corePin.Version +
                    (corePin.PinnedAt.Length > 0 ? " (since " + PinSince(corePin) + ")" : "") +
                    ": it stays where it is. garsania update --unpin " + inst.CoreHub.Service +
                    " lets updates move it.");
            }
            if (coreTarget != null)
            {
                // The core repository found by ClassifyAll takes the target version's tag in the
                // target variant.
                Classified core = cls.First(c => c.Kind == ImageKind.CoreHub);
                t.TagByRepo[core.Repo] = UpdateTags.Tag(coreTarget, inst.TargetVariant);
            }
            else if (inst.SwitchesVariant && !corePinned)
            {
                // No version move but a variant switch: the installed version is re-tagged in the
                // target variant when Docker Hub has that tag, with its size for the estimate;
                // otherwise Core Hub stays and a note says why.
                Classified core = cls.First(c => c.Kind == ImageKind.CoreHub);
                string tag = UpdateTags.Tag(inst.Version, inst.TargetVariant);
                HubTag st = _catalog.TagInfo(core.Name, tag);
                if (st != null) { t.TagByRepo[core.Repo] = tag; sizes[core.Repo] = st.FullSize; }
                else notes.Add(core.Repo + ": " + tag + " is not on Docker Hub; left as it is.");
            }

            // The module tag suffix of the target variant, appended to catalog versions to form
            // Docker Hub tags.
            string suffix = UpdateTags.ModuleSuffix(inst.TargetVariant);
            // Candidates are modules and third-party images whose repository still has an unpinned
            // service and, when scoped, at least one service in the scope; CoreHub and Other
            // repositories never get here.
            foreach (Classified c in cls.Where(c => (c.Kind == ImageKind.Module || c.Kind == ImageKind.ThirdParty) && !AllPinned(inst, c.Repo) &&
                                                    (scope == null || inst.Doc.Images.Any(i => i.NormalRepo == c.Repo && scope.Contains(i.Service)))))
            {
                UpdateCatalogEntry entry;
                if (c.Kind == ImageKind.ThirdParty)
                {
                    // Only third-party apps the catalog tracks are updated; any other keeps its
                    // tag and gets a note.
                    if (!ImageClassifier.ThirdPartyApps.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        notes.Add(c.Repo + ": a third-party image the catalog does not manage; left as it is.");
                        continue;
                    }
                    // Third-party versions come from the app catalog, under a name that depends on
                    // the target variant.
                    entry = _catalog.AppVersion(ImageClassifier.ThirdPartyCatalogName(c.Name, inst.TargetVariant));
                }
                else
                {
                    // The entry fetched during classification is reused; the lookup repeats only
                    // when it was null.
                    entry = c.Entry ?? _catalog.ImageInfo(c.Name);
                }
                // Empty when there is no entry or the entry has no version for this channel;
                // either way the image is left as it is with a note.
                string latest = entry != null ? entry.For(channel) : "";
                if (latest.Length == 0)
                {
                    notes.Add(c.Repo + ": the catalog has no " + channel.ToUpperInvariant() + " version; left as it is.");
                    continue;
                }
                string cur = c.Image.Tag;

                // Chronos on a CPU without x86-64-v3 cannot run the plain image: the -debian line is chosen
                // for it instead.
                if (c.Repo == "calvebex/garsania-chronos" && UpdateTags.ChronosWantsDebian(cur))
                {
                    // Chronos is fully handled by ChronosDebian, so the suffix rule below does not
                    // apply to it.
                    ChronosDebian(c, latest, t, sizes, notes);
                    continue;
                }

                // The tag counts as current when it is the catalog version followed by the suffix
                // zero or more times. Example with suffix S: 2.1.0, 2.1.0S and 2.1.0SS are
                // current, 2.1.1S is not. A current image gets no entry in TagByRepo.
                bool current = Regex.IsMatch(cur, "^" + Regex.Escape(latest) + "(" + Regex.Escape(suffix) + ")*$");
                if (!current)
                {
                    string tag = latest + suffix;
                    // A move needs the exact tag on Docker Hub; otherwise the image is left with a
                    // note and adds no size.
                    HubTag st = _catalog.TagInfo(c.Name, tag);
                    if (st == null)
                    {
                        notes.Add(c.Repo + ": " + tag + " is not on Docker Hub; left as it is.");
                        continue;
                    }
                    t.TagByRepo[c.Repo] = tag;
                    sizes[c.Repo] = st.FullSize;
                }
            }

            // The planner turns the targets and the compose content into image changes and
            // blockers.
            r.Plan = UpdatePlanner.Build(inst.Content, t);
            // Notes go to the plan's warnings and to the resolution alike.
            r.Plan.Warnings.AddRange(notes);
            r.Notes.AddRange(notes);
            if (inst.SwitchesVariant && !corePinned)
            {
                // The variant switch note goes first among the warnings, and only when Core Hub is
                // not pinned.
                r.Plan.Warnings.Insert(0, inst.VariantSwitchNote);
                r.Notes.Add(inst.VariantSwitchNote);
            }
            // The estimate is made before the blocker check, but a blocker still aborts the whole
            // resolution.
            r.Plan.EstimatedBytes = EstimateOnline(r.Plan, sizes);
            // Only the first blocker is raised; any others are not reported by this method.
            PlanBlocker blocker = r.Plan.Blockers.FirstOrDefault();
            if (blocker != null) throw blocker.ToException();
            Say("online plan: " + (r.Plan.HasChanges ? r.Plan.Changes.Count + " image change(s), Core Hub " + inst.Version + " -> " + (coreTarget != null ? coreTarget.ToString() : "unchanged") : "nothing to change"));
            return r;
        }

        /// <summary>Chronos on a CPU without x86-64-v3: the -debian image of the channel's version is verified
        /// on Docker Hub; when it is not there a -debian install is left as it is, and a plain install falls
        /// back to the plain image of that version.</summary>
        private void ChronosDebian(Classified c, string latest, PlanTargets targets, Dictionary<string, long> sizes, List<string> notes)
        {
            string cur = c.Image.Tag;
            string tag = latest + "-debian";
            bool curIsDebian = UpdateTags.IsDebianTag(cur);
            // Already on the -debian form of the channel version (latest followed by one or more
            // "-debian"), so nothing changes. Example with latest 5.1.0: 5.1.0-debian returns
            // here, while 5.0.0-debian goes on.
            if (curIsDebian && Regex.IsMatch(cur, "^" + Regex.Escape(latest) + "(-debian)*$")) return;
            // When the -debian tag exists it becomes the target with its size; the CPU note is
            // added only for a plain install, and only when the new tag is not older than the
            // current one.
            HubTag st = _catalog.TagInfo(c.Name, tag);
            if (st != null)
            {
                targets.TagByRepo[c.Repo] = tag;
                sizes[c.Repo] = st.FullSize;
                if (!curIsDebian && NewerOrSame(tag, cur)) notes.Add(ChronosCpuNote);
            }
            else if (curIsDebian)
            {
                // A -debian install without the new -debian image is never moved to the plain
                // image here.
                notes.Add(c.Repo + ": " + tag + " is not on Docker Hub; left as it is.");
            }
            else if (cur == latest)
            {
                // A plain install already at the channel version gains nothing from the plain
                // fallback, so it stays, with a note.
                notes.Add(c.Repo + ": " + tag + " is not on Docker Hub (no -debian image of this version); left as it is.");
            }
            else
            {
                // A plain install behind the channel version falls back to that version's plain
                // tag when Docker Hub has it.
                HubTag plain = _catalog.TagInfo(c.Name, latest);
                if (plain == null) { notes.Add(c.Repo + ": " + latest + " is not on Docker Hub; left as it is."); return; }
                notes.Add(c.Repo + ": " + tag + " is not on Docker Hub (no -debian image of this version); using " + latest + ".");
                targets.TagByRepo[c.Repo] = latest;
                sizes[c.Repo] = plain.FullSize;
            }
        }
        private static bool NewerOrSame(string newTag, string current)
        {
            int cmp;
            // True when newTag is not older than current; a pair TryCompareLoose cannot compare
            // also counts as true, so the CPU note is shown rather than dropped.
            return !GsVersion.TryCompareLoose(newTag, current, out cmp) || cmp >= 0;
        }
        /// <summary>Expanded + downloaded: the sum of the changed images' sizes doubled, or the full 10 GB
        /// when some changed image has no known size.</summary>
        private static long EstimateOnline(UpdatePlan plan, Dictionary<string, long> sizes)
        {
            // Without changes nothing is downloaded, whatever the sizes are.
            if (!plan.HasChanges) return 0;
            long sum = 0;
            foreach (ImageChange c in plan.Changes)
            {
                long st;
                // Change repositories are normalized to match the size keys; a single unknown or
                // non-positive size makes the whole estimate the 10 GB default, not a partial sum.
                if (!sizes.TryGetValue(ImageClassifier.NormalizeRepo(c.Repo), out st) || st <= 0) return DefaultDownloadBytes;
                sum += st;
            }
            // Example: changes of 3 GB and 1 GB give 4 GB to download and 8 GB estimated.
            return sum * ExpandFactor;
        }

        // ---------------- offline resolution (garsania update --apply --offline) -------

        public UpdateResolution ResolveOffline(InstalledStack inst, UpdatePackageInfo pkg)
        {
            // Sorts the package refs into usable and wrong-set, finds the package's Core Hub
            // version, and gives package tags to the stack's images.
            var r = new UpdateResolution { Offline = true, Installed = inst, Package = pkg };
            List<string> usable = new List<string>();
            List<string> otherRef = new List<string>();
            // Each ref goes either to usable (it fits this host and variant) or to otherRef, which
            // feeds the refusal messages below.
            foreach (string s in pkg.Refs)
            {
                string repo, tag;
                ComposeRetag.Split(s, out repo, out tag);
                if (tag.Length == 0) continue; // untagged refs are never used
                // Linux: the package set must match the host's platform and image variant. Windows: a tag
                // of another win-<variant> is the wrong set.
                if (Platform.IsLinux)
                {
                    if (UpdatePackageLinux.Usable(repo, tag, inst.TargetVariant)) usable.Add(s);
                    else otherRef.Add(s);
                    continue;
                }
                // Windows: a tag with no recognizable variant counts as usable; only a different,
                // explicit variant is rejected.
                string refVariant = UpdateTags.VariantOf(tag);
                if (refVariant.Length > 0 && refVariant != inst.TargetVariant) { otherRef.Add(s); continue; }
                usable.Add(s);
            }
            // The refusal names the package format the host actually accepts.
            if (Platform.IsLinux && UpdatePackageLinux.WindowsRefs(otherRef))
                throw new UpdateException(UpdateErrors.PackageNotForThisStack,
                    "This is a Windows package (its images are Windows container images). This server runs " +
                    "Linux: use a garsania-update-linux-" + Platform.Arch + "-<version>.tar.gz package.");
            // Refused when nothing fits. With wrong-set refs the message shows them (at most four
            // on Linux, the distinct variants on Windows); otherwise the package had no tagged
            // images.
            if (usable.Count == 0)
                throw new UpdateException(UpdateErrors.PackageNotForThisStack, otherRef.Count > 0
                    ? (Platform.IsLinux
                        ? "The package carries no image for this installation (" + UpdatePackageLinux.VariantText(inst.TargetVariant) + "): " +
                          string.Join(", ", otherRef.Take(4)) + "."
                        : "The package carries images for " + string.Join("/", otherRef.Select(UpdateTags.VariantOf).Distinct()) +
                          ", this installation runs " + inst.TargetVariant + ".")
                    : "The package has no tagged Docker images.");

            // The package's Core Hub version for the target variant; null when the package has
            // none for it.
            GsVersion coreVersion = pkg.CoreVersion(inst.TargetVariant);
            PinEntry corePin = PinOf(inst.CoreHub.Service);
            bool corePinned = false;
            // A package that has Core Hub only for another variant is refused outright instead of
            // being applied without its core.
            if (coreVersion == null &&
                otherRef.Any(f => ImageClassifier.NormalizeRepo(RepoOf(f)) == "calvebex/garsania-core-hub"))
            { // The package has Core Hub only for another image variant.
                throw new UpdateException(UpdateErrors.PackageNotForThisStack, Platform.IsLinux
                    ? "The package has Core Hub for another image variant only (" +
                      string.Join(", ", otherRef.Where(f => ImageClassifier.NormalizeRepo(RepoOf(f)) == "calvebex/garsania-core-hub").Select(TagOf)) +
                      "), this installation runs " + UpdatePackageLinux.VariantText(inst.TargetVariant) + "."
                    : "The package has Core Hub for " + string.Join("/", otherRef.Select(UpdateTags.VariantOf).Distinct()) +
                      " only, this installation runs " + inst.TargetVariant + ".");
            }
            // A Core Hub pin wins over the package: the core version is dropped with a note, and
            // corePinned later keeps the core services from getting a second note.
            if (coreVersion != null && corePin != null)
            {
                r.Notes.Add("Core Hub is pinned to " + corePin.Version + ": the package's Core Hub " + coreVersion +
                    " was not applied. garsania update --unpin " + inst.CoreHub.Service + " lets an update move them.");
                corePinned = true; coreVersion = null;
            }
            if (coreVersion != null)
            {
                // Run only when the package brings an accepted core version: an older one is a
                // downgrade refusal, an equal one a same-version refusal.
                if (coreVersion < inst.Version)
                    throw new UpdateException(UpdateErrors.Downgrade,
                        "The package carries Garsania " + coreVersion + ", older than the installed " + inst.Version +
                        ". An update does not go back to an older version.");
                if (coreVersion == inst.Version)
                    throw new UpdateException(UpdateErrors.SameVersion,
                        "The package carries Garsania " + coreVersion + ", which is already installed.");
            }
            r.Target = coreVersion;

            // OnlyServices is not set here, unlike a scoped online resolution.
            var t = new PlanTargets
            { From = inst.Version, To = coreVersion, Variant = inst.TargetVariant, Pinned = PinMap(inst) };
            // Set once an image gets a package tag; it decides the refusal after the loop.
            bool used = false;
            // Linux: Chronos keeps only the package's images of the family (plain or -debian) this host uses.
            string chFamily = Platform.IsLinux ? UpdatePackageLinux.ChronosFamily(usable, inst.ChronosTag) : "";
            // Refs grouped by normalized repository, so several tags of one repository become
            // candidates for Pick.
            var set = usable
                .Where(f => !Platform.IsLinux || UpdatePackageLinux.ChronosKeep(RepoOf(f), TagOf(f), chFamily))
                .GroupBy(f => ImageClassifier.NormalizeRepo(RepoOf(f)))
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // Walks the compose images in order; a repository already given a tag is skipped, so
            // each repository is tagged at most once.
            foreach (ComposeImage img in inst.Doc.Images)
            {
                string repo = img.NormalRepo;
                if (t.TagByRepo.ContainsKey(repo)) continue;
                // The kind comes from the repository alone; offline resolution makes no catalog
                // lookups.
                ImageKind kind = ImageClassifier.Classify(repo, null);
                t.KindByRepo[repo] = kind;
                List<string> cands;
                // Repositories absent from the package are left as they are; on Linux a note
                // explains when the package had Chronos only in the other family and the service
                // is not pinned.
                if (!set.TryGetValue(repo, out cands))
                {
                    // Linux: the package has Chronos, but not of the family this install runs.
                    if (Platform.IsLinux && repo == "calvebex/garsania-chronos" && PinOf(img.Service) == null &&
                        usable.Any(f => ImageClassifier.NormalizeRepo(RepoOf(f)) == repo))
                    {
                        r.Notes.Add(repo + ": the package has no " + (UpdateTags.IsDebianTag(img.Tag) ? "-debian" : "plain") + " image; left as it is.");
                    }
                    continue;
                }
                // A pinned service keeps its tag; the note is left out for core services when the
                // Core Hub pin note already covers them.
                PinEntry pin = PinOf(img.Service);
                if (pin != null)
                {
                    if (!corePinned || kind != ImageKind.CoreHub)
                        r.Notes.Add(img.Service + " is pinned to " + pin.Version + ": the package's " + repo + " was not applied.");
                    continue;
                }
                // Core Hub images move only with an accepted package core version.
                if (corePinned && kind == ImageKind.CoreHub) continue;
                if (coreVersion == null && kind == ImageKind.CoreHub) continue;
                // Pick chooses among the repository's package refs.
                string tag = TagOf(Pick(cands));
                // A plain Chronos install on Linux that should move to -debian: the note says
                // whether the package's family allowed it.
                if (Platform.IsLinux && repo == "calvebex/garsania-chronos" && !UpdateTags.IsDebianTag(img.Tag) && UpdateTags.ChronosWantsDebian(img.Tag))
                    r.Notes.Add(chFamily == "debian" ? ChronosCpuNote
                        : repo + ": the package has no -debian image; using the plain one.");
                // Linux: Core Hub takes the tag of the package's version in the installed variant, the rest
                // the host's plain form of the package's tag.
                if (Platform.IsLinux)
                {
                    // Core Hub's tag is rebuilt from the package version in the installed variant;
                    // other images take HostPlain of the picked tag.
                    tag = kind == ImageKind.CoreHub && coreVersion != null ? UpdateTags.Tag(coreVersion, inst.TargetVariant) : UpdatePackageLinux.HostPlain(tag);
                }
                t.TagByRepo[repo] = tag;
                used = true;
            }
            // Nothing applied and no pin explains it, so the package does not concern this stack.
            // Any note containing "pinned" suppresses the refusal and lets an empty plan through.
            if (!used && !r.Notes.Any(n => n.Contains("pinned")))
                throw new UpdateException(UpdateErrors.PackageNotForThisStack, "None of the images in the package is used by this installation.");

            r.Plan = UpdatePlanner.Build(inst.Content, t);
            r.Plan.Warnings.AddRange(r.Notes);
            // Unlike the online path, the variant switch note is added even when Core Hub is
            // pinned.
            if (inst.SwitchesVariant)
            {
                r.Plan.Warnings.Insert(0, inst.VariantSwitchNote);
                r.Notes.Add(inst.VariantSwitchNote);
            }
            // The archive and the loaded images coexist: twice the package size, at least 1 GB.
            r.Plan.EstimatedBytes = Math.Max(1000000000L, pkg.FileSize * 2);
            PlanBlocker blocker = r.Plan.Blockers.FirstOrDefault();
            if (blocker != null) throw blocker.ToException();
            Say("offline plan from " + pkg.FileName + ": " + (r.Plan.HasChanges ? r.Plan.Changes.Count + " image change(s)" : "nothing to change") +
                (coreVersion != null ? ", Garsania " + coreVersion : ", no Core Hub in the package"));
            return r;
        }
        /// <summary>Human date of a pin's timestamp (UTC) for the message; the raw text when unparsable.</summary>
        private static string PinSince(PinEntry p)
        {
            DateTime t;
            // RoundtripKind keeps an offset or Z from the text, so the date shown is in UTC; for
            // example, a stamp of 01:00 at +02:00 shows the previous day.
            return DateTime.TryParse(p.PinnedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)
                ? t.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : p.PinnedAt;
        }
        /// <summary>
        /// Both split a ref with ComposeRetag.Split and keep one half; the offline loop treats a
        /// zero-length tag as untagged.
        /// </summary>
        private static string RepoOf(string r) { string a, b; ComposeRetag.Split(r, out a, out b); return a; }
        private static string TagOf(string r) { string a, b; ComposeRetag.Split(r, out a, out b); return b; }
        /// <summary>Among repeated refs of a repo: the newest semantic tag, else the last one.</summary>
        private static string Pick(IList<string> cands)
        {
            // Starts from the last ref, so when no tag reads as a version the last one wins.
            string best = cands[cands.Count - 1];
            GsVersion bestV = GsVersion.FromTag(TagOf(best));
            foreach (string c in cands)
            {
                GsVersion v = GsVersion.FromTag(TagOf(c));
                // Replaces the best only with a strictly greater readable version, and any
                // readable version beats an unreadable start.
                if (v != null && (bestV == null || v > bestV)) { bestV = v; best = c; }
            }
            return best;
        }

        // ---------------- tag and pin action by service (garsania update --service ...) ----------------

        /// <summary>The stack's service entry for a user-given service name: the Core Hub aliases, the compose
        /// service name itself, else the CALVEBEX image name of the image. Null when no service matches;
        /// <paramref name="throwIfMissing"/> raises the refusal with the services list.</summary>
        public static ComposeImage FindServiceImage(InstalledStack inst, string name, bool throwIfMissing)
        {
            string n = (name ?? "").Trim();
            // Services without a name are never matched or listed.
            var images = inst.Doc.Images.Where(i => i.Service.Length > 0).ToList();
            ComposeImage found = null;
            // An alias selects Core Hub only when the stack has one with a service name; otherwise
            // the name goes on to the other matches.
            if (CoreAliases.Contains(n, StringComparer.OrdinalIgnoreCase) && inst.CoreHub != null && inst.CoreHub.Service.Length > 0)
                found = inst.CoreHub;
            if (found == null)
                found = images.FirstOrDefault(i => string.Equals(i.Service, n, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                // Last, the image name is matched, either exactly or with the fixed prefix put
                // before the given name.
                var hits = images.Where(i => { string m = ImageClassifier.SolrotixName(i.Repo);
                    return m.Length > 0 && (string.Equals(m, n, StringComparison.OrdinalIgnoreCase) || string.Equals(m, "garsania-" + n, StringComparison.OrdinalIgnoreCase)); }).ToList();
                // Several services with one image name are ambiguous and refused; several images
                // of one service are not.
                if (hits.Select(i => i.Service).Distinct().Count() > 1)
                    throw new UpdateException(UpdateErrors.BadArguments,
                        "'" + n + "' matches more than one service (" + string.Join(", ", hits.Select(i => i.Service).Distinct()) + "): give the service name.");
                found = hits.FirstOrDefault();
            }
            if (found == null && throwIfMissing)
            {
                // The refusal lists the services whose image SolrotixName recognizes, the ones
                // this lookup can match by image name.
                List<string> all = images.Where(i => ImageClassifier.SolrotixName(i.Repo).Length > 0).Select(i => i.Service).Distinct().ToList();
                throw new UpdateException(UpdateErrors.BadArguments, "There is no service '" + n + "' in " + inst.ComposeFile +
                    (all.Count > 0 ? ". The services are: " + string.Join(", ", all) + "." : "."));
            }
            return found;
        }

        public AdvancedOverview Overview(InstalledStack inst, string channel)
        {
            channel = (channel ?? "ga").ToLowerInvariant();
            if (!UpdateCatalog.ValidChannel(channel))
                throw new UpdateException(UpdateErrors.BadArguments, "'" + channel + "' is not a channel: use ga, beta or alpha.");
            var ov = new AdvancedOverview { Installed = inst, Channel = channel };
            // Recommended is always the GA bound, whatever channel was asked; a catalog failure is
            // kept as text instead of aborting the overview.
            try { ov.Recommended = _catalog.CoreHubBound("ga").ToString(); }
            catch (UpdateException e) { ov.CatalogError = e.Message; }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ComposeImage img in inst.Doc.Images)
            {
                // A service is listed once. The first image wins, and non-CALVEBEX images are not
                // listed.
                if (img.Service.Length == 0 || !seen.Add(img.Service) || ImageClassifier.SolrotixName(img.Repo).Length == 0) continue;
                var row = new ServiceRow { Service = img.Service, Repo = img.NormalRepo, Name = ImageClassifier.SolrotixName(img.Repo),
                    InstalledTag = img.Tag, Pin = PinOf(img.Service) };
                Classified cls = null;
                // A classification failure keeps the row with a kind taken from the repository
                // alone; only the first catalog error is kept.
                try { cls = ClassifyOne(inst, img); row.Kind = cls.Kind; }
                catch (UpdateException e) { if (ov.CatalogError.Length == 0) ov.CatalogError = e.Message; row.Kind = ImageClassifier.Classify(img.NormalRepo, null); }
                row.IsCoreHub = row.Kind == ImageKind.CoreHub;
                // CanChange: a variable or a digest pin in the compose file is kept and the menu says so.
                if (img.HasVariable) { row.CanChange = false; row.Note = "the tag is a variable: edit the compose file"; }
                else if (img.HasDigest) { row.CanChange = false; row.Note = "pinned by digest in the compose file"; }
                else if (row.Kind == ImageKind.CoreHub)
                {
                    // Core Hub also needs a tag that TryServiceTag can read as a version; other
                    // kinds get no such check here.
                    string suffix = UpdateTagRules.SuffixFor(inst, row.Kind, img.Tag);
                    string anyTag;
                    if (!UpdateTagRules.TryServiceTag(img.Tag, suffix, out anyTag))
                    { row.CanChange = false; row.Note = "the tag is not a version: edit the compose file"; }
                }
                // A catalog failure leaves Latest unassigned and records the error if none was
                // recorded.
                try { row.Latest = LatestTagText(inst, cls, row, channel, ov); }
                catch (UpdateException e) { if (ov.CatalogError.Length == 0) ov.CatalogError = e.Message; }
                ov.Rows.Add(row);
            }
            // Without Pins there are no stale pins to report.
            if (Pins != null)
                ov.StalePins = Pins.All.Where(p => !seen.Contains(p.Service)).ToList();
            return ov;
        }
        private string LatestTagText(InstalledStack inst, Classified c, ServiceRow row, string channel, AdvancedOverview ov)
        {
            // Returns empty when nothing is known. Core Hub reads ov.Recommended, so a caller that
            // passes an empty Recommended gets empty for Core Hub.
            switch (row.Kind)
            {
                case ImageKind.CoreHub: return ov.Recommended;
                case ImageKind.Module:
                    // The classified entry is reused when present; otherwise the catalog is asked
                    // by image name.
                    UpdateCatalogEntry e = c != null && c.Entry != null ? c.Entry : _catalog.ImageInfo(row.Name);
                    return e != null ? e.For(channel) : "";
                case ImageKind.ThirdParty:
                    if (!ImageClassifier.ThirdPartyApps.Contains(row.Name, StringComparer.OrdinalIgnoreCase)) return "";
                    UpdateCatalogEntry a = _catalog.AppVersion(ImageClassifier.ThirdPartyCatalogName(row.Name, inst.TargetVariant));
                    return a != null ? a.For(channel) : "";
                default: return "";
            }
        }

        // ---------------- the Select screen's tag list and version check ----------------

        public ServiceTagList AvailableTags(InstalledStack inst, string service, string channel)
        { // The tags the service's image is published under, with installed, pinned and latest marked.
            // The channel is lowered but not validated here; it only affects the latest mark of
            // images other than Core Hub.
            channel = (channel ?? "ga").ToLowerInvariant();
            ComposeImage img = FindServiceImage(inst, service, true);
            Classified cls = ClassifyOne(inst, img);
            if (cls.Name.Length == 0)
                throw new UpdateException(UpdateErrors.BadArguments, img.Service + " is not a CALVEBEX image: Garsania Control only lists versions of CALVEBEX images.");
            PinEntry pin = PinOf(img.Service);
            var list = new ServiceTagList();
            string latest = "";
            if (cls.Kind == ImageKind.CoreHub)
            {
                // The Core Hub latest mark is the GA bound; an unreachable catalog leaves it
                // empty, and other catalog errors propagate.
                try { latest = _catalog.CoreHubBound("ga").ToString(); }
                catch (UpdateException e) { if (e.Error != UpdateErrors.CatalogUnreachable) throw; }
                // Every released version's tag in the target variant, without a Docker Hub check.
                foreach (GsVersion v in _catalog.CoreHubReleases())
                    list.Add(new ServiceTag { Tag = UpdateTags.Tag(v, inst.TargetVariant), Version = v.ToString() });
                // The beta and alpha builds that differ from GA, flagged prerelease.
                try
                {
                    // A beta or alpha build gets an entry only when it differs from GA, converts
                    // to a tag, is not already listed and is on Docker Hub.
                    UpdateCatalogEntry cc = _catalog.AppVersion("core-hub");
                    if (cc != null)
                    {
                        foreach (var ch in new[] { new KeyValuePair<string, string>("beta", cc.Beta),
                                                   new KeyValuePair<string, string>("alpha", cc.Alpha) })
                        {
                            if (ch.Value.Length == 0 || ch.Value == cc.GA) continue;
                            string v, why;
                            string tag = UpdateTagRules.CoreTagFromInput(inst, ch.Value, out v, out why);
                            if (tag != null && !list.Any(x => x.Tag == tag) && _catalog.TagInfo(cls.Name, tag) != null)
                                list.Add(new ServiceTag { Tag = tag, Version = v, Prerelease = true, Note = ch.Key + " build" });
                        }
                    }
                }
                catch (UpdateException e) { if (e.Error != UpdateErrors.CatalogUnreachable) throw; }
            }
            else
            {
                string suffix = UpdateTagRules.SuffixFor(inst, cls.Kind, img.Tag);
                // On Windows the query is filtered by a prefix built from the installed variant;
                // on Linux it has no prefix.
                string winPrefix = Platform.IsLinux || cls.Kind == ImageKind.CoreHub ? "" : "win-nanoserver-" + inst.Variant;
                List<HubTag> pub = _catalog.RepoTags(cls.Name, winPrefix, UpdateCatalog.MaxTagPages);
                // Truncation is reported through a note on the list, not as an error.
                if (_catalog.TagListTruncated) list.Note = "This list may be missing the oldest versions (Docker Hub answers at most 1000 tags of a query). A version that is not listed can still be pinned by naming it.";
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (HubTag t in pub)
                {
                    string version;
                    // Only tags that read as versions with the service's suffix are kept, each
                    // once.
                    if (UpdateTagRules.TryServiceTag(t.Name, suffix, out version) && seen.Add(t.Name))
                        list.Add(new ServiceTag { Tag = t.Name, Version = version });
                }
                try
                {
                    var row = new ServiceRow { Kind = cls.Kind, Name = cls.Name };
                    // An empty Recommended is passed, which LatestTagText reads only for Core Hub.
                    latest = LatestTagText(inst, cls, row, channel, new AdvancedOverview { Recommended = "" });
                }
                catch (UpdateException e) { if (e.Error != UpdateErrors.CatalogUnreachable) throw; }
            }
            foreach (ServiceTag t in list)
            {
                t.Installed = t.Tag == img.Tag;
                t.Pinned = pin != null && pin.Tag == t.Tag;
                // Latest matches by version or by tag, and is never set on a prerelease entry.
                t.Latest = latest.Length > 0 && (t.Version == latest || t.Tag == latest) && !t.Prerelease;
            }
            // The installed tag is added when Docker Hub did not list it, unless it is empty or
            // comes from a variable.
            if (!list.Any(x => x.Tag == img.Tag) && img.Tag.Length > 0 && !img.HasVariable)
                list.Add(new ServiceTag { Tag = img.Tag, Version = PinText.VersionOfTag(img.Tag), Installed = true, Pinned = pin != null && pin.Tag == img.Tag });
            // A pin tag missing from the list is added, so the pin always shows.
            if (pin != null && !list.Any(x => x.Tag == pin.Tag))
                list.Add(new ServiceTag { Tag = pin.Tag, Version = pin.Version, Pinned = true, Note = "pinned" });
            // Newest first, by CompareTags.
            list.Sort((x, y) => -UpdateTagRules.CompareTags(x.Tag, y.Tag));
            return list;
        }

        public UpdateResolution ResolveTargeted(InstalledStack inst, string channel, UpdateTarget t)
        { // An update or a pin of one named service.
            channel = (channel ?? "ga").ToLowerInvariant();
            if (!UpdateCatalog.ValidChannel(channel))
                throw new UpdateException(UpdateErrors.BadArguments, "'" + channel + "' is not a channel: use ga, beta or alpha.");
            // The checks run in order: channel, service name, service lookup, then tags in a
            // variable or pinned by digest, then whether the image is one SolrotixName recognizes.
            if (t == null || string.IsNullOrWhiteSpace(t.Service))
                throw new UpdateException(UpdateErrors.BadArguments, "Name the service (garsania update --service <name>).");
            ComposeImage img = FindServiceImage(inst, t.Service, true);
            if (img.HasVariable || img.HasDigest)
                throw new UpdateException(UpdateErrors.BadArguments, img.Service + " has its image tag " + (img.HasVariable ? "in a variable" : "pinned by digest") + " in the compose file (" + img.Ref + "), so Garsania Control cannot change it. Edit the compose file by hand.");
            Classified c = ClassifyOne(inst, img);
            if (c.Name.Length == 0)
                throw new UpdateException(UpdateErrors.BadArguments, img.Service + " runs " + img.Ref + ", which is not a CALVEBEX image: Garsania Control only updates and pins CALVEBEX images.");
            string req = (t.Version ?? "").Trim();
            bool latestReq = req.Length == 0 || string.Equals(req, "latest", StringComparison.OrdinalIgnoreCase);
            PinEntry pin = PinOf(img.Service);
            // Updating a pinned service is refused; pinning it again to another version is
            // allowed.
            if (!t.Pin && pin != null)
                throw new UpdateException(UpdateErrors.ServicePinned,
                    img.Service + " is pinned to " + pin.Version + ", so an update does not move it. Unpin it first (garsania update --unpin " + img.Service +
                    "), or pin it to another version (garsania update --pin " + img.Service + "=<version>).");
            // A pin needs an explicit version; "latest" is not accepted.
            if (t.Pin && latestReq)
                throw new UpdateException(UpdateErrors.BadArguments, "A pin needs a version: --pin " + img.Service + "=<version>.");

            // Core Hub moves as the whole family of services that run it; any other image moves alone.
            if (c.Kind != ImageKind.CoreHub) return t.Pin
                ? ResolveOneService(inst, channel, req, true, img, c)
                : ResolveOneService(inst, channel, latestReq ? "" : req, false, img, c);
            return t.Pin ? PinCoreHub(inst, channel, req, img, c) : UpdateCoreHubFamily(inst, channel, req, img);
        }
        /// <summary>The compose services that run the core-hub repository.</summary>
        private HashSet<string> CoreServices(InstalledStack inst)
        {
            // Only named services count; the repository is compared in normalized form.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (ComposeImage c in inst.Doc.Images)
                if (c.Service.Length > 0 && c.NormalRepo == "calvebex/garsania-core-hub") set.Add(c.Service);
            return set;
        }
        private UpdateResolution UpdateCoreHubFamily(InstalledStack inst, string channel, string req, ComposeImage core)
        {
            // A full online resolution limited to the core services, so modules are not touched
            // and the Core Hub pin still applies.
            UpdateResolution r = ResolveOnline(inst, channel, req, CoreServices(inst));
            ImageChange cc = r.Plan.CoreHubChange;
            // The description shows the new core tag, or the current one when the plan changes
            // nothing.
            r.Plan.Pin = PinGate.Describe(core.Service, core.NormalRepo, core.Tag,
                cc != null ? cc.NewTag : core.Tag, true, false, "", "", channel, "", false);
            return r;
        }
        private UpdateResolution PinCoreHub(InstalledStack inst, string channel, string req, ComposeImage core, Classified cc)
        { // The core pin holds the whole core family: the chosen tag goes to every service that runs the repository.
            string version, why;
            // A null tag means the input could not become a Core Hub tag; why holds the reason for
            // the refusal.
            string tag = UpdateTagRules.CoreTagFromInput(inst, req, out version, out why);
            if (tag == null)
                throw new UpdateException(UpdateErrors.VersionNotAvailable, why);
            // Asking for the current tag needs no Docker Hub lookup; any other tag must exist
            // there.
            HubTag st = tag == core.Tag ? null : _catalog.TagInfo(cc.Name, tag);
            if (st == null && tag != core.Tag)
                throw new UpdateException(UpdateErrors.VersionNotAvailable, "Docker Hub has no " + tag + " image of " + core.NormalRepo +
                    " (the version is not published for this server's image variant, or it is not a released Core Hub version).");
            GsVersion target = GsVersion.FromTag(tag);
            HashSet<string> only = CoreServices(inst);
            // -1 marks an unknown size when the tag is unchanged; if the plan still has changes,
            // the estimate falls to the 10 GB default.
            var sizes = new Dictionary<string, long>(StringComparer.Ordinal) { { core.NormalRepo, st != null ? st.FullSize : -1 } };
            // AllowDowngrade lets a pin go back to an older version.
            var t = new PlanTargets { From = inst.Version, To = target, Variant = inst.TargetVariant,
                OnlyServices = only, Pinned = PinMap(inst), AllowDowngrade = true };
            foreach (Classified r in ClassifyAll(inst)) t.KindByRepo[r.Repo] = r.Kind;
            t.TagByService[core.Service] = tag;
            GsVersion ga = null, bound = null;
            // The GA bound is reused for the ga channel; an unreachable catalog leaves both bounds
            // null, and other errors propagate.
            try { ga = _catalog.CoreHubBound("ga"); bound = channel == "ga" ? ga : _catalog.CoreHubBound(channel); }
            catch (UpdateException e) { if (e.Error != UpdateErrors.CatalogUnreachable) throw; }
            // Set when the version has more than four dot-separated parts, or the target is above
            // the channel bound. Example: bound 3.2 and a pin to 3.4 sets it; with no bound, only
            // the part count decides.
            bool exempt = version.Split('.').Length > 4 || (bound != null && target != null && target > bound);
            var r2 = new UpdateResolution { Installed = inst, Channel = channel, Target = target, Bound = bound };
            r2.Plan = UpdatePlanner.Build(inst.Content, t);
            r2.Plan.Pin = PinGate.Describe(core.Service, core.NormalRepo, core.Tag, tag, true, true,
                ga != null ? ga.ToString() : "", bound != null ? bound.ToString() : "", channel, "", exempt);
            if (inst.SwitchesVariant) { r2.Plan.Warnings.Insert(0, inst.VariantSwitchNote); r2.Notes.Add(inst.VariantSwitchNote); }
            r2.Plan.EstimatedBytes = EstimateOnline(r2.Plan, sizes);
            PlanBlocker b = r2.Plan.Blockers.FirstOrDefault();
            if (b != null) throw b.ToException();
            Say("pin plan: Core Hub " + inst.Version + " -> " + tag + (r2.Plan.HasChanges ? ", " + r2.Plan.Changes.Count + " image change(s)" : ", no image change"));
            return r2;
        }
        private UpdateResolution ResolveOneService(InstalledStack inst, string channel, string req, bool pin,
            ComposeImage img, Classified c)
        {
            // The tag suffix for this service's kind and current tag.
            string suffix = UpdateTagRules.SuffixFor(inst, c.Kind, img.Tag);
            // chDeb marks a Chronos install on Linux that ChronosWantsDebian flags; chTryDebian
            // narrows that to installs still on a plain tag.
            bool chDeb = Platform.IsLinux && c.Repo == "calvebex/garsania-chronos" && UpdateTags.ChronosWantsDebian(img.Tag);
            bool chTryDebian = chDeb && !UpdateTags.IsDebianTag(img.Tag);
            // An empty suffix becomes -debian only for such a plain install; other suffixes are
            // kept.
            if (chTryDebian && suffix.Length == 0) suffix = "-debian"; // Chronos on a CPU without x86-64-v3 lands on -debian
            string version;
            string fallback = null;
            string latest = "";
            try
            {
                ServiceRow row = new ServiceRow { Kind = c.Kind, Name = c.Name };
                // An unreachable catalog leaves latest empty, and other catalog errors propagate.
                latest = LatestTagText(inst, c, row, channel, new AdvancedOverview { Recommended = "" });
            }
            catch (UpdateException e) { if (e.Error != UpdateErrors.CatalogUnreachable) throw; }
            bool useLatest = req.Length == 0;
            // A latest request takes the catalog version with the suffix; for a plain Chronos
            // install headed for -debian, the plain version is kept as the fallback.
            if (useLatest) { if (latest.Length > 0) { version = latest + suffix; if (chTryDebian) fallback = latest; }
                else throw new UpdateException(UpdateErrors.VersionNotAvailable, "The catalog names no " + channel.ToUpperInvariant() +
                    " version of " + c.Repo + ". Give one: garsania update --service " + img.Service + " --version <version>."); }
            else
            {
                string why;
                // An explicit request is turned into a tag with the suffix; a null result is
                // refused with the reason.
                version = UpdateTagRules.ServiceTagFromInput(req, suffix, out why);
                if (version == null) throw new UpdateException(UpdateErrors.VersionNotAvailable, why);
                // A request that is not already a -debian tag keeps its plain form as the
                // fallback.
                if (chTryDebian && !UpdateTags.IsDebianTag(req)) fallback = UpdateTagRules.ServiceTagFromInput(req, "", out why);
            }
            // The current tag needs no lookup, so st stays null for it.
            HubTag st = version == img.Tag ? null : _catalog.TagInfo(c.Name, version);
            var notes = new List<string>();
            // No -debian image of that version: the plain tag is used instead, with a note, and
            // looked up again.
            if (chTryDebian && st == null && version != img.Tag && fallback != null)
            {
                notes.Add(c.Repo + ": " + version + " is not on Docker Hub (no -debian image of this version); using " + fallback + ".");
                version = fallback; suffix = "";
                st = version == img.Tag ? null : _catalog.TagInfo(c.Name, version);
            }
            else if (chTryDebian && st != null) notes.Add(ChronosCpuNote);
            // A -debian Chronos install is not moved to the plain image: it cannot start on this CPU.
            if (chDeb && !chTryDebian)
            {
                // A -debian install gets its own message when the tag is missing, before the
                // general check below.
                if (st == null && version != img.Tag)
                    throw new UpdateException(UpdateErrors.VersionNotAvailable, "Docker Hub has no " + version + " image of " + c.Repo +
                        " (a -debian install does not move to the plain image).");
            }
            // A different tag must exist on Docker Hub, whichever way it was chosen.
            if (st == null && version != img.Tag)
                throw new UpdateException(UpdateErrors.VersionNotAvailable, "Docker Hub has no " + version + " image of " + c.Repo + ".");
            // The plan is limited to this one service, and downgrades are allowed only for pins.
            var t = new PlanTargets { From = inst.Version, To = null, Variant = inst.TargetVariant,
                OnlyServices = new HashSet<string>(StringComparer.Ordinal) { img.Service }, Pinned = PinMap(inst), AllowDowngrade = pin };
            t.KindByRepo[c.Repo] = c.Kind; t.TagByService[img.Service] = version;
            if (!pin)
            {
                // An update only moves forward: an older version is refused with the pin hint; the same
                // version is refused when asked for explicitly, otherwise the service is left unchanged.
                bool eq = version == img.Tag;
                // An unequal tag is measured against the current one by PinGate.IsLower.
                bool lower = !eq && PinGate.IsLower(version, img.Tag, false);
                // Example: a service runs 2.3 and the catalog says 2.2. A latest request leaves it
                // unchanged, asking for 2.2 is a downgrade refusal, and asking for 2.3 is a
                // same-version refusal.
                if (eq || (useLatest && lower))
                {
                    if (!useLatest) throw new UpdateException(UpdateErrors.SameVersion, img.Service + " already runs " + img.Tag + ".");
                    // Removing the service's tag leaves nothing for the planner to change.
                    t.TagByService.Remove(img.Service);
                }
                else if (lower)
                    throw new UpdateException(UpdateErrors.Downgrade, version + " is older than the " + img.Tag + " that " + img.Service +
                        " runs. An update only goes forward; to go back, pin the older version (garsania update --pin " +
                        img.Service + "=<version> --i-understand-pinning --allow-downgrade).");
            }
            var r = new UpdateResolution { Installed = inst, Channel = channel };
            r.Plan = UpdatePlanner.Build(inst.Content, t);
            r.Plan.Warnings.AddRange(notes); r.Notes.AddRange(notes);
            // The latest shown in the pin description is the catalog version with the suffix, or
            // empty when the catalog gave none.
            r.Plan.Pin = PinGate.Describe(img.Service, c.Repo, img.Tag, version, false, pin, "", "", channel,
                latest.Length > 0 ? latest + suffix : "", false);
            // A single image: its size doubled, or the 10 GB default when the size is unknown, and
            // zero when the plan has no changes.
            r.Plan.EstimatedBytes = !r.Plan.HasChanges ? 0 : (st != null && st.FullSize > 0 ? st.FullSize * ExpandFactor : DefaultDownloadBytes);
            PlanBlocker b = r.Plan.Blockers.FirstOrDefault();
            if (b != null) throw b.ToException();
            Say("service plan: " + img.Service + " " + img.Tag + " -> " + version + (pin ? " (pin)" : ""));
            return r;
        }
    }
}
