/*
 * Exposes the TimezoneRedirectionWindowsHotfixCheck step as an Invoke cmdlet; the generic template
 * base carries the logic, and this class provides only its public name and format GUID.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The command of TimezoneRedirectionWindowsHotfixCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class TimezoneRedirectionWindowsHotfixCheckCommand :
        VDACheckCommandTemplate<TimezoneRedirectionWindowsHotfixCheck>
    {
        /// <summary>
        /// Serves as both the cmdlet noun and CheckPublicName.
        /// </summary>
        internal const string CHECK_PUBLIC_NAME = "TimezoneRedirectionWindowsHotfixCheck";

        internal static readonly Guid CHECK_UUID = new Guid("{15419b35-48aa-4cce-aab2-099668c92421}");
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
