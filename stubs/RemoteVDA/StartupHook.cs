// Stand-in for a remote VDA: the .NET libraries and PowerShell that a VDA has installed. A program
// copied to the remote VDA stand-in holds only its own files; the stand-in runs it with this startup
// hook (DOTNET_STARTUP_HOOKS), which loads what the program lacks from the folders listed in
// VDA_INSTALLED_RUNTIME (this machine's program and PowerShell folders, with their runtimes/).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

internal static class StartupHook
{
    public static void Initialize()
    {
        string[] folders = (Environment.GetEnvironmentVariable("VDA_INSTALLED_RUNTIME") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        string[] managed = folders.SelectMany(f => Directory.Exists(Path.Combine(f, "runtimes", "unix", "lib")) ? Directory.GetDirectories(Path.Combine(f, "runtimes", "unix", "lib")).Prepend(f) : new[] { f }).ToArray();
        string[] native = folders.SelectMany(f => new[] { f, Path.Combine(f, "runtimes", RuntimeInformation.RuntimeIdentifier, "native"), Path.Combine(f, "runtimes", "linux-x64", "native") }).ToArray();
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            string path = managed.Select(f => Path.Combine(f, name.Name + ".dll")).FirstOrDefault(File.Exists);
            return path == null ? null : context.LoadFromAssemblyPath(path);
        };
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
        {
            string path = native.SelectMany(f => new[] { name, name + ".so", "lib" + name + ".so" }.Select(n => Path.Combine(f, n))).FirstOrDefault(File.Exists);
            return path == null ? IntPtr.Zero : NativeLibrary.Load(path);
        };
    }
}
