/*
 * Turns the process arguments into a check run. It attaches or allocates a console, parses the
 * options into a dictionary with lowercase keys, copies settings into the shared Variable class,
 * validates a local or remote target, then runs a full, group or single-step check through an
 * ICheckProcess. Order matters in Process: options are parsed before any property reads them, and
 * the log is created before anything is logged. The validation helpers print a message and call
 * DisplayFooter, which posts Enter to the parent window and detaches the console. The option
 * properties only test for dictionary keys or compare lowercase values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.WorkFlow;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.CEIP;
using System.Reflection;
using VDAAssistant.Backend.CIS;
using VDAAssistant.Backend.CheckStep;

namespace VDAAssistant.Backend.CommandLine
{
    public class CommandLineHandler : ICommandLine
    {
        #region Constants

        /// <summary>
        /// Passed to AttachConsole to select the console of the parent process.
        /// </summary>
        const int ATTACH_PARENT_PROCESS = -1;

        #endregion

        #region Private Attributes

        /// <summary>
        /// Filled by ParseOption. Keys are lowercased option names; values are the following
        /// non-dash arguments joined by "|", or null when none follow.
        /// </summary>
        private Dictionary<string, string> mOptions
        {
            get;
            set;
        }

        #endregion

        #region Private Methods
        

        /// <summary>
        /// Kept in a field so ExitConsole can remove the same delegate that InitConsole added.
        /// </summary>
        private ConsoleCancelEventHandler cancelHandler;
        /// <summary>
        /// Set by Process, doGroupCheck or doStepCheck to the check process it creates; each run
        /// path replaces the previous one.
        /// </summary>
        public ICheckProcess mrc;

        /// <summary>
        /// process commandline
        /// </summary>
        /// <param name="args"></param>
        public void Process(String[] args)
        {
            // Starts as Failed, so every early return in this method leaves a failure code; within
            // this method only the help branch sets Passed.
            Variable.ReturnCode = (int)CheckStatus.Failed;
            //Attaches a console to this GUI application.
            InitConsole();

            // Must run before any option property is read, because they all query mOptions.
            ParseOption(args);            
            if (LogDirectoryCheck)
            {
                // The log path is updated before FileLog.Instance is created on the next line. A
                // -logdirectory flag without a value falls back to an empty directory, which
                // leaves just the file name.
                XMLHelper.UpdateLogPath(Path.Combine(getArgValue("-logdirectory") ?? "", "ObrotroHealthAssistant.log"));
            }
            FileLog.Instance = FileLog.CreateLog();
            DisplayHeader();

            //user name and password check        
            if (doUserNameCheck()) return;           
            if (doPasswordCheck()) return;

            //run locally or remotely
            if (doRemoteMachineCheck()) return;

            // UploadToCIS defaults to true, so uploading stays on unless -upload is given a value
            // other than yes.
            Variable.UploadCISEnabled = this.UploadToCIS;
            // RunLocation is set only when -runlocation is given; otherwise it keeps whatever
            // value it already has.
            if (mOptions.ContainsKey("-runlocation"))
            {
                CEIPDataProvider.RunLocation= getArgValue("-runlocation");
            }

            //start check
            if (StartCheck)
            {
                FileLog.Instance.Info("start check");
                Variable.PVSCheckEnabled = this.PVSLicenseCheckEnabled;
                Variable.UPMCheckEnabled = this.UPMLicenseCheckEnabled;
                // A -start run always uses CheckType.Complete; the PVS and UPM switches are copied
                // to Variable before the process is created.
                this.mrc = new RegistrationCheckProcess(CheckType.Complete);
                mrc.StartCheckByCommand();
                // Usage data goes out only when uploads are enabled and the run is local; remote
                // runs do not upload here.
                if (Variable.UploadCISEnabled && Variable.LocalCheckEnabled)
                {
                    FileLog.Instance.Info("success ceip");
                    Console.WriteLine();
                    Console.WriteLine("The health check ceip data will be uploaded to Google Analytic, see -help for all the upload options.");
                    NetworkHelper.UploadCEIPToGA(mrc.AllCheckSteps,mrc.Result,mrc.UpmConfigCheckSteps);
                }
                // File.Delete does not throw when the file is missing, so this runs whether or not
                // the check wrote the upload log.
                System.IO.File.Delete(Constant.UploadCISLogPath);
            }

            //group check
            if (GroupCheck)
            {
                // doGroupCheck and doStepCheck return false to mean stop, the reverse of the
                // validation helpers above.
                if (!doGroupCheck()) return;
            }

            //step check
            if (StepCheck)
            {
                if (!doStepCheck()) return;                
            }

            if (HelpCheck)
            {
                DisplayHelp();
                Variable.ReturnCode = (int)CheckStatus.Passed;
            }

            DisplayFooter();
        }

        /// <summary>
        /// A -username flag given without a value parses to null, so it is reported as empty rather
        /// than ignored.
        /// </summary>
        private bool doUserNameCheck()
        {
            if (UserNameCheck)
            {
                string userName = getArgValue("-username");
                if (userName != null)
                {
                    Variable.RemoteUserName = userName;
                }
                else
                {
                    Console.WriteLine("Invalid value - The value for parameter '-username' can't be empty.");
                    DisplayFooter();                    
                    return true;
                }
            }
            return false;
        }

        private bool doPasswordCheck()
        {
            if (PasswordCheck)
            {
                string password = getArgValue("-password");
                if (password != null)
                {
                    Variable.RemotePassword = password;
                }
                else
                {
                    Console.WriteLine("Invalid value - The value for parameter '-password' can't be empty.");
                    DisplayFooter();               
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true to stop the run. Without -remotemachine the run is local and needs local
        /// admin rights. With it, the name must pass CheckMachineFormat, whose failure is reported
        /// as an IP address. A name that CheckMachineName matches to this machine runs locally; any
        /// other name runs remotely and requires -username and -password.
        /// </summary>
        private bool doRemoteMachineCheck()
        {
            if (RemoteMachineCheck)
            {
                string remoteMachine = getArgValue("-remotemachine");
                if (remoteMachine == null)
                {
                    Console.WriteLine("Invalid value - The value for parameter '-remotemachine' can't be empty.");
                    DisplayFooter();
                    return true;
                }
                Variable.RemoteVDAName = remoteMachine;
                // RemoteVDAName is set just before these NetworkHelper checks, which take no
                // arguments.
                if (NetworkHelper.CheckMachineFormat().Length > 0)
                {
                    Console.WriteLine("Invalid value - The value for parameter '-remotemachine' can't be IP address. Please provide a FQDN.");
                    DisplayFooter();
                    return true;
                }
                // A non-empty result here means the name refers to this machine, so the run falls
                // back to a local check: the local admin precheck runs and the remote
                // preconditions are skipped.
                if (NetworkHelper.CheckMachineName().Length != 0) //local
                {
                    Variable.RemoteCheckEnabled = false;
                    Variable.LocalCheckEnabled = true;
                    if (SystemInfoHelper.LocalAdminPrecheck().Length > 0)
                    {
                        FileLog.Instance.Info("You must run this tool as an administrator.");
                        DisplayFooter();
                        return true;
                    }
                }
                else //remote
                {
                    Variable.RemoteCheckEnabled = true;
                    Variable.LocalCheckEnabled = false;

                    // Remote runs require both the -username and -password keys; their values were
                    // already checked by doUserNameCheck and doPasswordCheck.
                    if (!UserNameCheck)
                    {
                        Console.WriteLine("Please specify parameter '-username' and value.");
                        DisplayFooter();
                        return true;
                    }
                    if (!PasswordCheck)
                    {
                        Console.WriteLine("Please specify parameter '-password' and value.");
                        DisplayFooter();
                        return true;
                    }
                }
            }
            else
            {
                Variable.LocalCheckEnabled = true;
                Variable.RemoteCheckEnabled = false;
                if (SystemInfoHelper.LocalAdminPrecheck().Length > 0)
                {
                    FileLog.Instance.Info("You must run this tool as an administrator.");
                    DisplayFooter();
                    return true;
                }
                // Without -remotemachine the method ends here, so the -sessioncheck rejection
                // below applies only when -remotemachine names this machine.
                return false;
            }

            if (!Variable.RemoteCheckEnabled)
            {
                if (LaunchSessionCheckEnabled) //local vda
                {
                    Console.WriteLine("Launch live session check is not available for 'Run locally'.");
                    DisplayFooter();
                    return true;
                }
            }
            else
            {
                if (failRemotePreConditions())
                {
                    return true;
                }

                if (LaunchSessionCheckEnabled)
                {
                    // The live-session preconditions run only for remote targets with
                    // -sessioncheck yes.
                    if (failLiveSessionCheck())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each NetworkHelper check returns an empty string on success. Checks run in order:
        /// reachability, credentials, PowerShell, admin rights, .NET. The first non-empty result
        /// prints its message, shows the footer and returns true, so the later checks are skipped.
        /// </summary>
        private bool failRemotePreConditions()
        {
            if (NetworkHelper.CheckMachineNetwork().Length > 0)
            {
                Console.WriteLine("Invalid value - The value for parameter '-remotemachine' is not reachable.");
                DisplayFooter();
                return true;
            }
            if (NetworkHelper.CheckValidCredential().Length > 0)
            {
                Console.WriteLine("Invalid value - The value for parameter '-username' or '-password' is not correct.");
                DisplayFooter();
                return true;
            }
            if (NetworkHelper.CheckRemotePowerShell().Length > 0)
            {
                Console.WriteLine("Install PowerShell 3.0 or later on the specified VDA.");
                DisplayFooter();
                return true;
            }
            if (NetworkHelper.CheckRemoteAdmin().Length > 0)
            {
                Console.WriteLine("You must run this tool as an administrator of the specified VDA.");
                DisplayFooter();
                return true;
            }
            if (NetworkHelper.CheckRemoteNetFramework().Length > 0)
            {
                Console.WriteLine("Install .NET Framework 4.5.2 or later on the specified VDA.");
                DisplayFooter();
                return true;
            }
            return false;
        }

        private bool failLiveSessionCheck()
        {                     
            // Only a remote server OS is accepted, and then the local client path must be found.
            if (!SystemInfoHelper.IsRemoteVDAServerOS())
            {
                Console.WriteLine("Launch Live Session check is not available for Desktop VDA.");
                FileLog.Instance.Debug("Launch Live Session check is not available for Desktop VDA.");
                DisplayFooter();
                return true;
            }

            //Pre-checking
            Variable.LiveSessionCheckParameters.ICAClientPath = SystemInfoHelper.GetICAClientPath();
            if (string.IsNullOrEmpty(Variable.LiveSessionCheckParameters.ICAClientPath))
            {
                Console.WriteLine("Launch Live Session check is not available because Obrotro receiver is not installed.");
                FileLog.Instance.Debug("Launch Live Session check is not available because Obrotro receiver is not installed.");
                DisplayFooter();
                return true;
            }

            // Login credentials must come as a pair: giving only one fails, giving both sets the
            // login fields, and giving neither leaves them unchanged.
            if (LoginUserNameCheck && !LoginPasswordCheck)
            {
                Console.WriteLine("Invalid value - The value for parameter '-loginpassword' can't be empty.");
                FileLog.Instance.Debug("Invalid value - The value for parameter '-loginpassword' can't be empty.");
                DisplayFooter();
                return true;
            }

            if (LoginPasswordCheck && !LoginUserNameCheck)
            {
                Console.WriteLine("Invalid value - The value for parameter '-loginusername' can't be empty.");
                FileLog.Instance.Debug("Invalid value - The value for parameter '-loginusername' can't be empty.");
                DisplayFooter();
                return true;
            }

            if (LoginPasswordCheck && LoginUserNameCheck)
            {
                string loginuserName = getArgValue("-loginusername");
                string loginPassword = getArgValue("-loginpassword");
                Variable.LiveSessionCheckParameters.LoginUserName = loginuserName;
                Variable.LiveSessionCheckParameters.LoginUserPassword = loginPassword;
            }
            // These are set before GetAppInfo runs. IsLoginOtherUser is true only when both login
            // options were given.
            Variable.LiveSessionCheckParameters.CQLCheckEnabled = LaunchSessionCheckEnabled;
            Variable.LiveSessionCheckParameters.IsLoginOtherUser = IsLoginWithOtherUser;
            string retMessage;
            // GetAppInfo reports a problem as a non-empty message, which is printed as the error.
            retMessage = CQL.CQLOperation.GetAppInfo();
            if (retMessage.Length > 0)
            {
                Console.WriteLine(retMessage);
                DisplayFooter();
                return true;
            }
            return false;
        }

        #region groupcheck and stepcheck
        private bool doGroupCheck()
        {
            // ParseOption has already lowercased the value, so the case-insensitive comparisons
            // accept it and the lowercase form is what gets echoed below. Example: -groupcheck
            // UpmConfig is stored as "upmconfig" and selects CheckType.UpmConfig.
            string groupCheckArgValue = getArgValue("-groupcheck") ?? string.Empty;
            if (groupCheckArgValue.Equals("VDARegistration", StringComparison.OrdinalIgnoreCase))
            {
                mrc = new RegistrationCheckProcess(CheckType.VDARegistration);
            }
            else if (groupCheckArgValue.Equals("SessionLaunch", StringComparison.OrdinalIgnoreCase))
            {
                mrc = new RegistrationCheckProcess(CheckType.SessionLaunch);
            }
            else if (groupCheckArgValue.Equals("TimezoneRedirection", StringComparison.OrdinalIgnoreCase))
            {
                mrc = new RegistrationCheckProcess(CheckType.TimezoneRedirection);
            }
            else if (groupCheckArgValue.Equals("PVSLicenseStatus", StringComparison.OrdinalIgnoreCase))
            {
                mrc = new RegistrationCheckProcess(CheckType.PVSLicenseStatus);
            }
            else if (groupCheckArgValue.Equals("UpmConfig", StringComparison.OrdinalIgnoreCase))
            {
                mrc = new RegistrationCheckProcess(CheckType.UpmConfig);
            }
            else
            {
                // Unknown group names end here, and so does a missing value, which the ?? above
                // turns into an empty string.
                Console.WriteLine("Invalid parameter - The parameter after '-groupcheck' should be a group name.");
                DisplayFooter();
                return false;
            }
            Console.WriteLine("Start {0} group check step ...", groupCheckArgValue);
            // Runs the chosen group, then uploads usage data under the same local-only rule as
            // -start.
            mrc.StartCheckByCommand();
            if (Variable.UploadCISEnabled && Variable.LocalCheckEnabled)
            {
                Console.WriteLine();
                Console.WriteLine("The health check ceip data will be uploaded to Google Analytic, see -help for all the upload options.");
                NetworkHelper.UploadCEIPToGA(mrc.AllCheckSteps,mrc.Result,mrc.UpmConfigCheckSteps);
            }
            System.IO.File.Delete(Constant.UploadCISLogPath);
            return true;
        }

        private bool doStepCheck()
        {
            // null covers both a missing -stepcheck key and a flag with no value.
            string stepCheckArgValue = getArgValue("-stepcheck");
            int stepNum = -1;
            if (stepCheckArgValue == null)
            {
                Console.WriteLine("Invalid parameter - The parameter after '-stepcheck' should be a step number.");
                DisplayFooter();
                return false;
            }
            else if (stepCheckArgValue.Equals("launchlivesessioncheck", StringComparison.CurrentCultureIgnoreCase))
            {
                // This step runs on its own without the Complete process, and returning false
                // makes Process stop right after it.
                Console.WriteLine("Start check step LaunchLiveSessionCheck.");
                LaunchLiveSessionCheck launchSessionCheck = new LaunchLiveSessionCheck();
                launchSessionCheck.StartStep();
                return false;
            }
            try
            {
                // Non-numeric text such as "abc" throws FormatException and is reported as an
                // invalid step.
                stepNum = Convert.ToInt32(stepCheckArgValue);
            }
            catch (FormatException)
            {  
                Console.WriteLine("Invalid parameter - The parameter after '-stepcheck' should be a step number.");
                DisplayFooter();
                return false;
            }

            if (stepNum >= 0)
            {
                this.mrc = new RegistrationCheckProcess(CheckType.Complete);
                // TotalCheckSteps bounds the index: with 10 steps, 0 to 9 are accepted and 10 is
                // reported as too big.
                if (stepNum < this.mrc.TotalCheckSteps)       
                {
                    Console.WriteLine("Start check step {0} ...", stepNum);
                    // Steps run from 0 up to and including stepNum, so -stepcheck 2 runs steps 0,
                    // 1 and 2 in order.
                    for (int i=0;i<=stepNum;i++)
                                        mrc.AllCheckSteps[i].StartStep();
                }
                else
                {
                    Console.WriteLine("Bad parameter - The step number is too big. Registration check doesn't have this step.");
                    DisplayFooter();
                    return false;
                }
            }
            else
            {
                Console.WriteLine("Bad parameter - the step number must be equal or above 0.");
                DisplayFooter();
                return false;
            }
            return true;
        }
        #endregion
        #region give us the console we deserve 
        private void InitConsole()
        {
            cancelHandler = new ConsoleCancelEventHandler(Console_CancelKeyPress);
            //AttachConsole() is used to attach a console process to the parent process
            //without having to create a new window. By executing the AttachConsole(-1),
            //we can use the parent process' console window so that we can use Console.WriteLine()
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
                AllocConsole();

            // The handler is hooked only after the console exists, and ExitConsole unhooks it.
            Console.CancelKeyPress += cancelHandler; 
        }
        protected static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs args)
        {
            // Setting Cancel to true stops the default termination, so the process exits through
            // Environment.Exit with the Cancelled return code.
            args.Cancel = true;               
            Variable.ReturnCode = (int)CheckStatus.Cancelled;

            Environment.Exit(Variable.ReturnCode);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        #endregion

        private void ParseOption(string[] args)
        {
            mOptions = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                // Option names are lowercased, so -Start and -START both become -start.
                string name = args[i].ToLower();
                // The inner loop consumes every non-dash value after an option, so this can only
                // trigger on the first argument; when it does, no options are parsed at all.
                if (!name.StartsWith("-"))
                {
                    //skip it
                    return;
                }
                string value = null;
                // Takes each following non-dash argument as part of this option's value, advancing
                // i so the outer loop resumes at the next option. A value that starts with a dash
                // is read as a new option name instead.
                for (; i + 1 < args.Length; i++)
                {
                    if (args[i + 1].StartsWith("-"))
                    {
                        break;
                    }
                    else
                    {
                        // Several values are joined with "|": -upload yes no gives "yes|no".
                        if (value == null)
                            value = "";
                        else
                            value += "|";
                        // Only these three options keep their case; every other value is
                        // lowercased, which is why the yes comparisons elsewhere also accept YES.
                        if (name.Equals("-password") || name.Equals("-loginpassword") || name.Equals("-logdirectory"))
                        {
                            value += args[i + 1]; //case sensitive for password and the log folder.
                        }
                        else
                        {
                            value += args[i + 1].ToLower();
                        }
                    }
                }

                // A repeated option overwrites the earlier value; an option with no values maps to
                // null.
                mOptions[name] = value;
            }
        }

        /// <summary>
        /// Returns null both for an absent option and for one given without a value.
        /// </summary>
        private string getArgValue(string name)
        {
            if (mOptions.ContainsKey(name))
            {
                return mOptions[name];
            }
            return null;
        }

        #region Display console window messages.
        /// <summary>
        /// perform help
        /// </summary>
        public static void DisplayHelp()
        {
            // Writes directly to the console, unlike DisplayHeader, which only logs.
            Console.WriteLine();
            Console.WriteLine("Help");
            Console.WriteLine("******");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To start local check:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -start");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("\"Obrotro Health Assistant.exe\" -start");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To start remote check:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -start -remotemachine [machineFQDN] -username [username] -password [password]");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("\"Obrotro Health Assistant.exe\" -start -remotemachine vda1.mydomain.net -username mydomain\\user1 -password abcdef");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To specify whether to upload log to Obrotro Insight Service:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -upload [yes | no]");
            Console.WriteLine("The default setting is yes.");
            Console.WriteLine("Please note that the log will only be uploaded when -start is specified. ");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("\"Obrotro Health Assistant.exe\" -start -upload no");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To start a particular step:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -stepcheck [step number]");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("\"Obrotro Health Assistant.exe\" -stepcheck 0");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To view help:");
            Console.ResetColor();
            Console.WriteLine("\"Obrotro Health Assistant.exe\" -help");
            Console.WriteLine();
        }


        /// <summary>
        /// Goes only to the log through OutputWriteLine, not to the console.
        /// </summary>
        public static void DisplayHeader()
        {
            OutputWriteLine();
            OutputWriteLine("***************");
            OutputWriteLine();
            OutputWriteLine(String.Format("{0} v{1}", "Obrotro Health Assistant", AppVersion));
            OutputWriteLine();
            OutputWriteLine("***************");
            OutputWriteLine();

        }

        /// <summary>
        /// Opens the console only to print the notice, then releases it through ExitConsole.
        /// </summary>
        public void DisplayInstanceExist()
        {
            InitConsole();
            Console.WriteLine();
            Console.WriteLine("There is already an instance of Obrotro Health Assistant running.");
            ExitConsole();
        }

        /// <summary>
        /// Detaches the console through ExitConsole, so callers use it as the last output step
        /// before returning.
        /// </summary>
        public void DisplayFooter()
        {
            Console.WriteLine();  
            ExitConsole();
        }

        private void ExitConsole()
        {
            const uint WM_KEYDOWN = 0x0100;
            //Get the parent process (cmd or powershell) and send a simulated key
            //to raise the cmd prompt again
            Process currentProcess = System.Diagnostics.Process.GetProcessById(System.Diagnostics.Process.GetCurrentProcess().Id);
            // VK_RETURN as wParam makes the posted message a press of Enter in the parent window.
            PostMessage(currentProcess.Parent().MainWindowHandle, WM_KEYDOWN, VK_RETURN, 0);

            //removed the currently attached consolehandler
            Console.CancelKeyPress -= cancelHandler;

            //detach from the current console
            FreeConsole();
        }
 
        /// <summary>
        /// Output messages 
        /// Write message to the log file.
        /// </summary>
        /// <param name="format">A composite format string</param>
        /// <param name="args">An System.Object array containing zero or more objects to format.</param>
        static void OutputWriteLine(string format = "", params object[] args)
        {
            // With the default empty format and no arguments this logs an empty line, which
            // DisplayHeader uses for spacing.
            FileLog.Instance.Info(String.Format(format, args));
        } 
        #endregion

        #endregion

        #region Win32 Interop     
        /// <summary>
        /// Virtual-key code for Enter, sent by ExitConsole.
        /// </summary>
        internal const int VK_RETURN = 13;
        internal const int WM_KEYDOWN = 0x100;

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        /// <summary>
        /// PostMessage queues the message and returns without waiting for the window to handle it.
        /// </summary>
        [DllImport("User32.Dll", EntryPoint = "PostMessageA")]
        internal static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);
        #endregion

        #region ICommandLine Members

        /// <summary>
        /// Each flag property only tests whether the key was parsed, so -start followed by stray
        /// values still counts.
        /// </summary>
        public bool StartCheck
        {
            get
            {
                return mOptions.ContainsKey("-start");
            }
        }

        public bool StepCheck
        {
            get
            {
                return mOptions.ContainsKey("-stepcheck");
            }
        }

        public bool GroupCheck
        {
            get
            {
                return mOptions.ContainsKey("-groupcheck");
            }
        }

        public bool HelpCheck
        {
            get
            {
                return mOptions.ContainsKey("-help");
            }
        }

        public bool RemoteMachineCheck
        {
            get { return mOptions.ContainsKey("-remotemachine"); }
        }

        public bool UserNameCheck
        {
            get { return mOptions.ContainsKey("-username"); }
        }

        public bool LoginUserNameCheck
        {
            get { return mOptions.ContainsKey("-loginusername"); }
        }

        public bool LoginPasswordCheck
        {
            get { return mOptions.ContainsKey("-loginpassword"); }
        }

        /// <summary>
        /// True only when both login options are present, matching the pair rule in
        /// failLiveSessionCheck.
        /// </summary>
        public bool IsLoginWithOtherUser
        {
            get { return (mOptions.ContainsKey("-loginpassword") && mOptions.ContainsKey("-loginusername")); }
        }

        public bool PasswordCheck
        {
            get { return mOptions.ContainsKey("-password"); }
        }

        public bool LogDirectoryCheck
        {
            get { return mOptions.ContainsKey("-logdirectory"); }
        }

        /// <summary>
        /// The value for parameter 'upload' is true, or there isn't this parameter.
        /// </summary>
        public bool UploadToCIS
        {
            get
            {
                // No -upload option, an empty value or yes all mean upload; any other value,
                // including "yes|no" from two words, turns it off.
                if (!mOptions.ContainsKey("-upload")) return true;
                if (string.IsNullOrEmpty(mOptions["-upload"]) || mOptions["-upload"] == "yes") return true;
                return false;
            }
        }

        /// <summary>
        /// Unlike -upload, these opt-in switches stay off unless the value is exactly yes after
        /// lowercasing, so a bare -pvscheck leaves the check off.
        /// </summary>
        public bool PVSLicenseCheckEnabled {
            get {                
                if (mOptions.ContainsKey("-pvscheck") && mOptions["-pvscheck"] == "yes") {
                    return true;
                }
                else return false;
            }
        }

        public bool UPMLicenseCheckEnabled {
            get {
                if (mOptions.ContainsKey("-upmcheck") && mOptions["-upmcheck"] == "yes") {
                    return true;
                }
                else return false;
            }
        }

        public bool LaunchSessionCheckEnabled {
            get {
                if (mOptions.ContainsKey("-sessioncheck") && mOptions["-sessioncheck"] == "yes") {
                    return true;
                }
                else return false;

            }
        }

        public static string AppVersion
        {
            get
            {
                
                // Reads the file version of the executing assembly, which the header shows.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }
        #endregion

    }
}
