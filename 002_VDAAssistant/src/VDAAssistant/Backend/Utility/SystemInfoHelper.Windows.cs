using System;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        public enum WindowsVersion { WIN7, WIN10 }

        public static WindowsVersion GetWindowsVersion() { throw new NotImplementedException(); }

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
