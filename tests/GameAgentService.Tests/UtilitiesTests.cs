/*
 * Tests for Utilities cover several behaviours: registry reads that store their default when the
 * value is missing, rewriting and appending hosts-file lines, the shell commands issued to
 * restart, log off, shut down and renew the IP, purging old downloads, and resetting desktop DPI.
 * The tests share the working directory and the registry. Each one isolates itself by using a
 * fresh GUID-named key, deleting the command log first, or removing the values it set in a finally
 * block.
 */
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
            // A new GUID-named subkey makes sure the value is absent, so the first read must fall
            // back to the default, and the direct registry reads that follow show that the default
            // was stored, not merely returned.
            string key = @"SOFTWARE\Pilot Games\" + Guid.NewGuid().ToString("N");
            Assert.Equal("true", Utilities.getRegistryEntry(key, Program.writeStartBat, "true"));
            Assert.Equal("true", Registry.LocalMachine.OpenSubKey(key).GetValue(Program.writeStartBat));
            Assert.Equal("1", Utilities.getRegistryEntry(key, Program.windowsUpdates, "1"));
            Assert.Equal("1", Registry.LocalMachine.OpenSubKey(key).GetValue(Program.windowsUpdates));

            // Once a value is stored, it wins over the default "true" passed to the next read.
            Utilities.setRegistryEntry(key, Program.writeStartBat, "false");
            Assert.Equal("false", Utilities.getRegistryEntry(key, Program.writeStartBat, "true"));
            // With no default given, a missing key reads as null, and the next assertion shows
            // that the lookup does not create the key.
            Assert.Null(Utilities.getRegistryEntry(@"SOFTWARE\Absent", "value"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Absent"));
        }

        [Fact]
        public void UpdateDNSEntryReplacesTheServersLineOrAddsOne()
        {
            // The server's line is indented and holds a different address; the assertions show the
            // address is replaced while the indentation and the localhost line are kept.
            File.WriteAllText("hosts", "127.0.0.1  localhost\n  10.0.0.9  udp.site.example\n");
            Program.udp_server = "udp.site.example";
            Program.udp_server_ip = "127.0.0.5";
            Utilities.updateDNSEntry(Program.udp_server, Program.udp_server_ip);
            string hosts = File.ReadAllText("hosts");
            Assert.Contains("127.0.0.1  localhost", hosts);
            Assert.Contains("  127.0.0.5  udp.site.example", hosts);
            Assert.DoesNotContain("10.0.0.9", hosts);

            // A name with no line in the file is appended in the same two-space format, and the
            // earlier entry is left as it was.
            Utilities.updateDNSEntry("other.site.example", "127.0.0.6");
            Assert.Contains("  127.0.0.6  other.site.example", File.ReadAllText("hosts"));
            Assert.Contains("  127.0.0.5  udp.site.example", File.ReadAllText("hosts"));
        }

        [Fact]
        public void AddDNSEntryAddsTheSiteServerOnce()
        {
            Directory.CreateDirectory("drivers/etc");
            File.WriteAllText("drivers/etc/hosts", "127.0.0.1  localhost\n");
            // Calling this twice still adds only one line, so the file ends with localhost
            // followed by the single expected entry.
            Utilities.addDNSEntry();
            Utilities.addDNSEntry();
            string[] lines = File.ReadAllLines("drivers/etc/hosts");
            Assert.Equal(2, lines.Length);
            Assert.Equal("10.0.0.2    siteserver.cyrilix.example", lines[1]);
        }

        [Fact]
        public void RestartLogOffShutAndIPReleaseRenewRunTheWindowsCommands()
        {
            // Deleting the log first means the assertions see only commands from this test.
            File.Delete("commands.log");
            Utilities.Restart();
            Utilities.LogOff();
            Utilities.Shut();
            Utilities.IPReleaseRenew();
            // The renew command is issued last, so the test waits for it before reading the log
            // for the other commands.
            Assert.True(WaitFor(() => CommandsLog().Contains("cmd /C ipconfig /renew"), 10));
            string log = CommandsLog();
            Assert.Contains("cmd /C shutdown -f -r -t 5", log);
            Assert.Contains("cmd /C shutdown -l", log);
            Assert.Contains("cmd /C shutdown -f -s -t 5", log);
            Assert.Contains("cmd /C ipconfig /release", log);
        }

        [Fact]
        public void DeleteDownloadsPurgesFilesOlderThanADay()
        {
            string downloads = Path.Combine(Scratch, "purge");
            Directory.CreateDirectory(downloads);
            // Points the download location setting at a scratch folder, with a trailing separator.
            Utilities.setRegistryEntry(@"SOFTWARE\TelbeNo", "download_location", downloads + "/");
            File.WriteAllText(Path.Combine(downloads, "old.zip"), "old");
            // Backdating old.zip by two days puts it past the one-day cutoff, while the freshly
            // written new.zip stays inside it.
            File.SetLastWriteTime(Path.Combine(downloads, "old.zip"), DateTime.Now.AddDays(-2));
            File.WriteAllText(Path.Combine(downloads, "new.zip"), "new");

            Utilities.deleteDownloads();
            Assert.False(File.Exists(Path.Combine(downloads, "old.zip")));
            Assert.True(File.Exists(Path.Combine(downloads, "new.zip")));
        }

        [Fact]
        public void SetDPIPutsTheDesktopBackTo96()
        {
            // Starting from 120 with no Win8DPIScaling value makes both assertions depend on
            // setDPI writing them.
            RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop");
            desktop.SetValue("LogPixels", 120);
            desktop.DeleteValue("Win8DPIScaling", false);
            desktop.Close();
            try
            {
                Utilities.setDPI();
                desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                Assert.Equal(96, desktop.GetValue("LogPixels"));
                Assert.Equal(1, desktop.GetValue("Win8DPIScaling"));
                desktop.Close();
            }
            finally
            {
                // Both values are deleted even if an assertion fails, so the test leaves no
                // scaling override behind.
                desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                desktop.DeleteValue("LogPixels", false);
                desktop.DeleteValue("Win8DPIScaling", false);
                desktop.Close();
            }
        }
    }
}
