/*
 * Runs a single local DNS and reverse DNS check through NetworkHelper and turns its result into
 * Passed or Failed, with a message built from the helper's text.
 */
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    class VDADNSConfigurationCheck : BaseCheck
    {
        public VDADNSConfigurationCheck()
        {
            Name = "VDA DNS Configuration";
            Description = "Check VDA machine DNS and reverse DNS configuration.";
            FlowType = CommonInterface.CheckType.VDARegistration;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            // noFailure is true while no failure has been seen; it ends true only when DNS is correct.
            bool noFailure = true;
            string SuccessfulMessage = "";
            string failedMessage = "Reason: ";
            string currentCheckMessage = null;
            bool bIsDnsCorrect = NetworkHelper.CheckLocalHostDns(out currentCheckMessage);
            // Message starts with a newline; on success it is followed by the translated success
            // text and the helper's detail, and the Passed branch drops that first character with
            // Substring(1).
            Message = "\n"
                      + (bIsDnsCorrect ? ResourceHelper.TranslateMessage("Correct_VDA_DNS_Config") : "")
                      + currentCheckMessage;
            if (bIsDnsCorrect == false)
            {
                // noFailure is still true here, so the failure header is always added before the
                // detail, giving "Reason: " + header + "\n" + detail.
                if (noFailure)
                {
                    failedMessage += ResourceHelper.TranslateMessage("Failure_VDA_DNS_Config");
                }

                failedMessage += Message;
                noFailure = false;
            }
            else
            {
                SuccessfulMessage += Message;
            }

            if (noFailure)
            {
                Result = CheckStatus.Passed;
                Message = SuccessfulMessage.Substring(1);
            }
            else
            {
                Result = CheckStatus.Failed;
                Message = failedMessage;
            }

            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
