using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        private const string EnvironmentKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        private const string ProductOptionsKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions";

        /// <summary>
        /// Sets Variable.PlatformNum from the processor architecture: 64 or 32, 0 when unknown.
        /// </summary>
        public static void GetPlatform()
        {
            string architecture = Registry.GetValue(EnvironmentKey, "PROCESSOR_ARCHITECTURE", null) as string;
            if (string.Equals(architecture, "AMD64", StringComparison.OrdinalIgnoreCase) || string.Equals(architecture, "ARM64", StringComparison.OrdinalIgnoreCase))
            {
                Variable.PlatformNum = 64;
            }
            else if (string.Equals(architecture, "x86", StringComparison.OrdinalIgnoreCase))
            {
                Variable.PlatformNum = 32;
            }
            else
            {
                Variable.PlatformNum = 0;
            }
        }

        /// <summary>
        /// Sets Variable.BIsServerOs: a server or domain controller product type is a server OS.
        /// </summary>
        public static void GetOsType()
        {
            string productType = Registry.GetValue(ProductOptionsKey, "ProductType", null) as string;
            Variable.BIsServerOs = productType != null && !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty string when this process runs as an administrator, else the reason.
        /// </summary>
        public static string LocalAdminPrecheck()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return string.Empty;
            }
            string message = "You must run this tool as an administrator.";
            LogFile.FileLog.Instance?.Info(message);
            return message;
        }

        public enum ServiceStatus { Running, Stopped, NotFound, Unknown }

        public static ServiceStatus CheckService(Dictionary<string, ServiceController> services, string serviceName) { throw new NotImplementedException(); }

        public static bool ShowEndpoints(string serviceName, ref string message) { throw new NotImplementedException(); }

        public static string InvokeRemotePowerShell(string machine, string script) { throw new NotImplementedException(); }
    }
}
