/*
 * Records one batch of downloads and uploads, drops the in-memory history and reads it back from
 * the data directory. The test then checks how Recent(10) groups the entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    public class ActivityTests
    {
        [Fact]
        public void HistoryIsKeptOnDiskNewestFirstWithBusyFoldersOnOneLine()
        {
            string data = Path.Combine(Path.GetTempPath(), "teltalor-activity-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", data);
            try
            {
                AppPaths.EnsureDirectories();
                Activity.ResetForTests();
                // The first list is taken as downloads (Down is true), the second as uploads; four
                // downloads share the Invoices folder.
                Activity.Record(new List<string> { "Invoices/a.pdf", "Invoices/b.pdf", "Invoices/c.pdf", "Invoices/d.pdf" },
                                new List<string> { "notes.txt" });
                // Resetting again after Record means Recent must load what Record wrote to disk,
                // not a cached list.
                Activity.ResetForTests();   // read back from the file

                List<ActivityItem> recent = Activity.Recent(10);
                Assert.Equal(2, recent.Count);
                Assert.True(recent[0].Down);
                Assert.Equal("Invoices", recent[0].Name);
                // The four Invoices downloads come back as one item with Count 4 instead of four
                // lines.
                Assert.Equal(4, recent[0].Count);
                Assert.False(recent[1].Down);
                Assert.Equal("notes.txt", recent[1].Name);
                // A file at the top of the sync folder has an empty Folder, not null.
                Assert.Equal("", recent[1].Folder);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", null);
                Directory.Delete(data, true);
            }
        }
    }
}
