/*
 * Holds the state shared by every check step: number, status, messages, reference link, tooltip,
 * free-form data, and the list of internal steps it ran. The constructor sets neutral defaults:
 * result NA, empty strings and an empty step list. Derived checks override StartStep to run and
 * fill these values, and FixIt to attempt a repair.
 */
using System;
using System.Collections.Generic;

using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.CommonInterface;


namespace VDAAssistant.Backend.CheckStep
{
    public partial class BaseCheck : ICheckStep
    {
        /// <summary>
        /// base class constructor
        /// </summary>
        public BaseCheck()
        {
            StepNumber = 0;
            IsFinished = false;
            Result = CheckStatus.NA;
            Message = String.Empty;
            RefLink = String.Empty;
            RefLinkText = String.Empty;
            TooltipText = String.Empty;
            Data = null;
            NeedsAdminPrivilege = false;
            // Created here so the AddCheckStepResult helpers can append without a null check.
            ExecutedSteps = new List<CheckStepResult>();
        }

        #region Properties
        public int StepNumber
        {
            get;
            set; 
        }
        public string Name { get; set; }
        public string Description { get; set; }

        public bool IsFinished
        {
            get;
            set;
        }

        public CheckStatus Result
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public string RefLink
        {
            get;
            set;
        }

        public string RefLinkText
        {
            get;
            set;
        }
        /// <summary>
        /// Executed internal steps.
        /// </summary>
        public List<CheckStepResult>  ExecutedSteps
        { 
            get;
            set;
        }
        /// <summary>
        /// Check type NEED AdminPrivileges or NOT
        /// </summary>
        public bool NeedsAdminPrivilege {
            get;
            set; 
        }

        /// <summary>
        /// check flow type
        /// </summary>
        public CheckType FlowType { get; set; }
        #endregion

        #region Interface
        /// <summary>
        /// Derived from TooltipText: any non-empty text gives "Visible", and null or empty gives
        /// "Hidden".
        /// </summary>
        public string IsShowTooltip
        {
            get
            {
                if (!string.IsNullOrEmpty(TooltipText))
                    return "Visible";
                else
                    return "Hidden";
            }
        }


        public string TooltipText
        {
            get;
            set;
        }

        public Dictionary<string, Object> Data
        {
            get;
            set;
        }

        /// <summary>
        /// Does nothing by default; a check that does not override it keeps the constructor
        /// defaults, including Result NA and IsFinished false.
        /// </summary>
        virtual public void StartStep()
        {

        }

        /// <summary>
        /// Default for checks with no automatic repair: it reports Mannual status with an empty
        /// message.
        /// </summary>
        virtual public AutoFixResult FixIt()
        {

            return new AutoFixResult() { Status = FixStatus.Mannual, ResultMessage = "" };
        }
        #endregion
    }
}
