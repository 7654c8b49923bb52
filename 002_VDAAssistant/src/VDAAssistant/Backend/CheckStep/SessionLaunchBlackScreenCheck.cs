/*
 * Checks the registry settings tied to black screens at session launch with one helper call, and
 * turns the result into Passed or Warning. The helper fills two strings by ref. The
 * required-settings text becomes the warning message, and the list of incorrect settings goes into
 * Data under IncorrectRegistries.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class SessionLaunchBlackScreenCheck : BaseCheck
    {

        public SessionLaunchBlackScreenCheck()
        {
            Name = "Session Launch Black Screen Registry Settings";
            Description = "Determine if registry settings cause Black Screen";
            FlowType = CheckType.SessionLaunch;
        }
        #region Implementation of ICheckStep
        /// <exception cref="Exception">Throws an exception if the step was not run</exception>
        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
                string RequiredRegistriesStr = "";
                string IncorrectRegistriesStr = "";
                // Unlike the application launch check, this step has no operating system test and
                // runs on every machine.
                if (RegistryAccessHelper.CheckSessionLaunchBlackScreenRegistry(ref IncorrectRegistriesStr, ref RequiredRegistriesStr))
                {
                    Result = CheckStatus.Passed;
                    Message = ResourceHelper.TranslateMessage("Success_Session_Launch_Registry");
                    RefLink = "";
                    RefLinkText = "";
                }
                else
                {
                    Result = CheckStatus.Warning;
                    Message = RequiredRegistriesStr;
                    // Data is created only when the check warns; on success it is left as it was.
                    Data = new Dictionary<string, object>();
                    Data.Add("IncorrectRegistries", IncorrectRegistriesStr);
                    RefLink = "";
                    RefLinkText = "";
                }
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            this.IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
        #endregion
    }
}
