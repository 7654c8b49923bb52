// Stand-in for Windows: System.Management (WMI) - ManagementObjectSearcher, ManagementObjectCollection,
// ManagementBaseObject, ManagementObject, ManagementClass, ManagementScope, ObjectQuery, SelectQuery,
// ManagementPath, ManagementDateTimeConverter, ManagementException, TextFormat, ObjectGetOptions,
// InvokeMethodOptions; only the members the back end calls. WQL is evaluated by Wql.cs.
//
// Every answer comes from machine.json of the machine folder (WindowsStandIn.Machine):
//   "wmi": { "<namespace>": { "<Class>": [ { "<Property>": value, ... }, ... ] } }
//     Namespaces ("root\\cimv2", "root\\cimv2\\TerminalServices", "root\\obrotro\\profiles\\metrics", ...)
//     and class names are matched case-insensitively, '/' and '\' alike, a leading \\server\ dropped.
//     A class with no instances is []; a class absent from its namespace does not exist (queries and
//     ManagementClass.ClassPath throw ManagementException). A namespace exists when it, or one below
//     it, is a key of "wmi".
//     The event log is the class Win32_NTLogEvent of root\cimv2 (Logfile, SourceName, EventCode,
//     EventType, Type, TimeGenerated as a DMTF string, Message, ...).
//   An instance may hold "methods": { "<Method>": <out-parameters> } where <out-parameters> is either
//     an object of out-parameter values (the answer whatever the in-parameters), or an array of
//     { "in": { "<InParam>": value, ... }, "out": { ... } }: the first entry whose "in" values all
//     equal the given in-parameters (compared as text, case-insensitively; an entry without "in"
//     matches any call) answers. "methods" is not a property of the instance.
//   "wmiTypes": { "<Class>": { "<Property>": "<cimtype>" } } (optional) adds to or overrides the
//     built-in table below. Method parameters belong to the class "__PARAMETERS".
// Property types (what a cast on the indexer's result needs): a property with a CIM type in the table
// (built-in or "wmiTypes") is converted to it: uint8 byte, sint8 sbyte, uint16 ushort, sint16 short,
// uint32 uint, sint32 int, uint64 ulong, sint64 long, real32 float, real64 double, boolean bool,
// char16 char, string / datetime (a DMTF string) / reference string, "<type>[]" an array of it; the
// JSON value may be a number or a string. A property not in the table keeps its JSON kind: string,
// int (long, double when it doesn't fit), bool, string[] / int[] / object[] for arrays.
// Reading a property the instance lacks gives null when the class declares it in the table, else
// throws ManagementException("Not found"), as WMI does.
//
// An object path (new ManagementObject(path)) is [\\server\]namespace:Class.Key="value"[,Key2=...] or
// namespace:Class=@ (the only instance). The machine folder describes this host, so when no instance
// carries the key values and the class has exactly one instance, a key value naming this host (".",
// "localhost", this host's name, with or without a domain suffix) selects that instance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsStandIn;

namespace System.Management
{
    public enum TextFormat
    {
        Mof = 0,
        CimDtd20 = 1,
        WmiDtd20 = 2
    }

    public class ManagementException : SystemException
    {
        public ManagementException() { }
        public ManagementException(string message) : base(message) { }
        public ManagementException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        public override string ToString()
        {
            return Path;
        }
    }

    public class ManagementScope
    {
        internal readonly string Namespace;

        public ManagementScope(string path)
        {
            Namespace = Wmi.NormalizeNamespace(path);
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public virtual string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        /// <summary>A WQL SELECT text, or a class name meaning "select * from" that class.</summary>
        public SelectQuery(string queryOrClassName)
            : base(Regex.IsMatch(queryOrClassName ?? "", @"^\s*select\s", RegexOptions.IgnoreCase) ? queryOrClassName : "select * from " + queryOrClassName)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(null, query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope == null ? Wmi.DefaultNamespace : scope.Namespace;
            this.query = query;
        }

        /// <summary>Runs the query anew on machine.json.</summary>
        public ManagementObjectCollection Get()
        {
            WqlQuery wql = Wql.Parse(query == null ? null : query.QueryString);
            JsonObject machine = Machine.Json;
            JsonArray instances = Wmi.Class(machine, scope, wql.ClassName, out string className);
            var found = new List<ManagementBaseObject>();
            foreach (JsonObject instance in instances.OfType<JsonObject>())
            {
                ManagementObject mo = Wmi.ToObject(machine, scope, className, instance);
                if (!wql.Matches(name => mo.Values.TryGetValue(name, out object v) ? v : null)) continue;
                if (wql.Properties != null)
                {
                    var selected = new OrderedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in wql.Properties)
                    {
                        mo.Values.TryGetValue(name, out object v);
                        selected[name] = v;
                    }
                    mo.Values = selected;
                }
                found.Add(mo);
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>Holds nothing to release here.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>Holds nothing to release here.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string Namespace;
        internal string ClassName;
        internal OrderedDictionary<string, object> Values = new OrderedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Properties the class declares (through the type table): absent ones read as null.</summary>
        internal ICollection<string> Declared = new List<string>();

        internal ManagementBaseObject()
        {
        }

        /// <summary>Holds nothing to release here.</summary>
        public void Dispose()
        {
        }

        /// <summary>Fetches the object's data on first use (a ManagementObject made from a path).</summary>
        internal virtual void Bind()
        {
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set
            {
                Bind();
                Values[propertyName] = value;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            Bind();
            if (Values.TryGetValue(propertyName, out object value)) return value;
            if (Declared.Contains(propertyName, StringComparer.OrdinalIgnoreCase)) return null;
            throw new ManagementException("Not found: the property " + propertyName + " of " + ClassName);
        }

        public virtual ManagementPath ClassPath
        {
            get
            {
                Bind();
                return new ManagementPath(string.IsNullOrEmpty(Namespace) ? ClassName : @"\\.\" + Namespace + ":" + ClassName);
            }
        }

        public string GetText(TextFormat format)
        {
            if (format != TextFormat.Mof) throw new NotSupportedException("Only TextFormat.Mof is available here.");
            Bind();
            var sb = new StringBuilder();
            sb.Append('\n').Append("instance of ").Append(ClassName).Append('\n').Append("{\n");
            foreach (KeyValuePair<string, object> p in Values)
            {
                if (p.Value == null) continue;
                sb.Append('\t').Append(p.Key).Append(" = ").Append(Mof(p.Value)).Append(";\n");
            }
            sb.Append("};\n");
            return sb.ToString();
        }

        private static string Mof(object value)
        {
            if (value is string s) return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (value is bool b) return b ? "TRUE" : "FALSE";
            if (value is char c) return "'" + c + "'";
            if (value is Array a) return "{" + string.Join(", ", a.Cast<object>().Select(Mof)) + "}";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string path;
        private bool bound;
        internal JsonObject Methods;

        public ManagementObject(string path)
        {
            this.path = path;
        }

        internal ManagementObject()
        {
            bound = true;
        }

        internal override void Bind()
        {
            if (bound) return;
            Wmi.Resolve(path, this);
            bound = true;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Method(methodName);
            return Wmi.Parameters(Machine.Json, null);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            JsonNode method = Method(methodName);
            JsonObject answer = method as JsonObject;
            if (method is JsonArray entries)
            {
                answer = null;
                foreach (JsonObject entry in entries.OfType<JsonObject>())
                {
                    JsonObject when = Wmi.Get(entry, "in") as JsonObject;
                    bool matches = when == null || when.All(p =>
                    {
                        object given = null;
                        if (inParameters != null) inParameters.Values.TryGetValue(p.Key, out given);
                        return given != null && p.Value != null && string.Equals(Convert.ToString(given, CultureInfo.InvariantCulture), p.Value.ToString(), StringComparison.OrdinalIgnoreCase);
                    });
                    if (matches)
                    {
                        answer = Wmi.Get(entry, "out") as JsonObject ?? new JsonObject();
                        break;
                    }
                }
            }
            if (answer == null) throw new ManagementException("Not found: machine.json has no answer of " + ClassName + "." + methodName + " for these in-parameters");
            return Wmi.Parameters(Machine.Json, answer);
        }

        private JsonNode Method(string methodName)
        {
            Bind();
            JsonNode method = Methods == null ? null : Wmi.Get(Methods, methodName);
            if (method == null) throw new ManagementException("Method not found: " + ClassName + "." + methodName);
            return method;
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string scope;
        private readonly string className;

        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            this.scope = scope;
            this.className = path;
            int colon = (path ?? "").IndexOf(':');
            if (colon >= 0)
            {
                this.scope = path.Substring(0, colon);
                this.className = path.Substring(colon + 1);
            }
        }

        /// <summary>Throws ManagementException when the namespace or the class does not exist.</summary>
        internal override void Bind()
        {
            string ns = Wmi.NormalizeNamespace(scope);
            JsonObject machine = Machine.Json;
            Wmi.Class(machine, ns, className, out string name);
            Namespace = ns;
            ClassName = name;
            Declared = Wmi.Types(machine, name).Keys;
        }
    }

    public static class ManagementDateTimeConverter
    {
        private static readonly Regex Dmtf = new Regex(@"^(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})\.(\d{6})([+-])(\d{3})$");

        /// <summary>yyyyMMddHHmmss.ffffff+zzz, zzz the offset from UTC in minutes (a UTC date gets +000).</summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            long minutes = date.Kind == DateTimeKind.Utc ? 0 : (long)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            if (Math.Abs(minutes) > 999)
            {
                date = date.ToUniversalTime();
                minutes = 0;
            }
            long micro = (date.Ticks % TimeSpan.TicksPerSecond) / 10;
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "." + micro.ToString("D6", CultureInfo.InvariantCulture)
                + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("D3", CultureInfo.InvariantCulture);
        }

        /// <summary>The UTC time of a DMTF datetime.</summary>
        internal static bool TryParse(string dmtf, out DateTime utc)
        {
            utc = default(DateTime);
            Match m = Dmtf.Match(dmtf ?? "");
            if (!m.Success) return false;
            try
            {
                Func<int, int> n = i => int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                int offset = n(9) * (m.Groups[8].Value == "-" ? -1 : 1);
                utc = new DateTime(n(1), n(2), n(3), n(4), n(5), n(6), DateTimeKind.Utc).AddTicks(n(7) * 10L).AddMinutes(-offset);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}

namespace WindowsStandIn
{
    using System.Management;
    using System.Net;

    /// <summary>Reads the WMI data of machine.json (see the top of this file).</summary>
    internal static class Wmi
    {
        public const string DefaultNamespace = @"root\cimv2";

        /// <summary>Built-in CIM types of the properties of the classes the checks use.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> BuiltInTypes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Win32_ComputerSystem"] = Table("Domain string", "DomainRole uint16", "PartOfDomain boolean", "Name string", "DNSHostName string",
                "Workgroup string", "Manufacturer string", "Model string", "NumberOfProcessors uint32", "TotalPhysicalMemory uint64", "UserName string"),
            ["Win32_OperatingSystem"] = Table("ProductType uint32", "Caption string", "Version string", "BuildNumber string", "OSType uint16",
                "OSArchitecture string", "CSName string", "ServicePackMajorVersion uint16", "ServicePackMinorVersion uint16",
                "InstallDate datetime", "LastBootUpTime datetime", "LocalDateTime datetime"),
            ["Win32_NTLogEvent"] = Table("Category uint16", "CategoryString string", "ComputerName string", "Data uint8[]", "EventCode uint16",
                "EventIdentifier uint32", "EventType uint8", "InsertionStrings string[]", "Logfile string", "Message string", "RecordNumber uint32",
                "SourceName string", "TimeGenerated datetime", "TimeWritten datetime", "Type string", "User string"),
            ["Win32_TerminalServiceSetting"] = Table("AllowTSConnections uint32", "LicensingType uint32", "LicensingName string",
                "LicensingDescription string", "ServerName string", "TerminalServerMode uint32", "DeleteTempFolders uint32", "UseTempFolders uint32"),
            ["__PARAMETERS"] = Table("ReturnValue uint32", "SpecifiedLSList string[]", "DaysLeft uint32", "ServerName string", "TStoLSConnectivityStatus uint32"),
        };

        private static Dictionary<string, string> Table(params string[] entries)
        {
            return entries.Select(e => e.Split(' ')).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>"root\cimv2" from "\\.\root\cimv2", "//./root/cimv2", "root/cimv2\" ...; root\cimv2 when empty.</summary>
        public static string NormalizeNamespace(string path)
        {
            string ns = (path ?? "").Replace('/', '\\');
            if (ns.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int slash = ns.IndexOf('\\', 2);
                ns = slash < 0 ? "" : ns.Substring(slash + 1);
            }
            ns = ns.Trim('\\');
            return ns.Length == 0 ? DefaultNamespace : ns;
        }

        /// <summary>A property of a JSON object, its name matched case-insensitively.</summary>
        public static JsonNode Get(JsonObject json, string name)
        {
            if (json == null) return null;
            foreach (KeyValuePair<string, JsonNode> p in json)
            {
                if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
            }
            return null;
        }

        /// <summary>The instances of a class; throws ManagementException when the namespace or the class does not exist.</summary>
        public static JsonArray Class(JsonObject machine, string ns, string className, out string name)
        {
            JsonObject wmi = machine["wmi"] as JsonObject ?? new JsonObject();
            JsonObject classes = null;
            bool nsExists = false;
            foreach (KeyValuePair<string, JsonNode> p in wmi)
            {
                string key = NormalizeNamespace(p.Key);
                if (string.Equals(key, ns, StringComparison.OrdinalIgnoreCase))
                {
                    classes = p.Value as JsonObject;
                    nsExists = true;
                }
                else if (key.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    nsExists = true;
                }
            }
            if (!nsExists) throw new ManagementException("Invalid namespace: " + ns);
            foreach (KeyValuePair<string, JsonNode> p in classes ?? new JsonObject())
            {
                if (string.Equals(p.Key, className, StringComparison.OrdinalIgnoreCase))
                {
                    name = p.Key;
                    return p.Value as JsonArray ?? new JsonArray();
                }
            }
            throw new ManagementException("Invalid class: " + className + " in " + ns);
        }

        /// <summary>The CIM types of a class: the built-in table with machine.json's "wmiTypes" over it.</summary>
        public static Dictionary<string, string> Types(JsonObject machine, string className)
        {
            var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (BuiltInTypes.TryGetValue(className, out Dictionary<string, string> builtIn))
            {
                foreach (KeyValuePair<string, string> p in builtIn) types[p.Key] = p.Value;
            }
            if (Get(machine["wmiTypes"] as JsonObject, className) is JsonObject extra)
            {
                foreach (KeyValuePair<string, JsonNode> p in extra) types[p.Key] = p.Value?.ToString();
            }
            return types;
        }

        public static ManagementObject ToObject(JsonObject machine, string ns, string className, JsonObject instance)
        {
            var mo = new ManagementObject();
            Fill(mo, machine, ns, className, instance);
            return mo;
        }

        private static void Fill(ManagementObject mo, JsonObject machine, string ns, string className, JsonObject instance)
        {
            Dictionary<string, string> types = Types(machine, className);
            mo.Namespace = ns;
            mo.ClassName = className;
            mo.Declared = types.Keys;
            mo.Values = new OrderedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, JsonNode> p in instance)
            {
                if (string.Equals(p.Key, "methods", StringComparison.OrdinalIgnoreCase))
                {
                    mo.Methods = p.Value as JsonObject;
                    continue;
                }
                types.TryGetValue(p.Key, out string cimType);
                mo.Values[p.Key] = ToValue(p.Value, cimType);
            }
        }

        /// <summary>Method parameters (class __PARAMETERS), filled from the given JSON object when there is one.</summary>
        public static ManagementBaseObject Parameters(JsonObject machine, JsonObject values)
        {
            Dictionary<string, string> types = Types(machine, "__PARAMETERS");
            var parameters = new ManagementBaseObject { ClassName = "__PARAMETERS", Declared = types.Keys };
            foreach (KeyValuePair<string, JsonNode> p in values ?? new JsonObject())
            {
                types.TryGetValue(p.Key, out string cimType);
                parameters.Values[p.Key] = ToValue(p.Value, cimType);
            }
            return parameters;
        }

        /// <summary>Binds a ManagementObject to the instance its object path names.</summary>
        public static void Resolve(string path, ManagementObject mo)
        {
            string rest = (path ?? "").Replace('/', '\\');
            if (rest.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int slash = rest.IndexOf('\\', 2);
                rest = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            string ns = DefaultNamespace;
            int colon = rest.IndexOf(':');
            int keyStart = rest.IndexOfAny(new[] { '.', '=', '"' });
            if (colon >= 0 && (keyStart < 0 || colon < keyStart))
            {
                ns = NormalizeNamespace(rest.Substring(0, colon));
                rest = rest.Substring(colon + 1);
            }
            int end = rest.IndexOfAny(new[] { '.', '=' });
            string className = end < 0 ? rest : rest.Substring(0, end);
            var keys = new List<KeyValuePair<string, string>>();
            bool singleton = end >= 0 && rest.Substring(end).Trim() == "=@";
            if (end >= 0 && !singleton)
            {
                if (rest[end] != '.') throw new ManagementException("Invalid object path: " + path);
                int i = end + 1;
                while (i < rest.Length)
                {
                    int eq = rest.IndexOf('=', i);
                    if (eq < 0) throw new ManagementException("Invalid object path: " + path);
                    string key = rest.Substring(i, eq - i).Trim();
                    var value = new StringBuilder();
                    i = eq + 1;
                    if (i < rest.Length && rest[i] == '"')
                    {
                        i++;
                        while (i < rest.Length && rest[i] != '"')
                        {
                            if (rest[i] == '\\' && i + 1 < rest.Length) i++;
                            value.Append(rest[i++]);
                        }
                        i++;
                    }
                    else
                    {
                        while (i < rest.Length && rest[i] != ',') value.Append(rest[i++]);
                    }
                    keys.Add(new KeyValuePair<string, string>(key, value.ToString()));
                    while (i < rest.Length && (rest[i] == ',' || char.IsWhiteSpace(rest[i]))) i++;
                }
            }

            JsonObject machine = Machine.Json;
            List<JsonObject> instances = Class(machine, ns, className, out string name).OfType<JsonObject>().ToList();
            Func<JsonObject, KeyValuePair<string, string>, bool> has = (o, k) =>
            {
                JsonNode v = Get(o, k.Key);
                return v != null && string.Equals(v.ToString(), k.Value, StringComparison.OrdinalIgnoreCase);
            };
            JsonObject found;
            if (singleton || keys.Count == 0)
            {
                found = instances.Count == 1 ? instances[0] : null;
            }
            else
            {
                found = instances.FirstOrDefault(o => keys.All(k => has(o, k)));
                if (found == null && instances.Count == 1 && keys.All(k => has(instances[0], k) || IsThisHost(k.Value)))
                {
                    found = instances[0];
                }
            }
            if (found == null) throw new ManagementException("Not found: " + path);
            Fill(mo, machine, ns, name, found);
        }

        private static bool IsThisHost(string name)
        {
            if (name == ".") return true;
            string first = name.Split('.')[0];
            string host;
            try { host = Dns.GetHostName(); } catch (Exception) { host = Environment.MachineName; }
            foreach (string me in new[] { "localhost", Environment.MachineName, host })
            {
                if (string.Equals(name, me, StringComparison.OrdinalIgnoreCase) || string.Equals(first, me, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool TryParseDmtf(string text, out DateTime utc)
        {
            return ManagementDateTimeConverter.TryParse(text, out utc);
        }

        private static Type ClrType(string cimType)
        {
            switch ((cimType ?? "").ToLowerInvariant())
            {
                case "uint8": return typeof(byte);
                case "sint8": return typeof(sbyte);
                case "uint16": return typeof(ushort);
                case "sint16": return typeof(short);
                case "uint32": return typeof(uint);
                case "sint32": return typeof(int);
                case "uint64": return typeof(ulong);
                case "sint64": return typeof(long);
                case "real32": return typeof(float);
                case "real64": return typeof(double);
                case "boolean": return typeof(bool);
                case "char16": return typeof(char);
                case "string":
                case "datetime":
                case "reference": return typeof(string);
                default: return null;
            }
        }

        /// <summary>A JSON value as the CLR value of the CIM type (or of its JSON kind when the type is unknown).</summary>
        public static object ToValue(JsonNode node, string cimType)
        {
            if (node == null) return null;
            if (cimType != null && cimType.EndsWith("[]", StringComparison.Ordinal))
            {
                string element = cimType.Substring(0, cimType.Length - 2);
                Type type = ClrType(element);
                if (type != null)
                {
                    JsonNode[] items = node is JsonArray a ? a.ToArray() : new[] { node };
                    Array array = Array.CreateInstance(type, items.Length);
                    for (int i = 0; i < items.Length; i++) array.SetValue(ToValue(items[i], element), i);
                    return array;
                }
            }
            else if (ClrType(cimType) is Type type && node is JsonValue)
            {
                string text = node.ToString();
                if (type == typeof(string)) return text;
                if (type == typeof(char)) return text.Length == 0 ? '\0' : text[0];
                if (type == typeof(bool)) return bool.Parse(text);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            switch (node.GetValueKind())
            {
                case JsonValueKind.String: return node.GetValue<string>();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    JsonValue number = node.AsValue();
                    if (number.TryGetValue(out int i32)) return i32;
                    if (number.TryGetValue(out long i64)) return i64;
                    return number.GetValue<double>();
                case JsonValueKind.Array:
                    object[] values = node.AsArray().Select(n => ToValue(n, null)).ToArray();
                    if (values.Length > 0 && values.All(v => v is string)) return values.Cast<string>().ToArray();
                    if (values.Length > 0 && values.All(v => v is int)) return values.Cast<int>().ToArray();
                    return values;
                default: return node.ToJsonString();
            }
        }
    }
}
