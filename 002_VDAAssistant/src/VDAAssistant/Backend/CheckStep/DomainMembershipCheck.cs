/*
 * Checks that the VDA machine is joined to a domain and that the domain recognizes it, and offers
 * a repair. StartStep runs two sub-checks, local host DNS via NetworkHelper and membership via
 * CheckMachineAndDomainMembership. It records each as its own passed or failed sub-result, then
 * derives one overall Result, Message and reference link. Membership is tested in order: the WMI
 * domain role, then reachability of the computer's domain, then resolving the machine account to a
 * SID; the first failure returns with its message. FixIt runs a secure-channel repair through
 * PowerShell on localhost and flushes the DNS cache.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Management;
using System.Management.Automation;
using System.Linq;
using System.Security.Principal;
using VDAAssistant.Backend.Exceptions;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Settings;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.CheckStep
{   
    public class DomainMembershipCheck : BaseCheck
    {
        private static readonly string CHECK_STEP_DOMAIN_DNS = ResourceHelper.TranslateMessage("CHECK_STEP_DOMAIN_DNS");
        private static readonly string CHECK_STEP_DOMAIN_MEMBERSHIP = ResourceHelper.TranslateMessage("CHECK_STEP_DOMAIN_MEMBERSHIP");
        /// <summary>
        /// This text is compared only to decide which log line to write when the membership check
        /// raises an ArgumentException; the user message is the same either way.
        /// </summary>
        private const string TRUST_FAILURE = "The trust relationship between this workstation and the primary domain failed.";

        public DomainMembershipCheck()
        {
            Name = "VDA Machine Domain Membership";
            Description = "Verify VDA machine is correctly registered in domain";
            FlowType = CheckType.VDARegistration;
        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            string lastMsg;

            // Both sub-checks always run, even when the DNS one fails, so the user sees both
            // sub-results.
            bool localhostDnsOk = NetworkHelper.CheckLocalHostDns(out string dnsMsg);
            if (localhostDnsOk)
            {
                AddCheckStepResultPassed(CHECK_STEP_DOMAIN_DNS);
            }
            else
            {
                AddCheckStepResultFailed(CHECK_STEP_DOMAIN_DNS, dnsMsg);
            }

            bool checkDomainResult = CheckMachineAndDomainMembership(out lastMsg);
            if (checkDomainResult)
            {
                AddCheckStepResultPassed(CHECK_STEP_DOMAIN_MEMBERSHIP);
            }
            else
            {
                AddCheckStepResultFailed(CHECK_STEP_DOMAIN_MEMBERSHIP, lastMsg);
            }

            // The step message is the membership check's, or the DNS check's when only that
            // failed.
            if (localhostDnsOk && checkDomainResult)
            {
                Result = CheckStatus.Passed;
                // On success, lastMsg is the translated membership success text naming the domain.
                Message = lastMsg;
            }
            else
            {
                Result = CheckStatus.Failed;

                Message = checkDomainResult ? dnsMsg : lastMsg;

                // The exact translated text of the contact-controller failure selects a different
                // reference link. Every other failure, including a DNS-only failure, gets the
                // general one.
                if (Message == ResourceHelper.TranslateMessage("B_Fail_Contact_DC"))
                {
                    Message += " For more information, see ";
                    RefLink = ResourceHelper.TranslateMessage("RefLink_CTX235416");
                    RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX235416");
                }
                else
                {
                    Message += " For more information, see ";
                    RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227387");
                    RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227387");
                }
            }

            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        private bool CheckMachineAndDomainMembership(out string message)
        {
            message = string.Empty;

            FileLog.Instance.Info("VDA Machine:");
            string netBiosName = Environment.MachineName;


            FileLog.Instance.DebugFormat("NetBIOS Name = {0}", netBiosName);
            FileLog.Instance.InfoFormat("OS Version = {0}", Variable.Os.VersionString);
            FileLog.Instance.InfoFormat("Platform = X{0} Platform", Variable.PlatformNum);

            using ManagementObjectSearcher moSearch = new ManagementObjectSearcher(new SelectQuery("Win32_ComputerSystem"));
            using ManagementObjectCollection computers = moSearch.Get();
            using ManagementObject moComputer = computers.Cast<ManagementObject>().FirstOrDefault();

            ushort domainRole = (ushort)moComputer["DomainRole"];
            string domain = (string)moComputer["Domain"];

            // DomainRole is unsigned, so this is true only for 0, a standalone workstation, where
            // Domain holds the workgroup name. A standalone server (2) continues to the domain
            // checks.
            if (domainRole <= 0)
            {
                //workgroup
                FileLog.Instance.InfoFormat("Workgroup = {0}", domain);
                FileLog.Instance.InfoFormat("Role = {0}", DomainRole(domainRole));

                message = ResourceHelper.TranslateMessage("B_Fail_Domain_MemberShip", domain);
                return false;
            }
            FileLog.Instance.DebugFormat("Computer Domain: {0}", domain);
            FileLog.Instance.DebugFormat("Role = {0}", DomainRole(domainRole));
            try
            {
                // The return value is not used; the call serves as a probe, and any exception it
                // throws is reported as failure to contact the domain controller.
                Domain.GetComputerDomain();
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                message = ResourceHelper.TranslateMessage("B_Fail_Contact_DC");
                return false;
            }

            try
            {
                // Builds the machine account name as DOMAIN\NAME$, the form Windows uses for
                // computer accounts. For example, a machine VDA01 in CORP gives CORP\VDA01$.
                NTAccount ntAccount = new NTAccount($"{domain}\\{netBiosName}$");
                try
                {
                    // The inner catch takes every exception from the SID lookup, so the outer
                    // catches deal with exceptions raised before it, such as from the NTAccount
                    // constructor.
                    SecurityIdentifier sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                    FileLog.Instance.DebugFormat("Membership is Verified, SID:{0}", sid);
                }
                catch (Exception ex)
                {
                    FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                    message = ResourceHelper.TranslateMessage("B_Fail_Retrieve_SID", domain);
                    return false;
                }

                message = ResourceHelper.TranslateMessage("B_Success_Machine_Domain_Membership", domain);
                FileLog.Instance.Debug(message);
                return true;
            }
            catch (ArgumentException ex)
            {
                // The message is trimmed before comparison, so trailing whitespace or line breaks
                // do not prevent the match.
                if (ex.Message.Trim() == TRUST_FAILURE)
                    FileLog.Instance.Error("Membership = <Local machine not correctly registered in domain>");
                else
                    FileLog.Instance.ErrorFormat("Membership = Verification error, {0} <{1}>", ex.GetType(), ex.Message);

                message = ResourceHelper.TranslateMessage("B_Fail_Domain_MemberShip", domain);
                return false;
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                message = ResourceHelper.TranslateMessage("B_Fail_Domain_MemberShip", domain);
                return false;
            }
        }

        private string DomainRole(ushort domainRole)
        {
            // Maps the Win32_ComputerSystem DomainRole code to a label for the log; for example, 3
            // gives "Member Server". Codes outside 0 to 5 give "Unknown(n)".
            switch (domainRole)
            {
                case 0:
                    return "Standalone Workstation";
                case 1:
                    return "Member Workstation";
                case 2:
                    return "Standalone Server";
                case 3:
                    return "Member Server";
                case 4:
                    return "Backup Domain Controller";
                case 5:
                    return "Primary Domain Controller";
                default:
                    return $"Unknown({domainRole})";
            }
        }



        public override AutoFixResult FixIt()
        {
            AutoFixResult result = new AutoFixResult();
            FileLog.Instance.InfoFormat("Trying to fix problem [" + Name + "] with following commands");
            // This text is both shown to the user and passed as the script to
            // InvokeRemotePowerShell, so editing it changes what runs. ipconfig /flushdns is then
            // also launched as a separate process.
            result.CommandForOutput = " Test-ComputerSecureChannel -Repair " + Environment.NewLine + " ipconfig /flushdns " + Environment.NewLine;
            FileLog.Instance.Info(result.CommandForOutput);
            string psOutput = "";
            try
            {
                psOutput = SystemInfoHelper.InvokeRemotePowerShell("localhost", result.CommandForOutput);
                // psOutput already holds the PowerShell output and is passed by ref, so
                // ResultMessage is whatever it contains after ipconfig returns.
                ShellHelper.CreateProcess("ipconfig", "/flushdns", ref psOutput, true);

                result.Status = FixStatus.Success;
                result.ResultMessage = psOutput;
            }
catch(Exception ex)
{
                result.Status = FixStatus.Failed;
                result.ResultMessage = ex.Message;
                FileLog.Instance.Error(ex.Message);
}
                
            FileLog.Instance.InfoFormat(result.ResultMessage);
            return result;
        }
    }
}
