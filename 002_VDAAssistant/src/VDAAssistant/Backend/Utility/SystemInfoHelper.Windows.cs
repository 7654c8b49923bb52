using System;
using System.Management;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        /// <summary>
        /// Windows releases in release order, by kernel version; each server release shares its
        /// value with the desktop release of the same kernel (WIN7 is also Server 2008 R2, WIN10
        /// also Server 2016 and later). UNKNOWN, when the version can't be read, comes first.
        /// </summary>
        public enum WindowsVersion { UNKNOWN, WINXP, VISTA, WIN7, WIN8, WIN81, WIN10 }

        /// <summary>
        /// The Windows release from the operating system's version (Win32_OperatingSystem).
        /// </summary>
        public static WindowsVersion GetWindowsVersion()
        {
            Version version = null;
            foreach (ManagementObject os in new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem").Get())
            {
                Version.TryParse(os["Version"] as string, out version);
            }
            if (version == null) return WindowsVersion.UNKNOWN;
            if (version.Major >= 10) return WindowsVersion.WIN10;
            if (version.Major == 6)
            {
                switch (version.Minor)
                {
                    case 0: return WindowsVersion.VISTA;
                    case 1: return WindowsVersion.WIN7;
                    case 2: return WindowsVersion.WIN8;
                    default: return WindowsVersion.WIN81;
                }
            }
            return version.Major == 5 ? WindowsVersion.WINXP : WindowsVersion.UNKNOWN;
        }

        /// <summary>
        /// How the VDA was provisioned ("MCS", "ProvisioningServices" or "Manual"), as its state key
        /// records it.
        /// </summary>
        public static string GetVDAProvisioningType()
        {
            if (string.IsNullOrEmpty(Variable.VDAStatePath))
            {
                RegistryAccessHelper.GetVDAConfiguredRegistryKey();
            }
            return Registry.GetValue(Variable.VDAStatePath, "ProvisioningType", null) as string ?? "Manual";
        }
    }
}
