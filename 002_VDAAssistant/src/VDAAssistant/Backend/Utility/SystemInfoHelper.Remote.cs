using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using System.Net;
using Microsoft.Win32;
using VDAAssistant.Backend.CQL;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        private const string IcaClientKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Obrotro\ICA Client";

        private const string ProductTypeScript = @"param([string]$ComputerName, [pscredential]$Credential)
$session = New-CimSession -ComputerName $ComputerName -Credential $Credential -ErrorAction Stop
(Get-CimInstance -CimSession $session -ClassName Win32_OperatingSystem -ErrorAction Stop).ProductType
Remove-CimSession $session";

        /// <summary>
        /// The remote VDA runs a server OS: its product type is not a workstation's (1). False when it
        /// can't be read.
        /// </summary>
        public static bool IsRemoteVDAServerOS()
        {
            try
            {
                string productType = InvokeRemoteScript(Variable.RemoteVDAName, ProductTypeScript);
                FileLog.Instance.DebugFormat("Product type of {0}: {1}", Variable.RemoteVDAName, productType);
                return productType.Length > 0 && productType != "1";
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return false;
            }
        }

        /// <summary>
        /// The session client (ICA client of the Obrotro receiver) of this machine as its registry
        /// entry names it; empty when the receiver is not installed.
        /// </summary>
        public static string GetICAClientPath()
        {
            return Registry.GetValue(IcaClientKey, "ClientPath", null) as string ?? string.Empty;
        }

        /// <summary>
        /// Runs a live-session script against the VDA for the user of the session
        /// (CQLOperation.Username); with logOff the script also logs that user's session off. Its
        /// output, empty when the script failed.
        /// </summary>
        public static string InvokeCQLPowerShell(string machine, bool logOff, string script)
        {
            try
            {
                return InvokeRemoteScript(machine, script, new Hashtable { ["SessionUser"] = CQLOperation.Username ?? string.Empty, ["LogOff"] = logOff });
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs a script of this tool that reaches the remote machine itself: it is given
        /// -ComputerName, -Credential (the remote account) and the further parameters. Its output as
        /// trimmed text; an error of the script is thrown.
        /// </summary>
        internal static string InvokeRemoteScript(string machine, string script, IDictionary parameters = null)
        {
            using (PowerShell ps = PowerShell.Create())
            {
                PSCredential credential = new PSCredential(Variable.RemoteUserName, new NetworkCredential("", Variable.RemotePassword).SecurePassword);
                ps.AddScript(script).AddParameter("ComputerName", machine).AddParameter("Credential", credential);
                if (parameters != null)
                {
                    ps.AddParameters(parameters);
                }
                string output = string.Join(Environment.NewLine, ps.Invoke().Select(o => o?.ToString()));
                if (ps.Streams.Error.Count > 0)
                {
                    throw ps.Streams.Error[0].Exception;
                }
                return output.Trim();
            }
        }
    }
}
