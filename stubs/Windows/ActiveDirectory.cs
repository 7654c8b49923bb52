// Stand-in for Windows: the Active Directory API (System.DirectoryServices.ActiveDirectory.Domain,
// ActiveDirectoryObjectNotFoundException). The computer's domain is "domain" in machine.json;
// a machine without one throws as a workgroup machine does on Windows.
using System;
using WindowsStandIn;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private Domain(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static Domain GetComputerDomain()
        {
            string name = Machine.Text("domain");
            if (string.IsNullOrEmpty(name))
            {
                throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain or the domain cannot be contacted.");
            }
            return new Domain(name);
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
