/*
 * Bridges PowerShell cmdlet parameters to the backend's shared Variable settings, and maps check
 * titles to cmdlet types. Bind copies the parameters into Variable and pins a plain copy of a
 * remote password in a static GCHandle. For remote targets it then runs ValidateCredentials, which
 * throws ArgumentException at the first failing prerequisite. UnbindAll restores local defaults
 * and releases that handle, so each Bind must be followed by UnbindAll before the next one. The
 * static constructor points the AppDomain config file at the assembly's own .config file and fills
 * the title-to-type table that GetCheckCommand reads to build check commands by reflection.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.LogFile;
using Variable = VDAAssistant.Backend.Global.Variable;

using VDAAssistant.CommonInterface;
using VDAAssistant.PS.Crypto;


using System.Runtime.InteropServices;

namespace VDAAssistant.PS
{
    internal static class VDAAssistantCommandProxy
    {
        /// <summary>
        /// Shared by Bind and UnbindAll, it holds the pinned password buffer between the two calls;
        /// its default value is an unallocated handle.
        /// </summary>
        private static GCHandle gcHandle;
        /// <summary>
        /// Built once in the static constructor. Keys are check titles and values are command types
        /// that GetCheckCommand creates through a parameterless constructor.
        /// </summary>
        private static Dictionary<string, Type> stepNameCmdletTypes;
        public static readonly string LOCAL_HOST_NAME = "localhost";

        /// <summary>
        /// These are the result strings written into CheckStatus.Result; callers compare against
        /// CHECK_RESULT_PASSED case-insensitively.
        /// </summary>
        public static readonly string CHECK_RESULT_PASSED = "Passed";
        public static readonly string CHECK_RESULT_CANCELLED = "Cancelled";
        public static readonly string CHECK_RESULT_SKIPPED = "Skipped";
        public static readonly string CHECK_RESULT_FAILED = "Failed";

        /// <summary>
        /// Runs once per AppDomain before any member is first used, so the config path is set and
        /// the table filled before any Bind or GetCheckCommand call.
        /// </summary>
        static VDAAssistantCommandProxy()
        {
            string localPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Set App.config application domain variable for pickup config file path
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(localPath, "VDAAssistant.PS.dll.config"));

            InitializeCmdletHashmaps();
        }

        /// <summary>
        /// Read the inputs from PowerShell cmdlet and set the properties in Global.Variable accordingly 
        /// </summary>
        /// <param name="parameters"></param>
        public static void Bind(VDAHealthChecksCommonParameters parameters)
        {
            // Bind may be the first code to log, so the shared log is created on demand here.
            if (FileLog.Instance == null)
            {
                //Initialize log.
                FileLog.Instance = FileLog.CreateLog();
            }
            FileLog.Instance.Debug("Binding Powershell Cmdlet inputs to internal state variables");

            // The comparison is case-insensitive, so "LocalHost" counts as local; any other value,
            // including an empty string or an IP address, takes the remote path.
            bool isLocal = string.Compare(parameters.VDAMachineName, LOCAL_HOST_NAME, true) == 0;

            // Bind the vda machine name
            Variable.LocalCheckEnabled = isLocal;
            Variable.RemoteCheckEnabled = !Variable.LocalCheckEnabled;
            Variable.RemoteVDAName = parameters.VDAMachineName;


            // Bind the domain, username and password
            Variable.RemoteUserName = parameters.VDAUsername;

            // Binding flags
            Variable.UploadCISEnabled = parameters.EnableCISUpload;

            // SwitchParameter converts to bool, giving its IsPresent value.
            Variable.UPMCheckEnabled = parameters.EnableUPMCheck;

            Variable.EnableAutoFix = parameters.EnableAutoFix;

            Variable.SkipAdminCheck = parameters.SkipAdminCheck;

            if (!isLocal)
            {
                // An empty SecureString skips the copy and leaves RemotePassword as it was;
                // ValidateCredentials then throws if that value is null or empty.
                if (parameters.VDAPassword.Length > 0)
                {
                    try
                    {
                        gcHandle = new GCHandle();
                        // Builds a string of the password's length to pin; for an 8-char password
                        // that is 8 chars or 16 bytes.
                        Variable.RemotePassword = new string('\0', parameters.VDAPassword.Length);

                        // Pins that string and copies the password into it, so the pinned string
                        // is the only plain copy and is zeroed when the handle is freed.
                        gcHandle = GCHandle.Alloc(Variable.RemotePassword, GCHandleType.Pinned);

                        char[] plainPassword;
                        // Unpack yields the password characters in plainPassword; they are copied
                        // into the pinned string, and the array is cleared at once so it keeps no
                        // plain copy.
                        parameters.VDAPassword.Unpack(out plainPassword, parameters.VDAPassword.Length);
                        Marshal.Copy(plainPassword, 0, gcHandle.AddrOfPinnedObject(), plainPassword.Length);
                        Array.Clear(plainPassword, 0, plainPassword.Length);
                    }
                    catch
                    {
                        // On any failure the buffer is released with its byte size (UTF-16 chars
                        // times two), the password is reset to empty and the exception is rethrown
                        // to the cmdlet.
                        CryptoUtils.FreeGCHandleAndZeroMemory(gcHandle, Variable.RemotePassword.Length * 2);
                        Variable.RemotePassword = string.Empty;
                        throw;
                    }
                }
                

                // Debug
                FileLog.Instance.Debug("Binding Upload CIS Enabled: " + Variable.UploadCISEnabled.ToString());
                // Together with the line above, these debug entries are written only for remote
                // targets.
                FileLog.Instance.Debug("Binding Machine Address: " + Variable.RemoteVDAName);
                FileLog.Instance.Debug("Binding isLocalMachine: " + Variable.LocalCheckEnabled.ToString());
                FileLog.Instance.Debug("Binding UPM Config Check: " + Variable.UPMCheckEnabled.ToString());

                // Throws ArgumentException on the first unmet prerequisite, and Variable keeps the
                // values bound so far; the cmdlet's finally block then calls UnbindAll.
                ValidateCredentials();
            }
            else
            {
                // A non-empty string from the precheck means the tool lacks admin rights; this
                // only logs and does not stop the checks.
                if (SystemInfoHelper.LocalAdminPrecheck().Length > 0)
                {
                    //Not able to perform local checks as Admin
                    // Reason has been logged in above function
                    FileLog.Instance.Info("Running in Non-Administrator mode");
                }
            }
        }

        /// <summary>
        /// Unbind all the inputs and reset the properties in Global.Variable 
        /// </summary>
        public static void UnbindAll()
        {
            // Restores the values Bind would set for a localhost target.
            Variable.LocalCheckEnabled = true;
            // Unbind the vda machine name
            Variable.RemoteCheckEnabled = false;
            Variable.RemoteVDAName = string.Empty;


            // Unbind the domain, username and password
            Variable.RemoteUserName = string.Empty;

            // Frees only when a handle exists and a password is bound. Failures are logged rather
            // than thrown, because UnbindAll runs from the cmdlet's finally block, where a throw
            // would replace the original error.
            if (gcHandle.IsAllocated && !string.IsNullOrEmpty(Variable.RemotePassword))
            {
                try
                {
                    CryptoUtils.FreeGCHandleAndZeroMemory(gcHandle, Variable.RemotePassword.Length * 2);
                    Variable.RemotePassword = string.Empty;
                }
                catch (Exception ex)
                {
                    FileLog.Instance.Info("Unbind failed to cleanup: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Failed, Unknown and any unlisted value all give "Failed", so only Passed, Skipped and
        /// Cancelled keep strings of their own.
        /// </summary>
        public static string ConvertCheckStatusToString(CheckStatus status)
        {
            // Convert from CheckStatus to string
            switch (status)
            {
                case CheckStatus.Passed:
                    return CHECK_RESULT_PASSED;

                case CheckStatus.Skipped:
                    return CHECK_RESULT_SKIPPED;

                case CheckStatus.Cancelled:
                    return CHECK_RESULT_CANCELLED;

                case CheckStatus.Failed:
                case CheckStatus.Unknown:
                    return CHECK_RESULT_FAILED;

                default:
                    return CHECK_RESULT_FAILED;
            }
        }


        /// <summary>
        /// Returns an IVDACheckCommand interface from the given Check name
        /// </summary>
        /// <param name="name">Check name</param>
        /// <returns>Instance of IVDACheckCommand</returns>
        public static IVDACheckCommand GetCheckCommand(string name)
        {
            // Returns null when the title is unknown or when the built object does not implement
            // IVDACheckCommand; a null name makes ContainsKey throw ArgumentNullException. A known
            // title gives a new instance on every call.
            IVDACheckCommand c = null;

            // Simply calling the one of the hash maps if available
            if (stepNameCmdletTypes.ContainsKey(name))
            {
                // Reflection solution which might be easier to develop with, while harder to manage
                Type t = stepNameCmdletTypes[name];
                c = t.GetConstructor(new Type[] { }).Invoke(null) as IVDACheckCommand;
            }

            return c;
        }

        /// <summary>
        /// True only when a remote name is set and CheckMachineFormat returns an empty string. As
        /// with the other NetworkHelper calls here, an empty string means success and any text is a
        /// failure already logged.
        /// </summary>
        private static bool IsValidMachineName()
        {
            if (string.IsNullOrEmpty(Variable.RemoteVDAName))
            {
                return false;
            }
            else
            {
                string machineFormatResult = NetworkHelper.CheckMachineFormat();
                if (machineFormatResult.Length > 0)
                {
                    // Not able to validate the Given VDA Machine name. Logged in CheckMachineFormat function.
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Called only from Bind's remote branch, where LocalCheckEnabled is false, so the name
        /// check always runs. The checks run in order: username, password, name format, network,
        /// credentials, remote PowerShell, remote admin rights and remote .NET Framework.
        /// </summary>
        private static void ValidateCredentials()
        {

            if (string.IsNullOrEmpty(Variable.RemoteUserName))
            {
                // Throw
                throw new ArgumentException("VDAUsername cannot be empty");
            }

            if (string.IsNullOrEmpty(Variable.RemotePassword))
            {
                // Throw
                throw new ArgumentException("VDAPassword cannot be empty.");
            }

            if (!Variable.LocalCheckEnabled && !IsValidMachineName())
            {
                // Throw
                throw new ArgumentException("VDAMachineName must represent an FQDN.");
            }

            string machineNetworkResult = NetworkHelper.CheckMachineNetwork();
            // Credentials are tested only when the network check passes. A network failure does
            // not throw here, and validation goes on to the PowerShell check.
            if (machineNetworkResult.Length == 0)
            {
                //Check Network is OK. Now check if the given Domain Credentials are correct.
                string validCredResult = NetworkHelper.CheckValidCredential();
                if (validCredResult.Length > 0)
                {
                    // Error has been logged in function.
                    throw new ArgumentException("The provided credentials cannot be used to access the VDA");
                }
            }

            // Check CheckRemotePowerShell
            string psVersionResult = NetworkHelper.CheckRemotePowerShell();
            if (psVersionResult.Length > 0)
            {
                // Error has been logged in function
                FileLog.Instance.Info("Install PowerShell 3.0 or later on the specified VDA.");
                throw new ArgumentException("Install PowerShell 3.0 or later on the specified VDA.");
            }

            string adminResult = NetworkHelper.CheckRemoteAdmin();
            if (adminResult.Length > 0)
            {
                // Error has been logged in function
                FileLog.Instance.Info("You must run this tool as an administrator of the specified VDA.");
                throw new ArgumentException("You must run this tool as an administrator of the specified VDA.");
            }

            string netFrameworkResult = NetworkHelper.CheckRemoteNetFramework();
            if (netFrameworkResult.Length > 0)
            {
                FileLog.Instance.Info("Install .NET Framework 4.5.2 or later on the specified VDA.");
                throw new ArgumentException("Install .NET Framework 4.5.2 or later on the specified VDA.");
            }
        }


        /// <summary>
        /// Populate the Cmdlet Hashmaps accordingly
        /// </summary>
        private static void InitializeCmdletHashmaps()
        {
            // Keys are check titles, and indexer assignment means a later entry with the same text
            // overwrites an earlier one.
            stepNameCmdletTypes = new Dictionary<string, Type>();
            stepNameCmdletTypes["VDA Software Installation"] = typeof( VDAInstallationCheckCommand );
            stepNameCmdletTypes["VDA Services Status"] = typeof( VDAServiceStatusCheckCommand );
            stepNameCmdletTypes["VDA Communication Port Availability"] = typeof( VDAPortCheckCommand );
            stepNameCmdletTypes["Windows Firewall Configuration"] = typeof( VDAWindowsFirewallCheckCommand );
            stepNameCmdletTypes["Communication with Controller"] = typeof( VDADDCConnectionCheckCommand );
            stepNameCmdletTypes["Time Sync with Controller"] = typeof( VDADDCTimeSyncCheckCommand );
            stepNameCmdletTypes["VDA Registration Status"] = typeof( VDARegistrationStatusCheckCommand );
            stepNameCmdletTypes["Session Launch Communication Port Availability"] = typeof( VDASessionLaunchOccupyPortCheckCommand );
            stepNameCmdletTypes["Session Launch Services Status"] = typeof( VDASessionLaunchServiceStatusCheckCommand );
            stepNameCmdletTypes["Session Launch Black Screen Registry Settings"] = typeof( VDASessionLaunchBlackScreenRegistryCheckCommand );
            stepNameCmdletTypes["Session Launch Application Launch Registry Settings"] = typeof( VDASessionLaunchApplicationLaunchRegistryCheckCommand );
            stepNameCmdletTypes["Session Launch Windows Firewall Configuration"] = typeof( VDASessionLaunchWindowsFirewallCheckCommand );
            stepNameCmdletTypes["VDA Machine Domain Membership"] = typeof( VDADomainMembershipCheckCommand );
            stepNameCmdletTypes["VDA Remote Desktop Services Client Access Licenses"] = typeof( VDARemoteDesktopServicesClientAccessLicensesCheckCommand );
            stepNameCmdletTypes["VDA Application Launch Path"] = typeof( VDAApplicationLaunchPathCheckCommand );
            stepNameCmdletTypes["Windows Hotfix Installation"] = typeof( TimezoneRedirectionWindowsHotfixCheckCommand );
            stepNameCmdletTypes["Microsoft Group Policy Settings"] = typeof( TimezoneRedirectionAllowTimezoneRedirectionPolicyCheckCommand );
            stepNameCmdletTypes["Obrotro Group Policy Settings"] = typeof( TimezoneRedirectionUseLocalTimeOfClientPolicyCheckCommand );
            stepNameCmdletTypes["Obrotro Provisioning Licensing Status"] = typeof( PVSLicenseStatusCheckCommand );
            stepNameCmdletTypes["Obrotro Uvi Driver Hook Status"] = typeof( UviDriverHookCheckCommand );
            stepNameCmdletTypes["Logon Duration"] = typeof( LogonDurationCheckCommand );

            // Every UPM step title maps to the same UPM command type; a title equal to one of the
            // keys above would replace that entry.
            foreach (string str in Constant.UPMCheckStepTitles)
            {
                stepNameCmdletTypes[str] = typeof(UpmConfigStatusCheckCommand);
            }
        }
    }

}
