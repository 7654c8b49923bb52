/*
 * Tests the module's controller cmdlets by running them in-process on a fresh copy of the sample
 * machine, after its registry.reg, machine.json or extra files have been edited into a failing
 * state. Each test creates its own Machine in a using declaration, so the copied folder and the
 * VDA_MACHINE variable go away when the test ends. Edits are made before the cmdlet is run.
 * Results come from the single CheckStatus a check cmdlet writes, through its Result, Errors and
 * ExecutedSteps; for the health check they come from one record per check.
 */
using System.IO;
using System.Linq;
using System.Management.Automation;
using VDAAssistant.PS.Containers;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>
    /// The controller: the connection check, the time check, the not-registered branch of the
    /// registration status and their steps of the program.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Expects exactly one output object. Single throws on none or several, and the cast throws
        /// if the object is not a CheckStatus; either way the test fails.
        /// </summary>
        private static CheckStatus Run(Machine machine, string cmdlet)
        {
            return (CheckStatus)machine.Cmdlet(cmdlet).Single().BaseObject;
        }

        /// <summary>
        /// Gives the names of the executed steps with the given result, in the order the check ran
        /// them, so a test can compare the exact list of passed or failed steps.
        /// </summary>
        private static string[] Rows(CheckStatus status, string result)
        {
            return status.ExecutedSteps.Where(s => s.Result == result).Select(s => s.Name).ToArray();
        }

        [Fact]
        public void ConnectionCheckReachesTheControllerOfTheRegistry()
        {
            using Machine m = new Machine();
            CheckStatus status = Run(m, "Invoke-VDADDCConnectionCheck");
            Assert.Equal("Passed", status.Result);
            // Exactly one step passes on the sample machine: the controllers found in the
            // registry. No other step is reported as passed.
            Assert.Equal(new[] { "Controllers in the registry" }, Rows(status, "Passed"));
        }

        [Fact]
        public void ConnectionCheckFailsWhenTheControllerDoesNotAnswerOnTheRegistrationPort()
        {
            using Machine m = new Machine();
            // The port is a hexadecimal dword. 0x46a0 is 18080, the registration port used in the
            // sample machine, and 0x46a1 is 18081, a port on which the controller does not answer.
            m.Edit("registry.reg", "\"ControllerRegistrarPort\"=dword:000046a0", "\"ControllerRegistrarPort\"=dword:000046a1");
            CheckStatus status = Run(m, "Invoke-VDADDCConnectionCheck");
            Assert.Equal("Failed", status.Result);
            Assert.StartsWith("The Controller ddc1.corp.example cannot be reached on its communication port.", status.Errors.Single());
            Assert.Equal(3, Rows(status, "Failed").Length);
            // Each failed row tells its own reason.
            Assert.Equal(3, status.ExecutedSteps.Where(s => s.Result == "Failed").Select(s => s.Message).Distinct().Count());
        }

        [Fact]
        public void ConnectionCheckFindsTheControllersInTheDirectoryAndThePersonalityFile()
        {
            using Machine m = new Machine();
            // Replacing the ListOfDDCs line with a FarmGUID value removes the registry list. The
            // check then has to find controllers through the directory lookup and through the
            // MCSPersonality.ini written next.
            m.Edit("registry.reg", "\"ListOfDDCs\"=\"ddc1.corp.example\"", "\"FarmGUID\"=\"{5C2D6F1E-8A3B-4E7D-9F10-2B4C6D8E0A13}\"");
            File.WriteAllText(Path.Combine(m.Folder, "MCSPersonality.ini"), "[VdaData]\r\nListOfDDCs=ddc1.corp.example\r\n");
            CheckStatus status = Run(m, "Invoke-VDADDCConnectionCheck");
            Assert.Equal("Passed", status.Result);
            Assert.Equal(new[] { "Controller lookup in the directory", "Controllers in the personality file" }, Rows(status, "Passed"));
        }

        [Fact]
        public void ConnectionCheckWarnsWhenAnotherControllerHasABadHostsFileEntry()
        {
            using Machine m = new Machine();
            // The registry list now names two controllers separated by a space. Only ddc2 gets a
            // hosts line, and it maps to a name rather than an address, so ddc1 still connects
            // while ddc2's settings are faulty.
            m.Edit("registry.reg", "\"ListOfDDCs\"=\"ddc1.corp.example\"", "\"ListOfDDCs\"=\"ddc1.corp.example ddc2.corp.example\"");
            File.AppendAllText(Path.Combine(m.Folder, "hosts"), "ddc2-address ddc2.corp.example\n");
            CheckStatus status = Run(m, "Invoke-VDADDCConnectionCheck");
            // The module reports a warning as failed; its message tells them apart.
            Assert.Equal("Failed", status.Result);
            Assert.Equal("The VDA can communicate with a Controller, but some of its Controller settings have problems.", status.Errors.Single());
        }

        [Fact]
        public void TimeSyncCheckPassesWhenTheClocksAgree()
        {
            using Machine m = new Machine();
            Assert.Equal("Passed", Run(m, "Invoke-VDADDCTimeSyncCheck").Result);
        }

        /// <summary>
        /// In the first case, an offset of -610 s (10 min 10 s) is past the five-minute limit. In
        /// the second, renaming the controller entry in machine.json leaves no controller time to
        /// read. Both cases end as Failed with one error.
        /// </summary>
        [Theory]
        [InlineData("\"timeOffsetSeconds\": 0", "\"timeOffsetSeconds\": -610", "The VDA time differs from the Controller time by 10 minutes")]
        [InlineData("\"controller\": {", "\"gone\": {", "The time of a Controller could not be obtained")]
        public void TimeSyncCheckFailsBeyondFiveMinutesAndWarnsWithoutAnAnswer(string from, string to, string message)
        {
            using Machine m = new Machine();
            m.Edit("machine.json", from, to);
            CheckStatus status = Run(m, "Invoke-VDADDCTimeSyncCheck");
            Assert.Equal("Failed", status.Result);
            Assert.Contains(message, status.Errors.Single());
        }

        /// <summary>
        /// Registered changes from 2 to 0. With a catalog level of L7_9 (lower than the VDA's L7_20
        /// by the number after the underscore) only the not-registered text is checked; with L7_30
        /// the level mismatch must be named. The text may sit in Errors or in a step message, so
        /// both are joined before the search.
        /// </summary>
        [Theory]
        [InlineData("L7_9", "The VDA is not registered with a Controller.")]
        [InlineData("L7_30", "Function Level VDA=L7_20, CataLog=L7_30")]
        public void NotRegisteredVdaComparesItsFunctionalLevelWithItsCatalog(string catalogLevel, string message)
        {
            using Machine m = new Machine();
            m.Edit("registry.reg", "\"Registered\"=dword:00000002", "\"Registered\"=dword:00000000");
            m.Edit("machine.json", "\"MinimumFunctionalLevel\": \"L7_9\"", "\"MinimumFunctionalLevel\": \"" + catalogLevel + "\"");
            CheckStatus status = Run(m, "Invoke-VDARegistrationStatusCheck");
            Assert.Equal("Failed", status.Result);
            Assert.Contains(message, string.Join("\n", status.Errors.Concat(status.ExecutedSteps.Select(s => s.Message))));
        }

        [Fact]
        public void HealthCheckAutoFixRestartsTheBrokerAgentAndResyncsTheClock()
        {
            using Machine m = new Machine();
            // Three faults are set up: the wrong registration port, a clock 900 s (15 min) off,
            // and a stopped Windows Time service, so both checks need a fix.
            m.Edit("registry.reg", "\"ControllerRegistrarPort\"=dword:000046a0", "\"ControllerRegistrarPort\"=dword:000046a1");
            m.Edit("machine.json", "\"timeOffsetSeconds\": 0", "\"timeOffsetSeconds\": 900");
            m.Edit("machine.json", "\"W32Time\", \"displayName\": \"Windows Time\", \"status\": \"Running\"", "\"W32Time\", \"displayName\": \"Windows Time\", \"status\": \"Stopped\"");
            // With -EnableAutoFix the health check writes one record per check, picked out below
            // by Name.
            CheckStatus[] records = m.Cmdlet("Invoke-VDAHealthCheck -Type Registration -EnableAutoFix").Select(o => (CheckStatus)o.BaseObject).ToArray();

            CheckStatus connection = records.Single(r => r.Name == "VDADDCConnectionCheck");
            // Result stays Failed for the check as it was found, and the fix is reported
            // separately in AutoFixResult.
            Assert.Equal(("Failed", "Success"), (connection.Result, connection.AutoFixResult));
            Assert.Contains("start-service", connection.AutoFixMethod);
            CheckStatus time = records.Single(r => r.Name == "VDADDCTimeSyncCheck");
            Assert.Equal(("Failed", "Success"), (time.Result, time.AutoFixResult));
            // The time fix's message carries the command's success text but no text about a
            // service start.
            Assert.Contains("The command completed successfully.", time.AutoFixMessage);
            Assert.DoesNotContain("service was started", time.AutoFixMessage);
            // Running the time check again passes, so the fix changed the machine's stored clock
            // and not only the record.
            Assert.Equal("Passed", Run(m, "Invoke-VDADDCTimeSyncCheck").Result);
        }
    }
}
