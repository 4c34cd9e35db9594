/*
 * Checks that the guarded sync handles a drive refusing this PC's edit to a shared file. The
 * refused local copy is moved into the aside directory and the drive's copy is brought back. The
 * sync folder, server, login and aside location all come from process-wide Settings and
 * environment variables. Those are saved first and restored in the finally block, so other tests
 * see their own values.
 */
using System;
using System.IO;
using Teltalor;
using Xunit;

namespace Teltalor.Tests
{
    public class AccessGuardTests
    {
        [Fact]
        public void A_change_the_drive_refuses_is_set_aside_and_the_drives_copy_comes_back()
        {
            string root = Path.Combine(Path.GetTempPath(), "teltalor-guard-" + Guid.NewGuid().ToString("N"));
            // Settings values are static, so each one is captured here and written back in the
            // finally block whatever the test's outcome.
            string folderWas = Settings.SyncFolder, urlWas = Settings.ServerUrl, userWas = Settings.User, passWas = Settings.PassObscured, modeWas = Settings.DavMode;
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("TELTALOR_TEST_ASIDE_DIR", Path.Combine(root, "aside"));
            try
            {
                using (TestServer server = new TestServer())
                {
                    // The file is created on the server side under a shared folder, so "theirs" is
                    // the drive's copy the local edit will be measured against.
                    File.WriteAllText(Path.Combine(server.SharedFolder("DriveA", "Plans", true), "plan.txt"), "theirs");
                    AppPaths.EnsureDirectories();
                    Settings.SyncFolder = Path.Combine(root, "Teltalor");
                    Directory.CreateDirectory(Settings.SyncFolder);
                    Settings.ServerUrl = server.ServerUrl;
                    Settings.User = server.User;
                    bool ok;
                    Settings.PassObscured = Engine.ObscurePassword(server.Password, out ok);
                    Settings.DavMode = "legacy";
                    // The filters file is written before the first sync because the engine run
                    // reads it.
                    Engine.WriteFiltersFile();
                    string output;
                    // This first run downloads the shared file so that a local copy exists to
                    // edit; the engine output is the assertion message, so a failure shows what
                    // the engine printed.
                    Assert.True(Engine.RunSync(true, false, out output) == SyncOutcome.Success, output);

                    string plans = Path.Combine(Settings.SyncFolder, "Shared with me", "DriveA", "Plans");
                    File.WriteAllText(Path.Combine(plans, "plan.txt"), "mine");
                    AccessGuard.Report guard;
                    AccessGuard.RunGuardedSync(false, false, null, out output, out guard);

                    // SetAside lists paths relative to the sync folder with forward slashes, one
                    // entry per refused file.
                    Assert.Equal(new[] { "Shared with me/DriveA/Plans/plan.txt" }, guard.SetAside);
                    Assert.Equal("theirs", File.ReadAllText(Path.Combine(plans, "plan.txt")));
                    Assert.Equal("theirs", File.ReadAllText(Path.Combine(server.UserDir, "Shared with me", "DriveA", "Plans", "plan.txt")));
                    // The search is recursive because only the file name is pinned, not where
                    // inside the aside directory the copy lands.
                    string[] aside = Directory.GetFiles(Path.Combine(root, "aside"), "plan.txt", SearchOption.AllDirectories);
                    Assert.Equal("mine", File.ReadAllText(Assert.Single(aside)));

                    // While this PC's copy cannot be moved aside, the drive's is not copied over it.
                    Assert.Equal(SyncOutcome.Success, Engine.RunSync(true, false, out output));
                    // A second local edit, made after a plain sync has brought the drive's copy
                    // back again.
                    File.WriteAllText(Path.Combine(plans, "plan.txt"), "mine again");
                    // "blocked" is created as a file, so pointing the aside directory at it gives
                    // a path where no directory can be made.
                    File.WriteAllText(Path.Combine(root, "blocked"), "");
                    Environment.SetEnvironmentVariable("TELTALOR_TEST_ASIDE_DIR", Path.Combine(root, "blocked"));
                    AccessGuard.RunGuardedSync(false, false, null, out output, out guard);
                    // With nowhere to set the edit aside, the guarded sync leaves this PC's copy
                    // as it is rather than overwriting it.
                    Assert.Equal("mine again", File.ReadAllText(Path.Combine(plans, "plan.txt")));
                }
            }
            finally
            {
                Settings.SyncFolder = folderWas;
                Settings.ServerUrl = urlWas;
                Settings.User = userWas;
                Settings.PassObscured = passWas;
                Settings.DavMode = modeWas;
                Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", null);
                Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", null);
                Environment.SetEnvironmentVariable("TELTALOR_TEST_ASIDE_DIR", null);
                // A failed delete is ignored so cleanup cannot turn a passed test into a failure.
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }
    }
}
