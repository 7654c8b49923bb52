/*
 * Decides whether this machine is registered by reading registry values under
 * Variable.VDAStatePath, storing what it finds in shared Variable fields. When the Registered
 * value is missing or zero, StartStep runs a second check. That check asks each configured
 * controller for this machine's functional level and its catalog's minimum, and reports a
 * functional-level failure if any comparison fails or throws; otherwise the step reports the
 * machine as not registered. Both helpers write into the same message string, so a hint left by
 * the registry check can surface in the functional-level failure text.
 */
using System;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.PowerShellHelper;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class VDARegistrationStatusCheck : BaseCheck
    {
        /// <summary>
        /// Translated once, when the type is first used, and passed as item labels to
        /// AddCheckStepResultPassed and AddCheckStepResultFailed.
        /// </summary>
        private static readonly string CHECK_STEP_REG_REGISTRY = ResourceHelper.TranslateMessage("CHECK_STEP_REG_REGSITRY");
        private static readonly string CHECK_STEP_REG_FUNCTIONLEVEL =
            ResourceHelper.TranslateMessage("CHECK_STEP_REG_FUNCTIONLEVEL");

        /// <summary>
        /// Numeric values stored in the Registered registry value; only 0 is treated as not
        /// registered, so 1 and 2 both pass.
        /// </summary>
        private enum RegistrationState
        {
            NotRegistered = 0,
            Registering = 1,
            Registered = 2,
        }

        public VDARegistrationStatusCheck()
        {
            Name = "VDA Registration Status";
            Description = "Check if VDA is indeed registered";
            FlowType = CommonInterface.CheckType.VDARegistration;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            string CurrentMessage = "";
            if (CheckVdaRegistrationStatus(ref CurrentMessage))
            { 
                AddCheckStepResultPassed(CHECK_STEP_REG_REGISTRY);
                Result = CheckStatus.Passed;
                Message = ResourceHelper.TranslateMessage("H_Success_Registered");
            }
            else if (CheckVdaFunctionalLevelStatus(ref CurrentMessage) == false)
            { 
                Result = CheckStatus.Failed;

                // CurrentMessage is non-empty after an exception in the functional-level check, or
                // when the registry check left a missing-value hint; only when it is empty are the
                // generic functional-level text and its link used.
                if (CurrentMessage.Length > 0)
                {
                    Message = CurrentMessage;
                }
                else
                {
                    Message = ResourceHelper.TranslateMessage("H_Failure_Functional_Level");
                    RefLink = ResourceHelper.TranslateMessage("RefLink_CTX239687");
                    RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX239687");
                }
                AddCheckStepResultFailed(CHECK_STEP_REG_FUNCTIONLEVEL, Message);
            }
            else
            {
                // Reached when registration failed but every controller reported a sufficient
                // functional level, including when no controller addresses are configured.
                Result = CheckStatus.Failed;
                Message = ResourceHelper.TranslateMessage("H_Failure_Registered");
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX136668");
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX136668");
            }

            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");

            //this part is to tell upper layer that this step is finished.
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <summary>
        /// Returns false when Registered is absent, zero, or the read throws. The controller FQDN
        /// and the registration time are optional: a missing one only sets a hint and logs it, and
        /// the method still returns true.
        /// </summary>
        private bool CheckVdaRegistrationStatus(ref string message)
        {
            try
            {
                Variable.Registered = Registry.GetValue(Variable.VDAStatePath, "Registered", null);
                if (Variable.Registered == null)
                {
                    message = ResourceHelper.TranslateMessage("Hint_VDA_Registration_Key_Details", 
                        Variable.VDAStatePath + "\\" + "Registered");
                    FileLog.Instance.Debug(message);
                    return false;
                }
                else
                {
                    FileLog.Instance.DebugFormat("VDA Registered status is {0}", Variable.Registered);
                    // Convert.ToInt32 turns the stored value into a number; a value such as 2
                    // continues, while 0 returns false without setting a hint.
                    if (Convert.ToInt32(Variable.Registered) == (int) RegistrationState.NotRegistered)
                    {
                        return false;
                    }
                }

                // The "as string" cast yields null for a value of another type, which is then
                // reported the same way as a missing value.
                Variable.RegisteredDdcFqdn = Registry.GetValue(Variable.VDAStatePath, "RegisteredDdcFqdn", null) as string;
                if (Variable.RegisteredDdcFqdn == null)
                {
                    message = ResourceHelper.TranslateMessage("Hint_VDA_Registration_Key_Details", 
                        Variable.VDAStatePath + "\\" + "RegisteredDdcFqdn");
                    FileLog.Instance.Debug(message);
                }
                else
                {
                    FileLog.Instance.DebugFormat("Registered Controller FQDN is {0}", Variable.RegisteredDdcFqdn);
                }

                Variable.RegisteredTime = Registry.GetValue(Variable.VDAStatePath, "RegisteredTime", null) as string;
                if (Variable.RegisteredTime == null)
                {
                    message = ResourceHelper.TranslateMessage("Hint_VDA_Registration_Key_Details", 
                        Variable.VDAStatePath + "\\" + "RegisteredTime");
                    FileLog.Instance.Debug(message);
                }
                else
                {
                    FileLog.Instance.DebugFormat("Registered time is {0}", Variable.RegisteredTime);
                }

                return true;

            }
            catch (Exception ex)
            {
                message = ResourceHelper.TranslateMessage("Hint_Exception", ex.Message);
                FileLog.Instance.Error(message);
                return false;
            }
            
        }

        /// <summary>
        /// Starts as passed and stays so unless a controller reports a level that fails the
        /// comparison with its catalog minimum, or a call throws; with an empty address list
        /// nothing is compared and true is returned.
        /// </summary>
        public bool CheckVdaFunctionalLevelStatus(ref string message)
        {
            bool checkpassed = true;
            try
            {
                foreach (string serverAddress in Variable.DDCAddresses)
                {
                    // Null or empty addresses are skipped; a failing comparison records a result
                    // but the loop continues, so each mismatching controller gets its own entry.
                    if (!string.IsNullOrEmpty(serverAddress))
                    {
                        string currentVDAFunctionalLevel = BrokerRequests.GetVDAFunctionalLevel.Invoke(serverAddress, System.Net.Dns.GetHostEntry("LocalHost").HostName);
                        FileLog.Instance.InfoFormat("VDA functional level on DDC {0} is {1}", serverAddress, currentVDAFunctionalLevel);

                        string catalogFunctionalLevelString = BrokerRequests.GetVDACatalogMinimumFunctionalLevel.Invoke(serverAddress, System.Net.Dns.GetHostEntry("LocalHost").HostName);
                        FileLog.Instance.InfoFormat("VDA catalog on DDC {0} minimum functional level is {1}", serverAddress, catalogFunctionalLevelString);

                        if (!VersionHelper.CompareFunctionalLevel(currentVDAFunctionalLevel, catalogFunctionalLevelString))
                        {
                            checkpassed = false;
                            AddCheckStepResultFailed(CHECK_STEP_REG_FUNCTIONLEVEL, string.Format("Function Level VDA={0}, CataLog={1}",currentVDAFunctionalLevel, catalogFunctionalLevelString));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any controller call or the host lookup ends the loop, so later
                // addresses are not checked.
                message = ResourceHelper.TranslateMessage("Hint_Exception", ex.Message);
                FileLog.Instance.Error(message);
                checkpassed = false;
                AddCheckStepResultFailed(CHECK_STEP_REG_FUNCTIONLEVEL, ex.Message);
            }
            
            return checkpassed;
        }
    }
    
}
