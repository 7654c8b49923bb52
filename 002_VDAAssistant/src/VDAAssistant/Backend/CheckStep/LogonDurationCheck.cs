/*
 * Runs a series of probes on the local machine and records one passed or failed sub-result for
 * each. The probes cover the profile service binary, three WMI plugin DLLs, a per-user run policy,
 * three services, two WMI classes and the access rules on three event log files. The probes only
 * read machine state and return a bool. StartStep alone turns those bools into sub-results, the
 * shared Message and the overall Result. Result starts as Passed and is only ever moved to Failed,
 * so any single failing probe fails the whole step. Every probe is virtual, so a subclass can
 * replace one without changing StartStep.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Security.AccessControl;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.CheckStep
{
    // Identify potential issues on the target machine that would cause issues with setting up logon duration monitoring
    public class LogonDurationCheck : BaseCheck
    {
        /// <summary>
        /// Selects which of three event log files GetEvtLogPath resolves; CheckAllEvtPermissions
        /// uses all three values.
        /// </summary>
        public enum EvtLogType
        {
            Application,
            GroupPolicy,
            UserProfile
        }

        // Description messages
        private static readonly string CHECK_STEP_LOGON_DURATION_UPM_INSTALLED = ResourceHelper.TranslateMessage("CHECK_STEP_LOGON_DURATION_UPM_INSTALLED");
        /// <summary>
        /// Like the label above, these are translated once, when the class is first used. StartStep
        /// records each label exactly once per run, through either its passed branch or its failed
        /// branch.
        /// </summary>
        private static readonly string CHECK_STEP_LOGON_DURATION_WMI_PLUGIN_INSTALLED = ResourceHelper.TranslateMessage("CHECK_STEP_LOGON_DURATION_WMI_PLUGIN_INSTALLED");
        private static readonly string CHECK_STEP_LOGON_DURATION_LEGACY_RUN_POLICY = ResourceHelper.TranslateMessage("CHECK_STEP_LOGON_DURATION_LEGACY_RUN_POLICY");
        private static readonly string CHECK_STEP_LOGON_DURATION_SERVICES_RUNNING = ResourceHelper.TranslateMessage("CHECK_STEP_LOGON_DURATION_SERVICES_RUNNING");
        private static readonly string CHECK_STEP_LOGON_DURATION_WMI_SANITY = ResourceHelper.TranslateMessage("CHECK_STEP_LOGON_DURATION_WMI_SANITY");
        private static readonly string CHECK_STEP_LOGON_DURATION_EVT_LOG_ACL = ResourceHelper.TranslateMessage("CHECK_STEP_LOGON_DURATION_EVT_LOG_ACL");

        public LogonDurationCheck()
        {
            Name = "Logon Duration";
            Description = "Check configuration required for Logon Duration";
            FlowType = CommonInterface.CheckType.SessionLaunch;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            // The step starts optimistic. Each failing probe overwrites Message and sets Failed,
            // and nothing resets either afterwards, so after several failures Message holds only
            // the last failure's text. Example: with the plugin DLLs missing and the event log
            // rules changed, Message ends as the access rule warning, while both failures still
            // appear as separate sub-results.
            Message = ResourceHelper.TranslateMessage("LogonDuration_Upm_Success");
            Result = CommonInterface.CheckStatus.Passed;

            // check whether UPM is installed
            if (!IsUpmInstalled())
            {
                Message = ResourceHelper.TranslateMessage("LogonDuration_Upm_Warning");
                Result = CommonInterface.CheckStatus.Failed;
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_UPM_INSTALLED, Message);
            }
            else
            {
                AddCheckStepResultPassed(CHECK_STEP_LOGON_DURATION_UPM_INSTALLED);
            }

            if (!IsUpmWmiPluginInstalled())
            {
                Message = ResourceHelper.TranslateMessage("LogonDuration_UpmWMI_Warning");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_WMI_PLUGIN_INSTALLED, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else
            {
                AddCheckStepResultPassed(CHECK_STEP_LOGON_DURATION_WMI_PLUGIN_INSTALLED);
            }

            if (IsLegacyRunPolicySet())
            {
                Message = ResourceHelper.TranslateMessage("LogonDuration_LegacyRunList_Warning");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_LEGACY_RUN_POLICY, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else
            {
                AddCheckStepResultPassed(CHECK_STEP_LOGON_DURATION_LEGACY_RUN_POLICY);
            }

            // Check the required services are running
            if (!IsServiceRunning("BrokerAgent"))
            {
                // The three services are tested as a chain, so only the first one found not
                // running is reported. If both the desktop service and the profile service are
                // stopped, only the desktop service name appears in the message.
                Message = string.Format("{0} [{1}]", ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_RUNNING"), "Obrotro Desktop Service");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_SERVICES_RUNNING, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else if (!IsServiceRunning("ctxProfile"))
            {
                Message = string.Format("{0} [{1}]", ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_RUNNING"), "Obrotro Profile Management");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_SERVICES_RUNNING, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else if (!IsServiceRunning("Obrotro EUEM"))
            {
                Message = string.Format("{0} [{1}]", ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_RUNNING"), "Obrotro End User Experience Monitoring Service");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_SERVICES_RUNNING, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else
            {
                AddCheckStepResultPassed(CHECK_STEP_LOGON_DURATION_SERVICES_RUNNING);
            }


            if (!WmiClassExists("root\\obrotro\\profiles\\metrics", "LogonTimings"))
            {
                // Same chain as the services: the startup class is tested only when the metrics
                // class exists, and one sub-result covers both namespaces.
                Message = string.Format(ResourceHelper.TranslateMessage("LogonDuration_ClassMissing_Warning"), "root\\obrotro\\profiles\\metrics", "LogonTimings");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_WMI_SANITY, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else if (!WmiClassExists("root\\obrotro\\EUEM", "Obrotro_Euem_ClientStartup"))
            {
                Message = string.Format(ResourceHelper.TranslateMessage("LogonDuration_ClassMissing_Warning"), "root\\obrotro\\EUEM", "Obrotro_Euem_ClientStartup");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_WMI_SANITY, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }
            else
            {
                AddCheckStepResultPassed(CHECK_STEP_LOGON_DURATION_WMI_SANITY);
            }

            // Passes only if all three event log files keep exactly the expected access rules; see
            // EvtLogDefaultPermissions.
            if (CheckAllEvtPermissions())
            {
                AddCheckStepResultPassed(CHECK_STEP_LOGON_DURATION_EVT_LOG_ACL);
            }
            else
            {
                Message = ResourceHelper.TranslateMessage("LogonDuration_Evt_ACL_Warning");
                AddCheckStepResultFailed(CHECK_STEP_LOGON_DURATION_EVT_LOG_ACL, Message);
                Result = CommonInterface.CheckStatus.Failed;
            }

            // Logs whatever Message was written last, which is the initial success text only when
            // no probe failed.
            FileLog.Instance.InfoFormat("[UI Message] {0}", Message);
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <summary>
        /// Finds the profile service through its ImagePath value under the services key and checks
        /// that the binary exists. A missing key or value, or a path that points to no file, gives
        /// false.
        /// </summary>
        public virtual bool IsUpmInstalled()
        {
            const string ServicesRegKeyName = "SYSTEM\\CurrentControlSet\\services\\ctxProfile";
            const string ValueName = "ImagePath";

            string value = null;
            if (RegistryAccessHelper.GetRegistryValue(Registry.LocalMachine, ServicesRegKeyName, ValueName, ref value))
            {
                // Strips the quotes that the path may be wrapped in.
                value = value.Trim('"');
                // Trim removes double quotes only at the two ends, so a quoted value such as
                // "C:\dir\svc.exe" becomes C:\dir\svc.exe before the existence test.
                if (File.Exists(value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the install folder from the Location value and requires all three plugin DLLs
        /// directly inside it. The first missing file returns false, and so does a registry value
        /// that cannot be read.
        /// </summary>
        public virtual bool IsUpmWmiPluginInstalled()
        {
            const string ObrotroRegKeyName = "SOFTWARE\\Obrotro\\VirtualDesktopAgent\\InstallData";
            const string ValueName = "Location";

            string value = null;
            if (RegistryAccessHelper.GetRegistryValue(Registry.LocalMachine, ObrotroRegKeyName, ValueName, ref value))
            {
                if (!File.Exists(Path.Combine(value, "upmWmiAdmin.dll")))
                    return false;
                if (!File.Exists(Path.Combine(value, "upmWmiMetrics.dll")))
                    return false;
                if (!File.Exists(Path.Combine(value, "upmWmiPlugin.dll")))
                    return false;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads DisableCurrentUserRun from HKEY_CURRENT_USER, the hive of the account running this
        /// process. Only a value that parses to 1 counts as set; 0, any other integer or an absent
        /// value give false. A value that is not an integer makes int.Parse throw out of this
        /// method.
        /// </summary>
        public virtual bool IsLegacyRunPolicySet()
        {
            const string ExplorerPoliciesRegKeyName = "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer";
            const string ValueName = "DisableCurrentUserRun";

            string value = null;
            if (RegistryAccessHelper.GetRegistryValue(Registry.CurrentUser, ExplorerPoliciesRegKeyName, ValueName, ref value))
            {
                if (int.Parse(value) == 1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Looks the service up by its internal ServiceName, not its display name, and
        /// string.Equals makes the match case-sensitive. An absent service gives false, and so does
        /// a service in any state other than Running. Any exception while listing services is
        /// logged and also gives false.
        /// </summary>
        public virtual bool IsServiceRunning(string service)
        {
            try
            {
                ServiceController serviceController = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName.Equals(service));
                if (serviceController == null)
                    return false;
                return (serviceController.Status == ServiceControllerStatus.Running);
            }
            catch (Exception e)
            {
                FileLog.Instance.ErrorFormat(">>>>Step {0}: ({1})  Exception Getting list of services {2} <<<<", StepNumber, Name, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Any ManagementException raised while creating the class object or reading its ClassPath
        /// is logged and gives false. Both other exits return true. The object is disposed when the
        /// using scope ends.
        /// </summary>
        public virtual bool WmiClassExists(string wmiPath, string wmiClass)
        {
            try
            {
                using ManagementClass mnClass = new ManagementClass(wmiPath, wmiClass, null);

                if (mnClass != null && mnClass.ClassPath != null)
                    return true;
            }
            catch (ManagementException e)
            {
                FileLog.Instance.ErrorFormat(">>>>Step {0}: ({1})  Exception Getting WMI Class {2}:{3} {4}<<<<", StepNumber, Name, wmiPath, wmiClass, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves the on-disk file of one event log. The File value under the log's registry key
        /// wins, and the built-in path is used only when that value cannot be read. Both pass
        /// through ExpandEnvironmentVariables, so with SystemRoot set to C:\Windows the Application
        /// fallback becomes C:\Windows\System32\Winevt\Logs\Application.evtx.
        /// </summary>
        public virtual string GetEvtLogPath(EvtLogType evtLogType)
        {
            string RegKey = string.Empty;
            string Valuename = "File";
            string evtLogPath = string.Empty;
            string evtLogFallback = string.Empty;

            switch (evtLogType)
            {
                case EvtLogType.Application:
                    RegKey = @"SYSTEM\CurrentControlSet\Services\EventLog\Application";
                    evtLogFallback = @"%SystemRoot%\System32\Winevt\Logs\Application.evtx";
                    break;
                case EvtLogType.GroupPolicy:
                    RegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\Microsoft-Windows-GroupPolicy/Operational";
                    // The lone % in %4Operational.evtx has no closing %, so
                    // ExpandEnvironmentVariables leaves it untouched and it stays in the file
                    // name.
                    evtLogFallback = @"%SystemRoot%\System32\Winevt\Logs\Microsoft-Windows-GroupPolicy%4Operational.evtx";
                    break;
                case EvtLogType.UserProfile:
                    RegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\Microsoft-Windows-User Profile Service/Operational";
                    evtLogFallback = @"%SystemRoot%\System32\Winevt\Logs\Microsoft-Windows-User Profile Service%4Operational.evtx";
                    break;
            }

            if (RegistryAccessHelper.GetRegistryValue(Registry.LocalMachine, RegKey, Valuename, ref evtLogPath))
            {
                return Environment.ExpandEnvironmentVariables(evtLogPath);
            }

            return Environment.ExpandEnvironmentVariables(evtLogFallback);
        }

        /// <summary>
        /// Compares the file's access rules against three fixed full-control allow rules.
        /// GetAccessRules(true, true, NTAccount) returns both explicit and inherited rules, with
        /// identities translated to account names. The comparison is therefore by names such as NT
        /// AUTHORITY\SYSTEM.
        /// </summary>
        public virtual bool EvtLogDefaultPermissions(string evtLogPath)
        {
            AuthorizationRuleCollection AccessControlList = new FileSecurity(evtLogPath, AccessControlSections.Access).GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            // This collection only supplies the expected count of three; the loop below compares
            // against the three rule objects directly.
            AuthorizationRuleCollection AccessControlListDefault = new AuthorizationRuleCollection();
            FileSystemAccessRule ARuleEventLog = new FileSystemAccessRule("NT SERVICE\\EventLog", FileSystemRights.FullControl, AccessControlType.Allow);
            FileSystemAccessRule ARuleSystem = new FileSystemAccessRule("NT AUTHORITY\\SYSTEM", FileSystemRights.FullControl, AccessControlType.Allow);
            FileSystemAccessRule ARuleAdmins = new FileSystemAccessRule("BUILTIN\\Administrators", FileSystemRights.FullControl, AccessControlType.Allow);

            AccessControlListDefault.AddRule(ARuleEventLog);
            AccessControlListDefault.AddRule(ARuleSystem);
            AccessControlListDefault.AddRule(ARuleAdmins);

            // We have more ACLs than we are anticipating
            if (AccessControlList.Count != AccessControlListDefault.Count)
            {
                // Any count other than three fails at once. An added read rule for Users gives
                // four rules and false, and a removed Administrators rule gives two and false.
                return false;
            }

            // Each rule must match one expected rule on identity name, rights and allow/deny type
            // all together. Rights are compared with Equals, so a SYSTEM rule granting only Read
            // does not match FullControl.
            foreach (FileSystemAccessRule Rule in AccessControlList)
            {
                if (Rule.IdentityReference.Value.Equals(ARuleEventLog.IdentityReference.Value))
                {
                    if (Rule.FileSystemRights.Equals(ARuleEventLog.FileSystemRights))
                    {
                        if (Rule.AccessControlType.Equals(ARuleEventLog.AccessControlType))
                        {
                            continue;
                        }
                    }
                }

                if (Rule.IdentityReference.Value.Equals(ARuleSystem.IdentityReference.Value))
                {
                    if (Rule.FileSystemRights.Equals(ARuleSystem.FileSystemRights))
                    {
                        if (Rule.AccessControlType.Equals(ARuleSystem.AccessControlType))
                        {
                            continue;
                        }
                    }
                }

                if (Rule.IdentityReference.Value.Equals(ARuleAdmins.IdentityReference.Value))
                {
                    if (Rule.FileSystemRights.Equals(ARuleAdmins.FileSystemRights))
                    {
                        if (Rule.AccessControlType.Equals(ARuleAdmins.AccessControlType))
                        {
                            continue;
                        }
                    }
                }
               
                // Reached only when the current rule matched none of the three expected rules.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the Application, User Profile and Group Policy logs, in that order, and passes
        /// only if all three keep the expected rules. Any exception, such as one from reading the
        /// rules of a file that cannot be opened, is logged and makes the result false. Logs after
        /// the failing one are then not checked.
        /// </summary>
        public virtual bool CheckAllEvtPermissions()
        {

            try
            {
                bool AppCheck = EvtLogDefaultPermissions(GetEvtLogPath(EvtLogType.Application));
                bool UserProfileCheck = EvtLogDefaultPermissions(GetEvtLogPath(EvtLogType.UserProfile));
                bool GroupPolicyCheck = EvtLogDefaultPermissions(GetEvtLogPath(EvtLogType.GroupPolicy));

                return AppCheck & UserProfileCheck & GroupPolicyCheck;
            }
            catch (Exception e)
            {
                FileLog.Instance.ErrorFormat(">>>>Step {0}: ({1})  Exception Getting event log permissions {2} <<<<", StepNumber, Name, e.ToString());
                return false;
            }
        }

    }
}
