using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class VDAVersionHelper
    {
        public static bool HaveHotfixes(string hotfix) { throw new NotImplementedException(); }
    }
}
