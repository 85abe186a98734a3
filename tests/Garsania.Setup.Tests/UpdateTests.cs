/*
 * Runs the update command end to end through UpdateCli.Run against a throwaway install folder
 * whose compose file begins with a byte order mark, with Docker and the web catalog replaced by
 * in-test fakes. The constructor points Paths at a temp root, writes the compose file and seeds
 * the default catalog, and Dispose undoes both. Run appends the folder and wires output, the fakes
 * and queued console answers into one context. FakeHost records each compose verb and rebuilds its
 * running containers from the file on disk at every up, so rollbacks show up as old images
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    // garsania update through UpdateCli.Run, with Docker and the catalog played by the test (Linux tags).
    [Collection("Globals")]
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Taken from UpdateCatalog so the URLs the fake answers are exactly the ones the update
        /// code builds.
        /// </summary>
        const string Api = UpdateCatalog.ApiBase, Hub = UpdateCatalog.HubBase;
        /// <summary>
        /// Mixes CRLF line ends, a comment, double-quoted, bare and single-quoted image refs, a
        /// postgres image no catalog entry covers, and a profiled tools service sharing conductor's
        /// image; whole-text comparisons then prove only tags move.
        /// </summary>
        const string Compose =
            "# Garsania\r\nservices:\r\n" +
            "  core-hub:\r\n    image: \"calvebex/garsania-core-hub:2.3.0.1\"   # the hub\r\n    volumes:\r\n      - ./data/core:/data\r\n" +
            "  conductor:\r\n    image: calvebex/garsania-conductor:1.4.0\r\n" +
            "  reverse-proxy:\r\n    image: 'calvebex/traefik:3.6.1'\r\n    ports:\r\n      - \"80:80\"\r\n" +
            "  db:\r\n    image: postgres:16\r\n" +
            "  tools:\r\n    profiles: [tools]\r\n    image: calvebex/garsania-conductor:1.4.0\r\n";
        static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

        /// <summary>
        /// Each test instance gets its own root; the install folder and its compose file sit under
        /// it.
        /// </summary>
        readonly string _root, _folder, _file;
        readonly FakeHost _host = new FakeHost();
        readonly FakeHttp _http = new FakeHttp();
        readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Consumed by ReadLine in Run; once empty, ReadLine returns null.
        /// </summary>
        readonly Queue<string> _answers = new Queue<string>();

        public UpdateTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "gs-update-" + Path.GetRandomFileName());
            _folder = Path.Combine(_root, "garsania");
            Directory.CreateDirectory(_folder);
            _file = Path.Combine(_folder, "docker-compose.yml");
            File.WriteAllBytes(_file, Bom.Concat(Encoding.UTF8.GetBytes(Compose)).ToArray());
            // Paths.RootOverride is static, which is why the class sits in the Globals collection
            // and Dispose clears it.
            Paths.RootOverride = _root;
            Catalog("2.3.1.0", "", new[] { "2.3.1.0" }, "garsania-core-hub:2.3.1.0", "garsania-conductor:1.4.2", "traefik:3.6.2");
        }

        public void Dispose()
        {
            Paths.RootOverride = null;
            // Cleanup failures are ignored so they cannot replace the test's own result.
            try { Directory.Delete(_root, true); } catch { }
        }

        void Catalog(string ga, string beta, string[] released, params string[] hubTags)
        {
            _http.Pages[Api + "/agent/core-hub/version"] = "{\"latestVersionGA\":\"" + ga + "\",\"latestVersionBeta\":\"" + beta + "\"}";
            // One Platform/Linux entry per released version.
            _http.Pages[Api + "/offline-artifacts"] = "[" + string.Join(",", released.Select(v =>
                "{\"componentType\":\"Platform\",\"osName\":\"Linux\",\"version\":\"" + v + "\"}")) + "]";
            // Conductor and traefik latest versions stay fixed whatever the arguments.
            _http.Pages[Api + "/images/garsania-conductor"] = "{\"moduleType\":\"module\",\"latestVersionGA\":\"1.4.2\"}";
            _http.Pages[Api + "/agent/traefik/version"] = "{\"latestVersionGA\":\"3.6.2\"}";
            foreach (string t in hubTags)
            {
                string[] p = t.Split(':');
                _http.Pages[Hub + "/" + p[0] + "/tags/" + p[1]] = "{\"name\":\"" + p[1] + "\",\"full_size\":1000}";
            }
        }

        /// <summary>
        /// The writer is shared across calls, so Output holds every earlier run of the same test,
        /// and a Contains check can match text from a previous run.
        /// </summary>
        int Run(params string[] args)
        {
            var ctx = new UpdateCliContext
            {
                Out = _out, Host = _host, Http = _http, Log = new Logger(Path.Combine(_root, "update.log"), "iso"),
                ReadLine = () => _answers.Count > 0 ? _answers.Dequeue() : null,
            };
            return UpdateCli.Run(args.Concat(new[] { "--folder", _folder }).ToArray(), ctx);
        }

        string Output { get { return _out.ToString(); } }
        /// <summary>
        /// Fails the test if the byte order mark was dropped, then decodes the rest for comparison
        /// with Compose.
        /// </summary>
        string OnDisk { get { byte[] b = File.ReadAllBytes(_file); Assert.True(b.Take(3).SequenceEqual(Bom)); return Encoding.UTF8.GetString(b, 3, b.Length - 3); } }

        /// <summary>
        /// Replaces the whole pins file with a single pin; the folder holding it must already
        /// exist.
        /// </summary>
        void WritePin(string service, string image, string tag)
        {
            File.WriteAllText(UpdatePaths.PinsFile, "{\"pins\":{\"" + service + "\":{\"image\":\"" + image + "\",\"tag\":\"" + tag +
                "\",\"pinnedAt\":\"2026-01-01T00:00:00.0000000Z\",\"pinnedBy\":\"ops\"}}}");
        }

        [Fact]
        public void HelpPrintsTheUsageAndChangesNothing()
        {
            Assert.Equal(0, Run("--help"));
            Assert.Contains("garsania update --pin <service>=<version> --i-understand-pinning", Output);
            // No host calls, no HTTP requests and an untouched file show help returns before any
            // work.
            Assert.Empty(_host.Calls);
            Assert.Equal(0, _http.Gets);
            Assert.Equal(Compose, OnDisk);
        }

        [Fact]
        public void OnlineUpdateRewritesTheComposeFileInPlacePullsStartsAndVerifies()
        {
            Assert.Equal(0, Run("-y"));
            Assert.Contains("Garsania updated from 2.3.0.1 to 2.3.1.0.", Output);
            // Only the tags change: quotes, comments, line ends, the byte order mark and other images stay.
            Assert.Equal(Compose.Replace("hub:2.3.0.1", "hub:2.3.1.0").Replace("conductor:1.4.0", "conductor:1.4.2").Replace("traefik:3.6.1", "traefik:3.6.2"), OnDisk);
            // A full update pulls, then starts everything once, without a stop step.
            Assert.Equal(new[] { "pull", "up -d --remove-orphans" }, _host.Calls);
            string backup = Directory.GetDirectories(UpdatePaths.BackupsDir).Single();
            // File.ReadAllText strips the mark, so the backup copy compares equal to the plain
            // Compose text.
            Assert.Equal(Compose, File.ReadAllText(Path.Combine(backup, "docker-compose.yml")));
            // The lock is released after a successful run.
            Assert.False(File.Exists(UpdatePaths.LockFile));
        }

        [Fact]
        public void DryRunShowsThePlanAndChangesNothing()
        {
            Assert.Equal(0, Run("--dry-run"));
            Assert.Contains("conductor      calvebex/garsania-conductor:1.4.0 -> calvebex/garsania-conductor:1.4.2", Output);
            // Four images: core-hub, conductor, reverse-proxy, and tools through its shared
            // conductor image; db is left out.
            Assert.Contains("Dry run: 4 image(s) would change; nothing was changed.", Output);
            Assert.Empty(_host.Calls);
            Assert.Equal(Compose, OnDisk);
        }

        [Fact]
        public void AFailedUpRollsBackToTheBackupAndStartsTheOldServices()
        {
            // Only the first up fails; the second up, after the restore, succeeds and rebuilds
            // Running from the restored file.
            _host.FailUps = 1;
            Assert.Equal(UpdateErrors.StartFailed.Exit, Run("-y"));
            Assert.Contains("The previous configuration was restored.", Output);
            Assert.Equal(Compose, OnDisk);
            Assert.Equal(new[] { "pull", "up -d --remove-orphans", "up -d --remove-orphans" }, _host.Calls);
            Assert.Contains(_host.Running, c => c.Service == "core-hub" && c.Image == "calvebex/garsania-core-hub:2.3.0.1");
        }

        [Fact]
        public void ServiceUpdatesOneImageAndRecreatesOnlyThatService()
        {
            Assert.Equal(0, Run("--service", "conductor", "-y"));
            // The profiled tools service runs the same image but was not named.
            Assert.Equal(Compose.Replace("conductor:\r\n    image: calvebex/garsania-conductor:1.4.0", "conductor:\r\n    image: calvebex/garsania-conductor:1.4.2"), OnDisk);
            // A named service is pulled and started alone with --no-deps.
            Assert.Equal(new[] { "pull conductor", "up -d --no-deps conductor" }, _host.Calls);
        }

        [Fact]
        public void APinNeedsItsAcknowledgementsThenHoldsTheService()
        {
            // Adds a conductor 1.3.0 tag page so the downgrade target exists.
            Catalog("2.3.1.0", "", new[] { "2.3.1.0" }, "garsania-conductor:1.3.0", "traefik:3.6.2");
            // -y never stands in for the pin flags, forward or back.
            Assert.Equal(UpdateErrors.PinConfirmationRequired.Exit, Run("--pin", "reverse-proxy=3.6.2", "-y"));
            // 1.3.0 is below the installed 1.4.0, so without --allow-downgrade it is refused as
            // well.
            Assert.Equal(UpdateErrors.PinConfirmationRequired.Exit, Run("--pin", "conductor=1.3.0", "--i-understand-pinning", "-y"));
            Assert.Equal(Compose, OnDisk);
            Assert.False(File.Exists(UpdatePaths.PinsFile));

            Assert.Equal(0, Run("--pin", "conductor=1.3.0", "--i-understand-pinning", "--allow-downgrade", "-y"));
            Assert.Contains("conductor went back from 1.4.0 to 1.3.0 and is pinned there.", Output);
            // Matching the text up to the reverse-proxy key checks the conductor service's own
            // line, not the tools line.
            Assert.Contains("calvebex/garsania-conductor:1.3.0\r\n  reverse-proxy", OnDisk);
            Assert.Contains("\"tag\": \"1.3.0\"", File.ReadAllText(UpdatePaths.PinsFile));

            // The console asks; answering the question gives the acknowledgement.
            _answers.Enqueue("yes");
            // Without -y the queued yes answers the prompt; 3.6.1 to 3.6.2 is an upgrade, so no
            // downgrade flag is needed.
            Assert.Equal(0, Run("--pin", "reverse-proxy=3.6.2"));
            Assert.Contains("Pin reverse-proxy to 3.6.2?", Output);
            Assert.Contains("'calvebex/traefik:3.6.2'", OnDisk);

            // A pinned service is only moved by pinning it again.
            Assert.Equal(UpdateErrors.ServicePinned.Exit, Run("--service", "conductor", "-y"));
        }

        [Fact]
        public void ACoreHubDowngradePinCopiesCoreHubsDataFirst()
        {
            Catalog("2.3.1.0", "", new[] { "2.3.1.0" }, "garsania-core-hub:2.2.0.0");
            Directory.CreateDirectory(Path.Combine(_folder, "data", "core", "db"));
            File.WriteAllText(Path.Combine(_folder, "data", "core", "db", "hub.db"), "data");
            string[] pin = { "--pin", "core-hub=2.2.0.0", "--i-understand-pinning", "--allow-downgrade", "-y" };

            // Two free bytes cannot hold the four-byte hub.db, so the run stops before any compose
            // call and leaves the file alone.
            _host.Free = 2;
            Assert.Equal(UpdateErrors.DataBackupFailed.Exit, Run(pin));
            Assert.Equal(Compose, OnDisk);
            Assert.Empty(_host.Calls);

            // Back to -1, the value the run goes ahead with.
            _host.Free = -1;
            Assert.Equal(0, Run(pin));
            // core-hub is stopped between the pull and its restart.
            Assert.Equal(new[] { "pull core-hub", "stop core-hub", "up -d --no-deps core-hub" }, _host.Calls);
            Assert.Contains("calvebex/garsania-core-hub:2.2.0.0\"", OnDisk);
            // Single proves the refused run left no backup folder of its own.
            string copy = Directory.GetDirectories(UpdatePaths.BackupsDir).Single();
            Assert.Equal("data", File.ReadAllText(Path.Combine(copy, "core-hub-data", "core", "db", "hub.db")));
            Assert.Contains("Backup of Core Hub's data folder: " + Path.Combine(copy, "core-hub-data"), Output);
        }

        [Fact]
        public void PinsListsThePinsAndAnUpdateLeavesThemWhereTheyAre()
        {
            Assert.Equal(0, Run("--pins"));
            Assert.Contains("Nothing is pinned.", Output);
            Directory.CreateDirectory(UpdatePaths.Root);
            WritePin("core-hub", "calvebex/garsania-core-hub", "2.3.0.1");
            Assert.Equal(0, Run("--pins"));
            // One row: service, tag, pin time as date and minutes, and who pinned it.
            Assert.Matches(@"core-hub\s+2\.3\.0\.1\s+\d{4}-\d\d-\d\d \d\d:\d\d\s+ops", Output);
            Assert.Equal(0, Run("--dry-run"));
            Assert.Contains("Pinned, left as they are: core-hub 2.3.0.1", Output);
            // One fewer than the unpinned dry run because core-hub is held.
            Assert.Contains("Dry run: 3 image(s) would change", Output);
        }

        [Fact]
        public void UnpinFindsThePinByAnyNameOfTheService()
        {
            Directory.CreateDirectory(UpdatePaths.Root);
            WritePin("core-hub", "calvebex/garsania-core-hub", "2.3.0.1");
            // The image's repository name finds the pin stored under the core-hub service key.
            Assert.Equal(0, Run("--unpin", "garsania-core-hub"));
            Assert.Contains("Unpinned core-hub (was 2.3.0.1).", Output);
            Assert.DoesNotContain("core-hub", File.ReadAllText(UpdatePaths.PinsFile));
            // Unpinning a service with no pin fails as bad arguments.
            Assert.Equal(UpdateErrors.BadArguments.Exit, Run("--unpin", "conductor"));
        }

        [Fact]
        public void VersionsListsTheTagsNewestFirstByVersion()
        {
            // A null next ends paging; "latest" is not a version and is left out of the list.
            _http.Pages[Hub + "/garsania-conductor/tags?page_size=100"] =
                "{\"next\":null,\"results\":[{\"name\":\"1.9.0\"},{\"name\":\"latest\"},{\"name\":\"1.10.0\"},{\"name\":\"1.4.0\"},{\"name\":\"1.4.2\"}]}";
            Assert.Equal(0, Run("--versions", "conductor"));
            string[] lines = Output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("  ")).ToArray();
            // 1.10.0 sorts above 1.9.0, so the order is by version, not by text; the markers come
            // from the catalog's GA and the compose file.
            Assert.Equal(new[] { "  1.10.0", "  1.9.0", "  1.4.2   <- latest", "  1.4.0   <- installed" }, lines);
        }

        [Fact]
        public void ListOffersTheNewerReleasesThatHaveAnImageInVersionOrder()
        {
            Catalog("2.10.0.0", "", new[] { "2.2.0.0", "2.3.1.0", "2.9.0.0", "2.10.0.0" }, "garsania-core-hub:2.3.1.0", "garsania-core-hub:2.10.0.0");
            Assert.Equal(0, Run("--list"));
            Assert.Contains("Offered:    2.3.1.0, 2.10.0.0", Output);
            Assert.Contains("Not offered: 2.9.0.0 (no 2.9.0.0 image of calvebex/garsania-core-hub on Docker Hub)", Output);
            Assert.Contains("Newest:     2.10.0.0", Output);
            Assert.Equal(Compose, OnDisk);
        }

        [Fact]
        public void AnotherChannelIsConfirmedTwiceAndMovesToItsBound()
        {
            Catalog("2.3.1.0", "2.4.0.0", new[] { "2.3.1.0", "2.4.0.0" }, "garsania-core-hub:2.4.0.0", "garsania-conductor:1.4.2", "traefik:3.6.2");
            // Answering no cancels with exit 0 and no host calls.
            _answers.Enqueue("no");
            Assert.Equal(0, Run("--channel", "beta"));
            Assert.Contains("Update cancelled.", Output);
            Assert.Empty(_host.Calls);

            // Queues enough yes answers for every prompt the beta run asks.
            foreach (string a in new[] { "yes", "yes", "yes" }) _answers.Enqueue(a);
            Assert.Equal(0, Run("--channel", "beta"));
            Assert.Contains("Garsania updated from 2.3.0.1 to 2.4.0.0.", Output);
            Assert.Contains("calvebex/garsania-core-hub:2.4.0.0\"", OnDisk);
        }

        [Fact]
        public void APackageIsListedThenAppliedWithoutTheNetwork()
        {
            string pkg = Package("calvebex/garsania-core-hub:2.3.1.0", "calvebex/garsania-conductor:1.4.2");
            // With no pages left, any request would get 404, and Gets staying at zero proves none
            // was made.
            _http.Pages.Clear();

            Assert.Equal(0, Run("--list", "--package", pkg));
            Assert.Contains("Images:     calvebex/garsania-core-hub:2.3.1.0, calvebex/garsania-conductor:1.4.2", Output);
            Assert.Contains("Moves Core Hub to: 2.3.1.0", Output);
            Assert.Equal(Compose, OnDisk);

            Assert.Equal(0, Run("--package", pkg, "-y"));
            Assert.Equal(Compose.Replace("hub:2.3.0.1", "hub:2.3.1.0").Replace("conductor:1.4.0", "conductor:1.4.2"), OnDisk);
            // The archive is loaded instead of pulled.
            Assert.Equal(new[] { "load images/garsania.tar", "up -d --remove-orphans" }, _host.Calls);
            Assert.Equal(0, _http.Gets);
        }

        /// <summary>
        /// Builds a tar.gz holding a manifest and one image file whose size and SHA-256 match its
        /// bytes, for this machine's architecture.
        /// </summary>
        string Package(params string[] repoTags)
        {
            byte[] image = Encoding.ASCII.GetBytes("an image archive");
            string manifest = "{\"formatVersion\":2,\"platform\":\"linux-" + Platform.Arch + "\",\"garsaniaVersion\":\"2.3.1.0\",\"files\":[" +
                "{\"path\":\"images/garsania.tar\",\"kind\":\"image\",\"size\":" + image.Length + ",\"sha256\":\"" + TestPackage.Sha(image) + "\",\"repoTags\":[" +
                string.Join(",", repoTags.Select(t => "\"" + t + "\"")) + "]}]}";
            return TestPackage.Write(Path.Combine(_root, "garsania-update-linux-" + Platform.Arch + "-2.3.1.0.tar.gz"),
                ("manifest.json", Encoding.UTF8.GetBytes(manifest)), ("images/garsania.tar", image));
        }

        /// <summary>
        /// Known URLs answer 200 with their body, all others 404; every Get is counted.
        /// </summary>
        sealed class FakeHttp : IUpdateHttp
        {
            public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
            public int Gets;
            public HttpReply Get(string url)
            {
                Gets++;
                string body;
                return Pages.TryGetValue(url, out body) ? new HttpReply { Status = 200, Body = body } : new HttpReply { Status = 404 };
            }
        }

        // Compose runs against the file on disk: an up starts the services the file names, with its images.
        sealed class FakeHost : IUpdateHost, IVolumeHost
        {
            /// <summary>
            /// Sleep moves this clock instead of waiting, so timed waits in the update code finish
            /// at once.
            /// </summary>
            public DateTime Clock = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            public readonly List<string> Calls = new List<string>();
            public List<RunningContainer> Running = new List<RunningContainer>();
            public int FailUps;
            /// <summary>
            /// -1 is returned for the backups folder until a test sets a limit.
            /// </summary>
            public long Free = -1;

            public int WindowsBuild() { return 0; }
            public bool DockerRunning() { return true; }
            public string ComposeExe() { return "docker-compose"; }
            public string DockerDataRoot() { return "/var/lib/docker"; }
            // Free is the backups folder's; the Docker data root never runs short here.
            public long FreeBytes(string path) { return path == DockerDataRoot() ? -1 : Free; }
            public DateTime UtcNow { get { return Clock; } }
            public DateTime Now { get { return Clock; } }
            public void Sleep(int ms) { Clock = Clock.AddMilliseconds(ms); }
            public List<RunningContainer> Containers() { return Running; }
            public string VolumeMountpoint(string name) { return null; }

            public ProcResult Compose(IList<string> args, string workDir, IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl)
            {
                int f = args.IndexOf("-f");
                string verb = string.Join(" ", args.Skip(f + 2));
                Calls.Add(verb);
                // The && short-circuit means FailUps only counts down on ups.
                if (verb.StartsWith("up") && FailUps-- > 0)
                    return new ProcResult { ExitCode = 1, StdErr = { "Error response from daemon: no space left" } };
                if (verb.StartsWith("up"))
                {
                    // Reads the file named after -f and keeps images of services in
                    // RunnableServices, so Running matches what is now on disk.
                    ComposeDoc doc = ComposeDoc.Parse(File.ReadAllText(args[f + 1]));
                    Running = doc.Images.Where(i => doc.RunnableServices.Contains(i.Service))
                        .Select(i => new RunningContainer { Service = i.Service, Image = i.Ref, State = "running" }).ToList();
                }
                return new ProcResult { ExitCode = 0 };
            }

            /// <summary>
            /// Reports the manifest's declared repo tags as the loaded images.
            /// </summary>
            public List<string> LoadArchive(Stream entry, string name, PackageFileInfo decl, Logger log, ProcControl ctl, Action onChunk)
            {
                Calls.Add("load " + name);
                return decl.RepoTags.ToList();
            }
        }
    }
}
