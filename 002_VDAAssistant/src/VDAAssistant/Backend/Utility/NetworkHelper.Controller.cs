using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        public static void ReadHostsFile() { throw new NotImplementedException(); }

        public static bool CheckVdaListOfDdc(ref string error) { throw new NotImplementedException(); }

        public static bool CheckPersonalityFileSetting(ref string error) { throw new NotImplementedException(); }

        public static bool CheckActiveDirectoryLookup(string farmGuid, ref string error) { throw new NotImplementedException(); }

        public static bool CheckAutoUpdateFile(out string[] list, ref string error) { throw new NotImplementedException(); }

        public static bool QuerySpecifiedHosts(string[] hosts, ref string error) { throw new NotImplementedException(); }
    }
}
