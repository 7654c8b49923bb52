using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Management.Automation;
using System.Net;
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
        /// Sets Variable.PlatformNum from the processor architecture: 64 or 86 (x86), 0 when unknown.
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
                Variable.PlatformNum = 86;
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

        /// <summary>
        /// The state of a service among those found: NotFound when it is not there, Unknown when
        /// its state can't be read.
        /// </summary>
        public static ServiceStatus CheckService(Dictionary<string, ServiceController> services, string serviceName)
        {
            if (!services.TryGetValue(serviceName, out ServiceController service))
            {
                LogFile.FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_VDA_Service_Status_Details_NotFound", serviceName));
                return ServiceStatus.NotFound;
            }
            try
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    return ServiceStatus.Running;
                }
                LogFile.FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_VDA_Service_Status_Details_Stopped", serviceName));
                return ServiceStatus.Stopped;
            }
            catch (Exception ex)
            {
                LogFile.FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_VDA_Service_Status_Details_Unknown", serviceName) + " " + ex.Message);
                return ServiceStatus.Unknown;
            }
        }

        /// <summary>
        /// The service's executable as its registry entry names it (ImagePath); false with the
        /// reason when the entry or the executable path is missing.
        /// </summary>
        public static bool ShowEndpoints(string serviceName, ref string message)
        {
            string imagePath = Registry.GetValue(Constant.ServicePath + serviceName, "ImagePath", null) as string;
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                message = ResourceHelper.TranslateMessage("Error_VDAInstallation_Wrong_Path");
                LogFile.FileLog.Instance.Info(message);
                return false;
            }
            if (!imagePath.Trim('"', ' ').EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                message = ResourceHelper.TranslateMessage("Error_VDAInstallation_Image_Not_Found");
                LogFile.FileLog.Instance.Info(message);
                return false;
            }
            LogFile.FileLog.Instance.DebugFormat("{0} endpoint: {1}", serviceName, imagePath);
            return true;
        }

        /// <summary>
        /// Runs a PowerShell script (RunPowerShell) and returns its output as trimmed text.
        /// </summary>
        public static string InvokeRemotePowerShell(string machine, string script, IDictionary parameters = null)
        {
            return string.Join(Environment.NewLine, RunPowerShell(machine, script, parameters).Select(o => o?.ToString())).Trim();
        }

        /// <summary>
        /// Runs a PowerShell script in this process with the further parameters. For a machine other
        /// than "localhost" it is a script of this tool that reaches that machine itself: it is also
        /// given -ComputerName and -Credential (the remote account). An error of the script is thrown.
        /// </summary>
        internal static Collection<PSObject> RunPowerShell(string machine, string script, IDictionary parameters = null)
        {
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript(script);
                if (!string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    ps.AddParameter("ComputerName", machine)
                        .AddParameter("Credential", new PSCredential(Variable.RemoteUserName, new NetworkCredential("", Variable.RemotePassword).SecurePassword));
                }
                if (parameters != null)
                {
                    ps.AddParameters(parameters);
                }
                Collection<PSObject> output = ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    throw ps.Streams.Error[0].Exception;
                }
                return output;
            }
        }
    }
}
