using System;
using System.Runtime.Serialization;

namespace TNGVIExtDataContracts
{
    /// <summary>
    /// Common part of every message on the VI extension bus: the request it answers or asks, and the
    /// device that sent it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BaseVIExtensionMessage
    {
        [DataMember]
        public Guid? RequestID { get; set; }

        [DataMember]
        public Guid DeviceID { get; set; }
    }
}
