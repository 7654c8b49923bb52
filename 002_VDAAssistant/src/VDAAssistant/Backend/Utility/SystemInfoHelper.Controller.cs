using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class SystemInfoHelper
    {
        private const string FarmGuidValue = "FarmGUID";
        private const int NtpPort = 123;
        private const int NtpTimeoutMilliseconds = 3000;
        /// <summary>
        /// The most minutes the VDA's clock may differ from a controller's.
        /// </summary>
        private const int AllowedTimeDifferenceMinutes = 5;

        /// <summary>
        /// The farm GUID that the VDA finds its controllers by in the directory (policy, else the
        /// VDA's key); null when there is none.
        /// </summary>
        public static string FindFarmGuid()
        {
            string guid = Registry.GetValue(Variable.VDAPolicyPath, FarmGuidValue, null) as string
                ?? Registry.GetValue(Variable.VDARootPath, FarmGuidValue, null) as string;
            if (string.IsNullOrEmpty(guid))
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Error_DDCConnection_FindFarmGuid"));
                return null;
            }
            return guid;
        }

        /// <summary>
        /// Compares this machine's clock with each controller's. False when no controller is in
        /// sync and one is out of sync, or when there is no controller; true otherwise, with the
        /// last problem (a time not obtained, a controller out of sync) in message.
        /// </summary>
        public static bool CheckDdcTime(ref string message)
        {
            NetworkHelper.ReadHostsFile();
            string[] ddcs = Variable.DDCAddresses.Where(a => !string.IsNullOrEmpty(a)).ToArray();
            if (ddcs.Length == 0)
            {
                FileLog.Instance.Info(ResourceHelper.TranslateMessage("Hint_Time_Query_No_DDC"));
                message = ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time");
                return false;
            }

            int inSync = 0;
            bool outOfSync = false;
            foreach (string ddc in ddcs)
            {
                DateTime ddcTime = GetDdcTimeV1(ddc);
                if (ddcTime == DateTime.MinValue)
                {
                    message = ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time");
                    FileLog.Instance.Info(message + " (" + ddc + ")");
                    continue;
                }
                int minutes = (int)Math.Abs((DateTime.UtcNow - ddcTime.ToUniversalTime()).TotalMinutes);
                if (DisplayDifferenceOutput(minutes) == 2)
                {
                    message = ResourceHelper.TranslateMessage("G_Fail_Time_Sync_With_DDC", minutes);
                    outOfSync = true;
                }
                else
                {
                    inSync++;
                }
            }
            return inSync > 0 || !outOfSync;
        }

        /// <summary>
        /// The clock of a machine, asked through its time service (SNTP); DateTime.MinValue when it
        /// can't be had.
        /// </summary>
        public static DateTime GetDdcTimeV1(string machine)
        {
            string error = "";
            IPAddress address = NetworkHelper.ResolveHost(machine, ref error);
            if (address == null)
            {
                return DateTime.MinValue;
            }
            try
            {
                using (UdpClient client = new UdpClient(address.AddressFamily))
                {
                    client.Client.ReceiveTimeout = NtpTimeoutMilliseconds;
                    client.Connect(address, NtpPort);
                    byte[] request = new byte[48];
                    request[0] = 0x1B; // version 3, client mode
                    client.Send(request, request.Length);
                    IPEndPoint from = null;
                    byte[] answer = client.Receive(ref from);

                    // The transmit timestamp: seconds and fraction since 1900, big-endian.
                    ulong seconds = (ulong)answer[40] << 24 | (ulong)answer[41] << 16 | (ulong)answer[42] << 8 | answer[43];
                    ulong fraction = (ulong)answer[44] << 24 | (ulong)answer[45] << 16 | (ulong)answer[46] << 8 | answer[47];
                    DateTime time = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddSeconds(seconds).AddMilliseconds(fraction * 1000.0 / 0x100000000L);
                    FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Time_Query_Details", machine + " " + time.ToString("u")));
                    return time;
                }
            }
            catch (Exception ex)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Logs a time difference in minutes and rates it: 0
        /// none, 1 within the allowed difference, 2 beyond it.
        /// </summary>
        public static int DisplayDifferenceOutput(int minutes)
        {
            FileLog.Instance.Info(ResourceHelper.TranslateMessage("Hint_Time_Sync_Details", minutes));
            if (minutes > AllowedTimeDifferenceMinutes)
            {
                FileLog.Instance.Info(ResourceHelper.TranslateMessage("Fail_Time_Sync_With_DDC_2"));
                return 2;
            }
            FileLog.Instance.Info(ResourceHelper.TranslateMessage("Correct_DDC_Time_Sync"));
            return minutes == 0 ? 0 : 1;
        }
    }
}
