/*
 * Covers ScreensaverSettings persistence. Files are named relative to the static SettingsFolder,
 * which each test points at a new temp directory. Save writes XML and Load reads it back into an
 * IScreensaverSettings. A file that cannot be parsed yields defaults, and BaseUrl is written out
 * only when it was read from a file.
 */
using System;
using System.IO;
using GalraRel.Screensaver.Configuration;
using Xunit;

namespace GalraRel.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            ScreensaverSettings.SettingsFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void SavedSettings_LoadBack()
        {
            var settings = new ScreensaverSettings
            {
                RefreshTimer = 42,
                ChannelId = "auhome",
                SecondaryChannelId = "tvshowbiz",
                AutoUpdates = true
            };
            // Save takes only the file name and resolves it under SettingsFolder, creating the
            // folder when needed.
            settings.Save(ScreensaverSettings.SettingsFile);

            IScreensaverSettings loaded = ScreensaverSettings.Load(ScreensaverSettings.SettingsFile);

            Assert.Equal(42, loaded.RefreshTimer);
            Assert.Equal("auhome", loaded.ChannelId);
            Assert.Equal("tvshowbiz", loaded.SecondaryChannelId);
            Assert.True(loaded.AutoUpdates);
        }

        [Fact]
        public void MalformedFile_LoadsDefaults()
        {
            Directory.CreateDirectory(ScreensaverSettings.SettingsFolder);
            // The XML is cut off after an opening tag, so parsing fails.
            File.WriteAllText(ScreensaverSettings.SettingsFolder + ScreensaverSettings.SettingsFile, "<ScreensaverSettings><RefreshTimer>");

            IScreensaverSettings loaded = ScreensaverSettings.Load(ScreensaverSettings.SettingsFile);

            // Defaults after a failed load: refresh 15, secondary channel "sport", auto-updates
            // off.
            Assert.Equal(15, loaded.RefreshTimer);
            Assert.Equal("sport", loaded.SecondaryChannelId);
            Assert.False(loaded.AutoUpdates);
        }

        [Fact]
        public void BaseUrl_IsSavedOnlyWhenItCameFromTheFile()
        {
            string file = ScreensaverSettings.SettingsFolder + ScreensaverSettings.SettingsFile;

            // A BaseUrl assigned in code is left out of the saved file.
            new ScreensaverSettings { BaseUrl = "http://127.0.0.1:1/set-in-code" }.Save(ScreensaverSettings.SettingsFile);
            Assert.DoesNotContain("BaseUrl", File.ReadAllText(file));

            File.WriteAllText(file, "<ScreensaverSettings><RefreshTimer>20</RefreshTimer><BaseUrl>http://127.0.0.1:1/from-file</BaseUrl></ScreensaverSettings>");
            IScreensaverSettings loaded = ScreensaverSettings.Load(ScreensaverSettings.SettingsFile);
            Assert.Equal("http://127.0.0.1:1/from-file", loaded.BaseUrl);

            // A BaseUrl that came from the file survives a save.
            loaded.Save(ScreensaverSettings.SettingsFile);
            Assert.Contains("<BaseUrl>http://127.0.0.1:1/from-file</BaseUrl>", File.ReadAllText(file));
        }
    }
}
