/*
 * Turns strings into objects: JSON through Newtonsoft.Json and XML through XmlSerializer.
 */
namespace Plugin.EvbeNor.App.Extensions
{
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using Newtonsoft.Json;

    public static class StringExtensions
    {
        public static T FromJson<T>(this string source)
            where T : class
        {
            // Malformed JSON makes the serializer throw; nothing is caught here.
            return JsonConvert.DeserializeObject<T>(source);
        }

        public static T FromXml<T>(this string value)
        {
            using (TextReader stringReader = new StringReader(value))
            {
                var xmlSerializer = new XmlSerializer(typeof(T));
                // With no resolver set, external resources that the XML refers to are not fetched
                // while reading.
                var xmlReaderSettings = new XmlReaderSettings { XmlResolver = null };
                var xmlReader = XmlReader.Create(stringReader, xmlReaderSettings);
                return (T)xmlSerializer.Deserialize(xmlReader);
            }
        }
    }
}
