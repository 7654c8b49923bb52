/*
 * Defines PowerShell cmdlets that each run one backend health-check step and write its result as a
 * CheckStatus object. VDACheckCommandTemplate<T> does all the work in BeginProcessing: it hands
 * its dynamic parameter object to VDAAssistantCommandProxy.Bind, runs PreCheck, creates and starts
 * the step T, and writes what GetResults builds. It then calls UnbindAll in a finally block,
 * whatever happened. Each derived cmdlet supplies only a public name, used as the cmdlet noun,
 * result name and error-id prefix, and a GUID used as the result's FormatId. Every exception
 * becomes a terminating error, and NotSupportedException is reported as NotInstalled.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security;

using VDAAssistant.CommonInterface;
using VDAAssistant.PS.Containers;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;


using Variable = VDAAssistant.Backend.Global.Variable;
using CheckStatus = VDAAssistant.PS.Containers.CheckStatus;

namespace VDAAssistant.PS
{
    /// <summary>
    /// PowerShell binds the caller's arguments onto this object through GetDynamicParameters, and
    /// the constructor defaults give a local run when no arguments are passed.
    /// </summary>
    internal class VDAHealthChecksCommonParameters
    {

        [Parameter(HelpMessage = "Turns ON or OFF UPM Check. Default value is OFF")]
        public SwitchParameter EnableUPMCheck { get; set; } = false;

        /// <summary>
        /// Bind compares this value with "localhost" to choose between local and remote checking;
        /// the three RemoteMachine parameters can also be given by position 0 to 2.
        /// </summary>
        [Parameter(ParameterSetName = "RemoteMachine", Position = 0, HelpMessage = "FQDN of the VDA machine")]
        public string VDAMachineName { get; set; }

        [Parameter(ParameterSetName = "RemoteMachine", Position = 1, HelpMessage = "Username of an account with appropriate permissions to execute the check")]
        public string VDAUsername { get; set; }

        /// <summary>
        /// Kept as a SecureString, whose characters Bind copies into a pinned buffer only for
        /// remote targets.
        /// </summary>
        [Parameter(ParameterSetName = "RemoteMachine", Position = 2, HelpMessage = "Password to account with appropriate permissions to execute the check")]
        public SecureString VDAPassword { get; set; }

        [Parameter(HelpMessage = "Turns ON or OFF automatic telemetry reporting. Default value is OFF")]
        public SwitchParameter EnableCISUpload { get; set; } = false;

        [Parameter(HelpMessage = "Turns ON or OFF automatic fix problems. Default value is OFF")]
        public SwitchParameter EnableAutoFix { get; set; } = false;

        [Parameter(HelpMessage = "Skip checks which needs Admin privilege. Default value is OFF")]
        public SwitchParameter SkipAdminCheck { get; set; } = false;

        /// <summary>
        /// Non-null defaults let Bind read VDAPassword.Length and compare the machine name without
        /// null checks when the caller passes nothing.
        /// </summary>
        public VDAHealthChecksCommonParameters()
        {
            VDAMachineName = "localhost";
            VDAUsername = string.Empty;
            VDAPassword = new SecureString();
        }
    }

    /// <summary>
    /// T is the backend step; the new() constraint lets BeginProcessing create a fresh step for
    /// each invocation.
    /// </summary>
    public abstract class VDACheckCommandTemplate<T> : PSCmdlet, IVDACheckCommand, IDynamicParameters
        where T : ICheckStep, new()
    {
        protected abstract string CheckPublicName { get; }
        protected abstract Guid CheckUUID { get; }

        /// <summary>
        /// Always returns one element. Result stays empty and ExecutedSteps stays an empty list
        /// unless the step reports IsFinished.
        /// </summary>
        public virtual CheckStatus[] GetResults(ICheckStep step)
        {
            CheckStatus result = new CheckStatus
            {
                Name = CheckPublicName,
                FormatId = CheckUUID,
                FormatVersion = new Version(1, 0),
                Result = string.Empty,
                ExecutedSteps = new List<CheckStepResult>(),
            };


            if (step.IsFinished)
            {
                result.ExecutedSteps = step.ExecutedSteps;
                result.Result = VDAAssistantCommandProxy.ConvertCheckStatusToString(step.Result);
                // Errors and Data are set only for a result other than Passed that carries a
                // message. For example, Result "Failed" with Message "x" gives Errors ["x"], while
                // Passed leaves both unset.
                if (string.Compare(result.Result, VDAAssistantCommandProxy.CHECK_RESULT_PASSED, true) != 0 && !string.IsNullOrEmpty(step.Message))
                {
                    List<string> errors = new List<string>();
                    errors.Add(step.Message);
                    result.Errors = errors;

                    result.Data = (Dictionary<string, object>)step.Data;
                }
            }

            return new CheckStatus[] { result };
        }

        /// <summary>
        /// All work happens in BeginProcessing, so an invocation runs the check once, however much
        /// pipeline input arrives.
        /// </summary>
        protected override void BeginProcessing()
        {
            base.BeginProcessing();
            try
            {
                // Bind must come first, because PreCheck and the step read the Variable settings
                // it writes; it also throws ArgumentException for bad remote input.
                VDAAssistantCommandProxy.Bind(context);

                PreCheck();

                T check = new T();

                // With SkipAdminCheck set, a step that needs admin rights is never started and
                // nothing is written, but the finally block still unbinds.
                if (Variable.SkipAdminCheck && check.NeedsAdminPrivilege)
                {
                    FileLog.Instance.InfoFormat("SkipAdminCheck enabled, skipping [{0}] ", check.Name);
                    return;
                }

                check.StartStep();

                foreach (CheckStatus item in GetResults(check))
                {
                    WriteObject(item);
                }
            }
            catch (NotSupportedException ex)
            {
                // NotSupportedException, which PreCheck throws when no VDA is installed locally,
                // is reported as NotInstalled with the check name in the error id.
                ErrorRecord result = new ErrorRecord(
                    ex,
                    CheckPublicName + " cannot execute on the target system",
                    ErrorCategory.NotInstalled,
                    this);

                ThrowTerminatingError(result);
            }
            catch (Exception ex)
            {
                // Every other exception, including ArgumentException from Bind's validation, is
                // reported as InvalidOperation.
                ErrorRecord result = new ErrorRecord(
                    ex,
                    CheckPublicName + " terminated unexpectedly",
                    ErrorCategory.InvalidOperation,
                    this);

                ThrowTerminatingError(result);
            }
            finally
            {
                // Runs on success, skip and error alike, so the shared Variable state and the
                // pinned password are released at the end of every invocation.
                VDAAssistantCommandProxy.UnbindAll();
            }
        }
        /// <summary>
        /// Only local runs are checked for an installed VDA; remote targets pass straight through
        /// unless a subclass overrides this.
        /// </summary>
        protected virtual void PreCheck()
        {
            if (Variable.LocalCheckEnabled)
            {
                if (!VDABackendHelperUtils.IsVDAInstalledLocally())
                {
                    // Veto all checks
                    throw new NotSupportedException("VDA Software is not installed");
                }
            }
        }

        /// <summary>
        /// There is one instance per cmdlet object, and PowerShell fills it during parameter
        /// binding before BeginProcessing reads it.
        /// </summary>
        private VDAHealthChecksCommonParameters context = new VDAHealthChecksCommonParameters();

        object IDynamicParameters.GetDynamicParameters()
        {
            return context;
        }
    }

    /// <summary>
    /// Exposed as Invoke-VDAInstallationCheck. The no-op PreCheck lets this check run and report
    /// its result on a machine without the VDA, where the base PreCheck would veto it.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDAInstallationCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDAInstallationCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.VDAInstallationCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDAInstallationCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{1b402327-9134-4a0c-bf93-93af6372c26d}");

        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
        protected override void PreCheck()
        {
            return;
        }
    }

    /// <summary>
    /// This and the cmdlets below differ only in step type, noun and GUID, and they keep the base
    /// PreCheck, so local runs need an installed VDA.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDAServiceStatusCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDAServiceStatusCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.VDAServiceStatusCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDAServiceStatusCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{7eabeb1f-5bdf-4021-8a63-e1913fdc4a54}");

        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;

    }

    /// <summary>
    /// Runs the backend VDAOccupyPortCheck step, exposed as Invoke-VDAPortCheck.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDAPortCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDAPortCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.VDAOccupyPortCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDAPortCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{2cb2523e-6751-4ef5-be70-7ea73e2aa7a1}");

        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;

    }

    /// <summary>
    /// Runs the backend WindowsFirewallCheck step under the VDAWindowsFirewallCheck noun.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDAWindowsFirewallCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDAWindowsFirewallCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.WindowsFirewallCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDAWindowsFirewallCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{a3547960-fdad-4594-96bd-ebf9c0af7f4a}");

        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;

    }

    /// <summary>
    /// Runs the backend DDCConnectionCheck step under the VDADDCConnectionCheck noun.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDADDCConnectionCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDADDCConnectionCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.DDCConnectionCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDADDCConnectionCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{77307bdc-8336-4626-9abf-f0dcc445060d}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    /// <summary>
    /// Runs the backend DDCTimeSyncCheck step under the VDADDCTimeSyncCheck noun.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDADDCTimeSyncCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDADDCTimeSyncCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.DDCTimeSyncCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDADDCTimeSyncCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{be34f7c1-20cc-452b-909d-939bfa97ffb5}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }


    [Cmdlet(VerbsLifecycle.Invoke, VDARegistrationStatusCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDARegistrationStatusCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.VDARegistrationStatusCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDARegistrationStatusCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{39d84d00-4123-490c-a724-b3f93f808ab5}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    /// <summary>
    /// Runs the backend SessionLaunchOccupyPortCheck step, a separate port step from the one
    /// VDAPortCheckCommand runs.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDASessionLaunchOccupyPortCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDASessionLaunchOccupyPortCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.SessionLaunchOccupyPortCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDASessionLaunchOccupyPortCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{5613cb64-152d-421e-98c6-e8a7c96a9a0d}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    [Cmdlet(VerbsLifecycle.Invoke, VDASessionLaunchBlackScreenRegistryCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDASessionLaunchBlackScreenRegistryCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.SessionLaunchBlackScreenCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDASessionLaunchBlackScreenRegistryCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{f4d1f122-455e-4209-9409-afe804c67540}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    [Cmdlet(VerbsLifecycle.Invoke, VDASessionLaunchApplicationLaunchRegistryCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDASessionLaunchApplicationLaunchRegistryCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.SessionLaunchApplicationLaunchCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDASessionLaunchApplicationLaunchRegistryCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{594f1ec9-3d4f-4628-8e65-0d5c7737d100}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    /// <summary>
    /// Runs the backend SessionLaunchServiceStatusCheck step under the
    /// VDASessionLaunchServiceStatusCheck noun.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDASessionLaunchServiceStatusCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDASessionLaunchServiceStatusCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.SessionLaunchServiceStatusCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDASessionLaunchServiceStatusCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{753564d8-ed47-442e-ba3b-d873c6436edb}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    [Cmdlet(VerbsLifecycle.Invoke, VDASessionLaunchWindowsFirewallCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDASessionLaunchWindowsFirewallCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.SessionLaunchWindowsFirewallCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDASessionLaunchWindowsFirewallCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{dadd19bc-b808-467b-b650-cc6747759dfb}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }

    /// <summary>
    /// Runs the backend DomainMembershipCheck step under the VDADomainMembershipCheck noun.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, VDADomainMembershipCheckCommand.CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDADomainMembershipCheckCommand : VDACheckCommandTemplate<VDAAssistant.Backend.CheckStep.DomainMembershipCheck>
    {
        internal const string CHECK_PUBLIC_NAME = "VDADomainMembershipCheck";
        internal static readonly Guid CHECK_UUID = new Guid("{c02ec7e4-134d-44bd-93e8-a624ce0dd5e4}");


        protected override string CheckPublicName => CHECK_PUBLIC_NAME;
        protected override Guid CheckUUID => CHECK_UUID;
    }
}
