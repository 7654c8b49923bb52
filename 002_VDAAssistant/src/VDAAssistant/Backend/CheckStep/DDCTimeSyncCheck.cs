/*
 * Runs the controller time-sync check and, on request, tries to repair it. StartStep asks
 * SystemInfoHelper.CheckDdcTime for a verdict plus text and maps it to Passed, Warning or Failed
 * with a translated message, then marks the step finished. FixIt starts the Windows time service
 * and forces a resync, returning an AutoFixResult that records the outcome.
 */
using System;
using System.Threading;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Settings;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;


namespace VDAAssistant.Backend.CheckStep
{
    public class DDCTimeSyncCheck : BaseCheck
    {
        public DDCTimeSyncCheck()
        {
            Name = "Time Sync with Controller";
            Description = "Determine the time difference between VDA and Controller (needs to be within 5 mins)";
            FlowType = CheckType.VDARegistration;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string message = "";
            // A true return with non-empty text is a warning, not a pass; only true with empty
            // text passes. A false return is a failure, and its text is shown to the user.
            if (SystemInfoHelper.CheckDdcTime(ref message))
            {                
                if(message.Length > 0)
                {
                    Result = CheckStatus.Warning;
                    // The match is against the translated text, so the unreachable-controller
                    // wording is chosen only when CheckDdcTime returned exactly that translation.
                    if(message.Equals(ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time")))
                    {
                        Message = ResourceHelper.TranslateMessage("G_Warning_Time_Sync_With_DDC_Unreachable");
                    }
                    else
                    {
                        Message = ResourceHelper.TranslateMessage("G_Warning_Time_Sync_With_DDC");
                    }
                }
                else
                {
                    Result = CheckStatus.Passed;
                    Message = ResourceHelper.TranslateMessage("G_Success_Time_Sync_With_DDC");
                }
            }
            else
            {
                Result = CheckStatus.Failed;
                Message = message;
                Message += " For more information, see ";
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227517");
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227517");
            }

            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }


        public override AutoFixResult FixIt()
        {
            AutoFixResult result = new AutoFixResult();
            FileLog.Instance.InfoFormat("Trying to fix problem [" + Name + "] with following commands");
            // This text is only shown and logged; the commands that actually run are the two
            // CreateProcess calls below, so changing it does not change what runs.
            result.CommandForOutput = " net start w32time " + Environment.NewLine + " W32tm /resync /force " + Environment.NewLine;
            FileLog.Instance.Info(result.CommandForOutput);
            string psOutput = "";
            try
            {
                ShellHelper.CreateProcess("net", "start W32Time", ref psOutput, true);
                System.Threading.Thread.Sleep(500);
                // psOutput is passed by ref to both calls, so ResultMessage holds whatever it
                // contains after the resync call. Any exception from either call marks the fix
                // Failed with the exception text.
                ShellHelper.CreateProcess("w32tm", "/resync /force", ref psOutput, true);

                result.Status = FixStatus.Success;
                result.ResultMessage = psOutput;
            }
            catch (Exception ex)
            {
                result.Status = FixStatus.Failed;
                result.ResultMessage = ex.Message;
                FileLog.Instance.Error(ex.Message);
            }

            FileLog.Instance.InfoFormat(result.ResultMessage);
            return result;
        }
    }
}
