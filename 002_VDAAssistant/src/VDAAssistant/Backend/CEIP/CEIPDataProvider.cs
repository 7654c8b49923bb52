/*
 * Builds the list of event dictionaries that report one health-check run. The constructor first
 * gathers machine and run facts from the global Variable state, hashing the host name and the
 * first controller address, and then obtains the ga helper. GetGAUploadList emits events in a
 * fixed order: a start event carrying those facts, one event per check step, then UPM step and UPM
 * setting events, then one event per check group, and an end event. Group results are derived
 * while the steps are walked, so group events come only after every step has been seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VDAAssistant.CommonInterface;
using System.Net;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Global;
using CommonLib;
using System.Security.Cryptography;

namespace VDAAssistant.Backend.CEIP
{
    public class CEIPDataProvider
    {
        #region custom dimension name
        public const string Dim_Name_CheckStepName = "cd1";
        public const string Dim_Name_CheckStepMessage = "cd2";
        public const string Dim_Name_CheckStepResult = "cd3";

        public const string Dim_Name_VDAIdentity = "cd4";
        public const string Dim_Name_VDAVersion = "cd5";
        public const string Dim_Name_VDAOSVersion = "cd6";
        public const string Dim_Name_Platform = "cd7";
        public const string Dim_Name_StartTime = "cd8";
        public const string Dim_Name_RunLocation = "cd9";
        public const string Dim_Name_DDCIdentity = "cd10";
        public const string Dim_Name_ProvisioningType = "cd11";
        public const string Dim_Name_CheckResult = "cd12";
        public const string Dim_Name_BrokerAgentVersion = "cd13";
        public const string Dim_Name_CheckGroupResult = "cd14";
        public const string Dim_Name_CheckGroupName = "cd15";
        public const string Dim_Name_UpmVersion = "cd16";
        public const string Dim_Name_UpmConfigName = "cd17";
        public const string Dim_Name_UpmConfigValue = "cd18";

        public const string Dim_Name_CheckDuration = "cm1";
        public const string Dim_Name_CheckStepCount = "cm2";
        public const string Dim_Name_CheckCount = "cm3";
        public const string Dim_Name_CheckGroupCount = "cm4";
        public const string Dim_Name_CheckOpenCount = "cm5";
        public const string Dim_Name_EventAction = "ea";
        public const string Dim_Name_EventCatalog = "ec";
        public const string Dim_Name_HitType = "t";
        #endregion

        /// <summary>
        /// Set last in the constructor; every event dictionary here comes from its
        /// GetEventDictionary with category "CHA".
        /// </summary>
        GAInsights ga;

        public string VDAIdentity { get; set; }

        public string VDAVersion { get; set; }

        public string VDAOSVersion { get; set; }

        public string Platform { get; set; }

        public string StartTime { get; set; }

        public string DDCIdentity { get; set; }

        public string ProvisioningType { get; set; }

        public string CheckResult { get; set; }

        public string BrokerAgentVersion { get; set; }

        public int CheckDuration { get; set; }

        public string UpmVersion { get; set; }

        /// <summary>
        /// CollectCEIPData indexes Variable.DDCAddresses[0], so that array must exist and hold an
        /// entry, or construction throws before ga is set.
        /// </summary>
        public CEIPDataProvider(CheckStatus checkResult)
        {
            CollectCEIPData();
            CheckResult = checkResult.ToString();
            ga = GAInsights.GetGAInsights("UA-XXXXXXXX-XX", "ObrotroHealthAssistant", CommandLineHandler.AppVersion);
        }

        /// <summary>
        /// 生成需要发送给GA 的数据库字典
        /// </summary>
        /// <returns></returns>
        public IList<IDictionary<string, string>> GetGAUploadList(IList<ICheckStep> checkStepList, IList<ICheckStep> UpmConfigCheckList)
        {
            IList<IDictionary<string, string>> resultList = new List<IDictionary<string, string>>();

            //开始
            IDictionary<string, string> startData = ga.GetEventDictionary("CHA", "StartCheck");
            startData.Add(Dim_Name_VDAIdentity, VDAIdentity);
            startData.Add(Dim_Name_VDAVersion, VDAVersion);
            startData.Add(Dim_Name_VDAOSVersion, VDAOSVersion);
            startData.Add(Dim_Name_Platform, Platform);
            startData.Add(Dim_Name_StartTime, StartTime);
            startData.Add(Dim_Name_RunLocation, RunLocation);
            startData.Add(Dim_Name_DDCIdentity, DDCIdentity);
            startData.Add(Dim_Name_ProvisioningType, ProvisioningType);
            startData.Add(Dim_Name_CheckResult, CheckResult);
            startData.Add(Dim_Name_BrokerAgentVersion, BrokerAgentVersion);
            // Metrics go out as decimal text; each count field is "1", one per event.
            startData.Add(Dim_Name_CheckDuration, CheckDuration.ToString());
            startData.Add(Dim_Name_CheckCount, "1");
            startData.Add("sc", "start");

            // The UPM version is added only when UPM checks are enabled and the UPM config has
            // been loaded.
            if (Global.Variable.UPMCheckEnabled && Global.Variable.UpmConfigDict != null)
            {
                startData.Add(Dim_Name_UpmVersion, UpmVersion);
            }

            resultList.Add(startData);

            //检查结果
            if (checkStepList != null)
            {
                // A null step list skips every step, UPM and group event, leaving only start and
                // end.
                resultList = resultList.Concat(GetCheckStepAndGroupResult(checkStepList, UpmConfigCheckList)).ToList<IDictionary<string, string>>();
            }

            // The end event is always appended last, after any step and group events.
            IDictionary<string, string> endData = ga.GetEventDictionary("CHA", "EndCheck");
            endData.Add("sc", "end");
            resultList.Add(endData);

            return resultList;
        }

        private IList<IDictionary<string, string>> GetCheckStepAndGroupResult(IList<ICheckStep> checkStepList, IList<ICheckStep> UpmConfigCheckList)
        {
            IList<IDictionary<string, string>> resultList = new List<IDictionary<string, string>>();
            // Every group starts as "Success"; PVS and UPM groups exist only when those checks are
            // enabled.
            Dictionary<string, string> checkGroupResult = new Dictionary<string, string>();
            checkGroupResult.Add(CheckType.VDARegistration.ToString(), "Success");
            checkGroupResult.Add(CheckType.SessionLaunch.ToString(), "Success");
            checkGroupResult.Add(CheckType.TimezoneRedirection.ToString(), "Success");
            if (Variable.PVSCheckEnabled)
            {
                checkGroupResult.Add(CheckType.PVSLicenseStatus.ToString(), "Success");
            }
            if (Variable.UPMCheckEnabled)
            {
                checkGroupResult.Add(CheckType.UpmConfig.ToString(), "Success");
            }

            foreach (ICheckStep checkstep in checkStepList)
            {
                // PVSVDIAgentCheck steps neither affect a group nor produce an event.
                if (checkstep.FlowType != CheckType.PVSVDIAgentCheck)
                {
                    // "Error" sticks once set, while "Warning" and "Skipped" overwrite each other,
                    // so the last one wins. For example, Warning then Skipped gives "Skipped", and
                    // Failed then Warning gives "Error". A Failed step with an unseeded group adds
                    // that key; a Warning or Skipped step reads the key first, so its group must
                    // already exist.
                    if (checkstep.Result == CheckStatus.Failed)
                    {
                        checkGroupResult[checkstep.FlowType.ToString()] = "Error";
                    }
                    if (checkstep.Result == CheckStatus.Warning)
                    {
                        if (!checkGroupResult[checkstep.FlowType.ToString()].Equals("Error"))
                        {
                            checkGroupResult[checkstep.FlowType.ToString()] = "Warning";
                        }
                    }
                    if (checkstep.Result == CheckStatus.Skipped)
                    {
                        if (!checkGroupResult[checkstep.FlowType.ToString()].Equals("Error"))
                        {
                            checkGroupResult[checkstep.FlowType.ToString()] = "Skipped";
                        }
                    }
                    IDictionary<string, string> checkDic = ga.GetEventDictionary("CHA", "RunCheck");
                    checkDic.Add(Dim_Name_CheckStepName, checkstep.Name);
                    // Sends the id from MessageUUIDHelper, while UPM steps send their Message
                    // text.
                    checkDic.Add(Dim_Name_CheckStepMessage, MessageUUIDHelper.GetMessageUUID(checkstep));
                    checkDic.Add(Dim_Name_CheckStepResult, checkstep.Result.ToString());

                    checkDic.Add(Dim_Name_CheckStepCount, "1");
                    resultList.Add(checkDic);
                }
            }

            // Runs before the group events are built, so the UpmConfig result is final when it is
            // emitted.
            if (Variable.UPMCheckEnabled)
            {
                _handleUPM(UpmConfigCheckList, resultList, checkGroupResult);
            }

            foreach (KeyValuePair<string, string> cg in checkGroupResult)
            {
                IDictionary<string, string> groupDic = ga.GetEventDictionary("CHA", "RunCheck");
                groupDic.Add(Dim_Name_CheckGroupName, cg.Key);
                groupDic.Add(Dim_Name_CheckGroupResult, cg.Value);
                groupDic.Add(Dim_Name_CheckGroupCount, "1");
                resultList.Add(groupDic);
            }

            return resultList;
        }

        private void _handleUPM(IList<ICheckStep> UpmConfigCheckList, IList<IDictionary<string, string>> resultList, Dictionary<string, string> checkGroupResult)
        {
            // The list must be non-null; an empty list marks the UPM group "Skipped". The
            // UpmConfig key exists because this runs only when UPM checks are enabled.
            if (UpmConfigCheckList.Count == 0)
            {
                checkGroupResult[CheckType.UpmConfig.ToString()] = "Skipped";
            }
            // Add the checksteps
            foreach (ICheckStep checkstep in UpmConfigCheckList)
            {
                // Unlike the main loop, Skipped UPM steps leave the group result unchanged, and
                // Warning never replaces Error.
                if (checkstep.Result == CheckStatus.Failed)
                {
                    checkGroupResult[CheckType.UpmConfig.ToString()] = "Error";
                }
                if (checkstep.Result == CheckStatus.Warning)
                {
                    if (!checkGroupResult[CheckType.UpmConfig.ToString()].Equals("Error"))
                    {
                        checkGroupResult[CheckType.UpmConfig.ToString()] = "Warning";
                    }
                }
                IDictionary<string, string> checkDic = ga.GetEventDictionary("CHA", "RunCheck");
                checkDic.Add(Dim_Name_CheckStepName, checkstep.Name);
                checkDic.Add(Dim_Name_CheckStepMessage, checkstep.Message);
                checkDic.Add(Dim_Name_CheckStepResult, checkstep.Result.ToString());
                checkDic.Add(Dim_Name_CheckStepCount, "1");
                resultList.Add(checkDic);
            }

            //Add the Upm settings detail list 
            if (Variable.UpmConfigDict != null)
            {
                // Setting events carry only a name and a value, with no count field.
                foreach (KeyValuePair<string, string> config in Variable.UpmConfigDict)
                {
                    IDictionary<string, string> configDic = ga.GetEventDictionary("CHA", "RunCheck");
                    configDic.Add(Dim_Name_UpmConfigName, config.Key);
                    configDic.Add(Dim_Name_UpmConfigValue, config.Value);
                    resultList.Add(configDic);
                }
            }
        }

        private void CollectCEIPData()
        {
            // Only a hash of the resolved local host name is sent; Dns.GetHostEntry throws if
            // resolution fails.
            VDAIdentity = sha256_hash(Dns.GetHostEntry("LocalHost").HostName);
            VDAVersion = Variable.VDAVersion;
            VDAOSVersion = Variable.Os.VersionString;
            // PlatformNum 64 gives "X64".
            Platform = string.Format("X{0}", Variable.PlatformNum);
            StartTime = Variable.CheckBeginningTime.ToString();
            DDCIdentity = sha256_hash(Variable.DDCAddresses[0]);
            ProvisioningType = SystemInfoHelper.GetVDAProvisioningType();
            BrokerAgentVersion = Variable.BrokerAgentVersion;
            CheckDuration = Variable.CheckRunningTime;
            UpmVersion = Variable.UpmVersion;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per byte of the SHA-256 digest of the UTF-8
        /// text, so byte 0x0A becomes "0a"; null or empty input gives "".
        /// </summary>
        private string sha256_hash(string value)
        {
            if(String.IsNullOrEmpty(value))
            {
                return "";
            }

            using (SHA256 hash = SHA256Managed.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (Byte b in hash.ComputeHash(Encoding.UTF8.GetBytes(value)))
                    sb.Append(b.ToString("x2"));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Static, so one value is shared by all instances; it defaults to "local" and is reported
        /// in the start event.
        /// </summary>
        public static string RunLocation { get; set; } = "local";
    }
}
