/*
 * Declares the contracts shared by the check code: a step carries its own outcome and details, and
 * a process holds the step lists by check group, the counters and the overall result of a run.
 */
using System;
using System.Collections.Generic;

namespace VDAAssistant.CommonInterface
{
    public interface ICheckStep
    {
        int StepNumber { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        bool IsFinished { get; set; }
        /// <summary>
        /// A CheckStatus, whose Passed, Failed and Cancelled values equal the process return codes
        /// 0, 1 and 2.
        /// </summary>
        CheckStatus Result { get; set; }
        string Message { get; set; }
        string RefLink { get; set; }
        string RefLinkText { get; set; }
        string TooltipText { get; set; }
        /// <summary>
        /// Each entry is a CheckStepResult, an internal step with its name, result text and
        /// message, as shown in the step's details.
        /// </summary>
        List<CheckStepResult> ExecutedSteps { get; set; }
        bool NeedsAdminPrivilege { get; set; }
        /// <summary>
        /// The CheckType group that this step belongs to.
        /// </summary>
        CheckType FlowType { get; set; }
        Dictionary<string, Object> Data { get; set; }

        void StartStep();
        /// <summary>
        /// Returns an AutoFixResult with the fix's FixStatus, its message and the command to show.
        /// </summary>
        AutoFixResult FixIt();
    }

    public interface ICheckProcess
    {
        int TotalCheckSteps { get; set; }
        int SuccessCheckStepsCount { get; set; }
        int FailureCheckStepsCount { get; set; }
        int FinishCheckStepsCount { get; set; }
        ICheckStep CurrentCheckStep { get; set; }
        IList<ICheckStep> FinishedCheckSteps { get; set; }
        bool CancelFlag { get; set; }
        bool IsFinished { get; set; }
        bool IsUPMFinished { get; set; }
        /// <summary>
        /// The result of the whole run, as a CheckStatus.
        /// </summary>
        CheckStatus Result { get; set; }
        string Message { get; set; }
        object PropertyLock { get; set; }
        IList<ICheckStep> VDARegistrationCheckSteps { get; set; }
        IList<ICheckStep> SessionLaunchCheckSteps { get; set; }
        IList<ICheckStep> TimezoneRedirectionCheckSteps { get; set; }
        IList<ICheckStep> PVSCheckSteps { get; set; }
        IList<ICheckStep> UpmConfigCheckSteps { get; set; }
        IList<ICheckStep> AllCheckSteps { get; set; }
        string CurrentProgressBarMessage { get; set; }
        string ExceptionMessage { get; set; }
        bool RemoteErrorFlag { get; set; }
        bool RemoteCancelFlag { get; set; }

        void StartCheckByCommand();
    }

    public interface ICommandLine
    {
    }

    public interface IVersion
    {
    }
}
