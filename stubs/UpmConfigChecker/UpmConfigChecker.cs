// Stand-in for the maker's profile management configuration checker (Obrotro.Upm.ConfigCheck).
// It checks its 35 items one by one from the stand-in machine: the profile management install
// key, service and policy settings in registry.reg (read through the registry stand-in) and the
// state of its services in machine.json (through the service stand-in), and writes its XML report
// (/Result/CheckItems/CheckItem with Title, State, Info). States: Passed, Warning, Error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Obrotro.Upm.ConfigCheck
{
    public class CheckItem
    {
        public string Title { get; set; }
        public string State { get; set; }
        public string Info { get; set; }
    }

    public class UpmConfigChecker
    {
        private const string InstallKey = @"SOFTWARE\Obrotro\UserProfileManager";
        private const string PolicyKey = @"SOFTWARE\Policies\Obrotro\UserProfileManager";
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\ctxProfile";
        private const string HookKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\Notify\UserProfileManager";
        private readonly List<CheckItem> items = new List<CheckItem>();

        /// <summary>The installed profile management version, "" when it is not installed.</summary>
        public string Version => Text(InstallKey, "Version");

        /// <summary>The configured policy settings (a list setting is its entries joined by ';').</summary>
        public IDictionary<string, string> Settings
        {
            get
            {
                Dictionary<string, string> settings = new Dictionary<string, string>();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyKey))
                {
                    if (key == null) return settings;
                    foreach (string name in key.GetValueNames()) settings[name] = Text(PolicyKey, name);
                    foreach (string name in key.GetSubKeyNames()) settings[name] = string.Join(";", List(name));
                }
                return settings;
            }
        }

        /// <summary>Checks the items one by one.</summary>
        public IEnumerable<CheckItem> Check()
        {
            items.Clear();
            string profileService = ServiceStatus("ctxProfile");
            string imagePath = Text(ServiceKey, "ImagePath").Trim('"');
            string installPath = Text(InstallKey, "InstallPath");
            bool installed = Version.Length > 0 && profileService != null;
            yield return Item("Profile Management Installation Status", installed, "Error",
                installed ? "Profile management " + Version + " is installed" : "Profile management is not installed");
            yield return Item("Profile Management WinLogon Logon Hook", Text(HookKey, "Logon").Length > 0, "Error", "Logon hook: " + Shown(Text(HookKey, "Logon")));
            yield return Item("Profile Management WinLogon Logoff Hook", Text(HookKey, "Logoff").Length > 0, "Error", "Logoff hook: " + Shown(Text(HookKey, "Logoff")));
            string driver = ServiceStatus("UpmDriver");
            yield return Item("Profile Management Driver Status", driver == "Running", "Error", "The profile management driver is " + (driver ?? "not installed"));
            yield return Item("Check ServiceActive", Policy("ServiceActive") == "1" && profileService == "Running", "Error",
                "ServiceActive is " + Shown(Policy("ServiceActive")) + " and the profile management service is " + (profileService ?? "not installed"));
            yield return Item("User Store Path", Policy("PathToUserStore").Length > 0, "Error", "PathToUserStore is " + Shown(Policy("PathToUserStore")));
            yield return Recommended("Recommended Value Check: ProcessAdmins", "ProcessAdmins", "1");
            yield return Recommended("Check PSMidSessionWriteBack", "PSMidSessionWriteBack", "1");
            yield return Recommended("Check OfflineSupport", "OfflineSupport", "0");
            yield return Recommended("Recommended Value Check: ProcessCookieFiles", "ProcessCookieFiles", "1");
            yield return Recommended("Check CEIPEnabled", "CEIPEnabled", "1");
            yield return Recommended("Recommended Value Check: OutlookSearchRoamingEnabled", "OutlookSearchRoamingEnabled", "1");
            yield return Recommended("LoadRetries", "LoadRetries", "5");
            yield return Item("SyncExclusionListDir", List("SyncExclusionListDir").Contains(@"AppData\Local", StringComparer.OrdinalIgnoreCase), "Warning",
                @"Folders excluded from synchronization (AppData\Local recommended): " + Shown(string.Join(";", List("SyncExclusionListDir"))));
            yield return Item("SpecialFileExclusionSetting", !List("SyncExclusionListFiles").Contains("NTUSER.DAT", StringComparer.OrdinalIgnoreCase), "Error",
                "The user registry file NTUSER.DAT must not be excluded from synchronization");
            yield return Entries("SyncExclusionListFile", "SyncExclusionListFiles", entry => !Rooted(entry), "are relative to the user profile");
            yield return Recommended("LogonExclusionCheck", "LogonExclusionCheck", "1");
            yield return Entries("Folder Redirection", "FolderRedirection", entry => entry.StartsWith(@"\\"), "are network (UNC) paths");
            yield return Recommended("Profile Management log settings", "LoggingEnabled", "1");
            yield return Item("PathToLogFile", Rooted(Policy("PathToLogFile")), "Warning", "PathToLogFile is " + Shown(Policy("PathToLogFile")));
            yield return Recommended("Check DeleteCachedProfilesOnLogoff", "DeleteCachedProfilesOnLogoff", "1");
            yield return Recommended("Check ProfileDeleteDelay", "ProfileDeleteDelay", "0");
            yield return Item("Migrate Options", Policy("MigrateWindowsProfilesToUserStore").Length > 0, "Warning",
                "MigrateWindowsProfilesToUserStore is " + Shown(Policy("MigrateWindowsProfilesToUserStore")));
            yield return Item("Template Profile Path", Policy("TemplateProfilePath").Length == 0 || Policy("TemplateProfilePath").StartsWith(@"\\"), "Warning",
                "TemplateProfilePath is " + Shown(Policy("TemplateProfilePath")));
            yield return Entries("SpecialExclusionRegKeyCheck", "ExclusionListRegistry", entry => !entry.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase), "are relative to HKEY_CURRENT_USER");
            yield return Recommended("Check LastKnownGoodRegistry", "LastKnownGoodRegistry", "1");
            yield return Recommended("Check PSEnabled", "PSEnabled", "1");
            yield return Recommended("Check PSAlwaysCache", "PSAlwaysCache", "0");
            yield return Item("Check PSAlwaysCacheSize", Policy("PSAlwaysCache") != "1" || int.TryParse(Policy("PSAlwaysCacheSize"), out int size) && size > 0, "Warning",
                "PSAlwaysCache is " + Shown(Policy("PSAlwaysCache")) + ", PSAlwaysCacheSize is " + Shown(Policy("PSAlwaysCacheSize")));
            yield return Entries("StreamingExclusionList", "StreamingExclusionList", entry => !Rooted(entry), "are relative to the user profile");
            yield return Recommended("PSPendingLockTimeout", "PSPendingLockTimeout", "1");
            string quota = Text(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableProfileQuota");
            yield return Item("Profile Quota", quota != "1", "Warning", "The Windows profile quota (EnableProfileQuota) is " + Shown(quota));
            string no8dot3 = Text(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation");
            yield return Item("8Dot3 Filename Support", no8dot3 == "1", "Warning", "NtfsDisable8dot3NameCreation is " + Shown(no8dot3));
            yield return Item("Installation Path Check", installPath.Length > 0 && imagePath.StartsWith(installPath + @"\", StringComparison.OrdinalIgnoreCase), "Error",
                "Service program: " + Shown(imagePath) + "; installation folder: " + Shown(installPath));
            bool policies = Settings.Count > 0;
            yield return Item("Policy Source", policies, "Warning", policies ? "The settings come from Group Policy" : "No profile management policy is configured");
        }

        /// <summary>Writes the report of the items checked.</summary>
        public void SaveReport(string path)
        {
            new XDocument(new XElement("Result",
                new XElement("Version", Version),
                new XElement("CheckItems", items.Select(item => new XElement("CheckItem",
                    new XElement("Title", item.Title), new XElement("State", item.State), new XElement("Info", item.Info))))))
                .Save(path);
        }

        private CheckItem Item(string title, bool passed, string failState, string info)
        {
            CheckItem item = new CheckItem { Title = title, State = passed ? "Passed" : failState, Info = info };
            items.Add(item);
            return item;
        }

        private CheckItem Recommended(string title, string setting, string value)
        {
            return Item(title, Policy(setting) == value, "Warning", setting + " is " + Shown(Policy(setting)) + ", recommended: " + value);
        }

        private CheckItem Entries(string title, string list, Func<string, bool> good, string rule)
        {
            string[] bad = List(list).Where(entry => !good(entry)).ToArray();
            return Item(title, bad.Length == 0, "Warning", "The entries of " + list + " must be paths that " + rule + (bad.Length == 0 ? "" : "; not: " + string.Join(";", bad)));
        }

        private static string Policy(string name) => Text(PolicyKey, name);

        private static string Text(string key, string name)
        {
            using (RegistryKey sub = Registry.LocalMachine.OpenSubKey(key))
            {
                return sub?.GetValue(name)?.ToString() ?? "";
            }
        }

        /// <summary>A list setting: the values of the policy's subkey of that name.</summary>
        private static string[] List(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyKey + @"\" + name))
            {
                return key == null ? new string[0] : key.GetValueNames().Select(value => key.GetValue(value).ToString()).ToArray();
            }
        }

        private static bool Rooted(string path) => path.StartsWith(@"\\") || path.Length > 2 && path[1] == ':';

        private static string Shown(string value) => value.Length == 0 ? "not set" : value;

        /// <summary>The service's status, null when it is not installed.</summary>
        private static string ServiceStatus(string name)
        {
            try
            {
                return new ServiceController(name).Status.ToString();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
