using System;
using System.IO;
using System.Windows.Forms;

namespace Teltalor
{
    // ============================================================
    // ExplorerIntegration - makes the Teltalor folder look and feel
    //   like a proper Windows System Drive:
    //     * Pinned under Quick Access
    //     * Brand icon, display name and InfoTip
    // ============================================================
    internal static class ExplorerIntegration
    {
        // Bump this whenever the brand assets change, to force a refresh
        // and clean up older registrations for users upgrading in place.
        private const string BrandingVersion = "v2";

        // ---- Pin / Quick Access --------------------------------------
        //    Pins the drive folder to Quick Access so it appears at the
        //    top of every Explorer window.
        public static void PinToQuickAccess(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // The stored value joins the path and BrandingVersion, so bumping the version
                // makes this check fail and forces a re-pin even when the folder path is
                // unchanged.
                string desired = folder + "|" + BrandingVersion;
                // Settings.PinnedFolder is only written after a verb was actually invoked, so a
                // run that found no matching verb is retried on the next call.
                if (string.Equals(Settings.PinnedFolder, desired, StringComparison.OrdinalIgnoreCase)) return; // already pinned for this version

                // If version or folder changed, unpin the old one first so we don't leave stale entries
                if (Settings.PinnedFolder.Length > 0) UnpinFromQuickAccess(Settings.PinnedFolder.Split('|')[0]);

                // If Shell.Application is not registered, the method returns without changing
                // anything.
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType);
                // NameSpace returns null for a path the shell cannot resolve, which ends the call
                // without pinning.
                object folderObj = shell.GetType().InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { folder });
                if (folderObj == null) return;
                object folderItem = folderObj.GetType().InvokeMember("Self", System.Reflection.BindingFlags.GetProperty, null, folderObj, null);
                if (folderItem == null) return;

                // Locale-agnostic: enumerate verbs and find the one whose name contains "Quick access"
                object verbsObj = folderItem.GetType().InvokeMember("Verbs", System.Reflection.BindingFlags.InvokeMethod, null, folderItem, null);
                if (verbsObj == null) return;
                // Count comes back through late binding and is cast to int, so an unexpected type
                // throws and is swallowed by the catch below.
                int count = (int)verbsObj.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, verbsObj, null);
                for (int i = 0; i < count; i++)
                {
                    object verb = verbsObj.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, verbsObj, new object[] { i });
                    if (verb == null) continue;
                    string name = (string)verb.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, verb, null);
                    // Verbs with no name, such as separators, are skipped.
                    if (string.IsNullOrEmpty(name)) continue;
                    // Strip the & accelerator before comparing
                    string clean = name.Replace("&", "");
                    // Match "Quick access" and the "Pin to Quick" fallback, never the unpin verb
                    if (clean.IndexOf("Unpin", StringComparison.OrdinalIgnoreCase) < 0 &&
                        (clean.IndexOf("Quick access", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        clean.IndexOf("Pin to Quick", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Only the first verb whose name matches is run; the return below stops
                        // the search so no second verb is invoked.
                        verb.GetType().InvokeMember("DoIt", System.Reflection.BindingFlags.InvokeMethod, null, verb, null);
                        Settings.PinnedFolder = folder + "|" + BrandingVersion;
                        Settings.Save();
                        return;
                    }
                }
            }
            catch (Exception) { /* Quick Access pinning is cosmetic; never break the app over it. */ }
        }

        public static void UnpinFromQuickAccess(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return;

                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType);
                // Only items listed under this shell namespace are candidates for unpinning; a
                // null result means the namespace could not be opened.
                object pinned = shell.GetType().InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { "shell:::{679F85CB-0220-4080-B29B-5540CC05AAB6}" });
                if (pinned == null) return;
                object items = pinned.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, pinned, null);
                if (items == null) return;
                int count = (int)items.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, items, null);
                for (int i = 0; i < count; i++)
                {
                    object item = items.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { i });
                    if (item == null) continue;
                    string path = (string)item.GetType().InvokeMember("Path", System.Reflection.BindingFlags.GetProperty, null, item, null);
                    if (string.IsNullOrEmpty(path)) continue;
                    // Trailing backslashes are trimmed on both sides, so "C:\Drive\" and
                    // "C:\Drive" count as the same entry; the comparison ignores case, as Windows
                    // paths do.
                    if (!string.Equals(path.TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;

                    // Locale-agnostic: enumerate verbs, find the one whose name contains "Unpin"
                    object verbsObj = item.GetType().InvokeMember("Verbs", System.Reflection.BindingFlags.InvokeMethod, null, item, null);
                    if (verbsObj == null) continue;
                    int vcount = (int)verbsObj.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, verbsObj, null);
                    for (int v = 0; v < vcount; v++)
                    {
                        object verb = verbsObj.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, verbsObj, new object[] { v });
                        if (verb == null) continue;
                        string name = (string)verb.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, verb, null);
                        if (string.IsNullOrEmpty(name)) continue;
                        string clean = name.Replace("&", "");
                        if (clean.IndexOf("Unpin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            clean.IndexOf("Remove from Quick", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            verb.GetType().InvokeMember("DoIt", System.Reflection.BindingFlags.InvokeMethod, null, verb, null);
                            // The setting is cleared only after an unpin verb ran, so a later
                            // PinToQuickAccess call pins the folder again.
                            Settings.PinnedFolder = "";
                            Settings.Save();
                            // Only the first matching verb on the first matching item is invoked.
                            return;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // ---- Folder brand icon + display label -----------------------
        //    Gives the drive a brand icon, display name and InfoTip
        //    through a desktop.ini in the folder.
        public static void BrandFolderIcon(string folder)
        {
            // Every failure is swallowed, so the caller never sees an exception and the folder may
            // be left partly branded.
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                string iconPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "teltalor.ico");
                // If the icon is missing next to the executable, nothing is written and any
                // existing desktop.ini is left as it was.
                if (!File.Exists(iconPath)) return;

                string settingsFile = Path.Combine(folder, "desktop.ini");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[.ShellClassInfo]");
                // The ",0" selects the first icon inside teltalor.ico.
                sb.AppendLine("IconResource=" + iconPath + ",0");
                sb.AppendLine("LocalizedResourceName=Teltalor Pro Cloud Drive");
                sb.AppendLine("InfoTip=Your Teltalor Pro Cloud Drive files");

                // desktop.ini must have BOTH its own file attributes AND its parent folder marked System before Explorer honours it
                if (File.Exists(settingsFile)) File.SetAttributes(settingsFile, FileAttributes.Normal);
                File.WriteAllText(settingsFile, sb.ToString());
                // Hidden and System are set only after writing, since setting them earlier would
                // make the write above fail.
                File.SetAttributes(settingsFile, FileAttributes.Hidden | FileAttributes.System);

                var info = new DirectoryInfo(folder);
                // The ReadOnly bit is cleared before System is added, so the folder is left with
                // System but not ReadOnly.
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    info.Attributes &= ~FileAttributes.ReadOnly;
                // Explorer reads desktop.ini only when the folder itself is marked System, so this
                // step is needed for the icon and name to appear.
                info.Attributes |= FileAttributes.System;
            }
            catch (Exception) { }
        }
    }
}
