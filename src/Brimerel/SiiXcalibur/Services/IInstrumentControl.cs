using System.ServiceModel;

namespace Brimerel.SiiXcalibur.Services
{
    /// <summary>
    /// WCF contract of the instrument control service offered on the local named pipe.
    /// </summary>
    [ServiceContract(Namespace = "Brimerel.SiiXcalibur.Services")]
    public interface IInstrumentControl
    {
        /// <summary>
        /// Sends a command to the instrument.
        /// </summary>
        /// <param name="command">command to send</param>
        /// <returns>true when the command was carried out</returns>
        [OperationContract]
        bool SendCommand(Command command);

        /// <summary>
        /// Gets the instrument's current method as XML.
        /// </summary>
        /// <returns>the method XML, or null when there is none</returns>
        [OperationContract]
        string GetMethodXML();

        /// <summary>
        /// Sends a method, given as XML, to the instrument.
        /// </summary>
        /// <param name="xml">method XML as written by SiiMethod.WriteXML</param>
        /// <returns>true when the method was accepted</returns>
        [OperationContract]
        bool SendMethodXML(string xml);

        /// <summary>
        /// Gets the instrument's status.
        /// </summary>
        /// <returns>the status, or null when it cannot be read</returns>
        [OperationContract]
        SiiStatus GetStatus();
    }
}
