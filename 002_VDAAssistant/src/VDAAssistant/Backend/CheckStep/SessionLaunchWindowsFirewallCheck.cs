/*
 * Checks the Windows firewall in two passes through one helper. The first pass tests the fixed ICA
 * and XTE inbound TCP ports, an any-port inbound/outbound pair, and four IPsec rules named after
 * services. If that pass fails, the step warns and stores the helper's block reason under
 * BlockPorts. If it passes, the TCP and UDP lists are rebuilt from the configured features and
 * tested again, and a failure there fails the step outright.
 */
using System;
using System.Collections.Generic;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class SessionLaunchWindowsFirewallCheck : BaseCheck
    {
        public SessionLaunchWindowsFirewallCheck()
        {
            Name = "Session Launch Windows Firewall Configuration";
            Description = "Determine if Windows firewall settings block session launch communication ports";
            FlowType = CheckType.SessionLaunch;
        }
        #region Implementation of ICheckStep
        /// <exception cref="Exception">Throws an exception if the step was not run</exception>
        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
                string RequiredConfigStr = "";
                string blockReason = "";
                List<KeyValuePair<Constant.PortDirection, string>> TCPcheckPortRules = new List<KeyValuePair<Constant.PortDirection, string>>();
                // The UDP list is empty for the first pass, so only TCP ports and the IPsec rules
                // are tested there.
                List<KeyValuePair<Constant.PortDirection, string>> UDPcheckPortRules = new List<KeyValuePair<Constant.PortDirection, string>>();
                TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.ICAPort));
                TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.XTEPort));
                TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.AnyPortNum));
                TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Outbound, Variable.AnyPortNum));

                // the IPSEC connsec Policy rule is the only one that uses the service name as the rule name
                List<string> IPSecPolicyPermit = new List<string>() {
                    "Obrotro CGP Server Service",
                    "Obrotro CGP UDP",
                    "Obrotro ICA Service",
                    "Obrotro ICA UDP"
                };
                // All lists go by ref, so the helper may replace them; the code after this works
                // on whatever lists the variables then hold. blockReason and RequiredConfigStr
                // keep what this call wrote until the second call.
                if (FirewallHelper.CheckWindowsFirewall(ref blockReason, ref RequiredConfigStr, ref TCPcheckPortRules, ref UDPcheckPortRules, IPSecPolicyPermit))
                {
                    // The second pass rebuilds TCP as WebSockPort inbound.
                    // _checkPortConfigSettings then adds SSLPort when SSL is enabled, followed by
                    // the any-port pair.
                    TCPcheckPortRules.Clear();
                    TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.WebSockPort));
                    _checkPortConfigSettings(TCPcheckPortRules, UDPcheckPortRules);
                    // if UDP ports are needed give them a wider berth
                    if (UDPcheckPortRules.Count > 0)
                    {
                        // The any-port pair is added to UDP only when a feature needed UDP, so
                        // with neither audio RTP nor the Spyder setting on, the second pass tests
                        // TCP alone. Example: SSL on, audio off and Spyder on give TCP [in
                        // WebSock, in SSL, in any, out any] and UDP [in ICA, in XTE, in any, out
                        // any].
                        UDPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.AnyPortNum));
                        UDPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Outbound, Variable.AnyPortNum));
                    }
                    if (FirewallHelper.CheckWindowsFirewall(ref blockReason, ref RequiredConfigStr, ref TCPcheckPortRules, ref UDPcheckPortRules, IPSecPolicyPermit))
                    {
                        Result = CheckStatus.Passed;
                        Message = ResourceHelper.TranslateMessage("E_Success_Windows_Firewall");
                        RefLink = "";
                        RefLinkText = "";
                    }
                    else
                    {
                        // A failure after the base ports passed is reported as Failed, not
                        // Warning, and carries no reference link or block reason.
                        Result = CheckStatus.Failed;
                        Message = RequiredConfigStr;
                        RefLink = "";
                        RefLinkText = "";
                    }
                }
                else
                {
                    Result = CheckStatus.Warning;
                    Message = RequiredConfigStr;
                    // The message ends with "see ", and the debug log line below appends
                    // RefLinkText directly after it.
                    Message += " For more information, see ";
                    Data = new Dictionary<string, object>();
                    Data.Add("BlockPorts", blockReason);
                    RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227516");
                    RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227516");
                }
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            this.IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
        #endregion
        /// <summary>
        /// Appends the feature-dependent ports to the given lists in place. The TCP list keeps what
        /// the caller put in it, while the UDP list is cleared first, so anything the first helper
        /// call left there is discarded.
        /// </summary>
        private void _checkPortConfigSettings(List<KeyValuePair<Constant.PortDirection, string>> TCPcheckPortRules, List<KeyValuePair<Constant.PortDirection, string>> UDPcheckPortRules)
        {
            // TCP port configurations are needed regardless of MCS/PVS
            if (Variable.SSLEnabled)
            {
                TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.SSLPort));
            }
            TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.AnyPortNum));
            TCPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Outbound, Variable.AnyPortNum));
            UDPcheckPortRules.Clear();
            if (Variable.AudioRTPEnabled)
            {
                foreach (string port in Variable.AudioRTPPorts)
                {
                    // Each configured audio RTP port becomes its own inbound UDP entry, in list
                    // order.
                    UDPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, port));
                }
            }
            if (Variable.SpyderEnabled)
            {
                // With this setting on, the ICA and XTE ports are also tested inbound over UDP,
                // alongside their TCP entries from the first pass.
                UDPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.ICAPort));
                UDPcheckPortRules.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.XTEPort));
            }
        }
    }
}
