/*
 * Declares the types the update code shares: enumerations for image kinds, outcomes, command
 * modes, progress steps and confirmation flags; field-only classes for parsed compose images and
 * service spans, planned image changes, pins, blockers, plan inputs (PlanTargets) and the computed
 * UpdatePlan; and interfaces through which that code reaches pin storage, progress output, Docker
 * and the clock, volumes, a Swarm stack, image tagging and a veto over a plan. The classes
 * validate nothing. Their string fields start as empty strings rather than null, and their lists
 * and maps start empty, except OnlyServices, whose null means every service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garsania.Setup
{
    public enum ImageKind { Other, CoreHub, Module, ThirdParty }

    public enum UpdateKind { Failed, Planned, Succeeded, UpToDate, Cancelled, Maintenance, RolledBack }

    /// <summary>None with no error means usage only; Help is that same mode under the parser's name.</summary>
    public enum UpdateMode { None, Help = None, List, Pins, Services, Versions, Unpin, Plan, Apply }

    /// <summary>Order fixed: it indexes UpdateSteps.OnlineTitles and OfflineTitles.</summary>
    public enum UpdateStep { Check, Backup, Images, Services, Verify }

    /// <summary>The confirmations that are given or required.</summary>
    [Flags]
    public enum PinAck { None = 0, Pin = 1, Version = 2, Downgrade = 4, CorehubDowngrade = 8 }

    /// <summary>One image: entry; Index and Length mark the repo:tag text in ComposeDoc.Content.</summary>
    public sealed class ComposeImage
    {
        public string Service = "", Ref = "", Repo = "", Tag = "", NormalRepo = "";
        public bool HasDigest, HasVariable;
        /// <summary>
        /// Index and Length are character offsets into the Content they were read from. Any edit
        /// earlier in that text shifts them, so they hold only for that exact string.
        /// </summary>
        public int Index, Length;
    }

    /// <summary>The text span of one service block.</summary>
    public sealed class ComposeService
    {
        public string Name = "";
        public bool HasProfiles;
        /// <summary>
        /// Start and End delimit the block in the text it was parsed from. Like the ComposeImage
        /// offsets, they no longer fit once earlier text changes.
        /// </summary>
        public int Start, End, ChildIndent;
    }

    public sealed class ImageChange
    {
        public string Service = "", Repo = "", OldTag = "", NewTag = "";
        public ImageKind Kind;
        public bool Downgrade;
        /// <summary>
        /// Both references are rebuilt from Repo and a tag on every read. For example, Repo "a/b"
        /// with OldTag "1.0" gives "a/b:1.0". No digest and no service name are added.
        /// </summary>
        public string OldRef { get { return Repo + ":" + OldTag; } }
        public string NewRef { get { return Repo + ":" + NewTag; } }
        /// <summary>
        /// Prints, for example, "web: a/b:1.0 -&gt; a/b:0.9 (older)" when Downgrade is set. An
        /// empty Service drops the "web: " prefix.
        /// </summary>
        public override string ToString() { return (Service.Length > 0 ? Service + ": " : "") + OldRef + " -> " + NewRef + (Downgrade ? " (older)" : ""); }
    }

    public sealed class PinnedImage
    {
        public string Service = "", Repo = "", PinnedTag = "", CurrentTag = "";
    }

    public sealed class PlanBlocker
    {
        public UpdateError Error;
        public string Image = "", Message = "";
        /// <summary>
        /// Builds a new exception on each call from Error, Message and Image. The two arguments
        /// between them are passed as null.
        /// </summary>
        public UpdateException ToException() { return new UpdateException(Error, Message, null, null, Image); }
    }

    public sealed class PlanTargets
    {
        public GsVersion From, To;
        public string Variant = "";
        /// <summary>Null means every service.</summary>
        public HashSet<string> OnlyServices;
        /// <summary>
        /// All four maps compare keys ordinally, so repository and service names must match
        /// exactly, including letter case.
        /// </summary>
        public Dictionary<string, PinEntry> Pinned = new Dictionary<string, PinEntry>(StringComparer.Ordinal);
        public Dictionary<string, ImageKind> KindByRepo = new Dictionary<string, ImageKind>(StringComparer.Ordinal);
        public Dictionary<string, string> TagByRepo = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> TagByService = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool AllowDowngrade;
    }

    public sealed class UpdatePlan
    {
        public string OldContent = "", NewContent = "", Variant = "";
        public GsVersion From, To;
        public List<string> ExpectedServices = new List<string>();
        public List<string> Untouched = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<ImageChange> Changes = new List<ImageChange>();
        public List<PinnedImage> Pinned = new List<PinnedImage>();
        public List<PlanBlocker> Blockers = new List<PlanBlocker>();
        public long EstimatedBytes;
        public PinInfo Pin;

        public bool HasChanges { get { return Changes.Count > 0; } }
        /// <summary>
        /// Takes the first change whose Kind is CoreHub, or null when there is none. A second
        /// CoreHub change in the list would be ignored by this property and by the two below it.
        /// </summary>
        public ImageChange CoreHubChange { get { return Changes.FirstOrDefault(c => c.Kind == ImageKind.CoreHub); } }
        public bool ChangesCoreHub { get { return CoreHubChange != null; } }
        /// <summary>
        /// Answers false, not an exception, when the plan leaves the core hub alone, because the
        /// null check runs first.
        /// </summary>
        public bool DowngradesCoreHub { get { var c = CoreHubChange; return c != null && c.Downgrade; } }
    }

    public interface IPinStore
    {
        string Location { get; }
        List<PinEntry> Load();
        void Save(IEnumerable<PinEntry> pins);
    }

    public interface IUpdateSink
    {
        void StepChanged(UpdateStep step, StepState state, string note);
        void PullProgress(PullSnapshot s);
        void FilesProgress(OfflineProgress p);
        void ServicesProgress(ServicesSnapshot s);
        void VerifyProgress(int running, int expected);
        void Log(string line);
        void Warning(string text);
    }

    public interface IUpdateHost
    {
        int WindowsBuild();
        bool DockerRunning();
        string ComposeExe();
        string DockerDataRoot();
        /// <summary>-1 means unknown.</summary>
        long FreeBytes(string path);
        DateTime UtcNow { get; }
        DateTime Now { get; }
        void Sleep(int ms);
        ProcResult Compose(IList<string> args, string workDir, IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl);
        List<RunningContainer> Containers();
        List<string> LoadArchive(Stream entry, string name, PackageFileInfo decl, Logger log, ProcControl ctl, Action onChunk);
    }

    public interface IVolumeHost
    {
        string VolumeMountpoint(string name);
    }

    /// <summary>An optional host capability: the Swarm update path.</summary>
    public interface IStackUpdateHost
    {
        bool IsSwarm { get; }
        string StackProblem();
        ProcResult PullImages(IList<string> refs, Action<string, bool> onLine, ProcControl ctl);
        ProcResult DeployStack(string folder, bool offline, bool prune, Action<string, bool> onLine, ProcControl ctl);
        bool WaitConverged(IList<string> services, int timeoutSeconds, ProcControl ctl, Action<int, int> progress, out string why, out bool rejected);
    }

    public interface IImageTagger
    {
        bool Tag(string from, string to, out string fail);
    }

    /// <summary>Null means the plan is allowed.</summary>
    public interface IPlanGuard
    {
        UpdateException Refuse(UpdatePlan plan);
    }
}
