/*
 * Checks the static Settings class against a settings.txt in a new temp data folder chosen through
 * TELTALOR_TEST_DATA_DIR. Loading fills typed values and the derived web addresses, a Save then
 * Load keeps what was changed, and this PC's on-demand choice outranks the drive's. The variable
 * and the folder are cleared in finally, so later tests get their own paths again.
 */
using System;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsTxtLoadsSavesAndReloadsWithDerivedUrls()
        {
            string data = Path.Combine(Path.GetTempPath(), "teltalor-settings-" + Guid.NewGuid().ToString("N"));
            // Set before the first AppPaths use, so AppPaths.SettingsFile below points into the
            // temp folder.
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", data);
            try
            {
                Directory.CreateDirectory(data);
                File.WriteAllLines(AppPaths.SettingsFile, new[]
                {
                    "server_url=http://localhost:8123/webdav",
                    "user=anna",
                    "on_demand=1",
                    "excluded_folders=Photos|Work/Old",
                    "interval_minutes=0",
                });
                Settings.Load();

                Assert.Equal("http://localhost:8123", Settings.WebBaseUrl);
                Assert.Equal("http://localhost:8123/account", Settings.AccountUrl);
                Assert.Equal("http://localhost:8123/account/files", Settings.FilesUrl);
                Assert.Equal("http://localhost:8123/help", Settings.HelpUrl);
                Assert.Equal("anna", Settings.User);
                Assert.True(Settings.OnDemandWanted);
                // The value is split on '|' only, so "Work/Old" stays one entry with its slash.
                Assert.Equal(new[] { "Photos", "Work/Old" }, Settings.ExcludedFolders);
                // Missing keys take the defaults; an interval of 0 would stop the sync timer.
                Assert.Equal(AppPaths.DefaultSyncFolder, Settings.SyncFolder);
                Assert.Equal("", Settings.PassObscured);
                Assert.Equal(1, Settings.IntervalMinutes);
                Assert.True(Settings.ChangeCheckEnabled);

                Settings.Paused = true;
                // An empty list must save and reload as empty, not as one blank entry.
                Settings.ExcludedFolders = new string[0];
                // Reading it before Save and comparing after the reload shows the id was written
                // out, not made again on Load.
                string id = Settings.ClientId;   // made once and saved
                Settings.Save();
                Settings.Load();

                Assert.True(Settings.Paused);
                Assert.Empty(Settings.ExcludedFolders);
                Assert.Equal(id, Settings.ClientId);
                Assert.Equal("1", Settings.OnDemandChoice);
                Assert.Contains("on_demand=1", File.ReadAllLines(AppPaths.SettingsFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", null);
                Directory.Delete(data, true);
            }
        }

        /// <summary>
        /// Rows: an empty choice falls back to the drive's flag (true to true, false to false),
        /// while "0" or "1" wins over it either way.
        /// </summary>
        [Theory]
        [InlineData("", true, true)]
        [InlineData("", false, false)]
        [InlineData("0", true, false)]
        [InlineData("1", false, true)]
        public void ThisPcsOnDemandChoiceComesBeforeTheDrives(string choice, bool fromDrive, bool wanted)
        {
            // These statics stay set after the test, since nothing here restores them.
            Settings.OnDemandChoice = choice;
            Settings.OnDemandFromDrive = fromDrive;
            Assert.Equal(wanted, Settings.OnDemandWanted);
        }
    }
}
