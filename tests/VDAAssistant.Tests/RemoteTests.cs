/*
 * Drives remote runs against a second VDA, vda02.corp.example, and the live session launch served
 * by XmlService. The remote VDA's data lives in a vda02 subfolder of the machine folder. RemoteVda
 * copies the machine's registry, JSON and hosts files there and then maps the remote name to that
 * folder. Tests then edit the copy under "vda02/" to change only the remote side. Results are read
 * from exit codes, console output and the last run in the local log or the remote log that is
 * brought back. LiveSession also writes static Variable settings and clears some of them
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using ControllerStandIn;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.Utility;
using Xunit;

namespace VDAAssistant.Tests
{
    /// <summary>Remote runs on the remote VDA stand-in and the live session.</summary>
    public class RemoteTests
    {
        /// <summary>
        /// The argument order matters: Take(3) keeps everything through "-username" and Take(5)
        /// through "-password", so another user or password can be appended.
        /// </summary>
        private static readonly string[] Account = { "-remotemachine", "vda02.corp.example", "-username", @"corp\admin", "-password", "Passw0rd" };

        /// <summary>
        /// {0} receives the password through string.Format; the template has no other braces, so
        /// Format fills only that slot.
        /// </summary>
        private const string Cmdlet = @"Invoke-VDAHealthCheck -Type Registration -VDAMachineName vda02.corp.example -VDAUsername 'corp\admin' -VDAPassword (ConvertTo-SecureString '{0}' -AsPlainText -Force)";

        /// <summary>Gives the machine a remote VDA vda02.corp.example with its own machine folder (a copy of the machine's).</summary>
        private static string RemoteVda(Machine m)
        {
            string folder = Path.Combine(m.Folder, "vda02");
            Directory.CreateDirectory(folder);
            File.Copy(m.RegistryPath, Path.Combine(folder, "registry.reg"));
            File.Copy(m.JsonPath, Path.Combine(folder, "machine.json"));
            File.Copy(Path.Combine(m.Folder, "hosts"), Path.Combine(folder, "hosts"));
            // The local machine.json is edited only after the copy. The remote copy therefore
            // keeps its "." entry, while the local file points vda02.corp.example at the vda02
            // folder.
            m.Edit("machine.json", "\"vda02.corp.example\": \".\"", "\"vda02.corp.example\": \"vda02\"");
            return folder;
        }

        /// <summary>
        /// LastIndexOf finds the newest banner, so only the latest run is searched. Without a
        /// banner it returns -1 and Substring throws.
        /// </summary>
        private static string LastRun(string log) => log.Substring(log.LastIndexOf("Obrotro Health Assistant v"));

        [Fact]
        public void RemoteStartRunsTheCopiedToolOnTheVdaAndBringsItsLogBack()
        {
            using Machine m = new Machine();
            string vda = RemoteVda(m);
            // A distinct remote version lets the returned log prove that the check ran on the
            // remote VDA.
            m.Edit("vda02/registry.reg", "\"ProductVersion\"=\"2203.0.0.100\"", "\"ProductVersion\"=\"2203.0.0.200\"");
            // The log4net config text is saved here and written back in finally, so whatever the
            // run with -logdirectory does to that file does not reach later tests.
            string config = File.ReadAllText(Variable.log4NetPath);
            try
            {
                // Prepend puts "-start" before the account arguments, and the run must exit with
                // 0.
                Assert.Equal(0, m.Program(Account.Prepend("-start").Concat(new[] { "-logdirectory", Path.Combine(m.Folder, "Logs") }).ToArray()).Code);
            }
            finally
            {
                File.WriteAllText(Variable.log4NetPath, config);
            }

            string log = LastRun(Machine.LogText());
            Assert.Contains("Start VDA health remote check...", log);
            Assert.Contains("Copy file VDAAssistant.Backend.dll successfully.", log);
            // The remote log is brought back under Logs\Remote\<host> next to the binaries.
            string remoteLog = Machine.LogText(Path.Combine(Machine.Bin, "Logs", "Remote", "vda02.corp.example", "ObrotroHealthAssistant.log"));
            Assert.Contains("VDA 2203.0.0.200 at", LastRun(remoteLog));
            // The remote temp folder must be empty and the admin share path must be gone, so the
            // copied files are removed after the run.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(vda, "Windows", "Temp")));
            Assert.False(Directory.Exists(@"\\vda02.corp.example\Admin$\Temp"));
        }

        [Fact]
        public void RemoteStartFailsWhenTheVdasLogEndsBeforeItsLastStep()
        {
            using Machine m = new Machine();
            // A policy value that is no number stops the VDA's last step, so its log ends early.
            File.AppendAllText(Path.Combine(RemoteVda(m), "registry.reg"), "\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer]\n\"DisableCurrentUserRun\"=\"yes\"\n");
            // The non-numeric policy value in the remote registry makes the local run exit with 1
            // and report failure instead of success.
            Assert.Equal(1, m.Program(Account.Prepend("-start").ToArray()).Code);
            string log = LastRun(Machine.LogText());
            Assert.Contains("One or more tests failed.", log);
            Assert.DoesNotContain("All tests passed.", log);
        }

        [Fact]
        public void RemoteHealthCheckCmdletWritesTheVdasResults()
        {
            using Machine m = new Machine();
            RemoteVda(m);
            // Removing the remote's domain entry fails only the domain membership record; the
            // first record still passes and the last is Skipped.
            m.Edit("vda02/machine.json", "\"domain\": \"corp.example\",", "");

            PSObject[] records = m.Cmdlet(string.Format(Cmdlet, "Passw0rd")).ToArray();

            Assert.Equal("Passed", records[0].Properties["Result"].Value);
            PSObject domain = records.Single(r => (string)r.Properties["Name"].Value == "VDADomainMembershipCheck");
            Assert.Equal("Failed", domain.Properties["Result"].Value);
            Assert.Equal("Skipped", records.Last().Properties["Result"].Value);
        }

        [Fact]
        public void InputsAreCheckedBeforeAnyRemoteRun()
        {
            using Machine m = new Machine();
            // Each input is refused before any remote run. The program rejects an IP address and a
            // missing password, and the cmdlet rejects an empty username in its exception message.
            Assert.Contains("can't be IP address", m.Program("-start", "-remotemachine", "10.1.2.3", "-username", @"corp\admin", "-password", "x").Output);
            Assert.Contains("Please specify parameter '-password'", m.Program("-start", "-remotemachine", "vda02.corp.example", "-username", @"corp\admin").Output);
            Exception empty = Assert.ThrowsAny<Exception>(() => m.Cmdlet("Invoke-VDAHealthCheck -VDAMachineName vda02.corp.example -VDAUsername ''"));
            Assert.Contains("VDAUsername cannot be empty", empty.Message);

            // A remote name equal to this machine's name plus the domain switches to a local run,
            // whose log says so.
            m.Program("-start", "-upload", "no", "-remotemachine", Environment.MachineName + ".corp.example", "-username", "u", "-password", "p");
            string log = LastRun(Machine.LogText());
            Assert.Contains("is this machine: the check runs locally.", log);
            Assert.Contains("Start VDA health check...", log);
            Assert.Contains("not available for 'Run locally'", m.Program("-start", "-remotemachine", Environment.MachineName + ".corp.example", "-username", "u", "-password", "p", "-sessioncheck", "yes").Output);
        }

        [Fact]
        public void PreconditionsRefuseAVdaThatCannotRunTheCheck()
        {
            using Machine m = new Machine();
            RemoteVda(m);
            // Refusal prefixes "-start" and trims the output, so each call is a full program run
            // with the given account.
            string Refusal(params string[] account) => m.Program(account.Prepend("-start").ToArray()).Output.Trim();

            // Take(5) plus "wrong" swaps in a wrong password.
            Assert.Contains("'-username' or '-password' is not correct", Refusal(Account.Take(5).Append("wrong").ToArray()));
            Assert.Contains("administrator of the specified VDA", Refusal(Account.Take(3).Concat(new[] { @"corp\user1", "-password", "Passw0rd" }).ToArray()));
            // These edits accumulate on the remote copy. ProductType 1 is tested with
            // -sessioncheck; the changed Release and then the removed PowerShellVersion are each
            // refused with the plain account.
            m.Edit("vda02/machine.json", "\"ProductType\": 3", "\"ProductType\": 1");
            Assert.Contains("not available for Desktop VDA", Refusal(Account.Concat(new[] { "-sessioncheck", "yes" }).ToArray()));
            m.Edit("vda02/registry.reg", "\"Release\"=dword:00080ff4", "\"Release\"=dword:0005c733");
            Assert.Contains(".NET Framework 4.5.2 or later", Refusal(Account));
            m.Edit("vda02/registry.reg", "\"PowerShellVersion\"=\"5.1.20348.1\"", "");
            Assert.Contains("PowerShell 3.0 or later", Refusal(Account));
        }

        /// <summary>Runs the README's remote run with the live session, with the XML service stand-in serving the machine's Controller data.</summary>
        private static (string Output, string Log) LiveSession(Machine m, params string[] login)
        {
            // Pointing the remote's ListOfDDCs at localhost makes it ask the XmlService started
            // next for its Controller data.
            File.AppendAllText(Path.Combine(RemoteVda(m), "registry.reg"), "\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\VirtualDesktopAgent]\n\"ListOfDDCs\"=\"localhost\"\n");
            using XmlService xml = XmlService.Start();
            // The port goes into a static setting that the run reads.
            Variable.LiveSessionCheckParameters.DDCXmlPort = xml.Port.ToString();
            try
            {
                string output = m.Program(Account.Prepend("-start").Concat(new[] { "-sessioncheck", "yes" }).Concat(login).ToArray()).Output;
                return (output, LastRun(Machine.LogText()));
            }
            finally
            {
                // These static flags are cleared after every run, whether it returned or threw, so
                // later tests do not inherit them.
                Variable.LiveSessionCheckParameters.CQLCheckEnabled = false;
                Variable.LiveSessionCheckParameters.IsLoginOtherUser = false;
            }
        }

        [Fact]
        public void LiveSessionLaunchesASessionOfTheLoginUserOnTheVda()
        {
            using Machine m = new Machine();
            // The login user's name and password are appended after "-sessioncheck yes".
            var (_, log) = LiveSession(m, "-loginusername", @"corp\user1", "-loginpassword", "Passw0rd");

            Assert.Contains("A live session was launched on the VDA.", log);
            Assert.Contains("Launch Live Session with VDA End. Test Passed.", log);
            // The launched session is written into the remote machine.json as a record with its
            // domain, protocol, session id and user name.
            Assert.Matches("\"Domain\":\"corp\",.*\"Protocol\":\"ICA\",\"SessionId\":1,\"UserName\":\"user1\"", File.ReadAllText(Path.Combine(m.Folder, "vda02", "machine.json")));
        }

        [Fact]
        public void LiveSessionPassesOnAnExistingSessionAndStopsOnABadLogin()
        {
            using Machine m = new Machine();
            // The session is added to the local machine.json before LiveSession copies that file,
            // so the remote VDA starts with an active session.
            m.Edit("machine.json", "\"Obrotro_Session\": []", "\"Obrotro_Session\": [ { \"UserName\": \"admin\", \"Domain\": \"CORP\", \"SessionId\": 2, \"Protocol\": \"ICA\" } ]");
            var (_, log) = LiveSession(m);
            Assert.Contains("A user session is already active on the VDA", log);
            Assert.Contains("Launch Live Session with VDA End. Test Passed.", log);
            // With a session already present, no launch.ica file is created.
            Assert.False(File.Exists(Path.Combine(m.Folder, "launch.ica")));

            using Machine other = new Machine();
            var (output, _) = LiveSession(other, "-loginusername", @"corp\user1", "-loginpassword", "wrong");
            // A wrong login password surfaces in the console output as the Controller's
            // bad-credentials error.
            Assert.Contains("Errors occurred while getting app information from the Controller: bad-credentials", output);
        }
    }
}
