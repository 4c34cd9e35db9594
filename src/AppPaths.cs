/*
 * Works out every folder and file location the program uses. Files shipped with the program
 * resolve under the executable's folder, while settings, logs and bisync work files sit under a
 * Teltalor folder in local application data. Environment variables can redirect either root. Each
 * property is recomputed on every read, so a changed variable takes effect at once.
 */
using System;
using System.IO;

namespace Teltalor
{
    internal static class AppPaths
    {
        public static string AppDir
        {
            get
            {
                // When this variable is set and non-empty, it replaces the executable's folder for
                // every path built from AppDir.
                string over = Environment.GetEnvironmentVariable("TELTALOR_TEST_APP_DIR");
                if (!string.IsNullOrEmpty(over)) return over;
                return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            }
        }
        public static string DataDir
        {
            get
            {
                string over = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");
                if (!string.IsNullOrEmpty(over)) return over;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teltalor");
            }
        }
        public static string LogsDir { get { return Path.Combine(DataDir, "logs"); } }
        public static string BisyncWorkDir { get { return Path.Combine(DataDir, "bisync"); } }

        public static string SettingsFile { get { return Path.Combine(DataDir, "settings.txt"); } }
        public static string SyncLogFile { get { return Path.Combine(LogsDir, "sync.log"); } }
        public static string RcloneConfigFile { get { return Path.Combine(DataDir, "rclone.conf"); } }

        public static string EngineExe { get { return Path.Combine(AppDir, "teltalor-engine.exe"); } }
        public static string FiltersBaseFile { get { return Path.Combine(AppDir, "filters.base.txt"); } }
        public static string FiltersFile { get { return Path.Combine(DataDir, "filters.txt"); } }
        public static string LicencesFile { get { return Path.Combine(AppDir, "THIRD-PARTY-LICENCES.txt"); } }
        public static string DefaultSyncFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Teltalor"); }
        }

        /// <summary>
        /// Creates the data, logs and bisync folders. CreateDirectory does nothing for a folder
        /// that already exists, so repeated calls do no harm.
        /// </summary>
        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(LogsDir);
            Directory.CreateDirectory(BisyncWorkDir);
        }
    }
}
