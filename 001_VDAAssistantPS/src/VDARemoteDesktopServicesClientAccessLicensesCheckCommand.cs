/*
 * Exposes the VDARemoteDesktopServicesClientAccessLicensesCheck step as a cmdlet and turns its
 * single result into two records, one under a warning format id and one under an error format id.
 * Both are named with the public check name rather than the step's name.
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
    /// The command of VDARemoteDesktopServicesClientAccessLicensesCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDARemoteDesktopServicesClientAccessLicensesCheckCommand : VDACheckCommandTemplate<VDARemoteDesktopServicesClientAccessLicensesCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDARemoteDesktopServicesClientAccessLicensesCheck";

        internal static readonly Guid CHECK_WARNING_UUID = new Guid("{24FC4EBE-6B39-4D26-B628-EF21682B31C5}");
        internal static readonly Guid CHECK_ERROR_UUID = new Guid("{3CF67A7B-B5E6-49BB-857A-026969BD8B9A}");
        protected override string CheckPublicName
        {
            get { return CHECK_PUBLIC_NAME; }
        }

        /// <summary>
        /// The error id is the one reported as CheckUUID; the warning id appears on the first
        /// record built below.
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

            // An unfinished step yields both records with Result left as the empty string and
            // Errors null.
            if (step.IsFinished)
            {
                // if finish with warning, the step status mapping to warning object and error object both.
                // if finish with error, the step status mapping to error object.
                if (step.Result == CommonInterface.CheckStatus.Warning)
                {
                    // A Warning step counts as a pass for the error record and a failure for the
                    // warning record, which carries the step message; Data is not set here.
                    errorResult.Result = VDAAssistantCommandProxy.CHECK_RESULT_PASSED;
                    warningResult.Result = VDAAssistantCommandProxy.CHECK_RESULT_FAILED;
                    warningResult.Errors = new List<string> { step.Message };
                }
                else
                {
                    warningResult.Result = VDAAssistantCommandProxy.CHECK_RESULT_PASSED;

                    // Any non-warning outcome lands on the error record. Example: Failed with
                    // message "m" gives the converted Failed string with Errors ["m"]; Passed
                    // gives both records passed, with Errors null.
                    errorResult.Result = VDAAssistantCommandProxy.ConvertCheckStatusToString(step.Result);
                    if (string.Compare(errorResult.Result, VDAAssistantCommandProxy.CHECK_RESULT_PASSED, true) != 0 &&
                        !string.IsNullOrEmpty(step.Message))
                    {
                        errorResult.Errors = new List<string> { step.Message };
                    }
                }
            }

            // Returned in fixed order, warning then error; VDAHealthCheckCommand writes each
            // record of the array in turn.
            return new[] { warningResult, errorResult };
        }
    }
}
