// Stand-in for the Controller's XML service (the NFuse requests to /scripts/wpnbr.dll that the live
// session check sends): a small HTTP server on loopback, answering from the machine folder it was
// started on. "xmlService": {"applications": [{"name": "...", "friendlyName": "...", "desktop": true,
// "machine": "vda02.corp.example"}]} is what the Controller publishes and on which VDA (its address
// as the name resolves, port 1494); "logons" ({"DOMAIN\\user": {"password": "..."}}) are the accounts
// it accepts, their passwords sent encoded as PasswordEncoder.Encode encodes them. Each ticket it issues is
// recorded in tickets.json of that folder ({"<ticket>": {"domain", "user", "machine", "address"}}),
// where the session client stand-in (commands/ObrotroIca.exe) finds it.
// XmlService.Start(port) serves in this process (port 0: a free one) until disposed; Run(port) serves
// until the process ends.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml;
using VDAAssistant.Backend.Utility;
using WindowsStandIn;

namespace ControllerStandIn
{
    public sealed class XmlService : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string folder = Machine.Folder;

        private XmlService(int port)
        {
            // The service listens on loopback only, so unlike a Controller it can be reached only
            // from this machine.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static XmlService Start(int port = 0)
        {
            XmlService service = new XmlService(port);
            service.listener.Start();
            new Thread(service.Serve) { IsBackground = true }.Start();
            return service;
        }

        public static void Run(int port)
        {
            Start(port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Connections are handled one at a time on a single thread, and each carries exactly one
        /// request before it is closed. A real XML service keeps serving other clients while one
        /// request is in progress.
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>One HTTP POST of an NFuse request and its answer.</summary>
        private void Answer(NetworkStream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    return;
                }
                head.Append((char)next);
            }
            string[] headers = head.ToString().Split("\r\n");
            string length = headers.FirstOrDefault(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            if (headers.Any(h => h.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)))
            {
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            byte[] body = new byte[length == null ? 0 : int.Parse(length.Substring(15).Trim())];
            for (int read = 0; read < body.Length;)
            {
                read += stream.Read(body, read, body.Length - read);
            }
            XmlDocument request = new XmlDocument();
            request.LoadXml(Encoding.UTF8.GetString(body));
            byte[] reply = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\">\n<NFuseProtocol version=\"5.5\">\n"
                + Reply((XmlElement)request.DocumentElement.FirstChild) + "\n</NFuseProtocol>\n");
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n"));
            stream.Write(reply);
        }

        private string Reply(XmlElement ask)
        {
            string response = ask.Name.Replace("Request", "Response");
            JsonObject machine = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "machine.json"))) as JsonObject;
            XmlElement credentials = ask["Credentials"];
            string user = credentials["Domain"].InnerText + "\\" + credentials["UserName"].InnerText;
            JsonNode account = (machine["logons"] as JsonObject ?? new JsonObject()).FirstOrDefault(a => string.Equals(a.Key, user, StringComparison.OrdinalIgnoreCase)).Value;
            if (account == null || PasswordEncoder.Encode(account["password"]?.ToString()) != credentials["Password"].InnerText)
            {
                return Element(response, "<ErrorId>bad-credentials</ErrorId>");
            }
            JsonObject[] applications = ((machine["xmlService"] as JsonObject)?["applications"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToArray();
            // Only RequestAppData gets its own answer. Every other request, whatever its name, is
            // treated as a request for an address and is issued a fresh ticket. A real service
            // answers each of its request types in its own way.
            if (ask.Name == "RequestAppData")
            {
                return Element(response, Element("AppDataSet", string.Concat(applications.Select(a => Element("AppData",
                    Element("InName", Escape(a["name"])) + Element("FName", Escape(a["friendlyName"])) + Element("ClientType", "ica30")
                    + (a["desktop"]?.GetValue<bool>() == true ? Element("ClientType", "rdp") : ""))))));
            }
            JsonObject application = applications.FirstOrDefault(a => a["name"]?.ToString() == ask["Name"]?["AppName"]?.InnerText);
            IPAddress address = application == null ? null : Dns.GetHostAddresses(application["machine"]?.ToString()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
            {
                return Element(response, "<ErrorId>no-available-workstation</ErrorId>");
            }
            string ticket = Guid.NewGuid().ToString("N").ToUpperInvariant();
            string server = address + ":1494";
            string tickets = Path.Combine(folder, "tickets.json");
            JsonObject issued = File.Exists(tickets) ? JsonNode.Parse(File.ReadAllText(tickets)) as JsonObject : new JsonObject();
            issued[ticket] = new JsonObject { ["domain"] = credentials["Domain"].InnerText, ["user"] = credentials["UserName"].InnerText,
                ["machine"] = application["machine"]?.ToString(), ["address"] = server };
            File.WriteAllText(tickets, issued.ToJsonString());
            return Element(response, "<ServerAddress addresstype=\"dot-port\">" + server + "</ServerAddress>" + Element("ServerType", "win32")
                + Element("ConnectionType", "tcp") + Element("ClientType", "ica30") + Element("Ticket", ticket));
        }

        private static string Element(string name, string content)
        {
            return "<" + name + ">" + content + "</" + name + ">\n";
        }

        private static string Escape(JsonNode value)
        {
            return System.Security.SecurityElement.Escape(value?.ToString() ?? "");
        }
    }
}
