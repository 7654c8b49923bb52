/*
 * Exposes the UviDriverHookCheck step as a cmdlet and splits one step result into two records, one
 * under a warning format id and one under an error format id, so a warning and an error are each
 * reported under their own id. Both records carry the public check name rather than the step's
 * name.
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
    /// The command of UviDriverHookCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class UviDriverHookCheckCommand : VDACheckCommandTemplate<UviDriverHookCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "UviDriverHookCheck";

        internal static readonly Guid CHECK_ERROR_UUID = new Guid("{0027B439-3BBD-987F-1158-0F192E25882C}");
        internal static readonly Guid CHECK_WARNING_UUID = new Guid("{8B704B75-E0A1-4EF9-A2BA-680E64F9901F}");

        protected override string CheckPublicName
        {
            get { return CHECK_PUBLIC_NAME; }
        }

        /// <summary>
        /// The error id is the one reported as CheckUUID; the warning id is used in GetResults
        /// below.
        /// </summary>
        protected override Guid CheckUUID
        {
            get { return CHECK_ERROR_UUID; }
        }

        /// <summary>
        /// Get result objects for a check step.
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        public override CheckStatus[] GetResults(ICheckStep step)
        {
            CheckStatus warningResult = new CheckStatus
            {
                Name = CHECK_PUBLIC_NAME,
                FormatId = CHECK_WARNING_UUID,
                FormatVersion = new Version(1, 0),
                Result = ""
            };

            CheckStatus errorResult = new CheckStatus
            {
                Name = CHECK_PUBLIC_NAME,
                FormatId = CHECK_ERROR_UUID,
                FormatVersion = new Version(1, 0),
                Result = ""
            };

            // If the step is not finished, both records are returned with an empty Result.
            if (step.IsFinished)
            {
                // if finish with warning, the step status mapping to warning object and error object both.
                // if finish with error, the step status mapping to error object.
                if (step.Result == CommonInterface.CheckStatus.Warning)
                {
                    // Example: a finished Warning step gives the warning record FAILED, with the
                    // step message and data, and gives the error record PASSED.
                    errorResult.Result = VDAAssistantCommandProxy.CHECK_RESULT_PASSED;
                    warningResult.Result = VDAAssistantCommandProxy.CHECK_RESULT_FAILED;
                    warningResult.Errors = new List<string> { step.Message };
                    // The cast requires step.Data to be a Dictionary<string, object> or null; any
                    // other type throws InvalidCastException.
                    warningResult.Data = (Dictionary<string, object>)step.Data;
                }
                else
                {
                    warningResult.Result = VDAAssistantCommandProxy.CHECK_RESULT_PASSED;

                    // Example: a Failed step with a message gives warning PASSED and an error
                    // record holding the converted status and that message; a Passed step gives
                    // both records PASSED with no errors.
                    errorResult.Result = VDAAssistantCommandProxy.ConvertCheckStatusToString(step.Result);
                    if (string.Compare(errorResult.Result, VDAAssistantCommandProxy.CHECK_RESULT_PASSED, true) != 0 &&
                        !string.IsNullOrEmpty(step.Message))
                    {
                        errorResult.Errors = new List<string> { step.Message };
                    }
                }
            }

            // The warning record comes first and the error record second; the caller writes them
            // in this order.
            return new[] { warningResult, errorResult };
        }
    }
}
