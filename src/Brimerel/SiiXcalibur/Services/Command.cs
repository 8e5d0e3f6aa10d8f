using System.Runtime.Serialization;

namespace Brimerel.SiiXcalibur.Services
{
    /// <summary>
    /// A command sent to the instrument through IInstrumentControl.SendCommand.
    /// </summary>
    [DataContract(Namespace = "Brimerel.SiiXcalibur.Services")]
    public class Command
    {
    }
}
