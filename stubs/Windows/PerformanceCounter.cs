// Stand-in for Windows: the performance counter API (System.Diagnostics.PerformanceCounter), only
// the "Process" category's "ID Process" and "Creating Process ID" counters. These are about the
// running processes, so they answer from this Linux machine: instance name#k is the k-th process
// of Process.GetProcessesByName(name), and its parent is read from /proc/<pid>/stat.
using System;
using System.Globalization;
using System.IO;

namespace System.Diagnostics
{
    public sealed class PerformanceCounter : IDisposable
    {
        private readonly string categoryName;
        private readonly string counterName;
        private readonly string instanceName;

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            this.categoryName = categoryName ?? throw new ArgumentNullException(nameof(categoryName));
            this.counterName = counterName ?? throw new ArgumentNullException(nameof(counterName));
            this.instanceName = instanceName ?? throw new ArgumentNullException(nameof(instanceName));
        }

        public float NextValue()
        {
            if (!categoryName.Equals("Process", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Category does not exist.");
            int pid = ProcessId();
            if (counterName.Equals("ID Process", StringComparison.OrdinalIgnoreCase)) return pid;
            if (counterName.Equals("Creating Process ID", StringComparison.OrdinalIgnoreCase)) return ParentId(pid);
            throw new InvalidOperationException("Counter is not contained in the category.");
        }

        /// <summary>The pid of instance name or name#k.</summary>
        private int ProcessId()
        {
            int hash = instanceName.LastIndexOf('#');
            int index = 0;
            bool indexed = hash > 0 && int.TryParse(instanceName.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index);
            Process[] processes = Process.GetProcessesByName(indexed ? instanceName.Substring(0, hash) : instanceName);
            if (index >= processes.Length) throw new InvalidOperationException($"Instance '{instanceName}' does not exist in the specified Category.");
            return processes[index].Id;
        }

        /// <summary>The fourth field of /proc/pid/stat, after the name in parentheses.</summary>
        private static int ParentId(int pid)
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return int.Parse(fields[1], CultureInfo.InvariantCulture);
        }

        /// <summary>Holds nothing to release here.</summary>
        public void Dispose()
        {
        }
    }
}
