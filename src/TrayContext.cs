using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Teltalor
{
    internal class TrayContext : ApplicationContext, IStatusHost
    {
        private const string AppTitle = "Teltalor Pro Cloud Drive";
        private const string RunKeyName = "TeltalorProCloudDrive";

        internal const string QuitQuestion = "Files kept online only cannot be opened while Teltalor is closed, and nothing is synced.\r\n\r\nTeltalor starts again when you next sign in to Windows, or when you open it from the Start menu.\r\n\r\nClose Teltalor now?";

        private NotifyIcon _icon;
        private ToolStripMenuItem _miStatus;
        private ToolStripMenuItem _miSyncNow;
        private ToolStripMenuItem _miPause;
        private System.Windows.Forms.Timer _timer;
        private volatile bool _syncRunning;
        private volatile bool _holdSyncs;
        private bool _pendingForce;
        private string _openUrlAfterSync;
        private MainWindow _window;
        private SyncProgress _progress;
        private bool _lastRunWasRebuild;

        private string _lastStatus = "Starting…";
        private DateTime _lastDriveReadUtc = DateTime.MinValue;
        private DateTime _nextTickUtc = DateTime.MinValue;
        private DateTime _syncStartedUtc = DateTime.MinValue;
        private DateTime _syncStartedLocal = DateTime.Now;
        private TrayState _state = TrayState.Starting;
        private string[] _problemFiles = new string[0];
        private ProblemKind _problemKind = ProblemKind.Generic;
        private DateTime _problemSinceLocal = DateTime.MinValue;
        private WaitKind _waitKind = WaitKind.None;
        private bool _needsAttention;
        // After a problem, back off before hitting the drive again - it needs the
        // user to act.
        private DateTime _nextProbeUtc = DateTime.MinValue;
        // Report each distinct problem once, not on every failed attempt.
        private string _lastProblem;
        private int _consecutiveErrors;
        private int _stuckRuns;
        private volatile bool _doctorBusy;
        private bool _problemDialogOpen;
        private bool _userSyncQueued;
        private volatile SyncActivity _activity;
        private SyncActivity _lastActivity;
        private bool _runIsRebuild;
        private bool _runForDrive;
        private string _problemText;
        private Action _balloonClick;
        private System.Windows.Forms.Timer _foldersTimer;
        private volatile bool _foldersBusy;
        private System.Windows.Forms.Timer _updateTimer;
        private bool _updateStopAsked;
        private System.Windows.Forms.Timer _countdown;
        private System.Windows.Forms.Timer _updateWait;
        private System.Windows.Forms.Timer _iconTimer;
        private int _iconFrame;
        private volatile bool _updateBusy;
        private string _updateReadyPath;
        private string _updateReadyVersion;
        private bool _updating;
        private readonly bool _justUpdated;
        private volatile bool _tidyBusy;
        private bool _fullNoticeSaid;
        private WhatsNewWindow _whatsNew;
        private System.Windows.Forms.Timer _settleTimer;
        private string _roomOutput;
        // Until this time a new notice about arrived files is held back.
        private DateTime _filesNoticeHoldUtc = DateTime.MinValue;
        // Files that arrived while the last notice was still being held. They are
        // counted and shown together in the next one.
        private readonly List<string> _heldArrivals = new List<string>();
        private int _heldCount;
        /// <summary>A tips window is one person's, and only one may stand.</summary>
        private QuickTips _tips;
        // Frame of the pop playing on the tray icon, or -1 when no pop is playing.
        private int _popFrame = -1;
        private TrayState _shownState = TrayState.Starting;

        public TrayContext() : this(false)
        {
        }

        public TrayContext(bool justUpdated)
        {
            _justUpdated = justUpdated;
            BuildIcon();
            EnsureAutostart();
            // Files skipped by an earlier version sync again, once.
            try
            {
                int dropped = Settings.ClearSkippedFilesOnce();
                if (dropped > 0)
                {
                    Engine.LogLine("v2.9.2: " + dropped + " previously skipped file(s) will sync again.");
                }
            }
            catch (Exception) { }
            Engine.WriteFiltersFile();
            Engine.ReleaseDeadLocks();
            ShellIntegration.Register();
            ShareIpc.StartListener(OnSharePathReceived);
            // Scrub passwords an earlier version wrote into the sync log.
            new Thread(() => {
                try { int s = Engine.ScrubPasswordsFromLog(); if (s > 0) Engine.LogLine("v2.9.8: removed " + s + " line(s) an earlier version wrote into this log that it should not have."); }
                catch (Exception) { } }) { IsBackground = true }.Start();

            ChangeCheck.Watch(Settings.SyncFolder);
            ChangeCheck.LocalChangeNoticed += OnLocalChangeNoticed;

            // Problems reported by Files on demand are made visible wherever the
            // user is looking.
            OnDemandHost.Tell = (title, text) => {
                try { _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() =>
                            Balloon(title, text, ToolTipIcon.Warning, () => ShowWindow()))); }
                catch (Exception) { }
            };
            // News from Files on demand is shown as information.
            OnDemandHost.Coming = (title, text) => {
                try { _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() =>
                            Balloon(title, text, ToolTipIcon.Info, () => ShowWindow()))); }
                catch (Exception) { }
            };

            // The work that keeps space free belongs to the program, not to whether
            // a window happens to be open.
            OnDemandHost.Begin(() => _syncRunning, () => _holdSyncs,
                () => ChangeCheck.SyncWanted(),
                // A round of making room has ended - see OnRoomRoundEnded.
                (freed) => OnRoomRoundEnded(freed));

            // The sync timer's interval is recomputed on every tick, so a change to
            // ChangeCheck.Active or to the settings takes effect at the next cycle. _nextTickUtc
            // is a guess for display only.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = NextTickMs();
            _timer.Tick += (s, e) => {
                _timer.Interval = NextTickMs();
                _nextTickUtc = DateTime.UtcNow.AddMilliseconds(_timer.Interval);
                StartSync(false, false, false);
            };
            _timer.Start();
            // This overrides the time set by the first tick's interval. It matches the one-off
            // kick timer below, which really starts the first sync.
            _nextTickUtc = DateTime.UtcNow.AddSeconds(FirstDownload.Pending() ? 2 : 15);

            _foldersTimer = new System.Windows.Forms.Timer();
            _foldersTimer.Interval = 90 * 1000;
            // The first folder list is fetched after 90 seconds, then every 30 minutes.
            _foldersTimer.Tick += (s, e) => { _foldersTimer.Interval = 30 * 60 * 1000; RefreshFolderList(); };
            _foldersTimer.Start();

            // Keep the disk free even when the sync window is closed. Only ever acts on
            // folders kept online only, never your own files.
            {
                var tidy = new System.Windows.Forms.Timer();
                tidy.Interval = 25 * 1000;
                // Each of these one-shot timers stops and disposes itself inside its own tick.
                tidy.Tick += (s, e) => { tidy.Stop(); tidy.Dispose(); RunTidy(); };
                tidy.Start();
            }

            {
                // The first sync starts from this process soon after start-up,
                // sooner while a first copy is still pending.
                var kick = new System.Windows.Forms.Timer();
                kick.Interval = FirstDownload.Pending() ? 2000 : 15000;
                kick.Tick += (s, e) => { kick.Stop(); kick.Dispose(); StartSync(false, false, false); };
                kick.Start();
            }

            // Check for an update 45 seconds after start, then about every 15
            // minutes (jittered so a fleet does not check in lock-step), and install
            // as soon as nothing is in the way.
            _updateTimer = new System.Windows.Forms.Timer();
            _updateTimer.Interval = 45 * 1000;
            _updateTimer.Tick += (s, e) => {
                // An example: the interval lands between 15:00 and 17:00 minutes.
                _updateTimer.Interval = 15 * 60 * 1000 + Jitter.Next(0, 2 * 60 * 1000);
                CheckForUpdate(); TryInstallUpdate();
            };
            _updateTimer.Start();

            // The first run after an update says so - a silent update is
            // indistinguishable from working, so it is worth saying once.
            if (_justUpdated) ReportUpdate();
            else
            {
                // Not started as an update, but the record names the version
                // running now: clear it.
                try
                {
                    // A leftover record that names the version now running can only be stale, so
                    // it is cleared and ReportUpdate will not misread it later.
                    if (string.Equals(Settings.UpdateTriedVersion, Updater.Version,
                                      StringComparison.Ordinal))
                    {
                        Settings.UpdateTriedVersion = "";
                        Settings.UpdateTriedUtc = "";
                        Settings.Save();
                    }
                }
                catch (Exception) { }
            }
        }

        private static readonly Random Jitter = new Random();

        private static int NextTickMs()
        {
            // While changes are being watched, check every CheckSeconds; otherwise
            // every IntervalMinutes. Both are jittered.
            if (ChangeCheck.Active) return Settings.CheckSeconds * 1000 + Jitter.Next(0, 10 * 1000);
            return Settings.IntervalMinutes * 60 * 1000 + Jitter.Next(0, 30 * 1000);
        }

        /// <summary>How often a check happens, in words for the person reading.</summary>
        public static string CheckEvery()
        {
            int s = Settings.CheckSeconds;
            if (s == 60) return "every minute";
            // Examples: 120 gives "every 2 minutes", 90 gives "every 90 seconds".
            if (s % 60 == 0) return "every " + (s / 60) + " minutes";
            return "every " + s + " seconds";
        }

        /// <summary>What is new in this version. Opened by hand and, once,
        /// after an update - marks it seen for this version.</summary>
        private void ShowWhatsNew()
        {
            try
            {
                // The version is marked as seen before the window opens, so the delayed open in
                // ReportUpdate is skipped if the person got there first.
                Settings.WhatsNewSeen = Updater.Version;
                Settings.Save();
                if (_whatsNew != null && !_whatsNew.IsDisposed)
                {
                    _whatsNew.Activate();
                    return;
                }
                _whatsNew = new WhatsNewWindow(Updater.Version);
                _whatsNew.Show();
                _whatsNew.Activate();
            }
            catch (Exception) { }
        }

        // A manual check, from the menu. Installs an update that is already
        // downloaded; otherwise checks for one and says what it found.
        private void CheckForUpdateByHand()
        {
            // When an update is already downloaded, the manual check installs it instead of
            // checking again, so it is not downloaded twice.
            if (_updateReadyPath != null) { TryInstallUpdate(); return; }
            if (_updateBusy) return;
            Toast.Show("Checking for a new version", "This takes a few seconds.", ToastKind.Info, null, 4);
            _updateBusy = true;
            new Thread(() => {
                string version, note;
                string path = Updater.Prepare(out version, out note);
                try
                {
                    // Invoke runs on the UI thread. This works because the menu handle was forced
                    // into existence in BuildIcon.
                    _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                    {
                        _updateBusy = false;
                        if (path != null)
                        {
                            _updateReadyPath = path;
                            _updateReadyVersion = version;
                            Engine.LogLine("v3.0.3 update: version " + version + " found by hand; installing now.");
                            TryInstallUpdate();
                        }
                        else if (note != null && note.StartsWith("up to date"))
                        {
                            Toast.Show("You have the newest version",
                                "Version " + Updater.Version + " is the latest.", ToastKind.Success, null, 5);
                        }
                        else
                        {
                            Toast.Show("Could not check for updates",
                                "Teltalor tries again by itself in a few minutes. (" + (note ?? "no answer") + ")",
                                ToastKind.Warning, null, 7);
                        }
                    }));
                }
                catch (Exception) { _updateBusy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Check on its own, and download quietly when one is there.
        /// Installing is left to TryInstallUpdate.</summary>
        private void CheckForUpdate()
        {
            if (!Settings.AutoUpdateEnabled) return;
            if (_updateBusy || _updating || _updateReadyPath != null) return;
            _updateBusy = true;
            new Thread(() => {
                string version, note;
                string path = Updater.Prepare(out version, out note);
                try
                {
                    _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                    {
                        _updateBusy = false;
                        if (path != null)
                        {
                            _updateReadyPath = path;
                            _updateReadyVersion = version;
                            Engine.LogLine("v2.9.5 update: version " + version + " downloaded and checked (signed by Teltalor Group Ltd); " + (Settings.UpdateImmediately ? "it installs now (v3.0.3: straight away)." : "it installs at the next quiet moment."));
                            TryInstallUpdate();
                        }
                        else if (note != null && note != "no update information"
                                 && !note.StartsWith("up to date") && note.IndexOf("(404)", StringComparison.Ordinal) < 0)
                        {
                            // Quiet on its own, but logged ("no update information"
                            // is every user's normal state and is not logged).
                            Engine.LogLine("v2.9.5 update: not installed - " + note + ". Trying again later.");
                        }
                    }));
                }
                catch (Exception) { _updateBusy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Install a downloaded update - but only when Teltalor is not part-way
        /// through something, and nobody is being asked a question. Teltalor closes
        /// briefly and the new version opens itself.</summary>
        private void TryInstallUpdate()
        {
            // This is the quiet-moment installer. It installs only when every sign of activity is
            // absent; otherwise it returns and waits to be called again from a later sync, skip or
            // tick.
            if (_updateReadyPath == null || _updating) return;
            // v3.0.3: install the moment one is downloaded.
            if (Settings.UpdateImmediately) { InstallStraightAway(); return; }
            // Never updates during a sync, a pending dialog, or while the person
            // might be saving changes into Teltalor.
            if (_syncRunning || _problemDialogOpen || ChangeCheck.ChangedWithinSeconds(30)) return;
            // A sync the person asked for, or a website waiting to open after
            // one, also counts as something still running.
            if (_userSyncQueued || _openUrlAfterSync != null) return;
            // The downloaded file may have been removed. The path is dropped, so the next check
            // downloads it again.
            if (!File.Exists(_updateReadyPath)) { _updateReadyPath = null; return; }
            // A modal window is something the person is looking at. Installing now
            // would close Teltalor under them.
            foreach (Form f in Application.OpenForms)
            {
                if (f.Visible && f.Modal) return;
            }
            // _updating is set before anything else, so repeated calls during the launch return
            // early.
            _updating = true;
            // Record the attempt BEFORE launching, so the next start knows an
            // update was being applied to this version and can say what happened.
            Settings.UpdateTriedVersion = _updateReadyVersion;
            Settings.UpdateTriedUtc = DateTime.UtcNow.ToString("o");
            Settings.Save();
            Engine.LogLine("v2.9.5 update: installing version " + _updateReadyVersion + " now. The old version closes and the new one starts by itself.");
            string fail;
            if (!Updater.Launch(_updateReadyPath, _updateReadyVersion, out fail))
            {
                _updating = false;
                _updateReadyPath = null;
                Engine.LogLine("v2.9.5 update: could not start the installer - " + fail + ". Trying again later.");
                return;
            }
            SetStatus("Updating to version " + _updateReadyVersion + "…");
            SetState(TrayState.Updating);
            // QuitApp runs only after the installer process has started. On failure the program
            // keeps running on the old version.
            QuitApp();
        }

        /// <summary>Several syncs in a row lost their connection to the drive.
        /// Test the drive and decide what to do next - see ConnectionDoctor.</summary>
        private void CheckStuckConnection(string when, string output)
        {
            _waitKind = WaitKind.Retry;
            SetState(TrayState.Waiting);
            // One test at a time. Later failures in a row only refresh the waiting state.
            if (_doctorBusy) return;
            _doctorBusy = true;
            new Thread(() => DoctorWork(when, output)) { IsBackground = true }.Start();
        }

        private void DoctorWork(string when, string output)
        {
            // Is the drive reachable right now?
            string said;
            // The network test runs on this worker thread. The decision is made on the UI thread
            // with the current _stuckRuns.
            bool answers = ConnectionDoctor.DriveAnswers(out said);
            try
            {
                _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                {
                    _doctorBusy = false;
                    var step = ConnectionDoctor.Decide(_stuckRuns, answers,
                                                        ConnectionDoctor.LastSelfRestartUtc, DateTime.UtcNow);
                    Engine.LogLine("v3.0.4: " + _stuckRuns + " syncs in a row lost their connection to the drive; test: " + said + "; next: " + step + ".");
                    if (step == ConnectionDoctor.Step.RestartApp)
                    {
                        // Restarting only helps when the drive is fine. Doing it when it is
                        // not would just cost remote workers their session.
                        Settings.RecoverRestartUtc = DateTime.UtcNow.ToString("o");
                        Settings.Save();
                        Engine.LogLine("v3.0.4: restarting Teltalor to clear this PC's connection to the drive.");
                        try
                        {
                            Toast.Show("Teltalor is restarting itself",
                                "This PC's connection to the drive got stuck. Restarting Teltalor usually clears it.",
                                ToastKind.Info, null, 5);
                            // The new process starts with "--restarted" before this one quits.
                            // RecoverRestartUtc is saved first, so Decide can limit how often the
                            // program restarts itself.
                            Process.Start(Application.ExecutablePath, "--restarted");
                            QuitApp();
                        }
                        catch (Exception) { }
                    }
                    else if (step == ConnectionDoctor.Step.RestartPc)
                    {
                        EnterAttention("This PC's connection to the drive is stuck. Restarting this PC fixes it.",
                                       when, output, ProblemKind.RestartPc);
                        try
                        {
                            Toast.Show("Restart required", "This PC needs a restart to get syncing again. Click here, save your work, then press Restart now.",
                                ToastKind.Warning, () => ShowWindow(), 12);
                        }
                        catch (Exception) { }
                    }
                    else if (step == ConnectionDoctor.Step.CannotReach)
                    {
                        EnterAttention(Engine.DescribeProblem(output), when, output, ProblemKind.Generic);
                    }
                }));
            }
            catch (Exception) { _doctorBusy = false; }
        }

        /// <summary>
        /// This path installs immediately. It stops new syncs, asks a running sync to stop, waits
        /// for dialogs to close, and then shows a 10-second countdown before GoInstall.
        /// </summary>
        private void InstallStraightAway()
        {
            if (!File.Exists(_updateReadyPath)) { _updateReadyPath = null; return; }
            // A countdown that is already running wins. Calling again does not restart the 10
            // seconds.
            if (_countdown != null) return;

            // Stop creating new work, and stop the sync already running so the
            // database is closed before the installer touches anything.
            _holdSyncs = true;
            if (_syncRunning)
            {
                // The stop request is sent once per ready update. Later polls only wait for the
                // sync to end.
                if (!_updateStopAsked)
                {
                    _updateStopAsked = true;
                    Engine.RequestUpdateStop();
                    Engine.LogLine("v3.0.3 update: version " + _updateReadyVersion + " is ready, so the sync that is running is being stopped to install it now.");
                    SetStatus("Stopping to update to version " + _updateReadyVersion + "…");
                }
                WaitThenInstall();
                return;
            }

            bool busyLooking = _problemDialogOpen || _openUrlAfterSync != null;
            foreach (Form f in Application.OpenForms) { if (f.Visible && f.Modal) busyLooking = true; }
            if (busyLooking) { WaitThenInstall(); return; }

            // A poll timer that is still waiting is no longer needed once the countdown starts.
            if (_updateWait != null) { _updateWait.Stop(); _updateWait.Dispose(); _updateWait = null; }
            var v = _updateReadyVersion;
            SetStatus("Updating to version " + v + " in 10 seconds…");
            SetState(TrayState.Updating);
            Toast.Show("Updating to version " + v,
                       "Teltalor closes for a moment and opens again by itself. Your files are safe.",
                       ToastKind.Update, () => ShowWindow(), 10);
            _countdown = new System.Windows.Forms.Timer();
            _countdown.Interval = 10 * 1000;
            // The timer disposes itself and nulls the field before GoInstall, so a later call to
            // InstallStraightAway can start a new countdown if this one fails.
            _countdown.Tick += (s, e) => { _countdown.Stop(); _countdown.Dispose(); _countdown = null; GoInstall(); };
            _countdown.Start();
        }

        /// <summary>Checks again after a few seconds and installs when nothing is
        /// asking anything. A timer already waiting is left alone.</summary>
        private void WaitThenInstall()
        {
            // Only one poll timer exists at a time. Repeated waits do not stack timers.
            if (_updateWait != null) return;
            _updateWait = new System.Windows.Forms.Timer();
            _updateWait.Interval = 3000;
            _updateWait.Tick += (s, e) => {
                // The field is cleared before installing, so InstallStraightAway can arm a new
                // wait if it is still busy.
                var t = _updateWait; _updateWait = null;
                if (t != null) { t.Stop(); t.Dispose(); }
                if (_updateReadyPath != null && !_updating) InstallStraightAway();
            };
            _updateWait.Start();
        }

        /// <summary>The countdown finished: install for real now.</summary>
        private void GoInstall()
        {
            // The countdown may end after a manual install or a failed one has changed state.
            // Those cases return here.
            if (_updateReadyPath == null || _updating) return;
            if (!File.Exists(_updateReadyPath))
            {
                _updateReadyPath = null;
                // A missing file undoes everything InstallStraightAway held: syncs resume and the
                // engine's stop request is withdrawn.
                _holdSyncs = false;
                Engine.ClearUpdateStop();
                return;
            }
            _updating = true;
            // Record the attempt BEFORE launching, so the next start knows an
            // update was being applied to this version and can say what happened.
            Settings.UpdateTriedVersion = _updateReadyVersion;
            Settings.UpdateTriedUtc = DateTime.UtcNow.ToString("o");
            Settings.Save();
            Engine.LogLine("v3.0.3 update: installing version " + _updateReadyVersion + " now. The old version closes and the new one starts by itself.");
            string fail;
            if (!Updater.Launch(_updateReadyPath, _updateReadyVersion, out fail))
            {
                // On a failed launch, every flag the immediate path set is reset, so syncing
                // carries on and the next check downloads again.
                _updating = false;
                _updateReadyPath = null;
                _updateStopAsked = false;
                _holdSyncs = false;
                Engine.ClearUpdateStop();
                Engine.LogLine("v3.0.3 update: could not start the installer - " + fail + ". Trying again later.");
                SetState(TrayState.Waiting);
                return;
            }
            SetStatus("Updating to version " + _updateReadyVersion + "…");
            SetState(TrayState.Updating);
            QuitApp();
        }

        /// <summary>For the first run after an update: say what happened, once.
        /// Version only, never a path or anything from another person.</summary>
        private void ReportUpdate()
        {
            try
            {
                var tried = Settings.UpdateTriedVersion;
                // A tried version equal to the running version means the update took. Any other
                // non-empty value means the launch happened but that version is not the one
                // running.
                if (tried == Updater.Version)
                {
                    Engine.LogLine("v2.9.5 update: now running version " + Updater.Version + ".");
                    // The shared toast; the WhatsNew window opens once, shortly
                    // after, unless already seen for this version.
                    try
                    {
                        Toast.Show("Updated to version " + Updater.Version, "Everything carried on where it left off. See what is new.", ToastKind.Success, () => ShowWhatsNew(), 9);
                    }
                    catch (Exception)
                    {
                        Balloon("Teltalor Pro Cloud Drive updated",
                            "You now have version " + Updater.Version + ". There is nothing else to do.",
                            ToolTipIcon.Info, () => ShowWindow());
                    }
                    Sounds.Play(Sounds.Cue.Updated);
                    if (!string.Equals(Settings.WhatsNewSeen, Updater.Version, StringComparison.Ordinal))
                    {
                        var later = new System.Windows.Forms.Timer();
                        later.Interval = 2500;
                        later.Tick += (s2, e2) => { later.Stop(); later.Dispose(); ShowWhatsNew(); };
                        later.Start();
                    }
                    // The record is cleared only on success. A failed record stays and is only
                    // logged.
                    Settings.UpdateTriedVersion = "";
                    Settings.UpdateTriedUtc = "";
                    Settings.Save();
                }
                else if (!string.IsNullOrEmpty(tried))
                {
                    Engine.LogLine("v2.9.5 update: version " + tried + " did not install (see update-" + tried +
                        ".log in the logs folder). Still running " + Updater.Version + "; it will be tried again tomorrow.");
                }
            }
            catch (Exception) { }
        }

        private void BuildIcon()
        {
            _icon = new NotifyIcon();
            _icon.Icon = TrayIcons.Base;       // valid immediately; overridden by first sync result
            _icon.Text = AppTitle;
            _icon.Visible = true;
            // The click action is taken and cleared on the first click, so a later balloon with no
            // action of its own falls back to the window.
            _icon.BalloonTipClicked += (s, e) => { var a = _balloonClick; _balloonClick = null; if (a != null) a(); else ShowWindow(); };

            var menu = new ContextMenuStrip();

            // Status at top (preview version; detail view shows full status)
            _miStatus = new ToolStripMenuItem("Starting…");
            _miStatus.Enabled = true;   // enabled so it can be clicked
            // The status item opens the folder picker only while some folders are excluded, which
            // is what the status suffix reports.
            _miStatus.Click += delegate { if (Settings.ExcludedFolders.Length > 0) ChooseFolders(); };
            menu.Items.Add(_miStatus);
            menu.Items.Add(new ToolStripSeparator());

            // How auto-sync works, in words - not a sliding scale.
            var miInterval = new ToolStripMenuItem(Settings.ChangeCheckEnabled
                ? "Auto-sync: on · checks for changes " + CheckEvery()
                : "Auto-sync: on · every " + Settings.IntervalMinutes + " minutes");
            miInterval.Enabled = false;
            menu.Items.Add(miInterval);

            menu.Items.Add(new ToolStripSeparator());

            // Most-used actions
            var miOpen = new ToolStripMenuItem("Open my files");
            miOpen.Font = new Font(miOpen.Font, FontStyle.Bold);
            miOpen.Click += delegate { OpenFolder(); };
            menu.Items.Add(miOpen);
            var miDashboard = new ToolStripMenuItem("Teltalor dashboard…");
            miDashboard.Click += delegate { ShowWindow(); };
            menu.Items.Add(miDashboard);
            var miShare = new ToolStripMenuItem("Share a file online");
            miShare.Click += delegate { SyncThenOpen(Settings.FilesUrl); };
            menu.Items.Add(miShare);
            var miAccount = new ToolStripMenuItem("My account");
            miAccount.Click += delegate { OpenUrl(Settings.AccountUrl); };
            menu.Items.Add(miAccount);
            var miTips = new ToolStripMenuItem("Quick tips…");
            miTips.Click += delegate { ShowQuickTips(); };
            menu.Items.Add(miTips);
            menu.Items.Add(new ToolStripSeparator());

            _miSyncNow = new ToolStripMenuItem("Sync now");
            _miSyncNow.Click += delegate { StartSync(false, _pendingForce, true); };
            menu.Items.Add(_miSyncNow);
            _miPause = new ToolStripMenuItem(Settings.Paused ? "Resume syncing" : "Pause syncing");
            _miPause.Click += delegate { TogglePause(); };
            menu.Items.Add(_miPause);

            menu.Items.Add(new ToolStripSeparator());

            var miLog = new ToolStripMenuItem("View sync log");
            miLog.Click += delegate { ViewLog(); };
            menu.Items.Add(miLog);
            var miFolders = new ToolStripMenuItem("Choose folders…");
            miFolders.Click += delegate { ChooseFolders(); };
            menu.Items.Add(miFolders);
            var miSettings = new ToolStripMenuItem("Settings…");
            miSettings.Click += delegate { ShowSettings(); };
            menu.Items.Add(miSettings);

            EditTogetherWindow.OpenWebsite = () => OpenUrl(WebsiteForFiles());
            // Animations and sounds can each be turned off.
            var miMotion = new ToolStripMenuItem("Motion and sounds");
            var miAnim = new ToolStripMenuItem("Animations");
            miAnim.Checked = Settings.MotionEnabled;
            miAnim.Click += (s, e) => {
                Settings.MotionEnabled = !Settings.MotionEnabled;
                Settings.Save();
                miAnim.Checked = Settings.MotionEnabled;
                SetState(_state);
                if (_window != null && !_window.IsDisposed && _window.Visible) _window.RefreshNow();
            };
            var miSounds = new ToolStripMenuItem("Sounds");
            miSounds.Checked = Settings.SoundsEnabled;
            miSounds.Click += (s, e) => {
                Settings.SoundsEnabled = !Settings.SoundsEnabled;
                Settings.Save();
                miSounds.Checked = Settings.SoundsEnabled;
                if (Settings.SoundsEnabled) { Sounds.ForgetGaps(); Sounds.Play(Sounds.Cue.Done); }
            };
            miMotion.DropDownItems.Add(miAnim);
            miMotion.DropDownItems.Add(miSounds);
            menu.Items.Add(miMotion);

            var miGuide = new ToolStripMenuItem("Edit Together: how it works…");
            miGuide.Click += delegate { EditTogetherWindow.ShowGuide(); };
            menu.Items.Add(miGuide);
            var miWhatsNew = new ToolStripMenuItem("What's new…");
            miWhatsNew.Click += delegate { ShowWhatsNew(); };
            menu.Items.Add(miWhatsNew);
            var miUpdate = new ToolStripMenuItem("Check for updates now");
            miUpdate.Click += delegate { CheckForUpdateByHand(); };
            menu.Items.Add(miUpdate);
            var miAbout = new ToolStripMenuItem("About");
            miAbout.Click += delegate { ShowAbout(); };
            menu.Items.Add(miAbout);

            menu.Items.Add(new ToolStripSeparator());

            var miSignOut = new ToolStripMenuItem("Sign out");
            miSignOut.Click += delegate { SignOut(); };
            menu.Items.Add(miSignOut);
            var miQuit = new ToolStripMenuItem("Quit");
            miQuit.Click += delegate { QuitAsked(); };
            menu.Items.Add(miQuit);

            _icon.ContextMenuStrip = menu;
            _icon.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Left) ShowWindow();
            };
            _icon.DoubleClick += (s, e) => { ShowWindow(); };

            // Eagerly realise the menu handle so Invoke() from timer threads works.
            if (menu.Handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Menu handle not created");
            }

            SetStatus(Settings.Paused ? "Paused" : "Waiting for first sync…");
            if (Settings.Paused) SetState(TrayState.Paused);
        }

        /// <summary>Record a state, update the tray icon, and refresh the window
        /// while it is up. Everything funnels through here so the icon can never
        /// disagree with what the window is showing.</summary>
        private void SetState(TrayState s)
        {
            try
            {
                _state = s;
                GlyphKind k;
                switch (s)
                {
                    case TrayState.UpToDate:      k = GlyphKind.UpToDate; break;
                    case TrayState.Syncing:       k = GlyphKind.Syncing; break;
                    case TrayState.Problem:
                    case TrayState.SignInFailed:  k = GlyphKind.Problem; break;
                    case TrayState.Starting:      k = GlyphKind.Next; break;
                    default:                      k = GlyphKind.Waiting; break;
                }

                // Starting uses the plain base icon. Every other state is drawn through
                // TrayIcons.For.
                Icon icon = k == GlyphKind.Next ? TrayIcons.Base : TrayIcons.For(k);
                var prev = _shownState;
                _shownState = s;

                // A sync problem is worth hearing about once, not every time the
                // icon is redrawn while the problem is still there.
                if (s == TrayState.Problem && prev != TrayState.Problem)
                    Sounds.Play(Sounds.Cue.Problem);

                // Animations play while the work is happening, and settle when it
                // is done.
                if (Motion.Enabled && s == TrayState.Syncing)
                {
                    StartIconMotion(false);
                }
                else if (Motion.Enabled && s == TrayState.UpToDate && prev == TrayState.Syncing)
                {
                    StartIconMotion(true);   // settles with a small pop
                }
                else
                {
                    StopIconMotion();
                    // Assigning the same Icon again is skipped to avoid needless tray updates.
                    if (!ReferenceEquals(_icon.Icon, icon)) _icon.Icon = icon;
                }

                if (_window != null && !_window.IsDisposed && _window.Visible)
                    _window.RefreshNow();
            }
            catch (Exception) { }
        }

        private void StartIconMotion(bool pop)
        {
            try
            {
                if (_iconTimer == null)
                {
                    _iconTimer = new System.Windows.Forms.Timer();
                    _iconTimer.Interval = 110;
                    _iconTimer.Tick += (s, e) => IconFrame();
                }
                // Setting -1 (spin) cancels any pop still running.
                _popFrame = pop ? 0 : -1;
                if (!_iconTimer.Enabled) _iconTimer.Start();
                IconFrame();
            }
            catch (Exception) { }
        }

        private void StopIconMotion()
        {
            try { if (_iconTimer != null) _iconTimer.Stop(); } catch (Exception) { }
            _popFrame = -1;
        }

        private void IconFrame()
        {
            try
            {
                // If motion is switched off mid-animation, SetState redraws the static icon for
                // the current state.
                if (!Motion.Enabled) { StopIconMotion(); SetState(_state); return; }

                if (_popFrame >= 0)
                {
                    // Once all pop frames are shown, the static up-to-date icon is restored.
                    if (_popFrame >= TrayMotion.PopFrames)
                    {
                        StopIconMotion();
                        _icon.Icon = TrayIcons.For(GlyphKind.UpToDate);
                        return;
                    }
                    int f = _popFrame++;
                    _icon.Icon = TrayMotion.PopFrame(f);
                    return;
                }

                if (_state != TrayState.Syncing) { StopIconMotion(); return; }
                _icon.Icon = TrayMotion.SpinFrame(_iconFrame++);
            }
            catch (Exception) { }
        }

        /// <summary>An ampersand in a text menu item is a keyboard-shortcut marker:
        /// a single & disappears, so the name loses a letter with no warning.
        /// Doubling it is what Windows expects when the marker itself is wanted as
        /// a visible character.</summary>
        private static string ForMenu(string text)
        {
            return (text ?? "").Replace("&", "&&");
        }

        private void SetStatus(string text)
        {
            try
            {
                // Say up front that some folders are not on this computer. The
                // tooltip is only 63 characters.
                string line = text + ExcludedSuffix();
                _lastStatus = line;
                _miStatus.Text = ForMenu(line);
                if (_window != null) _window.UpdateStatus(line, _progress);
                string tip = AppTitle + " - " + line;
                // An example: the 23-character title plus " - " leaves 37 characters for the
                // status line.
                if (tip.Length > 63) tip = tip.Substring(0, 63);  // NotifyIcon.Text limit
                _icon.Text = tip;
            }
            catch (Exception) { }
        }

        private string ExcludedSuffix()
        {
            try
            {
                int n = Settings.ExcludedFolders.Length;
                if (n == 0) return "";
                if (n == 1) return " · 1 folder not on this computer";
                return " · " + n + " folders not on this computer";
            }
            catch (Exception) { return ""; }
        }

        // Shown with the shared, drawn toast; the Windows balloon is only the
        // fallback when the toast cannot be shown.
        private void Balloon(string title, string message, ToolTipIcon kind)
        {
            Balloon(title, message, kind, null);
        }
        private void Balloon(string title, string message, ToolTipIcon kind, Action onClick)
        {
            try
            {
                // A null click action falls back to opening the window, the same default as the
                // balloon handler.
                Toast.Show(title, message, Toast.KindFor(kind),
                           onClick ?? (Action)(() => ShowWindow()), 8);
                return;
            }
            catch (Exception) { }
            try
            {
                _balloonClick = onClick;
                _icon.ShowBalloonTip(8000, title, message, kind);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This is the single entry point for every sync. The order of the guards matters: held,
        /// already running, paused, making room, keeping whole, backing off, still full. Each of
        /// these returns without setting _syncRunning, so a later caller can still start a sync.
        /// Only a user-initiated call is remembered while a sync runs (_userSyncQueued); a
        /// scheduled call is simply dropped.
        /// </summary>
        private void StartSync(bool resync, bool force, bool userInitiated)
        {
            // _holdSyncs blocks even user-initiated syncs. Settings, sign-out, the folder picker
            // and an update countdown all rely on this.
            if (_holdSyncs) return;   // updating, or a dialog is open
            if (_syncRunning)
            {
                // A Sync now that arrives while a sync is running is replayed by OnSyncSkipped or
                // OnSyncWaiting once that sync ends. HandleOutcome clears the flag.
                if (userInitiated) _userSyncQueued = true;
                return;
            }
            if (Settings.Paused && !userInitiated) return;

            // Files on demand is making room while this PC is full; a scheduled
            // sync waits. Anything the person asks for still runs.
            if (!userInitiated && OnDemandHost.MakingRoom) return;
            // Keep Current is syncing in small rounds; a scheduled sync of its own,
            // landing between two of those rounds, would put more space pressure
            // on at exactly the moment the job is trying to make room.
            if (!userInitiated && OnDemand.KeepingWhole) return;

            // After a problem, back off: don't hit the drive again until the probe
            // time - unless a person asked.
            if (!userInitiated && _needsAttention && DateTime.UtcNow < _nextProbeUtc) return;

            // Still nearly full: do not sync, look again in 15 minutes.
            if (!userInitiated && _needsAttention && _problemKind == ProblemKind.NoRoom
                && !FirstDownload.Snapshot().NoRoom && !Room.WorthTrying(Room.Free(), Room.Stop()))
            {
                _nextProbeUtc = DateTime.UtcNow.AddMinutes(15);
                TryInstallUpdate();
                return;
            }

            // A person who presses Sync now has asked for something.
            if (userInitiated) ClearAttention();

            // If the size limit changed since the last sync, the whole pile needs
            // re-testing, which means a rebuild.
            if (!resync && Settings.EffectiveMaxFileMb != Settings.LastMaxFileMb) resync = true;
            // A first copy that has not finished yet is carried on as a rebuild.
            if (!resync && FirstDownload.Pending()) resync = true;

            // This flag is set on the UI thread before the worker starts, so a second StartSync in
            // the same message loop sees it. The worker clears it from its own thread.
            _syncRunning = true;
            _lastRunWasRebuild = resync;
            // The force flag is used up only when this run actually forces. A pending force stays
            // set for the next Sync now.
            if (force) _pendingForce = false;

            // Make sure the stop flag is clear for this sync
            Engine.ClearStop();

            // A scheduled check is quiet: no popup, no flag waving, no "Syncing…".
            bool scheduled = !userInitiated && !resync && !force;
            SetStatus(scheduled ? "Checking for changes…" : "Syncing…");
            if (!scheduled) SetState(TrayState.Syncing);
            _miSyncNow.Enabled = false;
            _progress = new SyncProgress();

            new Thread(() =>
            {
                var checkResult = CheckDecision.Sync;
                string matchedState = null;
                // If BeforeSync fails, the worker goes ahead with a sync rather than skipping, so
                // a broken check never stops syncing.
                try { matchedState = ChangeCheck.BeforeSync(scheduled, out checkResult); }
                catch (Exception) { checkResult = CheckDecision.Sync; matchedState = null; }

                if (checkResult != CheckDecision.Sync)
                {
                    // Nothing to sync now, or the sync waits a little.
                    _syncRunning = false;
                    bool waiting = checkResult == CheckDecision.Wait;
                    try
                    {
                        _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                        {
                            if (waiting) OnSyncWaiting(); else OnSyncSkipped();
                        }));
                    }
                    catch (Exception) { }
                    return;
                }

                var activity = new SyncActivity(Settings.SyncFolder);
                activity.Resync = resync;
                _runIsRebuild = resync;
                // MinValue means no drive-side change has been seen. Any other value marks this
                // run as started for the drive.
                _runForDrive = ChangeCheck.DriveChangeSeenUtc != DateTime.MinValue;
                _syncStartedUtc = DateTime.UtcNow;
                _activity = activity;
                // The observer is global to the engine, so only one sync may run at a time.
                // _syncRunning guarantees this.
                Engine.Observer = activity;

                // A scheduled check that found work says so, rather than staying
                // on "Checking for changes".
                if (scheduled)
                {
                    try { _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() => { SetStatus("Syncing…"); SetState(TrayState.Syncing); })); }
                    catch (Exception) { }
                }

                _syncStartedLocal = DateTime.Now;
                ChangeCheck.SyncStarting(matchedState);
                string output;
                SyncOutcome outcome;
                // What exactly got held back, if anything.
                var guard = new AccessGuard.Report();
                try
                {
                    Engine.ProgressHandler onProgress = p =>
                    {
                        _progress = p;
                        try
                        {
                            _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() =>
                                SetStatus(p.Describe())));
                        }
                        catch (Exception) { }
                    };
                    outcome = AccessGuard.RunGuardedSync(resync, force, onProgress, out output, out guard);
                }
                catch (Exception ex)
                {
                    outcome = SyncOutcome.Error;
                    output = ex.Message;
                }

                // "Changed" means at least one file moved or was deleted on either side. A sync
                // that only compared files counts as unchanged for ChangeCheck and for the done
                // sound.
                bool changedThings = activity.DownloadedCount + activity.UploadedCount
                                     + activity.DeletedHere + activity.DeletedThere > 0;
                ChangeCheck.SyncEnded(outcome == SyncOutcome.Success || outcome == SyncOutcome.SuccessWithConflicts, changedThings);

                Engine.Observer = null;
                _lastActivity = activity;
                _activity = null;
                // The flag is cleared before HandleOutcome runs on the UI thread, so anything
                // HandleOutcome starts (a rebuild, a queued user sync) is not refused as already
                // running.
                _syncRunning = false;
                // Let Files on demand pick up anything that waited on this sync.
                OnDemandHost.AfterSync();

                try
                {
                    // Invoke (not BeginInvoke) keeps the worker alive until the outcome is
                    // handled, so guard and output are still the values from this run.
                    _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                    {
                        HandleOutcome(outcome, userInitiated, output);
                        ReportGuard(guard);
                    }));
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The check found nothing changed, so no sync ran. The work that
        /// waited on it still has to happen.</summary>
        private void OnSyncSkipped()
        {
            _miSyncNow.Enabled = true;
            SetStatus("Up to date as of " + DateTime.Now.ToString("HH:mm"));
            _lastDriveReadUtc = ChangeCheck.LastAnswerUtc != DateTime.MinValue
                ? ChangeCheck.LastAnswerUtc : DateTime.UtcNow;
            // A problem that still stands is not cleared by a skipped sync.
            if (!_needsAttention && !Settings.Paused) SetState(TrayState.UpToDate);

            if (_userSyncQueued || _openUrlAfterSync != null)
            {
                // Something waited on this sync but found nothing to transfer after all.
                _userSyncQueued = false;
                StartSync(false, _pendingForce, true);
            }
            else TryInstallUpdate();
        }

        /// <summary>The PC noticed a change but decided to wait out the tail of it,
        /// so nothing has run yet. Same downstream bookkeeping as a skip - the
        /// queued user sync and any pending update must still run.</summary>
        private void OnSyncWaiting()
        {
            _miSyncNow.Enabled = true;
            // At is the local wall-clock time of the next sync, for the status text only.
            string at = ChangeCheck.NextSyncLocal.ToString("HH:mm");
            _waitKind = ChangeCheck.LastWait;
            if (ChangeCheck.LastAnswerUtc != DateTime.MinValue)
                _lastDriveReadUtc = ChangeCheck.LastAnswerUtc;

            if (!_needsAttention && !Settings.Paused) SetState(TrayState.Waiting);

            switch (ChangeCheck.LastWait)
            {
                case WaitKind.Settling:
                    // A timer owns this path: a change lands while the PC is idle,
                    // so nothing else wakes the wait.
                    SetStatus("Changes on this PC will sync in a moment");
                    ArmSettleTimer(ChangeCheck.NextSyncUtc);
                    break;
                case WaitKind.BusyDrive:
                    SetStatus("The drive is busy · next sync about " + at);
                    break;
                default:
                    if (!_needsAttention) SetStatus("Next sync about " + at);
                    break;
            }

            // A person who pressed Sync now still wants this sync to run - wait
            // modes only defer scheduled checks.
            if (_userSyncQueued || _openUrlAfterSync != null)
            {
                _userSyncQueued = false;
                StartSync(false, _pendingForce, true);
            }
            else if (ChangeCheck.LastWait != WaitKind.Settling) TryInstallUpdate();
        }

        /// <summary>Fires the next sync once a noticed change has had its quiet
        /// time. Not armed for a time more than a minute away.</summary>
        private void ArmSettleTimer(DateTime atUtc)
        {
            try
            {
                if (atUtc == DateTime.MinValue) return;
                // One second is added beyond the quiet time, and the result is kept between 1 s
                // and 60 s. For example, a target 5 s away gives a 6 s interval; a target already
                // passed gives 1 s; a target more than 59 s away is not armed.
                double ms = (atUtc - DateTime.UtcNow).TotalMilliseconds + 1000;
                if (ms > 60000) return;
                if (ms < 1000) ms = 1000;
                if (_settleTimer == null)
                {
                    _settleTimer = new System.Windows.Forms.Timer();
                    _settleTimer.Tick += (s, e) => {
                        _settleTimer.Stop();
                        // A change during the wait moves QuietAtUtc forward, so the timer re-arms
                        // rather than syncing mid-burst.
                        if (ChangeCheck.ChangedWithinSeconds(ChangeCheck.QuietSeconds))
                        {
                            // A fresh change reset the clock while it was armed - wait
                            // out the new quiet time before syncing.
                            ArmSettleTimer(ChangeCheck.QuietAtUtc);
                        }
                        else StartSync(false, false, false);
                    };
                }
                _settleTimer.Stop();
                _settleTimer.Interval = (int)ms;
                _settleTimer.Start();
            }
            catch (Exception) { }
        }

        /// <summary>Says which drive copies the sync kept, if any.</summary>
        private void ReportKept()
        {
            string line = Engine.TakeKeptReport();
            if (line == null) return;
            // The text is cut to 249 characters plus the marker, to stay within notification
            // limits.
            if (line.Length > 250) line = line.Substring(0, 249).TrimEnd() + "...";
            Balloon("The drive's copy was kept", line, ToolTipIcon.Info);
        }

        /// <summary>Says what the local-change guard set aside or restored, once this
        /// sync is finished. Quiet when there is nothing for the person to deal with.</summary>
        private void ReportGuard(AccessGuard.Report guard)
        {
            if (guard == null || !guard.Any) return;

            string title = guard.SetAside.Count > 0 ? "A change was not saved to the drive"
                        : guard.Regrouped.Count > 0 ? "Shared folders grouped by drive"
                        : guard.Revoked.Count > 0 ? "Shared folder removed"
                        : guard.KeptOnline.Count > 0 ? "Shared folder kept online only"
                        : "Shared folder put back";
            // A folder now kept online only may still have a copy on this PC.
            if (guard.KeptOnline.Count > 0) RunTidy();
            string text = guard.Describe();
            if (text.Length > 250) text = text.Substring(0, 249).TrimEnd() + "…";
            Balloon(title, text, guard.SetAside.Count > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info, () => ShowWindow());
        }

        /// <summary>
        /// This runs on the UI thread after each real sync. The URL waiting on this sync is taken
        /// and cleared first, so it opens at most once and only after a successful outcome.
        /// </summary>
        private void HandleOutcome(SyncOutcome outcome, bool userInitiated, string output)
        {
            _miSyncNow.Enabled = true;
            _userSyncQueued = false;
            string now = DateTime.Now.ToString("HH:mm");

            var openUrl = _openUrlAfterSync;
            _openUrlAfterSync = null;
            if (openUrl != null)
            {
                if (outcome == SyncOutcome.Success || outcome == SyncOutcome.SuccessWithConflicts)
                    OpenUrl(openUrl);
                else if (outcome == SyncOutcome.Offline)
                    Balloon("You appear to be offline",
                        "Your files could not be synced, so the website was not opened. Try again once you are back online.",
                        ToolTipIcon.Warning);
                else
                    Balloon("Could not sync before opening",
                        "The website was not opened because your latest changes have not reached the cloud yet. See the sync log for details.",
                        ToolTipIcon.Warning);
            }

            bool ok = outcome == SyncOutcome.Success || outcome == SyncOutcome.SuccessWithConflicts;

            switch (outcome)
            {
                case SyncOutcome.Success:
                    _stuckRuns = 0;
                    ClearAttention();
                    // The size cap is recorded only after success. A cap change carried by a
                    // failed run is retried as a rebuild.
                    RememberSizeCap();
                    // This run may have been the last of a first copy, in which case
                    // there is something to say.
                    if (FirstDownload.TakeJustFinished())
                    {
                        // Files kept online only: nothing has been downloaded yet,
                        // so say what actually happens.
                        if (FirstDownload.FinishedOnline)
                            Balloon("All your files are in your Teltalor folder",
                                    "Each one downloads when you open it, so nothing is using this PC's disk yet. Everything syncs both ways.",
                                    ToolTipIcon.Info, () => OpenFolder());
                        else
                            Balloon("All your files are on this PC",
                                    "The first copy has finished. Everything in your Teltalor folder now syncs both ways.",
                                    ToolTipIcon.Info, () => OpenFolder());
                    }
                    SetStatus("Up to date as of " + _syncStartedLocal.ToString("HH:mm"));
                    // The drive-read time is the start of the run, not the end. Drive changes made
                    // during the run may not be in it.
                    _lastDriveReadUtc = _syncStartedUtc;
                    // A PC on "don't sync" does not go green just because its
                    // sync folder happens to be current.
                    SetState(Settings.Paused ? TrayState.Paused : TrayState.UpToDate);
                    var moved = _lastActivity;   // RecordActivity clears it; the sound below reads it
                    RecordActivity(true);
                    // Report any drive copies kept, and whether this PC is getting full.
                    ReportKept();
                    NoteRoom();
                    // A sync that changed something plays a sound.
                    try
                    {
                        var act = moved;
                        if (act != null && act.DownloadedCount + act.UploadedCount
                            + act.DeletedHere + act.DeletedThere > 0) Sounds.Play(Sounds.Cue.Done);
                    }
                    catch (Exception) { }
                    // When a URL is being opened, the update waits. TryInstallUpdate runs on a
                    // later tick instead, so the browser launch is not cut short by the program
                    // closing.
                    if (openUrl == null) TryInstallUpdate();
                    break;

                case SyncOutcome.SuccessWithConflicts:
                    ClearAttention();
                    RememberSizeCap();
                    _lastDriveReadUtc = _syncStartedUtc;
                    SetState(Settings.Paused ? TrayState.Paused : TrayState.UpToDate);
                    RecordActivity(true);
                    SetStatus("Up to date as of " + _syncStartedLocal.ToString("HH:mm") + " - conflicts kept");
                    Balloon("Conflicting edits kept safe",
                            "The same file was changed in two places. Both versions were kept - look for names containing '.conflict' in your Teltalor folder.",
                            ToolTipIcon.Warning);
                    ReportKept();
                    break;

                case SyncOutcome.NeedsResync:
                    RecordActivity(false);
                    HandleNeedsResync(userInitiated, output, now);
                    break;

                case SyncOutcome.FileTooLarge:
                    RecordActivity(false);
                    SetStatus("Sync stopped - a file is too big (" + now + ")");
                    EnterAttention(Engine.DescribeProblem(output), now, output, ProblemKind.TooLarge);
                    break;

                case SyncOutcome.FileUnavailable:
                    RecordActivity(false);
                    SetStatus("Sync stopped - a file could not be sent (" + now + ")");
                    EnterAttention(Engine.DescribeProblem(output), now, output, ProblemKind.CannotServe);
                    break;

                case SyncOutcome.NoRoom:
                    RecordActivity(false);
                    if (FirstDownload.Snapshot().NoRoom)
                    {
                        EnterAttention("There is not enough room on this PC for the next folder.", now, output, ProblemKind.NoRoom);
                        SetStatus("Stopped: not enough room on this PC (" + now + ")");
                    }
                    else if (OnDemandHost.MakeRoom(Room.Comfort()))
                    {
                        // Files on demand is making room; syncing carries on when
                        // its round ends (OnRoomRoundEnded).
                        _roomOutput = output;
                        Engine.LogLine("This PC is nearly full: " + Room.FreeWords(Room.Free())
                            + ". Files on demand is making room: the files used longest ago are being kept online only.");
                        SetStatus("Making room on this PC…");
                        _waitKind = WaitKind.Retry;
                        SetState(TrayState.Waiting);
                    }
                    else
                    {
                        EnterAttention("This PC is nearly full.", now, output, ProblemKind.NoRoom);
                        SetStatus("Stopped: this PC is nearly full (" + now + ")");
                    }
                    break;

                case SyncOutcome.OnlineOnlyUnread:
                    RecordActivity(false);
                    SetStatus("Waiting for a file kept online only (" + now + ")");
                    // This shares the error counter with the default branch, so a mix of the two
                    // outcomes still reaches 3.
                    _consecutiveErrors++;
                    _waitKind = WaitKind.Retry;
                    SetState(TrayState.Waiting);
                    // Same bar the ordinary error path uses before it shows its
                    // attention box - one failed pass is often fine on the next.
                    if (_consecutiveErrors >= 3)
                    {
                        // A named reason when Files on demand has one.
                        string explained = OnDemand.LastProblem;
                        EnterAttention(string.IsNullOrEmpty(explained)
                            ? "A file kept online only could not be brought down, so it could not be sent up under its new name."
                            : explained, now, output, ProblemKind.Generic);
                    }
                    break;

                case SyncOutcome.Stopped:
                    RecordActivity(false);
                    SetStatus(Settings.Paused ? "Paused" : "Stopped (" + now + ")");
                    _waitKind = WaitKind.None;
                    SetState(Settings.Paused ? TrayState.Paused : TrayState.Waiting);
                    if (_updateStopAsked) TryInstallUpdate();
                    break;

                case SyncOutcome.TooManyDeletes:
                    // The next Sync now goes ahead with the deletions.
                    _pendingForce = true;
                    SetStatus("Paused for safety (" + now + ")");
                    _problemFiles = new string[0];
                    _problemKind = ProblemKind.Generic;
                    _problemText = "So many files have gone from one side that syncing would delete"
                        + " them from the other too, so it stopped first. If that is meant,"
                        + " carry out the deletions.";
                    // Unlike EnterAttention, this leaves _needsAttention false, so scheduled syncs
                    // are not backed off. They simply stop again at the same safety check.
                    if (_problemSinceLocal == DateTime.MinValue) _problemSinceLocal = DateTime.Now;
                    SetState(TrayState.Problem);
                    Balloon("Sync paused for safety",
                            "This sync wanted to delete a large number of files, so it stopped as a precaution. " +
                            "Open the sync log to review, then use 'Sync now' to proceed if the deletions are intended.",
                            ToolTipIcon.Warning);
                    break;

                case SyncOutcome.AuthFailed:
                    SetStatus("Sign-in failed (" + now + ")");
                    SetState(TrayState.SignInFailed);
                    // "auth" is the dedupe key, so a sign-in failure is shown once until a success
                    // clears _lastProblem.
                    if (BeginProblem("auth"))
                    {
                        Balloon("Sign-in failed",
                                "Your username or password was not accepted. Open Settings from the Teltalor icon to re-enter them.",
                                ToolTipIcon.Error);
                    }
                    break;

                case SyncOutcome.Offline:
                    SetStatus("Offline - will retry (" + now + ")");
                    SetState(TrayState.Offline);
                    break;

                default:
                    RecordActivity(false);
                    SetStatus("Sync error (" + now + ") - see log");
                    _consecutiveErrors++;
                    if (ConnectionDoctor.IsStuckConnection(output))
                    {
                        _stuckRuns++;
                        if (_stuckRuns >= 3)
                        {
                            CheckStuckConnection(now, output);
                            break;
                        }
                    }
                    else _stuckRuns = 0;
                    _waitKind = WaitKind.Retry;
                    SetState(TrayState.Waiting);
                    if (_consecutiveErrors >= 3)
                    {
                        // A pass can fail two or three times running - that is not,
                        // on its own, a problem worth a box.
                        EnterAttention(Engine.DescribeProblem(output), now, output, ProblemKind.Generic);
                    }
                    else if (userInitiated)
                    {
                        // A person who asked for a sync must be told when it did not work,
                        // not left watching a spinner that has stopped. Scheduled syncs
                        // stay quiet so a brief network wobble does not pop up.
                        string reason = Engine.DescribeProblem(output);
                        Balloon("Sync problem",
                            (reason ?? "Something went wrong during sync.") + " Use 'View sync log' on the Teltalor icon for details.",
                            ToolTipIcon.Error);
                    }
                    break;
            }

            // Every failed outcome still gives a waiting update a chance to install, since no
            // further sync may come soon.
            if (!ok) TryInstallUpdate();
        }

        /// <summary>A round of making room just ended. Start another sync so the
        /// files come down now, or - if there is still no room - put out the
        /// warning an ordinary sync's no-room result would have.</summary>
        private void OnRoomRoundEnded(bool freed)
        {
            try
            {
                _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() =>
                {
                    string output = _roomOutput ?? "";
                    _roomOutput = null;
                    // The sync that is already running will report its own result, so the room
                    // message is not repeated.
                    if (_syncRunning) return;   // that sync is already on the way

                    if (freed)
                    {
                        _nextProbeUtc = DateTime.MinValue;
                        ChangeCheck.TryAgainNow();
                        // The back-off and the change check are both reset above, so this
                        // scheduled StartSync is not refused by a stale probe time or a "nothing
                        // changed" answer.
                        StartSync(false, false, false);
                        if (_syncRunning) return;
                        // There are three reasons the follow-up sync may not have started: it was
                        // paused, syncs were held, or there was no standing problem and another
                        // guard stopped it. None of these counts as still full.
                        if (Settings.Paused || _holdSyncs || !_needsAttention)
                        {
                            if (!Settings.Paused && !_holdSyncs) SetStatus("Room made on this PC · syncing carries on shortly");
                            return;
                        }
                    }

                    // It is still full (or the follow-up sync could not run) - report it
                    // properly rather than leaving a silent "waiting" picture.
                    string now = DateTime.Now.ToString("HH:mm");
                    EnterAttention("This PC is nearly full.", now, output, ProblemKind.NoRoom);
                    SetStatus("Stopped: this PC is nearly full (" + now + ")");
                }));
            }
            catch (Exception) { }
        }

        private void HandleNeedsResync(bool userInitiated, string output, string when)
        {
            string why = Engine.DescribeProblem(output);
            // A rebuild that fails again becomes CannotServe. Without this, the silent rebuild
            // below would loop forever.
            if (_lastRunWasRebuild)
            {
                // A rebuild that still did not work is not something pressing Sync
                // now will fix later.
                EnterAttention(why, when, output, ProblemKind.CannotServe);
                return;
            }
            if (!userInitiated)
            {
                // Rebuild silently once; if the rebuild needs it again, the branch
                // above reports it.
                SetStatus("Tidying up sync records…");
                StartSync(true, false, false);
                return;
            }
            string message =
                "Sync needs to rebuild its records (this can happen after an interrupted sync or a crash).\r\n\r\n" +
                "Rebuild now? Your files are not deleted by this; it re-baselines both sides.";
            if (why != null) message += "\r\n\r\nLast error:\r\n" + why;
            SetStatus("Needs attention (" + when + ")");
            // This is a modal question on the UI thread. Timers keep ticking underneath it, and
            // TryInstallUpdate waits for the modal form to close.
            if (MessageBox.Show(message, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                StartSync(true, false, true);
            }
            else
            {
                EnterAttention(why, when, output, ProblemKind.Generic);
                SetStatus("Needs attention (" + when + ")");
            }
        }

        /// <summary>
        /// Every problem that is not a pause for safety comes through here. It sets the back-off,
        /// the problem fields and the red state every time, but the balloon and log line only
        /// appear for a problem text that differs from the last one reported (see BeginProblem). A
        /// null problem is keyed as "unknown", so repeated null problems stay quiet after the
        /// first.
        /// </summary>
        private void EnterAttention(string problem, string when, string output, ProblemKind kind)
        {
            // The specific files that are failing right now.
            string[] failingNow = Engine.FailingFiles(output);

            _needsAttention = true;
            // Scheduled syncs are held off for 15 minutes from now. StartSync checks this only
            // while _needsAttention is set, and a user-initiated sync ignores it.
            _nextProbeUtc = DateTime.UtcNow.AddMinutes(15);
            SetStatus(failingNow.Length > 0
                ? (failingNow.Length + (failingNow.Length == 1 ? " file" : " files") + " waiting - retrying automatically (" + when + ")")
                : "Will retry automatically (" + when + ")");
            _problemFiles = failingNow;
            _problemText = problem;
            _problemKind = kind;
            // Only the first problem in a run sets the start time, so a problem that changes form
            // keeps its original "since" time until ClearAttention resets it to MinValue.
            if (_problemSinceLocal == DateTime.MinValue) _problemSinceLocal = DateTime.Now;
            SetState(TrayState.Problem);

            // The state and status are already updated above. Only the notice is held back for a
            // repeat.
            if (!BeginProblem(problem ?? "unknown")) return;

            // For NoRoom there are two notices. One covers a first copy that is blocked by a named
            // folder; the other covers general fullness measured against Room.Stop.
            if (kind == ProblemKind.NoRoom)
            {
                var first = FirstDownload.Snapshot();
                if (!first.NoRoom)
                {
                    long freeNow = Room.Free();
                    Engine.LogLine("This PC is nearly full: " + Room.FreeWords(freeNow) + ". Teltalor keeps " +
                                   DriveFolders.Size(Room.Stop()) + " free, so syncing waits until there is room.");
                    Balloon("This PC is nearly full",
                        Room.FreeWords(freeNow) + ". Teltalor has stopped bringing files down so the disk does not fill up. " +
                        "Open Teltalor and choose Make room. Everything is safe on the drive.",
                        ToolTipIcon.Warning, () => ShowWindow());
                }
                else
                {
                    Engine.LogLine("Waiting for room on this PC: " + first.NoRoomName + " needs " +
                                   DriveFolders.Size(first.NoRoomNeeded) + ", " + DriveFolders.Size(first.NoRoomFree) + " free.");
                    Balloon("Not enough room on this PC",
                        (first.NoRoomName.Length > 0 ? first.NoRoomName : "The next folder") + " needs " + DriveFolders.Size(first.NoRoomNeeded)
                        + " and " + DriveFolders.Size(first.NoRoomFree) + " is free. Free up space or choose fewer folders. Everything is safe on the drive.",
                        ToolTipIcon.Warning, () => ShowWindow());
                }
                return;
            }

            // Everything else retries on its own, so the problem simply waits.
            Engine.LogLine("Waiting to retry: " + (problem ?? "sync problem") + (failingNow.Length > 0 ? " - " + string.Join(", ", failingNow) : ""));
            string firstName = failingNow.Length > 0
                ? SyncActivity.NameOf(failingNow[0].Replace('\\', '/')) : null;
            Balloon(
                failingNow.Length == 0 ? "Teltalor could not finish syncing"
                    : failingNow.Length == 1 ? "1 file could not be synced"
                    : failingNow.Length + " files could not be synced",
                (firstName != null ? "\"" + firstName + "\"" + (failingNow.Length > 1 ? " and " + (failingNow.Length - 1) + " more" : "") + ": " : "") +
                (problem ?? "a sync problem was found").TrimEnd('.') + ". Teltalor tries again by itself; everything else is up to date.",
                ToolTipIcon.Warning, () => ShowWindow());
        }

        /// <summary>Stop trying to sync one or more files until the user changes their mind.
        /// Bulk-skip asks once, lists them all, then syncs the rest.</summary>
        private void SkipFiles(string[] relativePaths)
        {
            try
            {
                if (relativePaths == null || relativePaths.Length == 0) return;
                foreach (var rel in relativePaths) Settings.AddSkippedFile(rel);
                Settings.Save();
                Engine.WriteFiltersFile();
                ClearAttention();
                Balloon(relativePaths.Length > 1 ? "Files skipped" : "File skipped",
                    (relativePaths.Length > 1
                        ? relativePaths.Length + " files will be left where they are and not synced."
                        : "\"" + relativePaths[0] + "\" will be left where it is and not synced.")
                    + " Everything else is syncing again now.",
                    ToolTipIcon.Info);
                StartSync(true, false, true);
            }
            catch (Exception)
            {
                Balloon("Could not skip that file", "Open Settings from the Teltalor icon and try again.", ToolTipIcon.Warning);
            }
        }

        private void RememberSizeCap()
        {
            try
            {
                if (Settings.LastMaxFileMb != Settings.EffectiveMaxFileMb)
                {
                    Settings.LastMaxFileMb = Settings.EffectiveMaxFileMb;
                    Settings.Save();
                }
            }
            catch (Exception) { }
        }

        private void ClearAttention()
        {
            _needsAttention = false;
            _nextProbeUtc = DateTime.MinValue;
            _lastProblem = null;
            _consecutiveErrors = 0;
            _problemFiles = new string[0];
            _problemText = null;
            _problemSinceLocal = DateTime.MinValue;
        }

        /// <summary>True if this is a new problem worth showing (not a repeat).</summary>
        private bool BeginProblem(string key)
        {
            // The comparison is ordinal string equality on the key. ClearAttention sets
            // _lastProblem to null, so the same problem is announced again after any success.
            if (_lastProblem != null && _lastProblem == key) return false;
            _lastProblem = key;
            return true;
        }

        private void ShowProblemDialog(string[] files, string problem, ProblemKind kind)
        {
            if (_problemDialogOpen) return;
            _problemDialogOpen = true;
            try
            {
                using (var dlg = new SyncProblemDialog(files, problem, kind))
                {
                    dlg.ShowDialog();
                    if (dlg.Result == 4 /* skip files */)
                    {
                        SkipFiles(files);
                    }
                    else if (dlg.Result == 2 /* retry now */)
                    {
                        StartSync(true, false, true);
                    }
                }
            }
            catch (Exception)
            {
                string what = files.Length == 1 ? "\"" + files[0] + "\"" : files.Length + " files";
                Balloon("Sync has stopped",
                    "Teltalor could not sync " + what + ". Open 'View sync log' on the Teltalor icon for the detail.",
                    ToolTipIcon.Warning);
            }
            finally
            {
                // The flag is cleared on every path, so TryInstallUpdate is not blocked forever by
                // a dialog that threw an exception.
                _problemDialogOpen = false;
            }
        }

        // ---- menu actions ------------------------------------------------------
        private void TogglePause()
        {
            Settings.Paused = !Settings.Paused;
            Settings.Save();
            _miPause.Text = Settings.Paused ? "Resume syncing" : "Pause syncing";
            SetStatus(Settings.Paused ? "Paused" : "Waiting for next sync…");
            if (Settings.Paused)
            {
                SetState(TrayState.Paused);
                // Pausing stops the running sync. It ends with Stopped, and HandleOutcome shows
                // Paused.
                if (_syncRunning) Engine.RequestStop();
            }
            else
            {
                _waitKind = WaitKind.None;
                SetState(TrayState.Waiting);
                StartSync(false, false, false);
                RunTidy();
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
                // Only http and https URLs reach the shell. Anything else is dropped without a
                // message.
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
                // Where the shell cannot open an address itself, Explorer opens it in the browser.
                try { Process.Start(uri.AbsoluteUri); }
                catch (Exception) { Process.Start("explorer.exe", Engine.Quote(uri.AbsoluteUri)); }
            }
            catch (Exception) { }
        }

        private void SyncThenOpen(string url)
        {
            // While paused, no sync can run before opening, so the page opens straight away.
            if (Settings.Paused)
            {
                OpenUrl(url);
                return;
            }
            _openUrlAfterSync = url;
            SetStatus("Syncing before opening…");
            Balloon("One moment", "Saving your latest changes to the cloud, then opening your files in the browser.", ToolTipIcon.Info);
            StartSync(false, _pendingForce, true);
        }

        private void OpenFolder()
        {
            try
            {
                Directory.CreateDirectory(Settings.SyncFolder);
                Process.Start("explorer.exe", Engine.Quote(Settings.SyncFolder));
            }
            catch (Exception) { }
        }

        private void ViewLog()
        {
            try
            {
                if (!File.Exists(AppPaths.SyncLogFile)) File.WriteAllText(AppPaths.SyncLogFile, "");
                Process.Start("notepad.exe", Engine.Quote(AppPaths.SyncLogFile));
            }
            catch (Exception) { }
        }

        private void OnSharePathReceived(string path)
        {
            try
            {
                _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                {
                    // The IPC channel also carries this sentinel to bring the window up. Any other
                    // string is treated as a path to share.
                    if (path == "__SHOW__")
                    {
                        ShowWindow();
                        return;
                    }
                    RequestShare(path);
                }));
            }
            catch (Exception) { }
        }

        public void RequestShare(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return;
            // An example: with root C:\F, the path C:\F\a\b.txt gives the relative path a\b.txt. A
            // path such as C:\Fx\y.txt fails the check because the separator is required after the
            // root.
            string syncRoot = Settings.SyncFolder.TrimEnd(Path.DirectorySeparatorChar);
            string full;
            try { full = Path.GetFullPath(fullPath); }
            catch (Exception) { return; }
            if (!full.StartsWith(syncRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Balloon("Not a Teltalor file", "Only files inside your Teltalor folder can be shared.", ToolTipIcon.Warning);
                return;
            }
            if (Directory.Exists(full))
            {
                Balloon("Folders cannot be shared this way", "Open your files online to share a whole folder.", ToolTipIcon.Info);
                return;
            }
            if (!File.Exists(full)) return;
            string relative = full.Substring(syncRoot.Length).TrimStart(Path.DirectorySeparatorChar);
            SetStatus("Creating your shareable link…");
            ShowWindow();
            new Thread(() => DoShareWork(full, relative)) { IsBackground = true }.Start();
        }

        /// <summary>Uploads the file, then gets or creates its link and shows it.</summary>
        private void DoShareWork(string full, string relative)
        {
            string url = null;
            string err = null;
            try
            {
                string output;
                if (!Engine.PushSingleFile(full, relative, out output))
                {
                    string why = Engine.ExplainFailure(output);
                    err = "Could not upload the file, so no link was created." + (why != null ? "\r\n\r\n" + why : "");
                }
                else
                {
                    var link = ShareClient.GetOrCreateLink(relative);
                    if (link.Ok) url = link.Url; else err = link.Error;
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            try
            {
                _icon.ContextMenuStrip.Invoke((MethodInvoker)(() =>
                {
                    if (url != null)
                    {
                        bool copied = false;
                        try
                        {
                            // SetText may throw when another process holds the clipboard. The link
                            // is then shown for copying by hand.
                            Clipboard.SetText(url);
                            copied = true;
                        }
                        catch (Exception) { }
                        if (copied) Sounds.Play(Sounds.Cue.Pop);
                        SetStatus("Link copied (" + DateTime.Now.ToString("HH:mm") + ")");
                        MessageBox.Show((copied ? "The link is on your clipboard - just paste it.\r\n\r\n" : "Here is your link (copy it below):\r\n\r\n")
                            + url + "\r\n\r\nAnyone with this link can view and download the file. They do not need a Teltalor account.",
                            "Shareable link ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        SetStatus("Could not create link");
                        MessageBox.Show("The link could not be created.\r\n\r\n" + (err ?? "No reason was given.")
                            + "\r\n\r\nThe sync log has the full detail (Teltalor icon → View sync log).",
                            "Could not create the link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }));
            }
            catch (Exception) { }
        }

        private void ChooseFolders()
        {
            // On a full PC the picker is also the way to make room.
            bool roomProblem = false;
            try { roomProblem = (_needsAttention && _problemKind == ProblemKind.NoRoom) || Room.GettingFull(Room.Free()); } catch (Exception) { }
            var wanted = false;
            // The picker sets _holdSyncs itself through the callback. The finally always releases
            // the hold, even if the dialog throws an exception.
            using (var w = new FolderPicker(wanted, (DriveFolderList)null, () => _syncRunning, roomProblem, v => _holdSyncs = v))
            {
                DialogResult result;
                try
                {
                    result = w.ShowDialog();
                }
                finally { _holdSyncs = false; }
                if (result == DialogResult.OK && w.Changed)
                {
                    // Say what was taken off this PC, if anything.
                    var outcome = w.Outcome;
                    if (outcome != null && outcome.Ok && outcome.Folders.Count > 0)
                    {
                        string line = outcome.Describe();
                        if (line.Length > 250) line = line.Substring(0, 249).TrimEnd() + "…";
                        Balloon(roomProblem ? "Made room on this PC" : (outcome.Folders.Count == 1 ? "Folder taken off this PC" : "Folders taken off this PC"),
                            line, outcome.SetAside > 0 || outcome.LeftBehind > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
                    }
                    SetStatus("Applying your folder choices…");
                    StartSync(w.Rebuild, false, true);
                }
            }
        }

        /// <summary>Free the disk from folders that are kept online only, without asking.
        /// Runs one at a time, and stops at its next step once a sync starts.</summary>
        private void RunTidy()
        {
            try
            {
                // A tidy only runs when someone is signed in, syncing is not paused, and at least
                // one excluded folder still has local content. Only one tidy runs at a time.
                if (_tidyBusy || string.IsNullOrEmpty(Settings.User)) return;
                if (Settings.Paused) return;
                if (TakeOff.ExcludedStillHere().Count == 0) return;
            }
            catch (Exception) { return; }
            _tidyBusy = true;
            new Thread(() =>
            {
                TakeOff.Result r = null;
                // The lambda lets the tidy stop at its next step once a sync starts.
                try { r = TakeOff.TidyExcluded(() => _syncRunning, null); }
                catch (Exception) { }
                _tidyBusy = false;
                // A tidy that did nothing stays silent.
                if (r == null || r.Folders.Count == 0) return;
                try
                {
                    _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() =>
                    {
                        string line = TidyWords(r);
                        if (line.Length > 250) line = line.Substring(0, 249).TrimEnd() + "…";
                        Balloon("Teltalor freed up space on this PC", line,
                            r.SetAside > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info,
                            () => ShowWindow());
                    }));
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The sentence for what a tidy did, shared by the folder picker and the
        /// PC-full window so the two never give different answers for the same thing.</summary>
        internal static string TidyWords(TakeOff.Result r)
        {
            bool one = r.Folders.Count == 1;
            string line = r.FolderWords() + (one ? " is" : " are") + " kept online only, but "
                         + (one ? "a copy was" : "copies were") + " still on this PC. "
                         + (one ? "It has" : "They have") + " been taken off"
                         + (r.FreedBytes > 0 ? " (" + DriveFolders.Size(r.FreedBytes) + " freed)" : "")
                         + ".";
            if (r.SetAside > 0)
            {
                line += " " + (r.SetAside == 1 ? "1 file that was" : Words.Number(r.SetAside) + " files that were")
                      + " different from the drive's " + (r.SetAside == 1 ? "is" : "are")
                      + " kept in \"Teltalor - Not Uploaded\".";
            }
            return line;
        }

        /// <summary>First time the PC crosses the "getting full" line, say so once
        /// (and at most once a week).</summary>
        private void NoteRoom()
        {
            try
            {
                long free = Room.Free();
                // The notice is re-armed only when free space climbs back above the line, so one
                // crossing gives one notice per session.
                if (!Room.GettingFull(free)) { _fullNoticeSaid = false; return; }
                if (_fullNoticeSaid) return;
                _fullNoticeSaid = true;
                DateTime said;
                if (DateTime.TryParse(Settings.RoomNoticeUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out said)
                    && (DateTime.UtcNow - said).TotalDays < 7) return;   // once a week, not at every restart
                Settings.RoomNoticeUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                Settings.Save();
                Engine.LogLine("This PC is getting full: " + Room.FreeWords(free) + ".");
                // A clickable notice that opens the folder choice.
                Balloon("This PC is getting full", Room.FreeWords(free) +
                    ". Teltalor stops bringing files down before the disk fills up. Click here to choose which folders stay on this PC.",
                    ToolTipIcon.Warning, () => ChooseFolders());
            }
            catch (Exception) { }
        }

        // ---- the Teltalor window -------------------------------------------------
        public void ShowWindow()
        {
            try
            {
                if (_window == null || _window.IsDisposed) _window = new MainWindow(this);
                _window.Show();
                _window.RefreshNow();
                _window.WindowState = FormWindowState.Normal;
                _window.BringToFront();
                _window.Activate();
            }
            catch (Exception) { }
        }

        // ---- Files on demand activity -------------------------------------------
        private void RecordActivity(bool success)
        {
            var a = _lastActivity;
            if (a == null) return;
            _lastActivity = null;
            try
            {
                var arrived = a.Downloaded();
                Activity.Record(arrived, a.Uploaded());

                // One notification per sync, summarising what arrived; only when
                // turned on, and not for a rebuild.
                if (success && !a.Resync && a.DownloadedCount > 0 && Settings.NotifyFilesUpdated)
                {
                    NotifyArrivals(arrived, a.DownloadedCount);
                }
            }
            catch (Exception) { }
        }

        private void NotifyArrivals(List<string> files, int count)
        {
            try
            {
                // NotifyArrivals may run from more than one place, so the held list and count are
                // guarded by their own lock.
                lock (_heldArrivals)
                {
                    // Still holding the last one: keep this so it is not lost, and fold it
                    // into a single follow-up count instead.
                    if (DateTime.UtcNow < _filesNoticeHoldUtc)
                    {
                        // At most 200 names are kept, but _heldCount counts every arrival, so the
                        // follow-up total stays exact.
                        foreach (var f in files) { if (_heldArrivals.Count < 200) _heldArrivals.Add(f); }
                        _heldCount += count;
                        return;
                    }

                    var all = new List<string>(_heldArrivals);
                    all.AddRange(files);
                    count += _heldCount;
                    _heldArrivals.Clear();
                    _heldCount = 0;
                    // Each notice opens a two-minute hold. Arrivals within that window are folded
                    // into the next notice.
                    _filesNoticeHoldUtc = DateTime.UtcNow.AddMinutes(2);

                    if (all.Count == 0) return;

                    string title = count == 1 ? "1 file updated from the drive"
                        : count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-GB")) + " files updated from the drive";
                    string first = SyncActivity.NameOf(all[0]);
                    string second = all.Count > 1 ? SyncActivity.NameOf(all[1]) : null;
                    string names = count == 1 ? first
                        : count == 2 && second != null ? first + " and " + second
                        : second != null ? first + ", " + second + " and " + (count - 2).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-GB")) + " more"
                        : first + " and " + (count - 1) + " more";
                    string folder = SyncActivity.CommonFolder(all);
                    string where = folder.Length > 0 ? ", from " + SyncActivity.Pretty(folder) + "." : ", in your Teltalor folder.";

                    // A click opens the common folder of the arrivals, or the sync root when there
                    // is none.
                    string target = folder.Length > 0
                        ? Path.Combine(Settings.SyncFolder, folder.Replace('/', '\\'))
                        : Settings.SyncFolder;

                    Balloon(title, names + where, ToolTipIcon.Info, delegate
                    {
                        try
                        {
                            if (Directory.Exists(target)) Process.Start("explorer.exe", Engine.Quote(target));
                            else OpenFolder();
                        }
                        catch (Exception) { }
                    });
                }
            }
            catch (Exception) { }
        }

        private void OnLocalChangeNoticed()
        {
            try
            {
                _icon.ContextMenuStrip.BeginInvoke((MethodInvoker)(() =>
                {
                    // Not while a sync is working, and a person who paused Teltalor
                    // has turned syncing off - noticing a change must not act on it.
                    if (_syncRunning || Settings.Paused || !ChangeCheck.Active) return;

                    // Wait out a burst and sync once the folder goes quiet.
                    ArmSettleTimer(ChangeCheck.QuietAtUtc);
                    // Only quiet states switch to "settling". A problem or a pause keeps its own
                    // picture.
                    if (_state == TrayState.UpToDate || _state == TrayState.Waiting)
                    {
                        _waitKind = WaitKind.Settling;
                        SetState(TrayState.Waiting);
                    }
                }));
            }
            catch (Exception) { }
        }

        private void RefreshFolderList()
        {
            if (_foldersBusy || string.IsNullOrEmpty(Settings.User)) return;
            _foldersBusy = true;
            new Thread(() =>
            {
                try { DriveFolders.Fetch(); }
                catch (Exception) { }
                _foldersBusy = false;
            }) { IsBackground = true }.Start();
        }

        // ---- everything the window asks for, as computed one place (StatusBuilder) ----
        public StatusView Snapshot()
        {
            return StatusBuilder.Build(Facts(), this);
        }

        private StatusFacts Facts()
        {
            var f = new StatusFacts();
            f.State = _state;
            f.Wait = _waitKind;
            f.LastDriveReadUtc = _lastDriveReadUtc;
            f.NextTickUtc = _nextTickUtc;
            f.SyncStartedUtc = _syncStartedUtc;
            var act = _activity;
            f.Moving = act != null ? act.Take() : null;
            f.Progress = _progress;
            f.FirstCopy = FirstDownload.Snapshot();
            f.RunIsRebuild = _runIsRebuild;
            f.RunForDrive = _runForDrive;
            f.PendingForce = _pendingForce;
            f.ProblemFiles = _problemFiles ?? new string[0];
            f.ProblemText = _problemText;
            f.ProblemKind = _problemKind;
            f.ProblemSinceLocal = _problemSinceLocal;
            f.AnswerUtc = ChangeCheck.LastAnswerUtc;
            f.DriveChangeSeenUtc = ChangeCheck.DriveChangeSeenUtc;
            f.ChangeList = ChangeCheck.UsingChangeList;
            f.QuietAtUtc = ChangeCheck.QuietAtUtc;
            f.QuietSeconds = ChangeCheck.QuietSeconds;
            f.NextSyncUtc = ChangeCheck.NextSyncUtc;
            if (_state == TrayState.Waiting) f.Pending = ChangeCheck.PendingChanges();
            // How full this PC is right now.
            try { f.RoomFree = Room.Free(); f.RoomStop = Room.Stop(); f.RoomComfort = Room.Comfort(); f.DiskLabel = Room.DiskLabel(); } catch (Exception) { }
            f.Recent = Activity.Recent(4);
            f.OnThisPc = OnThisPcLine();
            f.User = Settings.User;
            f.AutoUpdate = Settings.AutoUpdateEnabled;
            f.SyncFolder = Settings.SyncFolder;
            return f;
        }

        private string OnThisPcLine()
        {
            var list = DriveFolders.Last;
            string[] excluded = Settings.ExcludedFolders;

            if (list == null)
            {
                return (excluded.Length == 0 ? "Every folder"
                      : excluded.Length == 1 ? "1 folder is kept online only" : excluded.Length + " folders are kept online only")
                      + OnDemandHost.StatusSuffix();
            }
            var t = DriveFolders.Count(list, excluded);
            string line = t.Kept + " of " + t.All + (t.All == 1 ? " folder" : " folders");
            // The file count is limited to int.MaxValue before the checked cast, so the cast
            // cannot overflow. A negative Files value means the count is unknown and is left out.
            if (t.Files >= 0) line += " · " + Words.Plural(checked((int)Math.Min(int.MaxValue, t.Files)), "file", "files") + " · " + DriveFolders.Size(t.Bytes);
            return line + OnDemandHost.StatusSuffix();
        }

        public void ViewActivityPublic()
        {
            try
            {
                if (!File.Exists(Activity.FilePath)) File.WriteAllText(Activity.FilePath, "");
                Process.Start("notepad.exe", Engine.Quote(Activity.FilePath));
            }
            catch (Exception) { }
        }

        public void ShowFilePublic(string fullPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
                {
                    // The path after /select, is quoted so a path with spaces works.
                    Process.Start("explorer.exe", "/select," + Engine.Quote(fullPath));
                }
                else OpenFolder();
            }
            catch (Exception) { }
        }

        public void HelpPublic()
        {
            OpenUrl(Settings.HelpUrl);
        }

        public void PausePublic()
        {
            TogglePause();
        }

        public void OpenFolderPublic()
        {
            OpenFolder();
        }

        public void ShareOnlinePublic()
        {
            SyncThenOpen(Settings.FilesUrl);
        }

        public void AccountPublic()
        {
            OpenUrl(Settings.AccountUrl);
        }

        public void ChooseFoldersPublic()
        {
            ChooseFolders();
        }

        public void SyncNowPublic()
        {
            StartSync(false, _pendingForce, true);
        }

        public void SettingsPublic()
        {
            ShowSettings();
        }

        public void ViewLogPublic()
        {
            ViewLog();
        }

        public void SignOutPublic()
        {
            SignOut();
        }

        /// <summary>The Teltalor website, at the page for this person's files - see
        /// WebsiteForFiles.</summary>
        public void OpenWebsitePublic()
        {
            OpenUrl(WebsiteForFiles());
        }

        // ---- Quick tips --------------------------------------------------------

        public void QuickTipsPublic()
        {
            ShowQuickTips();
        }

        /// <summary>The website page to open for files: Shared with me when nothing
        /// of the person's own is online, otherwise the files page.</summary>
        private static string WebsiteForFiles()
        {
            var now = FirstDownload.Snapshot();
            // Nothing of their own online at all.
            if (now.OwnEmpty)
                return Settings.WebBaseUrl + "/account/shared_with_me";
            var list = DriveFolders.Last;
            if (list != null && list.Error == null && list.Folders.Count > 0)
            {
                bool ownFiles = false;
                // Any unshared folder with a file count other than zero counts as the person's
                // own, and so does any root file.
                foreach (var f in list.Folders) if (!f.Shared && f.Files != 0) { ownFiles = true; break; }
                if (!ownFiles && list.RootFiles <= 0)
                {
                    // Nothing of their own online - everything they can reach is
                    // shared with them.
                    return Settings.WebBaseUrl + "/account/shared_with_me";
                }
            }
            return Settings.FilesUrl;
        }

        /// <summary>One tips window at a time; an open one is brought to the front.</summary>
        public void ShowQuickTips()
        {
            try
            {
                if (_tips == null || _tips.IsDisposed) _tips = new QuickTips(this);
                _tips.Show();
                _tips.WindowState = FormWindowState.Normal;
                _tips.BringToFront();
                _tips.Activate();
            }
            catch (Exception) { }
        }

        // ---- Sign-out / switch account ------------------------------------------
        private void SignOut()
        {
            if (_syncRunning)
            {
                MessageBox.Show("A sync is running. Please wait for it to finish, then sign out.",
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            bool signedIn = false;
            // Hold off every other sync while signing out and in again, so no sync
            // runs against whichever account is being signed into next.
            _holdSyncs = true;
            try { signedIn = SignOutAndSignIn(); }
            finally { _holdSyncs = false; }
            if (signedIn)
                StartSync(false, false, true);
        }

        /// <returns>true if the user signed in this session (so the caller can start a fresh sync)</returns>
        private bool SignOutAndSignIn()
        {
            string oldUser = Settings.User;
            string syncFolder = Settings.SyncFolder;
            int itemCount = 0;
            try
            {
                if (Directory.Exists(syncFolder))
                {
                    var entries = Directory.GetFileSystemEntries(syncFolder);
                    itemCount = entries.Length;
                }
            }
            catch (Exception) { }

            // A folder that holds files is offered a rename to keep a copy aside.
            bool keepManda = FolderOwner.HasContent(syncFolder);
            string aside = keepManda ? FolderOwner.AsidePath(syncFolder, oldUser, DateTime.Now) : null;
            string msg =
                "You are signing out of the account \"" + oldUser + "\".\r\n\r\n" +
                "Your Teltalor folder holds " + itemCount + " item(s).\r\n\r\n" +
                (keepManda
                    ? "YES  - keep a copy on this computer. The folder is renamed to\r\n" +
                      "        " + aside + "\r\n        and is not synced any more.\r\n\r\n"
                    : "YES  - keep the empty folder on this computer.\r\n\r\n") +
                "NO   - remove them from this computer.\r\n        They stay safe in your Teltalor account online.\r\n\r\n" +
                "CANCEL - stay signed in.";
            DialogResult answer = MessageBox.Show(msg, AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

            if (answer == DialogResult.Cancel) return false;

            ExplorerIntegration.UnpinFromQuickAccess(syncFolder);
            Settings.PinnedFolder = "";
            // What we ACTUALLY did with it, not the sign-in name. A folder that could
            // not be renamed or removed is still this person's.
            string leftBehind = "";

            // YES with an empty folder keeps it as it is. Only a folder with content is renamed.
            if (answer == DialogResult.Yes && keepManda)
            {
                string failed = FolderOwner.MoveAside(syncFolder, aside);
                if (failed != null)
                {
                    // If the rename fails, the folder stays and is marked as the old user's
                    // through FolderAccount, so the next sign-in moves it aside before syncing.
                    leftBehind = oldUser;
                    MessageBox.Show("Could not rename the Teltalor folder now: " + failed + ".\r\n\r\n" +
                        "You are still being signed out. The files stay where they are, and the next sign-in moves them aside before anything syncs, so they never go into another login.",
                        AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            if (answer == DialogResult.No)
            {
                try
                {
                    if (Directory.Exists(syncFolder))
                    {
                        // Files on demand is told first, so it lets go of the folder before the
                        // attributes are cleared and the folder is deleted.
                        OnDemandHost.BeforeFolderGoes();
                        ClearAttributesRecursive(syncFolder);
                        Engine.DeleteFolderTree(syncFolder);
                    }
                }
                catch (Exception ex)
                {
                    if (FolderOwner.HasContent(syncFolder)) leftBehind = oldUser;
                    MessageBox.Show("Could not remove the folder: " + ex.Message +
                        "\r\n\r\nYou have been signed out. The folder is still on this computer.",
                        AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // Credentials and folder choices are cleared before the wizard runs. A cancelled
            // wizard therefore leaves the program signed out.
            Settings.User = "";
            Settings.PassObscured = "";
            Settings.Initialised = false;
            Settings.ExcludedFolders = new string[0];
            Settings.FolderAccount = leftBehind;
            Settings.Save();

            ChangeCheck.Reset();
            // The sync working folder is emptied but recreated, so code that expects the folder to
            // exist keeps working.
            TryDeleteDirectory(AppPaths.BisyncWorkDir);
            TryDeleteFile(Path.Combine(AppPaths.DataDir, "sharelinks.txt"));
            TryDeleteFile(AppPaths.FiltersFile);
            TryDeleteFile(AppPaths.FiltersFile + ".md5");

            // A first copy only counts for the account it was started for.
            FirstDownload.Forget();

            SetStatus("Signed out");
            if (_window != null && !_window.IsDisposed) _window.Hide();

            using (var wiz = new SetupWizard(true))
            {
                if (wiz.ShowDialog() == DialogResult.OK)
                {
                    Engine.WriteFiltersFile();
                    ShellIntegration.Register();
                    ExplorerIntegration.BrandFolderIcon(Settings.SyncFolder);
                    // The folder is claimed for the new user before syncing starts, which is what
                    // the leftover-folder check above relies on.
                    FolderOwner.Claim(Settings.SyncFolder, Settings.User);
                    ExplorerIntegration.PinToQuickAccess(Settings.SyncFolder);
                    ChangeCheck.Watch(Settings.SyncFolder);
                    SetStatus("Signed in as " + Settings.User);
                    ShowWindow();
                    return true;   // caller starts the first sync
                }
            }
            return false;
        }

        /// <summary>Clears every entry's attributes first, so read-only or other
        /// special entries do not stop the recursive delete part-way.</summary>
        private static void ClearAttributesRecursive(string path)
        {
            try
            {
                var root = new DirectoryInfo(path);
                if (!root.Exists) return;
                root.Attributes = FileAttributes.Normal;
                foreach (var f in root.GetFiles("*", SearchOption.AllDirectories))
                {
                    try { f.Attributes = FileAttributes.Normal; } catch (Exception) { }
                }
                foreach (var d in root.GetDirectories("*", SearchOption.AllDirectories))
                {
                    try { d.Attributes = FileAttributes.Normal; } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception) { }
            // Leave an empty folder in its place.
            try { Directory.CreateDirectory(path); } catch (Exception) { }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        private void ShowSettings()
        {
            _holdSyncs = true; // don't start a sync while the wizard is open
            try
            {
                using (var wiz = new SetupWizard(false))
                {
                    if (wiz.ShowDialog() == DialogResult.OK)
                    {
                        // The settings may have changed the interval or the watch mode, so the
                        // schedule is recomputed now rather than after the old interval.
                        _timer.Interval = NextTickMs();
                        _nextTickUtc = DateTime.UtcNow.AddMilliseconds(_timer.Interval);
                        ChangeCheck.Watch(Settings.SyncFolder);
                        SetStatus("Settings saved");
                    }
                }
            }
            finally { _holdSyncs = false; }
        }

        private void ShowAbout()
        {
            MessageBox.Show(
                "Teltalor Pro Cloud Drive " + Updater.Version +
                "\r\n© 2026 Teltalor Group Ltd\r\n\r\n" +
                (Settings.AutoUpdateEnabled ? "New versions install automatically.\r\n\r\n" : "Automatic updates are turned off.\r\n\r\n") +
                "Sync engine based on rclone (MIT licence).\r\n" +
                "See THIRD-PARTY-LICENCES.txt in the installation folder.",
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void EnsureAutostart()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        // This is rewritten on every start, so the Run entry follows the current
                        // executable path after a move or an update. The path is quoted for
                        // spaces.
                        key.SetValue(RunKeyName, "\"" + Application.ExecutablePath + "\"");
                    }
                }
            }
            catch (Exception) { }
        }

        private void QuitAsked()
        {
            // Files kept online only cannot be OPENED once Teltalor is closed - there
            // is nothing to bring them down. Ask first.
            bool wanted = false;
            // The question is asked only while on-demand files are active. If reading that state
            // throws, the program quits without asking.
            try { wanted = OnDemand.Active; } catch (Exception) { }
            if (wanted)
            {
                var ans = MessageBox.Show(QuitQuestion, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (ans != DialogResult.Yes) return;
            }
            QuitApp();
        }

        private void QuitApp()
        {
            // Let Files on demand finish up before closing.
            try { OnDemandHost.End(); } catch (Exception) { }
            try
            {
                ShareIpc.StopListener();
                ChangeCheck.StopWatching();
                _timer.Stop();
                if (_updateTimer != null) _updateTimer.Stop();
                if (_iconTimer != null) _iconTimer.Stop();
                if (_settleTimer != null) _settleTimer.Stop();
                if (_foldersTimer != null) _foldersTimer.Stop();
                ChangeCheck.LocalChangeNoticed -= OnLocalChangeNoticed;
                // The icon is hidden before disposal so no dead icon is left in the tray.
                _icon.Visible = false;
                _icon.Dispose();
            }
            catch (Exception) { }
            Application.Exit();
        }
    }
}
