using System.Collections.Generic;
using VDAAssistant.Backend.Firewall;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static class FirewallHelper
    {
        /// <summary>
        /// True when Windows Firewall lets the given TCP and UDP ports through and none of the named
        /// inbound rules is disabled (FirewallInteraction.CheckPortsStatus); a firewall that is off,
        /// by group policy or else in its current profile, blocks nothing.
        /// </summary>
        public static bool CheckWindowsFirewall(ref string blockPorts, ref string message, ref List<KeyValuePair<Constant.PortDirection, string>> tcpPorts, ref List<KeyValuePair<Constant.PortDirection, string>> udpPorts, List<string> ruleNames)
        {
            FirewallInteraction firewall = new FirewallInteraction(Variable.Os.Version.Major);
            int policy = firewall.GetRegFirewallSettingGroupPolicy();
            Variable.BIsFirewallDisabled = policy == (int)RegFirewallStatus.NotDefined ? !firewall.IsFirewallEnabled() : policy == (int)RegFirewallStatus.Disabled;
            FileLog.Instance.InfoFormat("Windows firewall, {0} profile: group policy {1}, disabled {2}.", firewall.GetCurrentProfileName(), (RegFirewallStatus)policy, Variable.BIsFirewallDisabled);
            if (Variable.BIsFirewallDisabled || !firewall.IsAdvFirewallSupported)
            {
                return true;
            }
            if (Variable.BFirewallRuleDisplay)
            {
                firewall.DisplayCurrentProfile();
            }
            return firewall.CheckPortsStatus(Variable.BIsVDA, false, Variable.BConFigFirewall, ref blockPorts, ref message, ref tcpPorts, ref udpPorts, ruleNames);
        }
    }
}
