// Stand-in for Windows: loads the Win32 DLLs that the back end P/Invokes (kernel32, user32, msi,
// mpr) from the native stand-in library built from stubs/native/windows.c: beside the back end, else
// (a program copied to the remote VDA stand-in) in the folders of VDA_INSTALLED_RUNTIME.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsStandIn
{
    internal static class NativeResolver
    {
        private const string Library = "libwindowsstandin.so";

        [DllImport(Library)]
        private static extern void standin_set_machine([MarshalAs(UnmanagedType.LPUTF8Str)] string folder);

        [ModuleInitializer]
        internal static void Initialize()
        {
            Assembly assembly = typeof(NativeResolver).Assembly;
            NativeLibrary.SetDllImportResolver(assembly, Resolve);
            Machine.FolderInForce += SetMachine;
        }

        private static string machineSet;

        /// <summary>Tells the native library which machine folder is in force.</summary>
        internal static void SetMachine(string folder)
        {
            if (folder == machineSet) return;
            machineSet = folder;
            try
            {
                standin_set_machine(folder);
            }
            catch (DllNotFoundException)
            {
            }
        }

        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
        {
            string file = Path.GetFileName(name.Replace('\\', '/')).ToLowerInvariant();
            if (file == "kernel32.dll" || file == "user32.dll" || file == "msi.dll" || file == "mpr.dll" || name == Library)
            {
                string[] folders = (Environment.GetEnvironmentVariable("VDA_INSTALLED_RUNTIME") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
                return NativeLibrary.Load(folders.Prepend(Path.GetDirectoryName(assembly.Location)).Select(f => Path.Combine(f, Library)).FirstOrDefault(File.Exists) ?? Library);
            }
            return IntPtr.Zero;
        }
    }
}
