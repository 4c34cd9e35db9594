/*
 * Runs the program through TrayRun with settings that say the current version was just tried as an
 * update. It publishes a version 9.9.9 whose installer is an unsigned copy of the program. The log
 * must first say the current version is running. After the tray's own check, it must refuse the
 * download as unsigned. No installer may be left in the data folder, and update_tried_version must
 * be written back empty.
 */
using System;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    public class UpdateFlowTests
    {
        [Fact]
        public void Start_after_an_update_says_so_and_the_tray_refuses_an_unsigned_download()
        {
            using (TestServer server = new TestServer())
            using (TrayRun run = new TrayRun(server, "update_tried_version=" + AppInfo.Version, "update_tried_utc=" + DateTime.UtcNow.ToString("o")))
            {
                File.WriteAllText(Path.Combine(server.UpdatesDir, "version.json"), "{\"version\":\"9.9.9\",\"url\":\"teltalor-setup-9.9.9.exe\"}");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Teltalor.exe"), Path.Combine(server.UpdatesDir, "teltalor-setup-9.9.9.exe"));
                run.Start(Updater.Arg);
                run.WaitFor(() => File.Exists(run.Log) && File.ReadAllText(run.Log).Contains("now running version " + AppInfo.Version + "."), 60);
                // The tray's own check runs 45 seconds after start.
                run.WaitFor(() => File.ReadAllText(run.Log).Contains("v2.9.5 update: not installed - the download of version 9.9.9 is not signed"), 120);
                Assert.False(File.Exists(Path.Combine(run.Data, "teltalor-setup-9.9.9.exe")));
                // The empty value shows as a line ending right after the equals sign.
                Assert.Contains("update_tried_version=" + Environment.NewLine, File.ReadAllText(Path.Combine(run.Data, "settings.txt")));
            }
        }
    }
}
