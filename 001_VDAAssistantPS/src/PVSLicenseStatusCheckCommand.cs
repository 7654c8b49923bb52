/*
 * Exposes the PVSLicenseStatusCheck step as the Invoke-PVSLicenseStatusCheck cmdlet; behavior
 * comes from the generic template base, to which this class gives only a public name and a format
 * GUID.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The command of PVSLicenseStatusCheck step.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class PVSLicenseStatusCheckCommand : VDACheckCommandTemplate<PVSLicenseStatusCheck>
    {
        /// <summary>
        /// Used both as the cmdlet noun and as CheckPublicName, so renaming it renames the cmdlet.
        /// </summary>
        internal const string CHECK_PUBLIC_NAME = "PVSLicenseStatusCheck";

        internal static readonly Guid CHECK_UUID = new Guid("{e244c5a9-cd27-48b7-ba6e-91d399d54208}");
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
