/*
 * Exposes the LogonDurationCheck step as the Invoke-LogonDurationCheck cmdlet; the generic
 * template base does the work, and this class supplies only the public name and the format GUID.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The command of LogonDurationCheck step
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class LogonDurationCheckCommand : VDACheckCommandTemplate<LogonDurationCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "LogonDurationCheck";

        internal static readonly Guid CHECK_WARNING_UUID = new Guid("{ed9bf121-0832-480b-9d19-a450075ba2c4}");

        protected override string CheckPublicName
        {
            get { return CHECK_PUBLIC_NAME; }
        }
        /// <summary>
        /// Returns the id held in CHECK_WARNING_UUID, the only format id this command defines.
        /// </summary>
        protected override Guid CheckUUID
        {
            get { return CHECK_WARNING_UUID; }
        }

    }
}
