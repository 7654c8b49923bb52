// Stand-in for Windows: the files of the Windows machine (System.IO.File, only the members the back
// end calls) and their access control lists (System.Security.AccessControl: FileSecurity,
// AuthorizationRule, FileSystemAccessRule, AuthorizationRuleCollection), which throw
// PlatformNotSupportedException on Linux.
//
// The machine's files are "files" in machine.json:
//   "files": { "<Windows path>": { "acl": [ { "identity": "NT AUTHORITY\\SYSTEM", "rights": "FullControl",
//              "type": "Allow", "inherited": true }, ... ] } }
//   A path is matched case-insensitively, '/' and '\' alike, repeated separators as one, environment
//   variables expanded on both sides (so "%SystemRoot%\\..." matches as long as the two agree).
//   "rights" is a FileSystemRights name or a comma list of them; "type" Allow (default) or Deny;
//   "inherited" defaults to false. A file without "acl" has an empty list.
// File.Exists answers a path in Windows form (a drive letter, "C:\...") from "files"; every other
// path, and every other member, is this Linux host's own file system. The stand-in is internal so
// that the assemblies using the back end keep the framework's File.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsStandIn;

namespace System.IO
{
    internal static class File
    {
        public static bool Exists(string path)
        {
            if (WindowsFiles.IsWindowsPath(path)) return WindowsFiles.Find(path) != null;
            try
            {
                return !string.IsNullOrEmpty(path) && new FileInfo(path).Exists;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Copy(string sourceFileName, string destFileName, bool overwrite) => new FileInfo(sourceFileName).CopyTo(destFileName, overwrite);

        public static void Delete(string path) => new FileInfo(path).Delete();

        public static void SetAttributes(string path, FileAttributes fileAttributes) => new FileInfo(path).Attributes = fileAttributes;

        public static StreamWriter AppendText(string path) => new StreamWriter(path, true);

        public static StreamWriter CreateText(string path) => new StreamWriter(path, false);

        public static StreamReader OpenText(string path) => new StreamReader(path);

        public static byte[] ReadAllBytes(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        public static string ReadAllText(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WriteAllText(string path, string contents) => WriteAllText(path, contents, new UTF8Encoding(false));

        public static void WriteAllText(string path, string contents, Encoding encoding)
        {
            using (var writer = new StreamWriter(path, false, encoding))
            {
                writer.Write(contents);
            }
        }
    }
}

namespace System.Security.AccessControl
{
    public abstract class AuthorizationRule
    {
        protected AuthorizationRule(IdentityReference identity, bool isInherited)
        {
            IdentityReference = identity;
            IsInherited = isInherited;
        }

        public IdentityReference IdentityReference { get; }

        public bool IsInherited { get; }
    }

    public sealed class FileSystemAccessRule : AuthorizationRule
    {
        public FileSystemAccessRule(string identity, FileSystemRights fileSystemRights, AccessControlType type)
            : this(new NTAccount(identity), fileSystemRights, type, false)
        {
        }

        internal FileSystemAccessRule(IdentityReference identity, FileSystemRights fileSystemRights, AccessControlType type, bool isInherited)
            : base(identity, isInherited)
        {
            FileSystemRights = fileSystemRights;
            AccessControlType = type;
        }

        public FileSystemRights FileSystemRights { get; }

        public AccessControlType AccessControlType { get; }
    }

    public sealed class AuthorizationRuleCollection : IEnumerable
    {
        private readonly List<AuthorizationRule> rules = new List<AuthorizationRule>();

        public int Count => rules.Count;

        public void AddRule(AuthorizationRule rule) => rules.Add(rule);

        public IEnumerator GetEnumerator() => rules.GetEnumerator();
    }

    public sealed class FileSecurity
    {
        private readonly JsonArray acl;

        /// <summary>Throws FileNotFoundException when "files" has no such file.</summary>
        public FileSecurity(string fileName, AccessControlSections includeSections)
        {
            JsonObject file = WindowsFiles.Find(fileName) ?? throw new FileNotFoundException("Could not find file '" + fileName + "'.", fileName);
            acl = file["acl"] as JsonArray ?? new JsonArray();
        }

        /// <summary>The rules as written in "acl", their identities as the target type (NTAccount or SecurityIdentifier).</summary>
        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var rules = new AuthorizationRuleCollection();
            foreach (JsonObject entry in acl.OfType<JsonObject>())
            {
                bool inherited = entry["inherited"]?.GetValue<bool>() ?? false;
                if (inherited ? !includeInherited : !includeExplicit) continue;
                var account = new NTAccount(entry["identity"]?.ToString() ?? "");
                IdentityReference identity = targetType == typeof(SecurityIdentifier) ? account.Translate(targetType) : account;
                rules.AddRule(new FileSystemAccessRule(identity,
                    Enum.Parse<FileSystemRights>(entry["rights"]?.ToString() ?? "", true),
                    Enum.Parse<AccessControlType>(entry["type"]?.ToString() ?? "Allow", true),
                    inherited));
            }
            return rules;
        }
    }
}

namespace WindowsStandIn
{
    /// <summary>Reads "files" of machine.json (see the top of this file).</summary>
    internal static class WindowsFiles
    {
        public static bool IsWindowsPath(string path)
        {
            return path != null && Regex.IsMatch(path, @"^[A-Za-z]:[\\/]");
        }

        public static JsonObject Find(string path)
        {
            string wanted = Normalize(path);
            JsonObject files = Machine.Json["files"] as JsonObject ?? new JsonObject();
            foreach (KeyValuePair<string, JsonNode> file in files)
            {
                if (string.Equals(Normalize(file.Key), wanted, StringComparison.OrdinalIgnoreCase)) return file.Value as JsonObject ?? new JsonObject();
            }
            return null;
        }

        private static string Normalize(string path)
        {
            return Regex.Replace(Environment.ExpandEnvironmentVariables(path ?? "").Trim(), @"[\\/]+", "\\");
        }
    }
}
