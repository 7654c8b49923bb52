using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        public static string FindFarmGuid() { throw new NotImplementedException(); }

        public static bool CheckDdcTime(ref string message) { throw new NotImplementedException(); }

        public static DateTime GetDdcTimeV1(string machine) { throw new NotImplementedException(); }

        public static int DisplayDifferenceOutput(int seconds) { throw new NotImplementedException(); }
    }
}
