/*
 * Defines message contracts for reading a nominal flow gradient and for validating, starting and
 * stopping an equilibrate run at a GHCardLocation, plus the FlowGradient point type. Requests
 * carry the location and, where needed, a method path. Responses echo the location, report the
 * result as a bool (IsValid, IsDone or IsStopped), and give the error as an ErrorID and Error
 * string pair.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace TNGVIExtDataContracts
{
    /// <summary>
    /// Has no [DataContract] attribute. DataContractSerializer therefore writes all of its public
    /// read/write properties.
    /// </summary>
    public class FlowGradient
    {
        public double Time { get; set; }

        public double PercentB { get; set; }

        /// <summary>
        /// Curve index handed to MivotorCurveInterpolation.Interpolate; 5 is the linear curve
        /// there.
        /// </summary>
        public ushort Curve { get; set; }
    }

    [Guid("E28E01C0-4F3A-43DF-A82D-AA7CA49B6CCC")]
    [DataContract(Namespace = "")]
    public class GHLCNominalFlowGradientRequest : BaseVIExtensionMessage
    {
    }

    [Guid("EAB061EF-9F37-4A30-8707-A42601DB15A9")]
    [DataContract(Namespace = "")]
    public class GHLCNominalFlowGradientResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// Nullable with no constructor, so a response built or read without points leaves it null
        /// rather than empty.
        /// </summary>
        [DataMember]
        public IList<FlowGradient>? Points { get; set; }
    }
    
    [Guid("1F960B99-DE26-4163-BA77-EAB5D896A167")]
    [DataContract(Namespace = "")]
    public class GHValidateMethodforEquilibrateRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Declared non-nullable but given no initial value, so it is null until the sender sets
        /// it.
        /// </summary>
        [DataMember]
        public string MethodPath { get; set; }
    }

    [Guid("96BE0BD8-BE53-4BBD-A31A-B44E1E429FC6")]
    [DataContract(Namespace = "")]
    public class GHValidateMethodforEquilibrateResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// Returned alongside IsValid, so the caller learns the module type even when validation
        /// fails.
        /// </summary>
        [DataMember]
        public GHModuleType ModuleType { get; set; }

        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public bool IsValid { get; set; }

        /// <summary>
        /// Paired with Error, the same pattern used by the equilibrate and stop responses below.
        /// </summary>
        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("D965502D-ADA1-4374-9DFF-A13E35CDC465")]
    [DataContract(Namespace = "")]
    public class GHLCEquilibrateRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public string MethodPath { get; set; }
    }

    [Guid("566AE84B-D779-48FB-B156-0EC2CDC30995")]
    [DataContract(Namespace = "")]
    public class GHLCEquilibrateResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Reports completion of the equilibrate request for the echoed Location; ErrorID and Error
        /// explain a failure.
        /// </summary>
        [DataMember]
        public bool IsDone { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("0D0881A8-1BC0-4319-828E-A8DA70598C70")]
    [DataContract(Namespace = "")]
    public class GHLCStopEquilibrateRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }
    }

    [Guid("08A512B5-AC4F-462F-AA2F-0BD569AFF46B")]
    [DataContract(Namespace = "")]
    public class GHLCStopEquilibrateResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Reports whether the stop took effect at the echoed Location; ErrorID and Error carry the
        /// reason when it did not.
        /// </summary>
        [DataMember]
        public bool IsStopped { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }
}
