using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class ShellHelper
    {
        public static bool CreateProcess(string fileName, string arguments, ref string output, bool wait) { throw new NotImplementedException(); }
    }
}
