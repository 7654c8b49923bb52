/*
 * Reads the VDA's registry settings into the shared Variable class. FindVdaRootPath picks the root
 * key by the ProductVersion value, checking the view for Variable.PlatformNum first, so
 * PlatformNum must be set before any call. CheckVDAInstallRegistryKey turns that lookup into a
 * pass or fail step. GetVDAConfiguredRegistryKey then derives the policy and state paths,
 * versions, install folder, registration port, controller list and SSL and audio flags from that
 * root. GetRegistryValue is a separate reader that opens a key under a given hive.
 */
using System;
using System.IO;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.Utility
{
    public static partial class RegistryAccessHelper
    {
        private const string ProductVersionValue = "ProductVersion";

        /// <summary>
        /// The VDA's root key in the registry view of this platform, else in the other view; null
        /// when the VDA has none.
        /// </summary>
        private static string FindVdaRootPath()
        {
            // Any PlatformNum other than 64, including 0 for an unknown architecture, tries the
            // x86 path first.
            string first = Variable.PlatformNum == 64 ? Constant.X64VdaRootPath : Constant.X86VdaRootPath;
            string second = Variable.PlatformNum == 64 ? Constant.X86VdaRootPath : Constant.X64VdaRootPath;
            foreach (string path in new[] { first, second })
            {
                // A missing key and a missing value both return null here, so a root counts only
                // when it holds ProductVersion.
                if (Registry.GetValue(path, ProductVersionValue, null) != null)
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The VDA's install keys: its root key with the product version. On a miss the message
        /// and the step row say what is missing.
        /// </summary>
        public static bool CheckVDAInstallRegistryKey(ref string message, ref CheckStepResult step)
        {
            string rootPath = FindVdaRootPath();
            // When no root is found, the x86 path is logged, because that is the fallback
            // GetVDAConfiguredRegistryKey uses.
            FileLog.Instance.DebugFormat(ResourceHelper.TranslateMessage("A_Debug_Key_Registry"), rootPath ?? Constant.X86VdaRootPath);
            if (rootPath == null)
            {
                message = ResourceHelper.TranslateMessage(Variable.PlatformNum == 64 ? "Error_SoftInstallation_X64" : "Error_SoftInstallation_X86");
                step.Result = "Failed";
                step.Message = message;
                return false;
            }
            step.Result = "Passed";
            step.Message = "";
            return true;
        }

        /// <summary>
        /// Reads the VDA's configuration into Variable: its key paths, version, install path,
        /// broker agent version, registration port, controllers and session ports.
        /// </summary>
        public static void GetVDAConfiguredRegistryKey()
        {
            // With no VDA key, the x86 root is still used, so the reads below get null and fall
            // back to their "" or 0 defaults.
            Variable.VDARootPath = FindVdaRootPath() ?? Constant.X86VdaRootPath;
            Variable.VDAPolicyPath = Variable.VDARootPath == Constant.X64VdaRootPath ? Constant.X64VdaPolicyPath : Constant.X86VdaPolicyPath;
            Variable.VDAStatePath = Variable.VDARootPath + @"\State";
            Variable.VDAVersion = Registry.GetValue(Variable.VDARootPath, ProductVersionValue, "") as string ?? "";

            string imagePath = (Registry.GetValue(Constant.ServicePath + "BrokerAgent", "ImagePath", "") as string ?? "").Trim('"');
            // The install path is the folder of the broker agent's image: "C:\A\BrokerAgent.exe"
            // gives "C:\A". With no backslash, Math.Max turns -1 into 0 and gives "".
            Variable.VDAInstallPath = imagePath.Length > 0 ? imagePath.Substring(0, Math.Max(0, imagePath.LastIndexOf('\\'))) : "";
            Variable.BrokerAgentVersion = Registry.GetValue(Constant.ServicePath + "BrokerAgent", "Version", "") as string ?? "";

            // A policy value overrides the VDA's own value; with neither, Variable.AgentPort is
            // used.
            object port = Registry.GetValue(Variable.VDAPolicyPath, "ControllerRegistrarPort", null) ?? Registry.GetValue(Variable.VDARootPath, "ControllerRegistrarPort", null);
            Variable.WCFPort = port == null ? Convert.ToInt32(Variable.AgentPort) : Convert.ToInt32(port);

            string ddcs = Registry.GetValue(Variable.VDAPolicyPath, Constant.ListOfDdcsMember, null) as string ?? Registry.GetValue(Variable.VDARootPath, Constant.ListOfDdcsMember, "") as string ?? "";
            string[] names = NetworkHelper.SplitList(ddcs);
            // DDCAddresses keeps its length: names beyond it are dropped and unused slots are
            // cleared to null. For example, three slots and two names leave the third slot null.
            for (int i = 0; i < Variable.DDCAddresses.Length; i++)
            {
                Variable.DDCAddresses[i] = i < names.Length ? names[i] : null;
            }

            string icawd = @"HKEY_LOCAL_MACHINE\" + Constant.VDASSLRootPath;
            // A missing value converts to 0, so SSL counts as on only for exactly 1. A missing
            // SSLPort keeps the port already in Variable.
            Variable.SSLEnabled = Convert.ToInt32(Registry.GetValue(icawd, "SSLEnabled", 0)) == 1;
            Variable.SSLPort = Convert.ToString(Registry.GetValue(icawd, "SSLPort", null) ?? Variable.SSLPort);
            Variable.AudioRTPEnabled = Convert.ToInt32(Registry.GetValue(Constant.VDAAudioPolicyRootPath, "AllowRtpAudio", 0)) == 1;
            FileLog.Instance.DebugFormat("VDA {0} at {1}, controllers [{2}], registration port {3}", Variable.VDAVersion, Variable.VDARootPath, ddcs, Variable.WCFPort);
        }

        /// <summary>
        /// The value under the hive's key as text; false when the key or the value is missing.
        /// </summary>
        public static bool GetRegistryValue(RegistryKey hive, string keyPath, string valueName, ref string value)
        {
            // OpenSubKey returns null for a missing key; the ?. then yields null, and that is
            // treated like a missing value.
            using (RegistryKey key = hive.OpenSubKey(keyPath))
            {
                object data = key?.GetValue(valueName);
                if (data == null)
                {
                    FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Error_Common_Null_Registry_Value", keyPath + "\\" + valueName));
                    return false;
                }
                // A multi-string value is joined with line breaks, and any other kind uses its
                // ToString text.
                value = data is string[] lines ? string.Join(Environment.NewLine, lines) : data.ToString();
                return true;
            }
        }
    }
}
