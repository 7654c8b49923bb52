/*
 * Cmdlet Invoke-VDAHealthCheck, which runs the complete check process once and writes CheckStatus
 * records for it. BeginProcessing binds the dynamic parameters to the command proxy, starts the
 * process, picks the step list matching -Type (or all finished steps), and hands it to
 * writeStatus; the proxy is unbound on every exit. writeStatus maps each non-UPM step through its
 * registered check command, attaches any auto-fix outcome, and, when UPM checking is on, adds an
 * aggregate UPM record and a record holding the filtered UPM XML. A static flag lets earlier
 * registration failures turn a failed 'VDA Registration Status' into Skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Xml;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.WorkFlow;
using VDAAssistant.CommonInterface;
using VDAAssistant.PS.Containers;
using CheckStatus = VDAAssistant.PS.Containers.CheckStatus;

namespace VDAAssistant.PS
{
    /// <summary>
    /// This class is used as a command to execute all check steps and return result.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, CHECK_PUBLIC_NAME)]
    [OutputType(typeof(CheckStatus))]
    public class VDAHealthCheckCommand : PSCmdlet, IDynamicParameters
    {
        internal const string CHECK_PUBLIC_NAME = "VDAHealthCheck";

        /// <summary>
        /// Run VDA Registration, Session Launch,TimezoneRedirection,PVSLicenseStatus,UpmConfig check steps depending on Type param.
        /// </summary>
        [Parameter]
        [ValidateSet("Registration", "SessionLaunch", "TimezoneRedirection","PVSLicenseStatus","UpmConfigStatus")]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }
        /// <summary>
        /// PowerShell fills this object through GetDynamicParameters, and BeginProcessing binds it
        /// to VDAAssistantCommandProxy for the length of one run.
        /// </summary>
        private readonly VDAHealthChecksCommonParameters context = new VDAHealthChecksCommonParameters();
        private string type;
        /// <summary>
        /// Static, so the flag outlives one invocation within the same process; each run resets it
        /// before writing its steps.
        /// </summary>
        private static bool errorFoundInRegistrationSteps = false;

        public VDAHealthCheckCommand()
        {

        }

        /// <summary>
        /// All output is produced here, once per invocation and before any pipeline input.
        /// Exceptions become terminating errors: NotSupportedException maps to NotInstalled,
        /// ArgumentException to InvalidArgument, and anything else to InvalidOperation.
        /// </summary>
        protected override void BeginProcessing()
        {
            base.BeginProcessing();
            try
            {
                VDAAssistantCommandProxy.Bind(context);

                //Get all checksteps then output, so that powershell can call this command once and get output table completely.
                // The complete run has the PVS step only when PVS checking is on; -Type PVSLicenseStatus asks for it.
                Variable.PVSCheckEnabled = string.Compare(type, "PVSLicenseStatus", true) == 0;

                // The process always runs the complete check; -Type only chooses which of its step
                // lists is written afterwards.
                RegistrationCheckProcess process = new RegistrationCheckProcess(CheckType.Complete);
                // Start check by PowerShell command
                process.StartCheckByCommand();
                // A remote error stops the run before any output is written; the
                // OperationCanceledException reaches the generic handler and so reports as
                // InvalidOperation.
                if (process.RemoteErrorFlag)
                {
                    throw new OperationCanceledException(process.Message);
                }

                IList<ICheckStep> checkSteps;

                // Matching ignores case. An omitted Type leaves type null, which matches none of
                // these names and falls through to FinishedCheckSteps.
                if (string.Compare(type, "Registration", true) == 0)
                    checkSteps = process.VDARegistrationCheckSteps;
                else if (string.Compare(type, "SessionLaunch", true) == 0)
                    checkSteps = process.SessionLaunchCheckSteps;
                else if(string.Compare(type, "TimezoneRedirection", true) == 0)
                    checkSteps = process.TimezoneRedirectionCheckSteps;
                else if (string.Compare(type, "PVSLicenseStatus", true) == 0)
                    checkSteps = process.PVSCheckSteps;
                else if (string.Compare(type, "UpmConfigStatus", true) == 0)
                    checkSteps = process.UpmConfigCheckSteps;
                else
                    checkSteps = process.FinishedCheckSteps;
                // The flag is reset for each run, so a failure flagged in an earlier invocation in
                // the same process cannot make this run's registration status Skipped. The reset
                // must come before writeStatus, during which handleResult sets and reads the flag.
                errorFoundInRegistrationSteps = false;
                writeStatus(checkSteps);
            }
            catch (NotSupportedException ex)
            {
                ErrorRecord errorRecord = new ErrorRecord(ex,
                    "VDAHealthCheck cannot execute on the target system",
                    ErrorCategory.NotInstalled, this);
                this.ThrowTerminatingError(errorRecord);
            }
            catch (ArgumentException ex)
            {
                ErrorRecord errorRecord = new ErrorRecord(ex,
                    "VDAHealthCheck cannot start",
                    ErrorCategory.InvalidArgument, this);
                this.ThrowTerminatingError(errorRecord);
            }
            catch (Exception ex)
            {
                ErrorRecord errorRecord = new ErrorRecord(ex,
                    "VDAHealthCheck terminated unexpectedly",
                    ErrorCategory.InvalidOperation, this);
                this.ThrowTerminatingError(errorRecord);
            }
            finally
            {
                // Runs on success and after each ThrowTerminatingError, so the proxy is unbound
                // however the try block ends.
                VDAAssistantCommandProxy.UnbindAll();
            }
        }

        /// <summary>
        /// Steps are written in list order, and handleResult depends on it: only registration
        /// failures seen before the 'VDA Registration Status' step can mark it Skipped. UPM-flow
        /// steps get no record of their own here and appear only in the aggregate UPM record.
        /// </summary>
        private void writeStatus(IList<ICheckStep> checkSteps)
        {
            foreach (ICheckStep step in checkSteps)
            {
                if (step.FlowType != CheckType.UpmConfig)
                { 
                    CheckStatus[] output = BuildOutputObject(step);
                    // Auto-fix runs once per step, and its outcome is copied onto every record
                    // that step produced, such as both the warning and the error record of a split
                    // check.
                    AutoFixResult resultFixIt = autoFix(step);
                    foreach (CheckStatus item in output)
                    {
                        if (resultFixIt != null)
                        {
                            item.AutoFixMethod = resultFixIt.CommandForOutput;
                            item.AutoFixMessage = resultFixIt.ResultMessage;
                            item.AutoFixResult = resultFixIt.Status.ToString();
                        }
                        WriteObject(item);
                    }
                }
            }
            // This is governed by shared backend state, not by -Type. Each array is written as one
            // pipeline object, and the status array must be built first because the content record
            // reads the final result it stores.
            if (Backend.Global.Variable.UPMCheckEnabled)
            {
                CheckStatus[] upmOutput = BuildUPMOutputObject(checkSteps);
                WriteObject(upmOutput);
                CheckStatus[] upmContentOutput = BuildUPMContentObject();
                WriteObject(upmContentOutput);
            }
        }

        /// <summary>
        /// Returns null, which leaves the auto-fix fields unset, unless auto-fix is enabled
        /// globally and the step Failed or Warned; in that case the step's FixIt runs immediately
        /// while output is being written.
        /// </summary>
        private AutoFixResult autoFix(ICheckStep step)
        {
            if (Variable.EnableAutoFix)
            {
                if (step.Result == CommonInterface.CheckStatus.Failed || step.Result == CommonInterface.CheckStatus.Warning)
                {
                    return step.FixIt();
                }
            }
            return null;
        }
        
        /// <summary>
        /// Output the UPM check results
        /// </summary>
        public CheckStatus[] BuildUPMOutputObject(IList<ICheckStep> checkSteps)
        {
            // Aggregates the results of UPM-flow steps: any Failed gives Failed, otherwise any
            // Warning gives Warning, otherwise Passed, which is also the result when no UPM step
            // is present.
            List<CommonInterface.CheckStatus> statusList = new List<CommonInterface.CheckStatus>();
            bool serviceNotActive = false;
            List<CheckStepResult> steps = new List<CheckStepResult>();

            foreach (ICheckStep step in checkSteps)
            {
                // Names are lowercased before matching, so 'PathToLogFile' matches. These steps
                // stay out of both the aggregate and the step list, and BuildUPMContentObject
                // removes their XML items too.
                if (step.Name.ToLower().Contains("user store path") || step.Name.ToLower().Contains("pathtologfile"))
                    continue;
                // A non-passing service-active or installation-status step stops the loop at once
                // and forces an overall Passed; steps collected before it stay in the list, but
                // the stopping step is not added. Example: [UPM step Warning, serviceactive
                // Failed] gives Passed with one listed step.
                if (step.Name.ToLower().Contains("serviceactive") || step.Name.ToLower().Contains("profile management installation status"))
                {
                    if (step.Result != CommonInterface.CheckStatus.Passed)
                    {
                        FileLog.Instance.Info("Profile management is not installed or disabled.");
                        serviceNotActive = true;
                        break;
                    }
                }
                if (step.FlowType == CheckType.UpmConfig)
                {
                    statusList.Add(step.Result);
                    steps.Add(new CheckStepResult()
                    {
                        Name = step.Name,
                        Result = step.Result.ToString(),
                        Message = step.Message
                    });
                }
            }

            if (serviceNotActive)
            {
                // The result is stored in shared Variable state, which BuildUPMContentObject reads
                // to decide whether to emit the XML.
                Variable.UPMFinalResult = CommonInterface.CheckStatus.Passed;
            }
            else if (statusList.Contains(CommonInterface.CheckStatus.Failed))
            {
                Variable.UPMFinalResult = CommonInterface.CheckStatus.Failed;
            }
            else if (statusList.Contains(CommonInterface.CheckStatus.Warning))
            {
                Variable.UPMFinalResult = CommonInterface.CheckStatus.Warning;
            }
            else
            {
                Variable.UPMFinalResult = CommonInterface.CheckStatus.Passed;
            }

            // Reuses UpmConfigStatusCheckCommand's format id, with the per-step results carried in
            // ExecutedSteps.
            CheckStatus[] result = new[] {
                new CheckStatus
                {
                    Name = "User Profile Management Config Check Status",
                    FormatVersion = new Version(1, 0),
                    FormatId = UpmConfigStatusCheckCommand.CHECK_UUID,
                    Result = VDAAssistantCommandProxy.ConvertCheckStatusToString(Variable.UPMFinalResult),
                    Errors = null,
                    ExecutedSteps = steps,
                    Data =null
                }
            };

            return result;
        }

        /// <summary>
        /// Output the UPMCheckConfigXml.xml file content
        /// </summary>
        public CheckStatus[] BuildUPMContentObject()
        {
            // Stays empty, so Data is an empty string, when UPM passed, the XML file is absent, or
            // reading it throws.
            string xmlContent = "";
            try
            {
                if (Backend.Global.Variable.UPMFinalResult != CommonInterface.CheckStatus.Passed &&
                    File.Exists(Variable.UPMConfigCheckXmlPath))
                {
                    using (StringWriter wr = new StringWriter())
                    {
                        using (XmlTextWriter xmltw = new XmlTextWriter(wr))
                        {
                            XmlDocument xmldoc = new XmlDocument();
                            // With no resolver, loading does not fetch external DTDs or entities
                            // that the file references.
                            xmldoc.XmlResolver = null;
                            xmldoc.Load(Variable.UPMConfigCheckXmlPath);
                            // SelectSingleNode returns the first CheckItem whose Title child
                            // equals the text exactly, so only that one item is removed.
                            var checkItem = xmldoc.SelectSingleNode("/Result/CheckItems/CheckItem[Title='User Store Path']") as XmlElement;
                            if (checkItem != null)
                            {
                                checkItem.ParentNode.RemoveChild(checkItem);
                            }
                            checkItem = xmldoc.SelectSingleNode("/Result/CheckItems/CheckItem[Title='PathToLogFile']") as XmlElement;
                            if (checkItem != null)
                            {
                                checkItem.ParentNode.RemoveChild(checkItem);
                            }
                            xmldoc.WriteTo(xmltw);
                            xmlContent = wr.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown, so the content record is still
                // returned.
                FileLog.Instance.ErrorFormat("Write UPM check output: {0}", ex);
            }

            // This record always reports Passed; its payload is the XML text in Data, under a
            // fixed format id of its own.
            CheckStatus[] result = new[] {
                new CheckStatus
                {
                    Name = "User Profile Management Config Check Output",
                    FormatVersion = new Version(1, 0),
                    FormatId = new Guid("00000000-0000-0000-0000-000000000001"),
                    Result = VDAAssistantCommandProxy.CHECK_RESULT_PASSED,
                    Errors = null,
                    Data = xmlContent
                }
            };
            return result;
        }

        /// <summary>
        /// Returning the same context instance means the values PowerShell fills in are the ones
        /// later bound to the proxy.
        /// </summary>
        object IDynamicParameters.GetDynamicParameters()
        {
            return context;
        }

        /// <summary>
        /// Finds the check command registered under the step's name and lets it build the records;
        /// each record then passes through handleResult, which may rewrite Result and Errors.
        /// </summary>
        private static CheckStatus[] BuildOutputObject(ICheckStep step)
        {
            FileLog.Instance.Debug("Processing Result of Step " + step.Name);

            IVDACheckCommand commandForStep = VDAAssistantCommandProxy.GetCheckCommand(step.Name);
            //make sure no null reference exception here.
            if (commandForStep == null)
            {
                // When no command is registered, the step yields one record with an empty format
                // id and the converted step result, and handleResult is skipped.
                return new[] {
                    new CheckStatus
                    {
                        Name = step.Name,
                        FormatVersion = new Version(1, 0),
                        FormatId = new Guid(),
                        //Throw the status and message directly, but not the details, just keep the same interface as others.
                        Result = VDAAssistantCommandProxy.ConvertCheckStatusToString(step.Result),
                        Errors = null,
                        Data = null
                    }
                };
            }

            CheckStatus[] result = commandForStep.GetResults(step);

            foreach (CheckStatus status in result)
            {
                handleResult(status, step);
            }
            return result;
        }

        /// <summary>
        /// Only records whose Result equals the failed string exactly, with case counting, are
        /// touched; their Errors are replaced by a list holding the step message, even an empty
        /// one.
        /// </summary>
        private static void handleResult(CheckStatus status, ICheckStep step)
        {
            if (status.Result.Equals(VDAAssistantCommandProxy.CHECK_RESULT_FAILED))
            {
                status.Errors = new List<string> { step.Message };
                // Among registration steps, any other failed step sets the static flag, and a
                // failed 'VDA Registration Status' seen after that becomes Skipped with no errors.
                // Example: step A fails, then the status step fails, so A stays FAILED with its
                // message and the status record is SKIPPED.
                if (step.FlowType.Equals(CheckType.VDARegistration))
                {
                    if (step.Name.Equals("VDA Registration Status"))
                    {
                        if (errorFoundInRegistrationSteps)
                        {
                            status.Result = VDAAssistantCommandProxy.CHECK_RESULT_SKIPPED;
                            status.Errors = new List<string>();
                            return;
                        }
                    }
                    else
                    {
                        errorFoundInRegistrationSteps = true;
                    }
                }
            }
        }
    }
}
