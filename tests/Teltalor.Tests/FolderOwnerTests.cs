/*
 * Tests FolderOwner's one-login-per-folder rule. The mark is an Account entry in a [Teltalor]
 * section of the folder's desktop.ini. NeedsAside decides from the folder's contents and mark
 * whether another login's files are there, AsidePath names a sibling folder, MoveAside moves the
 * folder and Claim writes this login's mark. The constructor points the data directory at a temp
 * folder and loads a settings file naming the test folder as the sync folder, so checks about the
 * recorded sync folder apply to it. Dispose restores the data directory variable and deletes the
 * temp tree.
 */
using System;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    // One login per folder: the desktop.ini mark, the choice to set a folder aside, the move
    // itself and the folders never moved. Settings live in a temp data folder.
    public class FolderOwnerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "teltalor-owner-" + Guid.NewGuid().ToString("N"));
        private readonly string _folder;
        /// <summary>
        /// Captured at construction so Dispose can put back whatever value was there before.
        /// </summary>
        private readonly string _dataDir = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");

        public FolderOwnerTests()
        {
            _folder = Path.Combine(_root, "Teltalor");
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", Path.Combine(_root, "data"));
            AppPaths.EnsureDirectories();
            // The settings file holds key=value lines; this one records the test folder as the
            // sync folder before Load reads it.
            File.WriteAllText(AppPaths.SettingsFile, "sync_folder=" + _folder + "\n");
            Settings.Load();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _dataDir);
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        [Fact]
        public void AnotherLoginsFilesAreMovedAsideWholeAndTheFolderIsClaimedForThisOne()
        {
            // desktop.ini keeps its ShellClassInfo section and carries the owner in a [Teltalor]
            // section, here bob.
            File.WriteAllText(Path.Combine(_folder, "desktop.ini"), "[.ShellClassInfo]\r\nIconResource=x.ico\r\n[Teltalor]\r\nAccount=bob\r\n");
            File.WriteAllText(Path.Combine(_folder, "bobs.txt"), "bob's");

            string owner;
            Assert.True(FolderOwner.NeedsAside(_folder, "alice", out owner));
            Assert.Equal("bob", owner);
            // The aside path is a sibling of the folder, named after the folder, the owner and the
            // given day.
            string aside = FolderOwner.AsidePath(_folder, owner, new DateTime(2026, 3, 5));
            Assert.Equal(Path.Combine(_root, "Teltalor (bob, 5 Mar 2026)"), aside);
            Assert.Null(FolderOwner.MoveAside(_folder, aside));
            FolderOwner.Claim(_folder, "alice");

            Assert.Equal("bob's", File.ReadAllText(Path.Combine(aside, "bobs.txt")));
            // After the move, Read finds no owner for the set-aside folder.
            Assert.Null(FolderOwner.Read(aside));
            Assert.Empty(Directory.GetFileSystemEntries(_folder, "*.txt"));
            Assert.Equal("alice", FolderOwner.Read(_folder));
            Settings.Load();
            // Reloading settings shows that Claim also saved the folder's account in the settings
            // file.
            Assert.Equal("alice", Settings.FolderAccount);
            // The login comparison ignores case, so "ALICE" matches the folder claimed for alice.
            Assert.False(FolderOwner.NeedsAside(_folder, "ALICE", out owner));
        }

        [Fact]
        public void OnlyAFolderHoldingFilesNotKnownToBeThisLoginsIsSetAside()
        {
            string owner;
            // Empty, or holding only the mark and thumbnail caches: free for anyone.
            File.WriteAllText(Path.Combine(_folder, "Thumbs.db"), "");
            File.WriteAllText(Path.Combine(_folder, "desktop.ini"), "[Teltalor]\r\nAccount=bob\r\n");
            // Thumbs.db and desktop.ini alone do not count as files, so a folder marked for bob is
            // still free for alice.
            Assert.False(FolderOwner.NeedsAside(_folder, "alice", out owner));
            // A folder that does not exist never needs setting aside.
            Assert.False(FolderOwner.NeedsAside(Path.Combine(_root, "missing"), "alice", out owner));

            // Files with no mark are not known to be this login's.
            File.Delete(Path.Combine(_folder, "desktop.ini"));
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "a");
            Assert.True(FolderOwner.NeedsAside(_folder, "alice", out owner));
            // A folder with files but no mark needs setting aside, and no owner is reported.
            Assert.Null(owner);

            // For the recorded sync folder the saved login wins over the folder's own mark;
            // any other folder is read from its mark.
            File.WriteAllText(Path.Combine(_folder, "desktop.ini"), "[Teltalor]\r\nAccount=alice\r\n");
            Settings.FolderAccount = "bob";
            // The saved FolderAccount, bob, wins over the mark saying alice, and the trailing
            // slash still matches the recorded sync folder.
            Assert.True(FolderOwner.NeedsAside(_folder + "/", "alice", out owner));
            Assert.Equal("bob", owner);
            Settings.SyncFolder = Path.Combine(_root, "other");
            // Once the sync folder points elsewhere, this folder is judged by its own mark, which
            // names alice.
            Assert.False(FolderOwner.NeedsAside(_folder, "alice", out owner));
        }

        [Fact]
        public void StandardFoldersAndTakenNamesAreNeverMovedOver()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The user profile, its Documents folder, the drive root and the app's data directory
            // count as protected; an ordinary folder does not.
            Assert.True(FolderOwner.IsProtectedFolder(profile));
            Assert.True(FolderOwner.IsProtectedFolder(Path.Combine(profile, "Documents")));
            Assert.True(FolderOwner.IsProtectedFolder(Path.GetPathRoot(_root)));
            Assert.True(FolderOwner.IsProtectedFolder(AppPaths.DataDir));
            Assert.False(FolderOwner.IsProtectedFolder(_folder));
            // MoveAside refuses a protected folder with a message and leaves it in place.
            Assert.NotNull(FolderOwner.MoveAside(AppPaths.DataDir, Path.Combine(_root, "data (x)")));
            Assert.True(Directory.Exists(AppPaths.DataDir));

            // A taken name gets a number, and the login is made safe for a folder name.
            string first = FolderOwner.AsidePath(_folder, "a/b:c", new DateTime(2026, 3, 5));
            // Slash and colon in the login each become an underscore in the folder name.
            Assert.Equal(Path.Combine(_root, "Teltalor (a_b_c, 5 Mar 2026)"), first);
            Directory.CreateDirectory(first);
            // When the first name is taken, " 2" is appended.
            Assert.Equal(first + " 2", FolderOwner.AsidePath(_folder, "a/b:c", new DateTime(2026, 3, 5)));
            // Moving onto a folder that already exists fails with a message saying so.
            Assert.Contains("already exists", FolderOwner.MoveAside(_folder, first));
        }
    }
}
