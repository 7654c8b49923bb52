using System;
using System.Collections.Generic;

namespace VDAAssistant.Backend.Utility
{
    public static partial class ShellHelper
    {
        public static bool CheckPortUsed(ref Dictionary<string, string> occupiedPorts, ref string message) { throw new NotImplementedException(); }
    }
}
