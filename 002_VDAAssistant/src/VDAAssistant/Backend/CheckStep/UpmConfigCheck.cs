using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Obrotro.Upm.ConfigCheck;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    /// <summary>
    /// Profile management configuration check. The workflow adds it 35 times but starts only the
    /// first: StartStep runs the profile management configuration checker on a worker thread and
    /// returns; while IsBusy, each item the checker reports is added to ResultList as a finished
    /// step of its own. The checker's XML report is left at Variable.UPMConfigCheckXmlPath.
    /// </summary>
    public class UpmConfigCheck : BaseCheck
    {
        private const string ReportFileName = "UPMCheckConfigXml.xml";

        public UpmConfigCheck()
        {
            Name = "User Profile Management Config Check";
            Description = "Check the configuration of Obrotro Profile Management";
            FlowType = CheckType.UpmConfig;
        }

        public bool IsBusy { get; set; }

        public List<UpmConfigCheck> ResultList { get; set; } = new List<UpmConfigCheck>();

        public int FailureCheckStepsCount { get; set; }

        public int SuccessCheckStepsCount { get; set; }

        /// <summary>
        /// The number of items checked so far.
        /// </summary>
        public int GetFinishCheckStepsCount() { return ResultList.Count; }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            IsBusy = true;
            new Thread(runChecker) { IsBackground = true }.Start();
        }

        private void runChecker()
        {
            int warnings = 0;
            try
            {
                UpmConfigChecker checker = new UpmConfigChecker();
                Variable.UpmVersion = checker.Version;
                Variable.UpmConfigDict = new Dictionary<string, string>(checker.Settings);
                foreach (CheckItem item in checker.Check())
                {
                    UpmConfigCheck step = addItem(item);
                    if (step.Result == CheckStatus.Failed)
                        FailureCheckStepsCount++;
                    else if (step.Result == CheckStatus.Passed)
                        SuccessCheckStepsCount++;
                    else
                        warnings++;
                }

                string xmlPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Variable.localLogPath)), ReportFileName);
                checker.SaveReport(xmlPath);
                Variable.UPMConfigCheckXmlPath = xmlPath;

                Result = FailureCheckStepsCount > 0 ? CheckStatus.Failed : (warnings > 0 ? CheckStatus.Warning : CheckStatus.Passed);
                Message = ResourceHelper.TranslateMessage("UPM_Config_Check_Result", SuccessCheckStepsCount, ResultList.Count, FailureCheckStepsCount, warnings);
            }
            catch (Exception e)
            {
                // The checker could not run: this step itself is added as a failed item.
                Result = CheckStatus.Failed;
                Message = ResourceHelper.TranslateMessage("Hint_Exception", e.Message);
                FileLog.Instance.Error(Message);
                FailureCheckStepsCount++;
                ResultList.Add(this);
            }

            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
            IsBusy = false;
        }

        /// <summary>
        /// One checker item as a finished step. Its two log lines have the form that the remote
        /// log parser reads back (UI message, then the step's name and result).
        /// </summary>
        private UpmConfigCheck addItem(CheckItem item)
        {
            UpmConfigCheck step = new UpmConfigCheck()
            {
                StepNumber = StepNumber + ResultList.Count,
                Name = item.Title,
                Message = item.Info,
                IsFinished = true
            };
            // The checker's failing state is "Error".
            if (item.State == "Passed")
                step.Result = CheckStatus.Passed;
            else if (item.State == "Warning")
                step.Result = CheckStatus.Warning;
            else
                step.Result = CheckStatus.Failed;

            FileLog.Instance.DebugFormat("[UI Message] {0}", step.Message + ".");
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", step.StepNumber, step.Name, step.Result);
            ResultList.Add(step);
            return step;
        }
    }
}
