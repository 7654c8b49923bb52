using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class VDAVersionHelper
    {
        public static int[] GetVDAVersionRegistry() { throw new NotImplementedException(); }

        public static void GetVDAArchitecture() { throw new NotImplementedException(); }
    }
}
