/*
 * Session-launch check step that lists the ports the VDA's session services should own, passes
 * them to ShellHelper.CheckPortUsed and maps its answer to Passed, Failed or Warning. Settings
 * shared in Variable shape the list: the server/desktop flag picks each port's expected holder,
 * and the SSL, Spyder and audio RTP flags add ports. On a warning, the occupied ports and their
 * processes go into Data and the log.
 */
using System.Collections.Generic;
using System.Linq;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    //check if session launch communication ports are occupied by other processes
    public class SessionLaunchOccupyPortCheck : BaseCheck
    {
        public SessionLaunchOccupyPortCheck()
        {
            Name = "Session Launch Communication Port Availability";
            Description = "Check if session launch communication ports are occupied by other processes";
            FlowType = CheckType.SessionLaunch;
            NeedsAdminPrivilege = true;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            // Filled by CheckPortUsed; becomes the whole message on failure and is appended on a
            // warning.
            string CurrentMessage = "";
            var occupiedPortsDictionary = new Dictionary<string, string> { };

            // The ICA listener holds the session ports: Remote Desktop Services (TermService) on a
            // server OS, the ICA service on a desktop OS. The audio service holds the RTP ports.
            string icaHolder = Variable.BIsServerOs ? Constant.ServerOSService : Constant.DesktopOSService;
            // Each entry pairs a protocol and port with the service expected to hold it.
            var ports = new List<(string Protocol, string Port, string Holder)>
            {
                ("TCP", Variable.ICAPort, icaHolder),
                ("TCP", Variable.XTEPort, icaHolder),
                ("TCP", Variable.WebSockPort, icaHolder)
            };
            if (Variable.SSLEnabled)
            {
                ports.Add(("TCP", Variable.SSLPort, icaHolder));
            }
            if (Variable.SpyderEnabled)
            {
                // On a server OS the UDP ports have their own expected service; a desktop OS uses
                // the same service as for TCP.
                string udpHolder = Variable.BIsServerOs ? Constant.ServerOSService_UDP : Constant.DesktopOSService;
                ports.Add(("UDP", Variable.ICAPort, udpHolder));
                ports.Add(("UDP", Variable.XTEPort, udpHolder));
            }
            if (Variable.AudioRTPEnabled)
            {
                // One UDP entry per RTP port, each expected to be held by the audio service.
                ports.AddRange(Variable.AudioRTPPorts.Select(port => ("UDP", port, Constant.AudioService)));
            }

            // A false return counts as a warning only when some occupied port came back.
            if (ShellHelper.CheckPortUsed(ports, ref occupiedPortsDictionary, ref CurrentMessage))
            {
                Result = CheckStatus.Passed;
                Message = ResourceHelper.TranslateMessage("C_Success_Port_Access");
            }
            else if (occupiedPortsDictionary.Count == 0)
            {
                // The port table could not be read.
                Result = CheckStatus.Failed;
                Message = CurrentMessage;
            }
            else
            {
                Result = CheckStatus.Warning;
                Message = ResourceHelper.TranslateMessage("I_Warning_Session_Launch_Occupy_Port_Check") + " " + CurrentMessage;
                Message += " For more information, see ";
                // Keys and Values enumerate in matching order, so {"1494":"a.exe","2598":"b.exe"}
                // gives "1494,2598" and "a.exe,b.exe".
                Data = new Dictionary<string, object>
                {
                    { "OccupyPorts", string.Join(",", occupiedPortsDictionary.Keys) },
                    { "OccupyProcesses", string.Join(",", occupiedPortsDictionary.Values) }
                };
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227521");
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227521");
                FileLog.Instance.InfoFormat("Port {0} Occupied by Process {1}", Data["OccupyPorts"], Data["OccupyProcesses"]);
            }

            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");

            // Set only after Result and Message hold their final values.
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
