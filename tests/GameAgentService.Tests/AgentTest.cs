using System;
using System.IO;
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

        static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "GameAgentService.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
