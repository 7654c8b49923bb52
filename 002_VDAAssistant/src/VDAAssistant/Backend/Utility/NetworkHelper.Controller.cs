using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Obrotro.Cds.ADSupport;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        /// <summary>
        /// Its DataBasePath value names the folder of the hosts file.
        /// </summary>
        private const string TcpipParametersPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        private const string AutoUpdateFileName = "AutoUpdateListOfDDCs.ini";
        private const int ConnectTimeoutMilliseconds = 3000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW")]
        private static extern uint GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, uint size, string fileName);

        /// <summary>
        /// Fills Variable.HostsFileEntries from the hosts file: each name with the address of the
        /// first line naming it. A file that can't be read leaves no entries.
        /// </summary>
        public static void ReadHostsFile()
        {
            Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string folder = Registry.GetValue(TcpipParametersPath, "DataBasePath", null) as string
                    ?? Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), "System32", "drivers", "etc");
                foreach (string line in File.ReadAllLines(Path.Combine(folder, "hosts")))
                {
                    string[] parts = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 1; i < parts.Length; i++)
                    {
                        if (!entries.ContainsKey(parts[i]))
                        {
                            entries.Add(parts[i], parts[0]);
                        }
                    }
                }
                FileLog.Instance.DebugFormat("Hosts file entries: {0}", string.Join(", ", entries.Select(e => e.Key + "=" + e.Value)));
            }
            catch (Exception ex)
            {
                FileLog.Instance.Info(ResourceHelper.TranslateMessage("Error_Hosts_File") + " " + ex.Message);
            }
            Variable.HostsFileEntries = entries;
        }

        /// <summary>
        /// The controllers of the VDA's ListOfDDCs registry value are reached on the registration
        /// port. True when one is; error then tells of those that are not.
        /// </summary>
        public static bool CheckVdaListOfDdc(ref string error)
        {
            string[] ddcs = Variable.DDCAddresses.Where(a => !string.IsNullOrEmpty(a)).ToArray();
            if (ddcs.Length == 0)
            {
                error = ResourceHelper.TranslateMessage("F_Fail_List_DDC_Empty");
                FileLog.Instance.Info(ResourceHelper.TranslateMessage("Hint_DDC_Connection_Registry", error));
                return false;
            }
            return QueryControllers(ddcs, "Correct_DDC_Connection_3", "Fail_Communication_With_DDC_3", ref error);
        }

        /// <summary>
        /// The controllers named by ListOfDDCs in the VdaData section of the personality file (the
        /// MCS one, else the legacy one) are reached on the registration port.
        /// </summary>
        public static bool CheckPersonalityFileSetting(ref string error)
        {
            foreach (string file in new[] { Constant.PersonalityIniFileSpec, Constant.LegacyPersonalityIniFileSpec })
            {
                string ddcs = ReadIniValue(file, Constant.VdaDataSection, Constant.ListOfDdcsMember);
                if (ddcs.Length > 0)
                {
                    FileLog.Instance.DebugFormat("{0}: {1}={2}", file, Constant.ListOfDdcsMember, ddcs);
                    return QueryControllers(SplitList(ddcs), "Correct_DDC_Connection_2", "Hint_DDC_Connection_Personality", ref error);
                }
            }
            error = ResourceHelper.TranslateMessage("Error_DDCConnection_PersonalityFileSetting");
            FileLog.Instance.Info(error);
            return false;
        }

        /// <summary>
        /// The farm's controllers found in the directory are reached on the registration port.
        /// </summary>
        public static bool CheckActiveDirectoryLookup(string farmGuid, ref string error)
        {
            try
            {
                using (IAdSupportProvider provider = AdSupport.CreateProvider())
                {
                    IAdFarm farm = provider.FindFarmByGuid(farmGuid);
                    if (farm == null)
                    {
                        error = ResourceHelper.TranslateMessage("Hint_DDC_Connection_GUID_AD", farmGuid);
                        FileLog.Instance.Info(error);
                        return false;
                    }
                    string[] ddcs = farm.FindControllers().Select(c => c.ControllerDns).ToArray();
                    if (ddcs.Length == 0)
                    {
                        error = ResourceHelper.TranslateMessage("Fail_Communication_With_DDC_1");
                        FileLog.Instance.Info(error);
                        return false;
                    }
                    return QueryControllers(ddcs, "Correct_DDC_Connection_1", "Hint_DDC_Connection_GUID_AD", ref error);
                }
            }
            catch (Exception ex)
            {
                error = ResourceHelper.TranslateMessage("Hint_DDC_Connection_GUID_AD", ex.Message);
                FileLog.Instance.Error(error);
                return false;
            }
        }

        /// <summary>
        /// The controllers that the broker agent's auto-update last saved (ListOfDDCs in the VdaData
        /// section of its file in the VDA's install folder).
        /// </summary>
        public static bool CheckAutoUpdateFile(out string[] list, ref string error)
        {
            list = SplitList(ReadIniValue(Path.Combine(Variable.VDAInstallPath, AutoUpdateFileName), Constant.VdaDataSection, Constant.ListOfDdcsMember));
            if (list.Length == 0)
            {
                error = ResourceHelper.TranslateMessage("F_Fail_List_DDC_Empty");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each "host:port" is resolved (hosts file first) and its port connected. True when one
        /// answers; error holds the last failure.
        /// </summary>
        public static bool QuerySpecifiedHosts(string[] hosts, ref string error)
        {
            bool reached = false;
            foreach (string host in hosts)
            {
                int colon = host.LastIndexOf(':');
                string name = colon > 0 ? host.Substring(0, colon) : host;
                int port = colon > 0 ? Convert.ToInt32(host.Substring(colon + 1)) : Variable.WCFPort;
                IPAddress address = ResolveHost(name, ref error);
                if (address == null)
                {
                    continue;
                }
                if (CanConnect(address, port))
                {
                    FileLog.Instance.DebugFormat("Controller {0} ({1}) answers on port {2}", name, address, port);
                    reached = true;
                }
                else
                {
                    error = ResourceHelper.TranslateMessage("F_Fail_Ping_DDC_WCF_Port", name);
                    FileLog.Instance.Info(error);
                }
            }
            return reached;
        }

        /// <summary>
        /// The address of a name: itself when it is one, else the hosts file's entry, else DNS. Null
        /// with the reason in error when there is none.
        /// </summary>
        internal static IPAddress ResolveHost(string name, ref string error)
        {
            if (IPAddress.TryParse(name, out IPAddress address))
            {
                return address;
            }
            if (Variable.HostsFileEntries.TryGetValue(name, out string entry))
            {
                if (IPAddress.TryParse(entry, out address))
                {
                    return address;
                }
                error = ResourceHelper.TranslateMessage("F_Fail_System_Host_File");
                FileLog.Instance.InfoFormat("{0} ({1} {2})", error, entry, name);
                return null;
            }
            try
            {
                return Dns.GetHostAddresses(name).First();
            }
            catch (Exception ex)
            {
                error = ResourceHelper.TranslateMessage("F_Fail_Reslove_Host", name);
                FileLog.Instance.Info(error + " " + ex.Message);
                return null;
            }
        }

        private static bool QueryControllers(string[] ddcs, string successKey, string failureKey, ref string error)
        {
            string[] hosts = ddcs.Select(d => d + ":" + Variable.WCFPort).ToArray();
            if (QuerySpecifiedHosts(hosts, ref error))
            {
                FileLog.Instance.Info(ResourceHelper.TranslateMessage(successKey));
                return true;
            }
            FileLog.Instance.Info(ResourceHelper.TranslateMessage(failureKey, error));
            return false;
        }

        private static bool CanConnect(IPAddress address, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient(address.AddressFamily))
                {
                    return client.ConnectAsync(address, port).Wait(ConnectTimeoutMilliseconds) && client.Connected;
                }
            }
            catch (Exception ex)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", ex.GetBaseException().Message));
                return false;
            }
        }

        private static string ReadIniValue(string file, string section, string key)
        {
            StringBuilder value = new StringBuilder(4096);
            GetPrivateProfileString(section, key, "", value, (uint)value.Capacity, file);
            return value.ToString().Trim();
        }

        /// <summary>
        /// The names of a controller list (separated by blanks, commas or semicolons).
        /// </summary>
        internal static string[] SplitList(string list)
        {
            return list.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
