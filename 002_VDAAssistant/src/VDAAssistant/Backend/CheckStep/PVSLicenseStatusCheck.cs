/*
 * Reports whether a provisioned machine's event log shows a licensing problem. A machine that is
 * not of the provisioned type passes with a skip message, a clean log passes, and a logged error
 * becomes a warning with a reference link. The WMI query object comes from a factory and is
 * disposed when the step ends. Any exception during the step becomes a warning carrying the
 * exception text.
 */
using System;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.CheckStep
{
    /// <summary>
    /// PVS Event log check norm.
    /// check the latest Event Log and determine if there is an error about license. 
    /// return pass when no error in log as default.
    /// </summary>
    public class PVSLicenseStatusCheck : BaseCheck
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PVSLicenseStatusCheck"/> class.
        /// Set check name and description.
        /// </summary>
        public PVSLicenseStatusCheck()
            : this(() => new QueryWMIPVSData())
        {
        }

        /// <summary>
        /// Called once per StartStep run. The public constructor supplies one that builds a new
        /// query object, and the internal constructor accepts any other.
        /// </summary>
        private readonly Func<QueryWMIPVSData> CreateQueryWMIPVSData;

        internal PVSLicenseStatusCheck(Func<QueryWMIPVSData> factory)
        {
            Name = "Obrotro Provisioning Licensing Status";
            Description = "Determine if there is an issue with the Obrotro Provisioning licensing server or licenses";
            FlowType = CheckType.PVSLicenseStatus;
            this.CreateQueryWMIPVSData = factory;
        }

        /// <summary>
        /// Starts the step.
        /// </summary>
        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            try
            {
                // The object is created, and disposed by the using block, even when the type test
                // below skips the step.
                using (var wmi = CreateQueryWMIPVSData())
                {
                    // This type test is static and does not use the object created above.
                    if (!QueryWMIPVSData.CheckIsPVSType())
                    {
                        Result = CheckStatus.Passed;
                        Message = ResourceHelper.TranslateMessage("PVS_Skipped");
                    }
                    else
                    {
                        // check Event Log
                        string info = "";
                        // On failure, the text left in info goes into the translated warning
                        // message.
                        if (wmi.CheckEventLog(ref info))
                        {
                            Result = CheckStatus.Passed;
                            Message = ResourceHelper.TranslateMessage("PVS_EventLog_No_Error");
                        }
                        else
                        {
                            Result = CheckStatus.Warning;
                            Message = ResourceHelper.TranslateMessage("PVS_EventLog_Error", info);
                            RefLink = ResourceHelper.TranslateMessage("RefLink_CTX233590");
                            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX233590");
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Also catches failures from the factory and from disposal, so those end the step
                // as a warning instead of escaping StartStep.
                Result = CheckStatus.Warning;
                Message = ResourceHelper.TranslateMessage("Hint_Exception", e.Message);
                FileLog.Instance.Error(Message);
            }

            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            this.IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
