using Microsoft.Win32;
using PelroNor;
using System;
using System.IO;
using Xunit;

namespace GameAgentService.Tests
{
    public class UtilitiesTests : AgentTest
    {
        [Fact]
        public void RegistryEntryIsReadWithItsDefaultWrittenAndSet()
        {
            Assert.Equal("1", Utilities.getRegistryEntry(@"SOFTWARE\TelbeNo", "windows_updates", "1"));
            Assert.Equal("1", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TelbeNo").GetValue("windows_updates"));

            Utilities.setRegistryEntry(@"SOFTWARE\TelbeNo", "windows_updates", "0");
            Assert.Equal("0", Utilities.getRegistryEntry(@"SOFTWARE\TelbeNo", "windows_updates", "1"));
            Assert.Null(Utilities.getRegistryEntry(@"SOFTWARE\Absent", "value"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Absent"));
        }

        [Fact]
        public void UpdateDNSEntryReplacesTheServersLineOrAddsOne()
        {
            File.WriteAllText("hosts", "127.0.0.1  localhost\n  10.0.0.9  udp.site.example\n");
            Program.udp_server = "udp.site.example";
            Program.udp_server_ip = "127.0.0.5";
            Utilities.updateDNSEntry(Program.udp_server, Program.udp_server_ip);
            string hosts = File.ReadAllText("hosts");
            Assert.Contains("127.0.0.1  localhost", hosts);
            Assert.Contains("  127.0.0.5  udp.site.example", hosts);
            Assert.DoesNotContain("10.0.0.9", hosts);

            Utilities.updateDNSEntry("other.site.example", "127.0.0.6");
            Assert.Contains("  127.0.0.6  other.site.example", File.ReadAllText("hosts"));
            Assert.Contains("  127.0.0.5  udp.site.example", File.ReadAllText("hosts"));
        }

        [Fact]
        public void AddDNSEntryAddsTheSiteServerOnce()
        {
            Directory.CreateDirectory("drivers/etc");
            File.WriteAllText("drivers/etc/hosts", "127.0.0.1  localhost\n");
            Utilities.addDNSEntry();
            Utilities.addDNSEntry();
            string[] lines = File.ReadAllLines("drivers/etc/hosts");
            Assert.Equal(2, lines.Length);
            Assert.Equal("10.0.0.2    siteserver.cyrilix.example", lines[1]);
        }
    }
}
