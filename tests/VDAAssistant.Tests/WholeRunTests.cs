/*
 * Tests whole runs of the program and of Invoke-VDAHealthCheck on a Machine, checking return
 * codes, printed messages, the usage data hits written to a file, and which records the cmdlet
 * writes. Run points the VDA_USAGE_DATA_FILE environment variable at hits.log in the Machine's
 * folder for one program run, and Hits reads that file back line by line. The cmdlet tests edit a
 * service status or the Registered value so that one step fails, then check which steps are marked
 * Failed or Skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>Whole runs: the program's -start, -groupcheck, -stepcheck, their return codes and usage data; Invoke-VDAHealthCheck.</summary>
    public class WholeRunTests
    {
        /// <summary>
        /// When nothing was sent the file may not exist, so an empty array stands for no usage
        /// data.
        /// </summary>
        private static string[] Hits(Machine m) => File.Exists(Path.Combine(m.Folder, "hits.log")) ? File.ReadAllLines(Path.Combine(m.Folder, "hits.log")) : new string[0];

        private static (string Output, int Code) Run(Machine m, params string[] args)
        {
            // The variable applies to the whole process, so it is cleared in finally even if the
            // run throws, and later runs do not write to this file.
            Environment.SetEnvironmentVariable("VDA_USAGE_DATA_FILE", Path.Combine(m.Folder, "hits.log"));
            try
            {
                return m.Program(args);
            }
            finally
            {
                Environment.SetEnvironmentVariable("VDA_USAGE_DATA_FILE", null);
            }
        }

        [Fact]
        public void StartPassesOnTheSampleAndSendsTheUsageDataOfTheRun()
        {
            using Machine m = new Machine();
            // -runlocation lab must show up as cd9=lab in the StartCheck hit.
            var (output, code) = Run(m, "-start", "-runlocation", "lab");
            Assert.Equal(0, code);
            Assert.Contains("ceip data will be uploaded", output);
            string[] hits = Hits(m);
            // Each hit line holds form-encoded fields, with spaces as +. Here ea names the event
            // and cd12 carries the overall result, while cd1, cd2 and cd3 carry a step's name,
            // message identifier and result.
            Assert.Contains(hits, h => h.Contains("ea=StartCheck") && h.Contains("cd9=lab") && h.Contains("cd12=Passed"));
            // A passed step carries the message identifier of its message.
            Assert.Contains(hits, h => h.Contains("cd1=VDA+Software+Installation") && h.Contains("cd2=116a7167-37e2-40e6-81ac-894876befbe1") && h.Contains("cd3=Passed"));
            // A group's hit carries its name in cd15 and its outcome in cd14.
            Assert.Contains(hits, h => h.Contains("cd15=VDARegistration") && h.Contains("cd14=Success"));
            // The last hit must end with sc=end.
            Assert.EndsWith("sc=end", hits.Last());
        }

        [Fact]
        public void StartFailsAndSkipsTheLaterStepsWhenAnEarlyStepFails()
        {
            using Machine m = new Machine();
            // DomainRole 0 in place of 3 fails the domain membership step, so the run returns 1.
            // The later Logon Duration step is then sent as Skipped, and the registration group is
            // sent as Error.
            m.Edit("machine.json", "\"DomainRole\": 3", "\"DomainRole\": 0");
            var (_, code) = Run(m, "-start");
            Assert.Equal(1, code);
            string[] hits = Hits(m);
            Assert.Contains(hits, h => h.Contains("cd1=VDA+Machine+Domain+Membership") && h.Contains("cd3=Failed"));
            Assert.Contains(hits, h => h.Contains("cd1=Logon+Duration") && h.Contains("cd3=Skipped"));
            Assert.Contains(hits, h => h.Contains("cd15=VDARegistration") && h.Contains("cd14=Error"));
        }

        [Fact]
        public void UploadNoSendsNothing()
        {
            using Machine m = new Machine();
            // With -upload no, no hits.log is written, so Hits returns an empty array.
            var (output, code) = Run(m, "-groupcheck", "VDARegistration", "-upload", "no");
            Assert.Equal(0, code);
            Assert.Contains("Start vdaregistration group check step ...", output);
            Assert.Empty(Hits(m));
        }

        [Fact]
        public void UnknownGroupsAndStepsAreRefused()
        {
            using Machine m = new Machine();
            // Printing is not a group name, 20 is above the highest step number, and three is not
            // a number; each is refused with its own message.
            Assert.Contains("should be a group name", Run(m, "-groupcheck", "Printing").Output);
            Assert.Contains("The step number is too big", Run(m, "-stepcheck", "20").Output);
            Assert.Contains("should be a step number", Run(m, "-stepcheck", "three").Output);
        }

        [Fact]
        public void HealthCheckWritesEveryFinishedStepAndSkipsTheStatusAfterARegistrationFailure()
        {
            using Machine m = new Machine();
            // With no -Type, the sample machine gives 22 records, all Passed.
            PSObject[] all = m.Cmdlet("Invoke-VDAHealthCheck").ToArray();
            Assert.Equal(22, all.Length);
            Assert.All(all, r => Assert.Equal("Passed", r.Properties["Result"].Value));

            // Stopping the desktop service fails the service status step, and with Registered also
            // at 0 the registration status step after it is Skipped.
            m.Edit("machine.json", "\"displayName\": \"Obrotro Desktop Service\", \"status\": \"Running\"", "\"displayName\": \"Obrotro Desktop Service\", \"status\": \"Stopped\"");
            m.Edit("registry.reg", "\"Registered\"=dword:00000002", "\"Registered\"=dword:00000000");
            PSObject[] registration = m.Cmdlet("Invoke-VDAHealthCheck -Type Registration").ToArray();
            Assert.Equal(8, registration.Length);
            Assert.Equal("Failed", registration.Single(r => (string)r.Properties["Name"].Value == "VDAServiceStatusCheck").Properties["Result"].Value);
            Assert.Equal("Skipped", registration.Single(r => (string)r.Properties["Name"].Value == "VDARegistrationStatusCheck").Properties["Result"].Value);

            // A later run without the earlier failure reports the status step's own failure.
            m.Edit("machine.json", "\"displayName\": \"Obrotro Desktop Service\", \"status\": \"Stopped\"", "\"displayName\": \"Obrotro Desktop Service\", \"status\": \"Running\"");
            // With the service running again but Registered still 0, the status step runs and
            // fails on its own.
            registration = m.Cmdlet("Invoke-VDAHealthCheck -Type Registration").ToArray();
            Assert.Equal("Failed", registration.Single(r => (string)r.Properties["Name"].Value == "VDARegistrationStatusCheck").Properties["Result"].Value);
        }

        [Fact]
        public void HealthCheckSkipsTheAdminStepsWhenAsked()
        {
            using Machine m = new Machine();
            // -SkipAdminCheck must mark exactly these three records as Skipped, in this order.
            PSObject[] records = m.Cmdlet("Invoke-VDAHealthCheck -SkipAdminCheck").ToArray();
            Assert.Equal(new[] { "VDAPortCheck", "VDASessionLaunchOccupyPortCheck", "VDAApplicationLaunchPathCheck" },
                records.Where(r => (string)r.Properties["Result"].Value == "Skipped").Select(r => (string)r.Properties["Name"].Value));
        }
    }
}
