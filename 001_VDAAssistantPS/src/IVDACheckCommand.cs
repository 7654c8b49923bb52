/*
 * Contract for check commands: turn one check step into the CheckStatus records written as its
 * output.
 */
using VDAAssistant.CommonInterface;
using VDAAssistant.PS.Containers;
using CheckStatus = VDAAssistant.PS.Containers.CheckStatus;

namespace VDAAssistant.PS
{
    /// <summary>
    /// The interface of VDACheckCommand.
    /// </summary>
    public interface IVDACheckCommand
    {
        CheckStatus[] GetResults(ICheckStep step);
    }
}
