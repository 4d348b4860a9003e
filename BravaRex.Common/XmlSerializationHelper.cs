/*
 * Converts objects to and from XML text with XmlSerializer. The file methods only wrap
 * File.WriteAllText and File.ReadAllText around the text methods, so a file holds exactly the
 * string that SerializeToXml returns.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace BravaRex.Common
{
    /// <summary>
    /// XmlSerializer round trips of an object's public members, to text or to a file.
    /// </summary>
    public static class XmlSerializationHelper
    {
        public static string SerializeToXml(object item)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The serializer is built for the runtime type, so a derived object is written
                // with its own members. Using a StringWriter makes the XML declaration name
                // UTF-16.
                new XmlSerializer(item.GetType()).Serialize(writer, item);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            return (T)DeserializeObject(xml, typeof(T));
        }

        public static object DeserializeObject(string xml, Type type)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        public static void SerializeToFile(string path, object item)
        {
            File.WriteAllText(path, SerializeToXml(item));
        }

        public static T DeserializeFile<T>(string path)
        {
            return DeserializeObject<T>(File.ReadAllText(path));
        }
    }
}
