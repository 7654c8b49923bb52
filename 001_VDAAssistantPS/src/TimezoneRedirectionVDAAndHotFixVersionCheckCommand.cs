/*
 * Declares the PowerShell cmdlet Invoke-TimezoneRedirectionVDAAndHotFixVersionCheck, which outputs
 * CheckStatus. The generic base class, given the check type, receives the check's public name and
 * fixed identifier through the two overridden properties.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class TimezoneRedirectionVDAAndHotFixVersionCheckCommand : VDACheckCommandTemplate<TimezoneRedirectionVDAAndHotFixVersionCheck>
    {
        /// <summary>
        /// This is a const because the Cmdlet attribute needs a compile-time value, and the same
        /// string backs CheckPublicName.
        /// </summary>
        internal const string CHECK_PUBLIC_NAME = "TimezoneRedirectionVDAAndHotFixVersionCheck";
        protected override string CheckPublicName { get { return CHECK_PUBLIC_NAME; } }

        internal static Guid CHECK_UUID = new Guid("{91026d78-3371-43ab-a3f5-e672e7c7e129}");

        protected override Guid CheckUUID { get { return CHECK_UUID; } }
    }
}
