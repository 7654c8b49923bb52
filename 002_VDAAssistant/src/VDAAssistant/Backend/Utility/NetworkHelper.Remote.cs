using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Properties;

namespace VDAAssistant.Backend.Utility
{
    /// <summary>
    /// The checks of the remote VDA (Variable.RemoteVDAName) before a remote run. Each returns an
    /// empty string when it passes, else the reason, which it logs.
    /// </summary>
    public static partial class NetworkHelper
    {
        /// <summary>
        /// The remote VDA must be named, not given by an IP address.
        /// </summary>
        public static string CheckMachineFormat()
        {
            if (IPAddress.TryParse(Variable.RemoteVDAName, out _))
            {
                return Refuse("{0} is an IP address. Give the FQDN of the VDA.");
            }
            return string.Empty;
        }

        /// <summary>
        /// Not empty when the name is this machine's own (localhost, its host name or its FQDN): the
        /// check then runs locally.
        /// </summary>
        public static string CheckMachineName()
        {
            string name = Variable.RemoteVDAName.Trim().TrimEnd('.');
            string[] own = { "localhost", Environment.MachineName, Dns.GetHostName() };
            if (own.Any(n => name.Equals(n, StringComparison.OrdinalIgnoreCase) || name.StartsWith(n + ".", StringComparison.OrdinalIgnoreCase)))
            {
                return Refuse("{0} is this machine: the check runs locally.");
            }
            return string.Empty;
        }

        /// <summary>
        /// The name resolves and its address answers a ping.
        /// </summary>
        public static string CheckMachineNetwork()
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(Variable.RemoteVDAName).First();
                using (Ping ping = new Ping())
                {
                    if (ping.Send(address, 3000).Status == IPStatus.Success)
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
            }
            return Refuse("{0} is not reachable.");
        }

        public static string CheckValidCredential()
        {
            return RemoteCheck(Resource.RemoteTestScript, "The user name or password is not valid on {0}.");
        }

        public static string CheckRemotePowerShell()
        {
            return RemoteCheck(Resource.RemotePowerShellCheck, "{0} has no remote PowerShell 3.0 or later.");
        }

        public static string CheckRemoteAdmin()
        {
            return RemoteCheck(Resource.RemoteAdminPrecheck, "The user is not an administrator of {0}.");
        }

        public static string CheckRemoteNetFramework()
        {
            return RemoteCheck(Resource.RemoteNetFrameworkCheck, "{0} has no .NET Framework 4.5.2 or later.");
        }

        /// <summary>
        /// Passes when the script, run against the remote VDA with the remote account, writes True.
        /// </summary>
        private static string RemoteCheck(string script, string failure)
        {
            try
            {
                if (SystemInfoHelper.InvokeRemotePowerShell(Variable.RemoteVDAName, script).Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
            }
            return Refuse(failure);
        }

        private static string Refuse(string format)
        {
            string message = string.Format(format, Variable.RemoteVDAName);
            FileLog.Instance.Info(message);
            return message;
        }
    }
}
