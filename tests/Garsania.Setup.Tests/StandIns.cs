/*
 * Provides the shared test harness. StandIn starts one python3 script from the stubs folder on a
 * loopback port and waits for its first stdout line before the test may use its Url. TestMachine
 * changes process-wide state for one test: environment variables, the Paths overrides and the
 * console writers. It records the first old value of each variable so Dispose can put it back.
 * TestPackage writes gzipped ustar archives byte by byte and hashes bytes as lowercase SHA-256
 * hex. Tests usually create a TestMachine first, then point the program at StandIn servers by
 * passing each Url to TestMachine.Set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Garsania.Setup;

namespace Garsania.Setup.Tests
{
    /// <summary>One HTTP stand-in of stubs/ (python3) on a free 127.0.0.1 port, stopped on Dispose.</summary>
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Resolved once, when the type is first used; if no stubs folder is found, the exception
        /// thrown here surfaces as a TypeInitializationException on every later use of StandIn.
        /// </summary>
        public static readonly string StubsDir = FindStubs();
        public readonly string Url;
        readonly Process _p;

        public StandIn(string script, string dataDir)
        {
            // The port is picked and released before the script starts, so the script can bind it
            // itself.
            int port = FreePort();
            _p = Process.Start(new ProcessStartInfo("python3", Proc.Join(Path.Combine(StubsDir, script), "--port", port.ToString(), "--data", dataDir))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is redirected but nobody reads it; an empty handler with asynchronous
            // reading keeps draining the pipe so a chatty script cannot block on a full buffer.
            _p.ErrorDataReceived += (s, e) => { };
            _p.BeginErrorReadLine();
            // Only the first stdout line is read. A null result means the stream closed because
            // the script exited. A line not starting with "listening on" counts as a failed start,
            // and so does no line within 20 seconds.
            var first = _p.StandardOutput.ReadLineAsync();
            if (!first.Wait(20000) || first.Result == null || !first.Result.StartsWith("listening on"))
            {
                // The caller never receives this object when the constructor throws, so the
                // started process is killed here.
                Dispose();
                throw new InvalidOperationException(script + " did not start");
            }
            // Set only after the readiness line, with no trailing slash; callers append paths such
            // as "/webdav".
            Url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits up to 5 seconds; any
            // exception is swallowed, so the call from the constructor's failure path cannot mask
            // the start error.
            try { if (!_p.HasExited) _p.Kill(); _p.WaitForExit(5000); } catch { }
        }

        /// <summary>A 127.0.0.1 port nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; stopping the listener frees it again for the
            // caller to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string FindStubs()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "docker"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ was not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>A file of a stand-in's data folder, with its folders.</summary>
        public static void Write(string dir, string relative, string text)
        {
            string f = Path.Combine(dir, relative);
            // Creates the whole folder chain of a nested relative path such as
            // "agent/core-hub.json"; an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
        }

        /// <summary>Runs the Docker stand-in itself, as a run would from the shell (test setup only).</summary>
        public static ProcResult Docker(params string[] args)
        {
            // Runs stubs/docker directly rather than through PATH, with a 60 second limit, so
            // setup works even before a TestMachine has changed PATH.
            return Proc.Run(Path.Combine(StubsDir, "docker"), Proc.Join(args), 60000);
        }
    }

    /// <summary>
    /// What one test changes in the process (environment, Paths overrides, the console) and puts back on Dispose:
    /// the Docker stand-in first on PATH with its own state folder, the log and state roots in a temp folder.
    /// </summary>
    sealed class TestMachine : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance, so tests never see one another's Docker state, logs or
        /// catalog data.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "gs-stub-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Out = new StringWriter(), Err = new StringWriter();
        readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        /// <summary>
        /// Captured at field initialization, before the constructor redirects the console, so
        /// Dispose restores the writers that were active before this test.
        /// </summary>
        readonly TextWriter _out = Console.Out, _err = Console.Error;

        public TestMachine()
        {
            Directory.CreateDirectory(Root);
            Set("PATH", StandIn.StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Set("GARSANIA_DOCKER_STUB_STATE", Path.Combine(Root, "docker"));
            Set("XDG_STATE_HOME", Path.Combine(Root, "state"));
            Paths.RootOverride = Path.Combine(Root, "state");
            Paths.SupportLogDirOverride = Path.Combine(Root, "logs");
            Console.SetOut(Out);
            Console.SetError(Err);
        }

        /// <summary>
        /// Use this for every variable a test changes, so Dispose can undo it.
        /// </summary>
        public void Set(string name, string value)
        {
            // Only the first old value is kept, so setting the same variable twice still restores
            // the value from before the test.
            if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            Console.SetOut(_out);
            Console.SetError(_err);
            Paths.RootOverride = null;
            Paths.SupportLogDirOverride = null;
            // A saved null removes the variable again, because Environment.SetEnvironmentVariable
            // deletes on null.
            foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            // Deleting the root is best effort; a file still held open leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>Offline packages as the tests build them: a gzipped tar of the entries in order, and their SHA-256.</summary>
    static class TestPackage
    {
        public static string Sha(byte[] b)
        {
            // 32 hash bytes become 64 lowercase hex characters, the form the manifest's sha256
            // fields use.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>An offline package whose image does not match its manifest's SHA-256, and a good kit zip beside it.</summary>
        public static string Corrupt(string dir, out string kit)
        {
            Directory.CreateDirectory(dir);
            string package = Path.Combine(dir, "garsania-platform-windows-amd64-1.0.tar.gz");
            string Hash(string s) { return Sha(Encoding.ASCII.GetBytes(s)); }
            string manifest = "{\"formatVersion\":2,\"platform\":\"windows-amd64\",\"files\":[" +
                "{\"path\":\"docker-29.2.1.zip\",\"kind\":\"docker-engine\",\"size\":6,\"sha256\":\"" + Hash("engine") + "\"}," +
                "{\"path\":\"docker-compose.exe\",\"kind\":\"compose\",\"size\":7,\"sha256\":\"" + Hash("compose") + "\"}," +
                "{\"path\":\"images/core.tar\",\"kind\":\"image\",\"size\":13,\"sha256\":\"" + Hash("the real image") + "\"}]}";
            // The engine and compose bodies match their manifest sizes and hashes. The image body
            // is 13 bytes, so it still matches its declared size of 13, but its hash belongs to a
            // 14-byte text. Only the SHA-256 check can catch the mismatch.
            Write(package, ("manifest.json", Encoding.UTF8.GetBytes(manifest)), ("docker-29.2.1.zip", Encoding.ASCII.GetBytes("engine")),
                ("docker-compose.exe", Encoding.ASCII.GetBytes("compose")), ("images/core.tar", Encoding.ASCII.GetBytes("changed image")));
            kit = Path.Combine(dir, "kit.zip");
            using (var z = ZipFile.Open(kit, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry(Kit.Folder2022 + "/docker-compose.yml").Open())) w.Write("services:\n  api:\n    image: x\n");
            return package;
        }

        public static string Write(string path, params (string Name, byte[] Body)[] entries)
        {
            using (var fs = File.Create(path))
            using (var gz = new GZipStream(fs, CompressionMode.Compress))
            {
                // Entries are written in the order given, so callers control where manifest.json
                // sits in the archive.
                foreach (var e in entries) TarEntry(gz, e.Name, e.Body);
                // Two 512-byte zero blocks mark the end of a tar archive.
                gz.Write(new byte[1024], 0, 1024);
            }
            return path;
        }

        /// <summary>A ustar entry; a name over 100 characters goes first as a GNU long-name record.</summary>
        static void TarEntry(Stream s, string name, byte[] body, char type = '0')
        {
            byte[] n = Encoding.UTF8.GetBytes(name);
            // A name longer than 100 bytes is first written as the body of a type 'L' entry,
            // NUL-terminated. The real header that follows holds only its first 100 bytes.
            if (n.Length > 100) TarEntry(s, "././@LongLink", n.Concat(new byte[] { 0 }).ToArray(), 'L');
            var h = new byte[512];
            Array.Copy(n, h, Math.Min(100, n.Length));
            // Mode, owner and group as octal text; the header bytes not written stay zero, which
            // ends each field.
            Put(h, 100, "0000644"); Put(h, 108, "0000000"); Put(h, 116, "0000000");
            // Size in 11 octal digits: a 13-byte body becomes "15", padded to "00000000015".
            Put(h, 124, Convert.ToString(body.Length, 8).PadLeft(11, '0'));
            Put(h, 136, "00000000000");
            h[156] = (byte)type;
            Put(h, 257, "ustar"); Put(h, 263, "00");
            // The ustar checksum is computed with its own eight bytes set to spaces. The sum of
            // all 512 bytes goes in as six octal digits, and bytes 154 and 155 stay spaces.
            for (int i = 148; i < 156; i++) h[i] = (byte)' ';
            Put(h, 148, Convert.ToString(h.Sum(b => (int)b), 8).PadLeft(6, '0'));
            s.Write(h, 0, 512);
            s.Write(body, 0, body.Length);
            // Pads the body to a multiple of 512: 13 bytes get 499 zero bytes. The outer modulo
            // makes an exact multiple such as 512 get none instead of 512.
            s.Write(new byte[(512 - body.Length % 512) % 512], 0, (512 - body.Length % 512) % 512);
        }

        /// <summary>
        /// Writes ASCII bytes straight into the header at the given offset, without a terminator.
        /// </summary>
        static void Put(byte[] h, int at, string v) { Encoding.ASCII.GetBytes(v, 0, v.Length, h, at); }
    }
}
