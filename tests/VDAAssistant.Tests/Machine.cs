using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.RegularExpressions;
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Global;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VDAAssistant.Tests
{
    /// <summary>
    /// A stand-in machine for one test: a copy of the sample machine in a temp folder, that
    /// VDA_MACHINE points at while the test runs. Edit its registry.reg and machine.json to make a
    /// failing machine.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string Bin = AppContext.BaseDirectory;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "vda-test-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "machine")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("VDA_MACHINE", Folder);
        }

        public string RegistryPath => Path.Combine(Folder, "registry.reg");

        public string JsonPath => Path.Combine(Folder, "machine.json");

        /// <summary>Replaces a text in one of the machine's files.</summary>
        public Machine Edit(string file, string from, string to)
        {
            string path = Path.Combine(Folder, file);
            string text = File.ReadAllText(path);
            Assert.Contains(from, text);
            File.WriteAllText(path, text.Replace(from, to));
            return this;
        }

        /// <summary>Runs a cmdlet of the built module in-process and returns what it wrote.</summary>
        public Collection<PSObject> Cmdlet(string command)
        {
            using PowerShell ps = PowerShell.Create();
            ps.AddScript("Import-Module '" + Path.Combine(Bin, "VDAAssistant.PS.dll") + "'; " + command);
            Collection<PSObject> output = ps.Invoke();
            if (ps.Streams.Error.Count > 0)
            {
                throw ps.Streams.Error[0].Exception;
            }
            return output;
        }

        /// <summary>Runs the program's command line in-process: its console output and return code.</summary>
        public (string Output, int Code) Program(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                int code = ObrotroHealthAssistant.Program.Main(args);
                return (output.ToString(), code);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        public static string LogText(string path = null)
        {
            using FileStream stream = new FileStream(path ?? Variable.localLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VDA_MACHINE", null);
            Directory.Delete(Folder, true);
        }
    }
}
