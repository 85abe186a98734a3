/*
 * Tests LinuxHost against small sh scripts named docker or docker-compose that answer according to
 * their arguments. Each script folder is passed to LinuxHost as its search path. The tests cover
 * choosing the compose command, passing arguments and environment, reading docker info for the
 * daemon, swarm and Podman storage, and listing stack services and waiting for them to converge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garsania.Setup;
using Xunit;

namespace Garsania.Setup.Tests
{
    /// <summary>The Linux host's own rules, against tiny docker scripts in a folder given as its search path.</summary>
    public class LinuxHostTests : IDisposable
    {
        /// <summary>
        /// A Guid makes the folder unique to each test instance; Dispose removes it and ignores
        /// errors.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "gs-linuxhost-" + Guid.NewGuid().ToString("N"));

        public LinuxHostTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Every call uses a new folder, so scripts from earlier steps of a test cannot shadow the
        /// new one.
        /// </summary>
        private string Bin(string name, string body)
        {
            string folder = Path.Combine(_dir, "bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Script(folder, name, body);
        }

        /// <summary>
        /// Writes an sh script and sets mode 493, which is octal 755: the owner may read, write and
        /// execute, and everyone else may read and execute. It returns the folder so more scripts
        /// can be added beside it.
        /// </summary>
        private static string Script(string folder, string name, string body)
        {
            string f = Path.Combine(folder, name);
            File.WriteAllText(f, "#!/bin/sh\n" + body + "\n");
            Platform.Chmod(f, 493);
            return folder;
        }

        [Fact]
        public void PicksThePluginThenDockerComposeThenNothing()
        {
            // This docker succeeds only for "compose version", so the plugin form is chosen: the
            // docker path followed by "compose".
            string plugin = Bin("docker", "[ \"$1 $2\" = \"compose version\" ] && exit 0; exit 1");
            var h = new LinuxHost(plugin);
            Assert.Equal(new[] { Path.Combine(plugin, "docker"), "compose" }, h.ComposeCommand());
            Assert.Equal("docker compose", h.ComposeLabel());

            string standalone = Bin("docker", "echo \"docker: 'compose' is not a docker command.\" >&2; exit 1");
            // docker rejects compose but a docker-compose script that exits 0 sits beside it, so
            // the standalone command is chosen.
            Script(standalone, "docker-compose", "exit 0");
            h = new LinuxHost(standalone);
            Assert.Equal(new[] { Path.Combine(standalone, "docker-compose") }, h.ComposeCommand());
            Assert.Equal("docker-compose", h.ComposeLabel());

            h = new LinuxHost(Bin("docker", "exit 1"));
            // With neither available, both lookups give null and Compose returns a StartError
            // instead of running.
            Assert.Null(h.ComposeCommand());
            Assert.Null(h.ComposeExe());
            Assert.Equal("neither the docker compose plugin nor docker-compose was found",
                h.Compose(new[] { "ps" }, _dir, null, null, null).StartError);
        }

        [Fact]
        public void ComposeRunsThePluginWithTheArgumentsAndEnvironment()
        {
            // The script rejects anything but compose and echoes BASE_PATH followed by the
            // remaining arguments. The output therefore shows that the variable reached the
            // process and the arguments arrived in order.
            string bin = Bin("docker", "[ \"$1\" = compose ] || exit 1; shift; echo \"$BASE_PATH|$*\"");
            var r = new LinuxHost(bin).Compose(new[] { "-f", "/x y/docker-compose.yml", "up", "-d" }, _dir,
                new Dictionary<string, string> { { "BASE_PATH", "/x y" } }, null, null);
            Assert.Equal(0, r.ExitCode);
            Assert.Equal("/x y|-f /x y/docker-compose.yml up -d", r.OutText);
        }

        /// <summary>
        /// docker info prints the given JSON from info.json; every other command fails.
        /// </summary>
        private LinuxHost Daemon(string infoJson)
        {
            File.WriteAllText(Path.Combine(_dir, "info.json"), infoJson);
            return new LinuxHost(Bin("docker", "[ \"$1\" = info ] && cat '" + Path.Combine(_dir, "info.json") + "' && exit 0; exit 1"));
        }

        [Fact]
        public void ReadsTheDaemonAndItsSwarmFromDockerInfo()
        {
            var h = Daemon("{\"ServerVersion\":\"27.3.1\",\"DockerRootDir\":\"/srv/docker\",\"SecurityOptions\":[\"name=seccomp\"],\"Swarm\":{\"LocalNodeState\":\"active\",\"ControlAvailable\":true,\"Nodes\":3}}");
            Assert.True(h.DockerRunning());
            Assert.True(h.IsSwarm);
            // A manager with three nodes is described as "swarm manager, 3 nodes" and raises no
            // stack problem.
            Assert.Equal("swarm manager, 3 nodes", h.SwarmText());
            Assert.Equal("", h.StackProblem());
            Assert.Equal("/srv/docker", h.DockerDataRoot());
            Assert.Equal("Docker data root", h.DataRootRole());

            h = Daemon("{\"ServerVersion\":\"27.3.1\",\"Swarm\":{\"LocalNodeState\":\"active\",\"ControlAvailable\":false}}");
            Assert.True(h.IsSwarm);
            Assert.Equal("swarm worker", h.SwarmText());
            // A swarm node without control is a worker, and StackProblem names that.
            Assert.Contains("worker", h.StackProblem());

            h = Daemon("{\"ServerVersion\":\"27.3.1\",\"Swarm\":{\"LocalNodeState\":\"inactive\"}}");
            Assert.False(h.IsSwarm);

            // Only the client answered: no daemon, no swarm.
            h = Daemon("{\"ServerVersion\":\"\",\"ServerErrors\":[\"Cannot connect to the Docker daemon\"]}");
            Assert.False(h.DockerRunning());
            Assert.False(h.IsSwarm);
        }

        [Fact]
        public void PodmanStorageGetsItsOwnRoleAndHint()
        {
            // DockerRootDir under /var/lib/containers/storage is read as Podman, with its own role
            // and a hint naming that path.
            var h = Daemon("{\"ServerVersion\":\"5.2.0\",\"DockerRootDir\":\"/var/lib/containers/storage\"}");
            Assert.Equal("Podman", h.EngineLabel());
            Assert.Equal("Podman storage", h.DataRootRole());
            Assert.Contains("/var/lib/containers/storage", h.DataRootHint());
        }

        [Fact]
        public void StackServicesAndASwarmThatRollsTheUpdateBack()
        {
            File.WriteAllText(Path.Combine(_dir, "services.txt"),
                "garsania_core-hub|calvebex/garsania-core-hub:2.3.0.1@sha256:abc|replicated|1/1\n" +
                "garsania_garsania-conductor|calvebex/garsania-conductor:2.3.0.1|replicated|0/1 (max 1 per node)\n");
            // stack services prints the file. service inspect prints a rolled-back update state
            // only when argument five is the conductor's name, and null for any other service.
            string bin = Bin("docker",
                "case \"$1 $2\" in\n" +
                "  'stack services') cat '" + Path.Combine(_dir, "services.txt") + "';;\n" +
                "  'service inspect') [ \"$5\" = garsania_garsania-conductor ] && echo '{\"State\":\"rollback_completed\",\"Message\":\"update rolled back due to failure\"}' || echo null;;\n" +
                "  *) exit 1;;\n" +
                "esac");
            var h = new LinuxHost(bin);
            var s = h.StackServices();
            // The stack prefix "garsania_" is stripped from service names.
            Assert.Equal(new[] { "core-hub", "garsania-conductor" }, s.Select(x => x.Service).ToArray());
            // The digest after @ is dropped from the image, and "1/1" counts as at desired
            // replicas.
            Assert.Equal("calvebex/garsania-core-hub:2.3.0.1", s[0].Image);
            Assert.True(s[0].AtDesired);
            // The note "(max 1 per node)" is cut from the replica count.
            Assert.Equal("0/1", s[1].Replicas);

            string why; bool rejected;
            // With only core-hub requested, it converges even with a zero wait.
            Assert.True(h.WaitConverged(new[] { "core-hub" }, 0, null, null, out why, out rejected));
            // A null list waits on every service. The conductor's rolled-back update makes the
            // wait fail as rejected, with a "service: message" reason.
            Assert.False(h.WaitConverged(null, 0, null, null, out why, out rejected));
            Assert.True(rejected);
            Assert.Equal("garsania-conductor: update rolled back due to failure", why);
            // A requested service that is not listed fails the wait without rejection, with
            // "waiting for" and its name.
            Assert.False(h.WaitConverged(new[] { "core-hub", "missing" }, 0, null, null, out why, out rejected));
            Assert.False(rejected);
            Assert.Equal("waiting for missing", why);
        }
    }
}
