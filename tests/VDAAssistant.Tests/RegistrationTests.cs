/*
 * Runs the installation, service status, domain membership and registration checks against a fresh
 * Machine in each test. Assertions read the records each cmdlet emits, the program's output, and
 * the shared log. Each test first shows that the unedited machine passes, then edits its registry
 * or JSON data and reruns, so later assertions see every earlier edit in that test. Errors joins a
 * record's messages so that one Contains can find any single message.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>Installation, services, domain membership and registration status.</summary>
    public class RegistrationTests
    {
        /// <summary>
        /// Enumerable.Single throws unless the cmdlet emits exactly one record, so every use also
        /// asserts that the check produced one result.
        /// </summary>
        private static PSObject Single(Machine m, string cmdlet) => m.Cmdlet(cmdlet).Single();

        /// <summary>
        /// A null Errors value becomes an empty array, so a record without errors joins to an empty
        /// string instead of throwing. Cast&lt;object&gt; accepts any element type, and the
        /// messages are joined with spaces.
        /// </summary>
        private static string Errors(PSObject record) => string.Join(" ", ((System.Collections.IEnumerable)record.Properties["Errors"].Value ?? new string[0]).Cast<object>());

        [Fact]
        public void InstallationPassesOnAVdaAndFailsWithoutItsKeysOrEndpoint()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Single(m, "Invoke-VDAInstallationCheck").Properties["Result"].Value);

            // Removing the ProductVersion value alone turns the installation check to Failed with
            // the 64-bit message.
            m.Edit("registry.reg", "\"ProductVersion\"=\"2203.0.0.100\"", "");
            PSObject noKeys = Single(m, "Invoke-VDAInstallationCheck");
            Assert.Equal("Failed", noKeys.Properties["Result"].Value);
            Assert.Contains("64-bit VDA software installation could not be found", Errors(noKeys));

            // This edit stacks on the removed ProductVersion. Renaming ImagePath hides the
            // service's path and adds a second message, which Errors still lets Contains find.
            m.Edit("registry.reg", "\"ImagePath\"=", "\"OldImagePath\"=");
            PSObject noEndpoint = Single(m, "Invoke-VDAInstallationCheck");
            Assert.Contains("installation path of the Obrotro Desktop Service was not found", Errors(noEndpoint));
        }

        [Fact]
        public void EveryOtherCheckIsVetoedWithoutTheVda()
        {
            using Machine m = new Machine();
            m.Edit("registry.reg", "\"ProductVersion\"=\"2203.0.0.100\"", "");
            // ThrowsAny accepts any exception type, and ex.ToString() includes inner exceptions,
            // so the message is found even when it is wrapped.
            Exception ex = Assert.ThrowsAny<Exception>(() => m.Cmdlet("Invoke-VDADomainMembershipCheck"));
            Assert.Contains("VDA Software is not installed", ex.ToString());
        }

        [Fact]
        public void ServiceStatusFailsOnAStoppedOrMissingAgent()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Single(m, "Invoke-VDAServiceStatusCheck").Properties["Result"].Value);

            m.Edit("machine.json", "\"displayName\": \"Obrotro Desktop Service\", \"status\": \"Running\"", "\"displayName\": \"Obrotro Desktop Service\", \"status\": \"Stopped\"");
            Assert.Contains("The required service Obrotro Desktop Service is not running", Errors(Single(m, "Invoke-VDAServiceStatusCheck")));

            // Both the agent's service name and the upgrade code are altered before the rerun, and
            // the resulting failure names the Visual C++ Redistributable.
            m.Edit("machine.json", "\"name\": \"BrokerAgent\"", "\"name\": \"OtherAgent\"");
            m.Edit("machine.json", "\"upgradeCode\": \"{9B0BAA88", "\"upgradeCode\": \"{0B0BAA88");
            PSObject missing = Single(m, "Invoke-VDAServiceStatusCheck");
            Assert.Equal("Failed", missing.Properties["Result"].Value);
            Assert.Contains("Visual C++ Redistributable", Errors(missing));
        }

        [Fact]
        public void ServiceStatusFailsOnARecentErrorEventOnly()
        {
            using Machine m = new Machine();
            // One minute in the past keeps the event inside the check's recent window.
            DateTime time = DateTime.Now.AddMinutes(-1);
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes;
            // Builds a WMI datetime from the local time, a sign and a three-digit offset in
            // minutes. At UTC+1 the offset 60 gives "+060"; at UTC-5 the offset -300 gives "-300".
            string now = time.ToString("yyyyMMddHHmmss.ffffff") + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
            // The placeholders are filled with Replace instead of string.Format, because the JSON
            // braces would make Format throw.
            string evt = "{ \"Logfile\": \"Application\", \"SourceName\": \"Obrotro Desktop Service\", \"EventCode\": 1017, \"EventType\": {0}, \"Type\": \"{1}\", \"TimeGenerated\": \"" + now + "\", \"Message\": \"The service could not register.\" }";
            m.Edit("machine.json", "\"Win32_NTLogEvent\": []", "\"Win32_NTLogEvent\": [" + evt.Replace("{0}", "2").Replace("{1}", "Warning") + "]");
            // A Warning event from this source leaves the check Passed; the same event fails it
            // only after its Type is switched to Error.
            Assert.Equal("Passed", Single(m, "Invoke-VDAServiceStatusCheck").Properties["Result"].Value);

            m.Edit("machine.json", "\"Type\": \"Warning\"", "\"Type\": \"Error\"");
            PSObject failed = Single(m, "Invoke-VDAServiceStatusCheck");
            Assert.Contains("Recent errors from Obrotro services", Errors(failed));
        }

        [Fact]
        public void DomainMembershipNeedsADomainRoleAndTheMachineAccount()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Single(m, "Invoke-VDADomainMembershipCheck").Properties["Result"].Value);

            // Renaming the account written as %COMPUTERNAME%$ leaves no account for this machine,
            // so its SID lookup fails.
            m.Edit("machine.json", "%COMPUTERNAME%$", "OTHER$");
            Assert.Contains("SID of this machine's account could not be retrieved", Errors(Single(m, "Invoke-VDADomainMembershipCheck")));

            // Stacked on that edit, DomainRole 0 produces the message that names the domain
            // corp.example.
            m.Edit("machine.json", "\"DomainRole\": 3", "\"DomainRole\": 0");
            Assert.Contains("not a correctly registered member of the domain corp.example", Errors(Single(m, "Invoke-VDADomainMembershipCheck")));
        }

        [Fact]
        public void RegisteredStateComesFromTheStateKey()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Single(m, "Invoke-VDARegistrationStatusCheck").Properties["Result"].Value);
            // The check publishes what it read into static Variable fields, so these assertions
            // read shared global state after the cmdlet returns.
            Assert.Equal("ddc1.corp.example", VDAAssistant.Backend.Global.Variable.RegisteredDdcFqdn);
            Assert.Equal(new DateTime(2026, 12, 14, 5, 30, 0), DateTime.Parse(VDAAssistant.Backend.Global.Variable.RegisteredTime));
        }

        [Fact]
        public void StepCheckRunsTheStepsUpToTheNumber()
        {
            using Machine m = new Machine();
            // The log accumulates over runs. Steps 1 and 2 are searched anywhere in it, while the
            // absence of step 3 is checked only after the last banner, which is this run.
            var (output, _) = m.Program("-stepcheck", "1");
            Assert.Contains("Start check step 1 ...", output);
            string log = Machine.LogText();
            Assert.Contains("Step 1: VDA Software Installation End. Test Passed.", log);
            Assert.Contains("Step 2: VDA Machine Domain Membership End. Test Passed.", log);
            Assert.DoesNotContain("Step 3:", log.Substring(log.LastIndexOf("Obrotro Health Assistant v")));
        }
    }
}
