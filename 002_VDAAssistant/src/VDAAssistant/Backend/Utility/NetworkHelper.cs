/*
 * Checks that this machine's own name resolves through DNS to an address held by one of its
 * network interfaces, returning true if so and otherwise false with a translated failure message.
 * A failed lookup or interface query is logged and also ends in that failure.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        /// <summary>
        /// This machine's name resolves through DNS to one of its own addresses.
        /// </summary>
        public static bool CheckLocalHostDns(out string message)
        {
            // Starts empty so that a passing check returns with no message.
            message = string.Empty;
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(Environment.MachineName);
                IPAddress[] own = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).ToArray();
                FileLog.Instance.DebugFormat("{0} resolves to {1}", Environment.MachineName, string.Join(", ", entry.AddressList.Select(a => a.ToString())));
                // One shared address is enough, compared by IPAddress equality.
                if (entry.AddressList.Any(a => own.Contains(a)))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
            }
            // Reached both when no resolved address matched and after an exception.
            message = ResourceHelper.TranslateMessage("Failure_Local_Host_Dns");
            return false;
        }
    }
}
