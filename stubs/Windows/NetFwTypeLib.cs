// Stand-in for Windows: the interop assembly of Windows Firewall's type library
// (Interop.NetFwTypeLib: the COM objects HNetCfg.FwMgr and HNetCfg.FwPolicy2), with the
// interfaces, members and enums the firewall code uses. COM activation by ProgID or CLSID finds
// nothing on Linux; ComClasses gives the stand-in classes for those ProgIDs and CLSIDs instead.
// Everything is read from "firewall" in machine.json:
//   { "profile": "Domain" | "Standard", "enabled": true, "exceptionsNotAllowed", "notificationsDisabled",
//     "remoteAdmin", "icmp": { "AllowInboundEchoRequest": true, ... },
//     "openPorts": [{ "name", "port", "protocol", "ipVersion", "enabled", "remoteAddresses" }],
//     "services": [{ "name", "enabled", "scope", "openPorts": [...] }],
//     "authorizedApplications": [{ "name", "processImageFileName", "enabled", "remoteAddresses" }],
//     "rules": [{ "name", "direction": "In" | "Out", "action": "Allow" | "Block", "enabled",
//                 "protocol": 6 | 17 | 256, "localPorts", "remotePorts", "localAddresses",
//                 "remoteAddresses", "profiles", "applicationName" }] }
// A missing flag is false ("enabled" true), a missing port or address "*", protocol 256 (any),
// profiles 2147483647 (all).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using WindowsStandIn;

namespace Interop.NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE_ { NET_FW_PROFILE_DOMAIN = 0, NET_FW_PROFILE_STANDARD = 1, NET_FW_PROFILE_CURRENT = 2, NET_FW_PROFILE_TYPE_MAX = 3 }

    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6, NET_FW_IP_PROTOCOL_UDP = 17, NET_FW_IP_PROTOCOL_ANY = 256 }

    public enum NET_FW_IP_VERSION_ { NET_FW_IP_VERSION_V4 = 0, NET_FW_IP_VERSION_V6 = 1, NET_FW_IP_VERSION_ANY = 2, NET_FW_IP_VERSION_MAX = 3 }

    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL = 0, NET_FW_SCOPE_LOCAL_SUBNET = 1, NET_FW_SCOPE_CUSTOM = 2, NET_FW_SCOPE_TYPE_MAX = 3 }

    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT = 2, NET_FW_RULE_DIR_MAX = 3 }

    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1, NET_FW_ACTION_MAX = 2 }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
        NET_FW_PROFILE_TYPE_ CurrentProfileType { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    /// <summary>
    /// Every property in these interfaces is get-only in this stub, so nothing can be changed
    /// through them; in the real type library most profile, port, service, application and rule
    /// properties, such as FirewallEnabled, Enabled and Name, can also be set.
    /// </summary>
    public interface INetFwProfile
    {
        NET_FW_PROFILE_TYPE_ Type { get; }
        bool FirewallEnabled { get; }
        bool ExceptionsNotAllowed { get; }
        bool NotificationsDisabled { get; }
        INetFwRemoteAdminSettings RemoteAdminSettings { get; }
        INetFwIcmpSettings IcmpSettings { get; }
        INetFwOpenPorts GloballyOpenPorts { get; }
        INetFwServices Services { get; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    public interface INetFwRemoteAdminSettings
    {
        bool Enabled { get; }
    }

    public interface INetFwIcmpSettings
    {
        bool AllowInboundEchoRequest { get; }
        bool AllowInboundMaskRequest { get; }
        bool AllowInboundRouterRequest { get; }
        bool AllowInboundTimestampRequest { get; }
        bool AllowOutboundDestinationUnreachable { get; }
        bool AllowOutboundPacketTooBig { get; }
        bool AllowOutboundParameterProblem { get; }
        bool AllowOutboundSourceQuench { get; }
        bool AllowOutboundTimeExceeded { get; }
        bool AllowRedirect { get; }
    }

    /// <summary>
    /// Only Count and enumeration are declared here; the real collections of ports, services,
    /// applications and rules also have Item lookups, and all but the services collection also have
    /// Add and Remove.
    /// </summary>
    public interface INetFwOpenPorts : IEnumerable { int Count { get; } }

    public interface INetFwServices : IEnumerable { int Count { get; } }

    public interface INetFwAuthorizedApplications : IEnumerable { int Count { get; } }

    public interface INetFwRules : IEnumerable { int Count { get; } }

    public interface INetFwOpenPort
    {
        string Name { get; }
        int Port { get; }
        NET_FW_IP_PROTOCOL_ Protocol { get; }
        NET_FW_IP_VERSION_ IpVersion { get; }
        bool Enabled { get; }
        string RemoteAddresses { get; }
    }

    public interface INetFwService
    {
        string Name { get; }
        bool Enabled { get; }
        NET_FW_SCOPE_ Scope { get; }
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; }
        bool Enabled { get; }
        string RemoteAddresses { get; }
        string ProcessImageFileName { get; }
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    public interface INetFwRule
    {
        string Name { get; }
        bool Enabled { get; }
        NET_FW_RULE_DIRECTION_ Direction { get; }
        NET_FW_ACTION_ Action { get; }
        int Profiles { get; }
        string LocalAddresses { get; }
        string RemoteAddresses { get; }
        string LocalPorts { get; }
        string RemotePorts { get; }
        int Protocol { get; }
        string ApplicationName { get; }
    }

    /// <summary>The COM class registry: the stand-in class of a firewall ProgID or CLSID, else null.</summary>
    public static class ComClasses
    {
        /// <summary>
        /// throwOnError is ignored: an unknown ProgID gives null here even when it is true, unlike
        /// Type.GetTypeFromProgID, which then throws.
        /// </summary>
        public static Type GetTypeFromProgID(string progID, bool throwOnError = false)
        {
            switch (progID)
            {
                case "HNetCfg.FwMgr": return typeof(NetFwMgr);
                case "HNetCfg.FwPolicy2": return typeof(NetFwPolicy2);
            }
            return null;
        }

        public static Type GetTypeFromCLSID(Guid clsid)
        {
            return clsid == new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}") ? typeof(NetFwMgr) : null;
        }
    }

    /// <summary>An object of the firewall read from one JSON object of machine.json.</summary>
    public class FwObject
    {
        protected readonly JsonObject json;

        internal FwObject(JsonObject json)
        {
            this.json = json ?? new JsonObject();
        }

        protected string Text(string name, string fallback) => json[name]?.ToString() ?? fallback;

        protected bool Flag(string name, bool fallback = false) => json[name] is JsonValue value && value.TryGetValue(out bool flag) ? flag : fallback;

        protected int Number(string name, int fallback) => json[name] is JsonValue value && value.TryGetValue(out int number) ? number : fallback;

        protected FwList Items(string name, Func<JsonObject, object> make)
        {
            return new FwList((json[name] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(make).ToList());
        }

        public bool Enabled => Flag("enabled", true);

        public string Name => Text("name", "");

        public string RemoteAddresses => Text("remoteAddresses", "*");
    }

    public class FwList : INetFwOpenPorts, INetFwServices, INetFwAuthorizedApplications, INetFwRules
    {
        private readonly List<object> items;

        internal FwList(List<object> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>HNetCfg.FwMgr: the current profile with its legacy settings.</summary>
    public class NetFwMgr : FwObject, INetFwMgr, INetFwPolicy, INetFwProfile, INetFwRemoteAdminSettings, INetFwIcmpSettings
    {
        public NetFwMgr() : base(Machine.Json["firewall"] as JsonObject)
        {
        }

        public INetFwPolicy LocalPolicy => this;

        public INetFwProfile CurrentProfile => this;

        public NET_FW_PROFILE_TYPE_ CurrentProfileType => Text("profile", "Domain").Equals("Standard", StringComparison.OrdinalIgnoreCase)
            ? NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD : NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN;

        public NET_FW_PROFILE_TYPE_ Type => CurrentProfileType;

        public bool FirewallEnabled => Enabled;

        public bool ExceptionsNotAllowed => Flag("exceptionsNotAllowed");

        public bool NotificationsDisabled => Flag("notificationsDisabled");

        public INetFwRemoteAdminSettings RemoteAdminSettings => this;

        bool INetFwRemoteAdminSettings.Enabled => Flag("remoteAdmin");

        public INetFwIcmpSettings IcmpSettings => this;

        private bool Icmp(string name) => json["icmp"] is JsonObject icmp && icmp[name] is JsonValue value && value.TryGetValue(out bool flag) && flag;

        public bool AllowInboundEchoRequest => Icmp(nameof(AllowInboundEchoRequest));
        public bool AllowInboundMaskRequest => Icmp(nameof(AllowInboundMaskRequest));
        public bool AllowInboundRouterRequest => Icmp(nameof(AllowInboundRouterRequest));
        public bool AllowInboundTimestampRequest => Icmp(nameof(AllowInboundTimestampRequest));
        public bool AllowOutboundDestinationUnreachable => Icmp(nameof(AllowOutboundDestinationUnreachable));
        public bool AllowOutboundPacketTooBig => Icmp(nameof(AllowOutboundPacketTooBig));
        public bool AllowOutboundParameterProblem => Icmp(nameof(AllowOutboundParameterProblem));
        public bool AllowOutboundSourceQuench => Icmp(nameof(AllowOutboundSourceQuench));
        public bool AllowOutboundTimeExceeded => Icmp(nameof(AllowOutboundTimeExceeded));
        public bool AllowRedirect => Icmp(nameof(AllowRedirect));

        public INetFwOpenPorts GloballyOpenPorts => Items("openPorts", port => new OpenPort(port));

        public INetFwServices Services => Items("services", service => new Service(service));

        public INetFwAuthorizedApplications AuthorizedApplications => Items("authorizedApplications", application => new AuthorizedApplication(application));
    }

    public class OpenPort : FwObject, INetFwOpenPort
    {
        internal OpenPort(JsonObject json) : base(json) { }

        public int Port => Number("port", 0);

        public NET_FW_IP_PROTOCOL_ Protocol => (NET_FW_IP_PROTOCOL_)Number("protocol", 6);

        public NET_FW_IP_VERSION_ IpVersion => (NET_FW_IP_VERSION_)Number("ipVersion", 2);
    }

    public class Service : FwObject, INetFwService
    {
        internal Service(JsonObject json) : base(json) { }

        public NET_FW_SCOPE_ Scope => (NET_FW_SCOPE_)Number("scope", 0);

        public INetFwOpenPorts GloballyOpenPorts => Items("openPorts", port => new OpenPort(port));
    }

    public class AuthorizedApplication : FwObject, INetFwAuthorizedApplication
    {
        internal AuthorizedApplication(JsonObject json) : base(json) { }

        public string ProcessImageFileName => Text("processImageFileName", "");
    }

    /// <summary>HNetCfg.FwPolicy2: the firewall rules.</summary>
    public class NetFwPolicy2 : FwObject, INetFwPolicy2
    {
        public NetFwPolicy2() : base(Machine.Json["firewall"] as JsonObject)
        {
        }

        public INetFwRules Rules => Items("rules", rule => new Rule(rule));
    }

    public class Rule : FwObject, INetFwRule
    {
        internal Rule(JsonObject json) : base(json) { }

        public NET_FW_RULE_DIRECTION_ Direction => Text("direction", "In").Equals("Out", StringComparison.OrdinalIgnoreCase)
            ? NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT : NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;

        public NET_FW_ACTION_ Action => Text("action", "Allow").Equals("Block", StringComparison.OrdinalIgnoreCase)
            ? NET_FW_ACTION_.NET_FW_ACTION_BLOCK : NET_FW_ACTION_.NET_FW_ACTION_ALLOW;

        public int Profiles => Number("profiles", int.MaxValue);

        public string LocalAddresses => Text("localAddresses", "*");

        public string LocalPorts => Text("localPorts", "*");

        public string RemotePorts => Text("remotePorts", "*");

        public int Protocol => Number("protocol", 256);

        public string ApplicationName => Text("applicationName", null);
    }
}
