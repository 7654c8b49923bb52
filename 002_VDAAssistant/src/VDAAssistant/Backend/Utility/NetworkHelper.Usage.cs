using System;
using System.Collections.Generic;
using CommonLib;
using VDAAssistant.Backend.CEIP;
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.CommonInterface;

namespace VDAAssistant.Backend.Utility
{
    public static partial class NetworkHelper
    {
        /// <summary>
        /// Sends the usage data of a finished run: the start hit, one hit a step and a group, the
        /// UPM settings and the end hit. A failure is only logged.
        /// </summary>
        public static void UploadCEIPToGA(IList<ICheckStep> steps, CheckStatus result, IList<ICheckStep> upmSteps)
        {
            try
            {
                IList<IDictionary<string, string>> hits = new CEIPDataProvider(result).GetGAUploadList(steps, upmSteps);
                GAInsights.GetGAInsights(Constant.TrackID, Constant.AppName, CommandLineHandler.AppVersion).SendBatch(hits);
                FileLog.Instance.InfoFormat("{0} usage data hits sent.", hits.Count);
            }
            catch (Exception ex)
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
            }
        }
    }
}
