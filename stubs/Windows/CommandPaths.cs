// Stand-in for Windows: puts the stand-in Windows commands (commands/, e.g. ipconfig) on PATH and
// the stand-in Windows PowerShell commands (Modules/WindowsStandIn) on PSModulePath of this process.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace WindowsStandIn
{
    internal static class CommandPaths
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            string folder = Path.GetDirectoryName(typeof(CommandPaths).Assembly.Location);
            Prepend("PATH", Path.Combine(folder, "commands"));
            Prepend("PSModulePath", Path.Combine(folder, "Modules"));
        }

        private static void Prepend(string variable, string path)
        {
            string value = Environment.GetEnvironmentVariable(variable) ?? "";
            if (!value.Contains(path))
            {
                Environment.SetEnvironmentVariable(variable, path + Path.PathSeparator + value);
            }
        }
    }
}
