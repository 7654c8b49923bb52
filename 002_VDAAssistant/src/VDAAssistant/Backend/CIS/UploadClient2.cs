/*
 * Uploads a log file to a remote feed service in 1 MiB chunks, and separately sends a summary of
 * the check results as its own record. The constructor picks the TLS version for the whole
 * process. Run drives UploadPackage, which gets an upload id, stores it in
 * Global.Variable.CISLogUploadID, and hands it to DoUpload and the per-chunk retry in
 * UploadOneChunk. UploadTuple then builds a CEIPDataPoint from global state and the check steps,
 * with that stored id in it, so calling it after UploadPackage links the two uploads. Progress for
 * a UI is published through FinishedBytes, TotalBytes, FinishedFlag and Message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.CIS
{    
    public class UploadClient2 : IDisposable, CommonInterface.IUploadClient
    {
        /// <summary>
        /// Chunk size in bytes, set to 1048576 by the constructor.
        /// </summary>
        private readonly int CHUNKSIZE;
        private readonly string siteBaseUrl;
        private readonly IUploadDataFormatter uploadDataFormatter;  

        // Alternative basic authentication algorithm.
        private readonly IUploadOperation2 uploadOperation2;

        /// <summary>
        /// Default wiring: HttpUploadOperation2 and the raw data formatter.
        /// </summary>
        public UploadClient2(string uploadSite) : this(uploadSite, new HttpUploadOperation2(), new RawUploadDataFormatter()) { }

        public UploadClient2(string uploadSite, IUploadOperation2 uploadOperation, IUploadDataFormatter uploadDataFormatter)
        {
            siteBaseUrl = string.Format(CultureInfo.InvariantCulture, "https://{0}/feeds/api", uploadSite);
            uploadOperation2 = uploadOperation;
            this.uploadDataFormatter = uploadDataFormatter;

            // The SetSecurityProtocol call that follows changes ServicePointManager for the whole
            // process each time a client is built.
            CHUNKSIZE = 1048576;

            //Used to set Transport Layer Security (TLS) protocol,  for client to determine if need to upgrade secure version at runtime
            SetSecurityProtocol();
        }

        #region Extra parameters

        public string UploadSite
        {
            get { return siteBaseUrl; }
        }

        private string IdentityToken
        {
            get;

            set;
        }

        private string UploadGrantToken
        {
            get;

            set;
        }

        private string UploadToken
        {
            get;

            set;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Which file will be uploaded.
        /// </summary>
        public string LogPath
        {
            get;
            set;
        }

        /// <summary>
        /// Message for UI display.
        /// </summary>
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Do upload.       
        /// 0 -- OK
        /// 1 -- Failed    
        /// </summary>
        public bool Run()
        {
            // Process-wide connection limit, set again on every Run.
            System.Net.ServicePointManager.DefaultConnectionLimit = 200;
            // 0 means running; it ends as 1 on success or -1 on failure.
            this.FinishedFlag = 0;
            if (this.UploadPackage(this.LogPath) == 0)
            {
                Message = string.Format("Log data ({0} of {1} bytes) successfully uploaded.", FinishedBytes, TotalBytes);
                this.FinishedFlag = 1;
                FileLog.Instance.Debug(Message);
                return true;
            }
            else
            {
                Message = string.Format("Log data ({0} of {1}) bytes unsuccessfully uploaded.", FinishedBytes, TotalBytes);
                this.FinishedFlag = -1;
                FileLog.Instance.Debug(Message);
                return false;
            }          
        }

        /// <summary>
        /// Whether finished or not.
        /// </summary>
        public int FinishedFlag
        {
            get; 
            set;
        }

        /// <summary>
        /// The byte size which has been uploaded.
        /// </summary>
        public long FinishedBytes
        {
            get; 
            set;
        }

        /// <summary>
        /// Total byte size which will be uploaded.
        /// </summary>
        public long TotalBytes
        {
            get;
            set;
        }

        public string GetProductKey()
        {
            return "YOUR_CIS_PRODUCT_KEY";
        }

        public string InitiateUpload(string filePath)
        {
            // The upload task parameters that need to be transferred.
            Dictionary<string, object> para = new Dictionary<string, object>();

            Dictionary<string, object> result = new Dictionary<string, object>();
            // A missing file throws here, and UploadPackage catches that and reports failure.
            long fileSize = new FileInfo(filePath).Length;
            // HttpUploadOperation2 returns an empty dictionary on any failure, so a missing "id"
            // covers network, TLS and parse errors alike.
            result = this.uploadOperation2.SendAndReceive(siteBaseUrl + "/bundle/?size=" + fileSize, GetProductKey(), para);

            if (result.ContainsKey("id"))
            {
                return (string)result["id"];
            }
            else
            {
                Console.WriteLine("Initiate failed");
                // The empty string is the failure value that UploadPackage checks.
                return "";
            }
        }

        public int DoUpload(string filePath, string uploadId)
        {
            long fileSize = new FileInfo(filePath).Length;
            TotalBytes = fileSize;
            long bytesSent = 0;
            // Example: a 2621440-byte file is sent as 1048576, 1048576 and 524288 bytes at offsets
            // 0, 1048576 and 2097152. A zero-byte file skips the loop and counts as success.
            while (bytesSent < fileSize)
            {
                // Set before each chunk, so it shows only bytes already confirmed; the assignment
                // after the loop brings it up to TotalBytes.
                FinishedBytes = bytesSent;
                long thisChunkSize = Math.Min(this.CHUNKSIZE, (fileSize - bytesSent));
                // One chunk that fails all three attempts aborts the whole file.
                if (this.UploadOneChunk(filePath, uploadId, bytesSent, thisChunkSize) == 0)
                {
                    bytesSent += thisChunkSize;
                }
                else
                {
                    //abort the entire upload.
                    return 1;
                }
            }

            FinishedBytes = TotalBytes;
            return 0;
        }

        private int UploadOneChunk(string filePath, string uploadId, long offset, long thisChunkSize)
        {
            long fileSize = new FileInfo(filePath).Length;

            StringBuilder address = new StringBuilder(this.siteBaseUrl);

            address.Append(string.Format("/upload_raw_chunk/?id={0}", uploadId));
            address.Append(string.Format("&offset={0}", offset));

            // retry 3 times if error occurs
            int retryCount;
            // retryCount ends at 3 only when all attempts failed, because a success breaks out
            // earlier; the test after the loop depends on this.
            for (retryCount = 0; retryCount < 3; retryCount++)
            {
                // Starts as failure, so a caught exception counts as a failed attempt.
                int ret = 1;

                try
                {
                    // WebException and IOException count as failed attempts. Any other exception,
                    // such as KeyNotFoundException from a reply without "status", passes up to
                    // UploadPackage's catch.
                    ret = this.uploadOperation2.SendData(address.ToString(), filePath, offset, thisChunkSize, GetProductKey());
                }
                catch (System.Net.WebException)
                {
                    // nothing to do.
                }
                catch (IOException e)
                {
                    Console.WriteLine(e.Message);
                }

                if (ret == 0)
                {
                    break;
                }
                else if (retryCount < 2)
                {
                    Console.WriteLine("failed to send chunk at offset {0}, retry again.", offset);
                }
                else
                {
                    Console.WriteLine("failed to send chunk at offset {0}, abort upload", offset);
                }
            }

            if (retryCount == 3)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public int UploadPackage(string filePath)
        {
            try
            {
                int ret = 0;
                // Kept in shared global state rather than a local because GetUploadObject later
                // reads it as LogUUID. It becomes empty when initiation fails. If InitiateUpload
                // throws, the assignment does not happen and the previous value stays.
                Global.Variable.CISLogUploadID = InitiateUpload(filePath);
                if (!string.IsNullOrEmpty(Global.Variable.CISLogUploadID))
                {
                    ret = DoUpload(filePath, Global.Variable.CISLogUploadID);
                }
                else
                {
                    ret = 1;
                }

                return ret;
            }
            catch (Exception e)
            {
                // Any exception, including a missing file, ends as failure code 1 after being
                // written to the console.
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        public bool UploadTuple(IList<ICheckStep> checkStepList)
        {
            try
            {
                // The answer of the upload service.
                Dictionary<string, object> response = new Dictionary<string, object>();

                // Posts the data point as JSON to the tuple endpoint; a reply carrying "id" is
                // stored globally as the data point's upload id.
                response = this.uploadOperation2.SendAndReceive(siteBaseUrl + "/tuple/", GetProductKey(), this.GetUploadObject(checkStepList));

                if (response.ContainsKey("id"))
                {
                    Global.Variable.CISDataPointUploadID = (string)response["id"];
                    return true;
                }
            }
            catch (Exception e)
            {
                FileLog.Instance.InfoFormat("Exception happens when uploading CEIP data to CIS: {0}", e.Message);                
            }

            // Reached both after an exception and after a reply without "id".
            return false;
        }

        public CEIPDataPoint GetUploadObject(IList<ICheckStep> checkStepList)
        {            
            //Save collected data into CEIP datapoint instance to upload
            CEIPDataPoint cEIPDataPoint = new CEIPDataPoint();
            try
            {
                // Every field comes from global state set elsewhere; if one read throws, the catch
                // returns the object filled up to that point.
                cEIPDataPoint.CHAVerson = CommandLineHandler.AppVersion;
                cEIPDataPoint.VDAVersion = Global.Variable.VDAVersion;
                cEIPDataPoint.VDAOSVersion = Global.Variable.Os.VersionString;
                // Example: PlatformNum 64 gives "X64".
                cEIPDataPoint.Platform = "X" + Global.Variable.PlatformNum;
                // Empty unless UploadPackage ran first and received an id.
                cEIPDataPoint.LogUUID = Global.Variable.CISLogUploadID;
                cEIPDataPoint.CheckBeginningTime = Global.Variable.CheckBeginningTime.ToString();
                cEIPDataPoint.CheckRunningTime = Global.Variable.CheckRunningTime.ToString();

                // Add checking result to CEIP data
                if (checkStepList != null)
                {
                    foreach (ICheckStep s in checkStepList)
                    {
                        // Each step is recorded by its translated type name, its message id from
                        // MessageUUIDHelper and the string form of its result.
                        cEIPDataPoint.AddCheckStep(
                            ResourceHelper.TranslateMessage(s.GetType().Name),
                            MessageUUIDHelper.GetMessageUUID(s),
                            s.Result.ToString());
                    }
                }

                return cEIPDataPoint;
            }
            catch (Exception e)
            {
                FileLog.Instance.InfoFormat("GetUploadObject function fails with exception:{0}", e.Message);
                return cEIPDataPoint;
            }
        }

        public void SetSecurityProtocol()
        {
            // Tries TLS 1.2 first; assigning a protocol the runtime does not support throws, which
            // moves on to TLS 1.1. tmpProtocolValue stays Tls12 on success, so the second block
            // runs only after the first assignment failed.
            SecurityProtocolType tmpProtocolValue = SecurityProtocolType.Tls12;
            //Detect Tls 1.2 is supported by .Net Framework version or not.
            try
            {
                ServicePointManager.SecurityProtocol = tmpProtocolValue;
                FileLog.Instance.Info("SecurityProtocol is set to be Tls1.2 successfully.");
            }
            catch
            {
                tmpProtocolValue = SecurityProtocolType.Tls11;
            }

            //Detect Tls 1.1 is supported by .Net Framework version or not.
            if (tmpProtocolValue == SecurityProtocolType.Tls11)
            {
                try
                {
                    // If this assignment also throws, the setting keeps its earlier value, only
                    // errors are logged, and construction goes on.
                    ServicePointManager.SecurityProtocol = tmpProtocolValue;
                    FileLog.Instance.Info("SecurityProtocol is set to be Tls1.1 successfully.");
                }
                catch
                {
                    FileLog.Instance.Warn("SecurityProtocol cannot be set to Tls1.2 and Tls1.1 and CIS Server side does not support lower version.");
                    FileLog.Instance.Error("Failed to set TLS SecurityProtocol to TLS 1.1/1.2. TLS is either disabled in registry or not supported by Operating System.");
                }
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
        }

        internal class UploadTaskParameter
        {
            /// <summary>
            /// Gets or sets the upload grant token.
            /// </summary>
            public string UploadToken
            {
                get;

                set;
            }

            /// <summary>
            /// Gets or sets the ID of the upload task.
            /// </summary>
            public string UploadId
            {
                get;

                set;
            }
        }
    }
}
