/*
 * Exposes the VDAApplicationLaunchPathCheck step as the Invoke-VDAApplicationLaunchPathCheck
 * cmdlet; the generic template base does the checking, and this class gives it only the public
 * name and format GUID.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// This class is used as a command to execute a check step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDAApplicationLaunchPathCheckCommand : VDACheckCommandTemplate<VDAApplicationLaunchPathCheck>
    {
        /// <summary>
        /// Used both as the cmdlet noun and as CheckPublicName.
        /// </summary>
        internal const string CHECK_PUBLIC_NAME = "VDAApplicationLaunchPathCheck";

        internal static readonly Guid CHECK_UUID = new Guid("{E0561167-149F-40A9-AD09-BB114B96AD44}");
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
