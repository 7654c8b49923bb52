/*
 * Tests the profile management configuration check through Invoke-UpmConfigStatusCheck, through
 * Invoke-VDAHealthCheck with -EnableUPMCheck, and through the program's -groupcheck and -start
 * runs. Each test stops the profile management driver or edits policy values in registry.reg. It
 * then checks the result, the summary message or step count, the report XML, or the step lines in
 * the log. Edit calls chain, so several edits apply to one Machine in a single statement.
 */
using System.Linq;
using VDAAssistant.Backend.Global;
using VDAAssistant.PS.Containers;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>The profile management configuration check (UpmConfigCheck) on the stand-in checker.</summary>
    public class UpmConfigTests
    {
        /// <summary>
        /// This is the driver's entry in machine.json; replacing Running with Stopped in it stops
        /// the driver, which produces one configuration error.
        /// </summary>
        private const string DriverRunning = "\"UpmDriver\", \"displayName\": \"Obrotro Profile Management Driver\", \"status\": \"Running\"";

        [Fact]
        public void UpmConfigStatusCheckWritesOneRecordForAllItems()
        {
            using var m = new Machine();
            m.Edit("machine.json", DriverRunning, DriverRunning.Replace("Running", "Stopped"));
            // The record's BaseObject is a CheckStatus; with 1 of 35 items failing, its single
            // message counts 34 passed, 1 error and 0 warnings.
            CheckStatus record = (CheckStatus)m.Cmdlet("Invoke-UpmConfigStatusCheck").Single().BaseObject;
            Assert.Equal("User Profile Management Config Check", record.Name);
            Assert.Equal("Failed", record.Result);
            Assert.Equal("34 of 35 profile management configuration checks passed; 1 found an error and 0 a warning.", record.Errors.Single());
        }

        [Fact]
        public void HealthCheckWritesTheItemsTheSummaryAndTheReportWithoutTheTwoExcludedItems()
        {
            using var m = new Machine();
            // Sets PSEnabled to 0, replaces the *.tmp pattern with NTUSER.DAT, and empties
            // PathToUserStore.
            m.Edit("registry.reg", "\"PSEnabled\"=dword:00000001", "\"PSEnabled\"=dword:00000000")
             .Edit("registry.reg", "\"1\"=\"AppData\\\\Roaming\\\\*.tmp\"", "\"1\"=\"NTUSER.DAT\"")
             .Edit("registry.reg", "\"PathToUserStore\"=\"\\\\\\\\VDA01\\\\Profiles$\\\\%USERNAME%\"", "\"PathToUserStore\"=\"\"");
            // With -Type UpmConfigStatus the cmdlet writes two CheckStatus arrays, the summary
            // first and the report second.
            CheckStatus[][] output = m.Cmdlet("Invoke-VDAHealthCheck -EnableUPMCheck -Type UpmConfigStatus").Select(o => (CheckStatus[])o.BaseObject).ToArray();
            Assert.Equal(2, output.Length);

            CheckStatus summary = output[0].Single();
            Assert.Equal("User Profile Management Config Check Status", summary.Name);
            Assert.Equal("Failed", summary.Result);
            // The 35 items minus the two excluded ones, User Store Path and PathToLogFile, leave
            // 33 steps.
            Assert.Equal(33, summary.ExecutedSteps.Count);
            Assert.DoesNotContain(summary.ExecutedSteps, s => s.Name == "User Store Path" || s.Name == "PathToLogFile");

            string xml = (string)output[1].Single().Data;
            // Splitting on <Title> gives one more part than there are titles, so subtracting 1
            // counts 33 report entries.
            Assert.Equal(33, xml.Split("<Title>").Length - 1);
            Assert.DoesNotContain("User Store Path", xml);
            Assert.DoesNotContain("PathToLogFile", xml);
        }

        [Fact]
        public void SummaryPassesWhenTheServiceIsInactiveAndWarnsOnWarningsOnly()
        {
            using var m = new Machine();
            m.Edit("registry.reg", "\"ServiceActive\"=dword:00000001", "\"ServiceActive\"=dword:00000000")
             .Edit("machine.json", DriverRunning, DriverRunning.Replace("Running", "Stopped"));
            // OfType keeps only the CheckStatus arrays from the cmdlet's output, so output[0] and
            // output[1] are the summary and the report even when other records come first.
            CheckStatus[][] output = m.Cmdlet("Invoke-VDAHealthCheck -EnableUPMCheck").Select(o => o.BaseObject).OfType<CheckStatus[]>().ToArray();
            // With ServiceActive set to 0, the stopped driver does not fail the summary, and the
            // report's Data is empty.
            Assert.Equal("Passed", output[0].Single().Result);
            Assert.Equal("", output[1].Single().Data);

            // Undoes both edits, then lowers LoadRetries from 5 to 2, which gives only a warning.
            m.Edit("registry.reg", "\"ServiceActive\"=dword:00000000", "\"ServiceActive\"=dword:00000001")
             .Edit("machine.json", DriverRunning.Replace("Running", "Stopped"), DriverRunning)
             .Edit("registry.reg", "\"LoadRetries\"=dword:00000005", "\"LoadRetries\"=dword:00000002");
            output = m.Cmdlet("Invoke-VDAHealthCheck -EnableUPMCheck").Select(o => o.BaseObject).OfType<CheckStatus[]>().ToArray();
            // A warning is written as "Failed" (the record knows no warning).
            Assert.Equal(CommonInterface.CheckStatus.Warning, Variable.UPMFinalResult);
            Assert.Equal("Failed", output[0].Single().Result);
        }

        [Fact]
        public void GroupCheckUpmConfigRunsTheItemsAndFailsOnAnError()
        {
            using var m = new Machine();
            m.Edit("machine.json", DriverRunning, DriverRunning.Replace("Running", "Stopped"));
            // The stopped driver fails item 4, so the group run returns 1.
            var (_, code) = m.Program("-groupcheck", "UpmConfig", "-upload", "no");
            Assert.Equal(1, code);
            string log = Machine.LogText();
            log = log.Substring(log.LastIndexOf("Obrotro Health Assistant v"));
            Assert.Contains("Step 4: Profile Management Driver Status End. Test Failed.", log);
            Assert.Contains("Step 35: Policy Source End. Test Passed.", log);
            // Each of the 35 items writes one [UI Message] line in this run's log.
            Assert.Equal(35, log.Split("[UI Message]").Length - 1);
        }

        [Fact]
        public void StartWithUpmCheckRunsTheItemsAfterTheFixedSteps()
        {
            using var m = new Machine();
            // With -upmcheck yes the items run after the fixed steps, so item 1 is step 21 and
            // item 35 is step 55 (21 + 34).
            m.Program("-start", "-upmcheck", "yes", "-upload", "no");
            string log = Machine.LogText();
            log = log.Substring(log.LastIndexOf("Obrotro Health Assistant v"));
            Assert.Contains("Step 21: Profile Management Installation Status End. Test Passed.", log);
            Assert.Contains("Step 55: Policy Source End. Test Passed.", log);
        }
    }
}
