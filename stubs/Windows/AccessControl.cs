// Stand-in for Windows: the access control lists of files (System.Security.AccessControl:
// FileSecurity, AuthorizationRule, FileSystemAccessRule, AuthorizationRuleCollection), which throw
// PlatformNotSupportedException on Linux; only the members the back end calls.
//
// The ACLs are "fileAcls" in machine.json:
//   "fileAcls": { "<Windows path>": [ { "identity": "NT AUTHORITY\\SYSTEM", "rights": "FullControl",
//                 "type": "Allow", "inherited": true }, ... ] }
//   A path is matched case-insensitively, '/' and '\' alike, repeated separators as one, environment
//   variables expanded on both sides (so "%SystemRoot%\\..." matches as long as the two agree); a
//   path that is not there is a missing file. "rights" is a FileSystemRights name or a comma list of
//   them; "type" Allow (default) or Deny; "inherited" defaults to false.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsStandIn;

namespace System.Security.AccessControl
{
    public abstract class AuthorizationRule
    {
        protected AuthorizationRule(IdentityReference identity)
        {
            IdentityReference = identity;
        }

        public IdentityReference IdentityReference { get; }
    }

    public sealed class FileSystemAccessRule : AuthorizationRule
    {
        public FileSystemAccessRule(string identity, FileSystemRights fileSystemRights, AccessControlType type)
            : this(new NTAccount(identity), fileSystemRights, type)
        {
        }

        internal FileSystemAccessRule(IdentityReference identity, FileSystemRights fileSystemRights, AccessControlType type)
            : base(identity)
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

        /// <summary>Throws FileNotFoundException when "fileAcls" has no such file.</summary>
        public FileSecurity(string fileName, AccessControlSections includeSections)
        {
            string wanted = Normalize(fileName);
            JsonObject files = Machine.Json["fileAcls"] as JsonObject ?? new JsonObject();
            acl = files.FirstOrDefault(f => string.Equals(Normalize(f.Key), wanted, StringComparison.OrdinalIgnoreCase)).Value as JsonArray
                ?? throw new FileNotFoundException("Could not find file '" + fileName + "'.", fileName);
        }

        /// <summary>The rules as written, their identities as the target type (NTAccount or SecurityIdentifier).</summary>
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
                    Enum.Parse<AccessControlType>(entry["type"]?.ToString() ?? "Allow", true)));
            }
            return rules;
        }

        private static string Normalize(string path)
        {
            return Regex.Replace(Environment.ExpandEnvironmentVariables(path ?? "").Trim(), @"[\\/]+", "\\");
        }
    }
}
