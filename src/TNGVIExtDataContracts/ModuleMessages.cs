using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace TNGVIExtDataContracts
{
    /// <summary>
    /// Abstract base of the module descriptions carried by GHModules; concrete descriptions are
    /// derived classes such as GHLCModuleInfo.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class GHModuleInfo
    {
        [DataMember]
        public GHModuleType ModuleType { get; set; }
    }

    /// <summary>
    /// Description of an LC module.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GHLCModuleInfo : GHModuleInfo
    {
        /// <summary>
        /// True when the LC takes part in card traffic.
        /// </summary>
        [DataMember]
        public bool IsGHModule { get; set; }

        [DataMember]
        public GHLCModel LCModel { get; set; }

        [DataMember]
        public GHLCType LCType { get; set; }

        [DataMember]
        public GHLCFlowRegime FlowRegime { get; set; }

        [DataMember]
        public GHLCInjectionWorkflow InjectionWorkflow { get; set; }

        [DataMember]
        public string? FamilyName { get; set; }

        [DataMember]
        public string? ModelName { get; set; }

        [DataMember]
        public Version? DriverVersion { get; set; }
    }

    [Guid("FC9CF5B7-E0B6-4EC6-9691-B3BD3B71D816")]
    [DataContract(Namespace = "")]
    public class GHInfoRequest : BaseVIExtensionMessage
    {
    }

    /// <summary>
    /// ModuleInfo is typed as the base GHModuleInfo, so each concrete description is listed as a
    /// KnownType.
    /// </summary>
    [Guid("14ACA53D-69CA-414E-9612-17F947659EC6")]
    [DataContract(Namespace = "")]
    [KnownType(typeof(GHLCModuleInfo))]
    public class GHModules : BaseVIExtensionMessage
    {
        [DataMember]
        public GHModuleInfo? ModuleInfo { get; set; }
    }
}
