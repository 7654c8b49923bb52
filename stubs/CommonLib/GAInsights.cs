// Stand-in for the usage-data (analytics) client CommonLib.GAInsights. It never touches the
// network: each hit it is given is appended, as one line of URL-encoded fields, to the file that
// the setting VDA_USAGE_DATA_FILE (an environment variable) names, else
// ObrotroHealthAssistant/usage-data.log in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace CommonLib
{
    public class GAInsights
    {
        private readonly string trackingId;
        private readonly string appName;
        private readonly string appVersion;
        private readonly string clientId = Guid.NewGuid().ToString();

        private GAInsights(string trackingId, string appName, string appVersion)
        {
            this.trackingId = trackingId;
            this.appName = appName;
            this.appVersion = appVersion;
        }

        public static GAInsights GetGAInsights(string trackingId, string appName, string appVersion, object proxy = null)
        {
            return new GAInsights(trackingId, appName, appVersion);
        }

        /// <summary>The fields of one event hit; the caller adds its own dimensions.</summary>
        public IDictionary<string, string> GetEventDictionary(string category, string action, string label = null, string value = null)
        {
            IDictionary<string, string> hit = new Dictionary<string, string>
            {
                { "v", "1" }, { "tid", trackingId }, { "cid", clientId }, { "t", "event" },
                { "ec", category }, { "ea", action }, { "an", appName }, { "av", appVersion }
            };
            if (label != null) hit.Add("el", label);
            if (value != null) hit.Add("ev", value);
            return hit;
        }

        /// <summary>Sends the hits: appends each to the usage-data file.</summary>
        public void SendBatch(IEnumerable<IDictionary<string, string>> hits)
        {
            string file = Environment.GetEnvironmentVariable("VDA_USAGE_DATA_FILE");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetTempPath(), "ObrotroHealthAssistant", "usage-data.log");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.AppendAllLines(file, hits.Select(hit => string.Join("&", hit.Select(f => f.Key + "=" + WebUtility.UrlEncode(f.Value ?? "")))));
        }
    }
}
