using GameServerStub;
using PelroNor;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameAgentService.Tests
{
    /// <summary>
    /// Runs every test in one scratch folder, with Mono's registry and event log kept there
    /// </summary>
    public abstract class AgentTest
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "gas-tests-" + Guid.NewGuid().ToString("N"));

        static AgentTest()
        {
            Directory.CreateDirectory(Scratch);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Scratch, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Scratch, "eventlog"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "windows") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Directory.SetCurrentDirectory(Scratch);
        }

        private static GameServer server;

        /// <summary>The game server stand-in, in this process; NDwebuser calls it</summary>
        public static GameServer Server
        {
            get
            {
                if (server == null)
                {
                    server = new GameServer(FreePort(), "1.0.0.0", "5.0", "12", "America/Chicago", 0, "operator", "secret", Path.Combine(Scratch, "files"));
                    server.Start();
                    NDwebuser.baseURI = server.BaseUri;
                }
                return server;
            }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>What the Windows command stand-ins logged in the folder (by default the working one)</summary>
        public static string CommandsLog(string folder = "")
        {
            string log = Path.Combine(folder, "commands.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "GameAgentService.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
