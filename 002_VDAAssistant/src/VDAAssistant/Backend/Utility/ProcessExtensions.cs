/*
 * Finds a process's parent through Windows performance counters: Parent resolves the process id to
 * its counter instance name, then reads that instance's creating process id and opens that
 * process.
 */
using System.Diagnostics;

namespace VDAAssistant.Backend.Utility
{
    public static class ProcessExtensions
    {
        private static string FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            var processesByName = Process.GetProcessesByName(processName);
            string processIndexedName = null;

            for (var index = 0; index < processesByName.Length; index++)
            {
                // Instances sharing a name are numbered name, name#1, name#2. For example, with
                // three notepad processes the loop reads notepad, notepad#1 and notepad#2 until ID
                // Process equals pid. With no match, the last tried name is returned.
                processIndexedName = index == 0 ? processName : processName + "#" + index;
                using var processId = new PerformanceCounter("Process", "ID Process", processIndexedName);
                if ((int)processId.NextValue() == pid)
                {
                    return processIndexedName;
                }
            }

            return processIndexedName;
        }

        private static Process FindPidFromIndexedProcessName(string indexedProcessName)
        {
            using var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName);
            return Process.GetProcessById((int)parentId.NextValue());
        }

        public static Process Parent(this Process process)
        {
            return FindPidFromIndexedProcessName(FindIndexedProcessName(process.Id));
        }
    }
}
