using System;
using System.Collections.Generic;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.PS.Containers
{
    /// <summary>
    /// This class is used to store the check output.
    /// </summary>
    public sealed class CheckStatus
    {
        /// <summary>
        /// The name of the check command.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Identified the format of the output for handling.
        /// </summary>
        public Guid FormatId { get; set; }

        /// <summary>
        /// The current version of the format.
        /// Primarily used for future expansion.
        /// </summary>
        public Version FormatVersion { get; set; }

        /// <summary>
        /// The result of the check, can be PASS, FAILED or ERROR.
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// A list of error messages for anything unexpected happened, such as exceptions.
        /// </summary>
        public IEnumerable<string> Errors { get; set; }

        /// <summary>
        /// The shape depends on FormatId: a dictionary, a string of XML, or null.
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// Auto fix result: Passed, Failed, Skipped
        /// </summary>
        public string AutoFixResult { get; set; }

        /// <summary>
        /// Auto fix command name
        /// </summary>
        public string AutoFixMethod { get; set; }
        /// <summary>
        /// The result message depends on the status of Autofix. 
        /// If the autofix failed or skipped, this will notify a reason.
        /// </summary>
        public string AutoFixMessage { get; set; }
        /// <summary>
        /// Set only on the aggregate UPM record; null everywhere else.
        /// </summary>
        public List<CheckStepResult> ExecutedSteps { get; set; }
    }

    
}
