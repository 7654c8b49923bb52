using System;
using System.Diagnostics;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class ShellHelper
    {
        /// <summary>
        /// Starts a program; when waiting, its output is written to output and its exit code tells
        /// whether it succeeded. A program that can't be started gives false.
        /// </summary>
        public static bool CreateProcess(string fileName, string arguments, ref string output, bool wait)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = wait,
                RedirectStandardError = wait
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    if (!wait)
                    {
                        return true;
                    }
                    output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    FileLog.Instance.DebugFormat("{0} {1} exited with {2}", fileName, arguments, process.ExitCode);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                output = ex.Message;
                return false;
            }
        }
    }
}
