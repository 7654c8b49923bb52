/*
 * Checks whether the running tool is older than the version published at a remote URL, and
 * compares functional-level strings of the form L<major>_<minor>. Check downloads the remote text
 * and reads this assembly's file version. It then compares the two and reports the outcome through
 * Message, Result and IsFinished, which it sets on every path that returns normally. Callers read
 * those properties after Check returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net.Security;

namespace VDAAssistant.Backend.Utility
{
    public class VersionHelper : IVersion
    {
        private Version CurrentBinaryVersion;
        private Version LatestBinaryVersion;


        public void Check()
        {
            //get the latest version from remote server
            string versionStr = GetRemoteFile(Constant.VersionServerURL);
            // A response that is not a dotted version such as "2.1.0" (an error page, or one with
            // a trailing newline) counts as no answer.
            if (string.IsNullOrEmpty(versionStr) || !Version.TryParse(versionStr, out LatestBinaryVersion))
            {
                Message = "Cannot get newest version number from remote server.";
                // Result is false both here and when an update exists, so only Message tells the
                // two cases apart.
                Result = false;
                IsFinished = true;

                return;
            }
            // get currnet version
            GetCurrentVersion();

            FileLog.Instance.InfoFormat("Current binary verison is {0}. Latest binary version is {1}.", CurrentBinaryVersion.ToString(), LatestBinaryVersion.ToString());

            // compare the version
            if (CurrentBinaryVersion < LatestBinaryVersion)
            {
                // Reached only when the remote version is strictly greater. An equal or newer
                // local build takes the up-to-date branch.
                Message = "An updated version of this tool is available for download on the Obrotro website. Would you like to go there now?";
                Result = false;
                IsFinished = true;
            }
            else
            {
                Message = "This tool is already up to date.";
                Result = true;
                IsFinished = true;
            }
        }

        public string Message { get; set; }

        public bool Result { get; set; }

        public bool IsFinished { get; set; }


        private static string GetRemoteFile(string fileUrl)
        {
            try
            {
                //https://stackoverflow.com/questions/60859813/trust-failure-with-opc-net-library-on-net-framework-4-5-2-net-4-6/60964536#60964536
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The protocol setting just above is process-wide on ServicePointManager, so it
                // also applies to later web requests made anywhere in the process.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(fileUrl);
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using Stream s = response.GetResponseStream();
                int count = 0;
                StringBuilder sb = new StringBuilder();
                byte[] buf = new byte[1024];

                // Reads the body in 1024-byte chunks until Read returns 0. Each chunk is decoded
                // separately as ASCII, so any non-ASCII byte becomes '?'.
                do
                {
                    count = s.Read(buf, 0, buf.Length);
                    if (count != 0)
                    {
                        sb.Append(Encoding.ASCII.GetString(buf, 0, count));
                    }
                } while (count > 0);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any failure, such as a malformed URL or a network or HTTP error, is logged and
                // turned into null, which Check treats as no answer.
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                return null;
            }

        }


        private void GetCurrentVersion()
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // The Version constructor throws if the file version string is not in dotted numeric
            // form, and Check lets that exception propagate without setting its properties.
            CurrentBinaryVersion = new Version(versionInfo.FileVersion);
        }


        /// <summary>
        /// Returns true when the agent level is at least the catalog minimum. Both strings must
        /// start with L, in either case, and contain an underscore; otherwise the method logs and
        /// throws.
        /// </summary>
        public static bool CompareFunctionalLevel(string vdaFunctionalLevel, string catalogMinimumFunctionalLevel)
        {
            // 正则表达式匹配功能级别字符串，如“L7_20”
            Regex reg = new Regex(@"^L(?<first>.+)_(?<second>.+)", RegexOptions.IgnoreCase);
            Match match1 = reg.Match(vdaFunctionalLevel);
            Match match2 = reg.Match(catalogMinimumFunctionalLevel);

            if (!match1.Success || !match2.Success)
            {
                FileLog.Instance.Debug("Can not parse the funcitonal level string to version number.");
                throw new Exception("Can not parse the funcitonal level string to version number.");
            }

            // 将功能级别字符串转换为版本号类型后比较

            string ver1 = int.Parse(match1.Groups["first"].Value) + "." + int.Parse(match1.Groups["second"].Value);
            // int.Parse drops leading zeros, so "L7_20" becomes 7.20 and "L07_9" becomes 7.9.
            // Because the minor parts compare as numbers, 7.20 is at least 7.9 and the result is
            // true. The first group is greedy, so "L7_20_1" yields "7_20" and int.Parse throws a
            // FormatException.
            string ver2 = int.Parse(match2.Groups["first"].Value) + "." + int.Parse(match2.Groups["second"].Value);

            Version virtualDeliveryAgentFuncLevel = Version.Parse(ver1);
            Version machineCatalogFuncLevel = Version.Parse(ver2);

            return virtualDeliveryAgentFuncLevel >= machineCatalogFuncLevel;
        }
    }
}
