using GameServerStub;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GameAgentService.Tests
{
    /// <summary>
    /// Runs the built service as the README does: console mode, a scratch copy of the registry seed,
    /// the Windows stand-ins on PATH, and the game server stand-in (here in this process)
    /// </summary>
    public class EndToEndTests : AgentTest
    {
        private readonly string dir = Path.Combine(Scratch, "e2e-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> started = new List<Process>();

        private GameServer StartServerAndAgent(string gameVersion)
        {
            var server = new GameServer(FreePort(), "1.0.0.0", gameVersion, "12", "America/Chicago", 0, "operator", "secret", Path.Combine(dir, "run", "files"));
            server.Start();
            Directory.CreateDirectory(Path.Combine(dir, "run", "downloads"));
            Run("cp", "-r \"" + Path.Combine(RepoRoot, "stubs", "registry") + "\" \"" + Path.Combine(dir, "run") + "\"");
            Run("ln", "-s \"" + Path.Combine(RepoRoot, "stubs") + "\" \"" + Path.Combine(dir, "stubs") + "\"");
            string terminal = Path.Combine(dir, "run/registry/LocalMachine/software/pilot games/game terminal/values.xml");
            File.WriteAllText(terminal, File.ReadAllText(terminal).Replace("http://127.0.0.1:8085", server.BaseUri));

            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameAgentService.exe") + "\" console");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = dir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "run", "registry");
            psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "run", "eventlog");
            started.Add(Process.Start(psi));
            return server;
        }

        private static void Run(string command, string arguments)
        {
            Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }).WaitForExit();
        }

        private bool GameRunning()
        {
            Process[] games = Process.GetProcessesByName("Cabinet");
            started.AddRange(games);
            return games.Length > 0;
        }

        private void EndAll(GameServer server)
        {
            foreach (Process p in started)
            {
                try { Process.GetProcessById(p.Id).Kill(); } catch (Exception) { }
            }
            server.Stop();
        }

        [Fact]
        public void ServiceActivatesKeepsTheGameRunningAndStopsItOnCommand()
        {
            GameServer server = StartServerAndAgent("5.0");
            try
            {
                Assert.True(WaitFor(() => server.Received.ToArray().Any(r => r.StartsWith("game_agent/activate") && r.Contains("\"serial_number\":\"CAB-0001\"")), 180));
                Assert.Contains(">1<", File.ReadAllText(Path.Combine(dir, "run/registry/LocalMachine/software/microsoft/windows nt/currentversion/winlogon/values.xml")));
                Assert.True(GameRunning());
                foreach (Process game in Process.GetProcessesByName("Cabinet")) game.Kill();
                Assert.True(WaitFor(() => GameRunning(), 60));
                Assert.Contains("cmd /C shutdown -f -r -t 5", CommandsLog(dir));
                Assert.True(WaitFor(() => CommandsLog(dir).Contains("tzutil /s Central Standard Time"), 10));

                server.QueueCommand("stop_game");
                Assert.True(WaitFor(() => !GameRunning(), 60));
                System.Threading.Thread.Sleep(45000);
                Assert.False(GameRunning());
            }
            finally
            {
                EndAll(server);
            }
        }

        [Fact]
        public void ServiceDownloadsAndRunsTheGameUpgradeThatTheServerAsksFor()
        {
            GameServer server = StartServerAndAgent("6.0");
            try
            {
                File.WriteAllText(Path.Combine(server.FilesFolder, "Cabinet_6.0.zip"), "game 6.0");
                Assert.True(WaitFor(() => CommandsLog(dir).Contains("deployCabinet.bat 6.0"), 240));
                Assert.Equal("game 6.0", File.ReadAllText(Path.Combine(dir, "run/downloads/Cabinet_6.0.zip")));
            }
            finally
            {
                EndAll(server);
            }
        }
    }
}
