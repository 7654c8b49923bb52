/*
 * Tells whether a hotfix is installed by searching the uninstall entries of both registry views
 * for a key name or DisplayName containing the hotfix name, stopping at the first match.
 */
using System;
using Microsoft.Win32;

namespace VDAAssistant.Backend.Utility
{
    public static partial class VDAVersionHelper
    {
        private static readonly string[] UninstallPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// True when the hotfix is among the installed programs and updates: an uninstall entry
        /// whose key name or DisplayName contains the hotfix name (e.g. "ICATS760WX64054").
        /// </summary>
        public static bool HaveHotfixes(string hotfix)
        {
            foreach (string path in UninstallPaths)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(path))
                {
                    // A view whose uninstall key is absent is skipped rather than ending the
                    // search.
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                        {
                            // An entry that can't be opened, or has no string DisplayName, is
                            // matched on its key name alone.
                            string displayName = entry?.GetValue("DisplayName") as string ?? "";
                            // The newline keeps a match from straddling the key name and
                            // DisplayName; case is ignored, and an empty hotfix name matches the
                            // first entry found.
                            if ((name + "\n" + displayName).IndexOf(hotfix, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
