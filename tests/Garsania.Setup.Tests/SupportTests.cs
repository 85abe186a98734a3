/*
 * Tests the support bundle and its upload in process, without servers: HttpTransport.Current and
 * HttpTransport.Ftp are replaced by in-memory fakes, and Dispose sets both back to null. Run calls
 * SupportCli.RunConsole with its own writers and a callback that empties the machine's installer
 * folders. The callback also points upload URLs at test hosts, turns off the system proxy and
 * allows one attempt without delays. Each test then applies its own changes through the same
 * callback. The install fixture holds secrets in three formats, so redaction can be checked by
 * file kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because they change
    /// the static transports.
    /// </summary>
    [Collection("Globals")]
    public class SupportTests : IDisposable
    {
        const string Voucher = "GSV-0123-4567-89AB";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "gs-support-" + Path.GetRandomFileName());
        readonly string _inst, _out;
        string _stdout = "", _stderr = "";

        public SupportTests()
        {
            _inst = Path.Combine(_dir, "inst");
            _out = Path.Combine(_dir, "out");
            Directory.CreateDirectory(Path.Combine(_inst, "logs"));
            // The same kind of secret appears in compose, .env and XML form, plus a token line in
            // an install log, so each redaction rule shows in the bundle.
            File.WriteAllText(Path.Combine(_inst, "docker-compose.yml"), "services:\n  hub:\n    image: hub:1\n    environment:\n      - \"DB_PASSWORD=hunter2\"\n");
            File.WriteAllText(Path.Combine(_inst, ".env"), "DB_PASSWORD=s3cr3t\nHTTP_PORT=80\n");
            File.WriteAllText(Path.Combine(_inst, "settings.xml"), "<settings><add key=\"Password\" value=\"xmlsecret\"/></settings>\n");
            File.WriteAllText(Path.Combine(_inst, "logs", "app.log"), "token=plain-in-log\n");
        }

        public void Dispose()
        {
            HttpTransport.Current = null;
            HttpTransport.Ftp = null;
            try { Directory.Delete(_dir, true); } catch { }
        }

        // The machine's own installer folders stay out; uploads try once, without waiting.
        int Run(Action<SupportRequest> more, params string[] args)
        {
            var o = new StringWriter();
            var e = new StringWriter();
            // The callback runs on the request before anything is collected or sent, so its
            // overrides take effect for the whole run.
            int rc = SupportCli.RunConsole(args.Concat(new[] { "--install-dir", _inst, "--out", _out }).ToArray(), o, e, r =>
            {
                r.Bundle.InstallerDirs = new List<KeyValuePair<string, string>>();
                r.Bundle.InstallerFiles = new List<string>();
                r.Bundle.SelfUpdateDir = Path.Combine(_dir, "no-self-update");
                r.Upload.PortalBaseUrl = "https://portal.test";
                r.Upload.WebDavBaseUrl = "https://dav.test";
                r.Upload.FtpBaseUrl = "ftp://ftp.test/";
                r.Upload.UseSystemProxy = false;
                r.Upload.Attempts = 1;
                r.Upload.RetryDelaysMs = new int[0];
                if (more != null) more(r);
            }, CancellationToken.None);
            _stdout = o.ToString();
            _stderr = e.ToString();
            return rc;
        }

        string[] Bundles()
        {
            // Only files matching the bundle name pattern count, sorted by name, which orders them
            // by the timestamp in the name; a missing output folder gives an empty array.
            return Directory.Exists(_out) ? Directory.GetFiles(_out, "garsania-support-*.zip").Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        static string Entry(ZipArchive z, string name)
        {
            // GetEntry returns null for a missing name, so a missing entry fails the test with a
            // NullReferenceException.
            using (var r = new StreamReader(z.GetEntry(name).Open())) return r.ReadToEnd();
        }

        [Fact]
        public void LocalBundleHoldsTheFilesRedactedByKindAndKeepsTheNewestThree()
        {
            string oldLog = Path.Combine(_inst, "logs", "old.log");
            File.WriteAllText(oldLog, "old\n");
            // Ten days old, it falls outside the "--days 2" window and must not be bundled.
            File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-10));
            string instLogs = Path.Combine(_dir, "installer-logs");
            Directory.CreateDirectory(instLogs);
            File.WriteAllText(Path.Combine(instLogs, "setup.log"), "token=abc123\n");
            Directory.CreateDirectory(_out);
            // Three older bundles plus the new one make four; keeping three drops the oldest. The
            // second-oldest therefore sorts first, and the new bundle sorts last at index 2.
            foreach (string d in new[] { "20200101", "20200102", "20200103" })
                File.WriteAllText(Path.Combine(_out, "garsania-support-" + d + "-000000.zip"), "old bundle");

            int rc = Run(r => r.Bundle.InstallerDirs.Add(new KeyValuePair<string, string>("setup-logs", instLogs)),
                "--local-only", "--days", "2", "--max-mb", "5", "--tail", "10");

            Assert.True(rc == 0, _stderr);
            Assert.Contains("Support bundle saved", _stdout);
            string[] kept = Bundles();
            Assert.Equal(3, kept.Length);
            Assert.Equal("garsania-support-20200102-000000.zip", kept[0]);
            using (ZipArchive z = ZipFile.OpenRead(Path.Combine(_out, kept[2])))
            {
                var names = z.Entries.Select(x => x.FullName).ToList();
                foreach (string n in new[] { "bundle-manifest.json", "system/system-info.txt", "install/logs/app.log",
                    "installer/setup-logs/setup.log", "config/docker-compose.yml", "config/.env", "config/settings.xml" })
                    Assert.Contains(n, names);
                Assert.DoesNotContain("install/logs/old.log", names);
                // Config files and installer logs are redacted, while the app log under the
                // install folder keeps its token line unchanged.
                Assert.Equal("DB_PASSWORD=***\nHTTP_PORT=80\n", Entry(z, "config/.env"));
                Assert.Contains("- \"DB_PASSWORD=***\"", Entry(z, "config/docker-compose.yml"));
                Assert.Contains("value=\"***\"", Entry(z, "config/settings.xml"));
                Assert.Equal("token=***\n", Entry(z, "installer/setup-logs/setup.log"));
                Assert.Equal("token=plain-in-log\n", Entry(z, "install/logs/app.log"));
            }
        }

        [Fact]
        public void MalformedVoucherIsRefusedBeforeAnythingIsCollected()
        {
            // Only three of the four groups: the run exits with 241 and writes no bundle.
            int rc = Run(null, "--voucher", "GSV-0123-4567");
            Assert.Equal(241, rc);
            Assert.Contains("GS-LOG-015 VOUCHER_INVALID", _stderr);
            Assert.Empty(Bundles());
        }

        [Fact]
        public void VoucherIsNormalizedFromNoiseAndFormattedWhileTyped()
        {
            // Accepted forms are lower case with spaces, no prefix, en dashes in place of hyphens,
            // and a repeated prefix with surrounding spaces.
            foreach (string v in new[] { "gsv 0123 4567 89ab", "0123-4567-89AB", "GSV\u20130123\u20134567\u201389AB", " GSV-GSV-0123-4567-89AB " })
            {
                string n, error;
                Assert.True(SupportVoucher.Normalize(v, out n, out error), v + ": " + error);
                Assert.Equal(Voucher, n);
            }
            // Rejected forms are empty input, a bare prefix, a short last group, an extra group
            // and a punctuation mark. Each error shows the expected pattern.
            foreach (string v in new[] { "", "GSV-", "GSV-0123-4567-89A", "GSV-0123-4567-89AB-C", "GSV-0123-4567-89A!" })
            {
                string n, error;
                Assert.False(SupportVoucher.Normalize(v, out n, out error), v);
                Assert.Contains("GSV-XXXX-XXXX-XXXX", error);
            }
            // Typing upper-cases the text and collapses a repeated prefix. Settle inserts a hyphen
            // after every four characters. LiveProblem accepts an incomplete prefix of a valid
            // voucher but flags a bad character or an extra group.
            Assert.Equal("GSV-012345", SupportVoucher.Typing("gsv-0123 45"));
            Assert.Equal(Voucher, SupportVoucher.Typing("GSV-GSV-0123-4567-89AB"));
            Assert.Equal("GSV-0123-45", SupportVoucher.Settle("gsv 012345"));
            Assert.Equal("GS", SupportVoucher.Settle("gs"));
            Assert.Null(SupportVoucher.LiveProblem("GSV-0123-4"));
            Assert.NotNull(SupportVoucher.LiveProblem("GSV-0123-4$"));
            Assert.NotNull(SupportVoucher.LiveProblem("GSV-0123-4567-89AB-C"));
        }

        /// <summary>The support portal, answering each call from a table; storage PUTs are counted.</summary>
        sealed class Portal : IHttpTransport
        {
            public readonly Func<HttpTransportRequest, int> Status;
            public long Stored;
            public Portal(Func<HttpTransportRequest, int> status) { Status = status; }

            /// <summary>
            /// The request body is read to its end before the status table is asked, so every
            /// upload is fully consumed even when it is refused.
            /// </summary>
            public HttpTransportResponse Send(HttpTransportRequest r)
            {
                long n = 0;
                if (r.Body != null) { var ms = new MemoryStream(); r.Body.CopyTo(ms); n = ms.Length; }
                int status = Status(r);
                string path = new Uri(r.Url).AbsolutePath, body = "{}";
                // The check call yields the ticket key, creating an upload yields one single-part
                // storage URL, and complete reports the bytes counted so far. Any other successful
                // PUT adds its body length to Stored.
                if (status == 200 && path.EndsWith("/check")) body = "{\"ticketKey\":\"GSSD-1234\"}";
                else if (status == 200 && path == "/support/log-uploads") body = "{\"id\":\"u1\",\"single\":{\"url\":\"https://store.test/u1\"}}";
                else if (status == 200 && path.EndsWith("/complete")) body = "{\"verified\":true,\"size\":" + Stored + "}";
                else if (status == 200 && r.Method == "PUT") Stored += n;
                // A HEAD answer reports Stored as its length, which lets a size check match what
                // was uploaded; every other answer reports -1.
                var resp = new HttpTransportResponse { Status = status, ContentLength = r.Method == "HEAD" ? Stored : -1,
                    Body = new MemoryStream(Encoding.UTF8.GetBytes(body)) };
                // Every answer carries a 600-second Retry-After, so a client that waited for it
                // would stall the test.
                resp.Headers["Retry-After"] = "600";
                return resp;
            }
        }

        [Fact]
        public void VoucherUploadLandsInTheTicketAndDeletesTheLocalCopy()
        {
            // Every call succeeds, so the upload completes and "--delete-after-upload" removes the
            // local bundle.
            var portal = new Portal(r => 200);
            HttpTransport.Current = portal;
            int rc = Run(null, "--voucher", "gsv 0123 4567 89ab", "--delete-after-upload");
            Assert.True(rc == 0, _stderr);
            Assert.Contains("ticket GSSD-1234", _stdout);
            Assert.Contains("(deleted after the upload)", _stdout);
            Assert.True(portal.Stored > 0);
            Assert.Empty(Bundles());
        }

        [Fact]
        public void PortalAnswersMapToTheirExitCodes()
        {
            // Each case gives a path suffix, the status answered there, the expected exit code and
            // whether the bundle is kept. -1 throws a network failure instead of answering.
            var cases = new[]
            {
                Tuple.Create("/check", 401, 241, false),
                Tuple.Create("/check", 410, 242, false),
                Tuple.Create("/check", 429, 244, false),
                Tuple.Create("/check", 503, 240, true),
                Tuple.Create("/check", -1, 239, true),
                Tuple.Create("/support/log-uploads", 413, 243, true),
            };
            foreach (var c in cases)
            {
                // Cleared before each case so Bundles counts only this case's output.
                if (Directory.Exists(_out)) Directory.Delete(_out, true);
                HttpTransport.Current = new Portal(r =>
                {
                    // Every path other than the one under test answers 200, so only one call fails
                    // per case.
                    if (!new Uri(r.Url).AbsolutePath.EndsWith(c.Item1)) return 200;
                    if (c.Item2 < 0) throw new HttpTransportException(HttpFailureKind.Network, "connection refused");
                    return c.Item2;
                });
                int rc = Run(null, "--voucher", Voucher);
                Assert.True(c.Item3 == rc, c.Item1 + " " + c.Item2 + " gave " + rc + ": " + _stderr);
                // A refused voucher stops before collecting; any other failure keeps the bundle.
                Assert.Equal(c.Item4, Bundles().Length == 1);
            }
        }

        sealed class Ftp : IFtpTransport
        {
            /// <summary>
            /// Store checks that the FTP user is the ticket key from the check answer and records
            /// the byte count; Size returns that count, so the size check after the upload matches.
            /// </summary>
            public long Stored;
            public void List(string host, int port, string user, string password, string path, int timeoutMs, CancellationToken ct) { }
            public void Store(string host, int port, string user, string password, string path, Stream data, long length, int timeoutMs, CancellationToken ct)
            {
                Assert.Equal("GSSD-1234", user);
                var ms = new MemoryStream(); data.CopyTo(ms); Stored = ms.Length;
            }
            public long Size(string host, int port, string user, string password, string path, int timeoutMs, CancellationToken ct) { return Stored; }
        }

        [Fact]
        public void TicketUploadFallsBackToFtpWhenWebDavFails()
        {
            // Each WebDAV PUT fails with 503, while every other call gets 207, the WebDAV
            // Multi-Status code. With one attempt allowed, the upload moves on to FTP at once.
            HttpTransport.Current = new Portal(r => r.Method == "PUT" ? 503 : 207);
            var ftp = new Ftp();
            HttpTransport.Ftp = ftp;
            int rc = Run(null, "--ticket", "1234", "--email", "a@b.example", "--delete-after-upload");
            Assert.True(rc == 0, _stderr);
            Assert.Contains("via FTP", _stdout);
            Assert.True(ftp.Stored > 0);
            Assert.Empty(Bundles());
        }
    }
}
