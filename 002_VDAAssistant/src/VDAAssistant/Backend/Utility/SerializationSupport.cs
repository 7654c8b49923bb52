using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

/// <summary>
/// This class is to serialize and deserialize the object to Xml string, or object
/// </summary>
namespace VDAAssistant.Backend.Utility
{
    public static class SerializationSupport
    {
        // This is the function to serialize from object to XML string
        public static string Serialize<T>(T obj)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The writer and reader both use UTF-16 so the bytes written decode back to the
                // same text.
                using(XmlTextWriter xmlWriter = new XmlTextWriter(memoryStream,Encoding.Unicode))
                {
                    serializer.WriteObject(xmlWriter, obj);
                    xmlWriter.Flush();
                    // The stream is rewound after flushing so the reader starts at the first byte
                    // written.
                    memoryStream.Position = 0;
                    using(TextReader textReader = new StreamReader(memoryStream,Encoding.Unicode))
                    {
                        return textReader.ReadToEnd();
                    }
                }
            }
        }

        // This is the function to deserialize from XML string to object
        public static T Deserialize<T>(string xml)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using(MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return (T)serializer.ReadObject(memoryStream);
            }
        }
    }
}
