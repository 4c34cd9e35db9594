/*
 * Starts the tray against a test server, with the sync folder already registered as a Cloud Files
 * sync root. It checks that the share verb is written to the registry and that desktop.ini points
 * at teltalor.ico. It also checks that the folder's owner mark is the server user and that the
 * sync-root registration has been removed.
 */
using System;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    public class ExplorerTests
    {
        [Fact]
        public void Start_brands_the_folder_keeps_its_login_mark_adds_the_share_verb_and_drops_an_old_cloud_registration()
        {
            using (TestServer server = new TestServer())
            using (TrayRun run = new TrayRun(server))
            {
                // A v2.0.x install left the folder a Cloud Files sync root.
                Assert.Equal(0, Cf.Register(run.Folder, "Teltalor", "2.0", Guid.NewGuid(), 2, 4, 3, 0x100u, 3u));
                // The registration just made must return 0 for the test to start from a real sync
                // root.
                run.Start();
                // Under Mono the per-user registry is kept as files, so the verb's command value
                // is read from values.xml under the run's root.
                string verb = Path.Combine(run.Root, ".mono", "registry", "CurrentUser", "software", "classes", "*", "shell", "teltalorcopylink", "command", "values.xml");
                run.WaitFor(() => File.Exists(verb), 60);
                // In the XML file the quotes around the exe path and %1 appear as &quot; entities.
                Assert.Contains("Teltalor.exe&quot; --share &quot;%1&quot;", File.ReadAllText(verb));

                string ini = Path.Combine(run.Folder, "desktop.ini");
                // desktop.ini is only read once the log shows the first download finished.
                run.WaitFor(() => File.Exists(run.Log) && File.ReadAllText(run.Log).Contains("First download finished."), 90);
                Assert.Contains("IconResource=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teltalor.ico") + ",0", File.ReadAllText(ini));
                Assert.Equal(server.User, FolderOwner.Read(run.Folder));
                // No longer a sync root: unregistering again finds none.
                Assert.NotEqual(0, Cf.CfUnregisterSyncRoot(run.Folder));
            }
        }
    }
}
