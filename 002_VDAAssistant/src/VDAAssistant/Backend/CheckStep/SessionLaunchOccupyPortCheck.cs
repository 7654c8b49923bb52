using System;

namespace VDAAssistant.Backend.CheckStep
{
    public class SessionLaunchOccupyPortCheck : BaseCheck
    {
        public override void StartStep() { throw new NotImplementedException(); }
    }
}
