/*
 * Classifies the Remote Desktop Services licensing state of the local Windows machine into an
 * RDSLicenseStatus. The public constructor binds a WMI Win32_TerminalServiceSetting object for the
 * local host and reads the OS ProductType; the internal constructor takes those pieces ready-made
 * through IManagementObject and IRegistry. CheckRDSLicensingStatus reads AllowTSConnections and
 * LicensingType, then queries license servers and their connectivity for per-user or per-device
 * licensing on non-workstations. When the result is Unknown or not configured, it falls back to
 * CheckGracePeriod, which combines the WMI day count with a registry value. Failed WMI list and
 * grace-period calls throw MethodFailure instead of returning a status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Obrotro.Fma.Sdk.Registry;

namespace VDAAssistant.Backend.RDS_CAL
{
    public class QueryWMILicenseData : IDisposable
    {
        /// <summary>
        /// Shared logger instance used by every method here.
        /// </summary>
        private static readonly LogFile.FileLog Log = LogFile.FileLog.Instance;

        /// <summary>
        /// wmiTSObject carries all WMI reads and method calls; registry is used only by
        /// CheckGracePeriod and is released by Dispose.
        /// </summary>
        private IManagementObject wmiTSObject;
        private IRegistry registry;

        /// <summary>
        /// Product type of the local Windows installation.
        /// </summary>
        public WindowsProductType WindowsType { get; protected set; }

        /// <summary>
        /// Takes the product type, WMI wrapper and registry directly, so no WMI query or DNS lookup
        /// happens here. A registry passed in is still disposed by Dispose if it implements
        /// IDisposable.
        /// </summary>
        internal QueryWMILicenseData(WindowsProductType windowsType, IManagementObject wmi, IRegistry inRegistry)
        {
            wmiTSObject = wmi;
            registry = inRegistry;
            WindowsType = windowsType;
        }

        /// <summary>
        /// Resolves the local host name through DNS and embeds it in the WMI object path. For
        /// example, host vda01 gives
        /// \\.\root\cimv2\TerminalServices:Win32_TerminalServiceSetting.ServerName="vda01". A DNS
        /// failure throws SocketException.
        /// </summary>
        public QueryWMILicenseData()
        {
            registry = new Win32Registry();
            var serverName = System.Net.Dns.GetHostEntry("LocalHost").HostName;
            var wmiPath = @"\\.\root\cimv2\TerminalServices:Win32_TerminalServiceSetting.ServerName=""" + serverName + @"""";
            wmiTSObject = new WmiObject(wmiPath);
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            using ManagementObjectCollection systems = searcher.Get();
            // Single throws InvalidOperationException unless the query returns exactly one
            // operating system instance. The using declarations dispose the searcher, collection
            // and object when the constructor ends.
            using var win32OperatingSystem = systems.OfType<ManagementObject>().Single();
            // ProductType is parsed from its text form. A value outside 1 to 3 becomes an unnamed
            // enum value, which later tests treat like a server because they only compare against
            // Workstation.
            WindowsType = (WindowsProductType)int.Parse(win32OperatingSystem.GetPropertyValue("ProductType").ToString());
        }

        /// <summary>
        /// The function determines the status of the licensing mode for a Desktop
        /// </summary>
        /// <returns>A value indicating if the client has any licensing issues that need to be addressed</returns>
        public RDSLicenseStatus CheckRDSLicensingStatus()
        {
            Log.DebugFormat("CheckRDSLicensingStatus: Entry");

            // Check if we are allowing new connections at all
            if (wmiTSObject.GetTSSettingValue("AllowTSConnections") == 0)
            {
                // Returned before any other query, so neither license servers nor the grace period
                // are examined when connections are off.
                return RDSLicenseStatus.NoNewRDSConnectionsAllowed;
            }

            RDSLicenseStatus returnResult;
            // Check Settings
            var licenseSetting = wmiTSObject.GetTSSettingValue("LicensingType");
            // LicensingType values follow LicensingTypes. A value with no case, such as 3, reaches
            // default and yields Unknown, which on a non-workstation then triggers the
            // grace-period check.
            switch (licenseSetting)
            {
                case (int)LicensingTypes.PersonalTerminalServer:
                    returnResult = RDSLicenseStatus.WarningPersonalTerminalServer;
                    break;
                case (int)LicensingTypes.RemoteDesktopForAdministration:
                    returnResult = RDSLicenseStatus.WarningRemoteDesktopForAdministration;
                    break;
                // Per-user and per-device share one path. A workstation is reported like
                // administration mode, while other product types go on to the license server list
                // and connectivity check.
                case (int)LicensingTypes.PerUser:
                case (int)LicensingTypes.PerDevice:
                    if (WindowsType == WindowsProductType.Workstation)
                    {
                        Log.DebugFormat("Found Workstation OS with LicensingType: {0}", licenseSetting);
                        returnResult = RDSLicenseStatus.WarningRemoteDesktopForAdministration;
                    }
                    else
                    {
                        // Throws MethodFailure if the WMI call fails; nothing here catches it, so
                        // it propagates out of CheckRDSLicensingStatus.
                        var licenseServerNames = GetRDSLicenseServers();

                        if (licenseServerNames.Length == 0)
                        {
                            returnResult = RDSLicenseStatus.ErrorPerDeviceNoLicenseServer;
                        }
                        else
                        {
                            int badLicenseServerConnections;
                            // Only the best state across all servers counts: ConnectableAndValid
                            // from any one server gives Ok, even if others failed. Every other
                            // outcome becomes Unknown and so leads on to the grace-period check.
                            var licenseServersValidity = CheckServerConnectivity(licenseServerNames,
                                out badLicenseServerConnections);

                            if (licenseServersValidity == LSConnectivityResult.ConnectableAndValid)
                            {
                                returnResult = RDSLicenseStatus.Ok;
                            }
                            else
                            {
                                // Unable to determine validity of one or more license servers
                                Log.InfoFormat(
                                    "CheckRDSLicensingStatus: Unable to determine licensing health, IsLicenseServerContactable failed: {0}",
                                    licenseServersValidity);
                                returnResult = RDSLicenseStatus.Unknown;
                            }
                        }
                    }
                    break;
                case (int)LicensingTypes.NotConfigured:
                    returnResult = RDSLicenseStatus.WarningLicensingTypeNotConfigured;
                    break;
                default:
                    Log.InfoFormat("CheckRDSLicensingStatus: Unknown LicensingType: {0}", licenseSetting);
                    returnResult = RDSLicenseStatus.Unknown;
                    break;
            }

            // Grace-period results override only Unknown and not-configured outcomes, and only on
            // non-workstations; an Ok from CheckGracePeriod leaves the earlier result in place.
            // For example, LicensingType 5 with 30 days left returns WarningInGracePeriod instead
            // of WarningLicensingTypeNotConfigured.
            if (WindowsType != WindowsProductType.Workstation)
            {
                if (returnResult == RDSLicenseStatus.Unknown || returnResult == RDSLicenseStatus.WarningLicensingTypeNotConfigured)
                {
                    RDSLicenseStatus gracePeriodStatus = CheckGracePeriod();
                    if (gracePeriodStatus != RDSLicenseStatus.Ok)
                    {
                        // Do not clear the final status, as other failure reasons may have been determined already
                        return gracePeriodStatus;
                    }
                }
            }
            return returnResult;
        }

        /// <summary>
        /// Any positive day count means still in grace. Otherwise the LicensingGracePeriodEnded
        /// registry value decides, with a missing key or value read as -1. The error comes back
        /// only when days left is exactly 0 and that value is not 0. So 0 days with a missing value
        /// gives ErrorOutOfGracePeriod, 0 days with value 0 gives Ok, and a negative day count
        /// gives Ok.
        /// </summary>
        private RDSLicenseStatus CheckGracePeriod()
        {
            var gracePeriodDaysLeft = GetRDSLicenseGracePeriod();
            Log.DebugFormat("CheckRDSLicensingStatus: GracePeriod: {0}", gracePeriodDaysLeft);
            if (gracePeriodDaysLeft > 0)
            {
                return RDSLicenseStatus.WarningInGracePeriod;
            }

            const string keyPath = @"SYSTEM\CurrentControlSet\Services\TermService\Parameters";
            const string valueName = "LicensingGracePeriodEnded";
            int licenseGracePeriodEnded = -1;
            // Opened read-only; the using block disposes the key even when the cast below throws.
            using (var key = registry.LocalMachine.OpenSubkey(keyPath, false))
            {
                if (key != null)
                {
                    var value = key.GetValue(valueName);
                    // (int)value unboxes, so a value stored as anything other than a boxed 32-bit
                    // integer throws InvalidCastException.
                    licenseGracePeriodEnded = value == null ? -1 : (int)value;
                    Log.DebugFormat("CheckRDSLicensingStatus: licenseGracePeriodEnded: {0}", licenseGracePeriodEnded);
                }
            }
            if (licenseGracePeriodEnded != 0 && gracePeriodDaysLeft == 0)
            {
                return RDSLicenseStatus.ErrorOutOfGracePeriod;
            }
            return RDSLicenseStatus.Ok;
        }


        /// <summary>
        /// This method is used to retrieve the RDS license servers.
        /// </summary>
        /// <returns>List of License Server Machines</returns>
        private string[] GetRDSLicenseServers()
        {
            Log.DebugFormat("GetRDSLicenseServers: Entry");

            // Calls GetSpecifiedLicenseServerList with no input parameters. ReturnValue 0 means
            // success; any other value, or non-numeric text, throws MethodFailure carrying that
            // text.
            var wmiOutParams = wmiTSObject.InvokeMethod("GetSpecifiedLicenseServerList", null);
            int retValue;
            string returnValue = wmiOutParams.GetPropertyValue("ReturnValue").ToString();
            if (int.TryParse(returnValue, out retValue) && retValue == 0)
            {
                // WMI gives null rather than an empty list when no license server is configured.
                return (string[])wmiOutParams.GetPropertyValue("SpecifiedLSList") ?? new string[0];
            }

            Log.InfoFormat("GetRDSLicenseGracePeriod: Getting GetSpecifiedLicenseServerList failed: returnValue is {0}", returnValue);
            throw new MethodFailure("GetSpecifiedLicenseServerList", returnValue);
        }

        /// <summary>
        /// This method is used to get GracePeriodDays.
        /// </summary>
        /// <returns>Number of days left for RDS license server grace.</returns>
        public int GetRDSLicenseGracePeriod()
        {
            Log.DebugFormat("GetRDSLicenseGracePeriod: Entry");
            var wmiOutParams = wmiTSObject.InvokeMethod("GetGracePeriodDays", null);
            int retValue;
            string returnValue = wmiOutParams.GetPropertyValue("ReturnValue").ToString();
            if (int.TryParse(returnValue, out retValue) && retValue == 0)
            {
                // DaysLeft is parsed with int.Parse, so a missing or non-numeric value throws
                // rather than returning a count.
                return int.Parse(wmiOutParams.GetPropertyValue("DaysLeft").ToString());
            }

            Log.InfoFormat("GetRDSLicenseGracePeriod: Getting GetGracePeriodDays failed: returnValue is {0}", returnValue);
            throw new MethodFailure("GetGracePeriodDays", returnValue);
        }

        /// <summary>
        /// This method determines whether the Remote Desktop license servers can be contacted or not.
        /// </summary>
        /// <returns></returns>
        internal LSConnectivityResult CheckServerConnectivity(IEnumerable<string> LicenseServerNames,
            out int badLicenseServerConnections)
        {
            // Every server starts counted as bad and leaves the count only on ConnectableAndValid.
            // One input-parameter object is fetched once and reused, with ServerName overwritten
            // for each server. With an empty list the loop does nothing, giving
            // UnknownConnectivity and a count of 0. LicenseServerNames is enumerated twice, once
            // by Count and once by foreach.
            badLicenseServerConnections = LicenseServerNames.Count();
            var validity = LSConnectivityResult.UnknownConnectivity;
            var wmiInParams = wmiTSObject.GetMethodParameters("GetTStoLSConnectivityStatus");

            foreach (var licenseServerName in LicenseServerNames)
            {
                Log.DebugFormat("IsLicenseServerContactable: LicenseServerStatus: {0}", licenseServerName);

                wmiInParams["ServerName"] = licenseServerName;
                var wmiOutParamsLS = wmiTSObject.InvokeMethod(
                    "GetTStoLSConnectivityStatus", wmiInParams);

                int retValue;

                // A failed call or unparsable status is logged and skipped, leaving the aggregate
                // unchanged.
                if (!int.TryParse(wmiOutParamsLS.GetPropertyValue("ReturnValue").ToString(), out retValue) ||
                    retValue != 0)
                {
                    Log.ErrorFormat("IsLicenseServerContactable: Getting value for License Server connectivity failed");
                }
                else
                {
                    int licenseServerStatusCode;
                    if (
                        !int.TryParse(
                            wmiOutParamsLS.GetPropertyValue("TStoLSConnectivityStatus").ToString(),
                            out licenseServerStatusCode))
                    {
                        Log.ErrorFormat(
                            "IsLicenseServerContactable: Getting value for License Server connectivity failed");
                    }
                    else
                    {
                        LSConnectivityResult lsValidity;
                        // Status codes map onto the smaller result scale. Codes 3, 5 and 10 all
                        // become ConnectableFeatureNotSupported, and codes with no case (1, 2, 4,
                        // 7, 9 and any other) become ConnectableUnknownValidity.
                        switch (licenseServerStatusCode)
                        {
                            case (int)LSConnectivityStatus.ConnectableAndValid:
                                --badLicenseServerConnections;
                                lsValidity = LSConnectivityResult.ConnectableAndValid;
                                break;
                            case (int)LSConnectivityStatus.UnknownConnectivity:
                                lsValidity = LSConnectivityResult.UnknownConnectivity;
                                break;
                            case (int)LSConnectivityStatus.NotConnectable:
                                lsValidity = LSConnectivityResult.NotConnectable;
                                break;
                            case (int)LSConnectivityStatus.ConnectableAccessDenied:
                                lsValidity = LSConnectivityResult.ConnectableAccessDenied;
                                break;
                            case (int)LSConnectivityStatus.ConnectableNotInTSGroup:
                            case (int)LSConnectivityStatus.ConnectableBetaRTMMismatch:
                            case (int)LSConnectivityStatus.ConnectableFeatureNotSupported:
                                lsValidity = LSConnectivityResult.ConnectableFeatureNotSupported;
                                break;
                            default:
                                lsValidity = LSConnectivityResult.ConnectableUnknownValidity;
                                break;
                        }
                        // Because LSConnectivityResult runs from worst to best, this keeps the
                        // best state seen. For example, servers reporting 6 then 11 move the
                        // result to NotConnectable, then ConnectableAndValid, with the bad count
                        // going from 2 to 1.
                        if (validity < lsValidity)
                        {
                            validity = lsValidity;
                        }
                    }
                }
            }

            return validity;
        }

        /// <summary>
        /// Standard dispose pattern; no finalizer is declared here, so SuppressFinalize matters
        /// only for a derived class that adds one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The field is cleared before disposing, so a second Dispose finds null and does
                // nothing; the WMI object is not touched.
                var disposableRegistry = registry as IDisposable;
                registry = null;
                if (disposableRegistry != null)
                {
                    disposableRegistry.Dispose();
                }
            }
        }

        /// <summary>
        /// Adapts a live ManagementObject to IManagementObject; the internal constructor lets
        /// another implementation take its place.
        /// </summary>
        private class WmiObject : IManagementObject
        {
            private ManagementObject real;

            public WmiObject(string path)
            {
                real = new ManagementObject(path);
            }

            /// <summary>
            /// Reads a property and parses its text with int.Parse. A null property value throws
            /// NullReferenceException, and non-numeric text throws FormatException.
            /// </summary>
            public int GetTSSettingValue(string value)
            {
                return int.Parse(real.GetPropertyValue(value).ToString());
            }

            public ManagementBaseObject GetMethodParameters(string method)
            {
                return real.GetMethodParameters(method);
            }

            /// <summary>
            /// Passes null method options, so WMI's default invocation options apply.
            /// </summary>
            public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject inParams)
            {
                return real.InvokeMethod(method, inParams, null);
            }
        }


        /// <summary>
        /// The message names the method and the raw return text, e.g. "WMI GetGracePeriodDays
        /// Failed: Return value was 5".
        /// </summary>
        public class MethodFailure : Exception
        {
            public MethodFailure(string methodName, string returnValue)
                : base("WMI " + methodName + " Failed: Return value was " + returnValue)
            { }
        }

        /// <summary>
        /// Narrow seam over the three WMI operations the class uses, so the licensing logic can run
        /// against any implementation.
        /// </summary>
        internal interface IManagementObject
        {
            int GetTSSettingValue(string value);
            ManagementBaseObject GetMethodParameters(string method);
            ManagementBaseObject InvokeMethod(string method, ManagementBaseObject inParams);
        }

        /// <summary>
        /// Unlike LSConnectivityResult, these values are never compared by order here, so their
        /// sequence carries no meaning in this class.
        /// </summary>
        public enum RDSLicenseStatus
        {
            // External values, meaning is relevant to the overall Client
            Ok, Unknown, NoNewRDSConnectionsAllowed,
            WarningInGracePeriod, ErrorOutOfGracePeriod,
            WarningPersonalTerminalServer, WarningRemoteDesktopForAdministration, WarningLicensingTypeNotConfigured,
            ErrorPerDeviceNoLicenseServer
        }

        /// <summary>
        /// Operating Systems have specific ProductTyple values; i.e. Win7 is 1 for 'Workstation'
        /// </summary>
        public enum WindowsProductType
        {
            /// <summary>
            /// Workstation version of Operating System
            /// </summary>
            Workstation = 1,/*VER_NT_WORKSTATION*/
            /// <summary>
            /// Domain Controller version of Windows
            /// </summary>
            DomainController = 2,/*VER_NT_DOMAIN_CONTROLLER*/
            /// <summary>
            /// Server version of Windows
            /// </summary>
            Server = 3,/*VER_NT_SERVER*/
        }

        /// <summary>
        /// Valid overall connectivity state for an entire Remote Desktop License Server List.
        /// </summary>
        internal enum LSConnectivityResult
        {
            // Order of enum values is from worst overall state to best overall state
            UnknownConnectivity,
            /// <summary>
            /// CheckServerConnectivity compares these with &lt;, so reordering them changes which
            /// server state wins.
            /// </summary>
            NotConnectable, ConnectableUnknownValidity,
            ConnectableAccessDenied, ConnectableFeatureNotSupported,
            ConnectableAndValid
        }

        /// <summary>
        /// Matched against the raw LicensingType integer; 3 has no member and falls to the default
        /// branch.
        /// </summary>
        internal enum LicensingTypes
        {
            PersonalTerminalServer = 0,
            RemoteDesktopForAdministration = 1,
            PerDevice = 2,
            PerUser = 4,
            NotConfigured = 5
        }

        protected enum LicenseStatus
        {
            Unknown = 0,
            OK = 1,
            InGracePeriod = 2,
            Expired = 3
        }

        /// <summary>
        /// Numbers match the WMI TStoLSConnectivityStatus codes that CheckServerConnectivity
        /// parses; only some members have a case there.
        /// </summary>
        internal enum LSConnectivityStatus
        {
            UnknownConnectivity = 0,
            ConnectableValidTo2008R2 = 1, // TERMSERV_LS_CONNECTABLE_VALID_TO_2008R2,
            ConnectableValidTo2008 = 2, // TERMSERV_LS_CONNECTABLE_VALID_TO_2008,
            ConnectableBetaRTMMismatch = 3, // TERMSERV_LS_CONNECTABLE_BETA_RTM_MISMATCH,
            ConnectableLowerVersion = 4, // TERMSERV_LS_CONNECTABLE_LOWER_VERSION,
            ConnectableNotInTSGroup = 5, // TERMSERV_LS_CONNECTABLE_NOT_IN_TS_GROUP,
            NotConnectable = 6, // TERMSERV_LS_NOT_CONNECTABLE,
            ConnectableUnknownValidity = 7, // TERMSERV_LS_CONNECTABLE_UNKNOWN,
            ConnectableAccessDenied = 8, // TERMSERV_LS_CONNECTABLE_ACCESS_DENIED,
            ConnectableValidFor2008R2VDI = 9, //TERMSERV_LS_CONNECTABLE_VALID_FOR_2008R2_VDI
            ConnectableFeatureNotSupported = 10, // TERMSERV_LS_CONNECTABLE_FEATURE_NOT_SUPPORTED,
            ConnectableAndValid = 11, // TERMSERV_LS_CONNECTABLE_AND_VALID
        }
    }
}
