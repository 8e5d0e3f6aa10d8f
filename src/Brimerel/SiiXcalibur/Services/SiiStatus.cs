using System.Runtime.Serialization;

namespace Brimerel.SiiXcalibur
{
    /// <summary>
    /// Status of the instrument as reported through IInstrumentControl.GetStatus.
    /// </summary>
    [DataContract(Namespace = "Brimerel.SiiXcalibur.Services")]
    public class SiiStatus
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SiiStatus"/> class with no text.
        /// </summary>
        public SiiStatus()
        {
        }

        /// <summary>
        /// Gets or sets the status text.
        /// </summary>
        [DataMember]
        public string Text { get; set; }
    }
}
