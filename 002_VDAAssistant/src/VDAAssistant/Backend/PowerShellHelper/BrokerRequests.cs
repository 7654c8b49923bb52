using System;
using System.Collections.Generic;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.PowerShellHelper
{
    /// <summary>
    /// Requests to a controller through its broker admin PowerShell commands.
    /// </summary>
    public static partial class BrokerRequests
    {
        public class DdcNotFoundException : Exception
        {
            public DdcNotFoundException(string message) : base(message) { }
        }

        private const string BrokerModule = "Obrotro.Broker.Admin";

        /// <summary>
        /// The functional level (e.g. "L7_20") that the machine reported to the controller.
        /// </summary>
        public static Func<string, string, string> GetVDAFunctionalLevel = (ddc, machine) =>
            RunBrokerScript(ddc, "(Get-BrokerMachine -AdminAddress '{0}' -DNSName '{1}').FunctionalLevel", machine);

        /// <summary>
        /// The minimum functional level of the machine's catalog on the controller.
        /// </summary>
        public static Func<string, string, string> GetVDACatalogMinimumFunctionalLevel = (ddc, machine) =>
            RunBrokerScript(ddc, "$machine = Get-BrokerMachine -AdminAddress '{0}' -DNSName '{1}'; "
                + "if ($machine) {{ (Get-BrokerCatalog -AdminAddress '{0}' -Name $machine.CatalogName).MinimumFunctionalLevel }}", machine);

        /// <summary>
        /// Runs a broker script (its {0} the controller, {1} the machine) and returns its one-line
        /// answer. A failed command, or no answer, is an SdkOperationException.
        /// </summary>
        private static string RunBrokerScript(string ddc, string script, string machine)
        {
            string command = "Import-Module " + BrokerModule + "; " + string.Format(script, ddc.Replace("'", "''"), machine.Replace("'", "''"));
            FileLog.Instance.DebugFormat("Broker request: {0}", command);
            string answer;
            try
            {
                answer = SystemInfoHelper.InvokeRemotePowerShell("localhost", command).Trim();
            }
            catch (Exception ex)
            {
                throw new Obrotro.Broker.Admin.SDK.SdkOperationException(ex.Message);
            }
            if (answer.Length == 0)
            {
                throw new Obrotro.Broker.Admin.SDK.SdkOperationException(string.Format("The controller {0} has no answer for the machine {1}.", ddc, machine));
            }
            return answer;
        }
    }
}

namespace Obrotro.Broker.Admin.SDK
{
    public class SdkOperationException : Exception
    {
        public SdkOperationException(string message) : base(message) { }
    }
}
