using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        public static bool IsRemoteVDAServerOS() { throw new NotImplementedException(); }

        public static string GetICAClientPath() { throw new NotImplementedException(); }

        public static string InvokeCQLPowerShell(string machine, bool logOff, string script) { throw new NotImplementedException(); }
    }
}
