using System;
using Microsoft.Win32;

namespace Teltalor
{
    // Registers a per-user Explorer context-menu entry for all files once a sync folder is set.
    // Purely cosmetic: failure here must never break sign-in.
    internal static class ShellIntegration
    {
        /// <summary>
        /// Under HKCU\Software\Classes the entry is per user and needs no administrator rights.
        /// </summary>
        private const string VerbKey = "Software\\Classes\\*\\shell\\TeltalorCopyLink";

        public static void Register()
        {
            try
            {
                string syncFolder = Settings.SyncFolder;
                // No menu entry is added before a sync folder is set.
                if (string.IsNullOrEmpty(syncFolder)) return;

                string exe = System.Windows.Forms.Application.ExecutablePath;
                using (RegistryKey verb = Registry.CurrentUser.CreateSubKey(VerbKey))
                {
                    if (verb == null) return;
                    verb.SetValue("", (object)"Get a shareable link (anyone with the link can open it)");
                    verb.SetValue("Icon", (object)("\"" + exe + "\",0"));

                    using (RegistryKey command = verb.CreateSubKey("command"))
                    {
                        if (command != null)
                        {
                            // "%1" is quoted so file paths with spaces reach the --share argument
                            // whole.
                            command.SetValue("", (object)("\"" + exe + "\" --share \"%1\""));
                        }
                    }
                }

                // An 'AppliesTo' filter left behind on this key would hide the entry; remove it.
                using (RegistryKey verb = Registry.CurrentUser.OpenSubKey(VerbKey, true))
                {
                    if (verb != null && verb.GetValue("AppliesTo") != null)
                    {
                        verb.DeleteValue("AppliesTo", false);
                    }
                }
            }
            catch (Exception)
            {
                // Explorer menu problems must not block account setup.
            }
        }

        public static void Unregister()
        {
            try
            {
                // The false argument means a missing key is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(VerbKey, false);
            }
            catch (Exception) { }
        }
    }
}
