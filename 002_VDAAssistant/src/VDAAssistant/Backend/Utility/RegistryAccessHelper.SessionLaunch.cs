using System;

namespace VDAAssistant.Backend.Utility
{
    public static partial class RegistryAccessHelper
    {
        public static bool CheckSessionLaunchBlackScreenRegistry(ref string incorrect, ref string required) { throw new NotImplementedException(); }

        public static bool CheckSessionLaunchApplicationLaunchRegistry(ref string incorrect, ref string required) { throw new NotImplementedException(); }

        public static string SetAppSetupValue() { throw new NotImplementedException(); }
    }
}
