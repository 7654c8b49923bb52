// Stand-in for Windows: the account API of System.Security.Principal (IdentityReference,
// NTAccount, SecurityIdentifier, IdentityNotMappedException, WindowsIdentity, WindowsPrincipal),
// all of which throw PlatformNotSupportedException on Linux. Accounts and SIDs come from
// "accounts" in machine.json ({"DOMAIN\\name": "S-1-5-..."}), the current user from
// "currentUser" and the administrator check from "isAdmin" (default true).
// WindowsBuiltInRole is the framework's: it works on Linux.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsStandIn;

namespace System.Security.Principal
{
    public abstract class IdentityReference
    {
        public abstract string Value { get; }

        public override string ToString() => Value;
    }

    public sealed class NTAccount : IdentityReference
    {
        private readonly string name;

        public NTAccount(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (name.Length == 0) throw new ArgumentException("Argument cannot be the empty string.", nameof(name));
            this.name = name;
        }

        public override string Value => name;

        /// <summary>Looks the account up in "accounts"; an unknown one throws IdentityNotMappedException.</summary>
        public IdentityReference Translate(Type targetType)
        {
            if (targetType == typeof(NTAccount)) return this;
            if (targetType != typeof(SecurityIdentifier)) throw new ArgumentException("targetType must be a subclass of IdentityReference.", nameof(targetType));
            JsonObject accounts = Machine.Json["accounts"] as JsonObject ?? new JsonObject();
            string sid = accounts.FirstOrDefault(a => string.Equals(a.Key.Replace("%COMPUTERNAME%", Environment.MachineName), name, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            if (sid == null) throw new IdentityNotMappedException("Some or all identity references could not be translated.");
            return new SecurityIdentifier(sid);
        }
    }

    public sealed class SecurityIdentifier : IdentityReference
    {
        private readonly string sid;

        public SecurityIdentifier(string sddlForm)
        {
            if (sddlForm == null) throw new ArgumentNullException(nameof(sddlForm));
            if (!Regex.IsMatch(sddlForm, @"^S-1-\d+(-\d+)*$", RegexOptions.IgnoreCase)) throw new ArgumentException("Value was invalid.", nameof(sddlForm));
            sid = sddlForm.ToUpperInvariant();
        }

        public override string Value => sid;
    }

    public sealed class IdentityNotMappedException : SystemException
    {
        public IdentityNotMappedException(string message) : base(message)
        {
        }
    }

    public class WindowsIdentity : IDisposable
    {
        private WindowsIdentity(string name)
        {
            Name = name;
        }

        /// <summary>"currentUser" in machine.json, else this Linux user as MACHINE\user.</summary>
        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity(Machine.Text("currentUser", Environment.UserDomainName + "\\" + Environment.UserName));
        }

        public string Name { get; }

        public void Dispose()
        {
        }
    }

    public class WindowsPrincipal
    {
        public WindowsPrincipal(WindowsIdentity ntIdentity)
        {
            if (ntIdentity == null) throw new ArgumentNullException(nameof(ntIdentity));
        }

        /// <summary>Administrator follows "isAdmin" (default true); every user is in Users; other roles are not held.</summary>
        public bool IsInRole(WindowsBuiltInRole role)
        {
            switch (role)
            {
                case WindowsBuiltInRole.Administrator: return !bool.TryParse(Machine.Text("isAdmin", "true"), out bool admin) || admin;
                case WindowsBuiltInRole.User: return true;
                default: return false;
            }
        }
    }
}
