// Stand-in for the usage-data (analytics) client CommonLib.GAInsights.
using System;
using System.Collections.Generic;

namespace CommonLib
{
    public class GAInsights
    {
        public static GAInsights GetGAInsights(string trackingId, string appName, string appVersion, object proxy = null) { throw new NotImplementedException(); }

        public IDictionary<string, string> GetEventDictionary(string category, string action, string label = null, string value = null) { throw new NotImplementedException(); }
    }
}
