/*
 * Runs SelfUpdateCli.Run through a SelfUpdateContext whose TestEnv keeps real files under a temp
 * folder. TestEnv records downloads, spawned helpers and msiexec calls, and answers policy,
 * registry and process questions from its fields. Catalog gives every request the same fixed
 * status, body and error, and counts the calls. Offer makes the catalog advertise a version with
 * the size and hash of the Msi bytes. WritePlan lays out the plan and MSI that the install step
 * leaves for --apply. Tests then check exit codes, the printed text and last-result.json.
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
    public class SelfUpdateTests : IDisposable
    {
        /// <summary>
        /// The hash is computed once from the same bytes TestEnv.Download writes, so offers and
        /// plans match any downloaded file.
        /// </summary>
        static readonly byte[] Msi = Encoding.ASCII.GetBytes("the 15.1.2 setup wizard");
        static readonly string MsiSha = TestPackage.Sha(Msi);

        readonly TestEnv _env = new TestEnv();
        readonly Catalog _http = new Catalog();
        /// <summary>
        /// Both writers keep text across Run calls within a test, so Contains checks see all
        /// earlier output.
        /// </summary>
        readonly StringWriter _out = new StringWriter(), _err = new StringWriter();

        public void Dispose() { try { Directory.Delete(_env.Dir, true); } catch { } }

        int Run(params string[] args)
        {
            // ReadLine always answers "no", so any prompt is declined.
            var ctx = new SelfUpdateContext { Env = _env, Http = _http, Out = _out, Err = _err, ReadLine = () => "no",
                Log = new Logger(Path.Combine(_env.Dir, "self-update.log"), "iso") };
            return SelfUpdateCli.Run(args, ctx);
        }

        /// <summary>
        /// Sets status 200 and a body advertising the version with Msi's hash and length.
        /// </summary>
        void Offer(string version)
        {
            _http.Status = 200;
            _http.Body = "{\"latestVersionGA\":\"" + version + "\",\"latestVersionGASha256\":\"" + MsiSha + "\",\"latestVersionGASizeBytes\":" + Msi.Length + "}";
        }

        [Fact]
        public void HelpPrintsTheUsageAndABadOptionExits316()
        {
            // --help is handled despite the unknown option and exits 0.
            Assert.Equal(0, Run("--help", "--bogus"));
            Assert.Contains("--verify-file <msi>", _out.ToString());
            // --apply without a plan path exits 316 and reports GS-SUP-016.
            Assert.Equal(316, Run("--apply"));
            Assert.Contains("GS-SUP-016", _err.ToString());
        }

        [Fact]
        public void CheckExits4OnlyForANewerOffer()
        {
            Offer("15.1.2");
            // The current version is 15.1.1, so 15.1.2 is newer and gives 4. An equal version
            // gives 0.
            Assert.Equal(4, Run("--check"));
            Assert.Contains("Available: 15.1.2", _out.ToString());
            Offer("15.1.1");
            Assert.Equal(0, Run("--check"));
            Assert.Contains("Latest: 15.1.1. Garsania Control 15.1.1 is up to date.", _out.ToString());
            Offer("15.0.9");
            // An older offer with --quiet exits 0 and records runOutcome "up-to-date".
            Assert.Equal(0, Run("--check", "--quiet"));
            Assert.Equal("up-to-date", Json.ParseObject(File.ReadAllText(Path.Combine(_env.Root, "last-result.json"))).Str("runOutcome"));
        }

        [Fact]
        public void MaintenanceAnswerChangesNothingButAnUnreachableCatalogFails303()
        {
            // A 503 carrying MAINTENANCE_MODE prints the message and exits 0 without downloading.
            _http.Status = 503;
            _http.Body = "{\"code\":\"MAINTENANCE_MODE\",\"message\":\"Back at noon.\"}";
            Assert.Equal(0, Run("-y"));
            Assert.Contains("Back at noon.", _out.ToString());
            Assert.Empty(_env.Downloads);
            // Status 0 with an error text means the catalog could not be reached, which gives 303
            // with the error printed.
            _http.Status = 0; _http.Error = "connection refused";
            Assert.Equal(303, Run("--check"));
            Assert.Contains("connection refused", _err.ToString());
        }

        [Fact]
        public void InstallDownloadsVerifiesAndHandsTheWrittenPlanToTheHelper()
        {
            Offer("15.1.2");
            _env.ValidSignature();
            Assert.Equal(0, Run("-y"));
            Assert.Equal(SelfUpdateConst.MsiUrl, _env.Downloads.Single());
            string plan = Path.Combine(_env.Root, "plan-15.1.2.json");
            // The helper is spawned with the plan path it must apply; ParentPid is TestEnv's
            // CurrentPid, 4242.
            Assert.Equal("self-update --apply " + plan, _env.Spawned);
            SelfUpdatePlan p = SelfUpdatePlan.Parse(File.ReadAllText(plan));
            Assert.Equal(Path.Combine(_env.Root, "15.1.2", "garsania-windows-setup-wizard.msi"), p.MsiPath);
            Assert.Equal(4242, p.ParentPid);
            Assert.Contains("installed in the background", _out.ToString());
        }

        [Fact]
        public void ApplyRunsMsiexecOnTheReverifiedFileAndRecordsTheResult()
        {
            string plan = WritePlan();
            Assert.Equal(0, Run("--apply", plan));
            // msiexec gets the self-update property and the exe folder as a quoted INSTALLFOLDER.
            Assert.Contains("GARSANIA_SELFUPDATE=1", _env.MsiArgs.Single());
            Assert.Contains("INSTALLFOLDER=\"" + _env.ExeFolder + "\"", _env.MsiArgs.Single());
            JObj res = Json.ParseObject(File.ReadAllText(Path.Combine(_env.Root, "last-result.json")));
            Assert.True(res.Bool("ok"));
            Assert.Equal("15.1.2", res.Str("to"));
        }

        [Fact]
        public void ApplySkipsACurrentInstallRetriesABusyOneAndRefusesAPlanOutsideTheRoot()
        {
            string plan = WritePlan();
            // The installed version already matches the plan, so msiexec never runs and the result
            // is 0.
            _env.Installed = "15.1.2.0";
            Assert.Equal(0, Run("--apply", plan));
            Assert.Empty(_env.MsiArgs);
            _env.Installed = null;
            // 1618 is the exit Windows Installer gives while another installation is in progress.
            // It is retried until three runs have been made, then the command exits 312 and
            // records GS-SUP-012.
            _env.MsiExit = 1618;
            Assert.Equal(312, Run("--apply", plan));
            Assert.Equal(3, _env.MsiArgs.Count);
            Assert.Equal("GS-SUP-012", Json.ParseObject(File.ReadAllText(Path.Combine(_env.Root, "last-result.json"))).Str("code"));

            string outside = Path.Combine(_env.Dir, "evil.msi");
            File.WriteAllBytes(outside, Msi);
            SelfUpdatePlan p = SelfUpdatePlan.Parse(File.ReadAllText(plan));
            // The plan is rewritten to name an MSI outside Root. The run gives 316 and makes no
            // msiexec call, since the count stays at 3.
            p.MsiPath = outside;
            File.WriteAllText(plan, Json.Serialize(p.ToJson(), true));
            Assert.Equal(316, Run("--apply", plan));
            Assert.Equal(3, _env.MsiArgs.Count);
        }

        [Fact]
        public void VerifyFileFailsOnTheFirstWrongCheck()
        {
            string f = Path.Combine(_env.Dir, "setup.msi");
            File.WriteAllBytes(f, Msi);
            // A size one byte too large fails the size check with 306 and says nothing was
            // installed. A wrong hash gives 307.
            Assert.Equal(306, Run("--verify-file", f, "--expect-size", (Msi.Length + 1).ToString()));
            Assert.Contains("FAIL  size", _out.ToString());
            Assert.Contains("Nothing was installed.", _out.ToString());
            Assert.Equal(307, Run("--verify-file", f, "--expect-sha256", new string('a', 64)));
        }

        [Fact]
        public void NothingPassesWithoutARealSignature()
        {
            // The test machine's own Authenticode check (WinTrust) decides, not the test.
            string f = Path.Combine(_env.Dir, "setup.msi");
            File.WriteAllBytes(f, Msi);
            // Size and hash are right, but Sig was never set, so WinTrust checks the plain text
            // file and the result is 308.
            Assert.Equal(308, Run("--verify-file", f, "--expect-size", Msi.Length.ToString(), "--expect-sha256", MsiSha));
            Assert.Contains("FAIL  authenticode  NOT valid", _out.ToString());
            Offer("15.1.2");
            Assert.Equal(308, Run("-y"));
            Assert.Null(_env.Spawned);
            // A full run also stops at 308, spawns nothing and leaves no MSI at the version path.
            Assert.False(File.Exists(Path.Combine(_env.Root, "15.1.2", "garsania-windows-setup-wizard.msi")));
        }

        [Fact]
        public void PolicyStopsEveryRunAndTheSettingOnlyTheAutomaticOnes()
        {
            Offer("15.1.2");
            _env.Policy = true;
            // The policy stops the run with 301 before any catalog request.
            Assert.Equal(301, Run("-y"));
            Assert.Equal(0, _http.Calls);
            _env.Policy = false; _env.Auto = false;
            // With automatic updates off, a quiet check contacts nothing and records
            // "off-by-setting". A check without --quiet still reaches the catalog and gives 4.
            Assert.Equal(0, Run("--check", "--quiet"));
            Assert.Equal(0, _http.Calls);
            Assert.Equal("off-by-setting", Json.ParseObject(File.ReadAllText(Path.Combine(_env.Root, "last-result.json"))).Str("runOutcome"));
            Assert.Equal(4, Run("--check"));
            Assert.Equal(1, _http.Calls);
            // PolicyDisables accepts the number 1 and the string " 1 " after trimming, but not
            // "01" or 2.
            Assert.True(SelfUpdateGate.PolicyDisables(1) && SelfUpdateGate.PolicyDisables(" 1 "));
            Assert.False(SelfUpdateGate.PolicyDisables("01") || SelfUpdateGate.PolicyDisables(2));
        }

        [Fact]
        public void GuardsRefuseBeforeAnyDownload()
        {
            Offer("15.1.2");
            _env.Registered = @"C:\Other";
            // A different registered folder gives 302. The exe folder with a trailing backslash
            // passes this guard and reaches the next one.
            Assert.Equal(302, Run("-y"));
            _env.Registered = _env.ExeFolder + "\\";
            _env.Pending = "status.json says the Garsania setup is InProgress";
            // A pending install gives 315, another control process gives 314, and none of the
            // three cases downloads.
            Assert.Equal(315, Run("-y"));
            _env.Pending = null;
            _env.Others.Add("garsania.exe (pid 7)");
            Assert.Equal(314, Run("-y"));
            Assert.Empty(_env.Downloads);
        }

        [Fact]
        public void InstallPendingIgnoresSettledAndStaleStatus()
        {
            DateTime now = new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc);
            // Builds a status object from result, retryPending and updatedUtc and asks
            // InstallPending about it at a fixed now.
            Func<string, bool, string, string> pending = (result, retry, updated) =>
                SelfUpdateGuards.InstallPending(new JObj { ["result"] = result, ["retryPending"] = retry, ["updatedUtc"] = updated }, now);
            // PendingReboot a day old and a Failed status with a retry pending, even with an
            // unreadable time, both count as pending.
            Assert.NotNull(pending("PendingReboot", false, "2026-05-19T12:00:00Z"));
            Assert.NotNull(pending("Failed", true, "garbage"));
            Assert.Null(pending("Failed", false, "2026-05-19T12:00:00Z"));
            // Failed without retry counts as settled, and InProgress fifteen days old counts as
            // stale; both give null.
            Assert.Null(pending("InProgress", false, "2026-05-05T12:00:00Z"));
        }

        /// <summary>
        /// Sets a valid signature, writes the MSI under Root\15.1.2 and writes a plan naming it, as
        /// the install step would before --apply.
        /// </summary>
        string WritePlan()
        {
            _env.ValidSignature();
            string msi = Path.Combine(_env.Root, "15.1.2", "garsania-windows-setup-wizard.msi");
            Directory.CreateDirectory(Path.GetDirectoryName(msi));
            File.WriteAllBytes(msi, Msi);
            var plan = new SelfUpdatePlan { Version = "15.1.2", Sha256 = MsiSha, SizeBytes = Msi.Length, MsiPath = msi, InstallFolder = _env.ExeFolder, FromVersion = "15.1.1" };
            string path = Path.Combine(_env.Root, "plan-15.1.2.json");
            File.WriteAllText(path, Json.Serialize(plan.ToJson(), true));
            return path;
        }

        sealed class Catalog : IUpdateHttp
        {
            public int Status = 200, Calls;
            public string Body = "", Error = "";
            public HttpReply Get(string url) { Calls++; return new HttpReply { Status = Status, Body = Body, Error = Error }; }
        }

        /// <summary>The machine of a test: real files under a temp folder; policy, registry, processes and msiexec are fields.</summary>
        sealed class TestEnv : ISelfUpdateEnv
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "gs-su-" + Path.GetRandomFileName());
            public bool Policy, Auto = true;
            public string Registered, Pending, Installed, Spawned;
            public int MsiExit;
            public SignatureFacts Sig;
            public string MsiVersion;
            public readonly List<string> Others = new List<string>(), Downloads = new List<string>(), MsiArgs = new List<string>();

            /// <summary>
            /// Registered starts equal to ExeFolder, so the folder guard passes unless a test
            /// changes it.
            /// </summary>
            public TestEnv() { Directory.CreateDirectory(Dir); Registered = ExeFolder; }
            public void ValidSignature()
            {
                Sig = new SignatureFacts { Valid = true, Status = "signed and trusted", Subject = "CN=CALVEBEX GmbH, O=CALVEBEX GmbH" };
                MsiVersion = "15.1.2.0";
            }

            public string CurrentVersion { get { return "15.1.1"; } }
            public string ExeFolder { get { return Path.Combine(Dir, "app"); } }
            public int CurrentPid { get { return 4242; } }
            /// <summary>
            /// Now and CurrentPid are fixed, so time checks and the plan's ParentPid are
            /// predictable.
            /// </summary>
            public DateTime Now { get { return new DateTime(2026, 5, 20, 12, 0, 0); } }
            public string Root { get { return Path.Combine(Dir, "self-update"); } }
            public bool PolicyDisabled() { return Policy; }
            public bool AutoUpdateEnabled() { return Auto; }
            public string RegisteredInstallFolder() { return Registered; }
            public string InstalledVersionOn(string installFolder) { return Installed; }
            public string InstallPending() { return Pending; }
            /// <summary>
            /// Uses the real UpdateLock, so locking behaves as it would on a machine.
            /// </summary>
            public IDisposable TryLock(string path) { return UpdateLock.TryAcquire(path); }
            public void EnsureSecureFolder(string dir) { Directory.CreateDirectory(dir); }
            public List<string> OtherControlProcesses() { return Others; }
            /// <summary>
            /// Process waits return at once and Sleep does not wait, so retries run without delay.
            /// </summary>
            public bool WaitProcessExit(int pid, int timeoutMs) { return true; }
            public void Sleep(int ms) { }
            /// <summary>
            /// Records the URL and writes the Msi bytes whatever the URL is, ignoring maxBytes. It
            /// returns null, which the install test shows is taken as a successful download.
            /// </summary>
            public string Download(string url, string dest, long maxBytes) { Downloads.Add(url); File.WriteAllBytes(dest, Msi); return null; }
            public bool FileExists(string path) { return File.Exists(path); }
            public long FileSize(string path) { return new FileInfo(path).Length; }
            public string Sha256(string path) { return TestPackage.Sha(File.ReadAllBytes(path)); }
            public void DeleteFile(string path) { File.Delete(path); }
            public void MoveFile(string from, string to) { File.Move(from, to); }
            public void WriteText(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
            public string ReadText(string path) { return File.ReadAllText(path); }
            public List<string> ListDirs(string dir) { return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).ToList() : new List<string>(); }
            public List<KeyValuePair<string, DateTime>> ListFiles(string dir)
            {
                return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(f => new KeyValuePair<string, DateTime>(f, File.GetLastWriteTimeUtc(f))).ToList() : new List<KeyValuePair<string, DateTime>>();
            }
            public void CreateDir(string dir) { Directory.CreateDirectory(dir); }
            public void DeleteDir(string dir) { Directory.Delete(dir, true); }
            public IDisposable HoldFile(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
            /// <summary>
            /// Falls back to the real WinTrust check and MSI database read when no values were set.
            /// </summary>
            public SignatureFacts Signature(string path) { return Sig ?? WinTrust.Verify(path); }
            public string MsiProductVersion(string path) { return MsiVersion ?? MsiDatabase.ProductVersion(path); }
            /// <summary>
            /// Creates the folder and returns a helper path without copying anything.
            /// </summary>
            public string CopyHelper(string helperDir) { Directory.CreateDirectory(helperDir); return Path.Combine(helperDir, "garsania.com"); }
            public void SpawnDetached(string exe, string arguments, string workDir) { Spawned = arguments; }
            /// <summary>
            /// Records the arguments and returns MsiExit, which is 0 unless a test sets it.
            /// </summary>
            public int RunMsiexec(string arguments, int timeoutMs) { MsiArgs.Add(arguments); return MsiExit; }
            public void Relaunch(string exe, string workDir) { }
        }
    }
}
