/*
 * Uploads one log file to a remote feed service in fixed-size pieces and reports progress for a
 * UI. Run calls UploadPackage, which first asks the service for an upload id sized to the file
 * through InitiateUpload. DoUpload then walks the file chunk by chunk, and UploadOneChunk retries
 * each chunk up to three times. All network work goes through the injected
 * HttpAnonymousUploadOperation, and every request carries the string from GetProductKey.
 * FinishedBytes, TotalBytes, FinishedFlag and Message are the shared state a caller can poll while
 * Run is working.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.CIS
{
    public class AnonymousUploadClient : IDisposable, CommonInterface.IUploadClient
    {
        /// <summary>
        /// Chunk size in bytes, fixed at 1048576 (1 MiB) by the constructor; DoUpload never sends
        /// more than this in one request.
        /// </summary>
        private readonly int CHUNKSIZE;
        /// <summary>
        /// Supplied by the caller; this class does nothing with it except close it in Dispose, so
        /// disposing the client ends the handle's lifetime too.
        /// </summary>
        private readonly EventWaitHandle finishEvent;
        private readonly string siteBaseUrl;
        private readonly IUploadDataFormatter uploadDataFormatter;

        // Anonymous Http query.
        private readonly HttpAnonymousUploadOperation uploadOperation;

        /// <summary>
        /// Default wiring: the real HTTP operation and the raw data formatter.
        /// </summary>
        public AnonymousUploadClient(string uploadSite, EventWaitHandle finishEvent) : this(uploadSite, new HttpAnonymousUploadOperation(), new RawUploadDataFormatter(), finishEvent) { }

        public AnonymousUploadClient(string uploadSite, HttpAnonymousUploadOperation uploadOperation, IUploadDataFormatter uploadDataFormatter, EventWaitHandle finishEvent)
        {
            siteBaseUrl = string.Format(CultureInfo.InvariantCulture, "https://{0}/feeds/api", uploadSite);
            this.uploadOperation = uploadOperation;
            this.uploadDataFormatter = uploadDataFormatter;
            this.finishEvent = finishEvent;

            CHUNKSIZE = 1048576;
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
        /// Message for UI display.
        /// </summary>
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Which file will be uploaded.
        /// </summary>
        public string LogPath
        {
            get;
            set;
        }

        /// <summary>
        /// Indicate all file is uploaded or not.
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

        /// <summary>
        /// Call it when want to upload
        /// 0 -- OK
        /// 1 -- Failed
        /// </summary>
        public bool Run()
        {
            // This is a process-wide setting of the .NET HTTP stack, applied before any request is
            // opened, so it also holds for later requests elsewhere in the process.
            System.Net.ServicePointManager.DefaultConnectionLimit = 200;
            // FinishedFlag is 0 while the upload runs and ends as 1 on success or -1 on failure,
            // so a poller can tell running from done.
            FinishedFlag = 0;
            if (UploadPackage(this.LogPath) == 0)
            {
                Message = string.Format("Upload log success!Totally send ({0}/{1}).", FinishedBytes, TotalBytes);
                FinishedFlag = 1;
                return true;
            }
            else
            {
                Message = string.Format("Upload log failure!Totally send ({0}/{1}).", FinishedBytes, TotalBytes);
                FinishedFlag = -1;
                return false;
            }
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
            // FileInfo.Length throws when the file is missing; nothing in this class catches that,
            // so the exception leaves Run.
            long fileSize = new FileInfo(filePath).Length;
            // The empty parameter dictionary is sent as an empty JSON object, and the file size
            // travels only in the query string. SendAndReceive returns an empty dictionary when
            // the request fails, which leads to the else branch.
            result = uploadOperation.SendAndReceive(siteBaseUrl + "/bundle/?size=" + fileSize, para, GetProductKey());

            if (result.ContainsKey("id"))
            {
                return (string)result["id"];
            }
            else
            {
                FileLog.Instance.Info("Initiate failed");
                // UploadPackage tests for this empty string to skip the chunk phase.
                return "";
            }
        }

        public int DoUpload(string filePath, string uploadId)
        {
            long fileSize = new FileInfo(filePath).Length;
            TotalBytes = fileSize;
            FileLog.Instance.Info("backend update TotalBytes:" + TotalBytes);
            long bytesSent = 0;
            // Example: a 2621440-byte file goes out as chunks of 1048576, 1048576 and 524288 bytes
            // at offsets 0, 1048576 and 2097152. An empty file skips the loop and reports success
            // with 0 of 0 bytes.
            while (bytesSent < fileSize)
            {
                // Updated before each chunk is sent, so it shows only bytes already confirmed
                // until the assignment after the loop sets it to TotalBytes.
                FinishedBytes = bytesSent;
                FileLog.Instance.Info("backend update FinishedBytes:" + FinishedBytes);

                long thisChunkSize = Math.Min(CHUNKSIZE, (fileSize - bytesSent));
                // A chunk that fails all its attempts ends the whole upload at once, and
                // FinishedBytes is left at the offset of that chunk.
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
            // retryCount reaches 3 only when every attempt failed, because a success breaks out
            // with a smaller value; the check after the loop relies on this.
            for (retryCount = 0; retryCount < 3; retryCount++)
            {
                // Reset to failure on each attempt, so a caught WebException or IOException counts
                // as a failed try; exceptions of any other type leave the method.
                int ret = 1;

                try
                {
                    // The URL carries the upload id and the byte offset, so each attempt resends
                    // the same slice of the file.
                    ret = this.uploadOperation.SendData(address.ToString(), filePath, offset, thisChunkSize, GetProductKey());
                }
                catch (System.Net.WebException)
                {
                    // nothing to do.
                }
                catch (IOException)
                {
                    // nothing to do.
                }

                if (ret == 0)
                {
                    break;
                }
                else if (retryCount < 2)
                {
                    FileLog.Instance.InfoFormat("Failed to send chunk at offset {0}, retry again.", offset);
                }
                else
                {
                    FileLog.Instance.InfoFormat("Failed to send chunk at offset {0}, abort upload", offset);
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
            int ret = 0;
            string uploadId = InitiateUpload(filePath);
            // InitiateUpload returns an empty string whenever no id came back, which turns into
            // result 1 without sending any chunk.
            if (!string.IsNullOrEmpty(uploadId))
            {
                FileLog.Instance.InfoFormat("upload ID: {0}", uploadId);
                ret = DoUpload(filePath, uploadId);
            }
            else
            {
                ret = 1;
            }
            return ret;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closes the event handed in at construction, so callers must not use that handle
                // after disposing this client.
                finishEvent.Close();
            }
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
