/*
 * Defines the data contracts for LC readbacks, LC events, card eject, card failure, stabilization,
 * position optimization and sample overlap. GHLCReadbacksToCard holds GHLCDataToCard entries keyed
 * by card location. GHLCReadbacksToDB holds a list of GHLCReadback entries, whose derived types
 * carry an int, double or string Value. Both collection messages create an empty collection in
 * their constructor. Every class with a [Guid] derives from BaseVIExtensionMessage, while the data
 * parts do not.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace TNGVIExtDataContracts
{
    /// <summary>
    /// LC readings the column card needs: flow, total pressure and percent B.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GHLCDataToCard
    {
        /// <summary>
        /// When this entry is held in GHLCReadbacksToCard, this Location is separate from the
        /// dictionary key and is not checked against it.
        /// </summary>
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Plain doubles with no range checks; unset ones read 0.
        /// </summary>
        [DataMember]
        public double FlowRateInMicroLPM { get; set; }

        [DataMember]
        public double TotalPressureInBar { get; set; }

        [DataMember]
        public double PercentB { get; set; }
    }

    [Guid("F6AD3829-4139-43E9-8A7F-8F71A2CD7EE1")]
    [DataContract(Namespace = "")]
    public class GHLCReadbacksToCard : BaseVIExtensionMessage
    {
        /// <summary>
        /// Readbacks starts as an empty dictionary so callers can add to it without a null check.
        /// </summary>
        public GHLCReadbacksToCard()
        {
            // If DataContractSerializer reads this type, it does not run this constructor, so a
            // deserialized instance holds whatever the message carried, and Readbacks is null when
            // its element is absent.
            Readbacks = new Dictionary<GHCardLocation, GHLCDataToCard>();
        }

        /// <summary>
        /// Keyed by location, so there is one entry per location: Add with a repeated key throws,
        /// and the indexer overwrites. The setter can replace the dictionary, including with null.
        /// </summary>
        [DataMember]
        public IDictionary<GHCardLocation, GHLCDataToCard> Readbacks { get; set; }
    }

    /// <summary>
    /// Abstract base so one list can hold readbacks of mixed value types.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class GHLCReadback
    {
        /// <summary>
        /// Every readback has these three fields; Unit is free text and is not checked against any
        /// list of units.
        /// </summary>
        [DataMember]
        public string? ID { get; set; }

        [DataMember]
        public string? Description { get; set; }

        [DataMember]
        public string? Unit { get; set; }
    }

    [DataContract(Namespace = "")]
    public class GHLCReadbackInt : GHLCReadback
    {
        [DataMember]
        public int Value { get; set; }
    }

    [DataContract(Namespace = "")]
    public class GHLCReadbackDouble : GHLCReadback
    {
        [DataMember]
        public double Value { get; set; }
    }

    [DataContract(Namespace = "")]
    public class GHLCReadbackString : GHLCReadback
    {
        /// <summary>
        /// Nullable, unlike the int and double values, which default to 0.
        /// </summary>
        [DataMember]
        public string? Value { get; set; }
    }

    /// <summary>
    /// Readbacks is typed as the base GHLCReadback, so each concrete readback is listed as a
    /// KnownType.
    /// </summary>
    [Guid("0D5F4EED-E5FC-4768-834A-0A3D6E092846")]
    [DataContract(Namespace = "")]
    [KnownType(typeof(GHLCReadbackInt))]
    [KnownType(typeof(GHLCReadbackDouble))]
    [KnownType(typeof(GHLCReadbackString))]
    public class GHLCReadbacksToDB : BaseVIExtensionMessage
    {
        /// <summary>
        /// Works the same as the GHLCReadbacksToCard constructor: new messages get an empty list,
        /// but DataContractSerializer skips this constructor when it reads the type.
        /// </summary>
        public GHLCReadbacksToDB()
        {
            Readbacks = new List<GHLCReadback>();
        }

        /// <summary>
        /// Entries keep insertion order and may repeat an ID, since nothing checks for duplicates.
        /// With DataContractSerializer, an entry whose runtime type is not one of the listed
        /// KnownTypes fails to serialize unless the serializer learns of that type another way.
        /// </summary>
        [DataMember]
        public IList<GHLCReadback> Readbacks { get; set; }
    }

    [Guid("43CA2CEE-7701-4DB1-B0D3-529A41C24EE2")]
    [DataContract(Namespace = "")]
    public class GHLCEventsToCard : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Free text; this type does not restrict which event names are sent.
        /// </summary>
        [DataMember]
        public string? EventName { get; set; }
    }

    /// <summary>
    /// Asks whether the LC has brought its pressure low enough to eject the card.
    /// </summary>
    [Guid("7F51DDB9-CAC5-4B6A-8851-95F67E0A4878")]
    [DataContract(Namespace = "")]
    public class GHLCReadyForCardEjectRequest : BaseVIExtensionMessage
    {
        /// <summary>
        /// MaxPressureToEjectInBar below is 0 in a new request, and 0 is neither negative nor NaN,
        /// so asking for no pressure limit needs an explicit value.
        /// </summary>
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// A negative or NaN value sets no pressure limit.
        /// </summary>
        [DataMember]
        public double MaxPressureToEjectInBar { get; set; }
    }

    [Guid("6A9E9F79-6BB5-458D-8FD1-252F25D53C76")]
    [DataContract(Namespace = "")]
    public class GHLCReadyForCardEjectResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// False unless set, so a response built without it reports that ejecting is not ok.
        /// </summary>
        [DataMember]
        public bool IsOkToEjectCard { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("91B4429A-64D4-4918-A722-0C3360178062")]
    [DataContract(Namespace = "")]
    public class GHLCCardEjectCancelRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }
    }

    [Guid("AAD2092D-AA2C-4749-9887-9F887B1DD9CD")]
    [DataContract(Namespace = "")]
    public class GHLCCardEjectCancelResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }
    }

    /// <summary>
    /// The LC's answer to a card failure: the state the LC is in after it.
    /// </summary>
    [Guid("F40D10EE-F9C7-4D76-9D3F-11D957FC8D88")]
    [DataContract(Namespace = "")]
    public class GHLCStateAtCardFailure : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public GHLCState LCState { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("5DDB67E2-1CD2-44A7-9FC1-CB49DC5303AA")]
    [DataContract(Namespace = "")]
    public class GHLCStabilizeRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// The requested flow and percent B. The stabilized response below has fields with the same
        /// names, so a receiver can compare the two.
        /// </summary>
        [DataMember]
        public double FlowRateInMicroLPM { get; set; }

        [DataMember]
        public double PercentB { get; set; }
    }

    [Guid("B40355E7-01CA-4912-85D4-C08190AFB3C4")]
    [DataContract(Namespace = "")]
    public class GHLCStabilizedResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public double FlowRateInMicroLPM { get; set; }

        [DataMember]
        public double PercentB { get; set; }

        /// <summary>
        /// Separate flags, both false by default.
        /// </summary>
        [DataMember]
        public bool IsCancelled { get; set; }

        [DataMember]
        public bool IsStabilized { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("D9C73190-9F76-4334-AEC7-774D42B0E32D")]
    [DataContract(Namespace = "")]
    public class GHOptimizationStateRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }
    }

    [Guid("03AC2E6B-69E6-4F6D-A99C-5F1BFB4D89BF")]
    [DataContract(Namespace = "")]
    public class GHOptimizePositionCancelRequest : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }
    }

    [Guid("9B9D4915-BD9F-4A37-9C49-AC656F95A911")]
    [DataContract(Namespace = "")]
    public class GHLCOptimizationState : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// The same OptimizationState type that GHCardPositionOptimized carries in
        /// StateBeforeError.
        /// </summary>
        [DataMember]
        public OptimizationState State { get; set; }
    }

    [Guid("3FD074DF-42D1-4732-89CB-C9E68E53B348")]
    [DataContract(Namespace = "")]
    public class LCCurrentSampleOverlapRequest : BaseVIExtensionMessage
    {
    }

    [Guid("A0C11BB3-EAB0-482A-9A0D-B45178195FEE")]
    [DataContract(Namespace = "")]
    public class LCCurrentSampleOverlapResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// False unless a sender sets it.
        /// </summary>
        [DataMember]
        public bool IsSampleOverlapOn { get; set; }
    }
}
