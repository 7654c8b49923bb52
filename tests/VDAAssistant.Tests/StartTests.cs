/*
 * Exercises the program's command-line entry and the PowerShell module through a Machine that each
 * test disposes through using. The tests either run the program with arguments and read back its
 * printed output and return code, or run cmdlets and read their results. Some tests then search
 * the log text, starting from the last banner so that only the latest run is seen. Two tests
 * redirect the log and put the changed state back in a finally block, so later tests see the
 * default log settings.
 */
using System.IO;
using System.Linq;
using VDAAssistant.Backend.Global;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>The program's start, its log and the module's loading.</summary>
    public class StartTests
    {
        [Fact]
        public void HelpPrintsTheHelpAndReturnsZero()
        {
            using Machine machine = new Machine();
            // Program returns the printed text and the exit code as a tuple, and -help alone must
            // print both usage lines and return 0.
            var (output, code) = machine.Program("-help");
            Assert.Contains("To start local check:", output);
            Assert.Contains("-stepcheck [step number]", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void LogDirectoryTakesTheLog()
        {
            using Machine machine = new Machine();
            // The log configuration file's text is saved before the run so the finally block can
            // write it back, whatever the run does to it.
            string config = File.ReadAllText(Variable.log4NetPath);
            string folder = Path.Combine(machine.Folder, "Logs");
            try
            {
                // With -logdirectory given before -help, Variable.localLogPath must become
                // ObrotroHealthAssistant.log inside that folder, and the banner must be written
                // there.
                machine.Program("-logdirectory", folder, "-help");
                string log = Path.Combine(folder, "ObrotroHealthAssistant.log");
                Assert.Equal(log, Variable.localLogPath);
                Assert.Contains("Obrotro Health Assistant v", Machine.LogText(log));
                // A trailing -logdirectory with no value after it must not stop -help from
                // returning 0.
                Assert.Equal(0, machine.Program("-help", "-logdirectory").Code);
            }
            finally
            {
                File.WriteAllText(Variable.log4NetPath, config);
            }
        }

        [Fact]
        public void StartStopsBeforeAnyCheckWithoutAdministratorRights()
        {
            using Machine machine = new Machine();
            // Setting isAdmin to false in machine.json makes the run lack administrator rights,
            // and -upload no keeps the run from sending usage data.
            machine.Edit("machine.json", "\"isAdmin\": true", "\"isAdmin\": false");
            var (output, code) = machine.Program("-start", "-upload", "no");
            Assert.Equal(1, code);
            string log = Machine.LogText();
            // The log is cut at the last banner so only this run's lines are searched; the run
            // must log the administrator message and return 1 before logging the check's start
            // line.
            Assert.Contains("You must run this tool as an administrator.", log.Substring(log.LastIndexOf("Obrotro Health Assistant v")));
            Assert.DoesNotContain("Start VDA health check...", log.Substring(log.LastIndexOf("Obrotro Health Assistant v")));
        }

        [Fact]
        public void ModuleListsEveryCmdletAndSetsTheLogPath()
        {
            using Machine machine = new Machine();
            // Get-Command gives the module's commands; each is turned into its name string so
            // Assert.Contains compares text.
            string[] names = machine.Cmdlet("Get-Command -Module VDAAssistant.PS | ForEach-Object Name").Select(o => o.ToString()).ToArray();
            foreach (string name in new[] { "Invoke-VDAHealthCheck", "Invoke-VDAInstallationCheck", "Invoke-VDAServiceStatusCheck", "Invoke-VDAPortCheck",
                "Invoke-VDAWindowsFirewallCheck", "Invoke-VDADDCConnectionCheck", "Invoke-VDADDCTimeSyncCheck", "Invoke-VDARegistrationStatusCheck",
                "Invoke-VDASessionLaunchOccupyPortCheck", "Invoke-VDASessionLaunchBlackScreenRegistryCheck", "Invoke-VDASessionLaunchApplicationLaunchRegistryCheck",
                "Invoke-VDASessionLaunchServiceStatusCheck", "Invoke-VDASessionLaunchWindowsFirewallCheck", "Invoke-VDADomainMembershipCheck",
                "Invoke-VDARemoteDesktopServicesClientAccessLicensesCheck", "Invoke-VDAApplicationLaunchPathCheck", "Invoke-PVSLicenseStatusCheck",
                "Invoke-LogonDurationCheck", "Invoke-TimezoneRedirectionWindowsHotfixCheck", "Invoke-TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck",
                "Invoke-TimezoneRedirectionUseLocalTimeOfClientPolicyCheck", "Invoke-TimezoneRedirectionVDAAndHotFixVersionCheck", "Invoke-UviDriverHookCheck",
                "Invoke-UpmConfigStatusCheck", "Invoke-SetLogPath" })
            {
                Assert.Contains(name, names);
            }

            string folder = Path.Combine(machine.Folder, "pslogs");
            // Invoke-SetLogPath must write exactly one output, the path it was given.
            Assert.Equal(folder, machine.Cmdlet("Invoke-SetLogPath -LogPath '" + folder + "'").Single().ToString());
            try
            {
                // The try/catch inside the script lets the check throw without failing the test;
                // only the input-binding line written to the new log file matters here.
                machine.Cmdlet("try { Invoke-VDAInstallationCheck } catch { }");
                Assert.Contains("Binding Powershell Cmdlet inputs", Machine.LogText(Path.Combine(folder, "ObrotroHealthAssistant.log")));
            }
            finally
            {
                // The log path is set back to the Logs folder under Machine.Bin so later cmdlet
                // runs do not log into this test's folder.
                machine.Cmdlet("Invoke-SetLogPath -LogPath '" + Path.Combine(Machine.Bin, "Logs") + "'");
            }
        }
    }
}
