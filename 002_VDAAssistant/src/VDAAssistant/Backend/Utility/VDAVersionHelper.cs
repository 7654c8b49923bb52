using System;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class VDAVersionHelper
    {
        /// <summary>
        /// The parts of the VDA's product version (e.g. 7.6.300 gives 7, 6, 300, 0); missing parts
        /// are 0.
        /// </summary>
        public static int[] GetVDAVersionRegistry()
        {
            if (string.IsNullOrEmpty(Variable.VDAVersion))
            {
                RegistryAccessHelper.GetVDAConfiguredRegistryKey();
            }
            int[] parts = new int[4];
            string[] texts = Variable.VDAVersion.Split('.');
            for (int i = 0; i < parts.Length && i < texts.Length; i++)
            {
                int.TryParse(texts[i], out parts[i]);
            }
            return parts;
        }

        /// <summary>
        /// Logs which registry view holds the Visual C++ runtimes (Constant's DevDiv paths).
        /// </summary>
        public static void GetVDAArchitecture()
        {
            bool wow = Registry.LocalMachine.OpenSubKey(Constant.X6432VdaArchitecturePath) != null;
            bool native = Registry.LocalMachine.OpenSubKey(Constant.X86VdaArchitecturePath) != null;
            FileLog.Instance.DebugFormat("VC runtime servicing keys: 32-bit view {0}, native view {1}, VDA X{2}", wow, native, Variable.PlatformNum);
        }
    }
}
