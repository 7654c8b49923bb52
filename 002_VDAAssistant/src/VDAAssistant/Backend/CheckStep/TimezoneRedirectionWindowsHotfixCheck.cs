/*
 * Passes only when both hotfix conditions hold; otherwise it warns with a message naming the
 * missing hotfix and keeps the support link. Each condition is first waived by OS version from
 * SystemInfoHelper.GetWindowsVersion, and detection runs only when that waiver does not apply.
 * KB2870165 is detected from a package subkey name under Component Based Servicing, and KB2998527
 * is inferred from the data of one system time zone.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{
    public class TimezoneRedirectionWindowsHotfixCheck : BaseCheck
    {
        public TimezoneRedirectionWindowsHotfixCheck()
        {
            Name = "Windows Hotfix Installation";
            Description = "Check the Windows Hotfixes installation status";
            FlowType = CheckType.TimezoneRedirection;
            TooltipText = "Microsoft Hotfix KB2870165 (Checked on Windows 7, Windows Server 2008, Windows Server 2008R2.)  \n" +
                "Microsoft Hotfix KB2998527 (Checked on Windows 8, Windows 8.1, Windows Server 2008, Windows Server 2008R2, Windows Server 2012R2.)";
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            // Both results are computed before the outcome is chosen; the four combinations map to
            // one Passed and three Warning messages.
            bool isKB2870165Installed = IsKB2870165Installed();
            bool isKB2998527Installed = IsKB2998527Installed();

            RefLink = ResourceHelper.TranslateMessage("RefLink_Microsoft_Support");
            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_Microsoft_Support");

            if (isKB2870165Installed && isKB2998527Installed)
            {
                Result = CheckStatus.Passed;
                RefLink = "";
                RefLinkText = "";
                Message = ResourceHelper.TranslateMessage("Success_Windows_Hotfix_Check");
            }
            else if (!isKB2870165Installed && isKB2998527Installed)
            {
                Result = CheckStatus.Warning;
                Message = ResourceHelper.TranslateMessage("Failure_KB2870165_Is_Not_Installed");
            }
            else if (isKB2870165Installed && !isKB2998527Installed)
            {
                Result = CheckStatus.Warning;
                Message = ResourceHelper.TranslateMessage("Failure_KB2998527_Is_Not_Installed");
            }
            else 
            {
                Result = CheckStatus.Warning;
                Message = ResourceHelper.TranslateMessage("Failure_Both_KB2870165_And_KB2998527_Are_Not_Installed");
            }
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);

        }

        private bool IsKB2870165Installed()
        {
            //OS Version after Win7 don't need to check KB2870165
            bool result = false;
            // Any version the enum orders above WIN7 counts as installed without a registry read;
            // WIN7 itself and earlier versions fall to the package search.
            if (IsWindowsVersionAfterWin7())
            {
                result = true;
            }
            else if (CheckWindowsKB2870165Status())
            {
                result = true;
            }
            return result;
        }

        private bool IsKB2998527Installed()
        {
            //OS Version after WIN 2016 don't need to check KB2998527
            bool result = false;
            // Versions at or above the WIN10 enum value count as installed; lower ones fall to the
            // time zone test.
            if (IsWindowsServer2016OrAbove())
            {
                result = true;
            }
            else if (CheckWindowsKB2998527Status())
            {
                result = true;
            }
            return result;
        }

        private bool CheckWindowsKB2870165Status()
        {
            bool backResult = false;
            try
            {
                // Any package subkey name containing KB2870165, compared case-sensitively, counts
                // as installed. If the key is missing, OpenSubKey returns null, and the exception
                // from enumerating it is caught, giving false.
                const string _pathForHotfixInstalled = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
                using var packagesKey = Registry.LocalMachine.OpenSubKey(_pathForHotfixInstalled);
                foreach (var packageName in packagesKey.GetSubKeyNames())
                {
                    if (Regex.IsMatch(packageName, ".*KB2870165.*"))
                    {
                        backResult = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                backResult = false;
            }
            return backResult;
        }
      
        private bool IsWindowsVersionAfterWin7()
        {
            bool result = false;
            if (SystemInfoHelper.GetWindowsVersion() > SystemInfoHelper.WindowsVersion.WIN7)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        private bool IsWindowsServer2016OrAbove()
        {
            bool result = false;
            if (SystemInfoHelper.GetWindowsVersion() >= SystemInfoHelper.WindowsVersion.WIN10)
            {
                result = true;
            }
            return result;
        }

        private bool CheckWindowsKB2998527Status()
        {
            try
            {
                // FindSystemTimeZoneById throws when the id is not found on the local system; the
                // catch logs that and the method returns false. Only the whole-hour part of
                // BaseUtcOffset is compared, so an offset of 4:30 would also match.
                TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById("Russia Time Zone 3");
                if (tzi != null)
                {
                    if (tzi.BaseUtcOffset.Hours == 4)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex) 
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
            }
            return false;
        }
    }
}
