using System;
using System.Collections;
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
                string productType = InvokeRemotePowerShell(Variable.RemoteVDAName, ProductTypeScript);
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
                return InvokeRemotePowerShell(machine, script, new Hashtable { ["SessionUser"] = CQLOperation.Username ?? string.Empty, ["LogOff"] = logOff });
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return string.Empty;
            }
        }
    }
}
