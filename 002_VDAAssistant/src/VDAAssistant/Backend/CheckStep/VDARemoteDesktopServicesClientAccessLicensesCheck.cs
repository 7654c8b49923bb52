/*
 * Checks the Remote Desktop Services licensing state through a QueryWMILicenseData object and maps
 * its status to Passed, Warning or Failed, with a matching message and reference link. The object
 * comes from a factory delegate: the internal constructor can supply a different instance, while
 * the public constructor creates a new one. The object is disposed when StartStep ends, including
 * after an exception.
 */
using System;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.RDS_CAL;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;
using static VDAAssistant.Backend.RDS_CAL.QueryWMILicenseData;

namespace VDAAssistant.Backend.CheckStep
{
    public class VDARemoteDesktopServicesClientAccessLicensesCheck : BaseCheck
    {
        /// <summary>
        /// Stores the factory rather than an instance, so each StartStep call gets and disposes its
        /// own object.
        /// </summary>
        internal VDARemoteDesktopServicesClientAccessLicensesCheck(Func<RDS_CAL.QueryWMILicenseData> factory)
        {
            Name = "VDA Remote Desktop Services Client Access Licenses";
            Description = "Check to make sure the VDA has access to Microsoft Window Remote Desktop Services Client Access Licenses";
            FlowType = CommonInterface.CheckType.SessionLaunch;
            CreateQueryWMILicenseData = factory;
        }
        public VDARemoteDesktopServicesClientAccessLicensesCheck() : this(() => new QueryWMILicenseData())
        {
        }

        Func<RDS_CAL.QueryWMILicenseData> CreateQueryWMILicenseData;

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);

            // The using block disposes the object after the try/catch below, whether the status
            // query succeeds or throws.
            using (var licenseData = CreateQueryWMILicenseData())
            {
                try
                {
                    var licensingStatus = licenseData.CheckRDSLicensingStatus();
                    FileLog.Instance.DebugFormat("CheckRDSLicensingStatus returned {0}", licensingStatus);
                    switch (licensingStatus)
                    {
                        case RDSLicenseStatus.Ok:
                            Result = CheckStatus.Passed;
                            Message = ResourceHelper.TranslateMessage("TS_License_Success");
                            // Link fields are cleared on passing outcomes so a link set earlier on
                            // this object is not shown with a pass.
                            RefLink = "";
                            RefLinkText = "";
                            break;

                        // These two warning statuses count as a pass only on a workstation product
                        // type; on any other type they fail like an error.
                        case RDSLicenseStatus.WarningRemoteDesktopForAdministration:
                        case RDSLicenseStatus.WarningPersonalTerminalServer:
                            FileLog.Instance.DebugFormat("WindowsType: {0}", licenseData.WindowsType);
                            if (licenseData.WindowsType == WindowsProductType.Workstation)
                            {
                                Result = CheckStatus.Passed;
                                Message = ResourceHelper.TranslateMessage("TS_License_Success");
                                RefLink = "";
                                RefLinkText = "";
                            }
                            else
                            {
                                Result = CheckStatus.Failed;
                                Message = ResourceHelper.TranslateMessage("TS_License_Error");
                                RefLink = ResourceHelper.TranslateMessage("RefLink_RDS_MicroSoft_Link");
                                RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_RDS_MicroSoft_Link");

                            }
                            break;

                        // Grace period is the only status that produces Warning.
                        case RDSLicenseStatus.WarningInGracePeriod:
                            Result = CheckStatus.Warning;
                            Message = ResourceHelper.TranslateMessage("TS_License_In_Grace_Period");
                            RefLink = ResourceHelper.TranslateMessage("RefLink_RDS_MicroSoft_Link");
                            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_RDS_MicroSoft_Link");
                            break;

                        // Every other status is treated as a failure.
                        default:
                            Result = CheckStatus.Failed;
                            Message = ResourceHelper.TranslateMessage("TS_License_Error");
                            RefLink = ResourceHelper.TranslateMessage("RefLink_RDS_MicroSoft_Link");
                            RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_RDS_MicroSoft_Link");
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception from the status query or the WindowsType read gives the same
                    // Failed result and link as an unknown status.
                    FileLog.Instance.ErrorFormat("Check failed: Exception: {0}", ex);
                    Result = CheckStatus.Failed;
                    Message = ResourceHelper.TranslateMessage("TS_License_Error");
                    RefLink = ResourceHelper.TranslateMessage("RefLink_RDS_MicroSoft_Link");
                    RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_RDS_MicroSoft_Link");
                }
            }

            // The logged text joins message and link text the way the UI sentence reads; on a pass
            // the link text is empty.
            FileLog.Instance.InfoFormat("[UI Message] {0}", Message + RefLinkText + ".");
            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }
    }
}
