// Stand-in for Windows: the machine that the Windows API stand-ins in this folder describe.
// It is a folder: the environment variable VDA_MACHINE, else machine/ beside this assembly.
// It holds registry.reg (the registry, .reg export text) and machine.json (services, WMI
// instances, event log, domain, accounts, ACLs, firewall, products, ports, ...). The folder is also
// the machine's Windows folder: %SystemRoot% names it.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WindowsStandIn
{
    public static class Machine
    {
        private static readonly object Sync = new object();

        /// <summary>Called with the folder each time it is looked up (the native and the controller stand-ins follow it).</summary>
        public static Action<string> FolderInForce;

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("VDA_MACHINE");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "machine");
                }
                FolderInForce?.Invoke(folder);
                Environment.SetEnvironmentVariable("SystemRoot", folder);
                return folder;
            }
        }

        public static string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Reads machine.json anew (an empty object when it is missing).</summary>
        public static JsonObject Json
        {
            get
            {
                lock (Sync)
                {
                    string file = PathOf("machine.json");
                    if (!File.Exists(file)) return new JsonObject();
                    return JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject ?? new JsonObject();
                }
            }
        }

        /// <summary>Changes machine.json: reads it, lets the action change it, writes it back.</summary>
        public static void Update(Action<JsonObject> change)
        {
            lock (Sync)
            {
                JsonObject json = Json;
                change(json);
                File.WriteAllText(PathOf("machine.json"), json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        /// <summary>The array under the given name (empty when missing).</summary>
        public static JsonArray Array(string name)
        {
            return Json[name] as JsonArray ?? new JsonArray();
        }

        public static string Text(string name, string fallback = "")
        {
            JsonNode node = Json[name];
            return node == null ? fallback : node.ToString();
        }
    }
}
