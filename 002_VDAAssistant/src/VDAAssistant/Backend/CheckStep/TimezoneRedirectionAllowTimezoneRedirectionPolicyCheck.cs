/*
 * Warns on a server OS when the Terminal Services policy value that allows time zone redirection
 * is absent or set to "0"; a desktop OS passes without reading the registry. StartStep sets a
 * default message and the reference link, then IsAllowTimezoneRedirectionPolicyEnabled overwrites
 * the message through its ref parameter. The machine hive is read first, and the current user hive
 * only when the machine value is absent.
 */
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck : BaseCheck
    {
        private const string REGISTRY_KEY_PATH_TERMINAL_SERVICES = "SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services";
        private const string VALUE_NAME_ENABLETIMEZONEREDIRECTION = "fEnableTimeZoneRedirection";                     
        public TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck()
        {
            Name = "Microsoft Group Policy Settings";
            Description = "Check the Microsoft Group Policy allow time zone redirection Policy settings";
            FlowType = CheckType.TimezoneRedirection;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string str_message = ResourceHelper.TranslateMessage("Success_Check_Allow_Time_Zone_Redirection_Policy");
            // The reference link is set up front and cleared only on the Passed paths, so a
            // Warning keeps it.
            this.RefLink = ResourceHelper.TranslateMessage("RefLink_CTX126099");
            this.RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX126099");

            // Desktop systems pass outright with their own message and no link.
            if (!Variable.BIsServerOs)
            {
                Result = CheckStatus.Passed;
                this.RefLink = "";
                this.RefLinkText = "";
                str_message = ResourceHelper.TranslateMessage("Success_Check_Allow_Timezone_Redirection_Desktop");
            }
            else if (IsAllowTimezoneRedirectionPolicyEnabled(ref str_message)) 
            {
                Result = CheckStatus.Passed;
                this.RefLink = "";
                this.RefLinkText = "";
            }
            else
            {
                Result = CheckStatus.Warning;
            }
            
            Message = str_message;
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <summary>
        /// A machine value takes precedence: when HKEY_LOCAL_MACHINE has the value, the user hive
        /// is never read. Example: machine "0" and user "1" returns false with the disabled
        /// message.
        /// </summary>
        private bool IsAllowTimezoneRedirectionPolicyEnabled(ref string message)
        {
            bool enabled = false;
            bool bGetAllowTimezoneRedirectionPolicyStatusByMachine = TryToGetAllowTimezoneRedirectionPolicyStatusByMachine(ref message, ref enabled);
            bool bGetAllowTimezoneRedirectionPolicyStatusByUser = false;

            //No Machine setting or Machine setting is null
            if (bGetAllowTimezoneRedirectionPolicyStatusByMachine == false)
            {
                // Only reached when the machine hive has no readable value; the user lookup resets
                // enabled to false before reading.
                bGetAllowTimezoneRedirectionPolicyStatusByUser = TryToGetAllowTimezoneRedirectionPolicyStatusByUser(ref message, ref enabled);    
            }
            
            // Neither hive has the value, so the not-configured message replaces anything set
            // earlier and the result is false.
            if (bGetAllowTimezoneRedirectionPolicyStatusByMachine == false && bGetAllowTimezoneRedirectionPolicyStatusByUser == false)
            {
                //No Machine Setting or User Setting
                enabled = false;
                message = ResourceHelper.TranslateMessage("Failure_Check_Allow_Time_Zone_Redirection_Policy");
                FileLog.Instance.Info(message);
            }
            
            return enabled;
        }

        //return true if the policy setting exist, return false if not exist.
        private bool TryToGetAllowTimezoneRedirectionPolicyStatusByMachine(ref string message, ref bool result)
        {
            var exist = false;
            result = false;
            string resValue = null;
            if (RegistryAccessHelper.GetRegistryValue(Registry.LocalMachine, REGISTRY_KEY_PATH_TERMINAL_SERVICES, VALUE_NAME_ENABLETIMEZONEREDIRECTION, ref resValue))
            {
                exist = true;
                if (resValue == "0")
                {
                    result = false;
                    message = ResourceHelper.TranslateMessage("Failure_Check_Allow_Time_Zone_Redirection_Disabled");
                }
                else
                {
                    result = true;
                    message = ResourceHelper.TranslateMessage("Success_Check_Allow_Time_Zone_Redirection_Policy");
                }
            }
            return exist;
        }

        /// <summary>
        /// Same rule as the machine lookup, applied to HKEY_CURRENT_USER: the return value reports
        /// presence and result reports whether the policy is enabled.
        /// </summary>
        private bool TryToGetAllowTimezoneRedirectionPolicyStatusByUser(ref string message, ref bool result)
        {
            bool exist = false;
            result = false;
            string resValue = null;
            if (RegistryAccessHelper.GetRegistryValue(Registry.CurrentUser, REGISTRY_KEY_PATH_TERMINAL_SERVICES, VALUE_NAME_ENABLETIMEZONEREDIRECTION, ref resValue))
            {
                exist = true;
                if (resValue == "0")
                {
                    result = false;
                    message = ResourceHelper.TranslateMessage("Failure_Check_Allow_Time_Zone_Redirection_Disabled");
                }
                else
                {
                    result = true;
                    message = ResourceHelper.TranslateMessage("Success_Check_Allow_Time_Zone_Redirection_Policy");
                }
            }
            return exist;
        }
    }
}
