/*
 * Maps a check step's result message back to a message identifier by finding which known message
 * format the text was built from. A static table maps each step class name to the resource keys
 * its messages may come from. GetMessageUUID picks the list for the step's runtime type name and
 * hands it to matchUuid. matchUuid turns each key into its format text, tests it against the
 * message with IsMessageMatchFormat, and returns the resource string stored under the first
 * matching key. A missing entry, no match, or a caught exception ends in an empty string plus a
 * debug log line.
 */
using System;
using System.Collections.Generic;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.CommonInterface;
using System.Text.RegularExpressions;
using System.Resources;
using System.Linq;

namespace VDAAssistant.Backend.Utility
{
    class MessageUUIDHelper
    {
        /// <summary>
        /// Keys are exact class names as returned by GetType().Name, so a renamed or new step class
        /// finds no list until an entry here matches it. Each list is searched in order, and the
        /// first matching key wins.
        /// </summary>
        internal static Dictionary<string, List<string>> StepMessageFormatList;

        /// <summary>
        /// Add throws on a repeated key, so each step name may appear only once; the same resource
        /// key may sit in several lists.
        /// </summary>
        static MessageUUIDHelper()
        {
            StepMessageFormatList = new Dictionary<string, List<string>>();
            StepMessageFormatList.Add("DDCConnectionCheck", new List<string> { "F_Warning_Communicate_With_DDC", "F_Success_Communicate_With_DDC", "F_Fail_AD_Config", "F_Fail_Reslove_Host", "F_Fail_System_Host_File", "F_Fail_Ping_DDC_WCF_Port", "F_Fail_List_DDC_Empty", "Step_Skipped" });
            StepMessageFormatList.Add("DDCTimeSyncCheck", new List<string> { "G_Warning_Time_Sync_With_DDC_Unreachable", "G_Warning_Time_Sync_With_DDC", "G_Success_Time_Sync_With_DDC", "G_Fail_Obtain_DDC_Time", "G_Fail_Time_Sync_With_DDC", "Step_Skipped" });
            StepMessageFormatList.Add("DomainMembershipCheck", new List<string> { "B_Fail_Contact_DC", "B_Fail_Retrieve_SID", "B_Success_Machine_Domain_Membership", "B_Fail_Domain_MemberShip", "Step_Skipped" });
            StepMessageFormatList.Add("SessionLaunchWindowsFirewallCheck", new List<string> { "E_Success_Windows_Firewall", "E_Fail_Windows_Firewall_In", "E_Fail_Windows_Firewall_Out", "Step_Skipped" });
            StepMessageFormatList.Add("SessionLaunchOccupyPortCheck", new List<string> { "C_Fail_Access_Permission", "C_Success_Port_Access", "I_Warning_Session_Launch_Occupy_Port_Check", "C_Fail_Port_Occupied", "E_Fail_Windows_Firewall_Out", "Step_Skipped" });
            StepMessageFormatList.Add("SessionLaunchServiceStatusCheck", new List<string> { "D_Fail_VDA_Event_Logs", "J_Success_Session_Launch_Service_Status", "J_Warning_Session_Launch_Service_Status", "D_Fail_VDA_Service_Not_Running", "D_Fail_VDA_Service_Not_Found", "D_Fail_VDA_Service_Not_Permission", "Step_Skipped" });
            StepMessageFormatList.Add("TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck", new List<string> { "Success_Check_Allow_Time_Zone_Redirection_Policy", "Success_Check_Allow_Timezone_Redirection_Desktop", "Failure_Check_Allow_Time_Zone_Redirection_Policy", "Failure_Check_Allow_Time_Zone_Redirection_Disabled", "Step_Skipped" });
            StepMessageFormatList.Add("TimezoneRedirectionUseLocalTimeOfClientPolicyCheck", new List<string> { "Failure_No_ICA_Session_Login", "Failure_Use_Server_Timezone_Is_Selected", "Success_Desktop_OS_No_need_check_Use_Local_Time_Zone", "Failure_No_Use_Local_Time_Of_Client_Policy", "Success_Use_Client_Timezone_Is_Selected", "Failure_Use_Server_Timezone_Is_Selected", "Step_Skipped" });
            StepMessageFormatList.Add("TimezoneRedirectionVDAAndHotFixVersionCheck", new List<string> { "Failure_Does_Not_Support_Before76", "Failure_Could_Not_Find_ICATS760WX64054", "Failure_Could_Not_Find_ICAWS760WX86043", "Failure_Could_Not_Find_ICAWS760WX64043", "Success_Obrotro_Hotfixes_Are_Installed", "Success_No_Need_Install_Obrotro_Hotfixes", "Step_Skipped" });
            StepMessageFormatList.Add("TimezoneRedirectionWindowsHotfixCheck", new List<string> { "Success_Windows_Hotfix_Check", "Failure_KB2870165_Is_Not_Installed", "Failure_KB2998527_Is_Not_Installed", "Failure_Both_KB2870165_And_KB2998527_Are_Not_Installed", "Step_Skipped" });
            StepMessageFormatList.Add("VDAApplicationLaunchPathCheck", new List<string> { "AppPath_Success", "AppPath_Failure", "AppPath_Failed_Bad_Path", "Step_Skipped" });
            StepMessageFormatList.Add("VDAInstallationCheck", new List<string> { "A_Fail_VDA_Software_Installation", "A_Fail_Unknown_Platform", "A_Success_VDA_Software_Installation", "Step_Skipped" });
            StepMessageFormatList.Add("VDAOccupyPortCheck", new List<string> { "C_Fail_Access_Permission", "Correct_VDA_Occupy_Port_Check", "C_Fail_Port_Occupied", "Step_Skipped" });
            StepMessageFormatList.Add("VDARegistrationStatusCheck", new List<string> { "H_Success_Registered", "H_Failure_Registered", "Hint_VDA_Registration_Key_Details", "Hint_Exception", "Step_Skipped" });
            StepMessageFormatList.Add("VDARemoteDesktopServicesClientAccessLicensesCheck", new List<string> { "TS_License_Error", "TS_License_In_Grace_Period", "TS_License_Success", "Step_Skipped" });
            StepMessageFormatList.Add("VDAServiceStatusCheck", new List<string> { "D_Success_VDA_Service_Status", "D_Success_VDA_Event_Log", "D_Fail_VDA_Event_Logs", "D_Fail_VDA_Service_Not_Running", "D_Fail_VDA_Service_Not_Found", "D_Fail_VDA_Service_Not_Permission", "Step_Skipped" });
            StepMessageFormatList.Add("WindowsFirewallCheck", new List<string> { "E_Success_Windows_Firewall", "E_Fail_Windows_Firewall_Out", "E_Fail_Windows_Firewall_In", "Step_Skipped" });
            StepMessageFormatList.Add("PVSLicenseStatusCheck", new List<string> { "PVS_Skipped", "PVS_EventLog_No_Error", "PVS_EventLog_Error", "Step_Skipped" });
        }

        /// <summary>
        /// Returns true when the message could have come from the format. A format without a
        /// single-digit placeholder such as {0} only needs to appear as a substring. A format with
        /// one is cut into pieces that must each appear somewhere in the message, in any order.
        /// </summary>
        public static bool IsMessageMatchFormat(string format, string message)
        {
            if (Regex.IsMatch(format, @"{\d}"))
            {
                // Example: "Port {0} is busy." becomes "Port . is busy." and splits into "Port ",
                // " is busy" and "". Periods already in the format also cut it, and an empty piece
                // always passes Contains.
                string[] segs = Regex.Replace(format, @"{\d}", ".").Split('.');
                bool match = true;
                foreach (string seg in segs)
                {
                    if (!message.Contains(seg))
                    {
                        match = false;
                        break;
                    }
                }

                return match;
            }
            else if(message.Contains(format))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A missing table entry, no match, or an exception caught while matching all yield
        /// string.Empty, with the reason written to the debug log.
        /// </summary>
        public static string GetMessageUUID(ICheckStep step)
        {
            try
            {
                if (StepMessageFormatList.ContainsKey(step.GetType().Name))
                {
                    string uuid = matchUuid(StepMessageFormatList[step.GetType().Name], step.Message);
                    // An empty result falls through to the shared not-found log and return below.
                    if(uuid != string.Empty) return uuid;
                }
            }
            catch(Exception ex)
            {
                FileLog.Instance.DebugFormat("Can not find message uuid for step {0} with the exception: {1}", step.GetType().Name, ex.Message);
                return string.Empty;
            }
            FileLog.Instance.DebugFormat("Can not find message uuid for step {0}", step.GetType().Name);
            return string.Empty;
        }

        /// <summary>
        /// Makes two passes over the same ordered keys: the first uses placeholder-aware matching,
        /// the second checks whether the translated format text appears verbatim in the message.
        /// The value returned is looked up by the matching key in Variable.MessageResourceManager,
        /// not the translated text itself.
        /// </summary>
        private static string matchUuid(List<string> messageFormatList,string message)
        {
            // A null list or a null or empty message skips both passes and returns string.Empty.
            if (messageFormatList != null && !string.IsNullOrEmpty(message))
            {
                foreach (string messageFormat in messageFormatList)
                {
                    // Matching is done against the text ResourceHelper.TranslateMessage gives for
                    // the key, not against the key itself.
                    if (IsMessageMatchFormat(ResourceHelper.TranslateMessage(messageFormat), message))
                    {
                        return Variable.MessageResourceManager.GetString(messageFormat);
                    }
                }

                // Reached only when no key matched in the first pass.
                foreach (string messageFormat in messageFormatList)
                {
                    if (message.Contains(ResourceHelper.TranslateMessage(messageFormat)))
                    {
                        return Variable.MessageResourceManager.GetString(messageFormat);
                    }
                }
            }

            return string.Empty;
        }
    }
}
