using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Teltalor
{
    internal static class Program
    {
        /// <summary>Starts the tray, or hands this start's path to the tray already running.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppPaths.EnsureDirectories();

            string share = null;
            bool restarted = false, justUpdated = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--share" && i + 1 < args.Length) share = args[++i];
                else if (args[i] == AppRestart.Arg) restarted = true;
                else if (args[i] == Updater.Arg) justUpdated = true;
            }

            // One tray a person. A restart or an update starts before the old one has quit, so
            // it waits for it; any other start hands on its path, or asks for the window.
            FileStream running = TakeTheTray(restarted || justUpdated ? 60000 : 0);
            if (running == null)
            {
                ShareIpc.SendToRunningInstance(share ?? ShareIpc.ShowCommand);
                return;
            }

            AppRestart.Begin(restarted);
            bool setUp = false;
            if (!Settings.Initialised)
            {
                using (SetupWizard wizard = new SetupWizard(true))
                {
                    if (wizard.ShowDialog() != DialogResult.OK) return;
                }
                setUp = true;
            }
            ExplorerIntegration.BrandFolderIcon(Settings.SyncFolder);
            // BrandFolderIcon rewrites desktop.ini; the folder's login mark is put back.
            FolderOwner.Claim(Settings.SyncFolder, Settings.FolderAccount);
            ExplorerIntegration.PinToQuickAccess(Settings.SyncFolder);
            // A Cloud Files registration on a folder that files on demand never used is a v2.0.x leftover.
            if (!Settings.OnDemandEver) CfClean.Unregister(Settings.SyncFolder);

            TrayContext tray = new TrayContext(justUpdated);
            if (setUp) tray.ShowWindow();
            if (share != null)
            {
                // Sharing works on the UI thread, so it waits until the loop runs.
                var once = new System.Windows.Forms.Timer();
                once.Interval = 500;
                once.Tick += (s, e) => { once.Stop(); once.Dispose(); tray.RequestShare(share); };
                once.Start();
            }
            Application.Run(tray);
            GC.KeepAlive(running);
        }

        /// <summary>Holds the lock that marks this person's running tray; null when another
        /// tray still holds it after waitMs.</summary>
        static FileStream TakeTheTray(int waitMs)
        {
            FileStream file = new FileStream(Path.Combine(AppPaths.DataDir, "running.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (true)
            {
                try
                {
                    file.Lock(0, 1);
                    return file;
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow >= until)
                    {
                        file.Dispose();
                        return null;
                    }
                    Thread.Sleep(500);
                }
            }
        }
    }
}
