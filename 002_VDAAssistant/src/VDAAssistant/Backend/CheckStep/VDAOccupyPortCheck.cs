/*
 * Asks ShellHelper.CheckPortUsed whether the communication ports are free. A true return is a
 * pass. A false return fails the step and publishes the occupied ports and their processes through
 * Data, alongside a reference link.
 */
using System.Collections.Generic;
using System.Linq;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;


namespace VDAAssistant.Backend.CheckStep
{
    //check if VDA communication ports are occupied by other processes
    public class VDAOccupyPortCheck : BaseCheck
    {
        public VDAOccupyPortCheck()
        {
            Name = "VDA Communication Port Availability";
            Description = "Check if VDA communication ports are occupied by other processes";
            FlowType = CommonInterface.CheckType.VDARegistration;
            NeedsAdminPrivilege = true;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
        
            string CurrentMessage = "";

            // Passed by reference so CheckPortUsed can fill or replace it; keys are read as ports
            // and values as processes.
            var occupiedPortsDictionary = new Dictionary<string, string> { };

            if (ShellHelper.CheckPortUsed(ref occupiedPortsDictionary, ref CurrentMessage))
            {
                Result = CommonInterface.CheckStatus.Passed;
                Message = ResourceHelper.TranslateMessage("Correct_VDA_Occupy_Port_Check");
            }
            else
            {
                Result = CommonInterface.CheckStatus.Failed;
                Message = CurrentMessage;
                // The link text set below completes this sentence when the UI shows it, and the
                // log line after the branch appends it the same way.
                Message += " For more information, see ";
                Data = new Dictionary<string, object>();
                // Keys and Values of one Dictionary enumerate in matching order, so the nth port
                // lines up with the nth process, e.g. ports "1,2" with processes "a,b".
                string ports = string.Join(",", occupiedPortsDictionary.Keys.Select(x => x.ToString()).ToArray());
                string processes = string.Join(",", occupiedPortsDictionary.Values.Select(x => x.ToString()).ToArray());
                Data.Add("OccupyPorts", ports);
                Data.Add("OccupyProcesses", processes);
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227521");       
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227521");
                FileLog.Instance.InfoFormat("Port {0} Occupied by Process {1}", ports, processes);
            }

            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");

            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
