using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    /// <summary>The built Teltalor.exe started the way a person starts it (see also
    /// StayRunningTests, whose first start shows the tray running its first sync).</summary>
    public class ProgramTests
    {
        [Fact]
        public void Share_from_a_second_start_puts_the_file_online_with_a_link()
        {
            using (TestServer server = new TestServer())
            using (TrayRun run = new TrayRun(server))
            {
                run.Start();
                // The share pipe is in this start's own TMPDIR.
                run.WaitFor(() => File.Exists(Path.Combine(run.Root, "tmp", "CoreFxPipe_" + ShareIpc.PipeName)), 60);
                Directory.CreateDirectory(Path.Combine(run.Folder, "docs"));
                File.WriteAllText(Path.Combine(run.Folder, "docs", "b.txt"), "share me");

                Process second = run.Start("--share", Path.Combine(run.Folder, "docs", "b.txt"));
                Assert.True(second.WaitForExit(20000), "the second start did not hand over and quit");
                string links = Path.Combine(run.Data, "sharelinks.txt");
                run.WaitFor(() => File.Exists(links) && File.ReadAllText(links).Contains("docs/b.txt\t" + server.BaseUrl + "/s/"), 60);
                Assert.Equal("share me", File.ReadAllText(Path.Combine(server.UserDir, "docs", "b.txt")));
            }
        }
    }
}
