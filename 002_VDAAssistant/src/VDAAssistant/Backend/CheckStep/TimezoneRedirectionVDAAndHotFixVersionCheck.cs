/*
 * Decides whether a VDA install has the hotfix it needs, based on version, OS kind and platform,
 * and records pass or fail with a message and reference link for the UI. StartStep sets a default
 * reference link and calls GetVDAHotfixes through IsVDAVersionAndHotFixVersionCheckPass. It then
 * copies the resulting message into Message and marks the step finished. GetVDAHotfixes reads the
 * version from VDAVersionHelper and the server flag and platform number from Global.Variable. Only
 * 7.6 versions whose third part is from 0 to 299 need a hotfix check at all.
 */
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.CheckStep
{
    public class TimezoneRedirectionVDAAndHotFixVersionCheck : BaseCheck
    {
        /// <summary>
        /// Hotfix names given to VDAVersionHelper.HaveHotfixes for server installs and for x64 and
        /// x86 workstation installs.
        /// </summary>
        private const string SERVER_HOTFIX = "ICATS760WX64054";
        private const string WORKSTATION_X86_HOTFIX = "ICAWS760WX86043";
        private const string WORKSTATION_X64_HOTFIX = "ICAWS760WX64043";

        public TimezoneRedirectionVDAAndHotFixVersionCheck()
        {
            Name = "Obrotro Hotfix Installation";
            Description = "Check Evnevo VDA version and HotFix version";
            FlowType = CheckType.TimezoneRedirection;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            // Starts empty because GetVDAHotfixes reads an empty message as "no failure recorded".
            string message = string.Empty;          
              
            // Init ckeck instance.
            RefLink = ResourceHelper.TranslateMessage("RefLink_CTX214888");
            // A default reference link is set before the check; a pass clears it, and each failure
            // branch keeps, replaces or clears it.
            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX214888");

            if (IsVDAVersionAndHotFixVersionCheckPass(ref message))
            {
                Result = CheckStatus.Passed;
                RefLink = "";
                RefLinkText = "";
            }
            else
            {
                Result = CheckStatus.Failed;
            }

            Message = message;
            // The logged UI line joins the message and the link text.
            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");          
            IsFinished = true;

            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <summary>
        /// IsVDAVersionAndHotFixVersionCheckPass
        /// </summary>
        private bool IsVDAVersionAndHotFixVersionCheckPass(ref string message)
        {
            return GetVDAHotfixes(ref message);
        }

        /// <summary>
        /// Get all hotfixes needed by VDA.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool GetVDAHotfixes(ref string message)
        {
            int platformNum = Global.Variable.PlatformNum;
            bool bIsServerOS = Global.Variable.BIsServerOs;
            // Treated as major, minor and a third part; the tests below index 0 to 2, so the
            // helper must return at least three entries.
            int[] vdaVersion = VDAVersionHelper.GetVDAVersionRegistry();

            bool passed = false;
            // Examples: 7.5 or any 6.x fails here with no reference link; 8.0 matches neither test
            // and reaches the final else as a pass.
            if (vdaVersion[0] < 7 || (vdaVersion[0] == 7 && vdaVersion[1] < 6))
            {
                message = ResourceHelper.TranslateMessage("Failure_Does_Not_Support_Before76");
                RefLink = "";
                RefLinkText = "";
                return passed;
            }
            else if ((vdaVersion[0] == 7 && vdaVersion[1] == 6) && (-1 < vdaVersion[2]  && vdaVersion[2] < 300))
            {
                // Example: 7.6.0 on a server requires SERVER_HOTFIX, while 7.6.300 or later skips
                // this block and passes.
                if (bIsServerOS)
                {
                    passed = VDAAssistant.Backend.Utility.VDAVersionHelper.HaveHotfixes(SERVER_HOTFIX);
                    if (!passed)
                    {
                        message = ResourceHelper.TranslateMessage("Failure_Could_Not_Find_ICATS760WX64054");
                        RefLink = ResourceHelper.TranslateMessage("RefLink_CTX214888");
                        RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX214888");
                    }
                }
                else
                {
                    // Only platform numbers 64 and 86 are checked; any other value leaves the
                    // message empty.
                    if (platformNum == 64)
                    {
                        passed = VDAAssistant.Backend.Utility.VDAVersionHelper.HaveHotfixes(WORKSTATION_X64_HOTFIX);
                        if (!passed)
                        {
                            message = ResourceHelper.TranslateMessage("Failure_Could_Not_Find_ICAWS760WX64043");
                            RefLink = ResourceHelper.TranslateMessage("RefLink_CTX202354");
                            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX202354");
                        }
                    }
                    else if (platformNum == 86)
                    {
                        passed = VDAAssistant.Backend.Utility.VDAVersionHelper.HaveHotfixes(WORKSTATION_X86_HOTFIX);
                        if (!passed)
                        {
                            message = ResourceHelper.TranslateMessage("Failure_Could_Not_Find_ICAWS760WX86043");
                            RefLink = ResourceHelper.TranslateMessage("RefLink_CTX202353");
                            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX202353");
                        }
                    }
                }

                // The message is still empty either when the hotfix was found or when a
                // workstation platform matched neither branch; both count as passed.
                if (string.IsNullOrEmpty(message))
                {
                    passed = true;
                    message = ResourceHelper.TranslateMessage("Success_Obrotro_Hotfixes_Are_Installed");
                }
            }
            else
            {
                // Versions past the checked 7.6 range need no hotfix, so the step passes.
                passed = true;
                message = ResourceHelper.TranslateMessage("Success_No_Need_Install_Obrotro_Hotfixes");
            }
            
            return passed;
        }
    }
}
