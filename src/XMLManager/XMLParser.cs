using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// Reads the platform's XML files into their objects.
    /// </summary>
    public static class XMLParser
    {
        public static object ParseXML(string xmlFilePath, Type type)
        {
            using (FileStream stream = File.OpenRead(xmlFilePath))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }
    }
}
