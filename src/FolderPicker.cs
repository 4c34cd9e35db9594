using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Teltalor
{
    // The folder chooser, shown at set-up and from Choose folders.
    internal class FolderPicker : Form
    {
        private const int DesignWidth = 520;

        /// <summary>
        /// The rows follow the on-screen order, and the plan from FitPlan is applied by the same
        /// index.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private readonly bool _setup;
        private DriveFolderList _list;
        private Panel _scroll;
        private FlowLayoutPanel _stack;
        private Label _lblLoading;
        private Label _lblTotal, _lblTotalDetail;
        private Button _btnSave, _btnAll, _btnCancel;
        private readonly string[] _before;
        private ToolTip _tips;
        private readonly Func<bool> _syncBusy;
        private readonly bool _makeRoom;
        private readonly Action<bool> _hold;
        private Label _intro;
        /// <summary>
        /// The background measurement replaces this whole dictionary in one assignment and never
        /// changes it afterwards. The UI thread reads it through a local copy.
        /// </summary>
        private volatile Dictionary<string, long> _local;

        public bool Changed;
        public bool Rebuild;
        public string[] Excluded = new string[0];
        public TakeOff.Result Outcome;

        // For tests: what counts as the size of a folder on this PC when
        // the walk could not see everything. Null in the real program,
        // which asks the engine; tests supply the sizes they simulate.
        internal static Func<string, long> EngineBytesOverride = null;

        // For tests: pretend a path cannot be opened, without having to
        // create an unreadable file to prove it.
        internal static Func<string, bool> CannotOpenForTests = null;
        // For tests: answer confirmations without showing a dialog, and
        // say what would have been shown. Null in the real program, which
        // asks for real.
        internal static Func<string, bool> AskOverride = null;
        internal static Action<string> TellOverride = null;

        public FolderPicker(bool setup, DriveFolderList list) : this(setup, list, null) { }
        public FolderPicker(bool setup, DriveFolderList list, Func<bool> syncBusy) : this(setup, list, syncBusy, false, null) { }

        public FolderPicker(bool setup, DriveFolderList list, Func<bool> syncBusy, bool makeRoom, Action<bool> hold)
        {
            _setup = setup;
            _syncBusy = syncBusy;
            // The make-room wording and behaviour never apply at set-up.
            _makeRoom = makeRoom && !setup;
            _hold = hold; // holds and releases syncing while folders are taken off
            _before = Settings.ExcludedFolders;
            BuildUi();

            if (list != null && list.Error == null) ShowList(list);
            else HandleCreated += (s, e) => LoadAsync(); // BeginInvoke needs the handle
        }

        private void BuildUi()
        {
            var flow = Ui.PrepareForm(this,
                _setup ? "Teltalor Pro Cloud Drive set-up" : "Teltalor Pro Cloud Drive",
                DesignWidth,
                _setup ? "Choose what lives on this PC"
                       : (_makeRoom ? "Make room on this PC" : "Choose folders"),
                _setup ? "Step 2 of 2 · signed in as " + Settings.User
                       : (_makeRoom ? "Choose what stays on this PC."
                                    : "Pick what lives on this PC."));

            int inner = Ui.Inner(flow);
            int gap = Ui.Scale(this, 12);

            var intro = Ui.Body(this, _setup
                ? "Ticked folders are kept on this computer and sync both ways. Unticked folders stay safely online and open in your browser. You can change this at any time from Choose folders."
                : (_makeRoom
                    ? "Untick the folders you can do without on this PC. They stay safely on the drive and open in your browser, and come back whenever you tick them again."
                    : "Ticked folders are kept on this computer and sync both ways. Unticking a folder takes it off this PC only: it stays safely on the drive and opens in your browser."),
                inner);
            _intro = intro;
            intro.ForeColor = ColorTranslator.FromHtml("#D7E2EE");
            intro.Font = Brand.Body(9.5f);
            intro.Margin = new Padding(0, 0, 0, gap);
            flow.Controls.Add(intro);

            _scroll = new Panel();
            _scroll.Width = inner;
            _scroll.Height = Ui.Scale(this, 330);
            _scroll.AutoScroll = true;
            _scroll.BackColor = Brand.Navy;
            _scroll.Margin = new Padding(0, 0, 0, gap);

            _stack = new FlowLayoutPanel();
            _stack.FlowDirection = FlowDirection.TopDown;
            _stack.WrapContents = false;
            _stack.AutoSize = true;
            _stack.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _stack.BackColor = Brand.Navy;
            _stack.Margin = Padding.Empty;
            _stack.Padding = Padding.Empty;
            _stack.Location = new Point(0, 0);
            _scroll.Controls.Add(_stack);

            _lblLoading = Ui.Body(this, "Reading your folders…", inner - Ui.Scale(this, 24));
            _lblLoading.Margin = new Padding(0, Ui.Scale(this, 8), 0, 0);
            _stack.Controls.Add(_lblLoading);

            flow.Controls.Add(_scroll);

            // The roll-up: what this PC will hold once syncing finishes.
            var kept = new Panel();
            kept.Width = inner;
            kept.Height = Ui.Scale(this, 80);
            kept.Margin = new Padding(0, 0, 0, gap);
            kept.BackColor = Brand.Navy;
            kept.Paint += (s, e) => Glyphs.Card(e.Graphics, kept.ClientRectangle,
                Ui.Scale(this, 10), Brand.NavyDeep, Brand.FieldLine);

            _lblTotal = new Label();
            _lblTotal.AutoSize = false;
            _lblTotal.AutoEllipsis = true;
            _lblTotal.Font = Brand.Heading(10f);
            _lblTotal.ForeColor = Color.White;
            _lblTotal.BackColor = Brand.NavyDeep;
            _lblTotal.SetBounds(Ui.Scale(this, 14), Ui.Scale(this, 10), inner - Ui.Scale(this, 28), Ui.Scale(this, 20));

            _lblTotalDetail = new Label();
            _lblTotalDetail.AutoSize = false;
            _lblTotalDetail.AutoEllipsis = true;
            _lblTotalDetail.Font = Brand.Body(8.75f);
            _lblTotalDetail.ForeColor = Brand.TextMuted;
            _lblTotalDetail.BackColor = Brand.NavyDeep;
            _lblTotalDetail.SetBounds(Ui.Scale(this, 14), Ui.Scale(this, 33), inner - Ui.Scale(this, 28), Ui.Scale(this, 36));
            kept.Controls.Add(_lblTotal);
            kept.Controls.Add(_lblTotalDetail);
            flow.Controls.Add(kept);

            _btnSave = Ui.Primary(this, _setup ? "Start syncing" : (_makeRoom ? "Make room" : "Save"), Ui.Scale(this, 150), 40);
            _btnSave.Enabled = false;
            _btnSave.Click += OnSave;
            _btnAll = Ui.Secondary(this, "Tick everything", Ui.Scale(this, 130), 40);
            _btnAll.Enabled = false;
            _btnAll.Click += (s, e) => { foreach (Row r in _rows) r.Box.Checked = true; UpdateTotals(); };

            var row = new Panel();
            row.Width = inner;
            row.Height = _btnSave.Height;
            row.BackColor = Color.Transparent;
            row.Margin = Padding.Empty;
            _btnSave.Location = new Point(0, 0);
            _btnAll.Location = new Point(_btnSave.Width + Ui.Scale(this, 10), 0);
            row.Controls.Add(_btnSave);
            row.Controls.Add(_btnAll);
            if (_makeRoom) _btnAll.Visible = false;

            if (!_setup)
            {
                _btnCancel = Ui.Secondary(this, "Cancel", Ui.Scale(this, 90), 40);
                _btnCancel.Location = new Point(inner - _btnCancel.Width, 0);
                _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                row.Controls.Add(_btnCancel);
                CancelButton = _btnCancel;
            }

            flow.Controls.Add(row);

            _lblTotal.Text = "Working out what each folder holds…";
            _lblTotalDetail.Text = "";
        }

        private void LoadAsync()
        {
            var t = new Thread(() =>
            {
                DriveFolderList list = DriveFolders.Fetch();
                // BeginInvoke throws once the window's handle is gone, and the result is then
                // dropped.
                try { BeginInvoke((MethodInvoker)(() => ShowList(list))); }
                catch { /* window closed */ }
            });
            t.IsBackground = true;
            t.Start();
        }

        private void ShowList(DriveFolderList list)
        {
            _list = list;
            _stack.SuspendLayout();
            _stack.Controls.Clear();
            _rows.Clear();

            // Room is left for the vertical scroll bar, so rows never cause horizontal scrolling.
            int w = _scroll.Width - SystemInformation.VerticalScrollBarWidth - Ui.Scale(this, 2);

            if (list.Error != null)
            {
                var err = Ui.Body(this, list.Error, w);
                err.Margin = new Padding(0, Ui.Scale(this, 8), 0, 0);
                _stack.Controls.Add(err);
                _stack.ResumeLayout();
                _lblTotal.Text = "Your folders could not be read";
                _lblTotalDetail.Text = "Close this and try again in a moment.";

                if (_setup)
                {
                    // At set-up, saving stays possible even after a failed read, so set-up can
                    // finish with the earlier choice.
                    _btnSave.Enabled = true;
                }
            }
            else
            {
                var mine = new List<DriveFolder>();
                foreach (DriveFolder f in list.Folders) if (!f.Shared) mine.Add(f);
                if (mine.Count > 0)
                {
                    AddGroup("YOUR FOLDERS", w);
                    foreach (DriveFolder f in mine) AddRow(f, w);
                }

                foreach (string drive in list.Drives())
                {
                    AddGroup((list.SharedRoot != null ? list.SharedRoot : "Shared with me").ToUpperInvariant()
                        + " · " + drive.ToUpperInvariant(), w);
                    foreach (DriveFolder f in list.Folders)
                        if (f.Shared && f.Drive == drive) AddRow(f, w);
                }

                if (list.Folders.Count == 0)
                {
                    var none = Ui.Body(this, "There are no folders in your account yet. Anything you add later comes to this PC by itself.", w);
                    none.Margin = new Padding(0, Ui.Scale(this, 8), 0, 0);
                    _stack.Controls.Add(none);
                }

                _stack.ResumeLayout();
                _btnSave.Enabled = true;
                // "Tick everything" is offered only when there are rows to tick.
                _btnAll.Enabled = _rows.Count > 0;

                // On first set-up only: if not everything fits, start the
                // biggest folders unticked and say so.
                if (_setup) FitAtSetup();

                UpdateTotals();
                // Measuring how much room each folder already takes on this
                // PC touches every file, so the totals are refigured a
                // moment later instead of holding the window up.
                if (!_setup) MeasureAsync();
            }
        }

        // Starts the biggest folders unticked on first set-up when not
        // everything fits, and says so in the intro.
        private void FitAtSetup()
        {
            try
            {
                long free = Room.Free();
                // This is skipped when free space is unknown or the sizes were not fully counted,
                // so no folder is unticked on uncertain figures.
                if (free < 0 || _list == null || !_list.Counted) return;
                var sizes = new List<long>();
                // The sizes are listed in row order, so plan[i] matches _rows[i].
                foreach (Row r in _rows) sizes.Add(r.Folder.Bytes);
                bool[] plan = FitPlan(sizes, Math.Max(0, _list.RootBytes), free, Room.Comfort());
                bool leftOut = false;
                for (int i = 0; i < _rows.Count; i++)
                {
                    if (!plan[i])
                    {
                        _rows[i].Box.Checked = false;
                        leftOut = true;
                    }
                }
                if (leftOut)
                {
                    _intro.Text = "Not everything fits on this PC, so the biggest folders start unticked. They stay safely online and open in your browser. Change the ticks if you need different folders here.";
                    _intro.ForeColor = Glyphs.Amber;
                }
            }
            catch { }
        }

        // Which folders stay ticked so that what is left fits with the
        // comfort margin to spare. Nothing here deletes anything.
        internal static bool[] FitPlan(List<long> sizes, long rootBytes, long free, long comfort)
        {
            int n = sizes.Count;
            var plan = new bool[n];
            // Negative sizes count as 0 here and are never picked below, so the subtraction only
            // takes back what was added.
            long used = Math.Max(0, rootBytes);
            for (int i = 0; i < n; i++) { plan[i] = true; used += Math.Max(0, sizes[i]); }
            // This leaves out folders biggest first until free space minus what is kept reaches
            // the margin. For example, with 100 GB free, a 10 GB margin, a 5 GB root and folders
            // of 50, 30 and 20 GB, 105 GB is needed. Dropping the 50 GB folder leaves 45 GB spare,
            // so the loop stops.
            while (free - used < comfort)
            {
                // Leave out the biggest one still ticked. Folders whose
                // size is not known are never left out.
                int pick = -1;
                for (int i = 0; i < n; i++)
                    if (plan[i] && sizes[i] > 0 && (pick < 0 || sizes[i] > sizes[pick])) pick = i;
                // Only folders of unknown size remain ticked, so the loop cannot free more and
                // stops even if the margin is still not met.
                if (pick < 0) break;
                plan[pick] = false;
                used -= sizes[pick];
            }
            return plan;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Figure the totals again once the window is on screen.
            try { UpdateTotals(); } catch { }
        }

        // How much room each folder already takes on this PC is worked
        // out on a background thread; the totals follow when it is done.
        private void MeasureAsync()
        {
            var paths = new List<string>();
            // The paths are gathered on the UI thread before the thread starts, so the background
            // work never touches the controls.
            foreach (Row row in _rows) paths.Add(row.Folder.Path);
            var t = new Thread(() =>
            {
                var results = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (string p in paths) results[p] = LocalBytes(p);
                _local = results;
                try { BeginInvoke((MethodInvoker)(() => UpdateTotals())); }
                catch { /* window closed */ }
            });
            t.IsBackground = true;
            t.Start();
        }

        internal static long LocalBytes(string folder)
        {
            string disk, local;
            try
            {
                disk = TakeOff.DiskDirOf(folder);
                // A folder with no place on disk takes no room here.
                if (disk == null) return 0;
                local = TakeOff.LocalDirOf(folder);
            }
            catch { return 0; }

            bool complete;
            long spend = WalkBytes(disk, out complete);

            // When the walk could not see everything, the engine is asked
            // as well and the larger answer wins.
            if (!complete)
            {
                long neither = -1;
                try
                {
                    var probe = EngineBytesOverride;
                    neither = probe != null ? probe(local) : Engine.LocalFolderBytes(local);
                }
                catch { neither = -1; }
                // The larger of the walk and the engine wins, so an unreadable file makes the
                // figure too big rather than too small.
                if (neither > spend) spend = neither;
            }
            return spend;
        }

        // Adds up the space under a folder, skipping links that are not
        // cloud folders, and says whether everything under it could
        // actually be looked at.
        internal static long WalkBytes(string dir, out bool all)
        {
            all = true;
            long spend = 0;
            Func<string, bool> cannot = CannotOpenForTests;

            // An explicit stack rather than recursion, so a very deep
            // folder tree cannot overflow the walk.
            var pending = new Stack<string>();
            pending.Push(dir);
            while (pending.Count > 0)
            {
                string d = pending.Pop();
                try
                {
                    // A folder whose file list cannot be read still has its subfolders tried
                    // below.
                    foreach (string f in Directory.GetFiles(d))
                    {
                        try
                        {
                            // Throwing here makes a test path fail exactly like a real unreadable
                            // file, so the walk is marked incomplete.
                            if (cannot != null && cannot(f)) throw new PathTooLongException();
                            spend += new FileInfo(f).Length;
                        }
                        catch { all = false; }
                    }
                }
                catch { all = false; }
                try
                {
                    foreach (string sub in Directory.GetDirectories(d))
                    {
                        try
                        {
                            if (cannot != null && cannot(sub)) throw new PathTooLongException();
                            // Skipped links are left out on purpose and do not mark the walk
                            // incomplete. Only a failure to inspect a folder does.
                            if (Cf.IsLinkNotCloud(sub)) continue;
                        }
                        catch { all = false; continue; }
                        pending.Push(sub);
                    }
                }
                catch { all = false; }
            }
            return spend;
        }

        // What the ticks mean for room on this PC.
        //   drive[i]   the cloud size of folder i (-1 unknown)
        //   here[i]    the size folder i already takes on this PC (-1 not measured)
        //   ticked[i]  where the box stands now
        //   was[i]     whether the folder was kept on this PC before
        internal static RoomSums Sums(List<long> drive, List<long> here,
                                      List<bool> ticked, List<bool> was,
                                      bool setup, long free, long comfort)
        {
            var s = new RoomSums { Free = free, Comfort = comfort, Known = true };
            for (int i = 0; i < drive.Count; i++)
            {
                long d = drive[i];
                // The room a folder already takes here is the measured figure when there is one.
                // Before measuring ends, a folder kept on this PC is assumed to hold its full
                // cloud size, and anything else is assumed to hold nothing. At set-up nothing is
                // assumed to be here yet.
                long spent = here[i] >= 0 ? here[i] : (setup ? 0 : (was[i] ? Math.Max(0, d) : 0));
                if (ticked[i])
                {
                    // When every size is known, something has to come down and there is a disk
                    // figure, ToCome and LeftAfter are both complete. Any unknown size or unknown
                    // free space makes Fits true, so the window never refuses on a guess.
                    if (d < 0) s.Known = false;
                    else
                    {
                        // Only the part not already on this PC still has to come down. For
                        // example, a 10 GB folder with 4 GB already here adds 6 GB. A folder
                        // holding more here than its cloud size adds 0, not a negative amount.
                        s.ToCome += Math.Max(0, d - spent);
                        if (!was[i]) s.NewlyTicked += d;
                    }
                }
                else if (was[i] || spent > 0) s.Freed += spent;
            }
            // LeftAfter stays -1 when free space is unknown. For example, 50 GB free, 20 GB to
            // come and 5 GB freed leaves 35 GB.
            if (free >= 0) s.LeftAfter = free - s.ToCome + s.Freed;
            return s;
        }

        private RoomSums CurrentSums()
        {
            var drive = new List<long>();
            var here = new List<long>();
            var ticked = new List<bool>();
            var was = new List<bool>();
            Dictionary<string, long> measured = _local;
            foreach (Row r in _rows)
            {
                drive.Add(r.Folder.Bytes);
                long h;
                // The value is -1 until measuring has finished, or for a path it did not record.
                // Sums then falls back to its estimate.
                here.Add(measured != null && measured.TryGetValue(r.Folder.Path, out h) ? h : -1);
                ticked.Add(r.Box.Checked);
                // At set-up nothing counts as kept before, so every ticked folder is new.
                was.Add(!_setup && !ChangeCheck.IsExcluded(r.Folder.Path, _before));
            }
            return Sums(drive, here, ticked, was, _setup, Room.Free(), Room.Comfort());
        }

        // The room part of the totals line.
        internal static string RoomWords(RoomSums s, bool setup, bool makeRoom, string disk, out bool tight)
        {
            tight = false;
            // With no disk figure, the room part is left out entirely.
            if (s.Free < 0) return "";
            // Not fitting takes priority over every other room message and marks the line amber.
            if (!s.Fits)
            {
                tight = true;
                return "Not enough room on " + disk + " for all of this. Untick about "
                    + DriveFolders.Size(s.ShortBy) + " more: Teltalor keeps " + DriveFolders.Size(s.Comfort)
                    + " free so this PC stays healthy. ";
            }
            string left = DriveFolders.Size(Math.Max(0, s.LeftAfter));
            if (s.Freed > 0)
                return "Frees " + DriveFolders.Size(s.Freed) + " on this PC. " + left + " will then be free on " + disk + ". ";
            // In make-room mode, not freeing anything is also shown as tight.
            if (makeRoom) { tight = true; return left + " free on " + disk + ". Untick folders to free more. "; }
            return left + " will still be free on " + disk + ". ";
        }

        private void AddGroup(string title, int w)
        {
            var l = new Label();
            l.Text = title;
            l.AutoSize = false;       // fixed width and height, so a long title ends in an ellipsis
            l.AutoEllipsis = true;
            l.Font = Brand.Heading(8.25f);
            l.ForeColor = Brand.TextMuted;
            l.BackColor = Brand.Navy;
            l.Width = w;
            l.Height = Ui.Scale(this, 18);
            // The first group gets no top gap, so the list starts flush.
            l.Margin = new Padding(0, _stack.Controls.Count == 0 ? 0 : Ui.Scale(this, 10), 0, Ui.Scale(this, 4));
            l.UseMnemonic = false;
            _stack.Controls.Add(l);
        }

        private void AddRow(DriveFolder f, int w)
        {
            var p = new Panel();
            p.Width = w;
            p.Height = Ui.Scale(this, 36);
            p.Margin = new Padding(0, 0, 0, Ui.Scale(this, 5));
            p.BackColor = Brand.Navy;
            p.Paint += (s, e) => Glyphs.Card(e.Graphics, p.ClientRectangle, Ui.Scale(this, 8), Brand.FieldBg, Brand.FieldLine);

            var box = new CheckBox();
            box.AutoSize = false;
            box.Text = f.Name;
            box.UseMnemonic = false;
            box.AutoEllipsis = true;
            box.Font = Brand.Body(9.75f);
            box.ForeColor = Color.White;
            box.BackColor = Brand.FieldBg;
            // A row starts ticked unless the earlier choice marks it online only.
            box.Checked = !ChangeCheck.IsExcluded(f.Path, _before);
            int sizeW = Ui.Scale(this, 190);
            box.SetBounds(Ui.Scale(this, 10), Ui.Scale(this, 6), w - sizeW - Ui.Scale(this, 24), Ui.Scale(this, 24));
            box.CheckedChanged += (s, e) => UpdateTotals();
            if (_tips == null) _tips = new ToolTip();
            _tips.SetToolTip(box, f.Path);

            var size = new Label();
            size.AutoSize = false;
            size.AutoEllipsis = true;
            size.TextAlign = ContentAlignment.MiddleRight;
            size.Font = Brand.Body(8.75f);
            size.ForeColor = Brand.TextMuted;
            size.BackColor = Brand.FieldBg;
            size.Text = f.Meta;
            size.SetBounds(w - sizeW - Ui.Scale(this, 12), Ui.Scale(this, 6), sizeW, Ui.Scale(this, 24));
            // Clicking the size text toggles the box as well.
            size.Click += (s, e) => box.Checked = !box.Checked;

            p.Controls.Add(box);
            p.Controls.Add(size);
            _stack.Controls.Add(p);
            _rows.Add(new Row { Folder = f, Box = box });
        }

        private string[] Chosen()
        {
            var excluded = new List<string>();
            foreach (Row r in _rows) if (!r.Box.Checked) excluded.Add(r.Folder.Path);
            // Anything excluded before that is not in the list now is
            // carried over unchanged, so it is still remembered as online
            // only.
            var known = new List<string>();
            foreach (Row r in _rows) known.Add(r.Folder.Path);
            foreach (string prior in _before)
            {
                string p = ChangeCheck.NormPath(prior);
                // Entries that normalise to nothing are dropped.
                if (p.Length == 0) continue;
                bool present = false;
                foreach (string k in known)
                {
                    string kn = ChangeCheck.NormPath(k);
                    // The "/" keeps "/a" from matching "/ab". A known folder under an earlier
                    // exclusion counts as present.
                    if (string.Equals(kn, p, StringComparison.Ordinal) || kn.StartsWith(p + "/", StringComparison.Ordinal))
                    { present = true; break; }
                }
                // Exclusions for folders no longer listed are kept word for word, so choosing
                // again never silently brings them back.
                if (!present && !excluded.Contains(prior)) excluded.Add(prior);
            }
            return excluded.ToArray();
        }

        // Refigures the totals line and the room under it from the
        // current ticks.
        private void UpdateTotals()
        {
            if (_list == null) return;
            string[] ex = Chosen();
            DriveFolders.Totals t = DriveFolders.Count(_list, ex);
            // A fixed culture keeps the thousands separator the same on every PC.
            var info = System.Globalization.CultureInfo.GetCultureInfo("en-GB");

            if (t.Files >= 0)
            {
                _lblTotal.Text = "This PC will hold " + t.Files.ToString("N0", info)
                    + (t.Files == 1 ? " file" : " files") + " · " + DriveFolders.Size(t.Bytes);
            }
            else
            {
                // When files could not be counted, only folder counts are shown.
                _lblTotal.Text = "This PC will hold " + t.Kept + " of " + t.All + (t.All == 1 ? " folder" : " folders");
            }

            // The room on this PC and whether the ticks fit in it, so the
            // answer is given while the user can still change a tick.
            string tail = "";
            bool tight = false;
            RoomSums room = null;
            try { room = CurrentSums(); tail = RoomWords(room, _setup, _makeRoom, Room.DiskLabel(), out tight); } catch { }
            _lblTotalDetail.ForeColor = tight ? Glyphs.Amber : Brand.TextMuted;
            if (t.Bytes >= 0)
            {
                // At set-up everything kept has to come down. Otherwise the newly ticked amount
                // comes from the room sums, or is counted directly if those failed.
                long newly = _setup ? t.Bytes : (room != null ? room.NewlyTicked : NewlyTickedBytes(ex));
                _lblTotalDetail.Text = tail
                    + (newly > 0 && (room == null || room.Fits)
                        ? (_setup ? "The first download takes " : "Downloading the newly ticked folders takes ")
                              + DriveFolders.DownloadTime(newly) + " on a typical office line."
                        : "");
            }
            else
            {
                _lblTotalDetail.Text = tail + "The drive could not say how big the folders are.";
            }
        }

        // The size of folders ticked now that were online only before:
        // they still have to be downloaded to this PC.
        private long NewlyTickedBytes(string[] ex)
        {
            long total = 0;
            foreach (Row r in _rows)
            {
                bool wasOnline = ChangeCheck.IsExcluded(r.Folder.Path, _before);
                bool nowOnline = ChangeCheck.IsExcluded(r.Folder.Path, ex);
                // Only folders with a known positive size add to the total.
                if (wasOnline && !nowOnline && r.Folder.Bytes > 0) total += r.Folder.Bytes;
            }
            return total;
        }

        private void OnSave(object sender, EventArgs e)
        {
            // Without a list the earlier choice stands as it is.
            string[] ex = _list != null && _list.Error == null ? Chosen() : _before;
            RoomSums room = null;
            try { if (_list != null && _list.Error == null) room = CurrentSums(); } catch { room = null; }
            if (_setup)
            {
                if (room != null && !room.Fits) { NoRoomMessage(room); return; }
                Keep(ex);
                Changed = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            List<string> leaving; bool arriving;
            Changes(_before, ex, out leaving, out arriving);

            // When nothing changed, the window closes as cancelled without checking whether a sync
            // is running.
            if (leaving.Count == 0 && !arriving)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            // Changes are refused while a sync runs, before any question is asked.
            if (SyncBusy()) return;

            // Ticking more than the disk holds is refused up front.
            if (arriving && room != null && !room.Fits) { NoRoomMessage(room); return; }

            if (leaving.Count > 0)
            {
                string names = leaving.Count == 1 ? ("\"" + SyncActivity.NameOf(leaving[0]) + "\" will be removed from this computer.") : (leaving.Count + " folders will be removed from this computer.");
                if (!Ask(names + "\r\n\r\nThey stay safe on the drive and in your browser, and come back if you tick them again.\r\n\r\nTeltalor checks every file first. Anything that is not on the drive yet is kept in \"Teltalor - Not Uploaded\", not deleted.\r\n\r\nContinue?"))
                    return;
                // A sync may have started while the question was on
                // screen.
                if (SyncBusy()) return;
                TakeOff.Result result = RunTakeOff(leaving, ex);
                if (result == null) return; // nothing changed
                Excluded = ex;
                Outcome = result;
                // A take-off that was not fully Ok still asks the caller to rebuild.
                Rebuild = result.NeedsRebuild || !result.Ok;
                Changed = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            Keep(ex);
            // Only folders coming back: the caller is told to rebuild
            // unless the sync records exist and accept the new filters.
            string note;
            // The order matters: the filters are only offered to the records when no first
            // download is pending and the records exist.
            Rebuild = FirstDownload.Pending() || !SyncRecords.Exist() || !SyncRecords.AcceptFilters(out note);
            Changed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        // Differences between what was settled before and what is being
        // settled now. "leaving" is what stops being held on this PC;
        // "arriving" is whether anything has to be brought down from the
        // drive.
        internal static void Changes(string[] before, string[] after, out List<string> leaving, out bool arriving)
        {
            leaving = new List<string>();
            arriving = false;
            foreach (string f in after ?? new string[0])
            {
                // Entries that normalise to nothing are ignored on both sides, so they never count
                // as leaving or arriving.
                if (ChangeCheck.NormPath(f).Length == 0) continue;
                if (!ChangeCheck.IsExcluded(f, before)) leaving.Add(f);
            }
            foreach (string f in before ?? new string[0])
            {
                if (ChangeCheck.NormPath(f).Length == 0) continue;
                // One returning folder is enough to mean a download, so the loop stops there.
                if (!ChangeCheck.IsExcluded(f, after)) { arriving = true; break; }
            }
        }

        private void NoRoomMessage(RoomSums sums)
        {
            Tell("There is not room on this PC for everything that is ticked.\r\n\r\n"
                + "Untick about " + DriveFolders.Size(sums.ShortBy) + " more. Teltalor keeps "
                + DriveFolders.Size(sums.Comfort) + " free so this PC stays healthy.\r\n\r\n"
                + "Unticked folders stay safely on the drive and open in your browser.",
                MessageBoxIcon.Information);
        }

        // Yes or No without putting a window on screen when a test has
        // supplied an answer. In the program this is the usual
        // confirmation.
        private bool Ask(string text)
        {
            var over = AskOverride;
            if (over != null) return over(text);
            return MessageBox.Show(this, text, "Teltalor Pro Cloud Drive", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // The same for plain messages.
        private void Tell(string text, MessageBoxIcon icon)
        {
            var over = TellOverride;
            if (over != null) { over(text); return; }
            MessageBox.Show(this, text, "Teltalor Pro Cloud Drive", MessageBoxButtons.OK, icon);
        }

        internal bool SetTickForTests(string path, bool ticked)
        {
            foreach (Row r in _rows)
            {
                // The path is matched exactly, with no normalising.
                if (r.Folder.Path == path) { r.Box.Checked = ticked; return true; }
            }
            return false;
        }

        internal void SaveForTests()
        {
            OnSave(this, EventArgs.Empty);
        }

        // What the window says about the room, for tests: both labels joined.
        internal string TotalsForTests()
        {
            return _lblTotal.Text + " | " + _lblTotalDetail.Text;
        }

        // Takes the given folders off this PC behind a busy window, with
        // syncing held meanwhile. Null means nothing was changed.
        private TakeOff.Result RunTakeOff(List<string> leaving, string[] excluded)
        {
            // Syncing is held for the whole take-off and released in finally, even if showing the
            // dialog throws.
            if (_hold != null) _hold(true);
            TakeOff.Result result = null;
            string error = null;
            try
            {
                string what = leaving.Count == 1
                    ? "Taking \"" + SyncActivity.NameOf(leaving[0]) + "\" off this PC"
                    : "Taking " + leaving.Count + " folders off this PC";
                using (var busy = new BusyForm(what, "Checking every file first, so nothing is lost."))
                {
                    string[] folders = leaving.ToArray();
                    var worker = new Thread(() =>
                    {
                        try
                        {
                            Action<string> say = text => busy.Say(text);
                            TakeOff.Plan plan = TakeOff.Prepare(folders, say);
                            if (plan.Error != null) error = plan.Error;
                            else result = TakeOff.Execute(plan, excluded, say);
                        }
                        catch (Exception ex) { error = "Something went wrong: " + ex.Message; }
                        // Finish runs on success and on failure, so the busy window always closes.
                        busy.Finish();
                    });
                    worker.IsBackground = true;
                    worker.Start();
                    // This blocks until the worker calls Finish. The worker fills result or error
                    // before that.
                    busy.ShowDialog(this);
                }
            }
            finally { if (_hold != null) _hold(false); }

            if (error != null)
            {
                Tell(error, MessageBoxIcon.Information);
                return null;
            }
            if (result != null && !result.Ok)
            {
                Tell(result.Error ?? "The folders could not be taken off this PC.", MessageBoxIcon.Warning);
                // The result still counts only if every folder asked for
                // is now recorded as online only; otherwise nothing changed.
                bool changed = true;
                // The check uses the saved settings after the take-off, not the intended list.
                foreach (string f in leaving) { if (!ChangeCheck.IsExcluded(f, Settings.ExcludedFolders)) { changed = false; break; } }
                return changed ? result : null;
            }
            return result;
        }

        private void Keep(string[] excluded)
        {
            Excluded = excluded;
            Settings.ExcludedFolders = excluded;
            Settings.Save();
            Engine.WriteFiltersFile();
            Engine.LogLine("v2.9.6: folders kept online only: " + (excluded.Length == 0 ? "none" : string.Join(", ", excluded)));
        }

        private bool SyncBusy()
        {
            bool busy = false;
            // If the busy check itself fails, the window treats syncing as busy and refuses.
            try { busy = _syncBusy != null && _syncBusy(); }
            catch { busy = true; }
            if (busy)
            {
                Tell("Teltalor is syncing right now.\r\n\r\nTry again when it has finished. While your files are being copied to this PC for the first time, press Pause syncing first: the copy stops within a few seconds and carries on later.",
                     MessageBoxIcon.Information);
            }
            return busy;
        }

        private class Row
        {
            public DriveFolder Folder;
            public CheckBox Box;
        }

        internal class RoomSums
        {
            public long ToCome;
            public long Freed;
            public long NewlyTicked;
            public long Comfort;
            public bool Known;
            public long Free = -1;
            public long LeftAfter = -1;

            // Fits unless every size is known, something has to come down
            // and what is left afterwards would dip under the margin.
            public bool Fits
            {
                // For example, with a comfort of 10 GB and 35 GB left afterwards, this fits. With
                // 8 GB left it does not, and ShortBy is 2 GB.
                get { return !(Known && Free >= 0 && ToCome > 0) || LeftAfter >= Comfort; }
            }

            public long ShortBy
            {
                // This is never negative, and it is 0 whenever the ticks fit.
                get { return Fits ? 0 : Math.Max(0, Comfort - LeftAfter); }
            }
        }
    }
}
