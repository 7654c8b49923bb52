// Stand-in for the maker's registry library Obrotro.Fma.Sdk.Registry, over the registry stand-in.
using System;

namespace Obrotro.Fma.Sdk.Registry
{
    public interface IRegistry : IDisposable
    {
        IRegistryKey LocalMachine { get; }
    }

    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenSubkey(string name, bool writable);

        object GetValue(string name);
    }

    public class Win32Registry : IRegistry
    {
        public IRegistryKey LocalMachine { get { throw new NotImplementedException(); } }

        public void Dispose() { }
    }
}
