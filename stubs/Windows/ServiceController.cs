// Stand-in for Windows: the service control API (System.ServiceProcess.ServiceController,
// ServiceControllerStatus). It answers from "services" in machine.json, an array of
// {"name", "displayName", "status"}; Start() writes the status Running back there.
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using WindowsStandIn;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        /// <summary>The name may be the service name or its display name.</summary>
        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Invalid value '' for parameter 'name'.");
            this.name = name;
        }

        public static ServiceController[] GetServices()
        {
            return Machine.Array("services").OfType<JsonObject>()
                .Select(service => new ServiceController(service["name"]?.ToString() ?? ""))
                .Where(service => service.name.Length > 0)
                .ToArray();
        }

        public string ServiceName => Find(Machine.Json)?["name"]?.ToString() ?? name;

        public string DisplayName => Entry()["displayName"]?.ToString() ?? ServiceName;

        /// <summary>Read anew on each call; a service that is not on the machine throws, as on Windows.</summary>
        public ServiceControllerStatus Status => StatusOf(Entry());

        public void Start()
        {
            Machine.Update(json =>
            {
                JsonObject service = Find(json);
                if (service == null)
                {
                    throw new InvalidOperationException($"Cannot open {name} service on computer '.'.",
                        new Win32Exception(1060, "The specified service does not exist as an installed service."));
                }
                if (StatusOf(service) == ServiceControllerStatus.Running)
                {
                    throw new InvalidOperationException($"Cannot start service {name} on computer '.'.",
                        new Win32Exception(1056, "An instance of the service is already running."));
                }
                // The status becomes Running at once. On Windows, Start only sends the request,
                // and the service goes through StartPending before it runs.
                service["status"] = "Running";
            });
        }

        /// <summary>
        /// Close frees nothing in this stub. The Windows class disconnects from the service and
        /// releases its handle here.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }

        private JsonObject Find(JsonObject json)
        {
            JsonObject[] services = (json["services"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToArray();
            return services.FirstOrDefault(s => string.Equals(s["name"]?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                ?? services.FirstOrDefault(s => string.Equals(s["displayName"]?.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        private JsonObject Entry()
        {
            return Find(Machine.Json) ?? throw new InvalidOperationException($"Service '{name}' was not found on computer '.'.",
                new Win32Exception(1060, "The specified service does not exist as an installed service."));
        }

        private static ServiceControllerStatus StatusOf(JsonObject service)
        {
            return Enum.TryParse(service["status"]?.ToString(), true, out ServiceControllerStatus status) ? status : ServiceControllerStatus.Stopped;
        }
    }
}
