/*
 * Sends the HTTP requests behind AnonymousUploadClient: a JSON POST that returns the parsed reply
 * as a dictionary, and a binary POST that streams one byte range of a file. Both add an
 * Authorization header built from the given key. Both parse reply bodies with one shared
 * JavaScriptSerializer whose length limit is lifted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.Utility;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.CIS
{
    public class HttpAnonymousUploadOperation : IAnonymousUploadOperation
    {
        private readonly JavaScriptSerializer serializer;
        public HttpAnonymousUploadOperation()
        {
            serializer = new JavaScriptSerializer();
            // Lifts the serializer's default length limit so long JSON replies do not throw when
            // parsed.
            serializer.MaxJsonLength = int.MaxValue;
        }

        // Add one more function parameter: pk
        public Dictionary<string, object> SendAndReceive(string address, Dictionary<string, object> parameters, string pk)
        {
            GC.Collect();            
            HttpWebRequest conn = (HttpWebRequest)(HttpWebRequest.Create(new Uri(address)));
            try
            {
                conn.Headers.Add("Authorization", "PK  " + pk);
                conn.Method = "POST";
                conn.ContentType = "application/json";
                // Turns off the Expect: 100-continue handshake for this service point, so the body
                // is sent together with the headers.
                conn.ServicePoint.Expect100Continue = false;
                byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(parameters));

                using (Stream stream = conn.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception e)
            {
                // A failure while building or writing the request is only logged; the method then
                // still goes on to read a reply.
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
            }

            try
            {
                HttpWebResponse response = conn.GetResponse() as HttpWebResponse;
                using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                {
                    string resultJson = stream.ReadToEnd();

                    // The reply must be a JSON object, which the deserializer turns into a
                    // Dictionary<string, object>.
                    Dictionary<string, object> result = (Dictionary<string, object>)serializer.DeserializeObject(resultJson);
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
                // Only protocol errors, where the server answered with an error status, carry a
                // response to log; timeouts and connection failures fall straight through to the
                // empty result.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var httpResponse = e.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        FileLog.Instance.Error("HTTP Status Code: " + (int)httpResponse.StatusCode);
                        httpResponse.Close();
                    }
                }
            }

            // An empty dictionary is the failure signal, because callers test for an "id" key.
            return new Dictionary<string, object>();
        }

        public int SendData(string address, string filePath, long offset, long thisChunkSize, string pk)
        {
            HttpWebRequest conn = (HttpWebRequest)(HttpWebRequest.Create(new Uri(address)));
            conn.Method = "POST";
            conn.ContentType = "application/octet-stream";

            conn.Headers.Add("Authorization", "PK " + pk);

            using (Stream stream = conn.GetRequestStream())
            {
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                using (FileStream file = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.Position = offset;
                    // Convert.ToInt32 holds because the client passes at most one 1048576-byte
                    // chunk; a size above int.MaxValue would throw OverflowException.
                    CopyStream(file, stream, Convert.ToInt32(thisChunkSize));
                }

                // GetResponse throws WebException for 4xx and 5xx replies, so the non-OK return
                // below covers only other success codes; the client counts that exception as a
                // failed attempt.
                HttpWebResponse response = conn.GetResponse() as HttpWebResponse;

                HttpStatusCode status = response.StatusCode;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    String resultJson = reader.ReadToEnd();

                    Dictionary<string, object> JsonObj = (Dictionary<string, object>)serializer.DeserializeObject(resultJson);

                    // Indexing "status" throws KeyNotFoundException if the reply lacks it, and the
                    // client's retry loop does not catch that type.
                    LogFile.FileLog.Instance.InfoFormat("{0}", JsonObj["status"]);
                }

                response.Close();

                return (status == HttpStatusCode.OK) ? 0 : 1;
            }
        }

        private static void CopyStream(Stream input, Stream output, int bytes)
        {
            byte[] buffer = new byte[1048576];
            int n;
            // Stops when the requested count is sent or the input ends, so a file shorter than
            // offset plus count sends fewer bytes without any error. Example: with bytes = 524288
            // the first read asks for at most 524288, and the loop continues only if Read returned
            // less.
            while (bytes > 0 && (n = input.Read(buffer, 0, Math.Min(buffer.Length, bytes))) > 0)
            {
                output.Write(buffer, 0, n);
                bytes -= n;
            }
        }
    }
}
