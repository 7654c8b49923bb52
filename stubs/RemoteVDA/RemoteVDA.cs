// Stand-in for a remote VDA (another Windows machine of the network): its admin share (the mpr
// connection of stubs/native/windows.c), its remote management (the CIM commands of
// Modules/CimStandIn) and the programs started on it (Win32_Process.Create).
//
// A remote VDA is a name in "remoteMachines" of this machine's machine.json with its own machine
// folder ({"vda02.corp.example": "<folder>"}, relative to this machine folder; "." is this folder
// again), and "dns" points the name at this machine. Its machine folder answers for it as this
// machine's does; its "logons" ({"DOMAIN\\user": {"password": "...", "isAdmin": true}}) are the
// accounts that may connect, an administrator's alone may read its management data.
// Its Admin$ share is the folder Windows/ of its machine folder: connecting \\name\Admin$\... makes
// that path (as the code writes it) a link in the current folder to the share's folder.
// A program started on it (C:\Windows\... is its Windows folder) runs with its machine folder as
// VDA_MACHINE; a .NET program X.exe is X.dll run by dotnet, with the PowerShell and libraries of
// this program standing for the ones the VDA has installed (StartupHook.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WindowsStandIn
{
    public sealed class RemoteVDA
    {
        private RemoteVDA(string folder, bool isAdmin)
        {
            Folder = folder;
            IsAdmin = isAdmin;
        }

        public string Folder { get; }

        public bool IsAdmin { get; }

        /// <summary>Connects with an account of the VDA; throws when there is no such VDA or the account is refused.</summary>
        public static RemoteVDA Logon(string name, string user, string password)
        {
            string folder = FolderOf(name);
            JsonObject logons = OnMachine(folder, () => Machine.Json["logons"] as JsonObject) ?? new JsonObject();
            JsonNode account = logons.FirstOrDefault(a => string.Equals(a.Key, user, StringComparison.OrdinalIgnoreCase)).Value;
            if (account == null || account["password"]?.ToString() != password)
            {
                throw new UnauthorizedAccessException("The user name or password is incorrect.");
            }
            return new RemoteVDA(folder, account["isAdmin"]?.GetValue<bool>() == true);
        }

        /// <summary>Test-WSMan: the version of the VDA's WS-Management stack (its PowerShell); throws when it has none.</summary>
        public static string StackVersion(string name)
        {
            string version = OnMachine(FolderOf(name), () => Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine", "PowerShellVersion", null) as string);
            if (!Version.TryParse(version, out Version stack))
            {
                throw new IOException("The WinRM client cannot complete the operation: " + name + " does not answer WS-Management requests.");
            }
            return stack.ToString(2);
        }

        /// <summary>The instances a WQL query selects, as property tables.</summary>
        public List<OrderedDictionary> Query(string ns, string query)
        {
            return OnMachine(Folder, () => Instances(ns, query).Select(o =>
            {
                OrderedDictionary values = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> p in o.Values) values[p.Key] = p.Value;
                return values;
            }).ToList());
        }

        /// <summary>
        /// A method of a class: StdRegProv's Get*Value on the VDA's registry, Win32_Process.Create, or
        /// the method of each instance the query selects (its answer in machine.json).
        /// </summary>
        public OrderedDictionary Invoke(string ns, string className, string query, string method, IDictionary arguments)
        {
            Administrator();
            OrderedDictionary result = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
            if (string.Equals(className, "StdRegProv", StringComparison.OrdinalIgnoreCase))
            {
                string hive = Convert.ToUInt32(arguments["hDefKey"]) == 0x80000001 ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                object value = OnMachine(Folder, () => Microsoft.Win32.Registry.GetValue(hive + "\\" + arguments["sSubKeyName"], (string)arguments["sValueName"], null));
                result["ReturnValue"] = value == null ? 2u : 0u;
                result[method.Equals("GetDWORDValue", StringComparison.OrdinalIgnoreCase) ? "uValue" : "sValue"] = value;
            }
            else if (string.Equals(className, "Win32_Process", StringComparison.OrdinalIgnoreCase) && method.Equals("Create", StringComparison.OrdinalIgnoreCase))
            {
                Start((string)arguments["CommandLine"], (string)arguments["CurrentDirectory"], result);
            }
            else
            {
                OnMachine(Folder, () =>
                {
                    foreach (ManagementObject instance in Instances(ns, query))
                    {
                        foreach (KeyValuePair<string, object> p in instance.InvokeMethod(method, null, null).Values) result[p.Key] = p.Value;
                    }
                    return result;
                });
            }
            return result;
        }

        private IEnumerable<ManagementObject> Instances(string ns, string query)
        {
            Administrator();
            return new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(query)).Get().Cast<ManagementObject>();
        }

        private void Administrator()
        {
            if (!IsAdmin) throw new UnauthorizedAccessException("Access is denied.");
        }

        /// <summary>Runs the command line on the VDA to its end (ReturnValue 9: no such program).</summary>
        private void Start(string commandLine, string directory, OrderedDictionary result)
        {
            Match command = Regex.Match(commandLine ?? "", "^\\s*(\"(?<exe>[^\"]+)\"|(?<exe>\\S+))(?<args>.*)$");
            string program = Path.ChangeExtension(Local(command.Groups["exe"].Value), ".dll");
            if (!File.Exists(program))
            {
                result["ReturnValue"] = 9u;
                return;
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Local(directory ?? Path.GetDirectoryName(program)), RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(program);
            foreach (string arg in command.Groups["args"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(arg);
            start.Environment["VDA_MACHINE"] = Folder;
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(RemoteVDA).Assembly.GetName().Name;
            start.Environment["VDA_INSTALLED_RUNTIME"] = Path.GetDirectoryName(typeof(RemoteVDA).Assembly.Location) + Path.PathSeparator + Path.GetDirectoryName(typeof(System.Management.Automation.PSObject).Assembly.Location);
            using (Process process = Process.Start(start))
            {
                process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                result["ProcessId"] = (uint)process.Id;
                result["ReturnValue"] = 0u;
            }
        }

        /// <summary>A path of the VDA (C:\Windows\...) in its machine folder.</summary>
        private string Local(string path)
        {
            string windows = @"C:\Windows";
            if (path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) path = Path.Combine(Folder, "Windows") + path.Substring(windows.Length);
            return path.Replace('\\', '/');
        }

        private static string FolderOf(string name)
        {
            JsonObject remotes = Machine.Json["remoteMachines"] as JsonObject ?? new JsonObject();
            string folder = remotes.FirstOrDefault(r => string.Equals(r.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            if (folder == null)
            {
                throw new IOException("The WinRM client cannot process the request: " + name + " is not reachable.");
            }
            return Path.GetFullPath(Path.Combine(Machine.Folder, folder));
        }

        /// <summary>Reads the stand-in APIs with the VDA's machine folder in force.</summary>
        private static T OnMachine<T>(string folder, Func<T> read)
        {
            string before = Environment.GetEnvironmentVariable("VDA_MACHINE");
            Environment.SetEnvironmentVariable("VDA_MACHINE", folder);
            try
            {
                return read();
            }
            finally
            {
                Environment.SetEnvironmentVariable("VDA_MACHINE", before);
            }
        }

        private delegate uint ShareHandler([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string user, [MarshalAs(UnmanagedType.LPWStr)] string password, int connect);

        private static readonly ShareHandler Handler = Share;

        [DllImport("libwindowsstandin.so")]
        private static extern void standin_set_share_handler(IntPtr handler);

        [ModuleInitializer]
        internal static void Initialize()
        {
            try
            {
                standin_set_share_handler(Marshal.GetFunctionPointerForDelegate(Handler));
            }
            catch (DllNotFoundException)
            {
            }
        }

        /// <summary>mpr: connects (a link named as the share's path) or disconnects \\name\Admin$\...; a Windows error code.</summary>
        private static uint Share(string name, string user, string password, int connect)
        {
            try
            {
                if (connect == 0)
                {
                    if (new DirectoryInfo(name ?? "").LinkTarget == null) return 2250; // ERROR_NOT_CONNECTED
                    Directory.Delete(name);
                    return 0;
                }
                Match share = Regex.Match(name ?? "", @"^\\\\(?<host>[^\\]+)\\Admin\$(?<rest>\\.*)?$", RegexOptions.IgnoreCase);
                if (!share.Success) return 67; // ERROR_BAD_NET_NAME
                RemoteVDA vda = Logon(share.Groups["host"].Value, user, password);
                if (!vda.IsAdmin) return 5; // ERROR_ACCESS_DENIED
                string target = Path.Combine(vda.Folder, "Windows") + share.Groups["rest"].Value.Replace('\\', '/');
                Directory.CreateDirectory(target);
                if (new DirectoryInfo(name).LinkTarget != null) Directory.Delete(name);
                Directory.CreateSymbolicLink(name, target);
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 1326; // ERROR_LOGON_FAILURE
            }
            catch (Exception)
            {
                return 53; // ERROR_BAD_NETPATH
            }
        }
    }
}
