using System;
using System.Collections.Generic;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.Utility
{
    public static class FirewallHelper
    {
        public static bool CheckWindowsFirewall(ref string blockPorts, ref string message, ref List<KeyValuePair<Constant.PortDirection, string>> tcpPorts, ref List<KeyValuePair<Constant.PortDirection, string>> udpPorts, List<string> ruleNames) { throw new NotImplementedException(); }
    }
}
