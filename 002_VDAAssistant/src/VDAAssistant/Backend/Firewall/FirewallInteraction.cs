/*
 * Checks Windows Firewall state through the firewall COM interfaces and writes results to the file
 * log. The constructor creates a legacy manager, used for the current-profile report, the enabled
 * flag and the group-policy registry lookup, and then tries to create the advanced policy object.
 * That object can be null, and IsAdvFirewallSupported reports whether it exists. CheckPortsStatus
 * walks every advanced rule, notes named inbound rules that are disabled, and sorts the ports of
 * enabled rules into sixteen lists by protocol, direction, action and single versus range. It then
 * runs eight allow/block checks of the caller's expected ports against those lists, gathers the
 * failing ports and names into a set, and adds them to BlockPorts. It reads _fwPolicy2.Rules
 * directly, so it depends on IsAdvFirewallSupported being true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.ServiceProcess;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.BaseObject;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.Firewall
{
    using Interop = global::Interop.NetFwTypeLib;
    using Type = global::Interop.NetFwTypeLib.ComClasses;

    /// <summary>
    /// Holds two COM objects, both set by the constructor. _manager serves the profile queries and
    /// _fwPolicy2 serves rule enumeration. CreateFwInstance is internal, so it can replace _manager
    /// later; nothing in this class reassigns _fwPolicy2 after construction.
    /// </summary>
    public class FirewallInteraction
    {
        #region Private variables and structures
        /// <summary>
        /// Underline printed under each section title in the DisplayCurrentProfile report.
        /// </summary>
        private const string ShortLineHeader = "-----------------";
        /// <summary>
        /// Used twice: GetInstance matches on it as a selector, and the same string is then passed
        /// as the ProgID to activate.
        /// </summary>
        private const string ProgidAdvFirewall = "HNetCfg.FwPolicy2";
        /// <summary>
        /// Only GetInstance compares these four strings, to pick a branch; none of them is passed
        /// to COM. The Inetfwmgr2 branch activates by the literal ProgID "HNetCfg.FwMgr" instead.
        /// </summary>
        private const string Inetauthapp = "INetAuthApp";
        private const string Inetfwmgr = "INetFwMgr";
        private const string Inetfwmgr2 = "INetFwMgr2";
        private const string Inetopenport = "INetOpenPort";

        /// <summary>
        /// Full key paths, root hive name included, because Registry.GetValue takes the whole path
        /// as one string. GetRegFirewallSettingGroupPolicy picks one of the two by the current
        /// profile type.
        /// </summary>
        private const string GroupPolicyFirewallEnabledDomain = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\DomainProfile";
        private const string GroupPolicyFirewallEnabledStandard = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\StandardProfile";
        /// <summary>
        /// Value name read under whichever group-policy key is chosen.
        /// </summary>
        private const string FirewallEnabledValue = "EnableFirewall";
        /// <summary>
        /// Legacy manager. It is set only through CreateFwInstance, and any activation error there
        /// reaches the constructor's caller.
        /// </summary>
        private Interop.INetFwMgr _manager;
        /// <summary>
        /// Advanced policy. It stays null when the guarded activation in GetInstance fails, and
        /// CheckPortsStatus reads its Rules collection.
        /// </summary>
        private Interop.INetFwPolicy2 _fwPolicy2;
        #endregion Private variables and structures

        /// <summary>
        /// Creation order does not matter for results, since the two objects are independent. A
        /// failure in CreateFwInstance is not caught, so the constructor throws before the advanced
        /// object is tried.
        /// </summary>
        internal FirewallInteraction(int os)
        {
            CreateFwInstance(os);
            CreateFwPolicy2();
        }

        #region property
        /// <summary>
        /// True only when the advanced policy activation in GetInstance returned an object.
        /// </summary>
        public bool IsAdvFirewallSupported
        {
            get { return _fwPolicy2 != null; }
        }

        public string WcfPortNum { get; set; }
        public string XmlPortNum { get; set; }
        #endregion

        #region Windows firewall methods
        /// <summary>
        /// Values of os up to 5 go through the fixed-CLSID branch of GetInstance, and larger values
        /// go through the ProgID branch. Both results are cast to INetFwMgr. Neither branch catches
        /// exceptions, so a failed activation or cast reaches the caller.
        /// </summary>
        internal void CreateFwInstance(int os)
        {
            if (os <= 5)
            {
                // port only firewall support
                _manager = (Interop.INetFwMgr)GetInstance(Inetfwmgr);
            }
            else
            {
                // The false argument is passed into the ProgID lookup. Whatever the lookup returns
                // goes straight to Activator.CreateInstance, outside any try block.
                _manager = (Interop.INetFwMgr)GetInstance(Inetfwmgr2);
            }
        }

        //Create advance firewall instance, it wiill fail in if os version is less than Vista.
        private void CreateFwPolicy2()
        {
            // Goes through the guarded path in GetInstance, so an activation failure leaves it null
            // and IsAdvFirewallSupported reports false.
            _fwPolicy2 = (Interop.INetFwPolicy2)GetInstance(ProgidAdvFirewall);
        }

        //
        // Determine whether the firewall is enabled for the current firewall profile.
        // Returns TRUE if firewall is enabled.
        //
        public bool IsFirewallEnabled()
        {
            // Reads through the manager's local policy to whichever profile is active now. COM
            // errors are not caught here.
            return _manager.LocalPolicy.CurrentProfile.FirewallEnabled;
        }

        public string GetCurrentProfileName()
        {
            // Returns the label from GetPolicyType, so a profile type outside its switch yields an
            // empty string.
            Interop.INetFwProfile profile = _manager.LocalPolicy.CurrentProfile;
            return GetPolicyType(profile);
        }

        /// <summary>
        /// Writes one debug report in five sections: profile flags, ICMP settings, globally opened
        /// ports, services with their own port tables, and authorized applications. Each COM
        /// property is read while the report is written, so a failing property stops the report
        /// part way and throws to the caller.
        /// </summary>
        public void DisplayCurrentProfile()
        {
            Interop.INetFwProfile profile = _manager.LocalPolicy.CurrentProfile;
            FileLog.Instance.DebugFormat("Windows Firewall Report\n");
            FileLog.Instance.DebugFormat("\n\n{0}\n{1}", "Profile", ShortLineHeader);
            FileLog.Instance.DebugFormat("Firewall Policy Type: {0}", GetPolicyType(profile));
            FileLog.Instance.DebugFormat("Exceptions Not Allowed: {0}", profile.ExceptionsNotAllowed);
            FileLog.Instance.DebugFormat("Notifications Disabled: {0}", profile.NotificationsDisabled);
            FileLog.Instance.DebugFormat("Remote Administration Enabled: {0}", profile.RemoteAdminSettings.Enabled);
            FileLog.Instance.DebugFormat("\n\n{0}\n{1}", "ICMP Settings", ShortLineHeader);
            FileLog.Instance.DebugFormat("Allow Inbound Echo Request: {0}", profile.IcmpSettings.AllowInboundEchoRequest);
            FileLog.Instance.DebugFormat("Allow Inbound Mask Request: {0}", profile.IcmpSettings.AllowInboundMaskRequest);
            FileLog.Instance.DebugFormat("Allow Inbound Router Request: {0}", profile.IcmpSettings.AllowInboundRouterRequest);
            FileLog.Instance.DebugFormat("Allow Inbound TimeStamp Request: {0}", profile.IcmpSettings.AllowInboundTimestampRequest);
            FileLog.Instance.DebugFormat("Allow Outbound Destination Unreachable: {0}", profile.IcmpSettings.AllowOutboundDestinationUnreachable);
            FileLog.Instance.DebugFormat("Allow Outbound Packet Too Big: {0}", profile.IcmpSettings.AllowOutboundPacketTooBig);
            FileLog.Instance.DebugFormat("Allow Outbout Parameter Problem: {0}", profile.IcmpSettings.AllowOutboundParameterProblem);
            FileLog.Instance.DebugFormat("Allow Outbound Source Quench: {0}", profile.IcmpSettings.AllowOutboundSourceQuench);
            FileLog.Instance.DebugFormat("Allow Outbound Time Exceeded: {0}", profile.IcmpSettings.AllowOutboundTimeExceeded);
            FileLog.Instance.DebugFormat("Allow Redirect: {0}", profile.IcmpSettings.AllowRedirect);
            FileLog.Instance.DebugFormat("\n\n{0}\n{1}", "Port Information", ShortLineHeader);
            FileLog.Instance.DebugFormat("Globally Opened Ports: {0}", profile.GloballyOpenPorts.Count);
            // Positive widths right-align, so the header and the rows share column widths and line
            // up. For example, port 80 in a width of 20 prints as 18 spaces followed by "80".
            FileLog.Instance.DebugFormat("\n\n{0, 25}{1, 20}{2, 20}{3, 20}{4, 20}{5, 20}",
                "Port Name", "Port Number",
                "Port Protocol", "Port IP Version",
                "Port Enabled", "Remote Addresses");
            // Each element of the COM collection is cast to INetFwOpenPort by the foreach.
            // Protocol and IP version are turned into text by the helpers below.
            foreach (Interop.INetFwOpenPort port in profile.GloballyOpenPorts)
            {
                FileLog.Instance.DebugFormat("\n\n{0, 25}{1, 20}{2, 20}{3, 20}{4, 20}{5, 20}",
                    port.Name, port.Port, GetPortType(port), GetIpVersion(port), port.Enabled, port.RemoteAddresses);
            }
            FileLog.Instance.DebugFormat("\n\n{0}\n{1}", "Services Information", ShortLineHeader);
            FileLog.Instance.DebugFormat("# of Services: {0}", profile.Services.Count);
            FileLog.Instance.DebugFormat("\n\n{0, 20}{1, 20}{2, 20}", "Service Name", "Enabled", "Scope");
            foreach (Interop.INetFwService service in profile.Services)
            {
                FileLog.Instance.DebugFormat("\n\n{0, 20}{1, 20}{2, 20}",
                    service.Name, service.Enabled, GetServiceScope(service));
                // This five-column header is repeated before each service's port rows. Service
                // ports have no Name column, so they use one fewer column than the global port
                // table.
                FileLog.Instance.DebugFormat("\n\n{0, 20}{1, 20}{2, 20}{3, 20}{4, 20}",
                    "Port Number", "Port Protocol",
                    "Port IP Version", "Port Enabled", "Remote Addresses");
                foreach (Interop.INetFwOpenPort port in service.GloballyOpenPorts)
                {
                    FileLog.Instance.DebugFormat("\n\n{0, 20}{1, 20}{2, 20}{3, 20}{4, 20}",
                        port.Port, GetPortType(port), GetIpVersion(port), port.Enabled, port.RemoteAddresses);
                }
            }
            FileLog.Instance.DebugFormat("\n\n{0}\n{1}", "Authorized Applications", ShortLineHeader);
            FileLog.Instance.DebugFormat("# of Authorized Applications: {0}", profile.AuthorizedApplications.Count);
            // The first header cell contains two leading newlines, which count toward its width of
            // 30. "\n\nApplication Name" is 18 characters long, so it is padded with 12 spaces.
            FileLog.Instance.DebugFormat("\n\n{0, 30}{1, 20}{2, 20}{3, 20}", "\n\nApplication Name", "Enabled", "Remote Addresses", "File Path");
            foreach (Interop.INetFwAuthorizedApplication authApp in profile.AuthorizedApplications)
            {
                FileLog.Instance.DebugFormat("\n\n{0, 30}{1, 20}{2, 20}{3, 20}",
                    authApp.Name, authApp.Enabled, authApp.RemoteAddresses, authApp.ProcessImageFileName);
            }
        }

        /// <summary>
        /// Maps the profile type enum to a display label. Any value not listed in the switch
        /// returns an empty string.
        /// </summary>
        private string GetPolicyType(Interop.INetFwProfile profile)
        {
            string policyType = String.Empty;

            switch (profile.Type)
            {
                case Interop.NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN:
                    policyType = "Domain";
                    break;

                case Interop.NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD:
                    policyType = "Standard";
                    break;

                case Interop.NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_CURRENT:
                    policyType = "Current";
                    break;

                case Interop.NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_TYPE_MAX:
                    policyType = "Max";
                    break;
            }
            return policyType;
        }

        /// <summary>
        /// Dispatches on the selector string. Three keys activate by fixed CLSID and two by ProgID,
        /// and an unknown key returns null. Only the advanced-policy branch catches exceptions. The
        /// other branches let activation errors reach the caller, which in practice is
        /// CreateFwInstance and then the constructor.
        /// </summary>
        private object GetInstance(string typeName)
        {
            if (typeName == Inetfwmgr)
            {
                Guid clsid = new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}");
                return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
            }
            if (typeName == Inetfwmgr2)
            {
                #region notes

                //INetFwPolicy2 Object
                //The INetFwPolicy2 interface contains a collection of INetFwRule objects and the associated network configuration.  Windows as well as Servers. Requires Vista

                //INetFwMgr Object
                //CLSID: HNetCFG.FwMgr

                #endregion

                return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", false));
            }
            if (typeName == Inetauthapp)
            {
                Guid clsid = new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}");
                return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
            }
            if (typeName == Inetopenport)
            {
                Guid clsid = new Guid("{0CA545C6-37AD-4A6C-BF92-9F7610067EF5}");
                return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
            }
            if (typeName == ProgidAdvFirewall)
            {
                // Every catch logs and returns null, so CreateFwPolicy2 stores null and
                // IsAdvFirewallSupported becomes false. The ArgumentNullException catch must stay
                // above the ArgumentException catch, because it derives from that type and C#
                // rejects a derived-type catch placed after its base.
                try
                {
                    return (Interop.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(ProgidAdvFirewall));
                }
                catch (NotSupportedException)
                {
                    FileLog.Instance.ErrorFormat(
                        "GetFirewallPolicy2 failed. INetFwPolicy2 is probably not supported in the current OS. INetFwPolicy2 Requires Vista and above.");

                    return null;
                }
                catch (ArgumentNullException)
                {
                    FileLog.Instance.ErrorFormat("GetFirewallPolicy2 failed. Null reference. This could also happen if firewall is turned off.");
                    return null;
                }
                catch (COMException comEx)
                {
                    FileLog.Instance.ErrorFormat("GetFirewallPolicy2 failed. COM runtime error{0}", comEx);
                    return null;
                }
                catch (ArgumentException argEx)
                {
                    FileLog.Instance.ErrorFormat("GetFirewallPolicy2 failed. Argument error {0}", argEx);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Only TCP and UDP get labels. Any other protocol value, including "any", returns an empty
        /// string.
        /// </summary>
        private string GetPortType(Interop.INetFwOpenPort port)
        {
            string type = String.Empty;

            switch (port.Protocol)
            {
                case Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP:
                    type = "TCP";
                    break;

                case Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP:
                    type = "UDP";
                    break;
            }
            return type;
        }

        //control gropup policy firewall, get regedit value 
        private int GetRegistryIntValue(string sKey, string sValue)
        {
            int value = (int)RegFirewallStatus.NotDefined;
            try
            {
                object o = Registry.GetValue(sKey, sValue, null);

                if (o != null)
                {
                    // A DWORD value arrives as a boxed int and converts unchanged. For example, a
                    // stored 1 returns 1.
                    value = Convert.ToInt32(o);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                FileLog.Instance.ErrorFormat(ex.Message);

            }
            catch (System.IO.IOException ex)
            {
                FileLog.Instance.ErrorFormat(ex.Message);
            }
            catch (ArgumentException ex)
            {
                FileLog.Instance.ErrorFormat(ex.Message);
            }
            return value;
        }

        //control group policy firewall, get regedit value, control
        public int GetRegFirewallSettingGroupPolicy()
        {
            // The registry is chosen by the legacy manager's current profile type: domain reads
            // the domain key, standard reads the standard key. Any other profile type returns
            // NotDefined without touching the registry.
            int value = (int)RegFirewallStatus.NotDefined;

            if (_manager.CurrentProfileType == Interop.NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN)
            {
                value = GetRegistryIntValue(GroupPolicyFirewallEnabledDomain, FirewallEnabledValue);
            }
            else if (_manager.CurrentProfileType == Interop.NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD)
            {
                value = GetRegistryIntValue(GroupPolicyFirewallEnabledStandard, FirewallEnabledValue);
            }
            return value;
        }

        /// <summary>
        /// Maps the IP version enum to a label. Values not listed return an empty string.
        /// </summary>
        private string GetIpVersion(Interop.INetFwOpenPort port)
        {
            string ipVersion = String.Empty;
            switch (port.IpVersion)
            {
                case Interop.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY:
                    ipVersion = "Any";
                    break;

                case Interop.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_MAX:
                    ipVersion = "Max";
                    break;

                case Interop.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4:
                    ipVersion = "IPV4";
                    break;

                case Interop.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V6:
                    ipVersion = "IPV6";
                    break;
            }
            return ipVersion;
        }

        /// <summary>
        /// Maps the service scope enum to a label. Values not listed return an empty string.
        /// </summary>
        private string GetServiceScope(Interop.INetFwService service)
        {
            string scope = String.Empty;
            switch (service.Scope)
            {
                case Interop.NET_FW_SCOPE_.NET_FW_SCOPE_ALL:
                    scope = "All";
                    break;

                case Interop.NET_FW_SCOPE_.NET_FW_SCOPE_CUSTOM:
                    scope = "Custom";
                    break;

                case Interop.NET_FW_SCOPE_.NET_FW_SCOPE_LOCAL_SUBNET:
                    scope = "Local Subnet";
                    break;

                case Interop.NET_FW_SCOPE_.NET_FW_SCOPE_TYPE_MAX:
                    scope = "Max";
                    break;
            }
            return scope;
        }

        public bool IsPortConfiguredCorrectly(int iPort, int iProtocol, string sName)
        {
            return false;
        }

        public bool IsAppConfigured(string sName, string sImagePath)
        {
            return true;
        }

        /// <summary>
        /// Returns true when rule.Value, parsed as an integer, lies inclusively inside any
        /// "low-high" entry of portRangeList. The keys of the range entries are not compared, and
        /// an empty list returns false. The list is only read; the ref parameter is never
        /// reassigned. For example, "8080" against "8000-8100" passes because 8000 &lt;= 8080 &lt;=
        /// 8100.
        /// </summary>
        public bool CheckRangePortsFormat(KeyValuePair<Global.Constant.PortDirection, string> rule
            , ref List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList)
        {
            bool inRange = false;
            foreach (KeyValuePair<Global.Constant.PortDirection, string> range in portRangeList)
            {
                try
                {
                    // Splitting "1000-2000" gives the bounds 1000 and 2000. An entry with no
                    // second part throws, as does a rule value that is not numeric. The catch
                    // below logs the entry and moves on, so a later entry can still match. Parts
                    // after the second are ignored, so "1-2-3" is treated as 1 to 2.
                    string[] bounds = range.Value.Split('-');
                    int lowerPort = int.Parse(bounds[0]);
                    int upperPort = int.Parse(bounds[1]);
                    int port = int.Parse(rule.Value);
                    if (port >= lowerPort && port <= upperPort)
                    {
                        inRange = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    FileLog.Instance.Error(range.Value.ToString());
                    FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                    inRange = false;
                }
            }
            return inRange;
        }

        /// <summary>
        /// Accepts a rule only when Profiles equals All or Domain exactly, local and remote
        /// addresses and remote ports all equal Variable.AnyPortNum, and the protocol matches the
        /// requested one or is "any". The application name must also be null or contain "SYSTEM",
        /// ignoring case. The LocalPorts list is returned split on commas: "80,443,1000-2000" gives
        /// three entries. Null means the rule does not count.
        /// </summary>
        private string[] CheckInboundRuleAction(ref Interop.INetFwRule fr, Interop.NET_FW_IP_PROTOCOL_ type)
        {
            if ((fr.Profiles == (int)FirewallProfiles.All || fr.Profiles == (int)FirewallProfiles.Domain) &&
                (fr.LocalAddresses == Variable.AnyPortNum && fr.RemoteAddresses == Variable.AnyPortNum) &&
                (fr.RemotePorts == Variable.AnyPortNum) &&
                (fr.Protocol == (int)type || fr.Protocol == (int)Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY))
            {
                if ((fr.ApplicationName == null) || (fr.ApplicationName.IndexOf("SYSTEM", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return fr.LocalPorts.Split(",".ToCharArray());
                }
            }
            return null;
        }

        /// <summary>
        /// Same filter as the inbound version, except that remote ports are not required to equal
        /// Variable.AnyPortNum. This version returns the RemotePorts list, split on commas, instead
        /// of local ports. When RemotePorts is null it returns null, so the rule adds nothing.
        /// </summary>
        private string[] CheckOutboundRuleAction(ref Interop.INetFwRule fr, Interop.NET_FW_IP_PROTOCOL_ type)
        {
            if ((fr.Profiles == (int)FirewallProfiles.All || fr.Profiles == (int)FirewallProfiles.Domain) &&
                (fr.LocalAddresses == Variable.AnyPortNum && fr.RemoteAddresses == Variable.AnyPortNum) &&
                (fr.Protocol == (int)type || fr.Protocol == (int)Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY)
                )
            {
                FileLog.Instance.DebugFormat("Windows firewall rule named {0}-{1}-{2}-{3} communication between VDA and DDC!\n",
                        fr.ApplicationName
                        , fr.Action
                        , fr.Direction
                        , fr.RemotePorts);

                FileLog.Instance.DebugFormat("Outbound rule configured port string is {0} .", fr.RemotePorts);
                if ((fr.RemotePorts != null) &&
                    ((fr.ApplicationName == null) ||
                        (fr.ApplicationName.IndexOf("SYSTEM", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    return fr.RemotePorts.Split(",".ToCharArray());
                }
            }
            return null;
        }

        /// <summary>
        /// The three leading flags are not read in this body. The expected-port lists pair a
        /// direction with a port string, and each check below skips entries whose direction does
        /// not match it. message ends up holding the text of the last failure found, and BlockPorts
        /// gains every failing port or rule name.
        /// </summary>
        internal bool CheckPortsStatus(bool isVda, bool isDdc, bool bConFigFirewall, ref string BlockPorts, ref string message, ref List<KeyValuePair<Global.Constant.PortDirection, string>> TCPcheckPortRules, ref List<KeyValuePair<Global.Constant.PortDirection, string>> UDPcheckPortRules, List<string> ruleNameList)
        {
            // Collects failing rule names and port strings together. Being a set, a port that
            // fails several checks is reported once.
            HashSet<string> retPorts = new HashSet<string>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundBlockPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundBlockPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundAllowPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundAllowPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundBlockPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundBlockPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundAllowPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundAllowPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundBlockPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundBlockPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundAllowPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundAllowPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundBlockPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundBlockPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundAllowPorts = new List<KeyValuePair<Global.Constant.PortDirection, string>>();
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundAllowPortsRange = new List<KeyValuePair<Global.Constant.PortDirection, string>>();

            // The order of this array is a contract with setPortList, which reads the lists back
            // by index 0 to 15. Reordering either side sends ports into the wrong lists.
            List<KeyValuePair<Global.Constant.PortDirection, string>>[] listArray
                = new List<KeyValuePair<Global.Constant.PortDirection, string>>[]
                {
                    tcpOutboundBlockPorts,tcpOutboundBlockPortsRange,
                    tcpOutboundAllowPorts,tcpOutboundAllowPortsRange,
                    tcpInboundBlockPorts,tcpInboundBlockPortsRange,
                    tcpInboundAllowPorts,tcpInboundAllowPortsRange,
                    udpInboundBlockPorts,udpInboundBlockPortsRange,
                    udpInboundAllowPorts,udpInboundAllowPortsRange,
                    udpOutboundBlockPorts,udpOutboundBlockPortsRange,
                    udpOutboundAllowPorts,udpOutboundAllowPortsRange
                };

            bool allChecksPassed = false;

            //check inbound and outbound firewall setting
            foreach (Interop.INetFwRule fr in _fwPolicy2.Rules)
            {
                // The disabled-rule check runs on every rule, enabled or not. A name is added when
                // any inbound rule carrying that exact name is disabled.
                foreach (string ruleName in ruleNameList)
                {
                    if (checkInboundRuleDisabled(fr, ruleName, ref message))
                    {
                        retPorts.Add(ruleName);
                    }
                }
                // Only enabled rules contribute ports. setPortList adds to the list objects held
                // in listArray, so the locals above see the results.
                if (fr.Enabled == true)
                {
                    setPortList(listArray, fr);
                }
            }
            // This is the baseline from the disabled-rule check. The eight checks below can only
            // turn it false, never back to true.
            allChecksPassed = retPorts.Count == 0;

            FileLog.Instance.DebugFormat("Firewall TCP rules check ...");
            foreach (KeyValuePair<Global.Constant.PortDirection, string> rule in TCPcheckPortRules)
            {
                FileLog.Instance.DebugFormat("{0}:{1}", rule.Key, rule.Value);
            }

            //check TCP rules state
            //tcpInboudBlock
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.InboundBlock, ref tcpInboundBlockPorts, ref tcpInboundBlockPortsRange, ref TCPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //tcpInboudAllow
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.InboundAllow, ref tcpInboundAllowPorts, ref tcpInboundAllowPortsRange, ref TCPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //tcpOutboundBlock
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.OutboundBlock, ref tcpOutboundBlockPorts, ref tcpOutboundBlockPortsRange, ref TCPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //tcpOutboundAllow
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.OutboundAllow, ref tcpOutboundAllowPorts, ref tcpOutboundAllowPortsRange, ref TCPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            FileLog.Instance.DebugFormat("Firewall UDP rules check ...");
            foreach (KeyValuePair<Global.Constant.PortDirection, string> rule in UDPcheckPortRules)
            {
                FileLog.Instance.DebugFormat("{0}:{1}", rule.Key, rule.Value);
            }

            //check UDP rules state
            //udpInboundBlock
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.InboundBlock, ref udpInboundBlockPorts, ref udpInboundBlockPortsRange, ref UDPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //udpInboundAllow
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.InboundAllow, ref udpInboundAllowPorts, ref udpInboundAllowPortsRange, ref UDPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //udpOutboundBlock
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.OutboundBlock, ref udpOutboundBlockPorts, ref udpOutboundBlockPortsRange, ref UDPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //udpOutboundAllow
            if (!GenerateFirewallRulesAndCheck(FirewallCheckRuleType.OutboundAllow, ref udpOutboundAllowPorts, ref udpOutboundAllowPortsRange, ref UDPcheckPortRules, ref retPorts, ref message))
            {
                allChecksPassed = false;
            }

            //update return blocked port list
            if (string.IsNullOrEmpty(BlockPorts))
            {
                BlockPorts = string.Join(",", retPorts.Select(x => x.ToString()).ToArray());
            }
            else if (retPorts.Count > 0)
            {
                // Appends this call's ports to the caller's earlier result, so repeated calls
                // accumulate ports separated by commas.
                BlockPorts = BlockPorts + "," + string.Join(",", retPorts.Select(x => x.ToString()).ToArray());
            }
            return allChecksPassed;
        }

        /// <summary>
        /// Matches only inbound rules whose name equals ruleName by ordinal, case-sensitive
        /// comparison and that are disabled. On a match it overwrites message, so with several
        /// disabled rules the last one found is reported.
        /// </summary>
        private bool checkInboundRuleDisabled(Interop.INetFwRule fr, string ruleName, ref string message)
        {
            if (fr.Direction == Interop.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN
                && fr.Name == ruleName
                && fr.Enabled == false)
            {
                FileLog.Instance.DebugFormat("Inbound rule {0} is disabled.", ruleName);
                message = ResourceHelper.TranslateMessage("E_Fail_Windows_Firewall_Rule", ruleName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Direction and action together pick one pair of lists, and the rule is then tried once
        /// for TCP and once for UDP. A rule with protocol "any" therefore adds its ports to both
        /// protocols. Rules with any other direction or action add nothing.
        /// </summary>
        private void setPortList(List<KeyValuePair<Global.Constant.PortDirection, string>>[] listArray, Interop.INetFwRule fr)
        {
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundBlockPorts = listArray[0];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundBlockPortsRange = listArray[1];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundAllowPorts = listArray[2];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpOutboundAllowPortsRange = listArray[3];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundBlockPorts = listArray[4];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundBlockPortsRange = listArray[5];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundAllowPorts = listArray[6];
            List<KeyValuePair<Global.Constant.PortDirection, string>> tcpInboundAllowPortsRange = listArray[7];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundBlockPorts = listArray[8];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundBlockPortsRange = listArray[9];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundAllowPorts = listArray[10];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpInboundAllowPortsRange = listArray[11];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundBlockPorts = listArray[12];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundBlockPortsRange = listArray[13];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundAllowPorts = listArray[14];
            List<KeyValuePair<Global.Constant.PortDirection, string>> udpOutboundAllowPortsRange = listArray[15];
            
            Interop.INetFwRule tempfr = fr;
            if ((fr.Direction == Interop.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT)
                   && (fr.Action == Interop.NET_FW_ACTION_.NET_FW_ACTION_BLOCK))
            {
                //Outbound TCP Block
                SetPortList(Global.Constant.PortDirection.Outbound
                    ,ref tempfr
                    ,ref tcpOutboundBlockPortsRange
                    ,ref tcpOutboundBlockPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);

                //Outbound UDP Block
                SetPortList(Global.Constant.PortDirection.Outbound
                    ,ref tempfr
                    ,ref udpOutboundBlockPortsRange
                    ,ref udpOutboundBlockPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
            else if ((fr.Direction == Interop.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT)
                && (fr.Action == Interop.NET_FW_ACTION_.NET_FW_ACTION_ALLOW))
            {
                //Outbound TCP Allow
                SetPortList(Global.Constant.PortDirection.Outbound
                    , ref tempfr
                    , ref tcpOutboundAllowPortsRange
                    , ref tcpOutboundAllowPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);

                //Outbound UDP Allow
                SetPortList(Global.Constant.PortDirection.Outbound
                    , ref tempfr
                    , ref udpOutboundAllowPortsRange
                    , ref udpOutboundAllowPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
            else if ((fr.Direction == Interop.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN)
               && (fr.Action == Interop.NET_FW_ACTION_.NET_FW_ACTION_ALLOW))
            {
                //Inbound TCP Allow
                SetPortList(Global.Constant.PortDirection.Inbound
                    , ref tempfr
                    , ref tcpInboundAllowPortsRange
                    , ref tcpInboundAllowPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);

                //Inbound UDP Allow
                SetPortList(Global.Constant.PortDirection.Inbound
                    , ref tempfr
                    , ref udpInboundAllowPortsRange
                    , ref udpInboundAllowPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
            else if ((fr.Direction == Interop.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN)
                 && (fr.Action == Interop.NET_FW_ACTION_.NET_FW_ACTION_BLOCK))
            {
                //Inbound TCP Block
                SetPortList(Global.Constant.PortDirection.Inbound
                    , ref tempfr
                    , ref tcpInboundBlockPortsRange
                    , ref tcpInboundBlockPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);

                //Inbound UDP Block
                SetPortList(Global.Constant.PortDirection.Inbound
                    , ref tempfr
                    , ref udpInboundBlockPortsRange
                    , ref udpInboundBlockPorts
                    , Interop.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
        }

        //
        // Suppress inline parameter documentation warnings
        //
#pragma warning disable 1573, 1591


        private void SetPortList(Global.Constant.PortDirection bound, ref Interop.INetFwRule tempfr
            , ref List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList
            , ref List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , Interop.NET_FW_IP_PROTOCOL_ protocol)
        {
            // Inbound rules contribute their local ports and outbound rules their remote ports,
            // both through the filters above. A null result means the rule did not qualify.
            string[] checkPortList = (bound.Equals(Global.Constant.PortDirection.Inbound))
                ? CheckInboundRuleAction(ref tempfr, protocol)
                : CheckOutboundRuleAction(ref tempfr, protocol);

            if (checkPortList != null)
            {
                foreach (var port in checkPortList)
                {
                    // Any entry containing a hyphen, such as "5000-5010", goes to the range list
                    // for numeric comparison later. Every other entry goes to the exact list,
                    // which is matched by string.
                    if (port.Contains("-"))
                    {
                        portRangeList.Add(new KeyValuePair<Global.Constant.PortDirection, string>(bound, port));
                    }
                    else
                    {
                        portList.Add(new KeyValuePair<Global.Constant.PortDirection, string>(bound, port));
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to the worker below. Only message is written back to the caller; the lists and
        /// the set are changed through their shared references.
        /// </summary>
        private bool GenerateFirewallRulesAndCheck(FirewallCheckRuleType type
            , ref List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , ref List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList
            , ref List<KeyValuePair<Global.Constant.PortDirection, string>> checkPortRules
            , ref HashSet<string> retPorts
            , ref string message)
        {
            return generateFirewallRulesAndCheck(type
                , portList
                , portRangeList
                , checkPortRules
                , retPorts
                , ref message);
        }

        /// <summary>
        /// Builds the four checks as lambdas on every call and runs only the one for type. They
        /// share the captured result and message locals, which is safe because only one runs per
        /// call. result starts true, and any failing port turns it false without stopping the loop,
        /// so every failing port is recorded.
        /// </summary>
        private bool generateFirewallRulesAndCheck(FirewallCheckRuleType type
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList
            , List<KeyValuePair<Global.Constant.PortDirection, string>> checkPortRules
            , HashSet<string> retPorts
            , ref string messageRef)
        {
            bool result = true;
            string message = "";
            Dictionary<FirewallCheckRuleType, Func<bool>> dicFunctions = new Dictionary<FirewallCheckRuleType, Func<bool>>();
            dicFunctions.Add(FirewallCheckRuleType.InboundAllow, () =>
            {
                FileLog.Instance.Debug("Firewall inbound allow rule check...");
                // If an enabled inbound allow rule that passed the filter listed the exact
                // any-port value, every expected port passes at once. None of the other three
                // checks has this shortcut.
                if (portList.Contains(new KeyValuePair<Global.Constant.PortDirection, string>(Global.Constant.PortDirection.Inbound, Variable.AnyPortNum)))
                {
                    return true;
                }
                foreach (var rule in checkPortRules)
                {
                    if (!checkInboundAllow(rule, portList, portRangeList))
                    {
                        FileLog.Instance.Debug("Inbound rules do not allow port: " + rule.Value);
                        retPorts.Add(rule.Value);
                        message = ResourceHelper.TranslateMessage("E_Fail_Windows_Firewall_In", rule.Value);
                        result = false;
                    }
                }
                return result;
            });

            // A port fails this check when it appears in the exact or range list of qualifying
            // block rules.
            dicFunctions.Add(FirewallCheckRuleType.InboundBlock, () =>
            {
                FileLog.Instance.Debug("Firewall inbound block rule check...");
                foreach (var rule in checkPortRules)
                {
                    if (!checkInboundBlock(rule, portList, portRangeList))
                    {
                        FileLog.Instance.Debug("Inbound rules block port: " + rule.Value);
                        retPorts.Add(rule.Value);
                        message = ResourceHelper.TranslateMessage("E_Fail_Windows_Firewall_In", rule.Value);
                        result = false;
                    }
                }
                return result;
            });

            dicFunctions.Add(FirewallCheckRuleType.OutboundAllow, () =>
            {
                FileLog.Instance.Debug("Firewall outbound allow rule check...");
                foreach (var rule in checkPortRules)
                {
                    if (!checkOutboundAllow(rule, portList, portRangeList))
                    {
                        FileLog.Instance.Debug("Outbound rules do not allow port: " + rule.Value);
                        retPorts.Add(rule.Value);
                        message = ResourceHelper.TranslateMessage("E_Fail_Windows_Firewall_Out", rule.Value);
                        result = false;
                    }
                }
                return result;
            });

            dicFunctions.Add(FirewallCheckRuleType.OutboundBlock, () =>
            {
                FileLog.Instance.Debug("Firewall outbound block rule check...");
                foreach (var rule in checkPortRules)
                {
                    if (!checkOutboundBlock(rule, portList, portRangeList))
                    {
                        FileLog.Instance.Debug("Outbound rules block port: " + rule.Value);
                        retPorts.Add(rule.Value);
                        message = ResourceHelper.TranslateMessage("E_Fail_Windows_Firewall_Out", rule.Value);
                        result = false;
                    }
                }
                return result;
            });
            // A type with no registered check clears the caller's message and fails.
            if (!dicFunctions.ContainsKey(type))
            {
                FileLog.Instance.Debug("Unknown firewall rules!");
                messageRef = "";
                return false;
            }
            var funcResult = dicFunctions[type].Invoke();
            // The caller's existing message survives when this check found no failure. When it did
            // fail, it is replaced by the text for the last failing port.
            if (message != "") {
                messageRef = message;
            }
            return funcResult;
        }

        /// <summary>
        /// Outbound entries pass here because this check only judges inbound ones. An inbound entry
        /// passes if its value is the any-port value, if the exact pair is in portList, or if the
        /// value falls in a range. List.Contains compares the pair's direction and string, so
        /// "0443" does not match "443". Ranges compare numerically, so (Inbound, "8080") passes
        /// against "8000-8100".
        /// </summary>
        private bool checkInboundAllow(KeyValuePair<Global.Constant.PortDirection, string> rule
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList)
        {
            if (rule.Key.Equals(Global.Constant.PortDirection.Inbound)
                && rule.Value.Equals(Variable.AnyPortNum))
            {
                return true;
            }
            else if (rule.Key.Equals(Global.Constant.PortDirection.Outbound)
                || portList.Contains(rule)
                || CheckRangePortsFormat(rule, ref portRangeList))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Outbound entries pass. An inbound entry passes only when its port is in neither the
        /// exact nor the range block list. A block rule that lists the any-port value matches only
        /// an expected entry with that same string.
        /// </summary>
        private bool checkInboundBlock(KeyValuePair<Global.Constant.PortDirection, string> rule
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList)
        {
            if (rule.Key.Equals(Global.Constant.PortDirection.Outbound)
                || (!portList.Contains(rule) && !CheckRangePortsFormat(rule, ref portRangeList))
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The mirror of checkInboundAllow for outbound entries: inbound entries pass, and an
        /// outbound entry passes on the any-port value, an exact pair match, or a numeric range
        /// hit.
        /// </summary>
        private bool checkOutboundAllow(KeyValuePair<Global.Constant.PortDirection, string> rule
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList)
        {
            if (rule.Key.Equals(Global.Constant.PortDirection.Outbound)
                && rule.Value.Equals(Variable.AnyPortNum))
            {
                return true;
            }
            else if (rule.Key.Equals(Global.Constant.PortDirection.Inbound)
                || portList.Contains(rule)
                || CheckRangePortsFormat(rule, ref portRangeList))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The mirror of checkInboundBlock: inbound entries pass, and an outbound entry fails when
        /// its port appears in the outbound block lists.
        /// </summary>
        private bool checkOutboundBlock(KeyValuePair<Global.Constant.PortDirection, string> rule
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portList
            , List<KeyValuePair<Global.Constant.PortDirection, string>> portRangeList)
        {
            if (rule.Key.Equals(Global.Constant.PortDirection.Inbound)
                || (!portList.Contains(rule) && !CheckRangePortsFormat(rule, ref portRangeList)))
            {
                return true;
            }
            return false;
        }

        public bool CheckPortOnFirewallRules(ref string[] checkRules, ref List<string> portList, ref string message)
        {
            return true;
        }
        #endregion Windows firewall methods
    }
}
