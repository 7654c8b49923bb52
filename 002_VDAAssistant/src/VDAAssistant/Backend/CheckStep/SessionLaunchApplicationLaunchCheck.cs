/*
 * Checks application launch registry settings on server operating systems only, and offers a fix.
 * On non-server machines StartStep passes without reading the registry. Otherwise a helper fills
 * two strings: the required-settings text becomes the warning message, and the list of incorrect
 * settings becomes the IncorrectRegistries data entry. FixIt writes the AppSetup value through
 * another helper and does not re-run the check.
 */
using System;
using System.Collections.Generic;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class SessionLaunchApplicationLaunchCheck : BaseCheck
    {
        public SessionLaunchApplicationLaunchCheck()
        {
            //  Basic Infomation
            this.Name = "Session Launch Application Launch Registry Settings";
            this.Description = "Determine if registry settings cause application launch error";
            this.FlowType = CheckType.SessionLaunch;
        }
        #region Implementation of ICheckStep
        /// <exception cref="Exception">Throws an exception if the step was not run</exception>
        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
                // The registry helper fills both strings through ref; they stay empty on
                // non-server machines because the helper is never called there.
                string RequiredRegistriesStr = "";
                string IncorrectRegistriesStr = "";
                // this check is only for server OS
                if (!Variable.BIsServerOs)
                {
                    Result = CheckStatus.Passed;
                    Message = ResourceHelper.TranslateMessage("Skip_Application_Launch_Registry");
                    RefLink = "";
                    RefLinkText = "";
                }
                // if registry goodness
                else if (RegistryAccessHelper.CheckSessionLaunchApplicationLaunchRegistry(ref IncorrectRegistriesStr, ref RequiredRegistriesStr))
                {
                    Result = CheckStatus.Passed;
                    Message = ResourceHelper.TranslateMessage("Success_Application_Launch_Registry");
                    RefLink = "";
                    RefLinkText = "";
                }
                else
                {
                    // This step creates Data only on a warning, so IncorrectRegistries exists only
                    // then.
                    Result = CheckStatus.Warning;
                    // The message shown is the helper's required-settings text itself, not a
                    // translated resource string.
                    Message = RequiredRegistriesStr;
                    Data = new Dictionary<string, object>();
                    Data.Add("IncorrectRegistries", IncorrectRegistriesStr);
                    RefLink = "";
                    RefLinkText = "";
                }
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            this.IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <exception cref="Exception">Throws an exception if unable to fix</exception>
        public override AutoFixResult FixIt()
        {
            return FixAppSetupReg(Name);
        }

        /// <summary>
        /// checkName is used only in the log line; the fix itself does not depend on it.
        /// </summary>
        public AutoFixResult FixAppSetupReg(string checkName)
        {
            AutoFixResult result = new AutoFixResult();
            FileLog.Instance.Debug("Trying to fix problem [" + checkName + "] with following commands");
            result.CommandForOutput = "Add Cmstart.exe to AppSetup registry value";
            FileLog.Instance.Debug(result.CommandForOutput);
            string resultStr = "";
            try
            {
                // A normal return counts as success, and the returned string becomes the result
                // message. Any exception is reported as PartialSuccess with the exception's
                // message, not as a failure status.
                resultStr = RegistryAccessHelper.SetAppSetupValue();
                result.Status = FixStatus.Success;
                result.ResultMessage = resultStr;
            }
            catch (Exception e)
            {
                result.Status = FixStatus.PartialSuccess;
                result.ResultMessage = e.Message;
                FileLog.Instance.Error(e.Message);
            }
            FileLog.Instance.Debug(result.ResultMessage);

            return result;
        }
    }
}
#endregion
