using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        public static bool CheckLocalHostDns(out string message) { throw new NotImplementedException(); }
    }
}
