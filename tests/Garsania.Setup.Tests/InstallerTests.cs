/*
 * Tests the setup program's jobs and the rules they depend on. InstallerTests points the static
 * Paths overrides at a fresh temp folder in its constructor, then clears them and deletes the
 * folder in Dispose. Its tests run flows such as preflight, offline install and resume, and check
 * the status those flows record through Status.ReadStatus. Its rule tests drive StackSettle,
 * ComposeEventParser, PullAggregator, Kit, DockerStackProbe, KitNetwork, Boot and Resume.Classify
 * through delegates, so no real docker runs. SetupVerbTests calls SetupMain.Main with verb
 * arguments against a TestMachine whose Program Files holds docker executables linked to a script.
 * Both classes are in the "Globals" collection, so xUnit runs them one after another and they
 * never race on shared static or environment state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    [Collection("Globals")]
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own random folder
        /// under the temp path.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "gs-inst-" + Path.GetRandomFileName());

        /// <summary>
        /// Routes state files and support logs under _root, so Status, Paths.StatePath and
        /// Paths.Log write into this test's folder.
        /// </summary>
        public InstallerTests()
        {
            Paths.RootOverride = Path.Combine(_root, "state");
            Paths.SupportLogDirOverride = Path.Combine(_root, "support");
        }

        public void Dispose()
        {
            // Resets the overrides so later tests in the collection see default paths, and ignores
            // any delete error so cleanup never fails a test.
            Paths.RootOverride = null;
            Paths.SupportLogDirOverride = null;
            try { Directory.Delete(_root, true); } catch { }
        }

        // ---- the jobs ---------------------------------------------------------------------

        [Fact]
        public void PreflightReportIsWrittenWithoutNetworkProbes()
        {
            // The variable turns off network probing in FactsProbe.Gather, which is why Endpoints
            // is asserted empty and the kit status is "skipped". The finally block clears it so
            // other tests run without it.
            Environment.SetEnvironmentVariable("GARSANIA_PREFLIGHT_SKIP_NETWORK", "1");
            try
            {
                Facts facts = FactsProbe.Gather(Path.Combine(_root, "inst"), "report", false, "0123456789ab");
                // Runs the checks with an accept list built from an empty string. The report is
                // then written atomically into the support log folder and read back, so the test
                // checks what was actually stored.
                List<Check> checks = Preflight.Run(facts, "report", Preflight.AcceptList(""));
                Report r = Preflight.MakeReport(checks, "report");
                JsonFile.WriteAtomic(Paths.Log("preflight-report.json"), r.ToJson());

                Assert.Empty(facts.Endpoints);
                Assert.Equal("skipped", facts.Kit.Status);
                JObj back = JsonFile.Read(Paths.Log("preflight-report.json"));
                Assert.Equal("report", back.Str("context"));
                Assert.Equal(checks.Count, back.Arr("checks").Count);
                Check block = checks.FirstOrDefault(c => c.Result == "block");
                // The expected exit code follows whatever this machine produced. It is 0 when no
                // check blocked, otherwise ExitCodeFor of the first blocking check's code.
                Assert.Equal(block == null ? 0 : Preflight.ExitCodeFor(block.Code), (int)back.Long("exitCode"));
            }
            finally { Environment.SetEnvironmentVariable("GARSANIA_PREFLIGHT_SKIP_NETWORK", null); }
        }

        [Fact]
        public void OfflineInstallRefusesAPackageWhoseImageDoesNotMatchItsManifest()
        {
            // This declares kit unassigned and package from the call's result; the out argument
            // fills kit.
            string kit, package = TestPackage.Corrupt(_root, out kit);

            // A package whose image does not match its manifest must stop at offline-check. It
            // must end with PackageCorrupt's exit code, a Failed result and error code GS-RUN-101.
            int exit = OfflineFlow.RunConsole(package, kit, Path.Combine(_root, "inst"));

            Assert.Equal(OfflineErrors.PackageCorrupt.Exit, exit);
            JObj st = Status.ReadStatus();
            Assert.Equal("Failed", st.Str("result"));
            Assert.Equal("offline-check", st.Str("step"));
            Assert.Equal("GS-RUN-101", st.Str("errorCode"));
        }

        [Fact]
        public void ResumeWithoutTheCachedMsiPathEndsFailedWithExit70()
        {
            Paths.EnsureDirs();
            // The state names a folder and an online source but no cached MSI path. Backslashes
            // are doubled so a Windows path stays a valid JSON string.
            File.WriteAllText(Paths.StatePath, "{\"installFolder\":\"" + Path.Combine(_root, "inst").Replace("\\", "\\\\") + "\",\"source\":\"online\"}");

            // Resume must return 70, store 70 as lastExitCode and record telemetry starting with
            // the install_failed line for GS-RUN-070.
            Assert.Equal(70, new Resume().Run());
            JObj st = Status.ReadStatus();
            Assert.Equal("Failed", st.Str("result"));
            Assert.Equal(70L, st.Long("lastExitCode"));
            Assert.StartsWith("install_failed INSTALLER_ERROR GS-RUN-070", st.Str("telemetry"));
        }

        // ---- the rules they rest on ---------------------------------------------------------

        static ProcResult Out(int code, params string[] lines) { return new ProcResult { ExitCode = code, StdErr = lines.ToList() }; }

        [Fact]
        public void StackSettleRetriesOnlyNameConflictsAndHcsTransients()
        {
            // Collects every wait StackSettle asks for, because sleeps.Add is passed as its sleep
            // callback.
            var sleeps = new List<int>();
            // Each call queues the given results and dequeues one per compose run. The number of
            // results therefore caps the runs: a further dequeue on an empty queue would throw.
            ProcResult Run(params ProcResult[] results)
            {
                var q = new Queue<ProcResult>(results);
                return StackSettle.Up(null, "f", () => DateTime.UtcNow, sleeps.Add, () => false, null, null, () => q.Dequeue(), null);
            }

            // A name conflict followed by success ends with exit 0, so the conflict was retried.
            Assert.Equal(0, Run(Out(1, "Error response from daemon: Conflict. The container name \"/x\" is already in use"), Out(0)).ExitCode);
            // The list is cleared so the next assertion sees only the HCS transient's waits.
            sleeps.Clear();
            Assert.Equal(0, Run(Out(1, "hcs::CreateComputeSystem api: Element not found."), Out(0)).ExitCode);
            // The "Element not found" HCS error was retried after exactly one wait of
            // TransientWaitMs.
            Assert.Equal(new[] { StackSettle.TransientWaitMs }, sleeps);

            // "no such image" is not retried: the first exit 1 comes back although a success was
            // queued, and LastFailure stays empty.
            Assert.Equal(1, Run(Out(1, "no such image"), Out(0)).ExitCode);
            Assert.Equal("", StackSettle.LastFailure);

            string conflict = "removal of container abc is already in progress";
            // Three conflict results make exactly three runs, since a fourth dequeue would throw.
            // They end with exit 1 and LastFailure holding the conflict text.
            Assert.Equal(1, Run(Out(1, conflict), Out(1, conflict), Out(1, conflict)).ExitCode);
            Assert.Equal(conflict, StackSettle.LastFailure);

            // A stop asked for during the wait before a retry runs docker compose up no more.
            bool stop = false;
            int runs = 0;
            // The sleep callback raises the flag that the stop check then reads, so a stop arrives
            // during the first retry wait.
            StackSettle.Up(null, "f", () => DateTime.UtcNow, ms => stop = true, () => stop, null, null, () => { runs++; return Out(1, conflict); }, null);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void ComposeEventParserReadsJsonAndPlainProgress()
        {
            // A JSON event with parent_id is read as a layer of that parent. Current 5 of total 10
            // with status Working counts as a progress tick.
            ComposeEvent j = ComposeEventParser.Parse("{\"id\":\"abcdef012345\",\"parent_id\":\"nginx\",\"text\":\"Downloading\",\"status\":\"Working\",\"current\":5,\"total\":10}");
            Assert.Equal(ResKind.Layer, j.Kind);
            Assert.Equal("nginx", j.Parent);
            Assert.True(j.IsTick);
            // The "Image " prefix sets the kind and is stripped from the id. Sizes use decimal
            // units, so 200.3MB becomes a total of 200,300,000. A status that is a size ratio
            // leaves State empty.
            ComposeEvent t = ComposeEventParser.Parse("{\"id\":\"Image nginx\",\"text\":\"Pulling\",\"status\":\"3.1MB/200.3MB\"}");
            Assert.Equal(ResKind.Image, t.Kind);
            Assert.Equal("nginx", t.Id);
            Assert.Equal(200300000, t.Total);
            Assert.Equal("", t.State);
            // Plain-text progress is parsed as id, text and sizes, so 7.4kB gives Current 7,400.
            // The larger-than-total value is kept as given.
            ComposeEvent p = ComposeEventParser.Parse("abcdef012345 Extracting  7.4kB/761B");
            Assert.Equal(7400, p.Current);
            Assert.Equal(ResKind.Container, ComposeEventParser.Parse(" Container shop-api-1  Started").Kind);
            // Events without an id and text that is not valid JSON both give null instead of
            // throwing.
            Assert.Null(ComposeEventParser.Parse("{\"text\":\"no id\"}"));
            Assert.Null(ComposeEventParser.Parse("{broken"));
        }

        [Fact]
        public void PullAggregatorNeverMovesALayerBackAndCountsOnlyKnownSizes()
        {
            var agg = new PullAggregator();
            // Feeds only layer events into the aggregator, with id, text, current and total as
            // given.
            Action<string, string, long, long> ev = (id, text, cur, tot) => agg.Apply(new ComposeEvent { Kind = ResKind.Layer, Id = id, Text = text, Current = cur, Total = tot });
            ev("a", "Downloading", 50, 100);
            // Layer b's size is still unknown, so the snapshot reports more to discover and a
            // headline ending "so far".
            ev("b", "Waiting", 0, 0);
            PullSnapshot s = agg.Snapshot();
            Assert.Equal(PullPhase.Downloading, s.Phase);
            Assert.True(s.MoreToDiscover);
            Assert.EndsWith("so far", s.Headline);
            ev("a", "Pull complete", 0, 0);
            // A late "Downloading 10/100" after "Pull complete" must not move layer a back below
            // done.
            ev("a", "Downloading", 10, 100);
            ev("b", "Already exists", 0, 0);
            s = agg.Snapshot();
            Assert.Equal(PullPhase.Finishing, s.Phase);
            // DoneBytes is 100, only a's known total; b "Already exists" with no size adds
            // nothing. Fraction is therefore 100/100 = 1.0 and the phase is Finishing.
            Assert.Equal(100, s.DoneBytes);
            Assert.Equal(1.0, s.Fraction);
        }

        [Fact]
        public void KitPicksThe2019FolderOnlyBelowBuild20348AndNeedsItsComposeFile()
        {
            var both = new[] { "GARSANIA-DOCKER-WINDOWS-2019", Kit.Folder2022 };
            // Build 17763 is below 20348 and gets the 2019 folder; build 20348 gets the 2022
            // folder.
            Assert.Equal(Kit.Folder2019, Kit.PickFolder(both, 17763));
            Assert.Equal(Kit.Folder2022, Kit.PickFolder(both, 20348));
            // With only the 2019 folder present, build 20348 gets null: there is no fallback to
            // the older folder.
            Assert.Null(Kit.PickFolder(new[] { Kit.Folder2019 }, 20348));

            string zip = Path.Combine(_root, "k.zip");
            Directory.CreateDirectory(_root);
            // The archive holds the 2022 folder with a compose file only under sub/. That nested
            // file does not satisfy Kit.Check, which fails with "no docker-compose file".
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry(Kit.Folder2022 + "/sub/docker-compose.yml");
            string folder, error;
            Assert.False(Kit.Check(zip, 20348, out folder, out error));
            Assert.Contains("no docker-compose file", error);
        }

        [Fact]
        public void DockerStackProbeListsTheFolderAndInspectsTheConductor()
        {
            var calls = new List<string>();
            string id = new string('c', 64);
            // The probe runs docker through this delegate and gets its output lines. ps answers
            // with pipe-separated name, image, state, status, id and labels, and any other command
            // gets a restart count and start time.
            var probe = new DockerStackProbe(argv =>
            {
                calls.Add(string.Join(" ", argv));
                if (argv[0] == "ps") return new List<string> {
                    "shop-garsania-conductor-1|calvebex/conductor:1|running|Up 5 seconds|" + id + "|com.docker.compose.service=garsania-conductor,com.docker.compose.project=shop",
                    "shop-api-1|calvebex/api:1|restarting|Restarting (1) 2 seconds ago|" + new string('a', 64) + "|com.docker.compose.service=api" };
                return new List<string> { "3|2024-05-01T10:00:00.123456789Z" };
            });

            List<StackContainer> cs = probe.StackContainers("C:\\Program Files\\Garsania");

            // Containers are listed by the compose working_dir label equal to the install folder.
            Assert.Contains("label=com.docker.compose.project.working_dir=C:\\Program Files\\Garsania", calls[0]);
            // The second call inspects the conductor's full id for its restart count and start
            // time.
            Assert.Equal(new[] { "inspect", "--format", "{{.RestartCount}}|{{.State.StartedAt}}", id }, calls[1].Split(' '));
            StackContainer c = cs.Single(x => x.Service == StackSettle.ConductorService);
            Assert.Equal(3, c.RestartCount);
            // The start time carries nine fractional digits, and .NET ticks are 100 ns. So
            // .123456789 s is kept as 1,234,567 ticks.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc).AddTicks(1234567), c.StartedUtc);
            Assert.Equal("restarting", cs.Single(x => x.Service == "api").State);
            // A runner that returns null makes StackContainers return null.
            Assert.Null(new DockerStackProbe(a => null).StackContainers("x"));
        }

        [Fact]
        public void KitNetworkCreatesOnlyTheMissingExternalNetworks()
        {
            string compose = Path.Combine(_root, "docker-compose.yml");
            Directory.CreateDirectory(_root);
            // The file has an external network with a name (garsania), a plain driver network
            // (internal), an external network whose name sits under external: (old-net), and a
            // quoted key with a trailing comment (plain). It also has an external volume, which is
            // not a network.
            File.WriteAllText(compose, "services:\n  api:\n    networks:\n      - internal\nnetworks:\n  default:\n    external: true\n    name: garsania\n" +
                "  internal:\n    driver: nat\n  legacy:\n    external:\n      name: old-net\n  \"plain\":\n    external: true # comment\nvolumes:\n  data:\n    external: true\n");
            var calls = new List<string>();
            // inspect succeeds only for garsania. Any other command succeeds unless its last
            // argument is plain, so creating plain fails with stderr "boom".
            Func<string[], ProcResult> docker = a => { calls.Add(string.Join(" ", a)); return Out((a[1] == "inspect" ? a[2] == "garsania" : a.Last() != "plain") ? 0 : 1, "boom"); };

            // The Platform setting is forced to false for the calls inside this block.
            using (Platform.Force(false))
            {
                Assert.Contains("cannot be read", KitNetwork.Ensure(Path.Combine(_root, "none.yml"), null, null));
                string err = KitNetwork.Ensure(compose, docker, null);
                // Only external networks are inspected, each by its resolved name, and only those
                // whose inspect failed are created with the nat driver. The internal network and
                // the volume are never touched.
                Assert.Equal(new[] { "network inspect garsania", "network inspect old-net", "network create -d nat old-net", "network inspect plain", "network create -d nat plain" }, calls);
                // A failed create is reported with its command, exit code and stderr.
                Assert.Contains("docker network create plain failed (exit 1): boom", err);
                Assert.Contains("docker was not found", KitNetwork.Ensure(compose, null, null));
            }
            File.WriteAllText(compose, "services:\n  api:\n    image: x\n");
            // A compose file with no networks section needs no docker and gives an empty string.
            Assert.Equal("", KitNetwork.Ensure(compose, null, null));
        }

        [Fact]
        public void BootCountsAsRebootedOnlyAfterTheRequest()
        {
            string ev;
            // A reboot requested just now cannot have happened yet, and the evidence says no
            // reboot since the request.
            Assert.False(Boot.Rebooted(new JObj { ["rebootRequestedUtc"] = Utc.Now() }, out ev));
            Assert.Contains("no reboot since", ev);
            // A request long in the past counts as rebooted.
            Assert.True(Boot.Rebooted(new JObj { ["rebootRequestedUtc"] = "2000-01-01T00:00:00.0000000Z" }, out ev));
        }

        [Fact]
        public void PhaseTwoFailureIsNamedFromTheMsiLogAndHresultExitsAskForAReboot()
        {
            string msiLog = Path.Combine(_root, "phase2.log");
            Directory.CreateDirectory(_root);
            // The log holds one line saying the DownloadDockerCompose action ended with return
            // value 3, which Windows Installer logs for a failed action.
            File.WriteAllText(msiLog, "Action ended 12:34:56: DownloadDockerCompose. Return value 3.\r\n");
            // For exit 40, the failing action named in the MSI log decides the telemetry name, and
            // the action's name becomes the evidence.
            Failure f = Resume.Classify(40, msiLog, null);
            Assert.Equal("COMPOSE_DOWNLOAD_FAILED", f.Tel);
            Assert.Equal("DownloadDockerCompose", f.Evidence);
            Assert.True(Status.IsRebootCode(-2147023170));   // 0x800706BE as a process exit code
        }
    }

    /// <summary>
    /// garsania-setup.exe's verbs through SetupMain.Main, as the program runs them. Docker and docker-compose are the
    /// Docker stand-in under the installer's names: Program Files (ProgramW6432) is the test's folder, with Docker\*.exe.
    /// </summary>
    [Collection("Globals")]
    public class SetupVerbTests : IDisposable
    {
        readonly TestMachine _m = new TestMachine();
        readonly string _folder;

        public SetupVerbTests()
        {
            _folder = Path.Combine(_m.Root, "garsania");
            Directory.CreateDirectory(Path.Combine(_m.Root, "Docker"));
            Directory.CreateDirectory(_folder);
            // ProgramW6432 and HOME point into the machine's folder, so the verbs find
            // Docker\docker.exe there.
            _m.Set("ProgramW6432", _m.Root);
            _m.Set("HOME", _m.Root);
            // Both executable names link with ln -s to the same docker script from
            // StandIn.StubsDir, so this setup needs ln and symlinks.
            foreach (string exe in new[] { "docker.exe", "docker-compose.exe" })
                Proc.Run("ln", Proc.Join("-s", Path.Combine(StandIn.StubsDir, "docker"), Path.Combine(_m.Root, "Docker", exe)), 10000);
        }

        public void Dispose() { _m.Dispose(); }

        /// <summary>
        /// Calls Main in process and returns its exit code; its output is read from _m.Out.
        /// </summary>
        static int Setup(params string[] args) { return SetupMain.Main(args); }

        [Fact]
        public void LaunchStartsTheStackAndASecondLaunchSkipsThePull()
        {
            StandIn.Write(_folder, "docker-compose.yml", "services:\n  api:\n    image: nginx:1\n  db:\n    image: postgres:16\n");
            // Each registry file lists one tag with its full_size. The environment variable points
            // the docker script at this registry folder.
            StandIn.Write(_m.Root, "hub/library/nginx.json", "[{\"name\":\"1\",\"full_size\":100}]");
            StandIn.Write(_m.Root, "hub/library/postgres.json", "[{\"name\":\"16\",\"full_size\":100}]");
            _m.Set("GARSANIA_DOCKER_STUB_REGISTRY", Path.Combine(_m.Root, "hub"));

            Assert.Equal(0, Setup("launch", _folder));
            // Containers are named after the folder "garsania" as the compose project, then the
            // service, then 1.
            Assert.Equal(new[] { "garsania-api-1 running", "garsania-db-1 running" },
                StandIn.Docker("ps", "--format", "{{.Names}} {{.State}}").StdOut.OrderBy(x => x));
            // _m.Out accumulates across both launches, so the absence of the skip message is
            // checked before the second launch.
            Assert.DoesNotContain("skipping docker-compose pull", _m.Out.ToString());
            Assert.Equal(0, Setup("launch", _folder));
            // The first launch leaves .setup_completed behind, so the second launch skips the
            // pull.
            Assert.Contains(".setup_completed already exists, skipping docker-compose pull.", _m.Out.ToString());
        }

        [Fact]
        public void UserLaunchWithoutAComposeFileEndsFailedWithGsRun050()
        {
            Paths.EnsureDirs();
            // The state names a folder that has no compose file. The folder path is not escaped,
            // which keeps the JSON valid only while the path has no backslashes.
            File.WriteAllText(Paths.StatePath, "{\"installFolder\":\"" + _folder + "\"}");

            Assert.Equal(1, Setup("user-launch"));
            JObj st = Status.ReadStatus();
            Assert.Equal("Failed", st.Str("result"));
            Assert.Equal("GS-RUN-050", st.Str("errorCode"));
            Assert.Equal(1L, st.Long("lastExitCode"));
        }

        [Fact]
        public void ExtractKitCopiesThePickedFolderSkipsRunPs1AndRemovesTheZip()
        {
            string zip = Path.Combine(_folder, "garsania-kit.zip");
            // Each entry's text is its own name, so reading a file back shows which entry it came
            // from.
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string e in new[] { Kit.Folder2022 + "/docker-compose.yml", "garsania-kubernetes/k.yaml", "run.ps1", "certs/ca.pem" })
                    using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(e);

            Assert.Equal(0, Setup("extract-kit", _folder, "kit1"));
            // The compose file from the picked 2022 folder lands directly in the install folder.
            Assert.Equal(Kit.Folder2022 + "/docker-compose.yml", File.ReadAllText(Path.Combine(_folder, "docker-compose.yml")));
            Assert.True(File.Exists(Path.Combine(_folder, "certs", "ca.pem")));
            // Only certs and docker-compose.yml remain: the kubernetes folder and run.ps1 are not
            // copied, and the zip itself is removed.
            Assert.Equal(new[] { "certs", "docker-compose.yml" }, Directory.GetFileSystemEntries(_folder).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void WindowsOnlyVerbsEachEndInTheirOwnFailure()
        {
            // Joins result, step, error code and last exit code with spaces, so a missing error
            // code shows as two spaces.
            string Last()
            {
                JObj st = Status.ReadStatus();
                return st.Str("result") + " " + st.Str("step") + " " + st.Str("errorCode") + " " + st.Long("lastExitCode");
            }

            Assert.Equal(1, Setup("download-kit", "abc123", _folder));
            // Download verbs record -1 as the last exit code, while install-containers records 1
            // and no error code.
            Assert.Equal("Failed download-kit GS-RUN-010 -1", Last());
            Assert.Equal(1, Setup("install-containers"));
            Assert.Equal("Failed install-containers  1", Last());
            Assert.Equal(1, Setup("install-docker", _folder));
            // install-docker records its failure under the step download-docker with GS-RUN-012.
            Assert.Equal("Failed download-docker GS-RUN-012 -1", Last());
            Assert.Equal(1, Setup("download-compose"));
            Assert.Equal("Failed download-compose GS-RUN-011 -1", Last());
            Assert.Equal(1, Setup("disk-check-task", _folder));
            // disk-check-task exits 1 but still logs the schtasks.exe /Create command it would
            // run.
            Assert.Contains("schtasks.exe /Create", File.ReadAllText(Paths.Log("disk-check-task.log")));
        }
    }
}
