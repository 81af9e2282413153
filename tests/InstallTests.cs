/*
 * These tests run the installer end to end against the real HKLM key, the temp-folder log and a
 * cmd stub that records its arguments in cmd.log. They then check which registry values, commands
 * and log lines each install mode leaves behind. All tests share that state, so the assembly runs
 * them one at a time and each test starts from a wiped slate.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPSInstaller.Tests
{
    // The tests share the HKLM key, the log and stubs/cmd's cmd.log, so each one starts clean.
    public class InstallTests
    {
        /// <summary>
        /// This must match the key path CDM_installer.install creates, or every registry assertion
        /// reads a missing key.
        /// </summary>
        const string KeyName = @"software\iam cloud\Server password transmission";
        /// <summary>
        /// This is the same path log.write builds, so the tests read exactly what the installer
        /// wrote.
        /// </summary>
        static readonly string LogFile = Path.Combine(Path.GetTempPath(), "SPSInstaller.log");
        static readonly string CmdLog = Path.Combine(Path.GetTempPath(), "cmd.log");
        readonly string installDir = Path.Combine(Path.GetTempPath(), "spsinstaller-tests", "Password Sender");

        /// <summary>
        /// xUnit builds a new instance per test, so this runs before each one. With false,
        /// DeleteSubKeyTree does not throw on a missing key, and File.Delete ignores a missing
        /// file.
        /// </summary>
        public InstallTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
            File.Delete(LogFile);
            File.Delete(CmdLog);
        }

        static RegistryKey Key() => Registry.LocalMachine.OpenSubKey(KeyName);
        static string[] Log() => File.ReadAllLines(LogFile);
        /// <summary>
        /// The result is -1 when no line matches, which lets tests assert both that a line is
        /// absent and which of two lines comes first.
        /// </summary>
        static int IndexOf(string[] lines, string text) => Array.FindIndex(lines, l => l.Contains(text));

        [Fact]
        public void MasterInstallWritesItsValuesEnablesMsmqAndShowsTheDnsRecord()
        {
            CDM_installer.install(installDir, 1, true, "ck", "sk", "192.0.2.5", "192.0.2.6", "cred", "tenant");

            Assert.True(Directory.Exists(installDir));
            using (var key = Key())
            {
                Assert.Equal(installDir, key.GetValue("installdir"));
                // Mode 1 writes only masterversion, set to the installer assembly's major version,
                // so clientversion must stay unset.
                Assert.True((int)key.GetValue("masterversion") > 0);
                Assert.Null(key.GetValue("clientversion"));
                // isdev is stored as a DWord, so it reads back as the boxed int 1, not the bool.
                Assert.Equal(1, key.GetValue("isdev"));
                Assert.Equal("192.0.2.5", key.GetValue("ip"));
                Assert.Equal("192.0.2.6", key.GetValue("secondaryip"));
                Assert.Equal("cred", key.GetValue("idcred"));
                Assert.Equal("tenant", key.GetValue("tenid"));
                Assert.Equal("sk", key.GetValue("suppliedkey"));
            }
            Assert.Contains(File.ReadAllLines(CmdLog), l => l.Contains("dism /online /enable-feature /featurename:MSMQ-Server") && l.Contains("/logpath:" + installDir + "\\msmq.log"));
            var lines = Log();
            int dns = IndexOf(lines, "Please create an internal A record in your internal DNS for \"IAC");
            Assert.True(dns >= 0, string.Join("\n", lines));
            // The DNS instruction has to appear before the closing message, not merely somewhere
            // in the log.
            Assert.True(IndexOf(lines, "Congratulation!") > dns);
        }

        [Fact]
        public void ClientInstallStoresTheClientKeyAndMasterName()
        {
            // Mode 0 with only the client key and ip. The rest are null, just as MainWindow passes
            // empty fields.
            CDM_installer.install(installDir, 0, false, "ck", null, "192.0.2.5", null, null, null);

            using (var key = Key())
            {
                Assert.True((int)key.GetValue("clientversion") > 0);
                Assert.Null(key.GetValue("masterversion"));
                Assert.Equal(0, key.GetValue("isdev"));
                Assert.Equal("ck", key.GetValue("clientkey"));
                Assert.StartsWith("IAC", (string)key.GetValue("masterdc"));
                Assert.NotNull(key.GetValue("dcname"));
                Assert.Null(key.GetValue("ip"));
            }
            Assert.Contains(Log(), l => l.Contains("Congratulation!"));
        }

        [Fact]
        public void BothWithHashPushSkipTheDnsRecordAndClientKey()
        {
            // hashpushenabled is preset before the install, and with it set no A-record line and
            // no clientkey value may appear.
            using (var key = Registry.LocalMachine.CreateSubKey(KeyName))
                key.SetValue("hashpushenabled", "true");

            CDM_installer.install(installDir, 2, false, "ck", "sk", "192.0.2.5", null, null, null);

            using (var key = Key())
            {
                Assert.True((int)key.GetValue("clientversion") > 0);
                Assert.True((int)key.GetValue("masterversion") > 0);
                Assert.Equal("192.0.2.5", key.GetValue("ip"));
                Assert.Equal("sk", key.GetValue("suppliedkey"));
                Assert.Null(key.GetValue("clientkey"));
            }
            var lines = Log();
            Assert.Equal(-1, IndexOf(lines, "A record"));
            Assert.True(IndexOf(lines, "Congratulation!") >= 0);
        }

        [Fact]
        public void ConfigurationLogsAMissingVersionOrKey()
        {
            // Here the key has an installdir but no version values. The configuration still
            // finishes, after logging that no client is installed.
            using (var key = Registry.LocalMachine.CreateSubKey(KeyName))
                key.SetValue("installdir", installDir);
            LocalWizard.start();
            var lines = Log();
            Assert.True(IndexOf(lines, "No client application is installed") >= 0);
            Assert.True(IndexOf(lines, "Congratulation!") >= 0);

            // With the key gone entirely, the configuration must log an error and stop before the
            // closing message.
            Registry.LocalMachine.DeleteSubKeyTree(KeyName);
            File.Delete(LogFile);
            LocalWizard.start();
            lines = Log();
            Assert.True(IndexOf(lines, "Error with configuration menu->") >= 0);
            Assert.Equal(-1, IndexOf(lines, "Congratulation!"));
        }

        [Fact]
        public void ShutdownCommandsReachCmd()
        {
            Shutdown.Restart();
            Shutdown.LogOff();
            Shutdown.Shut();

            string[] expected = { "/C shutdown -f -r -t 5", "/C shutdown -l", "/C shutdown -f -s -t 5" };
            // Process.Start does not wait for cmd, so the lines are polled for.
            for (int i = 0; i < 50 && !(File.Exists(CmdLog) && expected.All(File.ReadAllLines(CmdLog).Contains)); i++)
                Thread.Sleep(100);
            // The three cmd processes run concurrently and may append in any order, so both sides
            // are sorted before comparing.
            Assert.Equal(expected.OrderBy(l => l), File.ReadAllLines(CmdLog).OrderBy(l => l));
        }
    }
}
