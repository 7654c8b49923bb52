using System;

namespace VDAAssistant.Backend.Utility
{
    public static class FileUtil
    {
        public static string CreateTemporaryPowerShellScriptFile(string script) { throw new NotImplementedException(); }

        public static bool SafeDelete(string path) { throw new NotImplementedException(); }
    }

    public static class NetworkNativeMethods
    {
        public static void ConnectTarget(string share, string machine, string user, string password, IntPtr window) { throw new NotImplementedException(); }

        public static void DisconnectTarget(string machine, string share) { throw new NotImplementedException(); }
    }

    public static class MainClass
    {
        public static string Process(string text) { throw new NotImplementedException(); }
    }
}
