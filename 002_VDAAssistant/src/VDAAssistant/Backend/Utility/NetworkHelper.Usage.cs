using System;
using System.Collections.Generic;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        public static void UploadCEIPToGA(IList<ICheckStep> steps, CheckStatus result, IList<ICheckStep> upmSteps) { throw new NotImplementedException(); }
    }
}
