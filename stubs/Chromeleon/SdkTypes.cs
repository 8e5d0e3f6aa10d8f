// Stand-in for the instrument service host's SDK: the interfaces, enumerations and small data types of
// Brimerel.Chromeleon.Sdk.* that the driver uses (symbols, values and their types, ready checks, audit
// trail, sequence queue, signal data points).
using System;
using System.Collections.Generic;

namespace Brimerel.Chromeleon.Sdk.Interfaces
{
    /// <summary>
    /// The sign-in scope of an SDK client: logon credentials, application token and the clients using it.
    /// </summary>
    public interface ISdkScopeManager
    {
        /// <summary>True once logon credentials have been given.</summary>
        bool CredentialsSet { get; }

        /// <summary>Gives the logon credentials.</summary>
        void SetLogonCredentials(string userName, System.Security.SecureString password);

        /// <summary>Gives the token that identifies the SII application.</summary>
        void SetSiiApplicationToken(string token);

        /// <summary>Registers a client of the scope.</summary>
        void AddReference(object client);

        /// <summary>Unregisters a client of the scope.</summary>
        void RemoveReference(object client);
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments
{
    /// <summary>How a property value is turned into text.</summary>
    public enum PropertyValueFormatOption
    {
        /// <summary>The plain value, invariant culture, without unit.</summary>
        NoFormat
    }

    /// <summary>How a property value text is read.</summary>
    public enum PropertyValueParseOption
    {
        /// <summary>The text is a plain invariant number or a discrete value's name.</summary>
        NoParse
    }

    /// <summary>What a method check covers.</summary>
    public enum MethodCheckOption
    {
        /// <summary>Every step against every device of the instrument.</summary>
        AllConnections
    }

    /// <summary>
    /// One finding of a ready check.
    /// </summary>
    public interface IReadyCheckResultItem
    {
        /// <summary>The finding's text.</summary>
        string Message { get; }

        /// <summary>Its severity.</summary>
        Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common.AuditLevel Level { get; }

        /// <summary>The device it concerns, empty when none.</summary>
        string DeviceName { get; }
    }

    /// <summary>
    /// A ready-check finding.
    /// </summary>
    public class ReadyCheckResultItem : IReadyCheckResultItem
    {
        /// <summary>Creates a finding.</summary>
        public ReadyCheckResultItem(Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common.AuditLevel level, string deviceName, string message)
        {
            Level = level;
            DeviceName = deviceName ?? string.Empty;
            Message = message;
        }

        /// <inheritdoc/>
        public string Message { get; }

        /// <inheritdoc/>
        public Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common.AuditLevel Level { get; }

        /// <inheritdoc/>
        public string DeviceName { get; }
    }

    /// <summary>
    /// The findings of a property change, command or method check; no items means it was fine.
    /// </summary>
    public class ReadyCheckResult
    {
        /// <summary>Creates the result from its findings.</summary>
        public ReadyCheckResult(IEnumerable<IReadyCheckResultItem> items)
        {
            Items = new List<IReadyCheckResultItem>(items);
        }

        /// <summary>The findings.</summary>
        public IEnumerable<IReadyCheckResultItem> Items { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common
{
    /// <summary>Severity of an audit-trail message or ready-check finding.</summary>
    public enum AuditLevel
    {
        /// <summary>Information.</summary>
        Normal,

        /// <summary>Warning.</summary>
        Warning,

        /// <summary>Error.</summary>
        Error,

        /// <summary>Error that stops the instrument.</summary>
        Fatal
    }

    /// <summary>What an audit-trail message is about.</summary>
    public enum AuditCategory
    {
        /// <summary>The instrument system.</summary>
        System,

        /// <summary>A property change.</summary>
        Property,

        /// <summary>A command.</summary>
        Command,

        /// <summary>An injection or the injection queue.</summary>
        Injection
    }

    /// <summary>
    /// One entry of the instrument's audit trail.
    /// </summary>
    public interface IAuditTrailMessage
    {
        /// <summary>Severity.</summary>
        AuditLevel Level { get; }

        /// <summary>Text.</summary>
        string Message { get; }

        /// <summary>Device the entry comes from, empty for the system.</summary>
        string Device { get; }

        /// <summary>Entry identifier.</summary>
        string Id { get; }

        /// <summary>Retention time in minutes when written during a run.</summary>
        double? RetentionTime { get; }

        /// <summary>Wall-clock time.</summary>
        DateTime Time { get; }

        /// <summary>What the entry is about.</summary>
        AuditCategory Category { get; }

        /// <summary>For a gradient step, the minutes from the previous step.</summary>
        double? GradientDuration { get; }

        /// <summary>For a gradient step, the value reached.</summary>
        string GradientEndValue { get; }

        /// <summary>Name of the changed property.</summary>
        string PropertyName { get; }

        /// <summary>Unit of the changed property.</summary>
        string PropertyUnit { get; }

        /// <summary>New value of the changed property.</summary>
        string PropertyValue { get; }

        /// <summary>True when written while the next sample was prepared (before its injection).</summary>
        bool IsOverlapped { get; }
    }

    /// <summary>
    /// An audit-trail entry.
    /// </summary>
    public class AuditTrailMessage : IAuditTrailMessage
    {
        /// <inheritdoc/>
        public AuditLevel Level { get; set; }

        /// <inheritdoc/>
        public string Message { get; set; }

        /// <inheritdoc/>
        public string Device { get; set; }

        /// <inheritdoc/>
        public string Id { get; set; }

        /// <inheritdoc/>
        public double? RetentionTime { get; set; }

        /// <inheritdoc/>
        public DateTime Time { get; set; }

        /// <inheritdoc/>
        public AuditCategory Category { get; set; }

        /// <inheritdoc/>
        public double? GradientDuration { get; set; }

        /// <inheritdoc/>
        public string GradientEndValue { get; set; }

        /// <inheritdoc/>
        public string PropertyName { get; set; }

        /// <inheritdoc/>
        public string PropertyUnit { get; set; }

        /// <inheritdoc/>
        public string PropertyValue { get; set; }

        /// <inheritdoc/>
        public bool IsOverlapped { get; set; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue
{
    /// <summary>Run state of a sequence in the instrument's queue.</summary>
    public enum SequenceQueueItemState
    {
        /// <summary>Running.</summary>
        Running,

        /// <summary>Stopped by a user.</summary>
        Stopped,

        /// <summary>Stopped by an instrument error.</summary>
        SystemError
    }

    /// <summary>How the queue is stopped.</summary>
    public enum StopOption
    {
        /// <summary>The instrument aborts the running injection; the sequence is kept.</summary>
        InstrumentAbortsAndSequenceNotAutoDisposed
    }

    /// <summary>
    /// A sequence in the instrument's queue.
    /// </summary>
    public interface ISequenceQueueItem
    {
        /// <summary>Its run state.</summary>
        SequenceQueueItemState RunState { get; }
    }

    /// <summary>
    /// Arguments of <see cref="SequenceQueueControl.InjectionRunStarted"/>.
    /// </summary>
    public class InjectionChangedEventArgs : EventArgs
    {
        /// <summary>Creates the arguments.</summary>
        public InjectionChangedEventArgs(string injectionUri)
        {
            InjectionUri = injectionUri;
        }

        /// <summary>The injection that started.</summary>
        public string InjectionUri { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols
{
    /// <summary>
    /// A node of the instrument's symbol tree.
    /// </summary>
    public interface ISymbol
    {
        /// <summary>Name, unique among its siblings.</summary>
        string Name { get; }

        /// <summary>Child symbols.</summary>
        IEnumerable<ISymbol> Children { get; }

        /// <summary>Parent symbol, null for the root.</summary>
        ISymbol Parent { get; }

        /// <summary>The child of this name, or null.</summary>
        ISymbol FindChild(string name);
    }

    /// <summary>A device symbol.</summary>
    public interface IDevice : ISymbol
    {
    }

    /// <summary>A property symbol that gives its value as text.</summary>
    public interface IStringProperty : ISymbol
    {
        /// <summary>The current value as text.</summary>
        string OnlineValue { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.RawData
{
    /// <summary>
    /// One point of a signal: for a 2D signal X is the retention time (min) and Y the signal; for a
    /// spectrum X is the wavelength (nm) and Y the absorbance (AU).
    /// </summary>
    public class DataPoint
    {
        /// <summary>Creates a point.</summary>
        public DataPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>X value.</summary>
        public double X { get; }

        /// <summary>Y value.</summary>
        public double Y { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Types
{
    /// <summary>
    /// Physical units the instrument's properties use. The numbers are fixed: clients cast them.
    /// </summary>
    public enum Unit
    {
        /// <summary>No or unknown unit.</summary>
        None = 0,
        /// <summary>Absorbance unit.</summary>
        AU = 1,
        /// <summary>Milli absorbance unit.</summary>
        MilliAU = 2,
        /// <summary>Micro absorbance unit.</summary>
        MicroAU = 3,
        /// <summary>Percent.</summary>
        Percent = 4,
        /// <summary>Minute.</summary>
        Minute = 5,
        /// <summary>Second.</summary>
        Second = 6,
        /// <summary>Millilitre per minute.</summary>
        MilliLiterPerMin = 7,
        /// <summary>Nanolitre per minute.</summary>
        NanoLiterPerMin = 8,
        /// <summary>Microlitre per minute.</summary>
        MicroLiterPerMin = 9,
        /// <summary>Microlitre per minute (other name).</summary>
        MicroLPM = MicroLiterPerMin,
        /// <summary>Microlitre.</summary>
        MicroLiter = 11,
        /// <summary>Millilitre.</summary>
        MilliLiter = 12,
        /// <summary>Nanolitre.</summary>
        NanoLiter = 13,
        /// <summary>Hertz.</summary>
        Hertz = 14,
        /// <summary>Degree Celsius.</summary>
        Cel = 20,
        /// <summary>Kelvin.</summary>
        Kelvin = 21,
        /// <summary>Degree Fahrenheit.</summary>
        Fahrenheit = 22,
        /// <summary>Micrometre.</summary>
        MicroM = 30,
        /// <summary>Nanometre.</summary>
        NanoM = 31,
        /// <summary>Millimetre.</summary>
        MilliM = 32,
        /// <summary>Centimetre.</summary>
        CM = 33,
        /// <summary>Metre.</summary>
        Meter = 34,
        /// <summary>Bar.</summary>
        Bar = 47,
        /// <summary>Pound-force per square inch.</summary>
        Psi = 48,
        /// <summary>Megapascal.</summary>
        MegaPascal = 49,
        /// <summary>Bar per minute.</summary>
        BarPerMin = 50,
        /// <summary>Psi per minute.</summary>
        PsiPerMin = 51,
        /// <summary>Megapascal per minute.</summary>
        MegaPascalPerMin = 52
    }

    /// <summary>A numeric value range.</summary>
    public class ValueRange
    {
        /// <summary>Creates the range.</summary>
        public ValueRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        /// <summary>Smallest allowed value.</summary>
        public double Minimum { get; }

        /// <summary>Largest allowed value.</summary>
        public double Maximum { get; }
    }

    /// <summary>A named allowed value.</summary>
    public class DiscreteValue
    {
        /// <summary>Creates the named value.</summary>
        public DiscreteValue(double value, string name)
        {
            Value = value;
            Name = name;
        }

        /// <summary>The number.</summary>
        public double Value { get; }

        /// <summary>Its name.</summary>
        public string Name { get; }
    }

    /// <summary>
    /// The type of a numeric property.
    /// </summary>
    public interface ITypeNumeric
    {
        /// <summary>Unit text, e.g. "µl/min".</summary>
        string Unit { get; }

        /// <summary>Decimal places.</summary>
        int Digits { get; }

        /// <summary>Default value.</summary>
        double? Default { get; }

        /// <summary>Allowed range, null when unlimited.</summary>
        ValueRange Range { get; }

        /// <summary>Allowed named values, null when any value in range is allowed.</summary>
        IEnumerable<DiscreteValue> DiscreteValues { get; }
    }

    /// <summary>The type of a text property.</summary>
    public class StringType
    {
        /// <summary>Creates the type.</summary>
        public StringType(string defaultValue)
        {
            Default = defaultValue;
        }

        /// <summary>Default value.</summary>
        public string Default { get; }
    }

    /// <summary>
    /// A numeric property's value with its type.
    /// </summary>
    public interface INumericValue
    {
        /// <summary>The value, null when not known.</summary>
        double? Value { get; }

        /// <summary>The type.</summary>
        ITypeNumeric CmType { get; }
    }

    /// <summary>
    /// A text property's value with its type.
    /// </summary>
    public interface IStringValue
    {
        /// <summary>The value.</summary>
        string Value { get; }

        /// <summary>The type.</summary>
        StringType CmType { get; }
    }

    /// <summary>
    /// Converts values between units of one kind.
    /// </summary>
    public interface IUnitConverter
    {
        /// <summary>The unit a text names; <see cref="Unit.None"/> when unknown.</summary>
        Unit GetUnit(string unitText);

        /// <summary>Converts from a unit text to a unit; false for unknown units or units of different kinds.</summary>
        bool TryConvert(string source, Unit destination, double value, out double converted);

        /// <summary>Converts from a unit to a unit text; false for unknown units or units of different kinds.</summary>
        bool TryConvert(Unit source, string destination, double value, out double converted);
    }

    /// <summary>A value with its unit.</summary>
    public class ValueUnitPair
    {
        /// <summary>Creates the pair.</summary>
        public ValueUnitPair(double value, Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        /// <summary>The value.</summary>
        public double Value { get; }

        /// <summary>Its unit.</summary>
        public Unit Unit { get; }
    }
}
