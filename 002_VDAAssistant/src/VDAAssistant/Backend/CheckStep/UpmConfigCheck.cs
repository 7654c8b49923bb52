using System;
using System.Collections.Generic;

namespace VDAAssistant.Backend.CheckStep
{
    public class UpmConfigCheck : BaseCheck
    {
        public bool IsBusy { get; set; }

        public List<UpmConfigCheck> ResultList { get; set; } = new List<UpmConfigCheck>();

        public int FailureCheckStepsCount { get; set; }

        public int SuccessCheckStepsCount { get; set; }

        public int GetFinishCheckStepsCount() { throw new NotImplementedException(); }

        public override void StartStep() { throw new NotImplementedException(); }
    }
}
