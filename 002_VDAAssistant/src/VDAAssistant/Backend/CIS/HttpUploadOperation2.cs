/*
 * Performs the HTTP calls for UploadClient2: a JSON POST whose parsed reply comes back as a
 * dictionary, and a binary POST of one byte range from a file. SendAndReceive returns an empty
 * result as soon as the request cannot be written. On a TLS handshake failure under TLS 1.2 it
 * switches the process-wide protocol to TLS 1.1 and calls itself again. Both methods put the key
 * in an Authorization header and parse replies with one serializer whose length limit is lifted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.CommandLine;

namespace VDAAssistant.Backend.CIS 
{
    public class HttpUploadOperation2 : IUploadOperation2
    {
        private JavaScriptSerializer serializer;
        public HttpUploadOperation2()
        {
            serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
        }

        public Dictionary<string, object> SendAndReceive(string address, string pk, object parameters)
        {            
            GC.Collect();

            HttpWebRequest conn = (HttpWebRequest)(HttpWebRequest.Create(new Uri(address)));
            try
            {                
                conn.Headers.Add("Authorization", "PK  " + pk);
                conn.Method = "POST";
                conn.ContentType = "application/json";
                conn.ServicePoint.Expect100Continue = false;
                byte[] data = Encoding.UTF8.GetBytes(this.serializer.Serialize(parameters));
                // The length is declared from the encoded bytes before the request stream is
                // opened, so the body goes out with a known size.
                conn.ContentLength = data.Length;
                using (Stream stream = conn.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception e)
            {
                // No response is read for a request that was not sent.
                Console.WriteLine(e.Message);
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return new Dictionary<string, object>();
            }

            try
            {
                HttpWebResponse response = conn.GetResponse() as HttpWebResponse;
                using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                {
                    string resultJson = stream.ReadToEnd();
                    // The reply must be a JSON object; an array or scalar makes this cast throw,
                    // and the final catch turns that into an empty result.
                    Dictionary<string, object> result = (Dictionary<string, object>)this.serializer.DeserializeObject(resultJson);
                    if (conn != null)
                    {
                        conn.Abort();
                        conn = null;
                    }
                    if (response != null)
                    {
                        response.Close();
                        response = null; 
                    }   
                    return result;
                }
            }

            catch (WebException e)
            {
                // The status code is written only for protocol errors, where the server did
                // answer.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var httpResponse = e.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        Console.WriteLine((int)httpResponse.StatusCode);
                        httpResponse.Close();
                    }
                }

                // SecurityProtocol is a process-wide static, so this test sees whatever
                // UploadClient2.SetSecurityProtocol or an earlier fallback left there.
                if (ServicePointManager.SecurityProtocol == SecurityProtocolType.Tls12)
                {
                    // A Win32Exception inside the WebException is taken as the sign that the TLS
                    // 1.2 handshake itself failed.
                    if (e.InnerException != null && e.InnerException.GetType() == typeof(Win32Exception))
                    {
                        FileLog.Instance.Error("Fail over to Tls1.1 in case the current CLR supports Tls1.2 but it is disabled in registry or not supported by OS.");
                        // This change holds for every later request in the process. The recursive
                        // call runs with Tls11, so it cannot take this branch again and stops
                        // after one extra try.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                        return this.SendAndReceive(address, pk, parameters);
                    }
                }
                else
                {
                    // Reached for every WebException while the protocol is anything but Tls12,
                    // including a plain error status after a fallback to TLS 1.1.
                    FileLog.Instance.Error("Failed to upload data because Tls1.2 and Tls1.1 are disabled or unsupported.");
                }
            }
            catch (Exception e)
            {
                // Other failures, such as a reply that is not valid JSON, are only written to the
                // console and end in the empty result.
                Console.WriteLine(e.Message);
            }

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// No exception is caught here: WebException for error statuses, IOException from the file
        /// and KeyNotFoundException for a reply without "status" all reach the caller.
        /// </summary>
        public int SendData(string address, string filePath, long offset, long thisChunkSize, string pk)
        {
            HttpWebRequest conn = (HttpWebRequest)(HttpWebRequest.Create(new Uri(address)));
            conn.Method = "POST";
            conn.ContentType = "application/octet-stream";

            conn.Headers.Add("Authorization", "PK " + pk);

            using (Stream stream = conn.GetRequestStream())
            {
                using (FileStream file = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.Position = offset;
                    // The int conversion holds because the client passes at most one 1048576-byte
                    // chunk.
                    CopyStream(file, stream, Convert.ToInt32(thisChunkSize));
                }

                HttpWebResponse response = conn.GetResponse() as HttpWebResponse;

                HttpStatusCode status = response.StatusCode;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string resultJson = reader.ReadToEnd();

                    Dictionary<string, object> JsonObj = (Dictionary<string, object>)this.serializer.DeserializeObject(resultJson);

                    Console.WriteLine("{0}", JsonObj["status"]);

                }

                response.Close();

                return (status == HttpStatusCode.OK) ? 0 : 1;
            }
        }

        private static void CopyStream(Stream input, Stream output, int bytes)
        {
            byte[] buffer = new byte[1048576];
            int n;
            // Copies until the count is used up or the file ends, so a short file sends fewer
            // bytes without raising an error.
            while (bytes > 0 && (n = input.Read(buffer, 0, Math.Min(buffer.Length, bytes))) > 0)
            {
                output.Write(buffer, 0, n);
                bytes -= n;
            }
        }        
    }
}
