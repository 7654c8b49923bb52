/*
 * Exposes the TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck step as a cmdlet with the
 * Invoke verb; the generic template base supplies the behavior, and this class adds only the
 * public name and format GUID.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The command of TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class TimezoneRedirectionAllowTimezoneRedirectionPolicyCheckCommand :
        VDACheckCommandTemplate<TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck>
    {
        /// <summary>
        /// Doubles as the cmdlet noun, so changing it changes the command name.
        /// </summary>
        internal const string CHECK_PUBLIC_NAME = "TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck";

        internal static readonly Guid CHECK_UUID = new Guid("{9dc9bf3d-1b80-4b40-a03b-42cff6e1510a}");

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
