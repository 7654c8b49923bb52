/*
 * Runs three independent checks of how this machine reaches its Controller (Active Directory farm
 * lookup, personality file and registry settings) and folds them into one step result. Each
 * sub-check raises the shared pass counter on success. It also raises the warning counter when it
 * succeeds but still returns a message. StartStep reads both counters afterwards to pick Passed,
 * Warning or Failed. Passed rows are added as each check succeeds, while Failed rows are written
 * only when no check passed, and FixIt hands off to the base class broker agent restart.
 */
using System;

namespace VDAAssistant.Backend.CheckStep
{
    public class DDCConnectionCheck : BaseCheck
    {
        /// <summary>
        /// Translated once, when the type is first used; these strings serve as the row names for
        /// the per-check results added in StartStep.
        /// </summary>
        public static readonly string CHECK_STEP_DDC_AD_CONFIG = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_DDC_AD_CONFIG");
        public static readonly string CHECK_STEP_DDC_PERSONAL_FILE = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_DDC_PERSONAL_FILE");
        public static readonly string CHECK_STEP_DDC_REGISTRY_FILE = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_DDC_REGISTRY_FILE");
        /// <summary>
        /// Counts sub-checks that succeeded; StartStep treats any value above zero as overall
        /// success. StartStep never resets either counter, so both start at zero only on a new
        /// instance.
        /// </summary>
        private int _passedCheckCount;
        /// <summary>
        /// Counts successful sub-checks that still returned a message, which turns an overall pass
        /// into Warning.
        /// </summary>
        private int _warningCount = 0;
        public DDCConnectionCheck()
        {
            Name = "Communication with Controller";
            Description = "Check if VDA connections with the Controller are OK";
            FlowType = CommonInterface.CheckType.VDARegistration;
        }

        /// <summary>
        /// VDA AD configured correctly or not.
        /// </summary>
        private bool CheckDdcConnectionByAd(ref string message)
        {
            string farmGuid = Utility.SystemInfoHelper.FindFarmGuid();
            string errorMessage = "";

            // A missing farm GUID skips the directory lookup entirely and fails with the
            // translated AD configuration message.
            if (farmGuid != null)
            {
                LogFile.FileLog.Instance.Debug("Find farm Guid :" + farmGuid + "exists!");
                bool flag = Utility.NetworkHelper.CheckActiveDirectoryLookup(farmGuid, ref errorMessage);
                // The lookup's text is passed out on success as well; a non-empty text on success
                // marks a warning rather than a failure.
                message = errorMessage;

                if (flag != false)
                {
                    if (message.Length > 0)
                    {
                        _warningCount = _warningCount + 1;
                    }
                    _passedCheckCount = _passedCheckCount + 1;
                    return true;
                }
                return false;
            }
            LogFile.FileLog.Instance.Info("Find farm Guid doesn't Exist.");
            message = Utility.ResourceHelper.TranslateMessage("F_Fail_AD_Config");
            return false;

        }

        /// <summary>
        /// VDA registry configured correctly or not.
        /// </summary>
        /// <param name="message">The error message pass to gui page </param>
        private bool CheckDdcConnectionByRegistry(ref string message)
        {

            string error = "";
            // Follows the same success-with-message rule as the AD check: true with text counts as
            // both a pass and a warning.
            bool isSucceed = Utility.NetworkHelper.CheckVdaListOfDdc(ref error);

            message = error;
            if (isSucceed)
            {
                if (message.Length > 0)
                {
                    _warningCount = _warningCount + 1;
                }
                _passedCheckCount = _passedCheckCount + 1;
            }
            return isSucceed;

        }

        /// <summary>
        /// VDA personality.ini configured correct or not.
        /// </summary>
        /// <param name="message">The error message pass to gui page </param>
        private bool CheckDdcConnectionByPersonality(ref string message)
        {
            string error = "";
            // Personality file setting check; success with a non-empty error text again counts as
            // a pass plus a warning.
            bool isSucceed = Utility.NetworkHelper.CheckPersonalityFileSetting(ref error);
            message = error;
            if (isSucceed)
            {
                if (message.Length > 0)
                {
                    _warningCount = _warningCount + 1;
                }
                _passedCheckCount = _passedCheckCount + 1;
            }
            return isSucceed;

        }

        /// <summary>
        /// Reads controller addresses from the auto-update source and stores each one in
        /// Global.Variable.DDCAddresses by position. It then probes each address as
        /// address:WCFPort, so "host1" with a port of 80 becomes "host1:80". Every failure path,
        /// including an empty list, sets the same auto-update hint built from the error text, and
        /// unlike the other sub-checks this one never counts a warning.
        /// </summary>
        private bool CheckDdcConnectionByAutoUpdate(ref string message)
        {
            string error = "";
            string[] list;
            if (Utility.NetworkHelper.CheckAutoUpdateFile(out list, ref error))
            {
                if (list.Length > 0)
                {
                    int i = 0;
                    string[] ipAndPorts = new string[list.Length];

                    foreach (var ip in list)
                    {
                        Global.Variable.DDCAddresses[i] = ip;
                        i++;
                        ipAndPorts[i - 1] = ip + ":" + Global.Variable.WCFPort;
                    }

                    if (Utility.NetworkHelper.QuerySpecifiedHosts(ipAndPorts, ref error))
                    {
                        LogFile.FileLog.Instance.Info(Utility.ResourceHelper.TranslateMessage("Correct_DDC_Connection_4"));
                        _passedCheckCount = _passedCheckCount + 1;
                        return true;
                    }
                    message = Utility.ResourceHelper.TranslateMessage("Hint_DDC_Connection_AutoUpdate", error);
                    LogFile.FileLog.Instance.Info(message);
                    return false;
                }
                message = Utility.ResourceHelper.TranslateMessage("Hint_DDC_Connection_AutoUpdate", error);
                LogFile.FileLog.Instance.Info(message);
                return false;
            }
            message = Utility.ResourceHelper.TranslateMessage("Hint_DDC_Connection_AutoUpdate", error);
            LogFile.FileLog.Instance.Info(message);
            return false;
        }
        public override void StartStep()
        {
            LogFile.FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            string message = "";

            Utility.NetworkHelper.ReadHostsFile();

            // Each sub-check keeps its own message; the step's message is the registry check's.
            string adMessage = "";
            string personalMessage = "";
            // All three checks run every time, in this order; a failure in one does not stop the
            // next one from running.
            bool flagAdConfig = CheckDdcConnectionByAd(ref adMessage);
            if (flagAdConfig)
            {
                AddCheckStepResult(CHECK_STEP_DDC_AD_CONFIG, "Passed", "");
            }

            bool flagPersonal = CheckDdcConnectionByPersonality(ref personalMessage);
            if (flagPersonal)
            {
                AddCheckStepResult(CHECK_STEP_DDC_PERSONAL_FILE, "Passed", "");
            }

            bool flagRegistry = CheckDdcConnectionByRegistry(ref message);
            if (flagRegistry)
            {
                AddCheckStepResult(CHECK_STEP_DDC_REGISTRY_FILE, "Passed", "");
            }

            // One passing check is enough. For example, AD passing with a note while personality
            // and registry fail gives a pass count of 1 and a warning count of 1, so the step ends
            // as Warning.
            if (_passedCheckCount > 0)
            {
                if (_warningCount > 0)
                {
                    this.Result = CommonInterface.CheckStatus.Warning;
                    this.Message = Utility.ResourceHelper.TranslateMessage("F_Warning_Communicate_With_DDC");
                }
                else
                {
                    Result = CommonInterface.CheckStatus.Passed;
                    Message = Utility.ResourceHelper.TranslateMessage("F_Success_Communicate_With_DDC");
                }
            }
            else
            {
                // Only reached when every check failed, and each failed row gets its own check's
                // message.
                if (!flagAdConfig)
                {
                    AddCheckStepResultFailed(CHECK_STEP_DDC_AD_CONFIG, adMessage);
                }

                if (!flagPersonal)
                {
                    AddCheckStepResultFailed(CHECK_STEP_DDC_PERSONAL_FILE, personalMessage);
                }

                if (!flagRegistry)
                {
                    AddCheckStepResultFailed(CHECK_STEP_DDC_REGISTRY_FILE, message);
                }
                Result = CommonInterface.CheckStatus.Failed;
                // The visible failure text is the registry check's message; the reference link
                // text is shown after it.
                Message = message;
                Message += " For more information, see ";

                RefLink = Utility.ResourceHelper.TranslateMessage("RefLink_CTX227388");
                RefLinkText = Utility.ResourceHelper.TranslateMessage("RefLinkText_CTX227388");
            }

            // In the failed case this logs the registry message, "For more information, see", the
            // link text and a full stop.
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
