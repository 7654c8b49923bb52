using System;

namespace VDAAssistant.Backend.CheckStep
{
    public class UviDriverHookCheck : BaseCheck
    {
        public override void StartStep() { throw new NotImplementedException(); }
    }
}
