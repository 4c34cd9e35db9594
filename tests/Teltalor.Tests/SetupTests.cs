/*
 * Runs SetupWizard and TrayContext on a separate STA thread and answers their windows with a queue
 * of Steps that a WinForms timer clicks in order. The constructor points the two environment
 * variables at a temp data folder and the test output folder, and Dispose restores them. Each test
 * writes settings.txt through the Settings helper, runs the windows, then checks the files on disk
 * and the Settings reloaded from disk. Private controls are read by name through Field, so
 * renaming _txtUser, _txtPass, _txtFolder, _chkNotify or _lblStatus breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Teltalor.Tests
{
    // Connect this PC, Settings and Sign out, run through the program's own windows: the setup
    // wizard (and the tray for sign-out) on a UI thread, answered button by button the way a
    // person answers them. The data folder is a temp one, the engine the one linked beside the
    // tests, the drive the stand-in.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Both the data folder and the sync folder live under _root, so folders moved aside (named
        /// "Teltalor (...)" and "Theirs (...)") land beside them and are found with
        /// GetDirectories(_root, ...).
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "teltalor-setup-" + Guid.NewGuid().ToString("N"));
        private readonly string _data;
        private readonly string _folder;
        /// <summary>
        /// Field initialisers run before the constructor body, so these keep the values from before
        /// the test, which Dispose puts back.
        /// </summary>
        private readonly string _appDir = Environment.GetEnvironmentVariable("TELTALOR_TEST_APP_DIR");
        private readonly string _dataDir = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");
        private readonly TestServer _server = new TestServer();

        public SetupTests()
        {
            _data = Path.Combine(_root, "data");
            _folder = Path.Combine(_root, "Teltalor");
            Directory.CreateDirectory(_data);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", AppDomain.CurrentDomain.BaseDirectory);
            // Both variables are set before EnsureDirectories, so the program's folders are made
            // under _data.
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _data);
            AppPaths.EnsureDirectories();
            // Gives the drive one file, Docs/a.txt, so it is not empty.
            Directory.CreateDirectory(Path.Combine(_server.UserDir, "Docs"));
            File.WriteAllText(Path.Combine(_server.UserDir, "Docs", "a.txt"), "from the drive");
        }

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", _appDir);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _dataDir);
            // Errors are ignored here so cleanup cannot fail a test that already passed.
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        [Fact]
        public void ConnectRefusesAWrongPasswordThenSignsInMovesForeignFilesAsideAndBeginsTheFirstCopy()
        {
            // Not signed in: no user or password in settings.txt, so the wizard runs as the first
            // run.
            Settings(false);
            Directory.CreateDirectory(_folder);
            // A file with no owner claim in the sync folder, the kind that gets moved aside on
            // connect.
            File.WriteAllText(Path.Combine(_folder, "earlier.txt"), "someone else's");
            string status = null;
            bool leftAlone = false;

            // Connect with the wrong password, then OK to dismiss the error. Connect is pressed
            // again only once the status reads "Could not sign in", after the password is
            // corrected. The last OK answers the question about the folder's existing files, and
            // "Start syncing" ends the wizard.
            DialogResult result = RunWizard(true, "wrong",
                Press("Connect"), Press("OK"),
                // The wrong password: the wizard says so, stays open, and has moved nothing.
                Press("Connect", f => Field<Label>(f, "_lblStatus").Text.StartsWith("Could not sign in"), f =>
                {
                    status = Field<Label>(f, "_lblStatus").Text;
                    leftAlone = File.Exists(Path.Combine(_folder, "earlier.txt"));
                    Field<TextBox>(f, "_txtPass").Text = _server.Password;
                    // The close box, pressed while signing in, is held off as Cancel is.
                    Label busy = Field<Label>(f, "_lblStatus");
                    // When the status turns to "Connecting", a Close is posted. The result is
                    // still OK, which shows the close was refused while signing in.
                    busy.TextChanged += (s, e) => { if (busy.Text.StartsWith("Connecting")) f.BeginInvoke((MethodInvoker)f.Close); };
                }),
                Press("OK"), Press("Start syncing"));

            Assert.Equal(DialogResult.OK, result);
            Assert.Equal("Could not sign in. Check the address, username and password.", status);
            Assert.True(leftAlone);
            Assert.False(File.Exists(Path.Combine(_folder, "earlier.txt")));
            // Exactly one sibling folder matches "Teltalor (earlier files, *)".
            Assert.Single(Directory.GetDirectories(_root, "Teltalor (earlier files, *)"));
            Assert.Equal(_server.User, FolderOwner.Read(_folder));
            Assert.True(Teltalor.Settings.Initialised);
            // The first copy is only queued here, not finished.
            Assert.True(FirstDownload.Pending());
        }

        [Fact]
        public void SettingsKeepsTheSavedPasswordWhenBlankMovesTheFolderAndSavesTheNoticeChoice()
        {
            // Signed in, so the wizard opens as the settings window with the saved, obscured
            // password.
            Settings(true);
            string saved = Teltalor.Settings.PassObscured;
            string moved = Path.Combine(_root, "Elsewhere", "Teltalor");

            // The password field is left blank, which must keep the saved password rather than
            // clear it.
            DialogResult result = RunWizard(false, "", Press("Save", null, f =>
            {
                Assert.True(Field<TextBox>(f, "_txtUser").ReadOnly);
                Field<TextBox>(f, "_txtFolder").Text = moved;
                Field<CheckBox>(f, "_chkNotify").Checked = false;
            }));

            Assert.Equal(DialogResult.OK, result);
            // Reloading from disk proves Save wrote these values, not just the statics.
            Teltalor.Settings.Load();
            Assert.Equal(saved, Teltalor.Settings.PassObscured);
            Assert.Equal(moved, Teltalor.Settings.SyncFolder);
            Assert.False(Teltalor.Settings.NotifyFilesUpdated);
            // The owner claim is on the new folder path.
            Assert.Equal(_server.User, FolderOwner.Read(moved));
            // A settings save, even one that moves the folder, queues no first download.
            Assert.False(FirstDownload.Pending());
        }

        [Fact]
        public void SignOutKeepsTheFolderRenamedAsideAndWipesTheLoginAndSyncState()
        {
            Settings(true);
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "mine.txt"), "kept");
            FolderOwner.Claim(_folder, _server.User);
            // A sync record file, so the sign-out wipe of BisyncWorkDir can be checked.
            File.WriteAllText(Path.Combine(AppPaths.BisyncWorkDir, "x.lst"), "records");

            OnUi(() =>
            {
                TrayContext tray = new TrayContext();
                try
                {
                    // The steps are queued before sign-out: Yes confirms it, and Cancel is pressed
                    // only when the newest window is a SetupWizard.
                    Answer(Press("Yes"), Press("Cancel", f => f is SetupWizard));
                    tray.SignOutPublic();
                }
                finally
                {
                    // QuitApp is private, so it is called by reflection. It sits in finally so the
                    // tray is shut down even when sign-out throws.
                    typeof(TrayContext).GetMethod("QuitApp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null);
                }
            });

            // This folder is named after the user, unlike the "earlier files" folder a connect
            // makes.
            string[] aside = Directory.GetDirectories(_root, "Teltalor (" + _server.User + ", *)");
            Assert.Single(aside);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(aside[0], "mine.txt")));
            // The moved copy keeps its files but no longer carries the owner claim.
            Assert.Null(FolderOwner.Read(aside[0]));
            Assert.False(FolderOwner.HasContent(_folder));
            Teltalor.Settings.Load();
            Assert.Equal("", Teltalor.Settings.User);
            Assert.Equal("", Teltalor.Settings.PassObscured);
            Assert.Equal("", Teltalor.Settings.FolderAccount);
            Assert.False(Teltalor.Settings.Initialised);
            Assert.Empty(Directory.GetFileSystemEntries(AppPaths.BisyncWorkDir));
            Assert.False(File.Exists(AppPaths.FiltersFile));
        }

        [Fact]
        public void AFailedSettingsSaveKeepsTheOldFolderAndPasswordAndAnotherLoginsFolderIsNotAdopted()
        {
            Settings(true);
            string theirs = Path.Combine(_root, "Theirs");
            Directory.CreateDirectory(theirs);
            File.WriteAllText(Path.Combine(theirs, "bob.txt"), "bob's");
            // The chosen folder belongs to another login, "bob", while the account saved for the
            // folder is this user's.
            FolderOwner.Claim(theirs, "bob");
            Teltalor.Settings.FolderAccount = _server.User;
            Teltalor.Settings.Save();
            // The pass line exactly as settings.txt holds it before the failed attempt.
            string saved = "pass=" + Teltalor.Settings.PassObscured;
            string folderAfterFailure = null, settingsAfterFailure = null;

            // Save with the wrong password after pointing the folder at bob's. OK dismisses the
            // error, and Save is pressed again once the failure shows, with the right password.
            // The final OK answers the question about bob's files.
            DialogResult result = RunWizard(false, "wrong",
                Press("Save", null, f => Field<TextBox>(f, "_txtFolder").Text = theirs), Press("OK"),
                Press("Save", f => Field<Label>(f, "_lblStatus").Text.StartsWith("Could not sign in"), f =>
                {
                    // Captured between the failed Save and the retry, so they show what the
                    // failure left behind.
                    folderAfterFailure = Teltalor.Settings.SyncFolder;
                    settingsAfterFailure = File.ReadAllText(AppPaths.SettingsFile);
                    Field<TextBox>(f, "_txtPass").Text = _server.Password;
                }),
                // The right password: the other login's files are still asked about and moved aside.
                Press("OK"));

            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(_folder, folderAfterFailure);
            // The wrong password was not kept: the saved one still signs in.
            Assert.Contains(saved, settingsAfterFailure);
            Assert.Equal(theirs, Teltalor.Settings.SyncFolder);
            Assert.False(File.Exists(Path.Combine(theirs, "bob.txt")));
            // Bob's file was moved into a "Theirs (bob, *)" folder, not taken over.
            Assert.Single(Directory.GetDirectories(_root, "Theirs (bob, *)"));
        }

        // ---- helpers ----------------------------------------------------------

        // settings.txt for this test's drive and folder, signed in or not yet.
        private void Settings(bool signedIn)
        {
            // Server, folder and dav_mode=legacy are written in both cases.
            List<string> lines = new List<string> { "server_url=" + _server.ServerUrl, "sync_folder=" + _folder, "dav_mode=legacy" };
            if (signedIn) lines.AddRange(new[] { "user=" + _server.User, "initialised=1", "notify_files_updated=1" });
            File.WriteAllLines(AppPaths.SettingsFile, lines);
            Teltalor.Settings.Load();
            // Not signed in means no password is stored.
            if (!signedIn) return;
            bool ok;
            // The engine obscures the password; ok is checked only after the save.
            Teltalor.Settings.PassObscured = Engine.ObscurePassword(_server.Password, out ok);
            Teltalor.Settings.Save();
            Assert.True(ok);
        }

        // One answer: when the newest open window matches, run before, then press the button.
        internal sealed class Step
        {
            /// <summary>
            /// Exact text of the button; FindButton matches it only while the button is enabled and
            /// visible.
            /// </summary>
            public string Button;
            /// <summary>
            /// If null, any window that has the button matches.
            /// </summary>
            public Func<Form, bool> When;
            public Action<Form> Before;
        }

        /// <summary>
        /// Builds one Step; the optional arguments let most steps name just the button.
        /// </summary>
        internal static Step Press(string button, Func<Form, bool> when = null, Action<Form> before = null)
        {
            return new Step { Button = button, When = when, Before = before };
        }

        private DialogResult RunWizard(bool firstRun, string password, params Step[] steps)
        {
            DialogResult result = DialogResult.None;
            OnUi(() =>
            {
                using (SetupWizard wizard = new SetupWizard(firstRun))
                {
                    // Only the first-run window takes a user name; the settings window shows the
                    // saved one.
                    if (firstRun) Field<TextBox>(wizard, "_txtUser").Text = _server.User;
                    Field<TextBox>(wizard, "_txtPass").Text = password;
                    // The timer starts before ShowDialog, so its ticks run inside the dialog's
                    // message loop.
                    Answer(steps);
                    result = wizard.ShowDialog();
                }
            });
            return result;
        }

        // The steps are taken in order on a UI timer; a window left waiting for an answer is
        // closed after 90 s so a failure cannot hang the run.
        internal static void Answer(params Step[] steps)
        {
            Queue<Step> left = new Queue<Step>(steps);
            DateTime until = DateTime.UtcNow.AddSeconds(90);
            // Ticks every 300 ms; each tick takes at most one step.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += delegate
            {
                Form top = null;
                // The last visible form in OpenForms is taken as the newest window.
                foreach (Form f in Application.OpenForms) if (f.Visible) top = f;
                // Done or out of time, it stops at once, so it never closes a later test's window.
                if (left.Count == 0 || DateTime.UtcNow > until)
                {
                    t.Stop();
                    // The window is closed only when steps are still left, that is, on timeout.
                    if (left.Count > 0 && top != null) top.Close();
                    return;
                }
                if (top == null) return;
                Step s = left.Peek();
                Button b = FindButton(top, s.Button);
                // The step stays at the head of the queue and is tried again next tick until its
                // button exists and its condition holds.
                if (b == null || (s.When != null && !s.When(top))) return;
                left.Dequeue();
                if (s.Before != null) s.Before(top);
                // Clicked after this tick returns, so a window the click opens gets its answers.
                top.BeginInvoke((MethodInvoker)b.PerformClick);
            };
            t.Start();
        }

        /// <summary>
        /// Depth-first search through nested controls. Disabled buttons are skipped, so a step
        /// waits while a button is greyed out.
        /// </summary>
        private static Button FindButton(Control c, string text)
        {
            foreach (Control child in c.Controls)
            {
                Button b = child as Button;
                if (b != null && b.Text == text && b.Enabled && b.Visible) return b;
                Button inner = FindButton(child, text);
                if (inner != null) return inner;
            }
            return null;
        }

        private static T Field<T>(object o, string name)
        {
            // GetField returns null for an unknown name, so a renamed field fails here with a
            // NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void OnUi(Action a)
        {
            Exception failed = null;
            // An exception on the UI thread is kept and rethrown on the test thread, wrapped, so
            // xUnit reports it.
            Thread ui = new Thread(() => { try { a(); } catch (Exception e) { failed = e; } });
            // WinForms windows need a single-threaded apartment thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waits 180 s, twice Answer's 90 s limit, so a stuck window is normally closed first.
            Assert.True(ui.Join(180000), "the window did not close");
            if (failed != null) throw new Exception("on the UI thread", failed);
        }
    }
}
