using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Brimerel.SiiXcalbur.ViExtensionDevice
{
    /// <summary>
    /// Converts VI extension message contracts to and from the XML carried as message bodies, with the
    /// data contract serializer.
    /// </summary>
    public static class VIExtDataContractSerializer
    {
        /// <summary>
        /// Reads a <typeparamref name="T"/> from <paramref name="xml"/>.
        /// </summary>
        public static T FromXml<T>(string xml)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return (T)serializer.ReadObject(reader);
            }
        }

        /// <summary>
        /// Writes <paramref name="value"/> as XML.
        /// </summary>
        public static string ToXml<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.WriteObject(writer, value);
            }
            return text.ToString();
        }
    }
}
