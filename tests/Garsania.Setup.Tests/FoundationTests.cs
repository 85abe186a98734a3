using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    [Collection("Globals")] // WebUpdateHttp reads HttpTransport.Current
    public class FoundationTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "gs-found-" + Path.GetRandomFileName());
        public FoundationTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void RedactorMasksSecretsOfAFileAndKeepsTheRest()
        {
            string text = "DB_PASSWORD=hunter2\r\nDB_USER=app\n  api_key: \"abc\"\nPROXY=http://bob:pw1@proxy:8080/\nREF=${DB_PASSWORD}\n";
            string xml = "<add key=\"Password\" value=\"s3cret\"/><ConnectionPassword>x</ConnectionPassword><Name>n</Name>";
            Assert.Equal("DB_PASSWORD=***\r\nDB_USER=app\n  api_key: \"***\"\nPROXY=http://bob:***@proxy:8080/\nREF=${DB_PASSWORD}\n", Redactor.ForFile(".env", text));
            Assert.Equal("<add key=\"Password\" value=\"***\"/><ConnectionPassword>***</ConnectionPassword><Name>n</Name>", Redactor.ForFile("app.config", xml));
        }

        [Fact]
        public void RedactorKeyNamesSecretByWholePartsNotByDataKeyNames()
        {
            Assert.True(Redactor.IsSensitiveKey("auth_mode"));
            Assert.True(Redactor.IsSensitiveKey("sshkey"));
            Assert.True(Redactor.IsSensitiveKey("primarykeypassword"));
            Assert.False(Redactor.IsSensitiveKey("author"));
            Assert.False(Redactor.IsSensitiveKey("Primary_Key"));
            Assert.Equal("join SWMTKN-*** now", Redactor.MaskSwarmTokens("join SWMTKN-1-abc-def now"));
        }

        [Fact]
        public void GsVersionComparesNumericallyAndReadsTags()
        {
            Assert.True(GsVersion.Parse("2.10.0.0") > GsVersion.Parse("2.9.19.0"));
            Assert.Equal(new GsVersion(2, 3, 0, 0), GsVersion.FromTag("2.3.0.0-win-nanoserver-ltsc2022"));
            Assert.Null(GsVersion.FromTag("latest"));
            Assert.Equal(new GsVersion(1, 0, 22, 0), GsVersion.Leading("1.0.22.0.abc1234"));
            GsVersion v;
            Assert.False(GsVersion.TryParse("2.3.0", out v));
            Assert.True(GsVersion.TryParse("2.3.0", out v, true));
            Assert.Throws<FormatException>(() => GsVersion.Parse("2.3.0.1-rc"));
            int c;
            Assert.True(GsVersion.TryCompareLoose("2.4-x", "2.3.9.9", out c));
            Assert.Equal(1, c);
        }

        [Fact]
        public void ComposeRetagRewritesToTheLoadedBuildOfThisHost()
        {
            string compose = "services:\n  hub:\n    image: \"reg:5000/hub:2.3.0.0-ltsc2019\"\n  db:\n    image: postgres:16\n";
            var loaded = new[] { "reg:5000/hub:2.3.0.1-ltsc2019", "reg:5000/hub:2.3.0.1-ltsc2022" };
            RetagResult r = ComposeRetag.Rewrite(compose, loaded, 20348);
            Assert.Contains("image: \"reg:5000/hub:2.3.0.1-ltsc2019\"", r.Content);
            Assert.Equal(new[] { "postgres:16" }, r.Unmatched);
            // No variant in the tag: the host's build decides, and the loaded ref itself never moves.
            Assert.Equal("a:1-ltsc2019", ComposeRetag.Choose(new[] { "a:1-ltsc2022", "a:1-ltsc2019" }, "a:1", 17763));
            Assert.Equal("a:1-ltsc2022", ComposeRetag.Choose(new[] { "a:1-ltsc2022", "a:1-ltsc2019" }, "a:1", 0));
            Assert.Equal("a:1", ComposeRetag.Choose(new[] { "a:2", "a:1" }, "a:1", 0));
            string repo, tag;
            ComposeRetag.Split("host:5000/app", out repo, out tag);
            Assert.Equal("", tag);
        }

        [Fact]
        public void ZipUtilOverwritesAndRefusesEntriesOutsideTheTarget()
        {
            string dest = Path.Combine(_dir, "out");
            Directory.CreateDirectory(Path.Combine(dest, "bin"));
            File.WriteAllText(Path.Combine(dest, "bin", "a.txt"), "old");
            string zip = Zip("good.zip", "bin/a.txt", "new");
            ZipUtil.ExtractOverwrite(zip, dest);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "bin", "a.txt")));
            Assert.Throws<InvalidDataException>(() => ZipUtil.ExtractOverwrite(Zip("bad.zip", "../out2/x.txt", "x"), dest));
            Assert.False(File.Exists(Path.Combine(_dir, "out2", "x.txt")));
        }

        [Fact]
        public void UpdatePinBecomesTheUpdateTarget()
        {
            UpdateArgs a = UpdateArgsParser.Parse(new[] { "--pin", " core-hub = 2.2.11.12 " });
            Assert.Equal("", a.Error);
            Assert.Equal("core-hub", a.Options.Target.Service);
            Assert.Equal("2.2.11.12", a.Options.Target.Version);
            Assert.True(a.Options.Target.Pin);
            Assert.Null(UpdateArgsParser.Parse(new[] { "--pin", "core-hub=" }).Options.Target);
        }

        // ---- the offline package: TarReader, HashingReadStream and Json through OfflinePackage ----

        static readonly string LongImage = "images/" + new string('i', 110) + ".tar";

        [Fact]
        public void OfflinePackageVerifiesItsFilesAndStagesCompose()
        {
            byte[] image = Encoding.ASCII.GetBytes("image bytes"), compose = Encoding.ASCII.GetBytes("compose exe");
            string pkg = Package("ok.tar.gz", Manifest(image, compose), image, compose);
            OfflinePackage p = OfflinePackage.Open(pkg);
            Assert.Equal(2, p.FormatVersion);
            VerifyResult r = p.Verify(Path.Combine(_dir, "stage"), 20348, null, null, null);
            Assert.Equal(LongImage, r.Images.Single().Path); // a GNU long name, read through TarReader
            Assert.Equal("compose exe", File.ReadAllText(r.ComposeExe));
        }

        [Fact]
        public void OfflinePackageRefusesAManifestThatIsNoObject()
        {
            byte[] image = Encoding.ASCII.GetBytes("image bytes"), compose = Encoding.ASCII.GetBytes("compose exe");
            string arr = Package("arr.tar.gz", "[1]", image, compose);
            var ex = Assert.Throws<OfflineException>(() => OfflinePackage.Open(arr));
            Assert.Equal("manifest.json is not a JSON object.", ex.Message);
        }

        [Fact]
        public void WebUpdateHttpAnswersStatusZeroAndAnErrorWhenNothingListens()
        {
            HttpReply r = new WebUpdateHttp().Get("http://localhost:" + StandIn.FreePort() + "/version");
            Assert.Equal(0, r.Status);
            Assert.NotEqual("", r.Error);
        }

        [Fact]
        public void WindowsHelpersEndInTheirCallersHandlingWhenTheyCannotCheck()
        {
            string f = Path.Combine(_dir, "setup.msi");
            File.WriteAllText(f, "not an msi");
            SignatureFacts s = WinTrust.Verify(f);
            Assert.False(s.Valid);
            Assert.NotEqual("", s.Status);
            Assert.Null(MsiDatabase.ProductVersion(f));
            Assert.Null(Tasks.Query("GarsaniaInstallerResume"));
            Assert.False(Session.LoggedOn("S-1-5-21-1-2-3-1001"));
        }

        [Fact]
        public void TaskXmlsNameTheAccountOrTheAdministratorsAndRunHourly()
        {
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            XDocument user = XDocument.Parse(Tasks.UserLaunchXml(@"C:\G\garsania-launch.exe", "--user-launch", @"DOM\ann"));
            Assert.Equal(@"DOM\ann", user.Descendants(ns + "Principal").Single().Element(ns + "UserId").Value);
            Assert.Equal("InteractiveToken", user.Descendants(ns + "LogonType").Single().Value);
            Assert.Equal(@"DOM\ann", user.Descendants(ns + "LogonTrigger").Single().Element(ns + "UserId").Value);
            XDocument any = XDocument.Parse(Tasks.UserLaunchXml(@"C:\G\garsania-launch.exe", "", ""));
            Assert.Equal("S-1-5-32-544", any.Descendants(ns + "GroupId").Single().Value);
            Assert.Null(any.Descendants(ns + "LogonTrigger").Single().Element(ns + "UserId"));

            // garsania-setup disk-check-task: the task is first due five minutes later and runs garsania.com.
            string xml = null;
            Assert.True(DiskCheckTask.Install("/opt/g", null, x => { xml = x; return 0; }, new DateTime(2026, 3, 1, 14, 2, 0)));
            XDocument disk = XDocument.Parse(xml);
            Assert.EndsWith("garsania.com", disk.Descendants(ns + "Command").Single().Value);
            Assert.Equal("2026-03-01T14:07:00", disk.Descendants(ns + "StartBoundary").Single().Value);
            Assert.Equal("PT1H", disk.Descendants(ns + "Interval").Single().Value);
            Assert.Equal("disk-check", disk.Descendants(ns + "Arguments").Single().Value);
        }

        // ---- helpers ----

        string Zip(string name, string entry, string content)
        {
            string path = Path.Combine(_dir, name);
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write(content);
            return path;
        }

        static string Manifest(byte[] image, byte[] compose)
        {
            return Json.Serialize(new JObj
            {
                ["formatVersion"] = 2L,
                ["platform"] = "windows-amd64",
                ["files"] = new List<object>
                {
                    new JObj { ["path"] = LongImage, ["kind"] = "image", ["size"] = (long)image.Length, ["sha256"] = TestPackage.Sha(image) },
                    new JObj { ["path"] = "bin/docker-compose.exe", ["kind"] = "compose", ["size"] = (long)compose.Length, ["sha256"] = TestPackage.Sha(compose) },
                }
            }, false);
        }

        string Package(string name, string manifest, byte[] image, byte[] compose)
        {
            return TestPackage.Write(Path.Combine(_dir, name), ("./manifest.json", Encoding.UTF8.GetBytes(manifest)), (LongImage, image), ("bin/docker-compose.exe", compose));
        }
    }
}
