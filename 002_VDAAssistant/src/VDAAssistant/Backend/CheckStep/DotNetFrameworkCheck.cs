/*
 * Decides whether a .NET Framework of version 3 or later is installed by reading the NDP setup key
 * in HKEY_LOCAL_MACHINE. getNdpKey walks down to the key, and checkDotNetFrameworkRegistryKey
 * scans its version subkeys with checkNdpInstallation. CheckDotNetFrameworkRegistryKey then turns
 * the three-way outcome and any exception into a bool plus message. StartStep passes that result
 * through SubStepHelper.ParseResult and sets Passed or Failed from the flag it produces.
 */
using System;
using Microsoft.Win32;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{ 
    public class DotNetFrameworkCheck : BaseCheck
    {
        public DotNetFrameworkCheck()
        {
            Name = "Installed DotNet Framework";
            Description = "Check if installed DotNet framework matches required version";
        }

        /// <summary>
        /// A null result, meaning no NDP key or no qualifying subkey, becomes false with the
        /// installation hint. Any exception becomes false with its text, which is also logged.
        /// </summary>
        private bool CheckDotNetFrameworkRegistryKey(ref string message)
        {
            try
            {
                bool? result = checkDotNetFrameworkRegistryKey(ref message);
                if (result.HasValue)
                {
                    return result.Value;
                }
                else
                {
                    message = ResourceHelper.TranslateMessage("Hint_DotNetFramework_Installation", Global.Constant.DotNetInstallPath);
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ResourceHelper.TranslateMessage("Hint_Exception", ex.Message);
                FileLog.Instance.Error(message);
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as one subkey qualifies, false when the NDP key has no subkeys, and
        /// null when the key is missing or no subkey qualifies.
        /// </summary>
        private bool? checkDotNetFrameworkRegistryKey(ref string message)
        {
            using RegistryKey ndpKey = getNdpKey();

            if (ndpKey == null)
            {
                return null;
            }

            string[] subKeyNames = ndpKey.GetSubKeyNames();
            if (subKeyNames.Length == 0)
            {
                message = ResourceHelper.TranslateMessage("Hint_DotNetFramework_Installation", Global.Constant.DotNetInstallPath);
                return false;
            }

            foreach (string subKeyName in subKeyNames)
            {
                if (checkNdpInstallation(ndpKey, subKeyName))
                {
                    return true;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens each level in turn and returns null if any level is missing. The intermediate keys
        /// are disposed on return, while the caller owns and disposes the returned NDP key.
        /// </summary>
        private RegistryKey getNdpKey()
        {
            //HKEY_LOCAL_MACHINE\Software\Microsoft\NET Framework Setup\NDP
            using RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software");
            if (softwareKey != null)
            {
                using RegistryKey microsoftKey = softwareKey.OpenSubKey("Microsoft");
                if (microsoftKey != null)
                {
                    using RegistryKey ndpKeyTop = microsoftKey.OpenSubKey("NET Framework Setup");
                    if (ndpKeyTop != null)
                    {
                        return ndpKeyTop.OpenSubKey("NDP");
                    }
                }
            }
            return null;
        }

        private bool checkNdpInstallation(RegistryKey ndpKey, string version)
        {
            using RegistryKey ndpInstallationKey = ndpKey.OpenSubKey(version);
            if (ndpInstallationKey == null)
            {
                return false;
            }
            try
            {
                // Reads the character after the leading letter of the subkey name. "v4" gives 4
                // and "v3.5" gives 3, so both qualify, while "v2.0.50727" gives 2 and is skipped.
                // A name whose second character is not a digit throws, and the exception is caught
                // and logged below.
                if (int.Parse(version.Substring(1, 1)) >= 3)
                {
                    object result = ndpInstallationKey.GetValue("Install");
                    // Version 4 keeps its Install value under its Full or Client subkey.
                    if (result == null)
                    {
                        using RegistryKey profileKey = ndpInstallationKey.OpenSubKey("Full") ?? ndpInstallationKey.OpenSubKey("Client");
                        result = profileKey?.GetValue("Install");
                    }
                    // The value is cast to int, so a non-integer Install value throws and lands in
                    // the same catch.
                    if (result != null && ((int)result > 0))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error($"{version} parse to number failure.{ex.Message}");
            }
            return false;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            bool isSuccess = true;
            string result = "";
            string reason = "Reason: ";
            string lastMessage = "";

            var isDotNetOk = CheckDotNetFrameworkRegistryKey(ref lastMessage);
            // On success, the translated confirmation is prepended to lastMessage; on failure,
            // only lastMessage follows the leading newline.
            Message = "\n" + (isDotNetOk ? ResourceHelper.TranslateMessage("Correct_DotNetFramework_Installation") : "") + lastMessage;

            // isSuccess starts true, and result and reason are passed by ref so ParseResult can
            // build the text and flag read below.
            SubStepHelper.ParseResult(isDotNetOk, "Failure_DotNetFramework_Installation", Message, ref lastMessage, ref result, ref reason, ref isSuccess);

            if (isSuccess)
            {
                Result = CheckStatus.Passed;
                // Drops the first character of the text that ParseResult built.
                Message = result.Substring(1);
            }
            else
            {
                Result = CheckStatus.Failed;
                Message = reason;
            }

            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
