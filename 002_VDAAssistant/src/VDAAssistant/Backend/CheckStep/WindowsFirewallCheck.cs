/*
 * Builds a list of port and direction pairs and asks FirewallHelper.CheckWindowsFirewall whether
 * Windows firewall settings block them. A pass gives a success message. A failure returns the
 * helper's text, the blocked ports through Data and a reference link.
 */
using System.Collections.Generic;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    //check if Windows firewall settings block VDA communication ports
    public class WindowsFirewallCheck : BaseCheck
    {

        public WindowsFirewallCheck()
        {
            Name = "Windows Firewall Configuration";
            Description = "Determine if Windows firewall settings block VDA communication ports";
            FlowType = CommonInterface.CheckType.VDARegistration;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            string CurrentMessage = "";
            string blockPorts = "";

            // The ports and processes to check for
            List<KeyValuePair<Constant.PortDirection, string>> portArray = new List<KeyValuePair<Constant.PortDirection, string>>();
            // Four entries: the agent port inbound, the WCF port outbound, and Variable.AnyPortNum
            // in both directions; the WCF port is stored as text like the others.
            portArray.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.AgentPort));
            portArray.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Outbound, Variable.WCFPort.ToString()));
            portArray.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Inbound, Variable.AnyPortNum));
            portArray.Add(new KeyValuePair<Constant.PortDirection, string>(Constant.PortDirection.Outbound, Variable.AnyPortNum));

            // Starts empty; it and portArray are passed by reference, so the helper may add to or
            // replace them.
            List<KeyValuePair<Constant.PortDirection, string>> processes = new List<KeyValuePair<Constant.PortDirection, string>>();

            // A single firewall group name, handed to the helper with the port list.
            List<string> groupName = new List<string>() { "Obrotro Desktop Service" };
            if (FirewallHelper.CheckWindowsFirewall(ref blockPorts, ref CurrentMessage, ref portArray, ref processes, groupName))
            {
                Result = CheckStatus.Passed;
                Message = ResourceHelper.TranslateMessage("E_Success_Windows_Firewall");
            }
            else
            {
                Result = CheckStatus.Failed;
                Message = CurrentMessage;
                // The link text set below finishes this sentence in the UI and in the log line
                // after the branch.
                Message += " For more information, see ";
                Data = new Dictionary<string, object>();
                // blockPorts holds whatever text the helper wrote, and stays empty if the helper
                // wrote nothing.
                Data.Add("BlockPorts", blockPorts);
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227516");
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227516");
            }

            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");

            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
