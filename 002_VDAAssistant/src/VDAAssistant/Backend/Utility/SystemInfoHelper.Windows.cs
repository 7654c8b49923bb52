using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        public enum WindowsVersion { WIN7, WIN10 }

        public static WindowsVersion GetWindowsVersion() { throw new NotImplementedException(); }

        public static string GetVDAProvisioningType() { throw new NotImplementedException(); }
    }
}
