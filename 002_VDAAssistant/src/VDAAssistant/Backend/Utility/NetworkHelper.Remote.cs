using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        public static string CheckMachineFormat() { throw new NotImplementedException(); }

        public static string CheckMachineName() { throw new NotImplementedException(); }

        public static string CheckMachineNetwork() { throw new NotImplementedException(); }

        public static string CheckValidCredential() { throw new NotImplementedException(); }

        public static string CheckRemotePowerShell() { throw new NotImplementedException(); }

        public static string CheckRemoteAdmin() { throw new NotImplementedException(); }

        public static string CheckRemoteNetFramework() { throw new NotImplementedException(); }
    }
}
