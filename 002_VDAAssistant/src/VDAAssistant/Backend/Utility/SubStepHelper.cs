/*
 * Accumulates the results of a step made of several checks. A passing check appends to the detail
 * text, and a failing one appends to the reason text and clears the step flag. Callers pass the
 * same ref strings and flag to each check of one step, so state carries over between calls.
 */
using System;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public class SubStepHelper
    {
        /// <summary>
        /// passed true means the step passed, so only detailMessage grows. On failure stepResult
        /// always ends false; failureReason must not be null on that path.
        /// </summary>
        public static void ParseResult(bool passed, string failureReason, string Message, ref string checkMessage, ref string detailMessage, ref string reasonMessage, ref bool stepResult)
        {
            if (passed)
            {
                detailMessage += Message;
                FileLog.Instance.Info(Message);
            }
            else
            {
                // Only the first failure of a step, while the flag is still true, adds a heading.
                // For the service-status and time-sync keys the heading is the caller's check
                // text; for any other key it is the translated reason key.
                if (stepResult)
                {
                    if (failureReason.Equals("Failure_VDA_Service_Status") || failureReason.Equals("Failure_DDC_Time_Sync"))
                    {
                        reasonMessage += checkMessage;
                        FileLog.Instance.Info(reasonMessage);
                    }
                    else
                    {
                        reasonMessage += ResourceHelper.TranslateMessage(failureReason);
                        FileLog.Instance.Info(reasonMessage);
                    }
                }

                if (failureReason.Equals("Failure_VDA_Service_Status"))
                {
                    reasonMessage += "\n" + ResourceHelper.TranslateMessage("Failure_VDA_Service_Status");
                    stepResult = false;
                    // checkMessage is read for its Length on every failure path, so it must be
                    // non-null whenever passed is false.
                    if (checkMessage.Length > 0)
                    {
                        FileLog.Instance.Info(ResourceHelper.TranslateMessage("Failure_VDA_Service_Status"));
                    }
                }
                else if (failureReason.Equals("Failure_DDC_Time_Sync"))
                {
                    reasonMessage += "\n" + ResourceHelper.TranslateMessage("Failure_DDC_Time_Sync");
                    stepResult = false;
                    if (checkMessage.Length > 0)
                    {
                        FileLog.Instance.Info(ResourceHelper.TranslateMessage("Failure_DDC_Time_Sync"));
                    }
                }
                else
                {
                    // For a generic key, the first failure appends the translated reason and then
                    // Message, so reason R and message M give "RM". Later failures of the same
                    // step append only M.
                    reasonMessage += Message;
                    stepResult = false;
                    if (checkMessage.Length > 0)
                    {
                        FileLog.Instance.Info(checkMessage);
                    }
                }
            }
        }
    }
}
