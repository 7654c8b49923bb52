/*
 * Reads one chunk of a file and wraps it in a fixed XML request holding the chunk index, the
 * requested size, the base64 data and a lowercase hex SHA-256 of the raw bytes. The result is that
 * XML as UTF-8 bytes. The one-argument overload treats the whole file as chunk 0. Chunks outside
 * the file give null instead of a request.
 */
using System;
using System.Linq;
using System.Text;
using VDAAssistant.CommonInterface;
using System.IO;
using System.Xml;
using System.Globalization;
using VDAAssistant.Backend.LogFile;
using System.Security.Cryptography;

namespace VDAAssistant.Backend.CIS
{
    /// <summary>
    /// Builds the XML upload request for a chunk of a file, with the data encoded by base64.
    /// </summary>
    public class RawUploadDataFormatter : IUploadDataFormatter
    {        
        public byte[] GetUploadBuffer(string fileName)
        {
            // The chunk size equals the file length, so index 0 covers the whole file. An empty
            // file gives startPos 0 >= length 0, so it returns null.
            return GetUploadBuffer(fileName, 0, (int)new FileInfo(fileName).Length);
        }

        public byte[] GetUploadBuffer(string fileName, Int32 chunkIndex, Int32 chunkSize)
        {
            byte[] chunkData;
            XmlDocument xmlReq;
            XmlNode dataNode;
            XmlNode chunkSizeNode;
            XmlNode verificationNode;

            using (FileStream fs = File.OpenRead(fileName))
            {
                // Example: a 2500-byte file with chunkSize 1000 gives startPos 2000 for index 2
                // and a 500-byte last chunk. Index 3 gives 3000, which is past the end, so the
                // method returns null.
                int startPos = chunkIndex * chunkSize;

                if (chunkIndex < 0 || chunkSize < 0 || startPos >= fs.Length)
                {
                    return null;
                }

                fs.Seek(startPos, SeekOrigin.Begin);

                Int32 bufferLen = Math.Min(chunkSize, (Int32)fs.Length - startPos);
                Int32 offset = 0; // Buffer's offset                
                chunkData = new byte[bufferLen];
                // Read may return fewer bytes than requested, so it loops until the whole chunk is
                // filled.
                while (bufferLen > 0)
                {
                    Int32 bytesRead = fs.Read(chunkData, offset, bufferLen);
                    bufferLen -= bytesRead;
                    offset += bytesRead;
                }
            }

            xmlReq = new XmlDocument();
            xmlReq.LoadXml(XmlReqTemplate);
            XmlNode chunkNode = xmlReq.DocumentElement.SelectSingleNode("/UploadRequest/UploadChunk");
            chunkSizeNode = xmlReq.DocumentElement.SelectSingleNode("/UploadRequest/UploadChunk/ChunkSize");
            dataNode = xmlReq.DocumentElement.SelectSingleNode("/UploadRequest/UploadChunk/data");
            verificationNode = xmlReq.DocumentElement.SelectSingleNode("/UploadRequest/UploadChunk/verification");

            chunkNode.Attributes.GetNamedItem("index").Value = chunkIndex.ToString(CultureInfo.InvariantCulture);
            // This records the requested chunkSize, not the number of bytes read, so the last
            // chunk can carry fewer bytes than it states.
            chunkSizeNode.InnerText = chunkSize.ToString(CultureInfo.InvariantCulture);
            dataNode.InnerText = Convert.ToBase64String(chunkData, 0, chunkData.Length);

            using (SHA256 sha256 = SHA256.Create())
            {
                // The hash covers the raw chunk bytes, not the base64 text.
                verificationNode.InnerText = ConvertBytesToHex(sha256.ComputeHash(chunkData));
            }

            return Encoding.UTF8.GetBytes(xmlReq.OuterXml);
        }

        private const string XmlReqTemplate = "<?xml version='1.0' encoding='utf8'?><UploadRequest><UploadChunk index='0'><ChunkSize></ChunkSize><data encoding='base64'></data><verification type='sha256'></verification></UploadChunk></UploadRequest>";

        private static string ConvertBytesToHex(byte[] bytes)
        {
            StringBuilder result = new StringBuilder();
            foreach (byte b in bytes)
            {
                // Each byte becomes two lowercase hex digits (0x0A gives "0a"), so a SHA-256 hash
                // yields 64 characters.
                result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }
    }
}
