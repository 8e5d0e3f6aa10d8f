// Stand-in for the data system agent's VI extension contracts (BrimerelFisher.Agent.VIExtDataContract):
// the device configuration a peer asks an instrument driver for, and the driver's answer.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BrimerelFisher.Agent.VIExtDataContract
{
    /// <summary>
    /// One device of an instrument, as reported in a device configuration.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DeviceInfo
    {
        /// <summary>
        /// Kinds of devices.
        /// </summary>
        public enum DeviceType
        {
            Unknown,
            Pump,
            UvVis,
            AS,
            Lamp,
            Analog,
            Oven
        }

        /// <summary>
        /// Module type name.
        /// </summary>
        [DataMember]
        public string Module { get; set; }

        /// <summary>
        /// Serial number of the module.
        /// </summary>
        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Version of the driver that controls the module.
        /// </summary>
        [DataMember]
        public string DriverVersion { get; set; }

        /// <summary>
        /// Name shown to the user.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// ID of the driver that controls the module.
        /// </summary>
        [DataMember]
        public string DriverId { get; set; }

        /// <summary>
        /// Instrument system the module belongs to.
        /// </summary>
        [DataMember]
        public string InstrumentSystem { get; set; }

        /// <summary>
        /// Kind of device.
        /// </summary>
        [DataMember]
        public DeviceType Type { get; set; }
    }

    /// <summary>
    /// Asks a driver for its device configuration.
    /// </summary>
    [Guid("6C0B7E3A-52D4-4F0E-9B61-0F3E2A8D4C71")]
    [DataContract(Namespace = "")]
    public class DeviceConfigRequest
    {
    }

    /// <summary>
    /// A driver's device configuration.
    /// </summary>
    [Guid("9E4A2F17-8B3C-4D6E-A5F0-7C1D3B2E9A48")]
    [DataContract(Namespace = "")]
    public class DeviceConfigResponse
    {
        /// <summary>
        /// The devices of the instrument.
        /// </summary>
        [DataMember]
        public List<DeviceInfo> DeviceConfig { get; set; }
    }
}
