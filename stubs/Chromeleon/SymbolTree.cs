// Stand-in for the instrument service host's SDK: the nodes of an instrument's symbol tree (devices,
// properties with their types and values, commands) and the value types handed to clients.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Brimerel.Chromeleon.Sdk.Interfaces.Types;

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols
{
    /// <summary>
    /// A symbol of the tree; the root has an empty path, every other symbol the dotted names from the root.
    /// </summary>
    public class SymbolNode : ISymbol
    {
        private readonly List<ISymbol> m_Children = new List<ISymbol>();

        /// <summary>Creates the symbol and adds it to its parent.</summary>
        public SymbolNode(string name, SymbolNode parent)
        {
            Name = name;
            ParentNode = parent;
            Path = parent == null || parent.Path.Length == 0 ? (parent == null ? string.Empty : name) : parent.Path + "." + name;
            parent?.m_Children.Add(this);
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <summary>Dotted path from the root.</summary>
        public string Path { get; }

        /// <inheritdoc/>
        public IEnumerable<ISymbol> Children => m_Children;

        /// <inheritdoc/>
        public ISymbol Parent => ParentNode;

        internal SymbolNode ParentNode { get; }

        /// <summary>The device this symbol belongs to (itself for a device), null above the devices.</summary>
        public DeviceNode Device => this as DeviceNode ?? ParentNode?.Device;

        /// <inheritdoc/>
        public ISymbol FindChild(string name)
        {
            return m_Children.FirstOrDefault(item => item.Name == name);
        }
    }

    /// <summary>
    /// A device; a device with a channel type is a detector channel.
    /// </summary>
    public class DeviceNode : SymbolNode, IDevice
    {
        /// <summary>Creates the device.</summary>
        public DeviceNode(string name, SymbolNode parent, string channelType, string signalUnit)
            : base(name, parent)
        {
            ChannelType = channelType;
            SignalUnit = signalUnit;
        }

        /// <summary>"UvVis", "Analog" or "3D" for a detector channel, else null.</summary>
        public string ChannelType { get; }

        /// <summary>Unit of a channel's signal.</summary>
        public string SignalUnit { get; }

        /// <summary>The device's generic names and the properties they stand for.</summary>
        public Dictionary<string, PropertyNode> Generics { get; } = new Dictionary<string, PropertyNode>();
    }

    /// <summary>
    /// A property: numeric (with unit, digits, range, discrete values) or text. Its value is guarded by
    /// the owning instrument.
    /// </summary>
    public class PropertyNode : SymbolNode, IStringProperty
    {
        /// <summary>Creates a numeric property.</summary>
        public PropertyNode(string name, SymbolNode parent, NumericType type, double? value, bool readOnly)
            : base(name, parent)
        {
            NumericType = type;
            Number = value;
            ReadOnly = readOnly;
        }

        /// <summary>Creates a text property.</summary>
        public PropertyNode(string name, SymbolNode parent, StringType type, string value, bool readOnly)
            : base(name, parent)
        {
            StringType = type;
            Text = value;
            ReadOnly = readOnly;
        }

        /// <summary>The numeric type, null for a text property.</summary>
        public NumericType NumericType { get; }

        /// <summary>The text type, null for a numeric property.</summary>
        public StringType StringType { get; }

        /// <summary>True for a numeric property.</summary>
        public bool IsNumeric => NumericType != null;

        /// <summary>True when clients cannot change it.</summary>
        public bool ReadOnly { get; }

        /// <summary>A numeric property's value.</summary>
        public double? Number { get; internal set; }

        /// <summary>A text property's value.</summary>
        public string Text { get; internal set; }

        /// <inheritdoc/>
        public string OnlineValue => IsNumeric ? (Number.HasValue ? Number.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty) : Text;
    }

    /// <summary>A parameter of a command and the property it writes.</summary>
    public class CommandParameter
    {
        /// <summary>Name.</summary>
        public string Name { get; set; }

        /// <summary>Path of the property the parameter's value goes to; null when none.</summary>
        public string TargetPath { get; set; }

        /// <summary>Unit of the parameter's value; empty for the target's own unit.</summary>
        public string Unit { get; set; }

        /// <summary>True when the parameter's text is written into the audit trail.</summary>
        public bool Audit { get; set; }
    }

    /// <summary>A value a command sets, possibly after a delay.</summary>
    public class CommandEffect
    {
        /// <summary>Property path.</summary>
        public string Path { get; set; }

        /// <summary>Value text.</summary>
        public string Value { get; set; }

        /// <summary>Delay in seconds.</summary>
        public double AfterSeconds { get; set; }
    }

    /// <summary>
    /// A command: writes its parameters to their properties, then sets its effects.
    /// </summary>
    public class CommandNode : SymbolNode
    {
        /// <summary>Creates the command.</summary>
        public CommandNode(string name, SymbolNode parent)
            : base(name, parent)
        {
        }

        /// <summary>Its parameters.</summary>
        public List<CommandParameter> Parameters { get; } = new List<CommandParameter>();

        /// <summary>Its effects in order.</summary>
        public List<CommandEffect> Effects { get; } = new List<CommandEffect>();
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Types
{
    /// <summary>
    /// The type of a numeric property.
    /// </summary>
    public class NumericType : ITypeNumeric
    {
        /// <summary>Creates the type.</summary>
        public NumericType(string unit, int digits, double? defaultValue, ValueRange range, IEnumerable<DiscreteValue> discreteValues)
        {
            Unit = unit ?? string.Empty;
            Digits = digits;
            Default = defaultValue;
            Range = range;
            DiscreteValues = discreteValues?.ToList();
        }

        /// <inheritdoc/>
        public string Unit { get; }

        /// <inheritdoc/>
        public int Digits { get; }

        /// <inheritdoc/>
        public double? Default { get; }

        /// <inheritdoc/>
        public ValueRange Range { get; }

        /// <inheritdoc/>
        public IEnumerable<DiscreteValue> DiscreteValues { get; }
    }

    /// <summary>A numeric value read from a property.</summary>
    public class NumericValue : INumericValue
    {
        /// <summary>Creates it.</summary>
        public NumericValue(double? value, ITypeNumeric type)
        {
            Value = value;
            CmType = type;
        }

        /// <inheritdoc/>
        public double? Value { get; }

        /// <inheritdoc/>
        public ITypeNumeric CmType { get; }
    }

    /// <summary>A text value read from a property.</summary>
    public class StringValue : IStringValue
    {
        /// <summary>Creates it.</summary>
        public StringValue(string value, StringType type)
        {
            Value = value;
            CmType = type;
        }

        /// <inheritdoc/>
        public string Value { get; }

        /// <inheritdoc/>
        public StringType CmType { get; }
    }
}
