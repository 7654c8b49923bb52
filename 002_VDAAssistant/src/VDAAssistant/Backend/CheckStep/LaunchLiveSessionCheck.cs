/*
 * Checks that a live session can be started against the target VDA. StartStep passes at once if
 * the user already has a session. Otherwise it launches one through CQLOperation, waits out a
 * timeout, and checks again. The session query runs a PowerShell script through the static
 * CheckUserICASession delegate.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using VDAAssistant.Backend.CheckStep.StepComponent;
using VDAAssistant.Backend.CQL;
using VDAAssistant.Backend.Exceptions;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Properties;
using VDAAssistant.Backend.Settings;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class LaunchLiveSessionCheck : BaseCheck
    {
        public LaunchLiveSessionCheck()
        {
            Name = "Launch Live Session with VDA";
            Description = "Check if we can launch a live session with the target VDA";
            FlowType = CheckType.LIVE;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string message = "";
            // A fresh unsignalled event is created for each run, disposing the previous one; it is
            // signalled only when the step finishes.
            mWaitEvent?.Dispose();
            mWaitEvent = new ManualResetEvent(false);

            if (CheckUserICASession(false))
            {
                Result = CheckStatus.Passed;
                message = ResourceHelper.TranslateMessage("CQL_Existed");
                FileLog.Instance.Info(message);
            }
            else if (!CQLOperation.LaunchICASession(ref message))
            {
                Result = CheckStatus.Failed;
                FileLog.Instance.Info(message);
            }
            else if (WaitForCheckSessionStatus())
            {
                // This second query passes true where the first passed false; the flag is
                // forwarded unchanged to the PowerShell call.
                if (CheckUserICASession(true))
                {
                    Result = CheckStatus.Passed;
                    message = ResourceHelper.TranslateMessage("CQL_Success");
                }
                else
                {
                    Result = CheckStatus.Failed;
                    message = ResourceHelper.TranslateMessage("CQL_Failure");
                }
            }

            Message = message;
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message);
            IsFinished = true;
            mWaitEvent.Set();
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        private ManualResetEvent mWaitEvent;

        /// <summary>
        /// Assigned in the static constructor. Because it is a writable internal field, code in
        /// this assembly can swap in another checker.
        /// </summary>
        internal static Delegate_CheckUserICASession CheckUserICASession;
        public delegate bool Delegate_CheckUserICASession(bool isLogOffSession);
        static LaunchLiveSessionCheck()
        {
            CheckUserICASession = new Delegate_CheckUserICASession(checkUserICASession);
        }

        public virtual bool WaitForCheckSessionStatus()
        {
            // WaitOne returns false on timeout, so this returns true only when
            // Constant.TimeForICASessionCheck elapses without the event being set. It is virtual
            // so a derived class can replace the wait.
            return !(mWaitEvent.WaitOne(Constant.TimeForICASessionCheck));
        }

        private static bool checkUserICASession(bool isLogOffSession)
        {
            string psOutput = SystemInfoHelper.InvokeCQLPowerShell(Variable.RemoteVDAName, isLogOffSession, Resource.CheckUserICASession);
            FileLog.Instance.DebugFormat("Check user ICA session result: {0}", psOutput);
            // Any output containing the exact, case-sensitive text "True" counts as a found
            // session.
            if (psOutput.Length > 0 && psOutput.Contains("True"))
            {
                return true;
            }
            return false;
        }        
    }
}
