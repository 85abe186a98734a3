using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Garsania.Setup
{
    /// <summary>
    /// One record of the pin file.
    /// </summary>
    public sealed class PinEntry
    {
        public string Service = "";
        public string Image = "";
        public string Tag = "";
        public string Version = "";
        public string PinnedAt = "";
        public string PinnedBy = "";
    }

    /// <summary>
    /// The pin file on disk (pins.json): read from every configured file, written to one.
    /// </summary>
    public sealed class FilePinStore : IPinStore
    {
        private readonly string _write;
        private readonly List<string> _files = new List<string>();

        public FilePinStore() : this(UpdatePaths.PinsFile, UpdatePaths.PinsReadFiles) { }

        /// <param name="alsoRead">
        /// Extra files that are read and never written directly. After a save they are cleared
        /// of the services the new set no longer holds.
        /// </param>
        public FilePinStore(string writePath, IEnumerable<string> alsoRead)
        {
            _write = writePath;
            _files.Add(writePath);
            if (alsoRead != null)
                foreach (var path in alsoRead)
                    if (!_files.Contains(path)) _files.Add(path);
        }

        public string Location { get { return _write; } }

        /// <summary>
        /// Files are read in order (the write file first), and a later file replaces an earlier
        /// record only when its PinnedAt is newer.
        /// </summary>
        public List<PinEntry> Load()
        {
            // The newest record of each service wins if two files hold one.
            var byService = new Dictionary<string, PinEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in _files)
                foreach (var e in ReadFile(path))
                {
                    PinEntry have;
                    // PinnedAt is compared ordinally as text, which orders correctly only because
                    // Set writes round-trip ("o") UTC stamps of equal shape; an empty stamp loses
                    // to any set one.
                    if (!byService.TryGetValue(e.Service, out have) || string.CompareOrdinal(e.PinnedAt, have.PinnedAt) > 0)
                        byService[e.Service] = e;
                }
            // Sorted by service name without regard to case, so the order does not depend on which
            // file a record came from.
            return byService.Values.OrderBy(p => p.Service, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<PinEntry> ReadFile(string path)
        {
            var list = new List<PinEntry>();
            // A missing file counts as no pins; an unreadable or malformed file throws
            // PinStoreFailed, so updates stop rather than run as if unpinned.
            if (!File.Exists(path)) return list;
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { throw Fail("The pin file " + path + " cannot be read: " + ex.Message, ex); }
            JObj root;
            try { root = Json.ParseObject(text); }
            catch (FormatException ex) { throw Fail("The pin file " + path + " is not valid JSON (" + ex.Message + "). Fix or delete it; until then no update is applied, so a pinned version is never moved by mistake.", ex); }
            if (root == null) throw Fail("The pin file " + path + " is not a JSON object. Fix or delete it; until then no update is applied, so a pinned version is never moved by mistake.", null);
            var pins = root.Obj("pins");
            if (pins == null) return list;   // a file without pins
            foreach (var key in pins.Keys)
            {
                var o = pins[key] as JObj;
                // Entries that are not objects, or have an empty key or tag, are skipped rather
                // than failing the whole file.
                if (o == null) continue;
                var tag = (o.Str("tag") ?? "").Trim();
                if (key.Length == 0 || tag.Length == 0) continue;
                list.Add(new PinEntry
                {
                    Service = key,
                    Image = o.Str("image") ?? "",
                    Tag = tag,
                    Version = o.Str("version") ?? PinText.VersionOfTag(tag),
                    PinnedAt = o.Str("pinnedAt") ?? "",
                    PinnedBy = o.Str("pinnedBy") ?? "",
                });
            }
            return list;
        }

        public void Save(IEnumerable<PinEntry> pins)
        {
            // The set is materialised once because it is written and then searched for every
            // record of the other files.
            var set = pins.ToList();
            WriteFile(_write, set);
            // The other files are cleared of the services the new set lost, so a removed pin
            // does not come back from them on the next load.
            foreach (var path in _files.Skip(1))
            {
                if (!File.Exists(path)) continue;
                var stored = ReadFile(path);
                var kept = stored.Where(e => set.Any(s => string.Equals(s.Service, e.Service, StringComparison.OrdinalIgnoreCase))).ToList();
                if (kept.Count != stored.Count) WriteFile(path, kept);
            }
        }

        private static void WriteFile(string path, List<PinEntry> pins)
        {
            var root = new JObj();
            root["schemaVersion"] = 1L;
            var map = new JObj();
            foreach (var e in pins.OrderBy(x => x.Service, StringComparer.OrdinalIgnoreCase))
            {
                var o = new JObj();
                o["image"] = e.Image;
                o["version"] = e.Version;
                o["tag"] = e.Tag;
                o["pinnedAt"] = e.PinnedAt;
                o["pinnedBy"] = e.PinnedBy;
                map[e.Service] = o;
            }
            root["pins"] = map;
            // The new content is written to a .tmp file first, so a failed write leaves the
            // existing pin file as it was.
            var tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(tmp, Json.Serialize(root, true), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // A delete that fails is ignored here; the Move then throws on the existing
                    // file and the catch reports it.
                    try { File.Delete(path); } catch { /* replacing a locked file fails below */ }
                }
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // The temporary file is removed on failure so it is not left next to the pin file.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw Fail("The pin file " + path + " could not be written: " + ex.Message + (Platform.IsLinux ? " (use sudo if it belongs to root)." : "."), ex);
            }
        }

        private static UpdateException Fail(string message, Exception inner)
        {
            return new UpdateException(UpdateErrors.PinStoreFailed, message, inner: inner);
        }
    }

    /// <summary>
    /// An in-memory pin store.
    /// </summary>
    public sealed class MemoryPinStore : IPinStore
    {
        public List<PinEntry> Items = new List<PinEntry>();
        public bool FailOnSave;
        public int Saves;
        public string Location { get { return "(memory)"; } }
        /// <summary>
        /// Load and Save copy every entry, so callers cannot change the stored items through the
        /// objects they hold.
        /// </summary>
        public List<PinEntry> Load() { return Items.Select(Copy).ToList(); }
        public void Save(IEnumerable<PinEntry> pins)
        {
            if (FailOnSave) throw new UpdateException(UpdateErrors.PinStoreFailed, "The pin file could not be written.");
            Saves++;
            Items = pins.Select(Copy).ToList();
        }
        private static PinEntry Copy(PinEntry p)
        {
            return new PinEntry { Service = p.Service, Image = p.Image, Tag = p.Tag, Version = p.Version, PinnedAt = p.PinnedAt, PinnedBy = p.PinnedBy };
        }
    }

    /// <summary>
    /// The current pin set, with Pin/Unpin/Clear and the save they all go through.
    /// </summary>
    public sealed class PinSet
    {
        private readonly IPinStore _store;
        private readonly List<PinEntry> _items;

        private PinSet(IPinStore store, List<PinEntry> items)
        {
            _store = store;
            _items = items;
        }

        public static PinSet Open(IPinStore store)
        {
            // A null store means the platform pin file.
            store = store ?? new FilePinStore();
            return new PinSet(store, store.Load());
        }

        public List<PinEntry> All { get { return _items.ToList(); } }
        public int Count { get { return _items.Count; } }
        public string Location { get { return _store.Location; } }

        public PinEntry Get(string service)
        {
            return _items.FirstOrDefault(p => string.Equals(p.Service, service, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsPinned(string service) { return Get(service) != null; }

        public PinEntry Set(string service, string image, string tag, string by, DateTime utcNow)
        {
            // Removing first keeps at most one entry per service, matched without regard to case.
            Remove(service);
            var e = new PinEntry
            {
                Service = service,
                Image = image,
                Tag = tag,
                Version = PinText.VersionOfTag(tag),
                PinnedAt = utcNow.ToString("o", CultureInfo.InvariantCulture),
                PinnedBy = by ?? "",
            };
            _items.Add(e);
            return e;
        }

        /// <summary>Puts a saved entry back as it was.</summary>
        public void Put(PinEntry e)
        {
            Remove(e.Service);
            _items.Add(new PinEntry
            {
                Service = e.Service, Image = e.Image, Tag = e.Tag, Version = e.Version,
                PinnedAt = e.PinnedAt, PinnedBy = e.PinnedBy,
            });
        }

        public bool Remove(string service)
        {
            return _items.RemoveAll(p => string.Equals(p.Service, service, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public int Clear()
        {
            int n = _items.Count;
            _items.Clear();
            return n;
        }

        /// <summary>Writes the set to the store.</summary>
        public void Commit() { _store.Save(_items); }

        /// <summary>The account name stored with a pin.</summary>
        public static string Who()
        {
            try
            {
                var name = Environment.UserName ?? "";
                var domain = Environment.UserDomainName ?? "";
                return !Platform.IsLinux && domain.Length > 0 && !string.Equals(domain, name, StringComparison.OrdinalIgnoreCase) ? domain + "\\" + name : name;
            }
            catch { return ""; }
        }
    }

    public static class PinText
    {
        /// <summary>
        /// The version a release tag stands for (the core image tag shape:
        /// 2.3.0.1 or 2.3.0.1-win-nanoserver-ltsc2022, 2.3.0.1-debian).
        /// </summary>
        public static string VersionOfTag(string tag)
        {
            tag = (tag ?? "").Trim();
            var m = Lead.Match(tag);
            if (m.Success) return m.Groups[1].Value;
            // Otherwise a version followed by a dotted word is kept whole; a tag matching neither
            // shape is returned unchanged.
            var ltsc = System.Text.RegularExpressions.Regex.Match(tag, @"^(\d+(?:\.\d+){1,3}\.[A-Za-z][A-Za-z0-9]*)(?:-.*)?$");
            return ltsc.Success ? ltsc.Groups[1].Value : tag;
        }

        private static readonly System.Text.RegularExpressions.Regex Lead =
            new System.Text.RegularExpressions.Regex(
                @"^(\d+(?:\.\d+){1,3}(?:\.[0-9a-f]{7,40})?)(?:[-_+].*)?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// One question the person has to answer before a pin applies: the acknowledgment it records,
    /// the words to show and the command-line flag that gives the same answer.
    /// </summary>
    public sealed class PinPrompt
    {
        public PinAck Ack;
        public string Title = "";
        public string Text = "";
        /// <summary>The command-line flag that records the same acknowledgment.</summary>
        public string Flag = "";
    }

    /// <summary>
    /// Everything shown for one pin: the service and its image, the installed and the new tag,
    /// whether it is a downgrade, the acknowledgments it needs and the questions to ask.
    /// </summary>
    public sealed class PinInfo
    {
        public bool IsCoreHub;
        public string Service = "";
        public string Repo = "";
        public string Tag = "";
        public string Version = "";
        public string Installed = "";
        public string InstalledVersion = "";
        public bool IsDowngrade;
        /// <summary>The pinned version is newer than the channel's latest release.</summary>
        public bool AboveBound;
        public string Recommended = "";
        public string Latest = "";
        public bool Persist;
        public PinAck Required;
        /// <summary>The questions to answer, pin then version then downgrade.</summary>
        public List<PinPrompt> Prompts = new List<PinPrompt>();
        /// <summary>A Core Hub downgrade copies Core Hub's data folder before anything changes.</summary>
        public bool DataBackup;
        /// <summary>What will be copied before a downgrade, for the dialog line.</summary>
        public string DataBackupNote = "";

        public bool Needs(PinAck a) { return (Required & a) == a; }

        /// <summary>The flags that would give what is still missing.</summary>
        public string MissingText(PinAck given)
        {
            // Pin and Version share one flag, so missing either one asks for
            // --i-understand-pinning only once.
            var missing = Required & ~given;
            if (missing == PinAck.None) return "";
            var parts = new List<string>();
            if ((missing & (PinAck.Pin | PinAck.Version)) != PinAck.None) parts.Add(FlagPin);
            if ((missing & PinAck.Downgrade) != PinAck.None) parts.Add(FlagDowngrade);
            return string.Join(" and ", parts);
        }

        public const string FlagPin = "--i-understand-pinning";
        public const string FlagDowngrade = "--allow-downgrade";
    }

    /// <summary>
    /// Decides what a pin must be acknowledged for, and builds the questions the person answers.
    /// </summary>
    public static class PinGate
    {
        /// <summary>
        /// Whether the new tag is older than the installed one: by release version when both tags
        /// carry one, else by the loose comparison of the tags.
        /// </summary>
        public static bool IsLower(string newTag, string installedTag, bool core)
        {
            // Core Hub tags, or new tags that read as a release version, are compared as versions
            // when both sides parse; the loose comparison is used otherwise.
            if (core || GsVersion.FromTag(newTag) != null)
            {
                var n = GsVersion.FromTag(newTag);
                var c = GsVersion.FromTag(installedTag);
                if (n != null && c != null) return n < c;
            }
            int cmp;
            // When the loose comparison cannot order the tags the change is not treated as a
            // downgrade.
            return GsVersion.TryCompareLoose(newTag, installedTag, out cmp) && cmp < 0;
        }

        public static PinInfo Describe(string service, string repo, string installedTag, string newTag,
            bool isCoreHub, bool persist, string recommended, string channelBound, string channel,
            string latest, bool aboveBound)
        {
            var info = new PinInfo
            {
                Service = service, Repo = repo, Tag = newTag, Version = PinText.VersionOfTag(newTag),
                Installed = installedTag, InstalledVersion = PinText.VersionOfTag(installedTag),
                IsCoreHub = isCoreHub, Persist = persist,
                Recommended = recommended ?? "", Latest = latest ?? "", AboveBound = aboveBound,
            };
            // The downgrade is worked out even for a one-shot update, so a caller can still refuse
            // it.
            info.IsDowngrade = IsLower(newTag, installedTag, isCoreHub);
            // Without persist, Required stays None and no prompts are built.
            if (!persist) return info;   // a one-shot --version asks nothing

            var who = isCoreHub ? "Core Hub" : service;
            // Core Hub is asked about the release version; an upstream service about the exact tag.
            if (isCoreHub)
            {
                // The recommended version counts only if it equals the new version exactly, with
                // ordinal case.
                bool recommendedChosen = recommended != null && recommended.Length > 0 && string.Equals(recommended, info.Version, StringComparison.Ordinal);
                var pinText = "You are pinning Core Hub to " + info.Version + (recommendedChosen ? "." : recommended != null && recommended.Length > 0 ? ". This is not the recommended version (the recommended version is " + recommended + ")." : ". This is not necessarily the recommended version.");
                if (aboveBound) pinText += " " + info.Version + " is newer than the latest " + (channel ?? "ga").ToUpperInvariant() + " release (" + channelBound + "): it is a pre-release or test build and is not supported for production use.";
                pinText += " Core Hub will stay on this version: every update skips it until you unpin.";
                info.Prompts.Add(new PinPrompt { Ack = PinAck.Pin, Title = "Pin Core Hub to " + info.Version + "?", Text = pinText, Flag = PinInfo.FlagPin });
                info.Prompts.Add(new PinPrompt
                {
                    Ack = PinAck.Version, Title = "Confirm the version", Flag = PinInfo.FlagPin,
                    Text = "Core Hub will run exactly " + newTag + " (now " + installedTag + "). Garsania restarts and is not available for a few minutes. The pin stays until you remove it (garsania update --unpin " + service + ", or Advanced options in the window). Pin Core Hub to " + info.Version + "?",
                });
                // Core Hub needs both answers, and both are given by the same flag.
                info.Required = PinAck.Pin | PinAck.Version;
            }
            else
            {
                var first = who + " will run " + repo + ":" + newTag + (latest != null && latest.Length > 0 ? " (the latest is " + PinText.VersionOfTag(latest) + ")" : "") + " and stay there: every update skips it until you unpin.";
                info.Prompts.Add(new PinPrompt { Ack = PinAck.Pin, Title = "Pin " + who + " to " + info.Version + "?", Text = first, Flag = PinInfo.FlagPin });
                info.Required = PinAck.Pin;
            }

            if (info.IsDowngrade)
            {
                // A downgrade always adds the Downgrade answer, on top of Pin (and Version for
                // Core Hub).
                info.Required |= PinAck.Downgrade;
                if (isCoreHub)
                {
                    // Only a Core Hub downgrade asks for a data copy; for other services the
                    // prompt says their data is not backed up.
                    info.DataBackup = true;
                    info.Prompts.Add(new PinPrompt
                    {
                        Ack = PinAck.Downgrade, Title = "This is a downgrade", Flag = PinInfo.FlagDowngrade,
                        Text = "Core Hub goes back from " + info.InstalledVersion + " to " + info.Version + ". Its data migration is one-way: data written by " + info.InstalledVersion + " may not be readable by " + info.Version + ", and Core Hub may not start. Before anything changes Garsania copies Core Hub's data folder to the update backup folder (the free space is checked first); if the copy cannot be made, nothing is changed. Going back to the newer version later is not guaranteed to work.",
                    });
                }
                else
                {
                    info.Prompts.Add(new PinPrompt
                    {
                        Ack = PinAck.Downgrade, Title = "This is a downgrade", Flag = PinInfo.FlagDowngrade,
                        Text = who + " goes back from " + info.InstalledVersion + " to " + info.Version + ". Data written by the newer version may not be readable by the older one. Garsania does not back up the data of this service.",
                    });
                }
            }
            return info;
        }
    }
}
