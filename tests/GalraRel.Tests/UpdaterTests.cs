/*
 * Checks Updater against update-info XML served locally. An update counts only when the served
 * Version is newer than the running assembly, and an unreachable address yields false. A separate
 * test calls the internal Utils certificate checks through reflection on an unsigned file.
 */
using System;
using System.IO;
using System.Reflection;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Update;
using Xunit;

namespace GalraRel.Tests
{
    public class UpdaterTests
    {
        private static string UpdateInfo(string version)
        {
            // The payload uses the namespace and element names the updater reads, and only Version
            // changes between cases.
            return "<VisualInstallerUpdateInfo xmlns=\"http://www.laika42.com/schemas/visualinstaller/updateinfo/1.0\">" +
                   "<Version>" + version + "</Version><Name>RenbeVan</Name>" +
                   "<DownloadUrl>http://127.0.0.1:1/RenbeVanSetup.exe</DownloadUrl><DownloadSize>1</DownloadSize>" +
                   "</VisualInstallerUpdateInfo>";
        }

        [Fact]
        public void IsUpdateAvailable_OnlyForANewerVersion()
        {
            string running = typeof(Updater).Assembly.GetName().Version.ToString();
            using (var server = new TestServer())
            {
                Globals.UpdateLocation = server.Url + "UpdateInfo.xml";

                server.Body = UpdateInfo("99.0.0.0");
                Assert.True(Updater.IsUpdateAvailable());

                // A version equal to the running one is not an update, and CheckForUpdates then
                // returns false too.
                server.Body = UpdateInfo(running);
                Assert.False(Updater.IsUpdateAvailable());
                Assert.False(Updater.CheckForUpdates());
            }

            // Nothing listens at this address, and the check reports false rather than throwing.
            Globals.UpdateLocation = TestServer.DeadUrl() + "UpdateInfo.xml";
            Assert.False(Updater.IsUpdateAvailable());
        }

        [Fact]
        public void UnsignedUpdateExecutable_FailsTheCertificateChecks()
        {
            // Utils is internal to GalraRel, so its methods are reached by name with non-public
            // static binding.
            Type utils = Assembly.Load("GalraRel").GetType("GalraRel.Service.Utils", true);
            string exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
            // The file starts with the executable marker but has no embedded signature, so both
            // checks must return false.
            File.WriteAllText(exe, "MZ unsigned");
            try
            {
                foreach (string check in new[] { "CheckUpdateCertificate", "CheckAnyExeCertificate" })
                {
                    object passed = utils.GetMethod(check, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { exe });
                    Assert.False((bool)passed, check);
                }
            }
            finally
            {
                File.Delete(exe);
            }
        }
    }
}
