// Stand-in for the maker's registry library Obrotro.Fma.Sdk.Registry, over the registry stand-in
// (Microsoft.Win32.Registry in stubs/Windows/Registry.cs, which reads registry.reg of the machine).
using System;

namespace Obrotro.Fma.Sdk.Registry
{
    public interface IRegistry : IDisposable
    {
        IRegistryKey LocalMachine { get; }
    }

    public interface IRegistryKey : IDisposable
    {
        /// <summary>Null when the key does not exist.</summary>
        IRegistryKey OpenSubkey(string name, bool writable);

        /// <summary>Null when the value does not exist.</summary>
        object GetValue(string name);
    }

    public class Win32Registry : IRegistry
    {
        public IRegistryKey LocalMachine { get { return new Win32RegistryKey(Microsoft.Win32.Registry.LocalMachine); } }

        public void Dispose() { }
    }

    internal class Win32RegistryKey : IRegistryKey
    {
        private readonly Microsoft.Win32.RegistryKey key;

        internal Win32RegistryKey(Microsoft.Win32.RegistryKey key)
        {
            this.key = key;
        }

        public IRegistryKey OpenSubkey(string name, bool writable)
        {
            Microsoft.Win32.RegistryKey subkey = key.OpenSubKey(name, writable);
            return subkey == null ? null : new Win32RegistryKey(subkey);
        }

        public object GetValue(string name)
        {
            return key.GetValue(name);
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }
}
