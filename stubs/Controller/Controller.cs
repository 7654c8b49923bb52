// Stand-in for the Delivery Controller's network side, which can't be had. It runs in the process
// of the back end and listens on loopback only: on the controller's registration port (TCP: a
// connection is accepted and closed) and as its time service (SNTP, UDP port 123: this machine's
// clock moved by the controller's "timeOffsetSeconds"). Both follow "controller" in machine.json
// of the machine in force: the port is the one of the machine folder as first looked up (none
// without a controller), the time is worked out at each request. The time service starts when the
// back end loads, the registration port when a machine folder is first looked up; both run on
// background threads and end with the process. A port that another process holds is left to it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using WindowsStandIn;

namespace ControllerStandIn
{
    internal static class Controller
    {
        private const int TimeServicePort = 123;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object Sync = new object();
        private static string followed;
        private static volatile TcpListener registrar;

        [ModuleInitializer]
        internal static void Start()
        {
            Machine.FolderInForce += Follow;
            try
            {
                UdpClient time = new UdpClient(new IPEndPoint(IPAddress.Loopback, TimeServicePort));
                Background("controller time service", () =>
                {
                    while (true)
                    {
                        try
                        {
                            AnswerTime(time);
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>Moves the registration port to the one of the controller of a new machine folder.</summary>
        private static void Follow(string folder)
        {
            lock (Sync)
            {
                if (folder == followed)
                {
                    return;
                }
                followed = folder;
                int port = 0;
                try
                {
                    port = (int?)(Machine.Json["controller"] as JsonObject)?["registrarPort"] ?? 0;
                }
                catch (Exception)
                {
                }
                if (registrar != null && ((IPEndPoint)registrar.LocalEndpoint).Port == port)
                {
                    return;
                }
                registrar?.Stop();
                registrar = null;
                if (port == 0)
                {
                    return;
                }
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    registrar = listener;
                    Background("controller registration port", () =>
                    {
                        while (registrar == listener)
                        {
                            try
                            {
                                listener.AcceptTcpClient().Dispose();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    });
                }
                catch (SocketException)
                {
                }
            }
        }

        private static void Background(string name, ThreadStart work)
        {
            new Thread(work) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>Answers one SNTP request with the controller's time; none without a controller.</summary>
        private static void AnswerTime(UdpClient server)
        {
            IPEndPoint client = null;
            byte[] request = server.Receive(ref client);
            if (request.Length < 48 || !(Machine.Json["controller"] is JsonObject controller))
            {
                return;
            }
            DateTime now = DateTime.UtcNow.AddSeconds((double?)controller["timeOffsetSeconds"] ?? 0);
            byte[] answer = new byte[48];
            answer[0] = (byte)((request[0] & 0x38) | 4); // the client's version, server mode
            answer[1] = 2; // stratum
            Array.Copy(request, 40, answer, 24, 8); // originate: the client's transmit time
            WriteTime(answer, 32, now);
            WriteTime(answer, 40, now);
            server.Send(answer, answer.Length, client);
        }

        private static void WriteTime(byte[] packet, int at, DateTime time)
        {
            double total = (time - NtpEpoch).TotalSeconds;
            ulong seconds = (ulong)total;
            ulong fraction = (ulong)((total - seconds) * 0x100000000L);
            for (int i = 0; i < 4; i++)
            {
                packet[at + 3 - i] = (byte)(seconds >> (8 * i));
                packet[at + 7 - i] = (byte)(fraction >> (8 * i));
            }
        }
    }
}
