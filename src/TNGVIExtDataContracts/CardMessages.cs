/*
 * Defines the data contracts for card messages. They are plain property bags with no logic, so
 * nothing here checks ranges, required fields or whether fields agree. GHCardInfo, GHCardUsageInfo
 * and GHCardState describe a card's limits, its use and its slot state; GHCardInserted bundles one
 * of each, and GHCardInfoResponse maps card locations to such bundles. Every class marked with a
 * [Guid] derives from BaseVIExtensionMessage, so it also carries RequestID and DeviceID, and the
 * attribute gives each of them a fixed Type.GUID. With DataContractSerializer, base members are
 * written before a derived class's own, and members within a class go in alphabetical order
 * because none sets Order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace TNGVIExtDataContracts
{
    /// <summary>
    /// Description and limits of a column card, as the card reports them.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GHCardInfo
    {
        /// <summary>
        /// The card's own record of its location. GHCardInserted and GHCardInfoResponse keep a
        /// separate location next to this object, and nothing here makes the two agree.
        /// </summary>
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public string? ShortDisplayName { get; set; }

        [DataMember]
        public string? DisplayName { get; set; }

        [DataMember]
        public string? Model { get; set; }

        [DataMember]
        public GHCardType CardType { get; set; }

        [DataMember]
        public string? SerialNo { get; set; }

        /// <summary>
        /// The limits and optimization settings below are plain doubles with no checks; any one
        /// left unset reads 0, in the unit its name carries.
        /// </summary>
        [DataMember]
        public double MaxFlowRateAllowedInMicroLPM { get; set; }

        [DataMember]
        public double MaxPressureAllowedInBar { get; set; }

        [DataMember]
        public double RateOfPressureDecreaseInBarPerMin { get; set; }

        [DataMember]
        public double RateOfPressureIncreaseInBarPerMin { get; set; }

        [DataMember]
        public double MaxTemperatureAllowedInC { get; set; }

        [DataMember]
        public double ColumnInternalDiameterInMicroM { get; set; }

        [DataMember]
        public double ColumnLengthInCM { get; set; }

        [DataMember]
        public double FlowRateForOptimizationInMicroLPM { get; set; }

        [DataMember]
        public double PercentBForOptimization { get; set; }

        [DataMember]
        public double TemperatureForOptimizationInC { get; set; }

        [DataMember]
        public double MaxVoltageAllowedNegative { get; set; }

        [DataMember]
        public double MaxVoltageAllowedPositive { get; set; }

        [DataMember]
        public int MaxNoOfInjectionsRecommended { get; set; }

        [DataMember]
        public double MaxRecommendedUsageTimeInHours { get; set; }
    }

    /// <summary>
    /// How much a column card has been used so far.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GHCardUsageInfo
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Counts and maxima start at 0 in a new instance, so an unset field has the same value as
        /// a card with no recorded use.
        /// </summary>
        [DataMember]
        public int NoOfInjectionsPerformed { get; set; }

        [DataMember]
        public double TotalTimeUsedInMins { get; set; }

        [DataMember]
        public double MaxPressureObservedInBar { get; set; }

        [DataMember]
        public double MaxTemperatureObservedInC { get; set; }

        [DataMember]
        public double MaxFlowRateObservedInMicroLPM { get; set; }

        /// <summary>
        /// The three times are null when the card has no record of that event.
        /// </summary>
        [DataMember]
        public DateTime? FirstInsertedTime { get; set; }

        [DataMember]
        public DateTime? LastEjectedTime { get; set; }

        [DataMember]
        public DateTime? LastInsertedTime { get; set; }
    }

    /// <summary>
    /// State of a card slot; also sent inside GHCardInserted.
    /// </summary>
    [Guid("F225EDEF-1CC8-4E42-ABF2-A8236231608F")]
    [DataContract(Namespace = "")]
    public class GHCardState : BaseVIExtensionMessage
    {
        /// <summary>
        /// When this state is nested in GHCardInserted, it carries its own RequestID and DeviceID
        /// from the base class, separate from those of the enclosing message.
        /// </summary>
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// IsCardInserted and IsCardActive are set independently; the class does not tie one to the
        /// other.
        /// </summary>
        [DataMember]
        public bool IsCardInserted { get; set; }

        [DataMember]
        public bool IsCardActive { get; set; }

        /// <summary>
        /// Null when the card reports no temperature.
        /// </summary>
        [DataMember]
        public double? TemperatureInC { get; set; }

        /// <summary>
        /// Both error fields stay null unless a sender sets them, and the class keeps no link
        /// between the ID and the text.
        /// </summary>
        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    /// <summary>
    /// Has no members of its own, so only its type and the base RequestID and DeviceID tell a
    /// receiver what is asked.
    /// </summary>
    [Guid("4BA3F5EC-E301-4F88-8972-824EC99208C2")]
    [DataContract(Namespace = "")]
    public class GHCardStateRequest : BaseVIExtensionMessage
    {
    }

    /// <summary>
    /// Sent when a card is inserted; any of the three parts may be missing.
    /// </summary>
    [Guid("D1C3BB16-805A-4B36-8814-EC01F58B99A6")]
    [DataContract(Namespace = "")]
    public class GHCardInserted : BaseVIExtensionMessage
    {
        /// <summary>
        /// Set separately from the Location inside CardInfo, CardState and CardUsageInfo, so code
        /// that reads one part should not assume the locations match.
        /// </summary>
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public GHCardInfo? CardInfo { get; set; }

        [DataMember]
        public GHCardState? CardState { get; set; }

        [DataMember]
        public GHCardUsageInfo? CardUsageInfo { get; set; }
    }

    [Guid("B602CACD-501B-4059-B9AD-21C20A7B0128")]
    [DataContract(Namespace = "")]
    public class GHCardInfoRequest : BaseVIExtensionMessage
    {
    }

    /// <summary>
    /// One entry per card slot that the card module knows about.
    /// </summary>
    [Guid("EB22AE64-2A8D-4B5D-A7F5-988C841A8F1A")]
    [DataContract(Namespace = "")]
    public class GHCardInfoResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// Keyed by location, so it holds at most one entry per location: with a Dictionary, Add
        /// with a repeated key throws and the indexer replaces the entry. Each value's own Location
        /// is not checked against its key, and the property itself may be null.
        /// </summary>
        [DataMember]
        public IDictionary<GHCardLocation, GHCardInserted>? CardInfo { get; set; }
    }

    [Guid("32856C24-D0F5-46F6-BB57-F40CFBBF3B69")]
    [DataContract(Namespace = "")]
    public class GHCardEjected : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// Defaults to false, so a message built without setting it reports the card as not
        /// ejected.
        /// </summary>
        [DataMember]
        public bool IsCardEjected { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("49003D19-3587-459D-9CE5-621CB5CE087A")]
    [DataContract(Namespace = "")]
    public class GHCardFailure : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    /// <summary>
    /// Carries only the base members; the message names no card location.
    /// </summary>
    [Guid("49476F02-F034-4F19-AAA7-3E204E3568BA")]
    [DataContract(Namespace = "")]
    public class GHCardMethodsDownloaded : BaseVIExtensionMessage
    {
    }

    [Guid("FDF5859D-C3BF-4A23-9474-582112BD3C8F")]
    [DataContract(Namespace = "")]
    public class GHCardPositionOptimized : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// IsCancelled and IsCardPositionOptimized are separate flags, both false by default; the
        /// type does not define how they combine.
        /// </summary>
        [DataMember]
        public bool IsCancelled { get; set; }

        [DataMember]
        public bool IsCardPositionOptimized { get; set; }

        /// <summary>
        /// The optimization state the card had reached when an error stopped it.
        /// </summary>
        [DataMember]
        public OptimizationState StateBeforeError { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("EDF9CB31-FF1D-4A29-824D-AC4189B138B0")]
    [DataContract(Namespace = "")]
    public class GHActivateCardRequest : BaseVIExtensionMessage
    {
    }

    [Guid("D8D4791D-5DFE-4BDF-8AF1-8A05285F8313")]
    [DataContract(Namespace = "")]
    public class GHActivateCardResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// FlowRateInMicroLPM below starts at 0 in a new instance, not -1, so a sender has to set
        /// -1 explicitly to signal that no flow rate has been reported.
        /// </summary>
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// -1 when the LC has not reported a flow rate yet.
        /// </summary>
        [DataMember]
        public double FlowRateInMicroLPM { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("C42A8E84-0B00-43D4-A0ED-A9FB70B09D0A")]
    [DataContract(Namespace = "")]
    public class GHCurrentCardRequest : BaseVIExtensionMessage
    {
    }

    [Guid("0797258D-AC19-4A1C-B71E-082BC12480FF")]
    [DataContract(Namespace = "")]
    public class GHCurrentCardResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        /// <summary>
        /// A second location, separate from Location; the class does not require the two to differ.
        /// </summary>
        [DataMember]
        public GHCardLocation NextSampleCardLocation { get; set; }

        /// <summary>
        /// Both flags are false unless set; the validation response at the end of this file carries
        /// the same pair.
        /// </summary>
        [DataMember]
        public bool IsTandem { get; set; }

        [DataMember]
        public bool IsFailOverModeEnabled { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }

    [Guid("EF8FCDFB-0747-482C-B3EB-A5B777254D29")]
    [DataContract(Namespace = "")]
    public class GHCurrentCardSetTemperature : BaseVIExtensionMessage
    {
        /// <summary>
        /// A plain double with no range check, and the message names no card location.
        /// </summary>
        [DataMember]
        public double TemperatureInC { get; set; }
    }

    /// <summary>
    /// Asks which card a sequence row's method will run on.
    /// </summary>
    [Guid("7D2781AA-25EF-4FDC-9528-FD41A93A53DA")]
    [DataContract(Namespace = "")]
    public class GHCardLocationForMethodValidationRequest : BaseVIExtensionMessage
    {
        /// <summary>
        /// Both file names are nullable strings taken as given; nothing here checks that they are
        /// set or that the files exist.
        /// </summary>
        [DataMember]
        public string? MethFilename { get; set; }

        [DataMember]
        public string? SequenceFilename { get; set; }

        [DataMember]
        public int SequenceRowID { get; set; }
    }

    [Guid("A0D03F73-0975-4680-95FF-EBA054786970")]
    [DataContract(Namespace = "")]
    public class GHCardLocationForMethodValidationResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public GHCardLocation Location { get; set; }

        [DataMember]
        public bool IsTandem { get; set; }

        [DataMember]
        public bool IsFailOverModeEnabled { get; set; }

        [DataMember]
        public string? ErrorID { get; set; }

        [DataMember]
        public string? Error { get; set; }
    }
}
