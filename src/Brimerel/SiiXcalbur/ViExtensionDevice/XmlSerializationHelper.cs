using System;
using System.IO;
using System.Xml.Serialization;

namespace Brimerel.SiiXcalbur.ViExtensionDevice
{
    /// <summary>
    /// Writes objects as XML with the XML serializer.
    /// </summary>
    public static class XmlSerializationHelper
    {
        /// <summary>
        /// Writes <paramref name="value"/> as XML, serialized as <paramref name="type"/>.
        /// </summary>
        public static string ToXml(object value, Type type)
        {
            var serializer = new XmlSerializer(type);
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
