/*
 * Runs an ordered list of health-check steps, chosen by a CheckType, and exposes counters, step
 * groups and flags for other threads to read under PropertyLock. The constructor builds the step
 * list, optionally pre-reads VDA registry settings, then fixes TotalCheckSteps. StartCheck and
 * StartRemoteCheck run the local or remote pass on a new thread, while StartCheckByCommand runs it
 * on the caller's thread. The local pass runs each step, folds its result into the counters,
 * treats the UPM entries as one block, and ends by setting the overall Result, Message and
 * Variable.ReturnCode. Setting CancelFlag stops the pass before the next step.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.Backend.Remote;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.Hotfix;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.WorkFlow
{
    /// <summary>
    /// One instance covers one pass over its step list: the counters, flags and lists are set only
    /// in the constructor and are never reset here.
    /// </summary>
    public class RegistrationCheckProcess : ICheckProcess
    {
        public RegistrationCheckProcess(CheckType checkType = CheckType.Complete)
        {
            SkipFlag = false;
            CancelFlag = false;
            IsFinished = false;
            IsUPMFinished = false;

            RemoteErrorFlag = false;
            RemoteCancelFlag = false;

            SuccessCheckStepsCount = 0;
            FailureCheckStepsCount = 0;
            FinishCheckStepsCount = 0;

            FinishedCheckSteps = new List<ICheckStep>();
            VDARegistrationCheckSteps = new List<ICheckStep>();
            SessionLaunchCheckSteps = new List<ICheckStep>();
            TimezoneRedirectionCheckSteps = new List<ICheckStep>();
            PVSCheckSteps = new List<ICheckStep>();
            UpmConfigCheckSteps = new List<ICheckStep>();

            // BuildCheckSteps creates AllCheckSteps, which both BeforeCheckHandling and the
            // TotalCheckSteps count read, so it has to run first.
            BuildCheckSteps(checkType);
            BeforeCheckHandling(checkType);
            TotalCheckSteps = AllCheckSteps.Count;
            PropertyLock = new object();
            ExceptionMessage = string.Empty;

        }

        /// <summary>
        /// Returns at once; while the pass runs, progress is visible only through this object's
        /// properties.
        /// </summary>
        public void StartCheck()
        {
            Thread checkThread = new Thread(new ThreadStart(CheckProcess));
            checkThread.Start();
        }
        /// <summary>
        /// Same as StartCheck, but the new thread hands this object to RemoteRunHelper.
        /// </summary>
        public void StartRemoteCheck()
        {
            Thread checkThread = new Thread(new ThreadStart(RemoteCheckProcess));
            checkThread.Start();
        }

        /// <summary>
        /// Runs synchronously on the calling thread: remote when Variable.RemoteCheckEnabled is
        /// set, local otherwise.
        /// </summary>
        public void StartCheckByCommand()
        {
            if (Variable.RemoteCheckEnabled)
            {
                RemoteCheckProcess();
                return;
            }
            CheckProcess();
        }

        private void RemoteCheckProcess()
        {
            RemoteRunHelper remoteCheck = new RemoteRunHelper(this);
            remoteCheck.Run();          
        }


        private void CheckProcess()
        {
            FileLog.Instance.Info("");
            FileLog.Instance.Info("Start VDA health check...");
            // Stored globally so that the running time can be computed once the loop ends.
            Variable.CheckBeginningTime = DateTime.Now;
            try
            {
                for (var i = 0; i < TotalCheckSteps; i++)
                {
                    // The cancel test and the switch of CurrentCheckStep happen together under the
                    // lock, so a reader holding PropertyLock sees a current step that is already
                    // in its group. StartStep runs outside the lock, so readers are not blocked
                    // while a long step is running.
                    lock (PropertyLock)
                    {
                        // Returning here skips the running-time and final-result block below;
                        // detectCancellation has already set IsFinished, Result and the return
                        // code.
                        if (detectCancellation())
                        {
                            return;
                        }

                        CurrentCheckStep = AllCheckSteps[i];
                        addCurrentCheckStepToGroup();
                    }

                    // A skipped step still goes through the counting below. It counts as finished
                    // but as neither passed nor failed, since its Result is Skipped.
                    if (!detectSkipFlag())
                    {
                        CurrentCheckStep.StartStep();
                    }

                    // The first UPM entry reached runs the whole UPM group.
                    // handleUpmConfigCheckStep raises FinishCheckStepsCount by exactly
                    // Constant.TotalUpmConfigChecks, and the index jump then lands on the first
                    // step after the group. Example: in a Complete run with PVS enabled, 21 steps
                    // come first and the UPM entry is at index 21. The count goes from 21 to 21
                    // plus the total, and the loop resumes at that index, which is the
                    // live-session check when it is enabled.
                    if (CurrentCheckStep.FlowType.Equals(CheckType.UpmConfig))
                    {
                        handleUpmConfigCheckStep();
                        // The UPM step waits until the whole UPM group is done and
                        // FinishCheckStepsCount has been raised by 35, so setting the index to one
                        // less than that count skips the other 34 UPM entries and the loop goes on
                        // with the step after them. This only lines up if the UPM entries come
                        // after every other local step, as BuildCheckSteps adds them.
                        i = FinishCheckStepsCount - 1;
                        IsUPMFinished = true;
                        // Skips the counting and the FinishedCheckSteps add below, because
                        // handleUpmConfigCheckStep has already done both for the whole group.
                        continue;
                    }

                    if (CurrentCheckStep.Result == CheckStatus.Failed)
                    {
                        // A failure in step 1 or 2 sets SkipFlag, so every later step is marked
                        // Skipped instead of being run. For example, if DomainMembershipCheck
                        // (step 2 of a Complete run) fails, steps 3 onward are skipped. Step
                        // numbers restart for each check type, so in a SessionLaunch run this
                        // applies to that list's first two steps.
                        if(CurrentCheckStep.StepNumber < 3)
                        {
                            SkipFlag = true;
                        }
                        FailureCheckStepsCount++;
                    }
                    else if (CurrentCheckStep.Result == CheckStatus.Passed)
                    {
                        SuccessCheckStepsCount++;
                    }

                    FinishedCheckSteps.Add(CurrentCheckStep);
                    FinishCheckStepsCount++;
                }
            }
            catch (Exception ex)
            {
                // An exception from any step ends the loop. The extra failure count makes the
                // final result Failed even when no step result was Failed.
                FailureCheckStepsCount++;
                ExceptionMessage = string.Format("VDA health check FAILED: {0}", ex.Message);
                FileLog.Instance.ErrorFormat("VDA health check FAILED: {0}", ex);
            }

            // Stored in whole seconds; Convert.ToInt32 rounds the fractional total, so 12.6 s
            // becomes 13.
            TimeSpan span = DateTime.Now - Variable.CheckBeginningTime;
            Variable.CheckRunningTime = Convert.ToInt32(span.TotalSeconds);

            // IsFinished and the final Result and Message are set in the same locked block, so a
            // reader holding PropertyLock that sees IsFinished also sees the final result.
            lock (PropertyLock)
            {
                IsFinished = true;

                verifyFailureCheckStepsCount();

                FileLog.Instance.Info("End VDA Local Check...");
            }
        }
        /// <summary>
        /// Called once per step while PropertyLock is held. A cancel set during a step takes effect
        /// before the next step starts. The method sets IsFinished and the result itself because
        /// this path skips the normal end block.
        /// </summary>
        private bool detectCancellation()
        {
            if (CancelFlag)
            {
                IsFinished = true;
                Result = CheckStatus.Cancelled;
                Message = "Current VDA health check was cancelled.";
                FileLog.Instance.Info(Message);
                Variable.ReturnCode = (int)Result;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a fresh lookup on every call that maps four flow types to their group lists. A
        /// step is grouped before it runs. Steps of any other flow type, UpmConfig included, are
        /// not grouped here; UPM results are added to their list in handleUpmConfigCheckStep.
        /// </summary>
        private void addCurrentCheckStepToGroup()
        {
            Dictionary<CheckType, IList<ICheckStep>> stepGroups = new Dictionary<CheckType, IList<ICheckStep>>();
            stepGroups.Add(CheckType.VDARegistration, VDARegistrationCheckSteps);
            stepGroups.Add(CheckType.SessionLaunch, SessionLaunchCheckSteps);
            stepGroups.Add(CheckType.PVSLicenseStatus, PVSCheckSteps);
            stepGroups.Add(CheckType.TimezoneRedirection, TimezoneRedirectionCheckSteps);

            if (stepGroups.ContainsKey(CurrentCheckStep.FlowType))
            {
                stepGroups[CurrentCheckStep.FlowType].Add(CurrentCheckStep);
            }
        }

        /// <summary>
        /// SkipFlag is tested first. Otherwise, steps that need admin rights are skipped when
        /// Variable.SkipAdminCheck is set. In both cases the step is marked finished and Skipped
        /// without StartStep being called.
        /// </summary>
        private bool detectSkipFlag()
        {
            if (SkipFlag)
            {
                CurrentCheckStep.IsFinished = true;
                CurrentCheckStep.Result = CheckStatus.Skipped;
                CurrentCheckStep.Message = ResourceHelper.TranslateMessage("Step_Skipped");

                return true;
            }

            if (Variable.SkipAdminCheck && CurrentCheckStep.NeedsAdminPrivilege)
            {
                FileLog.Instance.InfoFormat("SkipAdminCheck enabled, skip [{0}] ", CurrentCheckStep.Name);
                CurrentCheckStep.IsFinished = true;
                CurrentCheckStep.Result = CheckStatus.Skipped;
                CurrentCheckStep.Message = ResourceHelper.TranslateMessage("Step_Skipped");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Waits for the UPM step that was just started to stop being busy, then copies its
        /// per-check results and counters into this process. The variable before tracks how much of
        /// FinishCheckStepsCount was already added while polling, so the final top-up adds only the
        /// rest. For example, with a total of 35, if polling saw 20 finished, 15 more are added at
        /// the end. The cast requires that a step with FlowType UpmConfig is an UpmConfigCheck;
        /// otherwise it throws into CheckProcess's catch.
        /// </summary>
        private void handleUpmConfigCheckStep()
        {
            int before = 0;      
            FileLog.Instance.Debug("upm");
            UpmConfigCheck upmStep = ((UpmConfigCheck)CurrentCheckStep);
            // 20190627: Remote check do not support progressbar, wait here.
            if (Variable.RemoteCheckEnabled)
            {
                // The remote path polls every 500 ms and adds nothing during the wait; before
                // stays 0, so the whole group total is added at the end.
                while (upmStep.IsBusy)
                {
                    Thread.Sleep(500);
                }
            }
            else
            {
                // The local path polls every 2 s and raises FinishCheckStepsCount as the group
                // progresses, so the count grows while the UPM checks run.
                while (upmStep.IsBusy)
                {
                    int current = upmStep.GetFinishCheckStepsCount();
                    if (current > 0 && before != current)
                    {
                        FinishCheckStepsCount += (current - before);
                        before = current;
                    }

                    Thread.Sleep(2000);
                }
            }
            
            // Only the individual UPM results go into FinishedCheckSteps, not the UpmConfigCheck
            // step itself.
            for (int i = 0; i < upmStep.ResultList.Count; i++)
            {
                FinishedCheckSteps.Add(upmStep.ResultList[i]);
                UpmConfigCheckSteps.Add(upmStep.ResultList[i]);
            }

            // The group's own counters are added here, which is why CheckProcess does not count
            // the UPM step's Result again.
            FailureCheckStepsCount += upmStep.FailureCheckStepsCount;
            SuccessCheckStepsCount += upmStep.SuccessCheckStepsCount;
            FinishCheckStepsCount += Constant.TotalUpmConfigChecks - before;
        }



        // to apply the check results on overall status data
        //  "Result" & "Message" 2 attributes
        private void verifyFailureCheckStepsCount()
        {
            // Any failure, whether from a step or from the exception path, makes the overall
            // result Failed. Skipped steps are not counted, so a run in which every step was
            // skipped still reports Passed.
            if (FailureCheckStepsCount > 0)
            {
                Result = CheckStatus.Failed;
                Message = "Please fix the issues then check again. See below list for details.";

                FileLog.Instance.Info("One or more tests failed. Review the results and recommended actions for the failed test. Then run the health check again.");
            }
            else
            {
                Result = CheckStatus.Passed;
                Message = "Your VDA is able to register itself to Controller.";

                FileLog.Instance.Info("All tests passed. The VDA can communicate and register with the Controller.");
            }

            // The return code is the numeric CheckStatus value, the same mapping that the cancel
            // path uses.
            Variable.ReturnCode = (int)Result;
        }
        /// <summary>
        /// Only SessionLaunch and TimezoneRedirection runs get this step. It reads the VDA install
        /// and configuration registry values before any step runs. The early return skips that
        /// reading when the first step carries the installation check's name.
        /// </summary>
        private void BeforeCheckHandling(CheckType checkType)
        {
            if (checkType.Equals(CheckType.SessionLaunch) || checkType.Equals(CheckType.TimezoneRedirection))  
            {
                FileLog.Instance.Info("Pre handling before check steps.");
                if (AllCheckSteps.Count > 0)
                {
                    if (AllCheckSteps[0].Name == "VDA Software Installation")
                    {
                        return;
                    }

                    ////pre handling to get VDA config settings
                    FileLog.Instance.Info("Pre handling to get VDA config settings.");
                    string installerArgs = "";
                    CheckStepResult regResult = new CheckStepResult();
                    RegistryAccessHelper.CheckVDAInstallRegistryKey(ref installerArgs, ref regResult);
                    RegistryAccessHelper.GetVDAConfiguredRegistryKey();
                }
            }
        }

        /// <summary>
        /// StepNumber counts 1, 2, 3 … in list order within each check type, so the "&lt; 3" test
        /// in CheckProcess refers to the first two steps of whichever list was built. In a Complete
        /// run, the UPM entries follow the fixed steps and the optional PVS check, and the
        /// live-session check, when enabled, comes after them.
        /// </summary>
        private void BuildCheckSteps(CheckType checkType)
        {
            int stepnumber = 0;
            AllCheckSteps = new List<ICheckStep>();

            if (checkType.Equals(CheckType.Complete))
            {      
                AllCheckSteps.Add(new VDAInstallationCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new DomainMembershipCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDAOccupyPortCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDAServiceStatusCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new WindowsFirewallCheck() { StepNumber = ++stepnumber });

                AllCheckSteps.Add(new DDCConnectionCheck() { StepNumber = ++stepnumber });

                AllCheckSteps.Add(new DDCTimeSyncCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDARegistrationStatusCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchOccupyPortCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchServiceStatusCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchBlackScreenCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchApplicationLaunchCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchWindowsFirewallCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDARemoteDesktopServicesClientAccessLicensesCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDAApplicationLaunchPathCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new TimezoneRedirectionWindowsHotfixCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new TimezoneRedirectionUseLocalTimeOfClientPolicyCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new UviDriverHookCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new LogonDurationCheck() { StepNumber = ++stepnumber });

                // stepnumber is passed by ref, so the optional steps continue the numbering and
                // the live-session check below continues after them.
                addOptionalChecks(AllCheckSteps, ref stepnumber);

            }
            else if (checkType.Equals(CheckType.VDARegistration))
            {
                AllCheckSteps.Add(new VDAInstallationCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new DomainMembershipCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDAOccupyPortCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDAServiceStatusCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new WindowsFirewallCheck() { StepNumber = ++stepnumber });

                AllCheckSteps.Add(new DDCConnectionCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new DDCTimeSyncCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDARegistrationStatusCheck() { StepNumber = ++stepnumber });
            }
            else if (checkType.Equals(CheckType.SessionLaunch))
            {
                AllCheckSteps.Add(new SessionLaunchOccupyPortCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchServiceStatusCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchWindowsFirewallCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchBlackScreenCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new SessionLaunchApplicationLaunchCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDARemoteDesktopServicesClientAccessLicensesCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new VDAApplicationLaunchPathCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new UviDriverHookCheck() { StepNumber = ++stepnumber });
            }
            else if (checkType.Equals(CheckType.TimezoneRedirection))
            {
                AllCheckSteps.Add(new TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck() { StepNumber = ++stepnumber });
                AllCheckSteps.Add(new TimezoneRedirectionUseLocalTimeOfClientPolicyCheck() { StepNumber = ++stepnumber });
            }

            else if (checkType.Equals(CheckType.PVSLicenseStatus))
            {
                AllCheckSteps.Add(new PVSLicenseStatusCheck() { StepNumber = ++stepnumber });
            }
            else if (checkType.Equals(CheckType.UpmConfig))
            {
                // In an UpmConfig-only run the first entry, at index 0, runs the whole group, and
                // the index jump then ends the loop.
                for (int i = 0; i < Constant.TotalUpmConfigChecks; i++)
                {
                    AllCheckSteps.Add(new UpmConfigCheck() { StepNumber = ++stepnumber });
                }
            }

            // Advanced Check : launch a live session
            if (checkType.Equals(CheckType.Complete) || checkType.Equals(CheckType.SessionLaunch))
            {
                // The live-session check is appended last, after any optional checks, and only in
                // Complete and SessionLaunch runs.
                if (Variable.LiveSessionCheckParameters.CQLCheckEnabled)
                {
                    AllCheckSteps.Add(new LaunchLiveSessionCheck() { StepNumber = ++stepnumber });
                }
            }
        }

        /// <summary>
        /// The parameter shadows the AllCheckSteps property; the method appends to whichever list
        /// is passed in and advances n once per added step.
        /// </summary>
        private void addOptionalChecks(IList<ICheckStep> AllCheckSteps, ref int n)
        {
            if (Variable.PVSCheckEnabled)
            {
                AllCheckSteps.Add(new PVSLicenseStatusCheck() { StepNumber = ++n });
            }

            if (Variable.UPMCheckEnabled)
            {
                for (int i = 0; i < Constant.TotalUpmConfigChecks; i++)
                {
                    AllCheckSteps.Add(new UpmConfigCheck() { StepNumber = ++n });
                }
            }
        }

        /// <summary>
        /// Fixed in the constructor as AllCheckSteps.Count and used as the loop bound in
        /// CheckProcess.
        /// </summary>
        public int TotalCheckSteps { get; set; }

        public int SuccessCheckStepsCount { get; set; }

        public int FailureCheckStepsCount { get; set; }

        /// <summary>
        /// Counts finished steps, skipped ones included, and adds one for each UPM entry. It also
        /// sets the loop index after the UPM group, so it must grow by exactly one per non-UPM
        /// step.
        /// </summary>
        public int FinishCheckStepsCount { get; set; }

        public ICheckStep CurrentCheckStep { get; set; }

        public IList<ICheckStep> FinishedCheckSteps { get; set; }

        /// <summary>
        /// Once set during a pass, it stays set for the rest of that pass.
        /// </summary>
        public bool SkipFlag { get; set; }

        public IList<ICheckStep> CurrentCheckingSteps { get; set; }

        /// <summary>
        /// Read once per step under PropertyLock; setting it stops the pass before the next step.
        /// </summary>
        public bool CancelFlag { get; set; }

        public bool IsFinished { get; set; }

        public bool IsUPMFinished { get; set; }

        public CheckStatus Result { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Guards CurrentCheckStep, the step groups and the final status fields while other threads
        /// read progress.
        /// </summary>
        public object PropertyLock { get; set; }

        public IList<ICheckStep> VDARegistrationCheckSteps { get; set; }

        public IList<ICheckStep> SessionLaunchCheckSteps { get; set; }

        public IList<ICheckStep> TimezoneRedirectionCheckSteps { get; set; }

        public IList<ICheckStep> PVSCheckSteps { get; set; }

        public IList<ICheckStep> UpmConfigCheckSteps { get; set; }

        public IList<ICheckStep> AllCheckSteps { get; set; }

        public string CurrentProgressBarMessage { get; set; }

        /// <summary>
        /// Empty unless the loop in CheckProcess ended with an exception, in which case it holds
        /// the formatted failure text.
        /// </summary>
        public string ExceptionMessage { get; set; }

        public bool RemoteErrorFlag { get; set; }
        public bool RemoteCancelFlag { get; set; }

    }
}
