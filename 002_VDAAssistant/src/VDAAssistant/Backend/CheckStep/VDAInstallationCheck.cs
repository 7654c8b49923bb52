/*
 * Verifies the VDA software installation by checking the broker agent image path and then its
 * registry key, adding one result row for each. The registry check only runs when the image path
 * check passes. Its row is prepared as Failed beforehand and written last in every outcome, so it
 * appears even when the check is skipped. A full pass also loads the configured registry values.
 */
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.CheckStep
{
    public class VDAInstallationCheck : BaseCheck
    {
        public static readonly string CHECK_NAME = "VDA software installation status";
        public static readonly string CHECK_STEP_VDA_IMAGEPATH = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_VDA_IMAGEPATH");
        public static readonly string CHECK_STEP_VDA_REGISTRY = Utility.ResourceHelper.TranslateMessage("CHECK_STEP_VDA_REGISTRY");

        public VDAInstallationCheck()
        {
            Name = "VDA Software Installation";
            Description = "Check the software installation path and critical registry settings";
            FlowType = CommonInterface.CheckType.VDARegistration;
        }
        private bool CheckVDAInstallImagePath(ref string message)
        {
            // A platform number of zero or less counts as unknown, and the check fails without
            // querying any endpoints.
            if (Global.Variable.PlatformNum > 0)
            {
                if (!SystemInfoHelper.ShowEndpoints("BrokerAgent", ref message))
                {
                    // This replaces any text ShowEndpoints put into message, so StartStep can spot
                    // this case by comparing against this exact translated string.
                    message = Utility.ResourceHelper.TranslateMessage("A_Fail_VDA_Software_Installation");
                    AddCheckStepResultFailed(CHECK_STEP_VDA_IMAGEPATH, message);
                    return false;
                }
                AddCheckStepResultPassed(CHECK_STEP_VDA_IMAGEPATH);
                return true;
            }
            message = Utility.ResourceHelper.TranslateMessage("A_Fail_Unknown_Platform");
            AddCheckStepResultFailed(CHECK_STEP_VDA_IMAGEPATH, message);
            return false;
        }

        public override void StartStep()
        {
            LogFile.FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            string message = "";

            // Starts as Failed with an empty message, so the row still reads Failed when the
            // short-circuit below skips the registry check; the registry helper can rewrite it
            // through the ref.
            CommonInterface.CheckStepResult registryOriginalStep = new CommonInterface.CheckStepResult()
            {
                Name = CHECK_STEP_VDA_REGISTRY,
                Message = "",
                Result = "Failed"
            };

            bool imagepathok = CheckVDAInstallImagePath(ref message);
            bool registryok = imagepathok && RegistryAccessHelper.CheckVDAInstallRegistryKey(ref message, ref registryOriginalStep);
            if (imagepathok && registryok)
            {
                // Reached only once both the image path and the registry key checks pass.
                RegistryAccessHelper.GetVDAConfiguredRegistryKey();
                Result = CommonInterface.CheckStatus.Passed;
                Message = Utility.ResourceHelper.TranslateMessage("A_Success_VDA_Software_Installation");
            }
            else
            {
                Result = CommonInterface.CheckStatus.Failed;
                Message = message;

                // Only a message equal to the install failure text gets a reference link. Every
                // other failure clears both link fields, so no link from earlier values is shown.
                if (Message == Utility.ResourceHelper.TranslateMessage("A_Fail_VDA_Software_Installation"))
                {
                    Message += " For more information, see ";

                    RefLink = Utility.ResourceHelper.TranslateMessage("RefLink_CTX227529");
                    RefLinkText = Utility.ResourceHelper.TranslateMessage("RefLinkText_CTX227529");
                }
                else
                {
                    RefLink = "";
                    RefLinkText = "";
                }

            }

            // Added after the image path row in every outcome, carrying whatever result and
            // message the registry helper left in it.
            AddCheckStepResult(registryOriginalStep.Name, registryOriginalStep.Result, registryOriginalStep.Message);
            LogFile.FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");

            IsFinished = true;
            LogFile.FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
