/*
 * Checks that the required VDA services are running and that no recent error entries from the
 * desktop service appear in the Application event log. When either fails, it checks for missing
 * Visual C++ runtimes as an explanation. StartStep first scans all Windows services, keeping the
 * BrokerAgent controller in _xdServices for the per-service status lookup and noting whether the
 * firewall service is stopped. The event log check only runs if the services pass. On failure, the
 * C++ check picks a runtime set from the installed VDA version and the process bitness, then asks
 * Windows Installer about each upgrade code.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Text;

namespace VDAAssistant.Backend.CheckStep
{
    public class VDAServiceStatusCheck : BaseCheck
    {
        private static readonly string CHECK_STEP_SERVICE_NOT_RUNNING = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_RUNNING");
        private static readonly string CHECK_STEP_SERVICE_NOT_FOUND = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_FOUND");
        private static readonly string CHECK_STEP_SERVICE_NOT_ACCESSIBLE = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_ACCESSIBLE");
        private static readonly string CHECK_STEP_EVENT_LOG_ERROR = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_EVENT_LOG_ERROR");
        private static readonly string CHECK_STEP_SERVICES_ALL_RUNNING = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_SERVICES_ALL_RUNNING");
        private static readonly string CHECK_STEP_CPP_PACKAGE = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_CPP_PACKAGE");
        /// <summary>
        /// Holds only the BrokerAgent controller found during the scan. It stays undisposed because
        /// CheckService reads it afterwards, and a repeat scan overwrites the same key.
        /// </summary>
        private readonly Dictionary<string, ServiceController> _xdServices = new Dictionary<string, ServiceController>();

        public VDAServiceStatusCheck()
        {
            Name = "VDA Services Status";
            Description = "Check VDA services status and critical VDA registration related registry settings";
            FlowType = CommonInterface.CheckType.VDARegistration;
        }

        private bool CheckServicesStatus(ref string message)
        {
            foreach (var service in ServiceController.GetServices())
            {
                var serviceName = service.ServiceName;
                if (serviceName == "BrokerAgent")
                {
                    _xdServices[serviceName] = service;
                    continue;
                }
                // The firewall service name depends on the OS major version: 6 looks for MpsSvc, 5
                // looks for SharedAccess, and any other major version skips this test. A
                // non-running firewall service sets the global name and flag; a running one leaves
                // both untouched.
                if ((Global.Variable.Os.Version.Major == 6 && serviceName == "MpsSvc") || (Global.Variable.Os.Version.Major == 5 && serviceName == "SharedAccess"))
                {
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        Global.Variable.SFirewallServicename = service.DisplayName;
                        Global.Variable.BIsFirewallDisabled = true;
                    }
                }
                // Every controller except BrokerAgent is released here; BrokerAgent bypasses this
                // line through the continue above.
                service.Dispose();
            }
            return CheckVdaService(ref message);
        }
        public bool CheckVdaService(ref string message)
        {
            LogFile.FileLog.Instance.Debug("OS VDA related services check.");
            // Walks the list in order and stops at the first service that is stopped, missing or
            // unreadable, so at most one failed row is added and message names that service.
            // Statuses the switch does not handle fall through to the next service, and the
            // all-running row is added only after the whole list passes.
            foreach (var serviceName in Global.Constant.needCheckedVDAServices)
            {
                var serviceStatus = Utility.SystemInfoHelper.CheckService(_xdServices, serviceName);
                switch (serviceStatus)
                {
                    case Utility.SystemInfoHelper.ServiceStatus.Stopped:
                        {
                            LogFile.FileLog.Instance.InfoFormat("The {0} ({1}) is not running. ", Global.Constant.ServiceDisplayNames[serviceName], Global.Constant.ServiceExeNames[serviceName]);
                            message = Utility.ResourceHelper.TranslateMessage("D_Fail_VDA_Service_Not_Running", Global.Constant.ServiceDisplayNames[serviceName]);

                            AddCheckStepResultFailed(CHECK_STEP_SERVICE_NOT_RUNNING, Global.Constant.ServiceDisplayNames[serviceName]);
                            return false;
                        }
                    case Utility.SystemInfoHelper.ServiceStatus.NotFound:
                        {
                            LogFile.FileLog.Instance.InfoFormat("The {0} ({1}) is not found. ", Global.Constant.ServiceDisplayNames[serviceName], Global.Constant.ServiceExeNames[serviceName]);
                            message = Utility.ResourceHelper.TranslateMessage("D_Fail_VDA_Service_Not_Found", Global.Constant.ServiceDisplayNames[serviceName]);

                            AddCheckStepResultFailed(CHECK_STEP_SERVICE_NOT_FOUND, Global.Constant.ServiceDisplayNames[serviceName]);
                            return false;
                        }
                    case Utility.SystemInfoHelper.ServiceStatus.Unknown:
                        {
                            LogFile.FileLog.Instance.InfoFormat("The {0} ({1}) has no access permission. ", Global.Constant.ServiceDisplayNames[serviceName], Global.Constant.ServiceExeNames[serviceName]);
                            message = Utility.ResourceHelper.TranslateMessage("D_Fail_VDA_Service_Not_Permission", Global.Constant.ServiceDisplayNames[serviceName]);

                            AddCheckStepResultFailed(CHECK_STEP_SERVICE_NOT_ACCESSIBLE, Global.Constant.ServiceDisplayNames[serviceName]);
                            return false;
                        }
                }
            }
            AddCheckStepResultPassed(CHECK_STEP_SERVICES_ALL_RUNNING);
            return true;
        }

        /// <summary>
        /// WQL prefix that ends inside the opening quote of the TimeGenerated literal; the caller
        /// appends a DMTF timestamp and the closing quote.
        /// </summary>
        const string Wmieventquery = "Select * from Win32_NTLogEvent Where Logfile = 'Application' AND SourceName = 'Obrotro Desktop Service' AND (Type = 'Error' OR Type = 'Warning') AND TimeGenerated >= '";

        private bool CheckVDAEventLog(ref string message)
        {
            string strCatchErr = "";
            try
            {
                LogFile.FileLog.Instance.Debug("VDA machine region time is " + DateTime.Now);
                // Covers a five-minute window, for example a run at 10:05 looks at entries from
                // 10:00 on. The EventLogCheckMinutes in the log line below is this same window.
                string strTimeStamp = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddMinutes(Global.Constant.EventLogCheckMinutes));
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format(Wmieventquery + strTimeStamp + "'"));

                // The query runs once, so the count logged and the entries walked agree.
                using ManagementObjectCollection events = searcher.Get();
                // Warnings are counted and logged here but filtered out below, so only errors can
                // fail the check. For example, three entries of which two are warnings log a count
                // of three and fail on the one error, while three warnings alone still pass.
                if (events.Count > 0)
                {
                    LogFile.FileLog.Instance.InfoFormat("A number of importent errors/warning({0}) have been logged into the event log in the last {1} minutes, please check the logs for more details.", events.Count, Global.Constant.EventLogCheckMinutes);
                    foreach (ManagementObject obj in events)
                    {
                        // Matches on each entry's MOF text, keeping entries whose text lacks the
                        // exact Type = "Warning" pair.
                        if (obj.GetText(TextFormat.Mof).IndexOf("Type = \"Warning\"", StringComparison.Ordinal) < 0)//filter warning event
                        {
                            strCatchErr = strCatchErr + obj.GetText(TextFormat.Mof) + "\n";
                        }
                    }

                    if (!string.IsNullOrEmpty(strCatchErr))
                    {
                        message = Utility.ResourceHelper.TranslateMessage("D_Fail_VDA_Event_Logs");
                        AddCheckStepResultFailed(CHECK_STEP_EVENT_LOG_ERROR, strCatchErr);
                        return false;
                    }
                }
                AddCheckStepResultPassed(CHECK_STEP_EVENT_LOG_ERROR);
                return true;
            }
            catch (Exception ee)
            {
                // Any WMI or query exception fails the check with the event log message but adds
                // no result row.
                LogFile.FileLog.Instance.Error(Utility.ResourceHelper.TranslateMessage("Hint_Exception", ee.Message));
                message = Utility.ResourceHelper.TranslateMessage("D_Fail_VDA_Event_Logs");
                return false;
            }
        }
        /// <summary>
        /// Windows Installer export. It returns 0 when a product with the given upgrade code exists
        /// at the requested index, and a nonzero code such as ERROR_NO_MORE_ITEMS when none does.
        /// </summary>
        [DllImport("c:\\windows\\system32\\msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiEnumRelatedProducts([MarshalAs(UnmanagedType.LPWStr)]string LpUpgradeCode, uint dwReserved, uint iProductIndex, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder LpProductBuf);

        private static bool UpgradeCodeCheck(string upgradeCode)
        {
            // 39 characters hold a braced product code GUID of 38 characters plus the terminating
            // null. Asking only for index 0 means "at least one related product is installed".
            var buffer = new StringBuilder(39);
            return MsiEnumRelatedProducts(upgradeCode, 0, 0, buffer) == 0;
        }

        private Version GetVdaCurrentVersion()
        {
            var ver = Utility.VDAVersionHelper.GetVDAVersionRegistry();
            // Builds a two-part version from the first two values (for example, 3 and 5 give 3.5),
            // which is what the threshold comparisons in CppRedistributableCheck use.
            return new Version("" + ver[0] + "." + ver[1]);
        }

        private bool CheckVcRuntimeInstalled(string MinimumRuntimeUpgradeCode, string AdditionalRuntimeUpgradeCode, string text)
        {
            // Both the minimum and the additional runtime must be present; the second lookup is
            // skipped when the first is missing.
            if (!UpgradeCodeCheck(MinimumRuntimeUpgradeCode) ||
                !UpgradeCodeCheck(AdditionalRuntimeUpgradeCode))
            {
                LogFile.FileLog.Instance.InfoFormat("Missing Microsoft Visual C++ {0}.", text);
                // TooltipText is assigned, not appended, so only the last failing runtime's text
                // remains.
                TooltipText = "Missing Microsoft Visual C++" + text + ".\n";
                AddCheckStepResultFailed(CHECK_STEP_CPP_PACKAGE, "Missing Microsoft Visual C++" + text);
                return false;
            }
            AddCheckStepResultPassed(CHECK_STEP_CPP_PACKAGE);
            return true;
        }

        /// <summary>
        /// Unlike CheckVcRuntimeInstalled, this adds no result row in either case, so a missing
        /// runtime here shows only in the log and the tooltip.
        /// </summary>
        private bool CheckVcMinimumRuntimeInstalled(string MinimumRuntimeUpgradeCode, string text)
        {
            if (!UpgradeCodeCheck(MinimumRuntimeUpgradeCode))
            {
                LogFile.FileLog.Instance.InfoFormat("Missing Microsoft Visual C++ {0}.", text);
                TooltipText = "Missing Microsoft Visual C++" + text + ".\n";
                return false;
            }
            return true;
        }
        public bool CppRedistributableCheck()
        {
            try
            {
                Version version = GetVdaCurrentVersion();

                Utility.VDAVersionHelper.GetVDAArchitecture();
                // There are three bands: up to and including Vda71808Version, strictly below
                // Vda71912Version, and everything from Vda71912Version on. A version equal to
                // Vda71912Version goes to the last band.
                if (version <= Global.Constant.Vda71808Version)
                {
                    return checkVda71808AndBelow();
                }
                if (version < Global.Constant.Vda71912Version)
                {
                    return checkVda71808AboveAndVda71912Below();
                }
                return checkVda71912AndAbove();
            }
            catch (Exception e)
            {
                // Any exception reports false, which StartStep treats the same as a missing
                // runtime.
                LogFile.FileLog.Instance.Error(Utility.ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return false;
            }
        }

        private bool checkVda71808AndBelow()
        {
            // Bitness follows this process rather than the OS, so a 32-bit process on a 64-bit
            // system checks the x86 runtimes.
            if (Environment.Is64BitProcess)
            {
                // Because of &&, the 2015 check only runs when the 2013 pair is present. The
                // Passed row already added for 2013 stays even if 2015 then turns out to be
                // missing.
                return CheckVcRuntimeInstalled(Global.Constant.Vc2013MinimumRuntimeX64UpgradeCode, Global.Constant.Vc2013AdditionalRuntimeX64UpgradeCode, "2013 (64-bit)")
                       && CheckVcMinimumRuntimeInstalled(Global.Constant.Vc2015MinimumRuntimeX64UpgradeCode, "2015 (64-bit)");
            }
            else
            {
                return CheckVcRuntimeInstalled(Global.Constant.Vc2013MinimumRuntimeX86UpgradeCode, Global.Constant.Vc2013AdditionalRuntimeX86UpgradeCode, "2013 (32-bit)")
                       && CheckVcMinimumRuntimeInstalled(Global.Constant.Vc2015MinimumRuntimeX86UpgradeCode, "2015 (32-bit)");
            }
        }

        private bool checkVda71808AboveAndVda71912Below()
        {
            if (Environment.Is64BitProcess)
            {
                // Each call adds its own row, so this band can record two C++ package rows, for
                // example Passed for 2013 and then Failed for 2017.
                return CheckVcRuntimeInstalled(Global.Constant.Vc2013MinimumRuntimeX64UpgradeCode, Global.Constant.Vc2013AdditionalRuntimeX64UpgradeCode, "2013 (64-bit)")
                       && CheckVcRuntimeInstalled(Global.Constant.Vc2017MinimumRuntimeX64UpgradeCode, Global.Constant.Vc2017AdditionalRuntimeX64UpgradeCode, "2017 (64-bit)");
            }
            else
            {
                return CheckVcRuntimeInstalled(Global.Constant.Vc2013MinimumRuntimeX86UpgradeCode, Global.Constant.Vc2013AdditionalRuntimeX86UpgradeCode, "2013 (32-bit)")
                       && CheckVcRuntimeInstalled(Global.Constant.Vc2017MinimumRuntimeX86UpgradeCode, Global.Constant.Vc2017AdditionalRuntimeX86UpgradeCode, "2017 (32-bit)");
            }
        }

        private bool checkVda71912AndAbove()
        {
            if (Environment.Is64BitProcess)
            {
                // The newest band needs only the 2017 pair, so exactly one C++ package row is
                // added.
                return CheckVcRuntimeInstalled(Global.Constant.Vc2017MinimumRuntimeX64UpgradeCode, Global.Constant.Vc2017AdditionalRuntimeX64UpgradeCode, "2017 (64-bit)");
            }
            else
            {
                return CheckVcRuntimeInstalled(Global.Constant.Vc2017MinimumRuntimeX86UpgradeCode, Global.Constant.Vc2017AdditionalRuntimeX86UpgradeCode, "2017 (32-bit)");
            }
        }
        public override void StartStep()
        {
            LogFile.FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string message = "";
            bool serviceok = CheckServicesStatus(ref message);
            // The event log is read only when the services pass; after a service failure, message
            // keeps the service text.
            bool eventlogok = serviceok && CheckVDAEventLog(ref message);
            if (serviceok && eventlogok)
            {
                Result = CommonInterface.CheckStatus.Passed;
                Message = Utility.ResourceHelper.TranslateMessage("D_Success_VDA_Service_Status") + ". " + Utility.ResourceHelper.TranslateMessage("D_Success_VDA_Event_Log");
            }
            else
            {
                // Microsoft Visual C++ Redistributable package installation check
                if (!CppRedistributableCheck())
                {
                    Message = "Missing or incorrect versions of the Microsoft Visual C++ Redistributable";
                }
                else
                {
                    // Runtimes are present, so the failing service or event log message is shown
                    // with a reference link.
                    Message = message;
                    Message += " For more information, see ";
                    RefLink = Utility.ResourceHelper.TranslateMessage("RefLink_CTX227526");
                    RefLinkText = Utility.ResourceHelper.TranslateMessage("RefLinkText_CTX227526");
                }
                Result = CommonInterface.CheckStatus.Failed;
            }

            LogFile.FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");

            IsFinished = true;
            LogFile.FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
        /// <summary>
        /// Restart broker agent service  
        /// </summary>
        public override CommonInterface.AutoFixResult FixIt()
        {
            // Delegates to the shared base class restart, passing this step's name.
            return RestartBrokerAgentService(Name);
        }

    }
}
