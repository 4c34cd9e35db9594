using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Net.Cache;

namespace Teltalor {
	/// <summary>
	/// Checks for changes before syncing instead of printing the whole tree on every scheduled
	/// sync, and watches the Teltalor folder for local edits so a scheduled sync can be skipped
	/// when nothing has changed.
	///
	/// The drive is asked once and immediately: GET /dav/changes/<user>/?since=<cursor> answers
	/// either a change list ({"cursor":n,"full":bool,"tops":[...]}) or, on older servers, a tree
	/// stamp ("stamp":"<40 hex digits>"). A 404/405/501 means the server has no change check and
	/// it is not asked again for 6 hours; a 401/403 stops asking until a sync succeeds. Any other
	/// failure means "sync at the next scheduled time, and no sooner".
	///
	/// Only a sync that FINISHED SUCCESSFULLY sets the point later answers are compared with, so a
	/// failed sync is never the story that is trusted. Local changes in the Teltalor folder are
	/// remembered (their paths in _pendingPaths) and wait for a quiet period before a sync runs,
	/// unless the app can show they were its own work (OwnWork).
	/// </summary>
	internal static class ChangeCheck {
		/// <summary>Test seam: the change-check URL; null = the real drive.</summary>
		public static string UrlOverride = null;
		/// <summary>Test seam: the password in plain text.</summary>
		public static string PasswordOverride = null;
		/// <summary>How quiet the folder must stay before a check/sync runs, in seconds.</summary>
		public static int QuietSeconds = 15;
		/// <summary>After this many syncs in a row that started because the drive had changed, the next one waits BusyMinutes after the last start.</summary>
		public static int BusyAfter = 3;
		/// <summary>Test seam: overrides how long a busy drive waits before syncing again; negative = use the sync interval.</summary>
		public static double BusyMinutesOverride = -1d;
		private static readonly object _gate = new object();

		private static double BusyMinutes {
			get { return BusyMinutesOverride >= 0 ? BusyMinutesOverride : System.Math.Max(1, Settings.IntervalMinutes); }
		}

		private static DateTime _lastGoodStartUtc = DateTime.MinValue;
		private static DateTime _runStartUtc = DateTime.MinValue;
		/// <summary>The drive's change-list position, -1 until known. _lastGoodCursor is the position the
		/// last SUCCESSFUL sync started from; _runCursor is the position the sync that is running asked from.</summary>
		private static long _lastGoodCursor = -1L;
		private static long _runCursor = -1L;
		/// <summary>The tree stamp of the last successful sync, and of the one that is running (older servers).</summary>
		private static string _lastGoodStamp;
		private static string _runStamp;
		private static bool _lastAnswerV2;
		/// <summary>The top folders named by the last answer, for the tooltip.</summary>
		private static List<string> _lastTops = new List<string>();
		private static DateTime _lastAnswerUtc = DateTime.MinValue;
		/// <summary>When the drive's change list first said something relevant changed. Reset when a sync succeeds.</summary>
		private static DateTime _driveChangeSeenUtc = DateTime.MinValue;
		private static readonly Dictionary<string, DateTime> _pendingPaths =
			new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		/// <summary>When the LocalChangeNoticed action last fired (one per second at most).</summary>
		private static DateTime _lastNoticeUtc = DateTime.MinValue;
		private static volatile bool _localChanged = true;
		private static readonly List<string> _duringSyncNames = new List<string>();
		private static string _lastPath;
		private static DateTime _lastLocalEventUtc = DateTime.MinValue;
		private static DateTime _firstPendingLocalUtc = DateTime.MinValue;
		private static DateTime _lastSyncStartUtc = DateTime.MinValue;
		private static DateTime _retryAfterUtc = DateTime.MinValue;
		private static WaitKind _lastWait = WaitKind.None;
		/// <summary>Why the last scheduled sync is waiting, for the tooltip.</summary>
		public static WaitKind LastWait { get { return _lastWait; } }
		public static DateTime NextSyncLocal { get { return _nextSyncUtc.ToLocalTime(); } }
		/// <summary>When the waiting sync is due, in UTC.</summary>
		public static DateTime NextSyncUtc { get { return _nextSyncUtc; } }
		private static DateTime _nextSyncUtc = DateTime.MinValue;
		private static DateTime _unsupportedUntilUtc = DateTime.MinValue;
		private static bool _signInRefused = false;
		private static string _passFor;
		private static string _passPlain;
		private static int _skipsInARow;
		private static bool _goNow = false;

		/// <summary>Fires when something changes on this PC (at most once a second), so the tooltip can say so
		/// instead of going silent until the next sync.</summary>
		private static Action _localChangeNoticed = null;
		public static event Action LocalChangeNoticed {
			// Lock-free add: reread the field and retry until CompareExchange finds it unchanged,
			// so two concurrent subscribers cannot overwrite each other's combined delegate.
			add { Action a; do { a = Volatile.Read(ref _localChangeNoticed); } while (Interlocked.CompareExchange(ref _localChangeNoticed, (Action)Delegate.Combine(a, value), a) != a); }
			// Same retry loop for removal, so a concurrent add or remove is never lost.
			remove { Action a; do { a = Volatile.Read(ref _localChangeNoticed); } while (Interlocked.CompareExchange(ref _localChangeNoticed, (Action)Delegate.Remove(a, value), a) != a); }
		}
		public static bool Active {
			get {
				return Settings.ChangeCheckEnabled && !_signInRefused && DateTime.UtcNow >= _unsupportedUntilUtc;
			}
		}

		private static string _watchedFolder = null;
		private static volatile bool _watcherBroken = false;
		private static volatile bool _syncRunning = false;
		private static volatile bool _changedDuringSync = false;
		private static System.IO.FileSystemWatcher _watcher = null;
		private static int _quietBackgroundRuns = 0;
		private static bool _backgroundPending = false;
		private static bool _runBackground;
		private static int _backgroundStreak;
		const int PendingPathsCap = 500;

		/// <summary>Start (or restart) watching the Teltalor folder so local edits are noticed between
		/// syncs. Safe to call again with a different folder; older watchers are stopped first.</summary>
		public static void Watch(string folder) {
			lock (_gate) {
				// A healthy watcher already pointed at this folder knows every event: nothing to restart.
				if (_watcher != null && !_watcherBroken && string.Equals(_watchedFolder, folder, StringComparison.OrdinalIgnoreCase)) return;

				StopWatching();
				// A new watcher has missed everything before it started, so the folder is assumed
				// changed.
				_localChanged = true; // be safe until the first successful compare
				_firstPendingLocalUtc = DateTime.MinValue;
				_watcherBroken = false;
				if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
				try {
					FileSystemWatcher w = new FileSystemWatcher(folder);
					w.IncludeSubdirectories = true;
					w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
					               | NotifyFilters.Size | NotifyFilters.LastWrite;
					// 64 KB is the largest buffer the watcher accepts. Overflows still reach
					// OnWatcherError.
					w.InternalBufferSize = 64 * 1024;
					w.Changed += OnLocalEvent;
					w.Created += OnLocalEvent;
					w.Deleted += OnLocalEvent;
					w.Renamed += OnLocalRenamed;
					w.Error += OnWatcherError;
					w.EnableRaisingEvents = true;
					_watcher = w;
					_watchedFolder = folder;
				} catch (Exception ex) {
					_watcher = null;
					_watchedFolder = null;
					Engine.LogLine("v2.9.4: the Teltalor folder cannot be watched (" + ex.Message + "), so every scheduled sync runs in full.");
				}
			}
		}

		public static void StopWatching() {
			lock (_gate) {
				if (_watcher == null) return;
				try {
					_watcher.EnableRaisingEvents = false;
					_watcher.Dispose();
				} catch (Exception) { }
				_watcher = null;
				_watchedFolder = null;
			}
		}

		/// <summary>Asks OnDemand, on the thread pool, to keep a newly placed file whole.</summary>
		private static void KeepWholeMaybe(string fullPath) {
			try {
				if (!OnDemand.Active) return;
				ThreadPool.QueueUserWorkItem(delegate(object o) { try { OnDemand.KeepWhole(fullPath); } catch (Exception) { } });
			} catch (Exception) { }
		}

		/// <summary>A folder appeared in the Teltalor folder while no sync is running: hand it to OnDemand on the thread pool.</summary>
		private static void NewFolderMaybe(string fullPath) {
			try {
				if (_syncRunning || !OnDemand.Active) return;
				ThreadPool.QueueUserWorkItem(delegate(object o) { try { if (Directory.Exists(fullPath)) OnDemand.CloudFolder(fullPath); } catch (Exception) { } });
			} catch (Exception) { }
		}

		public static void SyncWanted() {
			DateTime now = DateTime.UtcNow;
			lock (_gate) {
				// The start of a pending period is recorded only on the first change, so the
				// 5-minute cap counts from the oldest unsynced edit.
				if (!_localChanged) _firstPendingLocalUtc = now;
				_localChanged = true;
				_lastLocalEventUtc = now;
			}
		}

		/// <summary>Make the next scheduled check sync now instead of waiting.</summary>
		public static void TryAgainNow() {
			lock (_gate) { _retryAfterUtc = DateTime.MinValue; _goNow = true; }
		}
		public static string Url() {
			if (!string.IsNullOrEmpty(UrlOverride)) return UrlOverride;
			return Settings.WebBaseUrl + "/dav/changes/" + Uri.EscapeDataString(Settings.User ?? "") + "/";
		}

		/// <summary>Record the relative path of a local change for the tooltip. Nothing is recorded
		/// while a sync runs. Worst case stays bounded: past PendingPathsCap distinct paths the
		/// list is left to grow no further.</summary>
		private static void NotePath(string relative) {
			if (string.IsNullOrEmpty(relative)) return;
			_lastPath = relative;
			lock (_gate) {
				if (_syncRunning) return;
				// Past the cap, new paths are dropped, but paths already listed still get their
				// times updated.
				if (_pendingPaths.Count >= PendingPathsCap && !_pendingPaths.ContainsKey(relative)) return;
				_pendingPaths[relative] = DateTime.UtcNow;
			}
		}

		/// <summary>What this PC has changed since the last sync, for the tooltip, newest first. Folders are
		/// collapsed: a subfolder holding 4+ remembered changes is shown once with its count (newest across
		/// its children); smaller folders and the top of the Teltalor folder list each file separately.</summary>
		public static List<PendingChange> PendingChanges() {
			Dictionary<string, PendingChange> large = new Dictionary<string, PendingChange>(StringComparer.OrdinalIgnoreCase);
			List<PendingChange> small = new List<PendingChange>();
			lock (_gate) {
				Dictionary<string, List<KeyValuePair<string, DateTime>>> byFolder =
					new Dictionary<string, List<KeyValuePair<string, DateTime>>>(StringComparer.OrdinalIgnoreCase);
				foreach (var kv in _pendingPaths) {
					// Paths are grouped by parent folder. A file at the top has no backslash past
					// index 0 and falls into the "" group.
					string p = kv.Key.Replace('/', '\\');
					int i = p.LastIndexOf('\\');
					string folder = i > 0 ? p.Substring(0, i) : "";
					List<KeyValuePair<string, DateTime>> lst;
					if (!byFolder.TryGetValue(folder, out lst)) { lst = new List<KeyValuePair<string, DateTime>>(); byFolder[folder] = lst; }
					lst.Add(new KeyValuePair<string, DateTime>(p, kv.Value));
				}
				foreach (var g in byFolder) {
					// Four or more changes in one subfolder collapse to a single entry. The
					// top-level group never collapses.
					if (g.Value.Count > 3 && g.Key.Length > 0) {
						PendingChange pc = new PendingChange();
						int j = g.Key.LastIndexOf('\\');
						pc.Name = j >= 0 ? g.Key.Substring(j + 1) : g.Key;
						pc.Folder = j >= 0 ? g.Key.Substring(0, j) : "";
						pc.Count = g.Value.Count;
						foreach (var kv in g.Value) if (kv.Value > pc.LastUtc) pc.LastUtc = kv.Value;
						large[g.Key] = pc;
					} else {
						foreach (var kv in g.Value) {
							PendingChange pc = new PendingChange();
							int j = kv.Key.LastIndexOf('\\');
							pc.Name = j >= 0 ? kv.Key.Substring(j + 1) : kv.Key;
							pc.Folder = g.Key;
							pc.Count = 1;
							pc.LastUtc = kv.Value;
							small.Add(pc);
						}
					}
				}
			}
			List<PendingChange> all = new List<PendingChange>(large.Values);
			all.AddRange(small);
			all.Sort((a, b) => b.LastUtc.CompareTo(a.LastUtc));
			return all;
		}

		/// <summary>A local change starts a quiet period before anything syncs, so a save in progress (or
		/// several saves) is caught by one sync rather than racing one.</summary>
		private static void NoteLocalChange() {
			DateTime now = DateTime.UtcNow;
			lock (_gate) {
				_lastLocalEventUtc = now;
				// During a sync, up to 5 distinct recent names are kept for the log. Nothing else
				// changes until the sync ends.
				if (_syncRunning) { _changedDuringSync = true; if (_duringSyncNames.Count < 5 && _lastPath != null && !_duringSyncNames.Contains(_lastPath)) _duringSyncNames.Add(_lastPath); return; }
				if (!_localChanged) _firstPendingLocalUtc = now;
				_localChanged = true;
			}
			Action notice = _localChangeNoticed;
			// The notice fires at most once a second and outside the lock. A throwing handler
			// cannot break event handling.
			if (notice != null && (DateTime.UtcNow - _lastNoticeUtc).TotalMilliseconds >= 1000) {
				_lastNoticeUtc = DateTime.UtcNow;
				try { notice(); } catch (Exception) { }
			}
		}

		private static void OnLocalEvent(object sender, FileSystemEventArgs e) {
			if (Ignorable(e.Name)) {
				// A lock or work file is not a reason to sync, but a newly created one is still
				// handed to OnDemand when no sync is running.
				if (e.ChangeType == WatcherChangeTypes.Created && !_syncRunning) KeepWholeMaybe(e.FullPath);
				return;
			}
			// A Changed event is dropped only when OwnWork can explain it. Created and Deleted
			// events are dropped while OwnWork is busy with that path.
			if (e.ChangeType == WatcherChangeTypes.Changed ? OwnWork.Explains(e.FullPath) : OwnWork.Busy(e.FullPath)) return; // v2.9.4: a file only says something when its contents differ
			if (e.ChangeType == WatcherChangeTypes.Created) NewFolderMaybe(e.FullPath);
			NotePath(e.Name);
			NoteLocalChange();
		}

		private static void OnLocalRenamed(object sender, RenamedEventArgs e) {
			if (Ignorable(e.Name)) { KeepWholeMaybe(e.FullPath); return; }
			// A move the app itself is making on either side is not a reason to check.
			if (OwnWork.Busy(e.FullPath) || OwnWork.Busy(e.OldFullPath)) return;
			NewFolderMaybe(e.FullPath);
			NotePath(e.Name);
			NoteLocalChange();
		}

		private static void OnWatcherError(object sender, ErrorEventArgs e) {
			// A buffer overflow means events were lost: nothing can be skipped until the watcher
			// is restarted (Watch clears the flag).
			_localChanged = true;
			_watcherBroken = true;
		}

		/// <summary>Lock and work files that editors and the shell write and remove between syncs (Office's
		/// "~$" and ".~lock." files, .tmp, .partial, desktop.ini, thumbs.db): never a reason to sync.</summary>
		public static bool Ignorable(string relativeName) {
			if (string.IsNullOrEmpty(relativeName)) return false;
			// Either separator counts, so both watcher names and drive paths work.
			int slash = Math.Max(relativeName.LastIndexOf('\\'), relativeName.LastIndexOf('/'));
			string name = relativeName.Substring(slash + 1);
			if (name.Length == 0) return false;
			if (name.StartsWith("~$", StringComparison.Ordinal)) return true;
			if (name.StartsWith(".~lock.", StringComparison.Ordinal)) return true;
			if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
			if (name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) return true;
			if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
			if (string.Equals(name, "thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>Check-and-report entry point for RunOnce, on the SYNC thread. skip is true
		/// unless the decision is to sync now. Returns the token the sync should start from.</summary>
		public static string BeforeSync(bool scheduled, out bool skip) {
			CheckDecision decision;
			string token = BeforeSync(scheduled, out decision);
			skip = decision != CheckDecision.Sync;
			return token;
		}

		/// <summary>Three-way: nothing has changed? skip the whole tree print; this PC's own edits are
		/// still settling, or the drive is not answering or busy? wait; otherwise sync now. A manual sync
		/// and one asked for by TryAgainNow always sync.</summary>
		public static string BeforeSync(bool scheduled, out CheckDecision decision) {
			decision = CheckDecision.Sync;
			_lastWait = WaitKind.None;
			bool wanted;
			// _goNow is consumed here, so one TryAgainNow forces exactly one sync. _runBackground
			// is cleared so a manual sync does not add to the busy streak.
			lock (_gate) { _runBackground = false; wanted = _goNow; _goNow = false; }
			// A manual or requested sync still fetches an answer so the run starts from a fresh
			// cursor or stamp, but the answer never decides whether it runs.
			if (!scheduled || wanted) {
				lock (_gate) { _retryAfterUtc = DateTime.MinValue; }
				return Settings.ChangeCheckEnabled ? TokenFor(FetchAnswer()) : null;
			}
			if (!Settings.ChangeCheckEnabled) {
				// With the check off, scheduled syncs keep the interval counted from the last
				// start, minus 15 seconds of slack so timer jitter does not push a sync a whole
				// interval back. For example, a 10-minute interval gives a due time 9.75 minutes
				// after the last start.
				lock (_gate) { DateTime due = _lastSyncStartUtc.AddMinutes(Math.Max(1, Settings.IntervalMinutes) - 0.25); if (_lastSyncStartUtc != DateTime.MinValue && DateTime.UtcNow < due) { decision = CheckDecision.Wait; _lastWait = WaitKind.Retry; _nextSyncUtc = due; } }
				return null;
			}
			Answer answer = FetchAnswer();
			string token = TokenFor(answer);
			string why;
			decision = Decide(answer, out why);
			// Only the first skip in a run is logged, so quiet periods do not flood the log.
			if (decision == CheckDecision.Skip) { _skipsInARow++; if (_skipsInARow == 1) Engine.LogLine("v2.9.5: nothing has changed on the drive or this PC since the last sync, so no sync is needed until something does (checked every " + Settings.CheckSeconds + " seconds; a full sync still runs every " + Settings.FullSyncHours + " hours)."); }
			else if (decision == CheckDecision.Sync && _skipsInARow > 0) { Engine.LogLine("v2.9.5: syncing after " + _skipsInARow + " quiet check(s): " + why + "."); _skipsInARow = 0; }
			return token;
		}

		private static CheckDecision Decide(Answer answer, out string why) {
			string token = answer == null ? null : TokenFor(answer);
			lock (_gate) {
				DateTime now = DateTime.UtcNow;
				_runBackground = false;
				bool v2 = answer != null && answer.V2;
				bool driveChanged = false;
				if (v2) {
					// Full, or any top folder that is not excluded, counts as a drive change.
					// Changes only in excluded folders do not.
					driveChanged = answer.Full || Relevant(answer.Tops, Settings.ExcludedFolders);
					if (driveChanged && _driveChangeSeenUtc == DateTime.MinValue) _driveChangeSeenUtc = now;
					// nothing relevant changed: the next question can start from here
					if (!driveChanged && _lastGoodCursor >= 0 && answer.Cursor > _lastGoodCursor) _lastGoodCursor = answer.Cursor;
				}
				// A failed sync's retry time outranks everything below, including local edits.
				if (now < _retryAfterUtc) {
					why = "waiting to try again";
					return Hold(WaitKind.Retry, _retryAfterUtc);
				}
				// Events may have been lost, so the baseline cannot be trusted. Restart the
				// watcher and sync once in full.
				if (_watcherBroken) {
					string folder = _watchedFolder;
					StopWatching();
					Watch(folder ?? Settings.SyncFolder);
					why = "the folder watcher had to restart";
					return CheckDecision.Sync;
				}
				if (_watcher == null) {
					why = "the Teltalor folder is not being watched";
					return CheckDecision.Sync;
				}
				// A watcher on the old folder knows nothing about the new one.
				if (!string.Equals(_watchedFolder, Settings.SyncFolder, StringComparison.OrdinalIgnoreCase)) {
					Watch(Settings.SyncFolder);
					why = "the Teltalor folder moved";
					return CheckDecision.Sync;
				}
				// Local edits only wait for quiet once a baseline exists. Without one, the
				// noBaseline branch below syncs anyway.
				if (_localChanged && (_lastGoodStamp != null || _lastGoodCursor >= 0)) {
					DateTime quietAt = _lastLocalEventUtc.AddSeconds(QuietSeconds);
					// Continuous edits could keep the folder from ever going quiet. After 5
					// minutes pending, the sync runs regardless.
					bool waitedLongEnough = _firstPendingLocalUtc != DateTime.MinValue && (now - _firstPendingLocalUtc).TotalMinutes >= 5;
					if (now < quietAt && !waitedLongEnough) {
						why = "files on this PC are still changing";
						return Hold(WaitKind.Settling, quietAt);
					}
					why = "files on this PC changed";
					return CheckDecision.Sync;
				}
				// The baseline checked matches the kind of answer received: a cursor for a change
				// list, a stamp for an older server.
				bool noBaseline = v2 ? _lastGoodCursor < 0 : _lastGoodStamp == null;
				if (noBaseline) {
					// No answer and no baseline: keep the normal interval instead of syncing on
					// every check.
					if (token == null && _lastSyncStartUtc != DateTime.MinValue) {
						DateTime due = _lastSyncStartUtc.AddMinutes(Math.Max(1, Settings.IntervalMinutes) - 0.25);
						if (now < due) {
							why = "the drive did not answer the change check";
							return Hold(WaitKind.Retry, due);
						}
					}
					why = v2 ? "no finished sync with a change list cursor yet" : "no finished sync with a drive stamp yet";
					return CheckDecision.Sync;
				}
				// A full sync is forced every FullSyncHours, counted from the last successful
				// start, even when every answer says nothing changed.
				if ((now - _lastGoodStartUtc).TotalHours >= Settings.FullSyncHours) {
					why = "the regular full sync is due";
					return CheckDecision.Sync;
				}
				if (token == null) {
					DateTime due = _lastSyncStartUtc.AddMinutes(Math.Max(1, Settings.IntervalMinutes) - 0.25);
					if (now < due) {
						why = "the drive did not answer the change check";
						return Hold(WaitKind.Retry, due);
					}
					why = "the drive did not answer the change check";
					return CheckDecision.Sync;
				}
				// A stamp server only says whether the whole tree differs. A change list says
				// where it changed.
				bool changed = v2 ? driveChanged : !string.Equals(token, _lastGoodStamp, StringComparison.Ordinal);
				// _backgroundPending also syncs once more after local edits seen during the
				// previous run.
				if (changed || _backgroundPending) {
					if (!changed) why = "files changed on this PC while the last sync ran";
					else if (!v2) why = "the drive changed";
					else if (answer.Full) why = "the drive's change list cannot say what changed";
					else why = "the drive changed in " + DescribeTops(answer.Tops);
					// After BusyAfter drive-driven syncs in a row, the next one waits BusyMinutes
					// from the last start. For example, with a streak of 3 and a 10-minute
					// interval, the next sync is held until 10 minutes after the last start.
					if (_backgroundStreak >= BusyAfter) {
						DateTime due = _lastSyncStartUtc.AddMinutes(BusyMinutes);
						if (now < due) return Hold(WaitKind.BusyDrive, due);
					}
					// Marks this run as drive-driven, so SyncStarting counts it toward the streak.
					_runBackground = true;
					return CheckDecision.Sync;
				}
				// A quiet check ends the busy streak.
				_backgroundStreak = 0;
				why = null;
				return CheckDecision.Skip;
			}
		}

		private static CheckDecision Hold(WaitKind kind, DateTime untilUtc) {
			_lastWait = kind;
			_nextSyncUtc = untilUtc;
			return CheckDecision.Wait;
		}

		/// <summary>A sync is starting from the token BeforeSync returned ("c:<cursor>" or a stamp).</summary>
		public static void SyncStarting(string stamp) {
			lock (_gate) {
				long cursor;
				// A "c:" token carries a change-list cursor. Anything else, including null, is
				// kept as a stamp.
				if (stamp != null && stamp.StartsWith("c:", StringComparison.Ordinal) && long.TryParse(stamp.Substring(2), out cursor)) {
					_runCursor = cursor;
					_runStamp = null;
				} else {
					_runCursor = -1;
					_runStamp = stamp;
				}
				// Paths are cleared at the start because this run is about to carry them. Edits
				// made while it runs are tracked through _changedDuringSync instead.
				_pendingPaths.Clear();
				_runStartUtc = DateTime.UtcNow;
				_lastSyncStartUtc = _runStartUtc;
				if (_runBackground) _backgroundStreak++;
				_syncRunning = true;
				_changedDuringSync = false;
				_backgroundPending = false;
				// Edits made after this point set the flag again, through NoteLocalChange's
				// during-sync branch and the next sync.
				_localChanged = false;
				_firstPendingLocalUtc = DateTime.MinValue;
			}
		}

		public static void SyncEnded(bool success) {
			SyncEnded(success, true);
		}

		/// <summary>A sync has ended. Only a successful one becomes the point later answers are compared with;
		/// a sync that ran while this PC's files changed is checked again, unless it moved nothing.</summary>
		public static void SyncEnded(bool success, bool movedSomething) {
			lock (_gate) {
				_syncRunning = false;
				// Edits seen during a sync trigger one more sync, unless this run moved nothing
				// and an earlier background run in the streak also moved nothing. In that case the
				// edits are taken as the app's own work.
				bool again = _changedDuringSync && (movedSomething || _quietBackgroundRuns < 1);
				// Counts background runs in a row that moved nothing, this one included only after
				// the decision above. Any run that moved something resets the count.
				if (movedSomething) _quietBackgroundRuns = 0; else if (_runBackground) _quietBackgroundRuns++;
				if (_changedDuringSync && !again) {
					Engine.LogLine("v3.0.2: this sync moved nothing and nor did the one before it, and the drive says nothing has changed, so what stirred while it ran was this app's own work. No more syncing until something really changes." + (_duringSyncNames.Count > 0 ? " Seen: " + string.Join(", ", _duringSyncNames.ToArray()) + "." : ""));
				}
				_duringSyncNames.Clear();
				if (success) {
					// The baseline becomes what this run started from, not what was current when
					// it ended. Drive changes made during the run are therefore still reported
					// next time.
					_lastGoodStamp = _runStamp;
					_lastGoodCursor = _runCursor;
					_driveChangeSeenUtc = DateTime.MinValue;
					_lastGoodStartUtc = _runStartUtc;
					_signInRefused = false;
					_retryAfterUtc = DateTime.MinValue;
					_backgroundPending = again;
				} else {
					// A failure drops both baselines and marks local changes, so the next sync
					// runs once the retry time has passed, without relying on a quiet period.
					_lastGoodStamp = null;
					_lastGoodCursor = -1;
					_localChanged = true;
					_firstPendingLocalUtc = DateTime.MinValue;
					_lastLocalEventUtc = DateTime.MinValue;
					// Retry waits one interval minus 15 seconds, the same slack as the scheduled
					// path.
					_retryAfterUtc = DateTime.UtcNow.AddMinutes(Math.Max(1, Settings.IntervalMinutes) - 0.25);
				}
				_changedDuringSync = false;
				_runStamp = null;
				_runCursor = -1;
			}
		}

		/// <summary>When the last local change will have been quiet for QuietSeconds, MinValue if none.</summary>
		public static DateTime QuietAtUtc {
			get {
				lock (_gate) {
					return _lastLocalEventUtc == DateTime.MinValue ? DateTime.MinValue : _lastLocalEventUtc.AddSeconds(QuietSeconds);
				}
			}
		}

		public static DateTime LastGoodStartLocal {
			// Before the first successful sync, this reports the current time rather than
			// MinValue.
			get { return _lastGoodStartUtc == DateTime.MinValue ? DateTime.Now : _lastGoodStartUtc.ToLocalTime(); }
		}

		/// <summary>True while something on this PC still waits to be synced.</summary>
		public static bool Pending {
			// Read without the lock: the three flags are volatile and only read here.
			get { return _localChanged || _backgroundPending || _changedDuringSync; }
		}

		public static bool ChangedWithinSeconds(int seconds) {
			lock (_gate) {
				return _lastLocalEventUtc != DateTime.MinValue && (DateTime.UtcNow - _lastLocalEventUtc).TotalSeconds < seconds;
			}
		}

		private static string TokenFor(Answer a) {
			if (a == null) return null;
			if (a.V2) return "c:" + a.Cursor.ToString(CultureInfo.InvariantCulture);
			return a.Stamp;
		}

		public static string FetchStamp() {
			Answer a = FetchAnswer();
			return a == null ? null : a.V2 ? TokenFor(a) : a.Stamp;
		}

		/// <summary>Asks the drive what changed since the last good cursor; null when it did not answer.</summary>
		public static Answer FetchAnswer() {
			long since;
			// With no known cursor, the drive is asked from 0.
			lock (_gate) { since = _lastGoodCursor >= 0 ? _lastGoodCursor : 0; }
			int status;
			// 20-second timeout, and at most 4096 characters are read: enough for a cursor, a flag
			// and a few top-folder names.
			string body = Ask("since=" + since.ToString(CultureInfo.InvariantCulture), 20000, 4096, out status);
			if (body == null) return null;
			Answer answer = ParseAnswer(body);
			if (answer != null) {
				lock (_gate) {
					_lastAnswerUtc = DateTime.UtcNow;
					_lastAnswerV2 = answer.V2;
					// The list object is shared by reference. LastTops hands out copies.
					_lastTops = answer.Tops;
				}
			}
			return answer;
		}

		/// <summary>Reads a change list ({"cursor":n,"full":bool,"tops":[...]}) or, failing that, a tree
		/// stamp; null for anything else. A list with no "tops" array counts as full.</summary>
		public static Answer ParseAnswer(string body) {
			if (string.IsNullOrEmpty(body)) return null;
			Dictionary<string, object> o = JsonLite.Object(JsonLite.Parse(body));
			if (o != null && JsonLite.Has(o, "cursor")) {
				long cur = JsonLite.Long(o, "cursor", -1);
				// A missing or negative cursor makes the whole answer unreadable, and the body is
				// not retried as a stamp.
				if (cur < 0) return null;
				Answer a = new Answer();
				a.V2 = true;
				a.Cursor = cur;
				// When "full" is absent, the answer is treated as full, so a missing flag never
				// leads to a skipped sync.
				a.Full = JsonLite.Bool(o, "full", true);
				object tops;
				o.TryGetValue("tops", out tops);
				List<object> lst = JsonLite.Array(tops);
				if (lst == null) {
					a.Full = true;
				} else {
					foreach (object t in lst) {
						string s = t as string;
						// A non-string entry becomes "*", which Relevant and DescribeTops treat as
						// the top level.
						a.Tops.Add(s == null ? "*" : s);
					}
				}
				return a;
			}
			string stamp = ParseStamp(body);
			if (stamp == null) return null;
			return new Answer { Stamp = stamp };
		}

		/// <summary>One GET against the change-check URL; the body (at most maxChars) on a 200, else null.
		/// 404/405/501 mark the check unsupported for 6 hours; 401/403 stop asking until a sync succeeds.</summary>
		public static string Ask(string query, int timeoutMs, int maxChars, out int status) {
			status = 0;
			// Either block makes this return null before any network call. To the caller, that is
			// the same as "the drive did not answer".
			if (DateTime.UtcNow < _unsupportedUntilUtc || _signInRefused) return null;
			try {
				if (string.IsNullOrEmpty(Settings.User) || string.IsNullOrEmpty(Settings.PassObscured)) return null;
				string pass = Password();
				if (string.IsNullOrEmpty(pass)) return null;
				// OR-ing in TLS 1.2 keeps any protocols already enabled on the process.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				string url = Url();
				// Appends with "&" when an override URL already carries a query.
				if (!string.IsNullOrEmpty(query)) url = url + (url.IndexOf('?') >= 0 ? "&" : "?") + query;
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = "GET";
				req.Timeout = timeoutMs;
				req.ReadWriteTimeout = timeoutMs;
				req.UserAgent = "Teltalor Pro Cloud Drive";
				req.Accept = "application/json";
				req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
				// Basic authentication: "user:password" encoded as UTF-8, then Base64.
				req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Settings.User + ":" + pass));
				req.Headers["X-Teltalor-Client"] = Settings.ClientId;
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
					status = (int)resp.StatusCode;
					if (status != 200) return null;
					// The buffer is at least 1024 characters even if maxChars is smaller. The read
					// loop stops when it is full or the stream ends, so longer bodies are cut off.
					char[] buf = new char[Math.Max(1024, maxChars)];
					int got = 0;
					while (got < buf.Length) {
						int n = reader.Read(buf, got, buf.Length - got);
						if (n <= 0) break;
						got += n;
					}
					return new string(buf, 0, got);
				}
			} catch (WebException ex) {
				HttpWebResponse resp = ex.Response as HttpWebResponse;
				if (resp != null) {
					int code = (int)resp.StatusCode;
					status = code;
					try { resp.Close(); } catch (Exception) { }
					// These codes mean the endpoint does not exist, so checks pause for 6 hours
					// and Active reports false until then.
					if (code == 404 || code == 405 || code == 501) {
						_unsupportedUntilUtc = DateTime.UtcNow.AddHours(6);
					} else if (code == 401 || code == 403) {
						_signInRefused = true;
						// Clearing the cached key makes the next Password call reveal the saved
						// value again.
						_passFor = null;
					}
				}
				return null;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>True when any named top folder is not excluded from sync; a null list or "*" always counts.</summary>
		public static bool Relevant(List<string> tops, string[] excluded) {
			if (tops == null) return true;
			foreach (string t in tops) {
				// A null or "*" entry cannot be matched against exclusions, so it always counts.
				if (t == null || t == "*") return true;
				if (!IsExcluded(t, excluded)) return true;
			}
			return false;
		}

		public static bool IsExcluded(string path, string[] excluded) {
			string p = NormPath(path);
			if (p.Length == 0 || excluded == null) return false;
			foreach (string x in excluded) {
				string e = NormPath(x);
				if (e.Length == 0) continue;
				if (string.Equals(p, e, StringComparison.Ordinal)) return true;
				// The prefix includes "/", so excluding "Photos" covers "Photos/2020" but not
				// "Photos2".
				if (p.StartsWith(e + "/", StringComparison.Ordinal)) return true;
			}
			return false;
		}

		public static string NormPath(string path) {
			if (path == null) return "";
			// Backslashes become slashes and outer spaces and slashes are trimmed. For example, "
			// \Docs\Work\ " becomes "Docs/Work". The comparison is ordinal, so case matters.
			return path.Replace('\\', '/').Trim().Trim('/');
		}

		private static string DescribeTops(List<string> tops) {
			List<string> named = new List<string>();
			// Any "*" entry names the whole top level, whatever else is listed.
			foreach (string t in tops) { if (t == "*") return "the top level of the drive"; named.Add(t); }
			if (named.Count == 0) return "the drive";
			if (named.Count == 1) return "\"" + named[0] + "\"";
			if (named.Count == 2) return "\"" + named[0] + "\" and \"" + named[1] + "\"";
			return named.Count + " folders";
		}

		public static DateTime LastAnswerUtc { get { return _lastAnswerUtc; } }
		public static DateTime DriveChangeSeenUtc { get { return _driveChangeSeenUtc; } }
		/// <summary>True when the last answer was a change list rather than a tree stamp.</summary>
		public static bool UsingChangeList { get { return _lastAnswerV2; } }
		/// <summary>The drive's top folders named by the last answer, copied under the lock.</summary>
		public static List<string> LastTops { get { lock (_gate) { return new List<string>(_lastTops); } } }

		/// <summary>Pulls the stamp out of a /dav/changes/ answer; null for anything unexpected.</summary>
		public static string ParseStamp(string body) {
			if (string.IsNullOrEmpty(body)) return null;
			Match m = Regex.Match(body, "\"stamp\"\\s*:\\s*\"([0-9a-f]{40})\"");
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>The password as plain text, revealed once per saved value.</summary>
		private static string Password() {
			if (PasswordOverride != null) return PasswordOverride;
			string enc = Settings.PassObscured;
			// The saved value is revealed again only when it changes, or after a 401/403 clears
			// _passFor.
			if (_passFor == null || !string.Equals(_passFor, enc, StringComparison.Ordinal)) {
				_passPlain = Engine.RevealPassword(enc);
				_passFor = enc;
			}
			return _passPlain;
		}
		public static void Reset() {
			lock (_gate) {
				_lastGoodStamp = null;
				_lastGoodCursor = -1;
				_runCursor = -1;
				_lastAnswerV2 = false;
				_lastTops = new List<string>();
				_lastAnswerUtc = DateTime.MinValue;
				_driveChangeSeenUtc = DateTime.MinValue;
				_pendingPaths.Clear();
				_lastGoodStartUtc = DateTime.MinValue;
				_runStamp = null;
				_localChanged = true;
				_unsupportedUntilUtc = DateTime.MinValue;
				_signInRefused = false;
				_skipsInARow = 0;
				_passFor = null; _passPlain = null;
				_syncRunning = false;
				_changedDuringSync = false;
				_backgroundPending = false;
				_backgroundStreak = 0;
				_lastSyncStartUtc = DateTime.MinValue;
				_retryAfterUtc = DateTime.MinValue;
				_firstPendingLocalUtc = DateTime.MinValue;
				_lastLocalEventUtc = DateTime.MinValue;
				_lastWait = WaitKind.None;
			}
		}

		/// <summary>Test seam: make the last sync look as old as the caller says, so the floor can be
		/// exercised without waiting an hour.</summary>
		public static void AgeLastSyncForTests(TimeSpan by) {
			lock (_gate) {
				_lastGoodStartUtc -= by;
				_lastSyncStartUtc -= by;
				if (_retryAfterUtc!=DateTime.MinValue) _retryAfterUtc-=by;
			}
		}

		/// <summary>Test seam: age the last local-change timestamps so the quiet-period rules can be exercised deterministically.</summary>
		public static void AgeLocalChangesForTests(TimeSpan by) {
			lock (_gate) {
				if (_lastLocalEventUtc != DateTime.MinValue) _lastLocalEventUtc -= by;
				if (_firstPendingLocalUtc != DateTime.MinValue) _firstPendingLocalUtc -= by;
			}
		}

		/// <summary>Test seam: run the watcher's error handler, the code path a buffer overflow reaches, so it can be exercised without actually overflowing one.</summary>
		public static void SimulateWatcherErrorForTests() {
			OnWatcherError(null, new ErrorEventArgs(new InternalBufferOverflowException()));
		}

		/// <summary>Test seams.</summary>
		public static bool LocalChanged { get { return _localChanged; } }
		/// <summary>The change-list position of the last successful sync, -1 until known.</summary>
		public static long LastGoodCursor { get { return _lastGoodCursor; } }
		public static bool WatcherBroken { get { return _watcherBroken; } }

		/// <summary>Test seam: how many syncs in a row have started because the drive had changed.</summary>
		public static int BackgroundStreak { get { return _backgroundStreak; } }

		public class PendingChange {
			public string Name;
			public string Folder;
			public int Count;
			public DateTime LastUtc;
		}

		public class Answer {
			public string Stamp;
			public bool V2;
			public bool Full;
			public long Cursor = -1L;
			public List<string> Tops = new List<string>();
		}
	}
}
