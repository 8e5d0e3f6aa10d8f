using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Brimerel.SiiXcalibur
{
    /// <summary>
    /// Instrument method exchanged as XML through IInstrumentControl.GetMethodXML and SendMethodXML.
    /// </summary>
    [DataContract(Namespace = "Brimerel.SiiXcalibur.Services")]
    public class SiiMethod
    {
        private static readonly DataContractSerializer s_Serializer = new DataContractSerializer(typeof(SiiMethod));

        /// <summary>
        /// Initializes a new instance of the <see cref="SiiMethod"/> class.
        /// </summary>
        public SiiMethod()
        {
        }

        /// <summary>
        /// Writes this method as XML.
        /// </summary>
        /// <param name="xml">the XML, or null on failure</param>
        /// <returns>true when the method was written</returns>
        public bool WriteXML(out string xml)
        {
            xml = null;
            try
            {
                using (StringWriter stringWriter = new StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter))
                    {
                        s_Serializer.WriteObject(xmlWriter, this);
                    }
                    xml = stringWriter.ToString();
                }
                return true;
            }
            catch (SerializationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a method from XML written by <see cref="WriteXML"/>.
        /// </summary>
        /// <param name="xml">the method XML</param>
        /// <returns>the method, or null when the XML is empty, cannot be parsed or holds no method</returns>
        public static SiiMethod ReadXML(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            try
            {
                using (StringReader stringReader = new StringReader(xml))
                {
                    using (XmlReader xmlReader = XmlReader.Create(stringReader))
                    {
                        return s_Serializer.ReadObject(xmlReader) as SiiMethod;
                    }
                }
            }
            catch (XmlException)
            {
                return null;
            }
            catch (SerializationException)
            {
                return null;
            }
        }
    }
}
