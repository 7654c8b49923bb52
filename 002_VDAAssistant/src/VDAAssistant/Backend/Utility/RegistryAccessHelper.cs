using System;
using Microsoft.Win32;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.Utility
{
    public static partial class RegistryAccessHelper
    {
        public static bool CheckVDAInstallRegistryKey(ref string message, ref CheckStepResult step) { throw new NotImplementedException(); }

        public static void GetVDAConfiguredRegistryKey() { throw new NotImplementedException(); }

        public static bool GetRegistryValue(RegistryKey hive, string keyPath, string valueName, ref string value) { throw new NotImplementedException(); }
    }
}
