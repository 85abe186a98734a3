using System;
using System.IO;
using System.Linq;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    /// <summary>
    /// The jobs that need a host or server this machine lacks, each run through the program's console entry
    /// against the stand-ins of stubs/: the Docker CLI (first on PATH), the update catalog with Docker Hub, and
    /// the support portal with WebDAV, the HTTP ones on a free 127.0.0.1 port.
    /// </summary>
    [Collection("Globals")]
    public class StubJobTests : IDisposable
    {
        /// <summary>
        /// Five services, but "tools" is in a profile, so an up starts four containers. The named
        /// volume lives in the compose project taken from the folder name, so containers are called
        /// garsania-&lt;service&gt;-1 and the volume garsania_core-data.
        /// </summary>
        const string Compose =
            "services:\n" +
            "  core-hub:\n    image: calvebex/garsania-core-hub:2.3.0.1\n    volumes:\n      - core-data:/data\n" +
            "  conductor:\n    image: calvebex/garsania-conductor:1.4.0\n    depends_on: [core-hub]\n" +
            "  reverse-proxy:\n    image: calvebex/traefik:3.6.1\n    ports:\n      - \"80:80\"\n" +
            "  db:\n    image: postgres:16\n" +
            "  tools:\n    profiles: [tools]\n    image: calvebex/garsania-conductor:1.4.0\n" +
            "volumes:\n  core-data: {}\n";

        /// <summary>
        /// Field initializers run before the constructor body, so the environment is already
        /// switched when _folder is built under Root.
        /// </summary>
        readonly TestMachine _m = new TestMachine();
        readonly string _folder, _data;

        public StubJobTests()
        {
            _folder = Path.Combine(_m.Root, "garsania");
            _data = Path.Combine(_m.Root, "catalog");
            StandIn.Write(_folder, "docker-compose.yml", Compose);
            // The catalog offers a newer release of core-hub, the module and the reverse proxy.
            // The offline-artifacts list has one platform release per OS, with different versions,
            // so the list test can tell which OS was picked.
            StandIn.Write(_data, "agent/core-hub.json", "{\"internalName\":\"core-hub\",\"latestVersionGA\":\"2.3.1.0\",\"latestVersionBeta\":\"\"}");
            StandIn.Write(_data, "offline-artifacts.json", "[{\"componentType\":\"Platform\",\"osName\":\"Linux\",\"version\":\"2.3.1.0\"}," +
                "{\"componentType\":\"Platform\",\"osName\":\"Windows\",\"version\":\"2.4.0.0\"}]");
            StandIn.Write(_data, "images/garsania-conductor.json", "{\"internalName\":\"garsania-conductor\",\"moduleType\":\"module\",\"latestVersionGA\":\"1.4.2\"}");
            StandIn.Write(_data, "agent/traefik.json", "{\"latestVersionGA\":\"3.6.2\"}");
            StandIn.Write(_data, "hub/calvebex/garsania-core-hub.json", "[{\"name\":\"2.3.1.0\",\"full_size\":3000},{\"name\":\"2.3.0.1\",\"full_size\":2900}]");
            // Two current tags plus 120 older ones make 122 conductor tags, enough to force paging
            // in the versions test.
            StandIn.Write(_data, "hub/calvebex/garsania-conductor.json", "[{\"name\":\"1.4.2\",\"full_size\":500},{\"name\":\"1.4.0\",\"full_size\":400}," +
                string.Join(",", Enumerable.Range(0, 120).Select(i => "{\"name\":\"1.3." + i + "\",\"full_size\":300}")) + "]");
            StandIn.Write(_data, "hub/calvebex/traefik.json", "[{\"name\":\"3.6.2\",\"full_size\":200},{\"name\":\"3.6.1\",\"full_size\":200}]");
            StandIn.Write(_data, "hub/library/postgres.json", "[{\"name\":\"16\",\"full_size\":100}]");
            // Docker Hub's data is the Docker stand-in's registry too: what the catalog lists can be pulled.
            _m.Set("GARSANIA_DOCKER_STUB_REGISTRY", Path.Combine(_data, "hub"));
        }

        public void Dispose() { _m.Dispose(); }

        /// <summary>
        /// The buffers are never cleared, so an assertion can match text printed by an earlier
        /// command in the same test.
        /// </summary>
        string Output { get { return _m.Out.ToString() + _m.Err.ToString(); } }

        /// <summary>
        /// The folder option goes last, after the test's own arguments, so every call targets the
        /// test's compose folder.
        /// </summary>
        int Control(params string[] args) { return ControlCli.RunConsole(args.Concat(new[] { "--folder", _folder }).ToArray(), _m.Root); }

        int Update(params string[] args) { return UpdateCli.RunConsole(args.Concat(new[] { "--folder", _folder }).ToArray()); }

        void Up()
        {
            var r = StandIn.Docker("compose", "-f", Path.Combine(_folder, "docker-compose.yml"), "up", "-d");
            Assert.True(r.ExitCode == 0, string.Join("\n", r.AllLines));
        }

        string[] Ps(string format)
        {
            return StandIn.Docker("ps", "-a", "--format", format).StdOut.OrderBy(x => x).ToArray();
        }

        StandIn Catalog()
        {
            // One server plays both the update API and Docker Hub; the caller disposes it to stop
            // the script.
            var s = new StandIn("catalog.py", _data);
            _m.Set("GARSANIA_UPDATE_API_URL", s.Url);
            _m.Set("GARSANIA_DOCKER_HUB_URL", s.Url);
            return s;
        }

        // ---- garsania status / start / stop / restart with the Docker stand-in

        [Fact]
        public void StatusReadsTheServicesDockerRuns()
        {
            Up();
            Assert.Equal(0, Control("status", "--json"));
            Assert.Contains("\"state\": \"running\"", Output);
            // With one of the four containers stopped, status reports a partial state and exits
            // with NotRunningExit instead of 0.
            Assert.Equal(0, StandIn.Docker("stop", "garsania-db-1").ExitCode);
            Assert.Equal(ControlCli.NotRunningExit, Control("status"));
            Assert.Contains("Partly running", Output);
        }

        [Fact]
        public void StartPullsAndStartsEveryService()
        {
            Assert.Equal(0, Control("start"));
            Assert.Contains("Garsania is running", Output);
            // Four running containers and no "tools" container: start brings up only the services
            // outside profiles.
            Assert.Equal(new[] { "garsania-conductor-1 running", "garsania-core-hub-1 running", "garsania-db-1 running", "garsania-reverse-proxy-1 running" },
                Ps("{{.Names}} {{.State}}"));
            Assert.True(File.Exists(Path.Combine(_folder, ".setup_completed")));
        }

        [Fact]
        public void StopTakesTheStackDownAndKeepsItsVolume()
        {
            Up();
            Assert.Equal(0, Control("stop"));
            Assert.Contains("Garsania stopped.", Output);
            // Stop removes the containers entirely, yet the named volume still inspects
            // successfully.
            Assert.Empty(Ps("{{.Names}}"));
            Assert.Equal(0, StandIn.Docker("volume", "inspect", "garsania_core-data").ExitCode);
        }

        [Fact]
        public void RestartStopsThenStartsNewContainers()
        {
            Up();
            string[] before = Ps("{{.ID}}");
            Assert.Equal(0, Control("restart"));
            Assert.Contains("Garsania stopped.", Output);
            Assert.Contains("Garsania is running", Output);
            // All four run again, and not one container ID survives, so restart recreated the
            // containers rather than restarting them.
            Assert.Equal(4, Ps("{{.State}}").Count(s => s == "running"));
            Assert.Empty(Ps("{{.ID}}").Intersect(before));
        }

        // ---- garsania open and disk-check, whose Linux side is the host's own

        [Fact]
        public void OpenWithoutADesktopPrintsTheAddress()
        {
            Up();
            // Clearing both display variables leaves no desktop session, so open prints the
            // address instead of launching a browser.
            _m.Set("DISPLAY", null);
            _m.Set("WAYLAND_DISPLAY", null);
            Assert.Equal(0, Control("open"));
            Assert.Contains("Garsania is at https://", Output);
        }

        [Fact]
        public void DiskCheckMeasuresDockersRootDir()
        {
            Assert.Equal(0, Control("disk-check"));
            // Disk-check writes a level into its state file and logs the Docker data root it
            // measured.
            Assert.NotNull(JsonFile.Read(DiskCheckPaths.StateFile).Str("level"));
            Assert.Contains("Docker data root", File.ReadAllText(ControlInfo.LogFile));
        }

        // ---- garsania update against the catalog and Docker Hub stand-in

        [Fact]
        public void UpdateListOffersTheReleasesOfThisOs()
        {
            using (Catalog())
            {
                Assert.Equal(0, Update("--list"));
                // Only the Linux platform release is expected in the offer; the Windows release
                // with the higher version must not show up.
                Assert.Contains("Offered:    2.3.1.0", Output);
                Assert.DoesNotContain("2.4.0.0", Output);
            }
        }

        [Fact]
        public void UpdateServicesShowsEachServicesLatest()
        {
            using (Catalog())
            {
                Assert.Equal(0, Update("--services"));
                Assert.Contains("Installed:  Garsania 2.3.0.1 in " + _folder, Output);
                // Each row shows the service, its kind, the installed tag from the compose file
                // and the catalog's latest. The db service has no catalog entry and does not
                // appear.
                Assert.Matches(@"core-hub\s+Core Hub\s+2\.3\.0\.1\s+-\s+2\.3\.1\.0", Output);
                Assert.Matches(@"conductor\s+Module\s+1\.4\.0\s+-\s+1\.4\.2", Output);
                Assert.Matches(@"reverse-proxy\s+Third-party\s+3\.6\.1\s+-\s+3\.6\.2", Output);
                Assert.DoesNotContain("postgres", Output);
            }
        }

        [Fact]
        public void UpdateVersionsPagesThroughDockerHub()
        {
            using (Catalog())
            {
                Assert.Equal(0, Update("--versions", "conductor"));
                // Latest comes from the catalog and installed from the compose file's tag.
                Assert.Contains("  1.4.2   <- latest", Output);
                Assert.Contains("  1.4.0   <- installed", Output);
                // 122 tags come in two pages of 100; 40 are shown.
                Assert.Contains("... and 82 older versions", Output);
            }
        }

        [Fact]
        public void OnlineUpdatePullsTheNewImagesAndRecreatesTheServices()
        {
            Up();
            using (Catalog())
            {
                // The installed version comes from core-hub's tag in the compose file. Afterwards
                // every catalog-listed image runs at its latest tag, while db keeps its tag.
                Assert.Equal(0, Update("-y"));
                Assert.Contains("Garsania updated from 2.3.0.1 to 2.3.1.0.", Output);
            }
            Assert.Equal(new[] { "calvebex/garsania-conductor:1.4.2 running", "calvebex/garsania-core-hub:2.3.1.0 running",
                                 "calvebex/traefik:3.6.2 running", "postgres:16 running" }, Ps("{{.Image}} {{.State}}"));
        }

        // ---- garsania self-update --check against the catalog stand-in

        [Fact]
        public void SelfUpdateCheckFindsTheNewerControl()
        {
            // A version far above any real one makes the check report an update. --check ends with
            // UpdateAvailableExit rather than 0.
            StandIn.Write(_data, "agent/installer-online-windows-setup-wizard.json",
                "{\"latestVersionGA\":\"999.1.0\",\"latestVersionGASha256\":\"" + new string('a', 64) + "\",\"latestVersionGASizeBytes\":1048576}");
            using (Catalog())
                Assert.Equal(SelfUpdateConst.UpdateAvailableExit, SelfUpdateCli.RunConsole(new[] { "--check" }, _m.Root));
            Assert.Contains("Available: 999.1.0", Output);
        }

        // ---- garsania collect-logs uploads into the support portal stand-in

        string Collect(StandIn portal, params string[] upload)
        {
            Up();
            string outDir = Path.Combine(_m.Root, "bundle");
            _m.Set("GARSANIA_SUPPORT_API_URL", portal.Url);
            _m.Set("WEBDAV_BASE_URL", portal.Url + "/webdav");
            _m.Set("FTP_BASE_URL", "ftp://127.0.0.1:9/");
            Assert.Equal(0, SupportCli.RunConsole(upload.Concat(new[] { "--folder", _folder, "--out", outDir, "--days", "1" }).ToArray()));
            return Directory.GetFiles(outDir, "*.zip").Single();
        }

        [Fact]
        public void CollectLogsWithAVoucherUploadsThePartsIntoTheTicket()
        {
            string portalData = Path.Combine(_m.Root, "portal");
            // Parts of 4 KiB: the bundle goes up in several parts and the portal joins them.
            StandIn.Write(portalData, "vouchers.json", "{\"GSV-7K2M-Q9TX-4HWP\":{\"ticketKey\":\"GSSD-4711\",\"expiresAt\":\"2099-01-01T00:00:00Z\",\"partBytes\":4096}}");
            using (var portal = new StandIn("portal.py", portalData))
            {
                // The voucher is typed in lower case; the portal only knows the upper-case form,
                // so the upload proves the program normalizes it.
                string zip = Collect(portal, "--voucher", "gsv-7k2m-q9tx-4hwp");
                Assert.Matches(@"in \d+ parts of 4 kB to ticket GSSD-4711", Output);
                Assert.Contains("the portal reports the same size", Output);
                // The bytes the portal stored after joining the parts must equal the local bundle
                // exactly.
                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(portalData, "received", "GSSD-4711", Path.GetFileName(zip))));
            }
        }

        [Fact]
        public void CollectLogsWithATicketUploadsOverWebDav()
        {
            string portalData = Path.Combine(_m.Root, "portal");
            StandIn.Write(portalData, "tickets.json", "{\"GSSD-4711\":\"ops@example.com\"}");
            using (var portal = new StandIn("portal.py", portalData))
            {
                // Only the digits of the ticket are passed, yet the file lands under the full
                // prefixed key, so the program builds the key itself.
                string zip = Collect(portal, "--ticket", "4711", "--email", "ops@example.com");
                Assert.Contains("the server reports the same size", Output);
                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(portalData, "webdav", "GSSD-4711", Path.GetFileName(zip))));
            }
        }
    }
}
