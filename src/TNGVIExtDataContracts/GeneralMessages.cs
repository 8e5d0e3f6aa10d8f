/*
 * Defines data-contract messages derived from BaseVIExtensionMessage, each tagged with a fixed
 * Guid. They cover device status, reading and setting property values, running commands, reporting
 * errors and fetching symbol definitions. Values and symbols are polymorphic: abstract
 * PropertyValue and plain Symbol bases have generic subclasses. The KnownType lists name the
 * double, int, bool and string forms, so DataContractSerializer can read those through base-typed
 * members. Constructors fill the collections for objects built in code. DataContractSerializer
 * does not run constructors when it deserializes, so a collection absent from the payload arrives
 * as null.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

// ReSharper disable CheckNamespace
namespace TNGVIExtDataContracts
// ReSharper restore CheckNamespace
{
    [Guid("A2FA3D87-3476-4BC6-B8BA-9E007F38786E")]
    [DataContract(Namespace = "")]
    public class DeviceStatusRequest : BaseVIExtensionMessage
    {
    }

    [Guid("AD8127F7-53EB-45EA-A0F2-C3A1597724EB")]
    [DataContract(Namespace = "")]
    public class DeviceStatusResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// Nullable, so the response can carry true, false or no value.
        /// </summary>
        [DataMember]
        public bool? IsConnected { get; set; }
    }

    [Guid("B06B7E75-D962-4656-BED6-182879AA8205")]
    [DataContract(Namespace = "")]
    [KnownType(typeof(PropertyValue<double>))]
    [KnownType(typeof(PropertyValue<int>))]
    [KnownType(typeof(PropertyValue<bool>))]
    [KnownType(typeof(PropertyValue<string>))]
    public class PropertyValuesResponse : BaseVIExtensionMessage
    {
        public PropertyValuesResponse()
        {
            Values = new Dictionary<string, PropertyValue>();
        }

        /// <summary>
        /// Holds mixed value types under string keys. Each entry must be one of the
        /// PropertyValue&lt;T&gt; forms listed in KnownType to serialize.
        /// </summary>
        [DataMember]
        public IDictionary<string, PropertyValue> Values { get; set; }
    }

    [Guid("F61E95BC-5A2D-4F1B-8433-11A7F49C5545")]
    [DataContract(Namespace = "")]
    [KnownType(typeof(PropertyValue<double>))]
    [KnownType(typeof(PropertyValue<int>))]
    [KnownType(typeof(PropertyValue<bool>))]
    [KnownType(typeof(PropertyValue<string>))]
    public class SetPropertyValuesRequest : BaseVIExtensionMessage
    {
        public SetPropertyValuesRequest()
        {
            Values = new Dictionary<string, PropertyValue>();
        }

        [DataMember]
        public IDictionary<string, PropertyValue> Values { get; set; }
    }

    [Guid("576705B9-F3A6-48A4-8875-95988D749A28")]
    [DataContract(Namespace = "")]
    [KnownType(typeof(PropertyValue<double>))]
    [KnownType(typeof(PropertyValue<int>))]
    [KnownType(typeof(PropertyValue<bool>))]
    [KnownType(typeof(PropertyValue<string>))]
    public class ExecuteCommandRequest : BaseVIExtensionMessage
    {
        public ExecuteCommandRequest()
        {
            Parameters = new Dictionary<string, PropertyValue>();
        }

        /// <summary>
        /// Paired with the Parameters dictionary, which uses the same PropertyValue&lt;T&gt; forms
        /// as property values.
        /// </summary>
        [DataMember]
        public string? CommandId { get; set; }

        [DataMember]
        public IDictionary<string, PropertyValue> Parameters { get; set; }
    }

    [Guid("4D4B2399-DF81-48ED-9526-1094F1EA15C3")]
    [DataContract(Namespace = "")]
    public class ErrorResponse : BaseVIExtensionMessage
    {
        [DataMember]
        public string? ErrorMessage { get; set; }
    }
    
    [Guid("B8FE411F-F5C4-4F03-8339-DCFCD534C946")]
    [DataContract(Namespace = "")]
    public class GetSymbolsDefinitionRequest : BaseVIExtensionMessage
    {
        /// <summary>
        /// Nullable and unvalidated here; the receiver decides what an absent locale means.
        /// </summary>
        [DataMember]
        public string? Locale { get; set; }
    }

    [Guid("B5245360-87F1-4C6C-9F49-210BF5D8FE20")]
    [DataContract(Namespace = "")]
    [KnownType(typeof(Symbol<double>))]
    [KnownType(typeof(Symbol<int>))]
    [KnownType(typeof(Symbol<bool>))]
    [KnownType(typeof(Symbol<string>))]
    [KnownType(typeof(CommandSymbol))]
    public class GetSymbolsDefinitionResponse : BaseVIExtensionMessage
    {
        /// <summary>
        /// Symbols and SymbolGroups are separate lists; nothing in this class links one to the
        /// other.
        /// </summary>
        public GetSymbolsDefinitionResponse()
        {
            Symbols = new List<Symbol>();
            SymbolGroups = new List<SymbolGroup>();
        }

        [DataMember]
        public IList<Symbol> Symbols { get; set; }

        [DataMember]
        public IList<SymbolGroup> SymbolGroups { get; set; }
    }
    
    /// <summary>
    /// Repeats the KnownType list because its own Symbols member is typed as the base Symbol.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(Symbol<double>))]
    [KnownType(typeof(Symbol<int>))]
    [KnownType(typeof(Symbol<bool>))]
    [KnownType(typeof(Symbol<string>))]
    [KnownType(typeof(CommandSymbol))]
    public class SymbolGroup
    {
        public SymbolGroup()
        {
            Symbols = new List<Symbol>();
        }
        
        [DataMember]
        public string? Name { get; set; }
        
        [DataMember]
        public string? Description { get; set; }

        [DataMember]
        public string? Tooltip { get; set; }
        
        [DataMember]
        public IList<Symbol> Symbols { get; set; }
    }

    /// <summary>
    /// Non-generic metadata shared by value symbols and command symbols; the typed value, limits
    /// and named values live in Symbol&lt;T&gt;.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Symbol
    {
        [DataMember]
        public string? Id { get; set; }

        [DataMember]
        public string? Name { get; set; }

        [DataMember]
        public string? Description { get; set; }

        [DataMember]
        public string? Tooltip { get; set; }

        [DataMember]
        public string? Units { get; set; }

        [DataMember]
        public bool IsSettable { get; set; }

        [DataMember]
        public string? MeasuredValueId { get; set; }
    }

    /// <summary>
    /// Value, DefaultValue, MinValue and MaxValue are wrapped in PropertyValue&lt;T&gt; and are
    /// nullable, so each one can be absent independently. NamedValues maps a value of type T to a
    /// display string.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Symbol<T> : Symbol
    {
        public Symbol()
        {
            NamedValues = new Dictionary<T, string>();
        }

        [DataMember]
        public PropertyValue<T>? Value { get; set; }

        [DataMember]
        public PropertyValue<T>? DefaultValue { get; set; }

        [DataMember]
        public PropertyValue<T>? MinValue { get; set; }

        [DataMember]
        public PropertyValue<T>? MaxValue { get; set; }

        [DataMember]
        public byte DecimalPlaces { get; set; }

        [DataMember]
        public bool AllowNamedValuesOnly { get; set; }

        [DataMember]
        public IDictionary<T, string> NamedValues { get; set; }
    }

    /// <summary>
    /// Its KnownType list has no CommandSymbol entry, so Parameters resolves only the four generic
    /// symbol forms and plain Symbol.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(Symbol<double>))]
    [KnownType(typeof(Symbol<int>))]
    [KnownType(typeof(Symbol<bool>))]
    [KnownType(typeof(Symbol<string>))]
    public class CommandSymbol : Symbol
    {
        public CommandSymbol()
        {
            Parameters = new List<Symbol>();
        }

        [DataMember]
        public IList<Symbol> Parameters { get; set; }
    }

    /// <summary>
    /// Has no members; it exists as a common base so one dictionary can hold values of different T.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class PropertyValue
    {
    }

    [DataContract(Namespace = "")]
    public class PropertyValue<T> : PropertyValue
    {
        [DataMember]
        public T Value { get; set; }
    }
}
