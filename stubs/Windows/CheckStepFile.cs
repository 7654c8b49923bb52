// Stand-in for Windows: System.IO.File.Exists for the check steps. The checks test Windows paths
// ("C:\Program Files\...", "\\server\share\...") that this file system does not have. Declared in
// the check steps' namespace VDAAssistant.Backend.CheckStep, this File wins over System.IO.File
// there (and only there). A Windows path exists when "files" of machine.json, an array of Windows
// paths, lists it (compared case-insensitively, '/' and '\' alike, repeated separators as one);
// any other path is asked of the real file system.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsStandIn;

namespace VDAAssistant.Backend.CheckStep
{
    internal static class File
    {
        public static bool Exists(string path)
        {
            if (path == null || !Regex.IsMatch(path, @"^([A-Za-z]:|\\\\)"))
            {
                return System.IO.File.Exists(path);
            }
            return Machine.Array("files").Any(file => string.Equals(Normalize(file?.ToString()), Normalize(path), StringComparison.OrdinalIgnoreCase));
        }

        private static string Normalize(string path)
        {
            return Regex.Replace((path ?? "").Replace('/', '\\'), @"(?<=.)\\{2,}", "\\");
        }
    }
}
