/*
 * Cmdlet Invoke-SetLogPath that points the backend file log at the mandatory LogPath argument and
 * writes that path back to the pipeline.
 */
using System;
using System.Management.Automation;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.PS.Containers;

namespace VDAAssistant.PS
{
    /// <summary>
    /// Set the log path, log will post in this path.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, PUBLIC_NAME)]
    [OutputType(typeof(string[]))]
    public class SetLogPathCommand : PSCmdlet
    {
        internal const string PUBLIC_NAME = "SetLogPath";

        /// <summary>
        /// Runs once per invocation, before any pipeline input; if assigning the path throws,
        /// nothing is written and the exception ends the command as a terminating InvalidOperation
        /// error.
        /// </summary>
        protected override void BeginProcessing()
        {
            base.BeginProcessing();
            try
            {
                FileLog.LogPath = this.LogPath;
                this.WriteObject(LogPath);
            }
            catch (Exception ex)
            {
                ErrorRecord errorRecord = new ErrorRecord(ex, "SetLogPath terminated unexpectedly",
                                                          ErrorCategory.InvalidOperation, this);
                this.ThrowTerminatingError(errorRecord);
            }
        }

        /// <summary>
        /// Log path for VDA log.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ParameterSetName = "LogPath")]
        public string LogPath { get; set; }
    }
}
