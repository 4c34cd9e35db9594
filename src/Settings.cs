using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Teltalor
{
    // The program's saved settings, one "key=value" line each in settings.txt in the data folder.
    // The file is read once, on first use, and Save writes it whole.
    internal static class Settings
    {
        private static readonly object Gate = new object();

        // Connection and identity.
        public static string ServerUrl;
        public static string User;
        public static string PassObscured;
        public static string DavMode;
        public static bool DavConfirmed;
        private static string _clientId;

        // Folder and sign-in state.
        public static string SyncFolder;
        public static bool Initialised;
        public static string FolderAccount;
        public static string PinnedFolder;
        public static string[] ExcludedFolders;
        public static bool Paused;

        // Sync schedule and engine limits.
        public static bool ChangeCheckEnabled;
        public static int IntervalMinutes;
        public static int CheckSeconds;
        public static int FullSyncHours;
        public static int TpsLimit;
        private static int _maxFileMb;
        public static int LastMaxFileMb;

        // UI preferences.
        public static bool MotionEnabled;
        public static bool SoundsEnabled;
        public static bool NotifyFilesUpdated;

        // Updates and bookkeeping times (ISO "o" strings, "" when unset).
        public static bool AutoUpdateEnabled;
        public static bool UpdateImmediately;
        public static string UpdateTriedVersion;
        public static string UpdateTriedUtc;
        public static string WhatsNewSeen;
        public static string RecoverRestartUtc;
        public static string RoomNoticeUtc;

        // Files on demand.
        public static int FreeAfterDays;
        public static string OnDemandOnly;
        public static bool OnDemandLog;
        public static bool OnDemandEver;
        /// <summary>This PC's own switch, key on_demand: "" follows the drive, "0" off, "1" on.</summary>
        public static string OnDemandChoice;
        public static bool OnDemandFromDrive;

        // Files skipped by older versions; emptied once by ClearSkippedFilesOnce.
        private static List<string> _skippedFiles;
        private static bool _skippedFilesCleared;

        static Settings()
        {
            Load();
        }

        /// <summary>Website root: scheme, host and port of ServerUrl, with no trailing slash.</summary>
        public static string WebBaseUrl
        {
            get
            {
                Uri u;
                if (Uri.TryCreate(ServerUrl, UriKind.Absolute, out u)) return u.GetLeftPart(UriPartial.Authority);
                return ServerUrl.TrimEnd('/');
            }
        }
        public static string AccountUrl { get { return WebBaseUrl + "/account"; } }
        public static string FilesUrl { get { return WebBaseUrl + "/account/files"; } }
        public static string HelpUrl { get { return WebBaseUrl + "/help"; } }

        /// <summary>The PC's own choice comes first; with none, the drive's answer counts.</summary>
        public static bool OnDemandWanted
        {
            get { return OnDemandChoice == "1" || (OnDemandChoice.Length == 0 && OnDemandFromDrive); }
        }

        /// <summary>The file size cap in MB for the engine; 0 or less in the file means no cap.</summary>
        public static int EffectiveMaxFileMb
        {
            get { return Math.Max(0, _maxFileMb); }
        }

        /// <summary>Made once per install and saved; a failed save throws, so callers guard it.</summary>
        public static string ClientId
        {
            get
            {
                lock (Gate)
                {
                    if (_clientId.Length == 0)
                    {
                        _clientId = Guid.NewGuid().ToString("N");
                        Save();
                    }
                    return _clientId;
                }
            }
        }

        public static void AddSkippedFile(string relativePath)
        {
            lock (Gate)
            {
                if (!_skippedFiles.Contains(relativePath)) _skippedFiles.Add(relativePath);
            }
        }

        /// <summary>Empties the skipped-files list the first time it is called on this PC and saves
        /// that it was done. Returns how many entries were dropped (0 on every later call).</summary>
        public static int ClearSkippedFilesOnce()
        {
            lock (Gate)
            {
                if (_skippedFilesCleared) return 0;
                int dropped = _skippedFiles.Count;
                _skippedFiles.Clear();
                _skippedFilesCleared = true;
                Save();
                return dropped;
            }
        }

        /// <summary>Reads settings.txt; missing keys and a missing file give the defaults.</summary>
        internal static void Load()
        {
            lock (Gate)
            {
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string file = AppPaths.SettingsFile;
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }

                // The code names no host but drive.example; settings.txt points it elsewhere.
                ServerUrl = Str(d, "server_url", "https://drive.example/webdav");
                User = Str(d, "user", "");
                PassObscured = Str(d, "pass", "");
                DavMode = Str(d, "dav_mode", "auto");
                DavConfirmed = Bool(d, "dav_confirmed", false);
                _clientId = Str(d, "client_id", "");

                SyncFolder = Str(d, "sync_folder", AppPaths.DefaultSyncFolder);
                Initialised = Bool(d, "initialised", false);
                FolderAccount = Str(d, "folder_account", "");
                PinnedFolder = Str(d, "pinned_folder", "");
                // Drive-relative folder paths, joined with '|', which no Windows name holds.
                ExcludedFolders = Str(d, "excluded_folders", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                Paused = Bool(d, "paused", false);

                ChangeCheckEnabled = Bool(d, "change_check_enabled", true);
                // At least 1, because the sync timer's interval is built from these and 0 throws.
                IntervalMinutes = Math.Max(1, Int(d, "interval_minutes", 10));
                CheckSeconds = Math.Max(1, Int(d, "check_seconds", 60));
                FullSyncHours = Int(d, "full_sync_hours", 24);
                TpsLimit = Int(d, "tps_limit", 10);
                _maxFileMb = Int(d, "max_file_mb", 0);
                LastMaxFileMb = Int(d, "last_max_file_mb", 0);

                MotionEnabled = Bool(d, "motion_enabled", true);
                SoundsEnabled = Bool(d, "sounds_enabled", true);
                NotifyFilesUpdated = Bool(d, "notify_files_updated", true);

                AutoUpdateEnabled = Bool(d, "auto_update_enabled", true);
                UpdateImmediately = Bool(d, "update_immediately", true);
                UpdateTriedVersion = Str(d, "update_tried_version", "");
                UpdateTriedUtc = Str(d, "update_tried_utc", "");
                WhatsNewSeen = Str(d, "whats_new_seen", "");
                RecoverRestartUtc = Str(d, "recover_restart_utc", "");
                RoomNoticeUtc = Str(d, "room_notice_utc", "");

                FreeAfterDays = Int(d, "free_after_days", 7);
                OnDemandOnly = Str(d, "on_demand_only", "");
                OnDemandLog = Bool(d, "on_demand_log", false);
                OnDemandEver = Bool(d, "on_demand_ever", false);
                OnDemandChoice = Str(d, "on_demand", "");
                OnDemandFromDrive = Bool(d, "on_demand_from_drive", false);

                _skippedFiles = new List<string>(Str(d, "skipped_files", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                _skippedFilesCleared = Bool(d, "skipped_files_cleared", false);
            }
        }

        /// <summary>Writes every setting. Called from several threads, so it is locked, and the file
        /// is written whole to a temporary file that then replaces settings.txt.</summary>
        public static void Save()
        {
            lock (Gate)
            {
                var lines = new List<string>();
                lines.Add("server_url=" + ServerUrl);
                lines.Add("user=" + User);
                lines.Add("pass=" + PassObscured);
                lines.Add("dav_mode=" + DavMode);
                lines.Add("dav_confirmed=" + Flag(DavConfirmed));
                lines.Add("client_id=" + _clientId);

                lines.Add("sync_folder=" + SyncFolder);
                lines.Add("initialised=" + Flag(Initialised));
                lines.Add("folder_account=" + FolderAccount);
                lines.Add("pinned_folder=" + PinnedFolder);
                lines.Add("excluded_folders=" + string.Join("|", ExcludedFolders));
                lines.Add("paused=" + Flag(Paused));

                lines.Add("change_check_enabled=" + Flag(ChangeCheckEnabled));
                lines.Add("interval_minutes=" + IntervalMinutes);
                lines.Add("check_seconds=" + CheckSeconds);
                lines.Add("full_sync_hours=" + FullSyncHours);
                lines.Add("tps_limit=" + TpsLimit);
                lines.Add("max_file_mb=" + _maxFileMb);
                lines.Add("last_max_file_mb=" + LastMaxFileMb);

                lines.Add("motion_enabled=" + Flag(MotionEnabled));
                lines.Add("sounds_enabled=" + Flag(SoundsEnabled));
                lines.Add("notify_files_updated=" + Flag(NotifyFilesUpdated));

                lines.Add("auto_update_enabled=" + Flag(AutoUpdateEnabled));
                lines.Add("update_immediately=" + Flag(UpdateImmediately));
                lines.Add("update_tried_version=" + UpdateTriedVersion);
                lines.Add("update_tried_utc=" + UpdateTriedUtc);
                lines.Add("whats_new_seen=" + WhatsNewSeen);
                lines.Add("recover_restart_utc=" + RecoverRestartUtc);
                lines.Add("room_notice_utc=" + RoomNoticeUtc);

                lines.Add("free_after_days=" + FreeAfterDays);
                lines.Add("on_demand_only=" + OnDemandOnly);
                lines.Add("on_demand_log=" + Flag(OnDemandLog));
                lines.Add("on_demand_ever=" + Flag(OnDemandEver));
                lines.Add("on_demand=" + OnDemandChoice);
                lines.Add("on_demand_from_drive=" + Flag(OnDemandFromDrive));

                lines.Add("skipped_files=" + string.Join("|", _skippedFiles));
                lines.Add("skipped_files_cleared=" + Flag(_skippedFilesCleared));

                string file = AppPaths.SettingsFile;
                string temp = file + ".tmp";
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
        }

        // A missing or empty value gives the default, so strings are never null.
        private static string Str(Dictionary<string, string> d, string key, string def)
        {
            string v;
            return d.TryGetValue(key, out v) && v.Length > 0 ? v : def;
        }

        private static bool Bool(Dictionary<string, string> d, string key, bool def)
        {
            string v = Str(d, key, "");
            if (v == "1") return true;
            if (v == "0") return false;
            return def;
        }

        private static int Int(Dictionary<string, string> d, string key, int def)
        {
            int n;
            return int.TryParse(Str(d, key, ""), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? n : def;
        }

        private static string Flag(bool b)
        {
            return b ? "1" : "0";
        }
    }
}
