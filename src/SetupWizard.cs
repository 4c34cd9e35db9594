/*
 * Builds one window that serves both as first-run sign-in and as the later settings dialog, with
 * _firstRun choosing labels and extra steps. OnGo checks the input and decides whether earlier
 * files must be moved aside, all before changing anything. It then starts a background thread that
 * saves the credentials, tests them and restores the old ones if the test fails. Only after a
 * working login does the thread release the old folder, move files aside, switch the sync folder
 * and claim it. On first run it also shows the folder picker and starts the download. Results come
 * back through Finish, which marshals onto the UI thread, while SetBusy locks the form in the
 * meantime.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace Teltalor
{
    // Sign-in and setup window. Doubles as the Settings dialog afterwards.
    internal class SetupWizard : Form
    {
        /// <summary>
        /// Unscaled width handed to Ui.PrepareForm; inner sizes below go through Ui.Scale so they
        /// follow the display scaling.
        /// </summary>
        private const int DesignWidth = 460;

        /// <summary>
        /// True for the first sign-in. It changes the texts, hides the notification choice, and
        /// enables the folder picker and the first download after connecting.
        /// </summary>
        private readonly bool _firstRun;

        private TextBox _txtServer;
        private TextBox _txtUser;
        private TextBox _txtPass;
        private TextBox _txtFolder;
        private Button _btnBrowse;
        private Button _btnGo;
        private Button _btnCancel;
        private Label _lblStatus;
        private ProgressBar _bar;
        private CheckBox _chkNotify;

        public SetupWizard(bool firstRun)
        {
            _firstRun = firstRun;
            BuildUi();
        }

        private void BuildUi()
        {
            FlowLayoutPanel col = Ui.PrepareForm(this,
                "Teltalor Pro Cloud Drive",
                DesignWidth,
                "Teltalor Pro Cloud Drive",
                _firstRun ? "Connect this computer to your account." : "Update your connection details.");

            // Usable width of the column; every full-width control and the folder row are sized
            // from it.
            int width = Ui.Inner(col);
            int gap = Ui.Scale(this, 12);
            int small = Ui.Scale(this, 4);

            // The address is not asked; the hidden field only carries the saved value.
            _txtServer = Ui.Field(this, Settings.ServerUrl, width);
            _txtServer.Visible = false;

            Add(col, Ui.Caption(this, "Username", width), 0, small);
            _txtUser = Ui.Field(this, Settings.User, width);
            // Once signed in, the username is shown but can't be typed over.
            if (!_firstRun && !string.IsNullOrEmpty(Settings.User)) _txtUser.ReadOnly = true;
            Add(col, _txtUser, 0, small);
            Add(col, Ui.Caption(this, _txtUser.ReadOnly
                ? "To use a different login, choose Sign out from the Teltalor menu."
                : "Your Teltalor username - not your email address.", width), 0, gap);

            Add(col, Ui.Caption(this, "Password", width), 0, small);
            _txtPass = Ui.Field(this, "", width);
            _txtPass.UseSystemPasswordChar = true;
            Add(col, _txtPass, 0, gap);

            // The folder on this PC and the Browse button share one row.
            Add(col, Ui.Caption(this, "Teltalor folder on this computer", width), 0, small);
            int btnWidth = Ui.Scale(this, 84);
            int gapBtw = Ui.Scale(this, 8);
            Panel folderRow = new Panel();
            folderRow.Width = width;
            folderRow.Height = Ui.Scale(this, 26);
            folderRow.BackColor = Color.Transparent;
            folderRow.Margin = new Padding(0, 0, 0, gap);

            // The text box gets the width left after the button and the gap. With a 400-pixel row
            // and Scale leaving 84 and 8 unchanged, the box is 308 wide and Browse starts at 316.
            _txtFolder = Ui.Field(this, Settings.SyncFolder, width - btnWidth - gapBtw);
            _txtFolder.Left = 0;
            _txtFolder.Top = 0;

            _btnBrowse = Ui.Secondary(this, "Browse", btnWidth, 26);
            _btnBrowse.Left = width - btnWidth;
            _btnBrowse.Top = 0;
            _btnBrowse.Click += new EventHandler(OnBrowse);

            folderRow.Controls.Add(_txtFolder);
            folderRow.Controls.Add(_btnBrowse);
            col.Controls.Add(folderRow);

            // Only the settings form offers this choice; the first-run window leaves it out.
            if (!_firstRun)
            {
                // Exists only when not first run, so SetBusy and OnGo test it for null before
                // using it.
                _chkNotify = new CheckBox();
                _chkNotify.Text = "Tell me when files arrive from the drive";
                _chkNotify.Checked = Settings.NotifyFilesUpdated;
                _chkNotify.AutoSize = false;
                _chkNotify.Width = width;
                _chkNotify.Height = Ui.Scale(this, 24);
                _chkNotify.Font = Brand.Body(9.5f);
                _chkNotify.ForeColor = Brand.TextLight;
                _chkNotify.BackColor = Brand.Navy;
                Add(col, _chkNotify, 0, small);
                Add(col, Ui.Caption(this,
                    "Problems, updates and removed shared folders are always shown.", width), 0, gap);
            }

            _bar = new ProgressBar();
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Width = width;
            _bar.Height = Ui.Scale(this, 8);
            _bar.Visible = false;
            _bar.Margin = new Padding(0, 0, 0, small);
            col.Controls.Add(_bar);

            _lblStatus = Ui.Body(this,
                _firstRun ? "Your files will download after connecting."
                          : "Change what you need, then press Save.", width);
            Add(col, _lblStatus, 0, gap);

            // The same button is Connect or Save; AcceptButton below makes Enter press it.
            _btnGo = Ui.Primary(this, _firstRun ? "Connect" : "Save", Ui.Scale(this, 150), 36);
            _btnGo.Click += new EventHandler(OnGo);
            _btnCancel = Ui.Secondary(this, "Cancel", Ui.Scale(this, 84), 36);
            // Closes with Cancel; SetBusy disables this button while the worker runs.
            _btnCancel.Click += new EventHandler(delegate(object s, EventArgs e)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            });
            col.Controls.Add(Ui.ButtonRow(this, width, _btnGo, _btnCancel));

            AcceptButton = _btnGo;
            CancelButton = _btnCancel;
            // The close box is held off while busy too, as Cancel is; a finished sign-in still
            // closes with OK.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // A disabled Cancel button is the busy signal. A user close is refused while busy,
                // except after Finish(true) has set DialogResult to OK, so the successful Close is
                // let through.
                if (e.CloseReason == CloseReason.UserClosing && !_btnCancel.Enabled && DialogResult != DialogResult.OK) e.Cancel = true;
            };
        }

        /// <summary>
        /// Margins give vertical spacing inside the flow column; gapAbove is 0 at every call here.
        /// </summary>
        private void Add(Control parent, Control c, int gapAbove, int gapBelow)
        {
            c.Margin = new Padding(0, gapAbove, 0, gapBelow);
            parent.Controls.Add(c);
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Choose where your Teltalor folder should live";
                if (fb.ShowDialog(this) == DialogResult.OK)
                {
                    // A "Teltalor" subfolder is appended, so picking a folder that already has
                    // content, such as Documents, does not make that folder itself the sync
                    // folder.
                    _txtFolder.Text = Path.Combine(fb.SelectedPath, "Teltalor");
                }
            }
        }

        /// <summary>
        /// One switch for every input, so the form cannot be edited or closed with Cancel while the
        /// worker thread reads these values' results; the status text changes in the same call.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _txtServer.Enabled = !busy;
            _txtUser.Enabled = !busy;
            _txtPass.Enabled = !busy;
            _txtFolder.Enabled = !busy;
            _btnBrowse.Enabled = !busy;
            _btnGo.Enabled = !busy;
            _btnCancel.Enabled = !busy;
            if (_chkNotify != null) _chkNotify.Enabled = !busy;
            _lblStatus.Text = status;
        }

        private void OnGo(object sender, EventArgs e)
        {
            // A trailing slash is removed, so "server/" and "server" are saved alike; the field is
            // hidden, so it normally holds the saved address.
            string server = _txtServer.Text.Trim().TrimEnd('/');
            if (server.Length == 0) server = Settings.ServerUrl;
            string user = _txtUser.Text.Trim();
            string pass = _txtPass.Text;
            string folder = _txtFolder.Text.Trim();

            // Each check below returns with a message and leaves settings untouched.
            if (user.Length == 0 || folder.Length == 0)
            {
                _lblStatus.Text = "Please fill in your username and folder.";
                return;
            }
            // Leaving the password blank keeps the one already saved, which only makes
            // sense once there is one to keep.
            if (pass.Length == 0 && Settings.PassObscured.Length == 0)
            {
                _lblStatus.Text = "Please enter your password.";
                return;
            }
            // Any '@' is taken as an email address and rejected, with a message pointing to the
            // account page.
            if (user.IndexOf('@') >= 0)
            {
                MessageBox.Show(
                    "That looks like an email address.\r\n\r\n" +
                    "Teltalor needs your username instead. You will find it on your account page " +
                    "online - open " + Settings.WebBaseUrl + "/account and look at the top right.",
                    "Use your username, not your email", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _lblStatus.Text = "Enter your username, not your email address.";
                return;
            }

            // Decide what would happen BEFORE anything is changed, so the dialog can say it -
            // and so declining it really does change nothing.
            string previous = Settings.User;
            string theirs;
            string asideTo = null;
            // theirs receives the login the folder's files belong to, or null when that is not
            // known, which the message below words as an earlier sign-in.
            if (FolderOwner.NeedsAside(folder, user, out theirs))
            {
                // Folders such as this one are refused outright rather than moved aside.
                if (FolderOwner.IsProtectedFolder(folder))
                {
                    _lblStatus.Text = "That folder already holds other files. Choose a folder of its " +
                        "own for Teltalor, for example " + AppPaths.DefaultSyncFolder + ".";
                    return;
                }
                // The destination is worked out now so the dialog can show the exact path before
                // anything moves.
                asideTo = FolderOwner.AsidePath(folder, theirs, DateTime.Now);

                DialogResult sure = MessageBox.Show(
                    "The Teltalor folder on this computer already holds files from " +
                    (theirs != null ? "the login \"" + theirs + "\"" : "an earlier sign-in") + ".\r\n\r\n" +
                    "To keep logins apart, those files will be moved to\r\n\r\n" +
                    "    " + asideTo + "\r\n\r\n" +
                    "and \"" + user + "\" starts with an empty Teltalor folder, filled from the " +
                    "drive. Nothing is deleted, and nothing in that folder is uploaded to \"" +
                    user + "\".",
                    "Teltalor Pro Cloud Drive", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                // Declining returns before SetBusy or any settings write, so the folder and the
                // account stay as they were.
                if (sure != DialogResult.OK)
                {
                    _lblStatus.Text = "Not signed in. The Teltalor folder was left as it was.";
                    return;
                }
            }

            // A new login means either files are being set aside or the username differs from the
            // one saved before this attempt; it later decides whether sync records are forgotten.
            bool newLogin = asideTo != null || !FolderOwner.SameLogin(previous, user);
            // Saved at once, before the worker, so the choice holds even if the sign-in below
            // fails.
            if (_chkNotify != null) Settings.NotifyFilesUpdated = _chkNotify.Checked;

            SetBusy(true, "Connecting to your Teltalor account…");

            // The network test and file moves run here so the window stays responsive; every exit
            // path goes through Finish.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    // The previous server and password are kept so a failed test can restore them,
                    // and the user comes from previous, captured before any change.
                    string oldServer = Settings.ServerUrl, oldPass = Settings.PassObscured;
                    Settings.ServerUrl = server;
                    Settings.User = user;
                    // An empty password keeps the stored obscured one; OnGo has already refused
                    // this when none is stored.
                    if (pass.Length > 0)
                    {
                        bool obscured;
                        string hidden = Engine.ObscurePassword(pass, out obscured);
                        // If obscuring fails, nothing has been saved yet, though ServerUrl and
                        // User have been set in memory.
                        if (!obscured)
                        {
                            Finish(false, "Could not prepare credentials. Is teltalor-engine.exe present?");
                            return;
                        }
                        Settings.PassObscured = hidden;
                    }
                    // Saved before TestConnection, which reads these settings; a failed test
                    // puts the earlier login details back, so it changes nothing.
                    Settings.Save();
                    // The filters file is rewritten from the freshly saved settings before the
                    // connection test runs.
                    Engine.WriteFiltersFile();

                    string error;
                    if (!Engine.TestConnection(out error))
                    {
                        // Restores all three values and saves again, so the settings file ends as
                        // it was before Connect was pressed.
                        Settings.ServerUrl = oldServer;
                        Settings.User = previous;
                        Settings.PassObscured = oldPass;
                        Settings.Save();
                        Finish(false, "Could not sign in. Check the address, username and " +
                            "password.");
                        return;
                    }

                    // Moving to a different folder: the old one has to be let go first, once the
                    // login is known to work.
                    if (!_firstRun && !string.IsNullOrEmpty(Settings.SyncFolder) &&
                        !FolderOwner.SamePath(Settings.SyncFolder, folder))
                    {
                        // Must succeed before the new folder is written into Settings; on failure
                        // the folder has not changed yet, so pressing Connect again starts over
                        // cleanly.
                        string holdUp = OnDemandHost.BeforeFolderGoes();
                        // A non-null result is the reason the old folder could not be released,
                        // shown to the user; Settings.SyncFolder still names the old folder at
                        // this point.
                        if (holdUp != null)
                        {
                            Finish(false, "The Teltalor folder could not be moved yet: " + holdUp +
                                ". Close anything open from it, then press Connect again.");
                            return;
                        }
                    }

                    if (asideTo != null)
                    {
                        // A null return means success; any text is the reason for failure, and the
                        // sync folder has not been switched yet.
                        string err = FolderOwner.MoveAside(folder, asideTo);
                        if (err != null)
                        {
                            Finish(false, "Could not move the earlier files aside: " + err +
                                ". Close anything open from the Teltalor folder, then press " +
                                "Connect again.");
                            return;
                        }
                    }

                    // The folder changes only now, so a failed sign-in leaves the old one in
                    // use and another login's folder is never taken for this one's.
                    Settings.SyncFolder = folder;
                    // A different login must not open the previous one's state as its own.
                    if (newLogin || _firstRun) FolderOwner.ForgetSyncRecords();

                    // Created after the move aside, so the folder is empty for the new login;
                    // Claim then records this user as its owner.
                    Directory.CreateDirectory(folder);
                    FolderOwner.Claim(folder, user);
                    Settings.Initialised = true;
                    Settings.Save();

                    // The first sign-in, and only the first: afterwards the choice of folders
                    // is a matter for Settings.
                    if (_firstRun)
                    {
                        // Invoke blocks the worker until the UI thread has run the delegate, so
                        // the status shows before the fetch begins.
                        Invoke(new MethodInvoker(delegate
                        {
                            _lblStatus.Text = "Reading your folders…";
                        }));

                        // Fetched on the worker thread; only showing the picker needs the UI
                        // thread.
                        DriveFolderList all = DriveFolders.Fetch();
                        bool chose = false;
                        Invoke(new MethodInvoker(delegate
                        {
                            // The picker is modal to this form, and Invoke holds the worker until
                            // it closes, so chose is set before it is read below.
                            using (FolderPicker picker = new FolderPicker(true, all))
                            {
                                chose = picker.ShowDialog(this) == DialogResult.OK;
                            }
                        }));

                        // No answer means no exclusions: the list is emptied and the filters file
                        // is rewritten to match.
                        if (!chose)
                        {
                            // Pressing Cancel - or clicking X - keeps everything, which is the
                            // safe reading: the person who gave no answer did not ask for
                            // anything to be left out.
                            Settings.ExcludedFolders = new string[0];
                            Settings.Save();
                            Engine.WriteFiltersFile();
                        }

                        FirstDownload.Begin();

                        Invoke(new MethodInvoker(delegate
                        {
                            _lblStatus.Text = "All set. Your files are copying to this PC now.";
                        }));
                    }

                    Settings.Initialised = true;
                    Settings.Save();

                    // Finish(true) sets DialogResult to OK, which is what lets the closing guard
                    // allow this close.
                    Finish(true, "All set.");
                }
                catch (Exception ex)
                {
                    Finish(false, "Unexpected problem: " + ex.Message);
                }
            });
            // A background thread does not keep the process alive if the app exits mid sign-in.
            worker.IsBackground = true;
            worker.Start();
        }

        private void ReportProgress(SyncProgress p)
        {
            MethodInvoker ui = delegate
            {
                if (p.TotalBytes > 0)
                {
                    _bar.Visible = true;
                    _bar.Value = Math.Max(0, Math.Min(100, p.Percent));
                }
                _lblStatus.Text = p.Describe();
            };
            try { BeginInvoke(ui); } catch (Exception) { }
        }

        /// <summary>
        /// Safe to call from the worker: BeginInvoke queues the UI change without waiting for it.
        /// Success closes with OK; failure hides the bar, re-enables the form and shows the
        /// message.
        /// </summary>
        private void Finish(bool ok, string message)
        {
            MethodInvoker ui = delegate
            {
                if (ok)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    _bar.Visible = false;
                    SetBusy(false, message);
                }
            };
            // Errors from BeginInvoke, for example once the window is gone, are ignored.
            try { BeginInvoke(ui); } catch (Exception) { }
        }
    }
}
