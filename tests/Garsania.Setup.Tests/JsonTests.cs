/*
 * Checks the JSON layer the setup program uses. One test writes a status through Status.Write and
 * reads it back with JsonFile.Read while another handle holds the file open exclusively. The other
 * test checks the parser's strictness, null for missing or mistyped keys, and compact
 * serialization that keeps key order.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    [Collection("Globals")] // Paths.RootOverride
    public class JsonTests
    {
        [Fact]
        public void StatusWriteIsReadBackThroughJsonFile()
        {
            string root = Path.Combine(Path.GetTempPath(), "gs-status-" + Path.GetRandomFileName());
            // Sets the static root override; the finally block clears it and deletes the folder.
            Paths.RootOverride = root;
            try
            {
                // The quotes in the message check that escaping survives the round trip.
                Status.Write(new StatusArgs { Phase = "launch", Step = "services", Result = "InProgress", Message = "say \"hi\"" });
                // A scanner holds the file for a moment: the read waits for it instead of giving null.
                var held = new FileStream(Paths.StatusPath, FileMode.Open, FileAccess.Read, FileShare.None);
                // Closes the exclusive handle after 300 ms while JsonFile.Read is waiting. Join
                // makes sure the handle is closed before the finally deletes the folder.
                var release = new Thread(() => { Thread.Sleep(300); held.Dispose(); });
                release.Start();
                JObj o = JsonFile.Read(Paths.StatusPath);
                release.Join();
                Assert.Equal("launch", o.Str("phase"));
                Assert.Equal("say \"hi\"", o.Str("message"));
                // Status.Write adds schemaVersion 2 itself; the arguments never set it.
                Assert.Equal(2L, o.Long("schemaVersion"));
            }
            finally { Paths.RootOverride = null; Directory.Delete(root, true); }
        }

        [Fact]
        public void BadTextThrowsFormatExceptionAndMissingKeysGiveNull()
        {
            // A trailing comma is rejected with FormatException.
            Assert.Throws<System.FormatException>(() => Json.Parse("{\"a\":1,}"));
            JObj o = Json.ParseObject("{\"n\":12,\"l\":[1,\"x\"],\"o\":{}}");
            Assert.Null(o["missing"]);
            // Str on a number gives null, not "12".
            Assert.Null(o.Str("n"));
            Assert.Equal(2, o.Arr("l").Count);
            // Serializing without indentation reproduces the input exactly: same key order, no
            // spaces.
            Assert.Equal("{\"n\":12,\"l\":[1,\"x\"],\"o\":{}}", Json.Serialize(o, false));
        }
    }
}
