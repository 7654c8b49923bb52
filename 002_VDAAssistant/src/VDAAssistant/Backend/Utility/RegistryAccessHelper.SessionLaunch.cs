using System;
using System.Collections.Generic;
using Microsoft.Win32;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static partial class RegistryAccessHelper
    {
        private const string WinlogonPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string AppSetupValue = "AppSetup";
        private const string CmstartProgram = "Cmstart.exe";

        /// <summary>
        /// Winlogon starts these programs in a new session; without them the session stays black.
        /// </summary>
        private static readonly string[,] BlackScreenValues = { { "Shell", "explorer.exe" }, { "Userinit", "userinit.exe" } };

        /// <summary>
        /// A published application starts in its session through the program AppSetup names.
        /// </summary>
        private static readonly string[,] ApplicationLaunchValues = { { AppSetupValue, CmstartProgram } };

        /// <summary>
        /// True when the Winlogon values that start the session shell hold their programs. Else
        /// required says what to set and incorrect lists the values found.
        /// </summary>
        public static bool CheckSessionLaunchBlackScreenRegistry(ref string incorrect, ref string required)
        {
            return CheckWinlogonValues(BlackScreenValues, "Error_Session_Launch_Registry", ref incorrect, ref required);
        }

        /// <summary>
        /// True when AppSetup of Winlogon holds Cmstart.exe. Else required says what to set and
        /// incorrect lists the value found.
        /// </summary>
        public static bool CheckSessionLaunchApplicationLaunchRegistry(ref string incorrect, ref string required)
        {
            return CheckWinlogonValues(ApplicationLaunchValues, "Error_Application_Launch_Registry", ref incorrect, ref required);
        }

        /// <summary>
        /// Adds Cmstart.exe to AppSetup of Winlogon (kept when it is there already) and returns the
        /// value written. A registry error is thrown.
        /// </summary>
        public static string SetAppSetupValue()
        {
            string appSetup = (Registry.GetValue(WinlogonPath, AppSetupValue, "") as string ?? "").Trim();
            if (appSetup.IndexOf(CmstartProgram, StringComparison.OrdinalIgnoreCase) < 0)
            {
                appSetup = appSetup.Length == 0 ? CmstartProgram : appSetup.TrimEnd(',') + ", " + CmstartProgram;
            }
            Registry.SetValue(WinlogonPath, AppSetupValue, appSetup, RegistryValueKind.String);
            FileLog.Instance.InfoFormat("{0}\\{1} is set to \"{2}\"", WinlogonPath, AppSetupValue, appSetup);
            return string.Format("{0} = {1}", AppSetupValue, appSetup);
        }

        /// <summary>
        /// Each value of Winlogon must name its program. When the key can't be read, required is
        /// the error text of errorKey.
        /// </summary>
        private static bool CheckWinlogonValues(string[,] values, string errorKey, ref string incorrect, ref string required)
        {
            List<string> wrong = new List<string>();
            List<string> needed = new List<string>();
            try
            {
                for (int i = 0; i < values.GetLength(0); i++)
                {
                    object data = Registry.GetValue(WinlogonPath, values[i, 0], "");
                    if (data == null)
                    {
                        throw new InvalidOperationException(ResourceHelper.TranslateMessage("Error_Common_Null_Registry_Value", WinlogonPath + "\\" + values[i, 0]));
                    }
                    if (data.ToString().IndexOf(values[i, 1], StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        wrong.Add(string.Format("{0}\\{1} = \"{2}\"", WinlogonPath, values[i, 0], data));
                        needed.Add(string.Format("{0}\\{1} must include {2}", WinlogonPath, values[i, 0], values[i, 1]));
                    }
                }
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error(ex.Message);
                required = ResourceHelper.TranslateMessage(errorKey);
                incorrect = ex.Message;
                return false;
            }
            FileLog.Instance.DebugFormat("Winlogon values not as required: [{0}]", string.Join("; ", wrong));
            incorrect = string.Join("; ", wrong);
            required = string.Join("; ", needed);
            return wrong.Count == 0;
        }
    }
}
