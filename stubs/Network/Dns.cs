// Stand-in for the network's name service: System.Net.Dns (the members the back end calls). A name
// in "dns" of machine.json ({"vda02.corp.example": "127.0.0.1"}) resolves to that address, so a
// stand-in machine of the network is reached on this machine; every other name is resolved by the
// system's resolver as before.
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using WindowsStandIn;

namespace System.Net
{
    internal static class Dns
    {
        private static readonly Type Resolver = Type.GetType("System.Net.Dns, System.Net.NameResolution", true);

        public static string GetHostName()
        {
            return (string)Resolve(nameof(GetHostName));
        }

        public static IPAddress[] GetHostAddresses(string hostNameOrAddress)
        {
            IPAddress address = Lookup(hostNameOrAddress);
            return address != null ? new[] { address } : (IPAddress[])Resolve(nameof(GetHostAddresses), hostNameOrAddress);
        }

        public static IPHostEntry GetHostEntry(string hostNameOrAddress)
        {
            IPAddress address = Lookup(hostNameOrAddress);
            return address != null ? new IPHostEntry { HostName = hostNameOrAddress, Aliases = new string[0], AddressList = new[] { address } } : (IPHostEntry)Resolve(nameof(GetHostEntry), hostNameOrAddress);
        }

        private static IPAddress Lookup(string name)
        {
            JsonObject names = Machine.Json["dns"] as JsonObject ?? new JsonObject();
            string address = names.FirstOrDefault(n => string.Equals(n.Key, name?.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            return address == null ? null : IPAddress.Parse(address);
        }

        private static object Resolve(string method, params string[] arguments)
        {
            try
            {
                return Resolver.GetMethod(method, arguments.Select(a => typeof(string)).ToArray()).Invoke(null, arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
