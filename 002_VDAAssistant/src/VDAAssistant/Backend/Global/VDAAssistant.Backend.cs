/*
 * Holds the backend's shared configuration in two static classes. Constant supplies fixed inputs:
 * registry paths, version thresholds, port and connection-state strings, service names with their
 * display and executable names, installer upgrade codes and check titles. Variable is mutable
 * process-wide state that any backend code can read or overwrite. It carries detected platform
 * facts, firewall ports, remote-check credentials, log paths and check switches, plus a nested
 * LiveSessionCheckParameters class for session-check inputs. Its static constructor fills Os and
 * calls the SystemInfoHelper platform and OS-type routines before the first member of Variable is
 * used. UploadCISEnabled goes through XMLHelper on every read and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.Global
{
    /// <summary>
    /// Only constants and static readonly values live here; the class is not declared static, but
    /// nothing in it depends on an instance.
    /// </summary>
    public class Constant
    {
        #region Constants for registry path

        /// <summary>
        /// These paths come in three forms: full hive names (HKEY_LOCAL_MACHINE\...), the HKLM
        /// abbreviation in DotNetInstallPath, and hive-relative paths such as the architecture, SSL
        /// and ICA policy ones, which must be opened under a base key. Each must go to a registry
        /// API that accepts its form. ServicePath ends in a backslash, so a service name can be
        /// appended directly.
        /// </summary>
        public const string ServicePath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
        public const string X86VdaRootPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VirtualDesktopAgent";
        /// <summary>
        /// On 64-bit Windows, 32-bit programs see their SOFTWARE keys under Wow6432Node. The X64
        /// names therefore point at that redirected view, and the X86 names point at the native
        /// one.
        /// </summary>
        public const string X64VdaRootPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Obrotro\VirtualDesktopAgent";
        public const string X6432VdaArchitecturePath = @"Software\Wow6432Node\Microsoft\DevDiv\vc\Servicing";
        public const string X86VdaArchitecturePath = @"Software\Microsoft\DevDiv\vc\Servicing";
        /// <summary>
        /// Two fixed INI file locations, a legacy name and a current one, both at the root of drive
        /// C.
        /// </summary>
        public const string LegacyPersonalityIniFileSpec = @"c:\personality.ini";
        public const string PersonalityIniFileSpec = @"c:\MCSPersonality.ini";
        public const string ListOfDdcsMember = "ListOfDDCs";
        public const string VdaDataSection = "VdaData";
        public const string X86VdaPolicyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\VirtualDesktopAgent";
        public const string X64VdaPolicyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Policies\Obrotro\VirtualDesktopAgent";
        public const string DotNetInstallPath = @"HKLM\Software\Microsoft\NET Framework Setup\NDP";
        public const string VDATimePath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters";
        public const string VDASSLRootPath = @"system\CurrentControlSet\Control\Terminal Server\Wds\icawd";
        public const string VDAPolicyRootPath = @"SOFTWARE\Policies\Obrotro\ICAPolicies";
        public const string VDAAudioPolicyRootPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\MultimediaPolicies";

        #endregion Constants for registry path

        #region Constants for version number

        /// <summary>
        /// Compared as System.Version, these values order by major then minor. 1808.2 is greater
        /// than 7.6 because its major 1808 exceeds 7, and 1912.0 is greater than 1808.2, so the
        /// later numbering sorts after the 7.x numbering.
        /// </summary>
        public static readonly Version Vda76Version = new Version("7.6");
        public static readonly Version Vda71808Version = new Version("1808.2");
        public static readonly Version Vda71912Version = new Version("1912.0");
        /// <summary>
        /// Same figure as the major part of Vda71912Version, but held as a plain Int32 rather than
        /// a Version.
        /// </summary>
        public const Int32 CVAD_VDA_REMOVE_CTXFLASHSVC_START_VERSION = 1912;

        #endregion Constants for version number

        /// <summary>
        /// Both offsets are negative, so adding them to a time with AddMinutes or AddHours gives a
        /// point five minutes or eight hours earlier.
        /// </summary>
        public const int EventLogCheckMinutes = -5;
        public const int PVSEventLogCheckHours = -8;
        /// <summary>
        /// Also fixes the length of Variable.DDCAddresses, so changing it resizes that array.
        /// </summary>
        public const int MaxDDCAddressNumber = 10;
        public const int TotalUpmConfigChecks = 35;

        public const string ListeningStatus = "LISTENING";
        public const string EstablishedStatus = "ESTABLISHED";
        public enum PortDirection { Outbound, Inbound };
        public const string ServerOSService = "TermService";
        public const string ServerOSService_UDP = "svchost.exe";
        public const string DesktopOSService = "picaSvc2.exe";
        public const string AudioService = "CtxAudioService.exe";

        // License grade configuration
        public const string AppSettings = "appSettings";
        public const string AppSettingConfiguration = "configuration";
        public const string AppSettingAdd = "add";
        public const string AppSettingKey = "key";
        public const string AppSettingValue = "value";
        public static readonly string AppSettingUploadCISEnabled = "UploadToCIS";

        /// <summary>
        /// These are settable statics with defaults. UploadCISLogPath is built once, when Constant
        /// is first initialized, from the temp folder of the user running the process. GetTempPath
        /// ends with a separator, so plain concatenation yields a path such as
        /// ...\Temp\ObrotroHealthAssistant\LastCheck.log.
        /// </summary>
        public static string VersionServerURL { get; set; } = "https://updates.example/tmfs/HealthAssistantVersion.txt";
        public static string UploadCISLogPath { get; set; } = Path.GetTempPath() + "ObrotroHealthAssistant\\LastCheck.log";

        // Analytics tracking ID for the Health Assistant
        public const string TrackID = "YOUR_TRACKING_ID"; 
        // AppName for the Health Assistant analytic accout: ObrotroHealthAssistant
        public const string AppName = "ObrotroHealthAssistant";

        public const int TimeForICASessionCheck = 45000;
        /// <summary>
        /// Windows Installer upgrade codes, which identify a product family across its versions
        /// rather than one installed package.
        /// </summary>
        public const string ReceiverUpgradeCode = "{94F321B9-45B0-4125-970D-DE3D98CBCA1C}";
        public const string Vc2013MinimumRuntimeX86UpgradeCode = "{B59F5BF1-67C8-3802-8E59-2CE551A39FC5}";
        public const string Vc2013MinimumRuntimeX64UpgradeCode = "{20400CF0-DE7C-327E-9AE4-F0F38D9085F8}";
        public const string Vc2013AdditionalRuntimeX86UpgradeCode = "{936E696B-0C8D-3A48-98DF-344FEA4E1139}";
        public const string Vc2013AdditionalRuntimeX64UpgradeCode = "{3868550C-1532-316A-9EFF-8509A6E92F79}";
        public const string Vc2015MinimumRuntimeX86UpgradeCode = "{65E5BD06-6392-3027-8C26-853107D3CF1A}";
        public const string Vc2015MinimumRuntimeX64UpgradeCode = "{36F68A90-239C-34DF-B58C-64B30153CE35}";
        public const string Vc2017MinimumRuntimeX86UpgradeCode = "{65E5BD06-6392-3027-8C26-853107D3CF1A}";
        public const string Vc2017MinimumRuntimeX64UpgradeCode = "{36F68A90-239C-34DF-B58C-64B30153CE35}";
        public const string Vc2017AdditionalRuntimeX86UpgradeCode = "{C78B8E51-0C65-377E-85D1-282F689FE505}";
        public const string Vc2017AdditionalRuntimeX64UpgradeCode = "{9B0BAA88-E15F-3A1F-ACC0-B206E9DDF71C}";

        // check value
        public static readonly List<string> needCheckedSessionLaunchWorkStationServices = new List<string>() { "PorticaService", "Obrotro Encryption Service", "cpsvc" };
        /// <summary>
        /// The server list is the workstation list without PorticaService, and optional list 2 is
        /// list 1 without PvsVmAgent. readonly only fixes the reference, so code elsewhere can
        /// still add or remove entries.
        /// </summary>
        public static readonly List<string> needCheckedSessionLaunchServerServices = new List<string>() { "Obrotro Encryption Service", "cpsvc" };
        public static readonly List<string> optionalCheckedSessionLaunchServices1 = new List<string>() { "CtxFlashSvc", "ObrotroCseEngine", "PvsVmAgent" };
        public static readonly List<string> optionalCheckedSessionLaunchServices2 = new List<string>() { "CtxFlashSvc", "ObrotroCseEngine" };
        /// <summary>
        /// Each of the seven service names across these lists is a key in both ServiceDisplayNames
        /// and ServiceExeNames below. Keys compare case-sensitively, so a new list entry needs an
        /// exactly matching key in both, or an indexer lookup throws KeyNotFoundException.
        /// </summary>
        public static readonly List<string> needCheckedVDAServices = new List<string>() { "BrokerAgent" };
        /// <summary>
        /// Event IDs kept as a list; Contains on it is a linear scan over the nine values.
        /// </summary>
        public static readonly List<int> PVSLicenseErrorId = new List<int>() { 1010, 6, 26, 28, 30, 32, 39, 40, 41 };

        // CEIP Non-CQL check service name
        public static readonly Dictionary<string, string> ServiceDisplayNames = new Dictionary<string, string>() { { "BrokerAgent", "Obrotro Desktop Service" }, { "Obrotro Encryption Service", "Obrotro Encryption Service" }, { "cpsvc", "Obrotro Print Manager Service" }, { "PorticaService", "Obrotro ICA Service" }, { "CtxFlashSvc", "Obrotro HDX MediaStream for Flash Service" }, { "ObrotroCseEngine", "Obrotro Group Policy Engine" }, { "PvsVmAgent", "Obrotro Pvs for VMs agent" } };
        // CEIP Non-CQL check service executable
        public static readonly Dictionary<string, string> ServiceExeNames = new Dictionary<string, string>() { { "BrokerAgent", "BrokerAgent.exe" }, { "Obrotro Encryption Service", "encsvc.exe" }, { "cpsvc", "CpSvc.exe" }, { "PorticaService", "picaSvc2.exe" }, { "CtxFlashSvc", "CtxSvcHost.exe" }, { "ObrotroCseEngine", "ObrotroCseEngine.exe" }, { "PvsVmAgent", "PvsVmAgent.exe" } };

        /// <summary>
        /// Titles are plain strings in a fixed order; readonly protects only the array reference,
        /// not its elements.
        /// </summary>
        public static readonly string[] UPMCheckStepTitles = new string[] { "Profile Management Installation Status", "Profile Management WinLogon Logon Hook", "Profile Management WinLogon Logoff Hook",
                "Profile Management Driver Status", "Check ServiceActive", "User Store Path", "Recommended Value Check: ProcessAdmins", "Check PSMidSessionWriteBack", "Check OfflineSupport",
                "Recommended Value Check: ProcessCookieFiles", "Check CEIPEnabled", "Recommended Value Check: OutlookSearchRoamingEnabled", "LoadRetries", "SyncExclusionListDir", "SpecialFileExclusionSetting",
                "SyncExclusionListFile", "LogonExclusionCheck", "Folder Redirection", "Profile Management log settings", "PathToLogFile", "Check DeleteCachedProfilesOnLogoff",
                "Check ProfileDeleteDelay", "Migrate Options", "Template Profile Path", "SpecialExclusionRegKeyCheck", "Check LastKnownGoodRegistry", "Check PSEnabled",
                "Check PSAlwaysCache", "Check PSAlwaysCacheSize", "StreamingExclusionList", "PSPendingLockTimeout", "Profile Quota", "8Dot3 Filename Support", "Installation Path Check",
                "Policy Source", "Policy Duplication", "Policy Content Validation" };
    }

    /// <summary>
    /// Static state shared by every caller in the process with no locking, so concurrent checks
    /// read and overwrite the same values.
    /// </summary>
    public static class Variable
    {
        // CheckRunningTime: 
        //              -1, it means check begin;
        //              [0, 30], indicate finished time;
        //              31, it means check cancel by user
        public static int CheckRunningTime { get; set; } = -1;

        public static int ReturnCode { get; set; } = 0;                // return 1,if error exists

        /// <summary>
        /// The result status of UPM configuration check results
        /// </summary>
        public static CommonInterface.CheckStatus UPMFinalResult { get; set; } = CommonInterface.CheckStatus.Unknown;

        public static string SComputerDomain { get; set; } = ""; //get computer domain

        public static bool BIsVDA { get; set; } = true; //isVDA

        public static bool SystemFlag { get; set; } = false;

        public static string VDARootPath { get; set; } = "";

        public static string VDAPolicyPath { get; set; } = "";

        public static string VDAInstallPath { get; set; } = "";

        public static string VDAStatePath { get; set; } = "";

        public static string VDAVersion { get; set; } = "";

        public static string BrokerAgentVersion { get; set; } = "";

        public static int PlatformNum { get; set; } = 0;

        /// <summary>
        /// Has no initializer; the static constructor assigns it, so it is filled before any code
        /// can read it.
        /// </summary>
        public static OperatingSystem Os { get; set; }

        public static bool BIsServerOs { get; set; } = false;

        public static bool BConFigFirewall { get; set; } = false;

        public static string Version { get; set; } = null;

        public static string Location { get; set; } = null;

        /// <summary>
        /// Typed as object, so a reader must know what was stored before casting it back.
        /// </summary>
        public static object Registered { get; set; } = null;

        public static string RegisteredDdcFqdn { get; set; } = null;

        public static string RegisteredTime { get; set; } = null;

        public static bool BFirewallRuleDisplay { get; set; } = true;


        //firewall port
        public static int WCFPort { get; set; } = 0;

        /// <summary>
        /// Port numbers are kept as strings here, while WCFPort above is an int defaulting to 0.
        /// </summary>
        public static string AgentPort { get; set; } = "80";

        public static string ICAPort { get; set; } = "1494";

        public static string XTEPort { get; set; } = "2598";

        public static string WebSockPort { get; set; } = "8008";

        public static string SSLPort { get; set; } = "443";

        /// <summary>
        /// Ten consecutive ports, 16500 through 16509, held as strings.
        /// </summary>
        public static List<string> AudioRTPPorts { get; set; } = new List<string> { "16500", "16501", "16502", "16503", "16504", "16505", "16506", "16507", "16508", "16509" };

        public static bool SSLEnabled { get; set; } = false;

        public static bool AudioRTPEnabled { get; set; } = false;

        public static bool SpyderEnabled { get; set; } = false;

        public static string AnyPortNum { get; set; } = "*";

        public static bool BIsFirewallDisabled { get; set; } = false;

        public static string SFirewallServicename { get; set; } = "";

        /// <summary>
        /// Fixed-length array of MaxDDCAddressNumber (10) slots, all null until filled, so readers
        /// must expect null entries.
        /// </summary>
        public static string[] DDCAddresses { get; set; } = new string[Global.Constant.MaxDDCAddressNumber];

        public static IDictionary<string, string> HostsFileEntries { get; set; } = new Dictionary<string, string>();

        public static bool RemoteCheckEnabled { get; set; } = true; //Remote check setting

        public static bool LocalCheckEnabled { get; set; } = false; //If Local check not enabled,local check result is not displayed

        public static bool StartCheckEnabled { get; set; } = false; //start check enabled

        public static string RemoteVDAName { get; set; } = ""; //remote VDA name

        public static string RemoteUserName { get; set; } = ""; //remote user

        public static string RemotePassword { get; set; } = ""; //remote password

        public static string InputPassword { get; set; } = ""; //remote password

        public static bool CheckButtonEnabled { get; set; } = false; //check enabled

        public static string adminShare { get; set; } = "";


        public static string CISLogUploadID { get; set; } = "";

        public static string CISDataPointUploadID { get; set; } = "";

        // Management Console related files
        public static List<string> fileList { get; set; } = new List<string>() { "ObrotroHealthAssistant.dll", "ObrotroHealthAssistant.dll.config", "ObrotroHealthAssistant.runtimeconfig.json", "log4net.dll", "VDAAssistant.Backend.dll", "log4net.config" };

        /// <summary>
        /// Both managers look up resources by base name in the assembly that contains this class. A
        /// wrong base name fails only at the first lookup, with MissingManifestResourceException.
        /// </summary>
        public static readonly ResourceManager ResourceManager = new ResourceManager("VDAAssistant.Backend.Properties.Resource", System.Reflection.Assembly.GetExecutingAssembly());

        public static readonly ResourceManager MessageResourceManager = new ResourceManager("VDAAssistant.Backend.Properties.MessageResource", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Static initializers run in textual order, so localLogFolderPath is set from this
        /// assembly's directory before log4NetPath combines it with log4net.config. Moving
        /// log4NetPath above it would make Path.Combine receive null and throw.
        /// </summary>
        public static string localLogFolderPath { get; set; } = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        public static string log4NetPath { get; set; } = Path.Combine(localLogFolderPath, "log4net.config");

        public static string logFolderName { get; set; } = "";

        public static string localLogPath { get; set; } = "";

        /// <summary>
        /// Backed by _checkBeginningTime, which holds default(DateTime), that is DateTime.MinValue,
        /// until something assigns it.
        /// </summary>
        public static DateTime CheckBeginningTime
        {
            get { return _checkBeginningTime; }
            set { _checkBeginningTime = value; }
        }

        //check upm result
        public static string UpmVersion { get; set; } = "";

        public static bool PVSCheckEnabled { get; set; } = false;

        public static bool UPMCheckEnabled { get; set; } = false;

        public static string UPMConfigCheckXmlPath { get; set; } = "";

        //true: 关闭设置,false:开启(不适用于需要用修改CEIP的设置的check item)
        public static bool FullyDisableCEIP { get; set; } = false;

        /// <summary>
        /// Raw stored value behind UploadCISEnabled; reads of that property also take
        /// FullyDisableCEIP into account.
        /// </summary>
        private static bool _uploadCISEnabled = false;

        /// <summary>
        /// No initializer, so it stays null until assigned.
        /// </summary>
        public static Dictionary<string, string> UpmConfigDict { get; set; }

        public static bool EnableAutoFix { get; set; } = false;

        public static bool SkipAdminCheck { get; set; } = false;

        public static int TimeOutTime { get; set; } = 400;

        public static bool CancelWriteHost { get; set; } = true;

        public static bool ProfileSumCheck { get; set; } = false;

        #region Common Variable
        /// <summary>
        /// Hive-relative paths; keyWinlogon ends in a backslash, unlike the other two, so a subkey
        /// name can be appended without a separator.
        /// </summary>
        public readonly static string keyAppReadiness = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppReadiness";

        public readonly static string keyAppxAllUserStore = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore";
        public readonly static string keyWinlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\";

        private static DateTime _checkBeginningTime = default(System.DateTime);
        /// <summary>
        /// The getter first runs XMLHelper.Run with GetNodeValue as the read delegate. It then
        /// returns true only when the stored flag is true and FullyDisableCEIP is false; with the
        /// flag true and FullyDisableCEIP true, it reads false. The setter stores the value first,
        /// then passes it to XMLHelper.Run with SetNodeValue as the write delegate.
        /// </summary>
        public static bool UploadCISEnabled
        {
            get
            {
                XMLHelper.Run(XMLHelper.GetNodeValue, null, false);
                return _uploadCISEnabled == true && FullyDisableCEIP == false;
            }
            set
            {
                _uploadCISEnabled = value;
                XMLHelper.Run(null, XMLHelper.SetNodeValue, value);
            }
        }

        /// <summary>
        /// Runs once, before the first access to any Variable member and after all static field
        /// initializers. Values assigned by the SystemInfoHelper calls are therefore not
        /// overwritten by the defaults above.
        /// </summary>
        static Variable()
        {
            Initialize();
        }

        /// <summary>
        /// The order is Os first, then GetPlatform, then GetOsType. The helpers run while
        /// Variable's type initializer is still executing, so anything they read from Variable sees
        /// the initialized defaults.
        /// </summary>
        private static void Initialize()
        {
            Os = Environment.OSVersion;

            SystemInfoHelper.GetPlatform();
            SystemInfoHelper.GetOsType();
        }

        /// <summary>
        /// A nested static class has its own type initializer, so reading these members does not by
        /// itself run Variable's static constructor.
        /// </summary>
        public static class LiveSessionCheckParameters
        {
            public static string ICAClientPath { get; set; } = "";

            public static string LoginUserName { get; set; } = "";

            public static string LoginInputPassword { get; set; } = "";

            public static string LoginUserPassword { get; set; } = "";

            /// <summary>
            /// Defaults to the same "80" as Variable.AgentPort, but the two are separate values.
            /// </summary>
            public static string DDCXmlPort { get; set; } = "80";

            public static bool CQLCheckEnabled { get; set; } = false;

            public static bool IsLoginOtherUser { get; set; } = false;
        }
        #endregion
    }
}
