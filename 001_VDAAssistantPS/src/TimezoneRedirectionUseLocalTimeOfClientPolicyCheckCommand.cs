/*
 * Exposes the TimezoneRedirectionUseLocalTimeOfClientPolicyCheck step as an Invoke cmdlet; the
 * generic template base holds the logic, and this class contributes only the public name and
 * format GUID.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The command of TimezoneRedirectionUseLocalTimeOfClientPolicyCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class TimezoneRedirectionUseLocalTimeOfClientPolicyCheckCommand :
        VDACheckCommandTemplate<TimezoneRedirectionUseLocalTimeOfClientPolicyCheck>
    {
        /// <summary>
        /// Serves as both the cmdlet noun and CheckPublicName, so both change together.
        /// </summary>
        internal const string CHECK_PUBLIC_NAME = "TimezoneRedirectionUseLocalTimeOfClientPolicyCheck";

        internal static readonly Guid CHECK_UUID = new Guid("{a3f35905-66a7-4f72-8043-d69710fe66c7}");
        protected override string CheckPublicName
        {
            get { return CHECK_PUBLIC_NAME; }
        }

        protected override Guid CheckUUID
        {
            get { return CHECK_UUID; }
        }
    }
}
