/*
 * Sends a single heartbeat event through GAInsights. It recreates the shared file log, builds an
 * event dictionary from category and action strings, adds one extra field and sends it, and logs
 * either success or the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Global;
using CommonLib;
using VDAAssistant.Backend.CommandLine;

namespace VDAAssistant.Backend.Utility
{
    public class CEIPHeartBeatHelper
    {
        public static void SendHeartBeat()
        {
            try
            {
                // Replaces any existing shared log instance; both the success and the failure
                // messages below are written through it.
                FileLog.Instance = FileLog.CreateLog();
                GAInsights gAInsights = GAInsights.GetGAInsights("YOUR_GA_TRACKING_ID", "ExampleHealthAssistant", CommandLineHandler.AppVersion, null);
                System.Collections.Generic.IDictionary<string, string> dictionary = gAInsights.GetEventDictionary("CHA", "HeartBeat", null, null);
                dictionary.Add("cm5", "1");//evnent is heartbeat
                gAInsights.SendDataPoint(dictionary, 3);
                FileLog.Instance.Info("Heartbeat for CEIP successfully.");
            }
            catch (Exception ex)
            {
                FileLog.Instance.InfoFormat("Heartbeat for CEIP fails with exception:{0}", ex.Message);
            }
        }
    }
}
