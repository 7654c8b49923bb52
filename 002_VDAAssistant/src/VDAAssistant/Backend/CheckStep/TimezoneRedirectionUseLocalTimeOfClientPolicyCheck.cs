/*
 * Decides whether the client-local-time policy applies to the most recent ICA session recorded
 * under REGISTRY_KEY_PATH_OBROTRO_POLICY in HKEY_LOCAL_MACHINE. IsICASessionLastLogin picks the
 * subkey whose Events\LastUpdate is newest, and verifyIsNoICASessionLogin looks for a
 * BrokeringUserSid value under Evidence to confirm a login. Only after that is
 * UseLocalTimeOfClient read from that subkey's User\UXPolicies key. StartStep turns the outcome
 * into Passed or Warning, and each branch of IsUseLocalTimeOfClientPolicyEnabled sets its own
 * message and reference link.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    /// <summary>
    /// Warns when no ICA session login is found under the Obrotro policy key, or when the
    /// client-local-time policy is not selected for the most recently updated entry.
    /// </summary>
    public class TimezoneRedirectionUseLocalTimeOfClientPolicyCheck : BaseCheck
    {
        private const string VALUE_NAME_BROKERINGUSERSID = "BrokeringUserSid";
        private const string VALUE_NAME_EVIDENCE = "Evidence";
        private const string VALUE_NAME_EVENTS = "Events";
        private const string VALUE_NAME_LASTUPDATE = "LastUpdate";
        private const string VALUE_NAME_USELOCALTIMEOFCLIENT = "UseLocalTimeOfClient";
        /// <summary>
        /// Custom format for LastUpdate; a value not in exactly this shape fails TryParseExact, and
        /// that subkey is then ignored when picking the newest.
        /// </summary>
        private const string LASTUPDATE_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ssZ";
        private const string REGISTRY_KEY_PATH_OBROTRO_POLICY = "SOFTWARE\\Policies\\Obrotro";
        private const string REGISTRY_SUBKEY_PATH_UXPOLICIES = "\\User\\UXPolicies";

        public TimezoneRedirectionUseLocalTimeOfClientPolicyCheck()
        {
            Name = "Obrotro Group Policy Settings";
            Description = "Check Obrotro Group Policy Use Local Time of Client Settings";
            FlowType = CheckType.TimezoneRedirection;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string str_message = "";
            // The link set here is replaced by whatever IsUseLocalTimeOfClientPolicyEnabled
            // assigns on its path, and cleared again on Passed.
            RefLink = ResourceHelper.TranslateMessage("RefLink_CTX126099");
            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX126099");

            if (IsUseLocalTimeOfClientPolicyEnabled(ref str_message)) 
            {
                Result = CheckStatus.Passed;
                RefLink = "";
                RefLinkText = "";
            }
            else
            {
                Result = CheckStatus.Warning;
            }
            Message = str_message;
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        private bool IsUseLocalTimeOfClientPolicyEnabled(ref string message)
        {
            string resultCheckValue = null;
            string sessionKey = null;
            string checkValue = null;
            // Starts as true, so any early return from the lookup reads as no login.
            bool isNoICASessionLogin = true;
            bool isUseClientTimeRegistryValueFound = false;

            IsICASessionLastLogin(Registry.LocalMachine, REGISTRY_KEY_PATH_OBROTRO_POLICY, VALUE_NAME_LASTUPDATE, ref resultCheckValue, ref sessionKey, ref isNoICASessionLogin);
            // A missing root key, no parsable LastUpdate, or no BrokeringUserSid in any subkey all
            // end here as a Warning without a link.
            if (isNoICASessionLogin)
            {
                message = ResourceHelper.TranslateMessage("Failure_No_ICA_Session_Login");
                RefLink = "";
                RefLinkText = "";
                return false;
            }

            isUseClientTimeRegistryValueFound = TryToGetUseClientTimeRegistryValue(sessionKey, ref checkValue);

            //Desktop
            if (!Variable.BIsServerOs)
            {
                // On a desktop OS only an explicit "0" fails. Example: value absent gives Passed,
                // "1" gives Passed, "0" gives Warning with the link.
                if (isUseClientTimeRegistryValueFound && checkValue == "0")
                {
                    message = ResourceHelper.TranslateMessage("Failure_Use_Server_Timezone_Is_Selected");
                    RefLink = ResourceHelper.TranslateMessage("RefLink_CTX126099");
                    RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX126099");
                    return false;
                }
                message = ResourceHelper.TranslateMessage("Success_Desktop_OS_No_need_check_Use_Local_Time_Zone");
                RefLink = "";
                RefLinkText = "";
                return true;
            }

            // From here on the OS is a server, where the value must exist and equal "1"; "0" or
            // any other text such as "2" falls through to the server-time failure below.
            if (!isUseClientTimeRegistryValueFound)
            {
                message = ResourceHelper.TranslateMessage("Failure_No_Use_Local_Time_Of_Client_Policy");
                RefLink = ResourceHelper.TranslateMessage("RefLink_CTX126099");
                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX126099");
                return false;
            }

            if (checkValue == "1")
            {
                message = ResourceHelper.TranslateMessage("Success_Use_Client_Timezone_Is_Selected");
                RefLink = "";
                RefLinkText = "";
                return true;
            }

            message = ResourceHelper.TranslateMessage("Failure_Use_Server_Timezone_Is_Selected");
            RefLink = ResourceHelper.TranslateMessage("RefLink_CTX126099");
            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX126099"); 
            return false;

        }

        /// <summary>
        /// Opens every subkey under subPath, parses each Events\LastUpdate, and keeps the index of
        /// the strictly largest file time, so on a tie the subkey listed first wins; subkeys
        /// missing Events or LastUpdate are passed over.
        /// </summary>
        private bool IsICASessionLastLogin(RegistryKey keyRoot, string subPath, string targetValueName, ref string resultValue, ref string loginSessionKey, ref bool isNoICASessionLogin)
        {
            isNoICASessionLogin = true;
            var lastUpdateTime = 0L;
            DateTime lastUpdateDatetime;            
            var latestIndex = 0;

            using var regUserRoot = keyRoot.OpenSubKey(subPath);
            // A missing root key or one without subkeys returns with isNoICASessionLogin still
            // true.
            if (regUserRoot == null)
            {
                return false;
            }

            var userSubKeyNames = regUserRoot.GetSubKeyNames();
            if (userSubKeyNames == null || userSubKeyNames.Length == 0)
            {
                return false;
            }

            // Entries for skipped or unparsable subkeys stay 0, which never beats the running
            // maximum, since that also starts at 0.
            var lastUpdateTimes = new long[userSubKeyNames.Length];
            for (var i = 0; i < userSubKeyNames.Length; i++)
            {
                var subKeyName = userSubKeyNames[i];
                using var regUser = regUserRoot.OpenSubKey(subKeyName);

                if (regUser == null)
                {
                    continue;
                }
                Console.WriteLine(regUser.ToString());

                using var regUserEvent = regUser.OpenSubKey(VALUE_NAME_EVENTS);
                if (regUserEvent == null)
                {
                    continue;
                }

                var lastUpdate = regUserEvent.GetValue(VALUE_NAME_LASTUPDATE);

                if (lastUpdate == null)
                {
                    continue;
                }

                if (DateTime.TryParseExact(lastUpdate.ToString(), LASTUPDATE_DATETIME_FORMAT, null,
                    DateTimeStyles.None, out lastUpdateDatetime))
                {
                    // ToFileTime turns the parsed time into a long that can be compared directly.
                    // Example: subkeys with times t1 < t2 leave latestIndex on the second.
                    lastUpdateTimes[i] = lastUpdateDatetime.ToFileTime();
                    if (lastUpdateTimes[i] > lastUpdateTime)
                    {
                        lastUpdateTime = lastUpdateTimes[i];
                        latestIndex = i;
                    }
                }				
            }
            //Get the latest update time and the correspoding sub key that include the latest update time
            return verifyIsNoICASessionLogin(lastUpdateTime, latestIndex, regUserRoot, userSubKeyNames, ref loginSessionKey, ref isNoICASessionLogin);
        }

        /// <summary>
        /// A latestUpdateTime of 0 means no subkey had a usable LastUpdate, so no login is
        /// reported. Otherwise loginSessionKey is set to the newest subkey's name before its
        /// evidence is checked, and it keeps that name whatever the checks below find.
        /// </summary>
        private bool verifyIsNoICASessionLogin(long latestUpdateTime, int latestIndex, RegistryKey regUserRoot, string[] subkeyNames, ref string loginSessionKey, ref bool isNoICASessionLogin)
        {
            if (latestUpdateTime == 0)
            {
                isNoICASessionLogin = true;
                return false;
            }

            RegistryKey regSessionKey = regUserRoot.OpenSubKey(subkeyNames[latestIndex]);
            loginSessionKey = subkeyNames[latestIndex];

            // If the newest subkey cannot be opened or has no Evidence key, this returns with
            // isNoICASessionLogin still true and the fallback scan below is not run.
            if (regSessionKey == null)
            {
                return false;
            }
            //verify the evidence whether  exit
            var evidenceSubkey = regSessionKey.OpenSubKey(VALUE_NAME_EVIDENCE);
            if (evidenceSubkey == null)
            {
                return false;
            }

            //verify the "BrokeringUserSid" whether is exit, which formed when login ica-session
            if (evidenceSubkey.GetValue(VALUE_NAME_BROKERINGUSERSID) != null)
            {
                isNoICASessionLogin = false;
                return true;
            }

            // The newest session has Evidence but no BrokeringUserSid, so every subkey, the newest
            // included, is searched for one; finding any clears the no-login flag while
            // loginSessionKey still names the newest subkey. Example: A (newest, no SID) and B
            // (with SID) give no-login false and a later policy read under A.
            isNoICASessionLogin = true;
            for (var i = 0; i < subkeyNames.Length; i++)
            {
                // The keys opened before are released before these are opened again.
                evidenceSubkey?.Dispose();
                regSessionKey?.Dispose();
                if ((regSessionKey = regUserRoot.OpenSubKey(subkeyNames[i])) != null)
                {
                    if ((evidenceSubkey = regSessionKey.OpenSubKey(VALUE_NAME_EVIDENCE)) != null && evidenceSubkey.GetValue(VALUE_NAME_BROKERINGUSERSID) != null)
                    {
                        isNoICASessionLogin = false;
                        break;
                    }
                }
            }
            evidenceSubkey?.Dispose();
            regSessionKey?.Dispose();

            // The fallback path returns false even when it clears the flag; the caller decides
            // from the flag alone.
            return false;
        }

        /// <summary>
        /// Path is SOFTWARE\Policies\Obrotro\&lt;sessionKey&gt;\User\UXPolicies. A null sessionKey
        /// cannot reach here because the caller returns first when no login is found.
        /// </summary>
        private bool TryToGetUseClientTimeRegistryValue(string sessionKey, ref string value)
        {
            return RegistryAccessHelper.GetRegistryValue(Registry.LocalMachine, REGISTRY_KEY_PATH_OBROTRO_POLICY + "\\" + sessionKey + REGISTRY_SUBKEY_PATH_UXPOLICIES, VALUE_NAME_USELOCALTIMEOFCLIENT, ref value);
        }
    }
}
