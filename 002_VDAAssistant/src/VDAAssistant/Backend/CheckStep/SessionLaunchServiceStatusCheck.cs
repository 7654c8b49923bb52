/*
 * Decides a pass, warning or failure for session launch by checking Windows services and recent
 * Application event log entries. StartStep runs three stages in order and stops at the first that
 * fails: the required services for the OS type, then an optional list picked by provisioning type,
 * then the event log query. Each call to CheckSLServicesStatus rescans all installed services and
 * keeps ServiceController handles for a fixed set of names in _slServices. It then hands the list
 * to CheckSessionLaunchService, which reads those handles through SystemInfoHelper.CheckService.
 * The same scan also records in Variable whether the OS firewall service is not running.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    /// <summary>
    /// Check step that fails if a required session launch service is stopped, missing or
    /// unreadable, or if recent Obrotro errors are in the Application event log; optional services
    /// only lower the result to a warning.
    /// </summary>
    public class SessionLaunchServiceStatusCheck : BaseCheck
    {
        /// <summary>
        /// Titles for the per-item result entries, translated once when the type is first used
        /// rather than on every run.
        /// </summary>
        private static readonly string CHECK_STEP_SERVICE_NOT_RUNNING = ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_RUNNING");
        private static readonly string CHECK_STEP_SERVICE_NOT_FOUND = ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_FOUND");
        private static readonly string CHECK_STEP_SERVICE_NOT_ACCESSIBLE = ResourceHelper.TranslateMessage("CHECK_STEP_SERVICE_NOT_ACCESSIBLE");
        private static readonly string CHECK_STEP_EVENT_LOG_ERROR = ResourceHelper.TranslateMessage("CHECK_STEP_EVENT_LOG_ERROR");
        /// <summary>
        /// The query ends with an open quote after TimeGenerated &gt;=, so it is only valid once
        /// CheckSLVDAEventLog appends a DMTF timestamp and the closing quote.
        /// </summary>
        private const string Wmieventquery = "Select * from Win32_NTLogEvent Where Logfile = 'Application' AND (SourceName = 'Obrotro ICA Service' " +
                                             "OR SourceName = 'Portica' " +
                                             "OR SourceName = 'Obrotro-HostCore-ICA Service' " +
                                             "OR SourceName = 'Obrotro-Multimedia-Rave' " +
                                             "OR SourceName = 'Obrotro-Multimedia-Flash' " +
                                             "OR SourceName ='Obrotro-Multimedia-Audio' " +
                                             "OR SourceName='Obrotro-Multimedia-AudioSvc' " +
                                             "OR SourceName = 'Obrotro-Graphics-Vd3d') " +
                                             "AND (Type = 'Error' OR Type = 'Warning') AND TimeGenerated >= '";
        /// <summary>
        /// Kept service handles keyed by service name; the dictionary lives as long as the check
        /// object and each scan overwrites entries but never clears it, so an entry from an earlier
        /// scan stays when that service no longer appears.
        /// </summary>
        private readonly Dictionary<string, ServiceController> _slServices = new Dictionary<string, ServiceController>();

        public SessionLaunchServiceStatusCheck()
        {
            Name = "Session Launch Services Status";
            Description = "Check session launch services status";
            FlowType = CheckType.SessionLaunch;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            var message = "";
            // Picks the required list by OS type; tempServices is reused for the optional list
            // below, and message carries the failure text out of whichever stage fails.
            var tempServices = Variable.BIsServerOs ? Constant.needCheckedSessionLaunchServerServices : Constant.needCheckedSessionLaunchWorkStationServices;

            // Required services come first: any stopped, missing or unreadable one makes the whole
            // step Failed without running the later stages.
            if (CheckSLServicesStatus(ref message, ref tempServices))
            {
                // Only the exact text "MCS" selects the first optional list; any other
                // provisioning type, including a different casing, selects the second.
                tempServices = CheckVDAProvisioningType() ? Constant.optionalCheckedSessionLaunchServices1
                                                : Constant.optionalCheckedSessionLaunchServices2;
                if (CheckSLServicesStatus(ref message, ref tempServices))
                {
                    // The event log stage runs only after both service stages pass; a false here
                    // comes with message already set by CheckSLVDAEventLog.
                    if (CheckSLVDAEventLog(ref message))
                    {
                        Result = CheckStatus.Passed;
                        Message = ResourceHelper.TranslateMessage("J_Success_Session_Launch_Service_Status");
                        RefLink = "";
                        RefLinkText = "";
                    }
                    else
                    {
                        Result = CheckStatus.Failed;
                        Message = message;
                        Message += " For more information, see ";
                        RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227526");
                        RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227526");
                    }
                }
                else
                {
                    // An optional service problem yields a Warning with a fixed text, so the
                    // specific message filled in by CheckSessionLaunchService is not shown to the
                    // user.
                    Result = CheckStatus.Warning;
                    Message = ResourceHelper.TranslateMessage("J_Warning_Session_Launch_Service_Status");
                    RefLink = "";
                    RefLinkText = "";
                }               
            }
            else
            {
                Result = CheckStatus.Failed;
                Message = message;
                Message += " For more information, see ";
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227526");
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227526");
            }

            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        private bool CheckSLServicesStatus(ref string message, ref List<string> tempServices) {
            // Enumerates every installed service; each ServiceController that is not stored in
            // _slServices is disposed inside this loop, so only the stored ones stay open.
            var services = ServiceController.GetServices();
            foreach (var service in services)
            {
                var serviceName = service.ServiceName;
                if (serviceName == "CtxFlashSvc" ||
                    serviceName == "ObrotroCseEngine" ||
                    serviceName == "PvsVmAgent" ||
                    serviceName == "Obrotro CGP Server Service" ||
                    serviceName == "Obrotro Encryption Service" ||
                    serviceName == "PorticaService" ||
                    serviceName == "cpsvc" )
                {
                    // A handle kept by an earlier scan is released before it is replaced.
                    _slServices.GetValueOrDefault(serviceName)?.Dispose();
                    _slServices[serviceName] = service;
                }
                else if ((Variable.Os.Version.Major == 6 && serviceName == "MpsSvc")
                    || (Variable.Os.Version.Major == 5 && serviceName == "SharedAccess"))
                {
                    // The firewall service is chosen by OS major version (6 looks at MpsSvc, 5 at
                    // SharedAccess); this method only ever sets the flags, so a later scan that
                    // finds the service running does not clear them.
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        Variable.SFirewallServicename = service.DisplayName;
                        Variable.BIsFirewallDisabled = true;
                    }
                    service.Dispose();
                }
                else
                {
                    service.Dispose();
                }
            }

            // The status check reads the handles stored just above, so this scan has to come
            // before it on every call.
            return CheckSessionLaunchService(ref message, ref tempServices);
        }

        private bool CheckVDAProvisioningType()
        {
            string types = SystemInfoHelper.GetVDAProvisioningType();
            return types.Equals("MCS");
        }

        /// <summary>
        /// Walks the list in order and returns false at the first problem service, after setting
        /// message and adding one failed result entry; statuses other than Stopped, NotFound and
        /// Unknown let the loop go on, and a list with no problem services returns true.
        /// </summary>
        public bool CheckSessionLaunchService(ref string message, ref List<string> tempServices)
        {
            FileLog.Instance.Info("OS VDA session launch related services check.");

            foreach (string serviceName in tempServices)
            {
                var status = SystemInfoHelper.CheckService(_slServices, serviceName);
                if (status == SystemInfoHelper.ServiceStatus.Stopped)
                {
                    FileLog.Instance.InfoFormat("The {0} ({1}) is not running. ", Constant.ServiceDisplayNames[serviceName], Constant.ServiceExeNames[serviceName]);
                    message = ResourceHelper.TranslateMessage("D_Fail_VDA_Service_Not_Running", new object[] { Constant.ServiceDisplayNames[serviceName] });
                    AddCheckStepResultFailed(CHECK_STEP_SERVICE_NOT_RUNNING, Constant.ServiceDisplayNames[serviceName]);
                    return false;
                }
                else if (status == SystemInfoHelper.ServiceStatus.NotFound)
                {
                    try
                    {
                        // When the VDA major version is at or above the constant, a missing
                        // CtxFlashSvc is not an error. If Variable.VDAVersion does not parse as a
                        // Version, the constructor throws, the empty catch swallows it, and the
                        // missing service is reported as not found.
                        if (serviceName == "CtxFlashSvc" && new Version(Variable.VDAVersion).Major >= Constant.CVAD_VDA_REMOVE_CTXFLASHSVC_START_VERSION)
                        {
                            // Only CtxFlashSvc is passed over; the services listed after it are
                            // still checked.
                            continue;
                        }
                    }
                    catch { }
                    FileLog.Instance.InfoFormat("The {0} ({1}) is not found. ", Constant.ServiceDisplayNames[serviceName], Constant.ServiceExeNames[serviceName]);
                    message = ResourceHelper.TranslateMessage("D_Fail_VDA_Service_Not_Found", new object[] { Constant.ServiceDisplayNames[serviceName] });
                    AddCheckStepResultFailed(CHECK_STEP_SERVICE_NOT_FOUND, Constant.ServiceDisplayNames[serviceName]);
                    return false;
                }
                else if (status == SystemInfoHelper.ServiceStatus.Unknown)
                {
                    FileLog.Instance.InfoFormat("The {0} ({1}) has no access permission. ", Constant.ServiceDisplayNames[serviceName], Constant.ServiceExeNames[serviceName]);
                    message = ResourceHelper.TranslateMessage("D_Fail_VDA_Service_Not_Permission", new object[] { Constant.ServiceDisplayNames[serviceName] });
                    AddCheckStepResultFailed(CHECK_STEP_SERVICE_NOT_ACCESSIBLE, Constant.ServiceDisplayNames[serviceName]);
                    return false;
                }
            }

            return true;
        }

        private bool CheckSLVDAEventLog(ref string message)
        {
            var events = "";
            try
            {
                FileLog.Instance.Info("VDA machine region time is " + DateTime.Now);
                // The window start is DateTime.Now plus Constant.EventLogCheckMinutes minutes,
                // converted to the DMTF text that WMI compares TimeGenerated against.
                var since = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddMinutes(Constant.EventLogCheckMinutes));
                using var searcher = new ManagementObjectSearcher(string.Format(Wmieventquery + since + "'"));
                // The query runs once, so the count logged and the events enumerated agree.
                using var found = searcher.Get();
                // The count logged here includes warnings as well, since the query asks for both
                // types.
                if (found.Count > 0)
                {
                    FileLog.Instance.InfoFormat("A number of importent errors/warning({0}) have been logged into the event log in the last {1} minutes, please check the logs for more details.", found.Count, Constant.EventLogCheckMinutes);
                    foreach (ManagementObject m in found)
                    {
                        // Warnings are dropped by searching each event's MOF text for its Type
                        // line and only the rest are collected. Example: three hits, two warnings
                        // and one error, leave events holding the error's text and the step fails;
                        // three warnings leave events empty and the check passes.
                        if (m.GetText(TextFormat.Mof).IndexOf("Type = \"Warning\"", StringComparison.Ordinal) < 0)
                        {
                            events = events + m.GetText(TextFormat.Mof) + "\n";
                        }
                    }
                    if (!string.IsNullOrEmpty(events))
                    {
                        message = ResourceHelper.TranslateMessage("D_Fail_VDA_Event_Logs");
                        AddCheckStepResultFailed(CHECK_STEP_EVENT_LOG_ERROR, events);
                        return false;
                    }
                }
                // Reached when nothing was found or every hit was a warning.
                AddCheckStepResultPassed(CHECK_STEP_EVENT_LOG_ERROR);
                return true;
            }
            catch (Exception ex)
            {
                // Any WMI failure fails the check with the event log message but adds no failed
                // result entry.
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                message = ResourceHelper.TranslateMessage("D_Fail_VDA_Event_Logs");
                return false;
            }
        }

    }
}
