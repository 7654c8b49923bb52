/*
 * Tests the port-occupation and firewall cmdlets by running them on a fresh copy of the sample
 * machine and changing its port table, firewall rules and registry between runs. Records are read
 * as plain PSObjects through their Result, Errors and Data properties, with Data taken as a
 * dictionary of comma-joined values. Several tests first run a cmdlet on the unchanged machine to
 * show that it passes, then edit the files and run it again. This ties each failure to the edit
 * just made.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>The VDA and session ports held by other processes, and Windows Firewall.</summary>
    public class PortFirewallTests
    {
        /// <summary>
        /// Fails the test unless the cmdlet writes exactly one record.
        /// </summary>
        private static PSObject Single(Machine m, string cmdlet) => m.Cmdlet(cmdlet).Single();

        private static object Result(PSObject record) => record.Properties["Result"].Value;

        /// <summary>
        /// Data is read through IDictionary, so a missing key gives null, which then fails the
        /// caller's Equal.
        /// </summary>
        private static object Data(PSObject record, string name) => ((IDictionary)record.Properties["Data"].Value)[name];

        /// <summary>
        /// Errors may hold objects of any type. They are joined with spaces so one Contains can
        /// search all of them.
        /// </summary>
        private static string Errors(PSObject record) => string.Join(" ", ((IEnumerable)record.Properties["Errors"].Value).Cast<object>());

        /// <summary>
        /// Rewrites the TCP entry for the given port in machine.json, whatever its other fields,
        /// into a LISTENING entry owned by pid 7 and the named process. The pattern needs the
        /// file's exact spacing; where nothing matches, Regex.Replace returns the text unchanged.
        /// </summary>
        private static void HoldPort(Machine m, string port, string process) =>
            File.WriteAllText(m.JsonPath, Regex.Replace(File.ReadAllText(m.JsonPath), "\\{ \"protocol\": \"TCP\", \"localPort\": " + port + ",[^}]*\\}",
                "{ \"protocol\": \"TCP\", \"localPort\": " + port + ", \"state\": \"LISTENING\", \"pid\": 7, \"process\": \"" + process + "\" }"));

        /// <summary>
        /// Inserts the rule first in the rules array. The trailing comma needs the array to already
        /// hold a rule after it.
        /// </summary>
        private static void AddRule(Machine m, string rule) => m.Edit("machine.json", "\"rules\": [", "\"rules\": [ " + rule + ",");

        /// <summary>The check passes on the sample machine and fails once a process holds the port.</summary>
        private static PSObject PassesThenFailsOnAHeldPort(Machine m, string cmdlet, string port, string process)
        {
            // The first run shows the sample machine passes for this port, so the later failure
            // comes from HoldPort.
            Assert.Equal("Passed", Result(Single(m, cmdlet)));
            HoldPort(m, port, process);
            PSObject record = Single(m, cmdlet);
            Assert.Equal("Failed", Result(record));
            // Both values are compared as text with the single port and process.
            Assert.Equal(port, Data(record, "OccupyPorts"));
            Assert.Equal(process, Data(record, "OccupyProcesses"));
            return record;
        }

        [Fact]
        public void PortCheckFailsWhenAnotherProcessHoldsTheRegistrationPort()
        {
            using Machine m = new Machine();
            PSObject record = PassesThenFailsOnAHeldPort(m, "Invoke-VDAPortCheck", "18080", "httpd.exe");
            Assert.Contains("Port 18080 is occupied by another process.", Errors(record));
            // With -SkipAdminCheck the port check writes no record at all on this machine.
            Assert.Empty(m.Cmdlet("Invoke-VDAPortCheck -SkipAdminCheck"));
        }

        [Fact]
        public void SessionLaunchPortCheckFailsWhenAnotherProcessHoldsASessionPort()
        {
            using Machine m = new Machine();
            PSObject record = PassesThenFailsOnAHeldPort(m, "Invoke-VDASessionLaunchOccupyPortCheck", "2598", "node.exe");
            Assert.Contains("Some session launch ports are used by other processes", Errors(record));
        }

        [Fact]
        public void SessionPortsFollowTheSslAndAudioSettings()
        {
            using Machine m = new Machine();
            // Adds TCP 443 held by httpd.exe and UDP 16503 held by CtxAudioService.exe. The check
            // still passes while SSL and RTP audio are off.
            m.Edit("machine.json", "\"ports\": [", "\"ports\": [ { \"protocol\": \"TCP\", \"localPort\": 443, \"state\": \"LISTENING\", \"pid\": 9, \"process\": \"httpd.exe\" }, { \"protocol\": \"UDP\", \"localPort\": 16503, \"pid\": 8, \"process\": \"CtxAudioService.exe\" },");
            Assert.Equal("Passed", Result(Single(m, "Invoke-VDASessionLaunchOccupyPortCheck")));

            // SSLEnabled=1 brings 443 into the session ports, and AllowRtpAudio=1 brings in 16503.
            // 16503 is reported only after its holder is renamed to vlc.exe, giving "443,16503".
            File.AppendAllText(m.RegistryPath, "\n[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd]\n\"SSLEnabled\"=dword:00000001\n"
                + "\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\MultimediaPolicies]\n\"AllowRtpAudio\"=dword:00000001\n");
            m.Edit("machine.json", "\"pid\": 8, \"process\": \"CtxAudioService.exe\"", "\"pid\": 8, \"process\": \"vlc.exe\"");
            PSObject record = Single(m, "Invoke-VDASessionLaunchOccupyPortCheck");
            Assert.Equal("443,16503", Data(record, "OccupyPorts"));
        }

        [Fact]
        public void PortChecksNeedTheRightsToReadThePortTable()
        {
            using Machine m = new Machine();
            m.Edit("machine.json", "\"isAdmin\": true", "\"isAdmin\": false");
            PSObject record = Single(m, "Invoke-VDASessionLaunchOccupyPortCheck");
            Assert.Equal("Failed", Result(record));
            Assert.Contains("access was denied", Errors(record));
            Assert.Contains("access was denied", Errors(Single(m, "Invoke-VDAPortCheck")));
        }

        [Fact]
        public void FirewallCheckFailsOnARuleThatBlocksTheRegistrationPort()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Result(Single(m, "Invoke-VDAWindowsFirewallCheck")));

            // Protocol 6 is TCP, and the range 70-90 covers port 80, which the check reports in
            // BlockPorts as "80".
            AddRule(m, "{ \"name\": \"Block web\", \"direction\": \"In\", \"action\": \"Block\", \"protocol\": 6, \"localPorts\": \"70-90\" }");
            PSObject record = Single(m, "Invoke-VDAWindowsFirewallCheck");
            Assert.Equal("Failed", Result(record));
            Assert.Contains("does not allow inbound traffic on port 80", Errors(record));
            Assert.Equal("80", Data(record, "BlockPorts"));
        }

        [Fact]
        public void SessionLaunchFirewallCheckReportsABlockedPortOrADisabledRule()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Result(Single(m, "Invoke-VDASessionLaunchWindowsFirewallCheck")));

            // A TCP block on 1494 plus the CGP rule switched off give BlockPorts the disabled
            // rule's name followed by the ports 1494 and 2598.
            AddRule(m, "{ \"name\": \"Block ICA\", \"direction\": \"In\", \"action\": \"Block\", \"protocol\": 6, \"localPorts\": \"1494\" }");
            m.Edit("machine.json", "{ \"name\": \"Obrotro CGP Server Service\",", "{ \"name\": \"Obrotro CGP Server Service\", \"enabled\": false,");
            PSObject record = Single(m, "Invoke-VDASessionLaunchWindowsFirewallCheck");
            Assert.Equal("Failed", Result(record));
            Assert.Equal("Obrotro CGP Server Service,1494,2598", Data(record, "BlockPorts"));

            // The second pass: the SSL port needs an inbound allow rule once SSL is on.
            m.Edit("machine.json", "\"Block ICA\", \"direction\": \"In\", \"action\": \"Block\"", "\"Block ICA\", \"direction\": \"In\", \"action\": \"Allow\"");
            // This removes the enabled flag added above, turning the CGP rule back on. The ICA
            // rule now allows, so only the SSL port is left to fail.
            m.Edit("machine.json", "\"enabled\": false,", "");
            File.AppendAllText(m.RegistryPath, "\n[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd]\n\"SSLEnabled\"=dword:00000001\n");
            PSObject ssl = Single(m, "Invoke-VDASessionLaunchWindowsFirewallCheck");
            Assert.Equal("Failed", Result(ssl));
            Assert.Contains("does not allow inbound traffic on port 443", Errors(ssl));
        }

        [Fact]
        public void AFirewallThatIsOffBlocksNothingAndGroupPolicyDecidesOverTheProfile()
        {
            using Machine m = new Machine();
            // A rule with no protocol and localPorts "*" blocks every inbound port, so the
            // firewall check fails.
            AddRule(m, "{ \"name\": \"Block all\", \"direction\": \"In\", \"action\": \"Block\", \"localPorts\": \"*\" }");
            Assert.Equal("Failed", Result(Single(m, "Invoke-VDAWindowsFirewallCheck")));

            // Replaces every '"enabled": true,' in machine.json, which turns the firewall profile
            // off. The block rule then no longer counts.
            m.Edit("machine.json", "\"enabled\": true,", "\"enabled\": false,");
            Assert.Equal("Passed", Result(Single(m, "Invoke-VDAWindowsFirewallCheck")));

            // An EnableFirewall=1 group policy for the domain profile turns the firewall on
            // despite the profile's own setting, so the check fails again.
            File.AppendAllText(m.RegistryPath, "\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\DomainProfile]\n\"EnableFirewall\"=dword:00000001\n");
            Assert.Equal("Failed", Result(Single(m, "Invoke-VDAWindowsFirewallCheck")));

            // With the active profile switched to Standard, the domain policy has no effect and
            // the check passes.
            m.Edit("machine.json", "\"profile\": \"Domain\"", "\"profile\": \"Standard\"");
            Assert.Equal("Passed", Result(Single(m, "Invoke-VDAWindowsFirewallCheck")));
        }
    }
}
