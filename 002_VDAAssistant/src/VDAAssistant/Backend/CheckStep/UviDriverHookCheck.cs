using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    /// <summary>
    /// Check step that fails if the UVI hook driver is not running or logged recent errors, and
    /// warns if its registry settings are not as expected (listed in Data) or it logged recent
    /// warnings.
    /// </summary>
    public class UviDriverHookCheck : BaseCheck
    {
        private const string UviDriverName = "CtxUvi";
        /// <summary>
        /// Start type 1 (system): the driver loads at boot, before the session processes it hooks.
        /// </summary>
        private const int UviDriverStart = 1;
        private const string DriverQuery = "Select * from Win32_SystemDriver Where Name = '" + UviDriverName + "' AND State = 'Running'";
        /// <summary>
        /// WQL prefix that the caller completes with a DMTF timestamp and a closing quote.
        /// </summary>
        private const string EventQuery = "Select * from Win32_NTLogEvent Where Logfile = 'System' AND SourceName = '" + UviDriverName + "' " +
                                          "AND (Type = 'Error' OR Type = 'Warning') AND TimeGenerated >= '";

        public UviDriverHookCheck()
        {
            Name = "Obrotro Uvi Driver Hook Status";
            Description = "Check that the UVI hook driver is loaded and hooks session processes";
            FlowType = CheckType.SessionLaunch;
        }

        /// <summary>
        /// Errors come first (driver not running, then error events), then warnings (registry,
        /// then warning events).
        /// </summary>
        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string incorrectRegistries = "";
            try
            {
                List<string> eventTypes = GetRecentEventTypes();
                if (new ManagementObjectSearcher(DriverQuery).Get().Count == 0)
                {
                    Result = CheckStatus.Failed;
                    Message = ResourceHelper.TranslateMessage("UVI_Check_Hook_Error");
                }
                else if (eventTypes.Contains("Error"))
                {
                    Result = CheckStatus.Failed;
                    Message = ResourceHelper.TranslateMessage("UVI_Check_EventLog_Error");
                }
                else if (!CheckDriverRegistry(ref incorrectRegistries))
                {
                    Result = CheckStatus.Warning;
                    Message = ResourceHelper.TranslateMessage("UVI_Check_Registry_Warning");
                    Data = new Dictionary<string, object>();
                    Data.Add("IncorrectRegistries", incorrectRegistries);
                }
                else if (eventTypes.Contains("Warning"))
                {
                    Result = CheckStatus.Warning;
                    Message = ResourceHelper.TranslateMessage("UVI_Check_EventLog_Warning");
                }
                else
                {
                    Result = CheckStatus.Passed;
                    Message = ResourceHelper.TranslateMessage("UVI_Check_Success");
                }
            }
            catch (Exception ex)
            {
                Result = CheckStatus.Failed;
                Message = ResourceHelper.TranslateMessage("Hint_Exception", ex.Message);
                FileLog.Instance.Error(Message);
            }
            RefLink = "";
            RefLinkText = "";

            FileLog.Instance.InfoFormat("[UI Message] {0}", Message);
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <summary>
        /// The Type of each error or warning the driver logged in the System log in the last
        /// minutes.
        /// </summary>
        private static List<string> GetRecentEventTypes()
        {
            string since = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddMinutes(Constant.EventLogCheckMinutes));
            List<string> types = new List<string>();
            foreach (ManagementObject entry in new ManagementObjectSearcher(EventQuery + since + "'").Get())
            {
                FileLog.Instance.Info(entry.GetText(TextFormat.Mof));
                types.Add(Convert.ToString(entry["Type"]));
            }
            return types;
        }

        /// <summary>
        /// False when the driver's start type is not system start; incorrect then names the value
        /// found.
        /// </summary>
        private static bool CheckDriverRegistry(ref string incorrect)
        {
            object start = Registry.GetValue(Constant.ServicePath + UviDriverName, "Start", null);
            if (start is int value && value == UviDriverStart)
            {
                return true;
            }
            incorrect = string.Format("{0}{1}\\Start = {2} (expected {3})", Constant.ServicePath, UviDriverName, start ?? "missing", UviDriverStart);
            FileLog.Instance.Info(incorrect);
            return false;
        }
    }
}
