using System;
using System.Collections.Generic;
using System.Linq;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class ShellHelper
    {
        /// <summary>
        /// Checks the VDA's registration port. The broker agent listens on it through http.sys, so on
        /// a sound VDA the System process holds it.
        /// </summary>
        public static bool CheckPortUsed(ref Dictionary<string, string> occupiedPorts, ref string message)
        {
            var ports = new List<(string Protocol, string Port, string Holder)> { ("TCP", Variable.WCFPort.ToString(), "System") };
            return CheckPortUsed(ports, ref occupiedPorts, ref message);
        }

        /// <summary>
        /// True when none of the ports is held by a process other than its holder (a process or a
        /// service name): a listening TCP socket or a UDP socket on it. The port table comes from
        /// "netstat -abno", which needs administrator rights. occupiedPorts gets each occupied port
        /// with the process that holds it.
        /// </summary>
        public static bool CheckPortUsed(List<(string Protocol, string Port, string Holder)> ports, ref Dictionary<string, string> occupiedPorts, ref string message)
        {
            string output = "";
            if (!CreateProcess("netstat", "-abno", ref output, true))
            {
                FileLog.Instance.Error(output);
                message = ResourceHelper.TranslateMessage("C_Fail_Access_Permission");
                return false;
            }

            // Each row is followed by its owner: the service name, if any, then the program in brackets.
            var rows = new List<PortRow>();
            foreach (string line in output.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                string[] columns = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if ((columns[0] == "TCP" || columns[0] == "UDP") && columns.Length >= 4)
                {
                    string pid = columns[columns.Length - 1];
                    rows.Add(new PortRow
                    {
                        Protocol = columns[0],
                        Port = columns[1].Substring(columns[1].LastIndexOf(':') + 1),
                        State = columns.Length > 4 ? columns[3] : "",
                        Service = "",
                        Process = pid == "4" ? "System" : "PID " + pid
                    });
                }
                else if (rows.Count > 0 && line.StartsWith("["))
                {
                    rows.Last().Process = line.Trim('[', ']');
                }
                else if (rows.Count > 0 && !line.StartsWith("Can not obtain ownership information"))
                {
                    rows.Last().Service = line;
                }
            }

            foreach (var port in ports)
            {
                foreach (PortRow row in rows.Where(x => x.Protocol == port.Protocol && x.Port == port.Port && (x.Protocol == "UDP" || x.State == Constant.ListeningStatus)))
                {
                    if (!port.Holder.Equals(row.Service, StringComparison.OrdinalIgnoreCase) && !port.Holder.Equals(row.Process, StringComparison.OrdinalIgnoreCase))
                    {
                        occupiedPorts[port.Port] = row.Process;
                    }
                }
            }

            if (occupiedPorts.Count == 0)
            {
                return true;
            }
            FileLog.Instance.Info(ResourceHelper.TranslateMessage("Hint_VDA_Occupy_Port_Details", string.Join(", ", occupiedPorts.Select(x => x.Key + " " + x.Value))));
            message = ResourceHelper.TranslateMessage("C_Fail_Port_Occupied", string.Join(",", occupiedPorts.Keys));
            return false;
        }

        /// <summary>A row of the port table: a socket and the service and process that own it.</summary>
        private class PortRow
        {
            public string Protocol, Port, State, Service, Process;
        }
    }
}
