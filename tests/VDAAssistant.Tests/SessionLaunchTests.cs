/*
 * Runs the session launch checks on a fresh Machine in each test and reads their results as
 * CheckStatus objects: Result, Errors, AutoFixResult and the IncorrectRegistries entry of Data.
 * Tests change one thing at a time in registry.reg or machine.json, rerun the check and assert the
 * message; edits within a test accumulate. AddEvent prepends event log entries. The last two tests
 * run the whole group, once through the program and once through Invoke-VDAHealthCheck, the latter
 * with auto fix writing back to registry.reg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VDAAssistant.PS.Containers;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>The session launch checks: services, registry, licences, application paths, UVI driver, the group.</summary>
    public class SessionLaunchTests
    {
        /// <summary>
        /// This is the exact text of the licence connectivity status in machine.json. Tests replace
        /// it with the value 6 to get the results asserted below.
        /// </summary>
        private const string RdsConnectable = "\"TStoLSConnectivityStatus\": 11";
        /// <summary>
        /// The CtxUvi key header is both the section whose values are edited and an anchor before
        /// which other keys are inserted.
        /// </summary>
        private const string UviKey = "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\CtxUvi]";

        private static CheckStatus[] Run(Machine machine, string command)
        {
            // Each emitted object's BaseObject must be a CheckStatus; any other type throws
            // InvalidCastException.
            return machine.Cmdlet(command).Select(o => (CheckStatus)o.BaseObject).ToArray();
        }

        private static void AddEvent(Machine machine, string log, string source, string type)
        {
            // UTC time with a "+000" offset makes the event current. Rewriting the array's opening
            // bracket puts the new event first, so earlier events stay and repeated calls stack.
            string now = DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff") + "+000";
            machine.Edit("machine.json", "\"Win32_NTLogEvent\": [", "\"Win32_NTLogEvent\": [ { \"Logfile\": \"" + log + "\", \"SourceName\": \"" + source
                + "\", \"Type\": \"" + type + "\", \"EventCode\": 1001, \"TimeGenerated\": \"" + now + "\", \"Message\": \"test\" },");
        }

        private static string Incorrect(CheckStatus status)
        {
            // Data must be a Dictionary<string, object> whose IncorrectRegistries entry is the
            // formatted text; otherwise the casts throw.
            return (string)((Dictionary<string, object>)status.Data)["IncorrectRegistries"];
        }

        [Fact]
        public void ServiceStatusFailsOnAStoppedRequiredService()
        {
            using var m = new Machine();
            // Stopping one required service gives exactly one error and a Failed result.
            m.Edit("machine.json", "\"Obrotro Print Manager Service\", \"status\": \"Running\"", "\"Obrotro Print Manager Service\", \"status\": \"Stopped\"");
            CheckStatus status = Run(m, "Invoke-VDASessionLaunchServiceStatusCheck").Single();
            Assert.Equal("Failed", status.Result);
            Assert.Contains("The required service Obrotro Print Manager Service is not running.", status.Errors.Single());
        }

        [Fact]
        public void ServiceStatusWarnsOnOptionalServicesOfAnOldMcsVdaAndFailsOnRecentErrors()
        {
            using (var m = new Machine())
            {
                // With version 7.15 and a running Flash service the check still passes. Adding
                // ProvisioningType MCS then turns it into the optional-services warning.
                m.Edit("registry.reg", "\"ProductVersion\"=\"2203.0.0.100\"", "\"ProductVersion\"=\"7.15.0.100\"");
                m.Edit("machine.json", "\"services\": [", "\"services\": [ { \"name\": \"CtxFlashSvc\", \"displayName\": \"Flash\", \"status\": \"Running\" },");
                Assert.Equal("Passed", Run(m, "Invoke-VDASessionLaunchServiceStatusCheck").Single().Result);
                // The Registered line is kept and the new value is appended after it, so the value
                // lands in the same registry key.
                m.Edit("registry.reg", "\"Registered\"=dword:00000002", "\"Registered\"=dword:00000002\n\"ProvisioningType\"=\"MCS\"");
                Assert.Contains("some optional services are not", Run(m, "Invoke-VDASessionLaunchServiceStatusCheck").Single().Errors.Single());
            }
            using (var m = new Machine())
            {
                // A 2203 VDA without the Flash service still has the optional services after it checked.
                m.Edit("machine.json", "\"Obrotro Group Policy Engine\", \"status\": \"Running\"", "\"Obrotro Group Policy Engine\", \"status\": \"Stopped\"");
                Assert.Contains("some optional services are not", Run(m, "Invoke-VDASessionLaunchServiceStatusCheck").Single().Errors.Single());
            }
            using (var m = new Machine())
            {
                AddEvent(m, "Application", "Obrotro ICA Service", "Warning");
                Assert.Equal("Passed", Run(m, "Invoke-VDASessionLaunchServiceStatusCheck").Single().Result);
                // The Warning event from the first call remains; the added Error event is what
                // produces the recent-errors message.
                AddEvent(m, "Application", "Obrotro ICA Service", "Error");
                CheckStatus status = Run(m, "Invoke-VDASessionLaunchServiceStatusCheck").Single();
                Assert.Contains("Recent errors from Obrotro services", status.Errors.Single());
            }
        }

        [Fact]
        public void BlackScreenRegistryWarnsOnAWrongShell()
        {
            using var m = new Machine();
            m.Edit("registry.reg", "\"Shell\"=\"explorer.exe\"", "\"Shell\"=\"cmd.exe\"");
            CheckStatus status = Run(m, "Invoke-VDASessionLaunchBlackScreenRegistryCheck").Single();
            Assert.Equal("Failed", status.Result);
            Assert.Contains("Winlogon\\Shell must include explorer.exe", status.Errors.Single());
            // IncorrectRegistries shows the full value path, " = " and the current value in
            // quotes.
            Assert.Equal("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Shell = \"cmd.exe\"", Incorrect(status));
        }

        [Fact]
        public void ApplicationLaunchRegistryWarnsWithoutCmstartAndTellsAMissingKey()
        {
            using var m = new Machine();
            // Dropping Cmstart.exe from AppSetup gives the warning, and IncorrectRegistries
            // records the current value.
            m.Edit("registry.reg", "\"AppSetup\"=\"UsrLogon.Cmd, Cmstart.exe\"", "\"AppSetup\"=\"UsrLogon.Cmd\"");
            CheckStatus status = Run(m, "Invoke-VDASessionLaunchApplicationLaunchRegistryCheck").Single();
            Assert.Contains("Winlogon\\AppSetup must include Cmstart.exe", status.Errors.Single());
            Assert.EndsWith("AppSetup = \"UsrLogon.Cmd\"", Incorrect(status));

            // Renaming the Winlogon key path leaves nothing to read, so the single error changes
            // to the unreadable-settings message.
            m.Edit("registry.reg", "CurrentVersion\\Winlogon", "CurrentVersion\\Logon");
            status = Run(m, "Invoke-VDASessionLaunchApplicationLaunchRegistryCheck").Single();
            Assert.Equal("The application launch registry settings could not be read.", status.Errors.Single());
        }

        [Fact]
        public void ClientAccessLicencesFailWhenNoLicenceServerCanBeReached()
        {
            using var m = new Machine();
            // With the status changed, the cmdlet emits two records: the first Passed, the second
            // Failed with the no-licence message.
            m.Edit("machine.json", RdsConnectable, "\"TStoLSConnectivityStatus\": 6");
            CheckStatus[] records = Run(m, "Invoke-VDARemoteDesktopServicesClientAccessLicensesCheck");
            Assert.Equal(new[] { "Passed", "Failed" }, records.Select(r => r.Result));
            Assert.Contains("No remote desktop client access license", records[1].Errors.Single());

            // Removing the licence server list changes the status the log reports. The log is cut
            // at the last "Begin." marker, with its two spaces, so only this run is searched.
            m.Edit("machine.json", ", \"SpecifiedLSList\": [\"lic1.corp.example\"]", "");
            Run(m, "Invoke-VDARemoteDesktopServicesClientAccessLicensesCheck");
            string log = Machine.LogText();
            Assert.Contains("CheckRDSLicensingStatus returned ErrorPerDeviceNoLicenseServer", log.Substring(log.LastIndexOf("Client Access Licenses)  Begin.")));
        }

        [Fact]
        public void ClientAccessLicencesWarnInTheGracePeriodAndStayUnknownWhenItHasNotEnded()
        {
            using var m = new Machine();
            m.Edit("machine.json", RdsConnectable, "\"TStoLSConnectivityStatus\": 6");
            // With 30 days left the results reverse: the first record fails with the grace period
            // message and the second passes.
            m.Edit("machine.json", "\"DaysLeft\": 0", "\"DaysLeft\": 30");
            CheckStatus[] records = Run(m, "Invoke-VDARemoteDesktopServicesClientAccessLicensesCheck");
            Assert.Equal(new[] { "Failed", "Passed" }, records.Select(r => r.Result));
            Assert.Contains("grace period", records[0].Errors.Single());

            m.Edit("machine.json", "\"DaysLeft\": 30", "\"DaysLeft\": 0");
            // DaysLeft is back to 0, and a TermService Parameters key holding
            // LicensingGracePeriodEnded 0 is inserted before the CtxUvi header, which is written
            // again after it. The logged status becomes Unknown.
            m.Edit("registry.reg", UviKey, "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\TermService\\Parameters]\n\"LicensingGracePeriodEnded\"=dword:00000000\n\n" + UviKey);
            Run(m, "Invoke-VDARemoteDesktopServicesClientAccessLicensesCheck");
            string log = Machine.LogText();
            Assert.Contains("CheckRDSLicensingStatus returned Unknown", log.Substring(log.LastIndexOf("Client Access Licenses)  Begin.")));
        }

        [Fact]
        public void ApplicationLaunchPathNamesTheApplicationsNotFoundAndFailsWithoutController()
        {
            using var m = new Machine();
            // An application whose executable is changed from .exe to .com still passes.
            m.Edit("machine.json", "Report Viewer\\\\viewer.exe\"", "Report Viewer\\\\viewer.com\"");
            Assert.Equal("Passed", Run(m, "Invoke-VDAApplicationLaunchPathCheck").Single().Result);
            // A Controller under the reserved .invalid domain cannot be resolved, so the check
            // fails; the next line restores the address before the path test.
            m.Edit("registry.reg", "\"ListOfDDCs\"=\"ddc1.corp.example\"", "\"ListOfDDCs\"=\"ddc7.corp.invalid\"");
            Assert.Equal("Failed", Run(m, "Invoke-VDAApplicationLaunchPathCheck").Single().Result);
            m.Edit("registry.reg", "\"ListOfDDCs\"=\"ddc7.corp.invalid\"", "\"ListOfDDCs\"=\"ddc1.corp.example\"");
            // Moving Notepad's executable puts its name in the list of applications not found.
            m.Edit("machine.json", "\"executable\": \"C:\\\\Windows\\\\System32\\\\notepad.exe\"", "\"executable\": \"C:\\\\Windows\\\\notepad.exe\"");
            CheckStatus status = Run(m, "Invoke-VDAApplicationLaunchPathCheck").Single();
            Assert.Equal("Failed", status.Result);
            Assert.Equal("The executables of these published applications were not found on this VDA: Notepad.", status.Errors.Single());

            // An empty ListOfDDCs gives the no-Controller message instead of a path result.
            m.Edit("registry.reg", "\"ListOfDDCs\"=\"ddc1.corp.example\"", "\"ListOfDDCs\"=\"\"");
            status = Run(m, "Invoke-VDAApplicationLaunchPathCheck").Single();
            Assert.Equal("The paths of the published applications could not be checked. No Controller address is configured on the VDA.", status.Errors.Single());
        }

        [Fact]
        public void UviDriverHookWarnsOnItsRegistryWithData()
        {
            using var m = new Machine();
            // Start 3 instead of 1 fails only the first record, whose IncorrectRegistries names
            // the value and the expected 1.
            m.Edit("registry.reg", UviKey + "\n\"Start\"=dword:00000001", UviKey + "\n\"Start\"=dword:00000003");
            CheckStatus[] records = Run(m, "Invoke-UviDriverHookCheck");
            Assert.Equal(new[] { "Failed", "Passed" }, records.Select(r => r.Result));
            Assert.Equal("The registry settings of the UVI hook driver are not as expected.", records[0].Errors.Single());
            Assert.EndsWith("CtxUvi\\Start = 3 (expected 1)", Incorrect(records[0]));
        }

        [Fact]
        public void UviDriverHookFailsWhenNotRunningOrOnErrorEventsAndWarnsOnWarningEvents()
        {
            using var m = new Machine();
            // A Warning event in the System log puts the warning message on the first record.
            AddEvent(m, "System", "CtxUvi", "Warning");
            CheckStatus[] records = Run(m, "Invoke-UviDriverHookCheck");
            Assert.Equal("Warnings about the UVI hook driver were found in the event log.", records[0].Errors.Single());
            AddEvent(m, "System", "CtxUvi", "Error");
            // After an Error event is also added, the records read Passed then Failed, and the
            // error message moves to the second record.
            records = Run(m, "Invoke-UviDriverHookCheck");
            Assert.Equal(new[] { "Passed", "Failed" }, records.Select(r => r.Result));
            Assert.Equal("Errors about the UVI hook driver were found in the event log.", records[1].Errors.Single());
            // A stopped driver state replaces the second record's message with the not-loaded one.
            m.Edit("machine.json", "\"State\": \"Running\"", "\"State\": \"Stopped\"");
            Assert.Equal("The UVI hook driver is not loaded or is not hooked correctly.", Run(m, "Invoke-UviDriverHookCheck")[1].Errors.Single());
        }

        [Fact]
        public void GroupCheckSessionLaunchReportsTheStepsOfTheGroup()
        {
            using var m = new Machine();
            // Stopping the driver fails only the UVI step, so the group run exits with 1 while the
            // other five steps pass.
            m.Edit("machine.json", "\"State\": \"Running\"", "\"State\": \"Stopped\"");
            var (_, code) = m.Program("-groupcheck", "SessionLaunch", "-upload", "no");
            Assert.Equal(1, code);
            string log = Machine.LogText();
            // Cutting the log at the last start marker restricts the search to this run.
            log = log.Substring(log.LastIndexOf("Start VDA health check..."));
            foreach (string step in new[] { "Session Launch Services Status", "Session Launch Black Screen Registry Settings", "Session Launch Application Launch Registry Settings",
                "VDA Remote Desktop Services Client Access Licenses", "VDA Application Launch Path" })
            {
                Assert.Contains(step + " End. Test Passed.", log);
            }
            Assert.Contains("Obrotro Uvi Driver Hook Status End. Test Failed.", log);
        }

        [Fact]
        public void HealthCheckSessionLaunchWritesTheGroupAndFixesAppSetup()
        {
            using var m = new Machine();
            m.Edit("registry.reg", "\"AppSetup\"=\"UsrLogon.Cmd, Cmstart.exe\"", "\"AppSetup\"=\"UsrLogon.Cmd\"");
            // -EnableAutoFix lets the check correct AppSetup. The record still reports Failed, but
            // AutoFixResult is Success and registry.reg again holds Cmstart.exe.
            CheckStatus[] records = Run(m, "Invoke-VDAHealthCheck -Type SessionLaunch -EnableAutoFix");
            CheckStatus launch = records.Single(r => r.Name == "VDASessionLaunchApplicationLaunchRegistryCheck");
            Assert.Equal("Failed", launch.Result);
            Assert.Equal("Success", launch.AutoFixResult);
            Assert.Contains("\"AppSetup\"=\"UsrLogon.Cmd, Cmstart.exe\"", File.ReadAllText(m.RegistryPath));
            string[] names = { "VDASessionLaunchServiceStatusCheck", "VDASessionLaunchBlackScreenRegistryCheck", "VDARemoteDesktopServicesClientAccessLicensesCheck",
                "VDAApplicationLaunchPathCheck", "UviDriverHookCheck" };
            Assert.All(records.Where(r => names.Contains(r.Name)), r => Assert.Equal("Passed", r.Result));
            // Eight records come from six checks because the licence and UVI checks each emit two,
            // as the tests above show: 1+1+1+2+1+2 = 8.
            Assert.Equal(8, records.Count(r => r.Name == launch.Name || names.Contains(r.Name)));
        }
    }
}
