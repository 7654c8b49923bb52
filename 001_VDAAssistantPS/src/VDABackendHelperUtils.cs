/*
 * Starts a new VDA installation check step and reports true only if, once StartStep returns, the
 * step is finished with a Passed result.
 */
using System.Security;
using System.Security.Principal;
using VDAAssistant.Backend.CheckStep;
using VDAAssistant.CommonInterface.Utils;

namespace VDAAssistant.PS
{
    internal class VDABackendHelperUtils
    {
        internal static bool IsVDAInstalledLocally()
        {
            VDAInstallationCheck step = new VDAInstallationCheck();
            step.StartStep();
            return step.IsFinished && step.Result == CommonInterface.CheckStatus.Passed;
        }
    }
}
