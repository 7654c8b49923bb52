/*
 * Tests the time zone redirection checks, the hotfix checks, the logon duration check and the PVS
 * licence check. Each test edits machine.json or registry.reg in a Machine, then reads either the
 * single record a cmdlet writes or the log of a program run. Helpers read a record's joined
 * Errors, append registry sections, and add a dated licence error event to the WMI event list in
 * the JSON file. Several tests run a check, change the files and run it again on the same Machine,
 * so the second run must see the later edits. Log searches start at the last occurrence of a
 * marker, so lines from earlier runs are ignored.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>Time zone redirection, hotfixes, logon duration and the PVS licence check.</summary>
    public class TimezoneLogonPvsTests
    {
        /// <summary>
        /// The line the PVS check logs when it begins; LogFrom uses its last occurrence to read
        /// only the latest PVS run.
        /// </summary>
        private const string PvsBegin = "(Obrotro Provisioning Licensing Status)  Begin.";

        /// <summary>
        /// Single throws unless the cmdlet wrote exactly one record, so each use also asserts that
        /// count.
        /// </summary>
        private static PSObject Single(Machine m, string cmdlet) => m.Cmdlet(cmdlet).Single();

        /// <summary>
        /// Joins the record's Errors values with spaces; a null Errors becomes an empty array, so
        /// the result is an empty string rather than an exception.
        /// </summary>
        private static string Errors(PSObject record) => string.Join(" ", ((IEnumerable)record.Properties["Errors"].Value ?? new string[0]).Cast<object>());

        /// <summary>The log from the last line that holds the marker on.</summary>
        private static string LogFrom(string marker = "Start VDA health check...")
        {
            string log = Machine.LogText();
            // LastIndexOf returns -1 when the marker is absent, and Substring then throws, so a
            // missing marker fails the test; the ordinal comparison matches the exact characters.
            return log.Substring(log.LastIndexOf(marker, StringComparison.Ordinal));
        }

        private static void AddRegistry(Machine m, string section)
        {
            // The section is written on its own lines at the end of the file at RegistryPath, so
            // it starts a new key rather than running onto the last line.
            File.AppendAllText(m.RegistryPath, Environment.NewLine + section + Environment.NewLine);
        }

        /// <summary>A PVS target device with an Obrotro Provisioning licence error logged the given hours ago.</summary>
        private static void PvsTargetWithLicenceError(Machine m, double hoursAgo)
        {
            // ProvisioningType ProvisioningServices marks the machine as a PVS target; calling the
            // helper twice on one Machine appends this section twice.
            AddRegistry(m, "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\VirtualDesktopAgent\\State]\n\"ProvisioningType\"=\"ProvisioningServices\"");
            JsonObject json = JsonNode.Parse(File.ReadAllText(m.JsonPath)).AsObject();
            // Adds an Error event 26 from Streamprocess in the Application log to the
            // Win32_NTLogEvent list under root\cimv2. TimeGenerated is UTC in the
            // yyyyMMddHHmmss.ffffff+000 form; for example, hoursAgo 9 gives a time nine hours
            // before now.
            json["wmi"]["root\\cimv2"]["Win32_NTLogEvent"].AsArray().Add(new JsonObject
            {
                ["Logfile"] = "Application", ["SourceName"] = "Streamprocess", ["EventCode"] = 26, ["EventType"] = 1, ["Type"] = "Error",
                ["TimeGenerated"] = DateTime.UtcNow.AddHours(-hoursAgo).ToString("yyyyMMddHHmmss.ffffff") + "+000",
            });
            // The whole parsed object is written back, so events added by earlier calls stay in
            // the list.
            File.WriteAllText(m.JsonPath, json.ToJsonString());
        }

        [Fact]
        public void WindowsHotfixCheckWarnsOnServer2008R2WithoutKB2870165()
        {
            using Machine m = new Machine();
            // Version 6.1.7601 in place of 10.0.20348 makes the check treat the machine as the
            // older Windows release that needs KB2870165.
            m.Edit("machine.json", "\"Version\": \"10.0.20348\"", "\"Version\": \"6.1.7601\"");
            PSObject record = Single(m, "Invoke-TimezoneRedirectionWindowsHotfixCheck");
            Assert.Equal("Failed", record.Properties["Result"].Value);
            Assert.Contains("KB2870165", Errors(record));

            // A package key for KB2870165 under Component Based Servicing must remove the hotfix
            // message on the next run on the same Machine.
            AddRegistry(m, "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\Packages\\Package_for_KB2870165~31bf3856ad364e35~amd64~~6.1.1.0]");
            Assert.DoesNotContain("KB2870165", Errors(Single(m, "Invoke-TimezoneRedirectionWindowsHotfixCheck")));
        }

        [Fact]
        public void AllowTimezoneRedirectionPolicyWarnsWhenDisabled()
        {
            using Machine m = new Machine();
            // A dword of 0 for fEnableTimeZoneRedirection disables the policy, and the check must
            // fail with the disabled message.
            m.Edit("registry.reg", "\"fEnableTimeZoneRedirection\"=dword:00000001", "\"fEnableTimeZoneRedirection\"=dword:00000000");
            PSObject record = Single(m, "Invoke-TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck");
            Assert.Equal("Failed", record.Properties["Result"].Value);
            Assert.Contains("The Allow time zone redirection policy is disabled", Errors(record));
        }

        [Fact]
        public void UseLocalTimeOfClientPolicyWarnsWhenTheSessionUsesServerTime()
        {
            using Machine m = new Machine();
            // A value of 0 for UseLocalTimeOfClient makes the session use the server's time zone.
            m.Edit("registry.reg", "\"UseLocalTimeOfClient\"=dword:00000001", "\"UseLocalTimeOfClient\"=dword:00000000");
            PSObject record = Single(m, "Invoke-TimezoneRedirectionUseLocalTimeOfClientPolicyCheck");
            Assert.Equal("Failed", record.Properties["Result"].Value);
            Assert.Contains("set to use the server time zone", Errors(record));
        }

        [Fact]
        public void VdaHotfixCheckFailsOnAServerVda76WithoutItsHotfixUntilItIsInstalled()
        {
            using Machine m = new Machine();
            // ProductVersion 7.6.0.5000 makes the VDA a 7.6 release, which needs hotfix
            // ICATS760WX64054; the sample's 2203.0.0.100 does not.
            m.Edit("registry.reg", "\"ProductVersion\"=\"2203.0.0.100\"", "\"ProductVersion\"=\"7.6.0.5000\"");
            PSObject record = Single(m, "Invoke-TimezoneRedirectionVDAAndHotFixVersionCheck");
            Assert.Equal("Failed", record.Properties["Result"].Value);
            Assert.Contains("Hotfix ICATS760WX64054", Errors(record));

            // An uninstall entry whose DisplayName names the hotfix counts as installed, which
            // turns the result to Passed.
            AddRegistry(m, "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B2C0A4E1-7C61-4F0B-9F3A-2D6E5C1A0F54}]\n\"DisplayName\"=\"Hotfix ICATS760WX64054 - Virtual Delivery Agent\"");
            Assert.Equal("Passed", Single(m, "Invoke-TimezoneRedirectionVDAAndHotFixVersionCheck").Properties["Result"].Value);
        }

        [Fact]
        public void LogonDurationFailsOnAnExtraEventLogPermission()
        {
            using Machine m = new Machine();
            // Inserting a BUILTIN\Users Read entry at the start of the Application.evtx permission
            // list gives the log an extra permission, so the permission step fails.
            m.Edit("machine.json", "Application.evtx\": [", "Application.evtx\": [ { \"identity\": \"BUILTIN\\\\Users\", \"rights\": \"Read\" },");
            PSObject record = Single(m, "Invoke-LogonDurationCheck");
            Assert.Equal("Failed", record.Properties["Result"].Value);
            // The permission step's message is the whole of Errors, with nothing else joined to
            // it.
            Assert.Equal("The event logs needed for logon duration cannot be read by the monitoring service.", Errors(record));
        }

        [Fact]
        public void LogonDurationReportsEachFailingPartAndKeepsTheLastMessage()
        {
            using Machine m = new Machine();
            // These three edits each fail one step: moving upmWmiMetrics.dll out of the install
            // folder, renaming the Obrotro_Euem_ClientStartup class list, and setting
            // DisableCurrentUserRun to 1.
            m.Edit("machine.json", "\"C:\\\\Program Files\\\\Obrotro\\\\Virtual Desktop Agent\\\\upmWmiMetrics.dll\"", "\"C:\\\\Other\\\\upmWmiMetrics.dll\"");
            m.Edit("machine.json", "\"Obrotro_Euem_ClientStartup\": []", "\"Other\": []");
            AddRegistry(m, "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer]\n\"DisableCurrentUserRun\"=dword:00000001");
            PSObject record = Single(m, "Invoke-LogonDurationCheck");
            // Three steps fail, yet Errors holds only the data-class message, the one from the
            // last failing step.
            Assert.Equal("The data class Obrotro_Euem_ClientStartup was not found in the namespace root\\obrotro\\EUEM, so logon duration data cannot be collected.", Errors(record));
            // Each ExecutedSteps item is wrapped with PSObject.AsPSObject to read its Name and
            // Result, keyed by name; a duplicate name would make ToDictionary throw.
            var steps = ((IEnumerable)record.Properties["ExecutedSteps"].Value).Cast<object>().Select(s => PSObject.AsPSObject(s))
                .ToDictionary(s => s.Properties["Name"].Value.ToString(), s => s.Properties["Result"].Value.ToString());
            Assert.Equal("Passed", steps["Profile management installed"]);
            Assert.Equal("Failed", steps["Profile management data plug-in installed"]);
            Assert.Equal("Failed", steps["Legacy run list policy"]);
            Assert.Equal("Passed", steps["Required services running"]);
            Assert.Equal("Failed", steps["Logon data classes present"]);
            Assert.Equal("Passed", steps["Event log read permissions"]);
        }

        [Fact]
        public void PvsLicenceCheckWarnsOnARecentLicenceError()
        {
            using Machine m = new Machine();
            // An error logged one hour ago falls inside the look-back window, so the check fails
            // with the event 26 message.
            PvsTargetWithLicenceError(m, 1);
            PSObject record = Single(m, "Invoke-PVSLicenseStatusCheck");
            Assert.Equal("Failed", record.Properties["Result"].Value);
            Assert.Contains("Event 26: an Obrotro Provisioning licensing error was logged.", Errors(record));
        }

        [Fact]
        public void PvsLicenceCheckLooksBackEightHoursOnPvsTargetsOnly()
        {
            using Machine m = new Machine();
            // An error from nine hours ago is past the eight-hour look-back, so it is ignored, and
            // the log says no errors were found.
            PvsTargetWithLicenceError(m, 9);
            PSObject old = Single(m, "Invoke-PVSLicenseStatusCheck");
            Assert.Equal("Passed", old.Properties["Result"].Value);
            Assert.Contains("No Obrotro Provisioning license errors were found", LogFrom(PvsBegin));

            // The second call adds a one-hour-old event. Changing ProvisioningType to MCS then
            // makes the check skip, so it passes despite the recent error.
            PvsTargetWithLicenceError(m, 1);
            m.Edit("registry.reg", "\"ProvisioningType\"=\"ProvisioningServices\"", "\"ProvisioningType\"=\"MCS\"");
            Assert.Equal("Passed", Single(m, "Invoke-PVSLicenseStatusCheck").Properties["Result"].Value);
            Assert.Contains("not an Obrotro Provisioning target device, so the check was skipped", LogFrom(PvsBegin));
        }

        [Fact]
        public void TimezoneRedirectionGroupRunsBothPolicyChecks()
        {
            using Machine m = new Machine();
            m.Edit("registry.reg", "\"fEnableTimeZoneRedirection\"=dword:00000001", "\"fEnableTimeZoneRedirection\"=dword:00000000");
            // A policy warning in the TimezoneRedirection group still gives return code 0.
            var (_, code) = m.Program("-groupcheck", "TimezoneRedirection", "-upload", "no");
            Assert.Equal(0, code);
            string log = LogFrom();
            // The disabled redirection policy shows as a Warning on step 1, while step 2 still
            // passes.
            Assert.Contains("Step 1: Microsoft Group Policy Settings End. Test Warning.", log);
            Assert.Contains("Step 2: Obrotro Group Policy Settings End. Test Passed.", log);
        }

        [Fact]
        public void PvsLicenseStatusGroupRunsThePvsStep()
        {
            using Machine m = new Machine();
            // On the unedited machine, the group's only step passes.
            var (_, code) = m.Program("-groupcheck", "PVSLicenseStatus", "-upload", "no");
            Assert.Equal(0, code);
            Assert.Contains("Step 1: Obrotro Provisioning Licensing Status End. Test Passed.", LogFrom());
        }

        [Fact]
        public void StartWithPvsCheckRunsThePvsStep()
        {
            using Machine m = new Machine();
            // -pvscheck yes adds the PVS step to the -start run; this test does not check the
            // return code.
            m.Program("-start", "-pvscheck", "yes", "-upload", "no");
            Assert.Contains("Obrotro Provisioning Licensing Status End. Test Passed.", LogFrom());
        }

        [Fact]
        public void HealthCheckWritesTheTimezoneAndPvsGroups()
        {
            using Machine m = new Machine();
            // The TimezoneRedirection type writes these three records; Assert.Equal on the arrays
            // also checks their order.
            string[] timezone = m.Cmdlet("Invoke-VDAHealthCheck -Type TimezoneRedirection").Select(r => r.Properties["Name"].Value.ToString()).ToArray();
            Assert.Equal(new[] { "TimezoneRedirectionWindowsHotfixCheck", "TimezoneRedirectionAllowTimezoneRedirectionPolicyCheck", "TimezoneRedirectionUseLocalTimeOfClientPolicyCheck" }, timezone);

            // The PVSLicenseStatus type writes exactly one record.
            PSObject pvs = m.Cmdlet("Invoke-VDAHealthCheck -Type PVSLicenseStatus").Single();
            Assert.Equal("PVSLicenseStatusCheck", pvs.Properties["Name"].Value);
        }
    }
}
