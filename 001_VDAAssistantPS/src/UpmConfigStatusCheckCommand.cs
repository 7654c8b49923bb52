/*
 * Exposes the UPM configuration check as the Invoke-UpmConfigStatusCheck cmdlet and replaces
 * result building so that a step still busy on its worker is waited for before its single
 * CheckStatus record is built.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.CommonInterface;
using VDAAssistant.PS.Containers;
using CheckStatus = VDAAssistant.PS.Containers.CheckStatus;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The command of UpmConfigStatusCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class UpmConfigStatusCheckCommand : VDACheckCommandTemplate<UpmConfigCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "UpmConfigStatusCheck";

        internal static readonly Guid CHECK_UUID = new Guid("{148aabe7-ded5-4cee-8f8b-40609c507abd}");
        protected override string CheckPublicName
        {
            get { return CHECK_PUBLIC_NAME; }
        }

        protected override Guid CheckUUID
        {
            get { return CHECK_UUID; }
        }

        /// <summary>
        /// Get result objects for a check step.
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        public override CheckStatus[] GetResults(ICheckStep step)
        {
            // The step checks on a worker thread: wait until it has finished.
            while (step is UpmConfigCheck upm && upm.IsBusy)
            {
                // Polls every 100 ms with no upper bound; a step that is not an UpmConfigCheck
                // skips the loop entirely.
                System.Threading.Thread.Sleep(100);
            }
            CheckStatus result = new CheckStatus
            {
                Name = step.Name,
                FormatId = CheckUUID,
                FormatVersion = new Version(1, 0),
                Result = ""
            };

            // An unfinished step leaves Result as the empty string and Errors null.
            if (step.IsFinished)
            {
                result.Result = VDAAssistantCommandProxy.ConvertCheckStatusToString(step.Result);
                // The comparison ignores case. A Failed step with message "x" gets Errors ["x"],
                // while a passed step, or one with an empty message, keeps Errors null.
                if (string.Compare(result.Result, VDAAssistantCommandProxy.CHECK_RESULT_PASSED, true) != 0 &&
                        !string.IsNullOrEmpty(step.Message))
                {
                    result.Errors = new List<string> { step.Message };
                }
            }
            return new[] { result };
        }
    }
}
