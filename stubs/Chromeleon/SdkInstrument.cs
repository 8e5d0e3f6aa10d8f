// Stand-in for the instrument service host's SDK: the instrument of an instrument system, built from the
// data file InstrumentSystem.xml beside the Stubs assembly. It answers symbol reads and writes with range
// checks, runs commands, checks methods, keeps who has control and writes the audit trail.
//
// Data file layout (root <InstrumentSystem uri name supportsSmartX>):
//   <Simulation .../>                        run simulation settings (read by SiiInjectionControl)
//   <Sample><Component .../></Sample>         the simulated sample (read by SiiInjectionControl)
//   <SmartStandby>/<SmartShutdown>            <Set path value/> applied by the smart standby/shutdown
//   <Device name [channel="UvVis|Analog|3D" signalUnit]>   a device, nestable
//   <Symbol name>                             a plain node (e.g. "%B" of "%B.Value")
//   <Property name [generic] type="Numeric|String" [unit digits min max default] value [readOnly]>
//       <Discrete value name/>                allowed named values; nested Property elements are sub-properties
//   <Generic name path/>                      a generic name of the enclosing device for a property elsewhere
//   <Command name><Parameter name [path unit audit]/><Set path value afterSeconds/></Command>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Brimerel.Chromeleon.Sdk.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Data;
using Brimerel.Chromeleon.Sdk.Interfaces.Data.InstrumentMethodScript;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments
{
    /// <summary>
    /// The SDK view of one instrument system.
    /// </summary>
    public class SdkInstrument : INotifyPropertyChanged
    {
        private readonly object m_Sync = new object();
        private readonly Dictionary<string, SymbolNode> m_Paths = new Dictionary<string, SymbolNode>(StringComparer.Ordinal);
        private readonly List<DeviceNode> m_Devices = new List<DeviceNode>();
        private readonly SymbolNode m_Root;
        private readonly Func<string> m_UserName;
        private int m_AuditCounter;

        internal SdkInstrument(XElement definition, Func<string> userName)
        {
            Definition = definition;
            m_UserName = userName;
            Name = (string)definition.Attribute("name") ?? string.Empty;
            m_Root = new SymbolNode(Name, null);
            var generics = new List<Tuple<DeviceNode, XElement>>();
            Load(definition, m_Root, null, generics);
            foreach (var generic in generics)
            {
                var property = Resolve((string)generic.Item2.Attribute("path")) as PropertyNode;
                if (property == null)
                {
                    throw new InvalidOperationException("Generic name " + (string)generic.Item2.Attribute("name") + " names no property.");
                }
                generic.Item1.Generics[(string)generic.Item2.Attribute("name")] = property;
            }
            QueueControl = new SequenceQueueControl(Dispatcher);
            UpdatePressure();
        }

        /// <summary>Raised when a property of the instrument or one of its symbols changes (the symbol's path).</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised with each batch of audit-trail messages.</summary>
        internal event Action<IEnumerable<IAuditTrailMessage>> AuditTrailMessagesWritten;

        /// <summary>Raised when an instrument error stops the pump.</summary>
        internal event Action<string> InstrumentError;

        /// <summary>The instrument's name.</summary>
        public string Name { get; }

        /// <summary>The root of the symbol tree; its children are the devices.</summary>
        public ISymbol RootSymbol => m_Root;

        /// <summary>The user who has taken control, null when nobody.</summary>
        public string UserWithControl { get; private set; }

        /// <summary>The instrument's sequence queue.</summary>
        public SequenceQueueControl QueueControl { get; }

        internal XElement Definition { get; }

        internal EventDispatcher Dispatcher { get; } = new EventDispatcher();

        /// <summary>Run time in minutes while an injection runs, stamped on audit messages.</summary>
        internal double? RetentionTime { get; set; }

        /// <summary>True while the next sample is prepared before its injection.</summary>
        internal bool Overlapped { get; set; }

        /// <summary>Reads a text property through a device's generic name.</summary>
        public bool TryGetGenericSymbolValue(string deviceName, string genericName, out IStringValue value)
        {
            var property = FindGeneric(deviceName, genericName);
            lock (m_Sync)
            {
                value = property != null && !property.IsNumeric ? new StringValue(property.Text, property.StringType) : null;
            }
            return value != null;
        }

        /// <summary>Reads a numeric property through a device's generic name.</summary>
        public bool TryGetGenericSymbolValue(string deviceName, string genericName, out INumericValue value)
        {
            var property = FindGeneric(deviceName, genericName);
            lock (m_Sync)
            {
                value = property != null && property.IsNumeric ? new NumericValue(property.Number, property.NumericType) : null;
            }
            return value != null;
        }

        /// <summary>Sets a property through a device's generic name.</summary>
        public ReadyCheckResult SetGenericSymbolValue(string deviceName, string genericName, string value, bool ignoreWarnings)
        {
            var property = FindGeneric(deviceName, genericName);
            if (property == null)
            {
                return Result(ignoreWarnings, Error(deviceName, "Unknown symbol: generic name '" + genericName + "' of device '" + deviceName + "'."));
            }
            return Result(ignoreWarnings, ChangeValue(property, value, null).ToArray());
        }

        /// <summary>Reads a property's value as text.</summary>
        public bool TryGetPropertyValue(string path, PropertyValueFormatOption formatOption, out string value)
        {
            var property = Resolve(path) as PropertyNode;
            lock (m_Sync)
            {
                value = property?.OnlineValue;
            }
            return property != null;
        }

        /// <summary>Takes control of the instrument for the signed-in user.</summary>
        public void TakeControl()
        {
            SetUserWithControl(m_UserName() ?? Environment.UserName);
        }

        /// <summary>Gives up control of the instrument.</summary>
        public void ReleaseControl()
        {
            SetUserWithControl(null);
        }

        /// <summary>Changes a property given by its path.</summary>
        public ReadyCheckResult RequestPropertyChange(string path, string value, PropertyValueParseOption parseOption, bool ignoreWarnings)
        {
            var property = Resolve(path) as PropertyNode;
            if (property == null)
            {
                return Result(ignoreWarnings, Error(FirstSegment(path), "Unknown symbol: " + path));
            }
            return Result(ignoreWarnings, ChangeValue(property, value, null).ToArray());
        }

        /// <summary>Runs a command: its parameters are checked and written, then its effects are set.</summary>
        public ReadyCheckResult ExecuteCommand(string path, Dictionary<string, string> parameters, PropertyValueParseOption parseOption, bool ignoreWarnings)
        {
            var command = Resolve(path) as CommandNode;
            if (command == null)
            {
                return Result(ignoreWarnings, Error(FirstSegment(path), "Unknown command: " + path));
            }

            var items = new List<IReadyCheckResultItem>();
            var writes = new List<Tuple<PropertyNode, object>>();
            var auditTexts = new List<string>();
            foreach (var parameter in parameters ?? new Dictionary<string, string>())
            {
                var definition = command.Parameters.FirstOrDefault(item => item.Name == parameter.Key);
                if (definition == null)
                {
                    items.Add(Error(command.Device?.Name, "Unknown parameter '" + parameter.Key + "' of command " + path));
                    continue;
                }
                if (definition.Audit)
                {
                    auditTexts.Add(parameter.Value.Trim().Trim('"'));
                }
                if (definition.TargetPath != null)
                {
                    var target = (PropertyNode)Resolve(definition.TargetPath);
                    object parsed;
                    items.AddRange(CheckValue(target, parameter.Value, definition.Unit, true, out parsed));
                    writes.Add(Tuple.Create(target, parsed));
                }
            }
            if (items.Any(item => item.Level >= AuditLevel.Error))
            {
                return Result(ignoreWarnings, items.ToArray());
            }

            foreach (var write in writes)
            {
                Apply(write.Item1, write.Item2);
            }
            if (auditTexts.Any())
            {
                auditTexts.ForEach(text => Audit(AuditLevel.Normal, AuditCategory.Command, command.Device?.Name, text));
            }
            else
            {
                Audit(AuditLevel.Normal, AuditCategory.Command, command.Device?.Name,
                    path + " " + string.Join(" ", (parameters ?? new Dictionary<string, string>()).Select(item => item.Key + "=" + item.Value)));
            }
            foreach (var effect in command.Effects)
            {
                var target = (PropertyNode)Resolve(effect.Path);
                if (effect.AfterSeconds <= 0)
                {
                    ChangeValue(target, effect.Value, null, true);
                }
                else
                {
                    Task.Delay(TimeSpan.FromSeconds(effect.AfterSeconds)).ContinueWith(task => ChangeValue(target, effect.Value, null, true));
                }
            }
            return Result(ignoreWarnings, items.ToArray());
        }

        /// <summary>Checks every step of a method against the instrument: an unknown symbol, a read-only
        /// property or a bad value is an Error item.</summary>
        public ReadyCheckResult CheckMethod(IInstrumentMethod method, MethodCheckOption option)
        {
            var items = new List<IReadyCheckResultItem>();
            foreach (var stage in method.Script.Stages)
            {
                foreach (var timeStep in stage.TimeSteps)
                {
                    foreach (var step in timeStep.Steps)
                    {
                        items.AddRange(CheckStep(step));
                    }
                }
            }
            return new ReadyCheckResult(items);
        }

        /// <summary>The type of the autosampler's injection volume.</summary>
        public ITypeNumeric GetInjectVolumeType()
        {
            var property = Resolve(Setting("injectVolume")) as PropertyNode;
            return property?.NumericType;
        }

        /// <summary>Finds a symbol by its full path, or by a path that starts with a device's name.</summary>
        internal SymbolNode Resolve(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            SymbolNode symbol;
            if (m_Paths.TryGetValue(path, out symbol))
            {
                return symbol;
            }
            string first = FirstSegment(path);
            var device = m_Devices.FirstOrDefault(item => item.Name == first);
            return device != null && m_Paths.TryGetValue(device.Path + path.Substring(first.Length), out symbol) ? symbol : null;
        }

        /// <summary>A Simulation attribute of the data file.</summary>
        internal string Setting(string name)
        {
            return (string)Definition.Element("Simulation")?.Attribute(name);
        }

        /// <summary>The numeric value of the property at a path, in the given unit when one is given.</summary>
        internal double ReadNumber(string path, Unit unit = Unit.None)
        {
            var property = (PropertyNode)Resolve(path);
            double value;
            lock (m_Sync)
            {
                value = property.Number ?? 0;
            }
            double converted;
            return unit == Unit.None || !CmSdk.GetUnitConverter().TryConvert(property.NumericType.Unit, unit, value, out converted) ? value : converted;
        }

        /// <summary>The detector channels of the instrument.</summary>
        internal IEnumerable<DeviceNode> Channels => m_Devices.Where(item => item.ChannelType != null);

        /// <summary>Checks one method step.</summary>
        internal IEnumerable<IReadyCheckResultItem> CheckStep(MethodStep step)
        {
            var symbol = Resolve(step.Symbol.Path);
            string where = ((ITimeStep)step.Parent).Stage.Name + " " + step.Parent.Time.Minutes.ToString(CultureInfo.InvariantCulture) + " min: ";
            if (symbol == null)
            {
                return new[] { Error(FirstSegment(step.Symbol.Path), where + "Unknown symbol: " + step.Symbol.Path) };
            }
            var property = symbol as PropertyNode;
            if (property == null)
            {
                return symbol is CommandNode ? Enumerable.Empty<IReadyCheckResultItem>()
                    : new[] { Error(symbol.Device?.Name, where + step.Symbol.Path + " is neither a property nor a command.") };
            }
            object parsed;
            return CheckValue(property, step.Value, step.Unit, false, out parsed)
                .Select(item => new ReadyCheckResultItem(item.Level, item.DeviceName, where + item.Message)).ToList();
        }

        /// <summary>Checks a value for a property and, when fine, sets it.</summary>
        internal List<IReadyCheckResultItem> ChangeValue(PropertyNode property, string text, string unit, bool internalChange = false, double? gradientDuration = null)
        {
            object parsed;
            var items = CheckValue(property, text, unit, internalChange, out parsed);
            if (!items.Any(item => item.Level >= AuditLevel.Error))
            {
                Apply(property, parsed, gradientDuration);
            }
            return items;
        }

        /// <summary>Sets a numeric value without checks (readbacks driven by the simulation).</summary>
        internal void SetReadback(string path, double value)
        {
            var property = (PropertyNode)Resolve(path);
            lock (m_Sync)
            {
                if (property.Number == value)
                {
                    return;
                }
                property.Number = value;
            }
            RaisePropertyChanged(property.Path);
            if (property.Path == Setting("flow") || property.Path == Setting("percentB"))
            {
                UpdatePressure();
            }
        }

        /// <summary>Writes audit-trail messages and raises them from the event thread.</summary>
        internal void Audit(AuditLevel level, AuditCategory category, string device, string message, PropertyNode property = null, double? gradientDuration = null)
        {
            var entry = new AuditTrailMessage
            {
                Level = level,
                Category = category,
                Device = device ?? string.Empty,
                Message = message,
                Id = "SII" + Interlocked.Increment(ref m_AuditCounter).ToString("D6", CultureInfo.InvariantCulture),
                Time = DateTime.Now,
                RetentionTime = RetentionTime,
                IsOverlapped = Overlapped,
                PropertyName = property?.Path,
                PropertyUnit = property?.NumericType?.Unit,
                PropertyValue = property?.OnlineValue,
                GradientDuration = gradientDuration,
                GradientEndValue = gradientDuration.HasValue ? property?.OnlineValue : null
            };
            var handler = AuditTrailMessagesWritten;
            Dispatcher.Post(() => handler?.Invoke(new[] { entry }));
        }

        /// <summary>Checks a value for a property; parsed is the value to set when there is no Error item.</summary>
        internal List<IReadyCheckResultItem> CheckValue(PropertyNode property, string text, string unit, bool internalChange, out object parsed)
        {
            var items = new List<IReadyCheckResultItem>();
            string device = property.Device?.Name;
            parsed = null;
            text = (text ?? string.Empty).Trim();
            if (property.ReadOnly && !internalChange)
            {
                items.Add(Error(device, property.Path + " is read-only."));
                return items;
            }
            if (!property.IsNumeric)
            {
                parsed = text;
                return items;
            }

            var type = property.NumericType;
            var named = type.DiscreteValues?.FirstOrDefault(item => string.Equals(item.Name, text, StringComparison.OrdinalIgnoreCase));
            double value;
            if (named != null)
            {
                value = named.Value;
            }
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value))
            {
                items.Add(Error(device, "'" + text + "' is not a valid value of " + property.Path + "."));
                return items;
            }
            else if (!string.IsNullOrEmpty(unit) && unit != type.Unit
                && !CmSdk.GetTypeFactory().GetUnitConverter().TryConvert(CmSdk.GetUnitConverter().GetUnit(unit), type.Unit, value, out value))
            {
                items.Add(Error(device, "The unit '" + unit + "' does not convert to " + property.Path + "'s unit '" + type.Unit + "'."));
                return items;
            }

            if (type.Range != null && (value < type.Range.Minimum || value > type.Range.Maximum))
            {
                items.Add(Error(device, string.Format(CultureInfo.InvariantCulture, "The value {0} {1} of {2} is out of range {3} to {4}.",
                    value, type.Unit, property.Path, type.Range.Minimum, type.Range.Maximum)));
                return items;
            }
            if (type.DiscreteValues != null && type.DiscreteValues.Any() && !type.DiscreteValues.Any(item => item.Value == value))
            {
                items.Add(Error(device, string.Format(CultureInfo.InvariantCulture, "The value {0} of {1} is not one of {2}.",
                    text, property.Path, string.Join(", ", type.DiscreteValues.Select(item => item.Name)))));
                return items;
            }
            double rounded = Math.Round(value, type.Digits);
            if (rounded != value)
            {
                items.Add(new ReadyCheckResultItem(AuditLevel.Warning, device, string.Format(CultureInfo.InvariantCulture,
                    "The value {0} of {1} is rounded to {2}.", value, property.Path, rounded)));
            }
            parsed = rounded;
            return items;
        }

        private void Apply(PropertyNode property, object parsed, double? gradientDuration = null)
        {
            lock (m_Sync)
            {
                if (property.IsNumeric)
                {
                    property.Number = (double)parsed;
                }
                else
                {
                    property.Text = (string)parsed;
                }
            }
            string unit = property.IsNumeric ? property.NumericType.Unit : string.Empty;
            Audit(AuditLevel.Normal, AuditCategory.Property, property.Device?.Name, (property.Path + " = " + property.OnlineValue + " " + unit).Trim(), property, gradientDuration);
            RaisePropertyChanged(property.Path);
            if (property.Path == Setting("flow") || property.Path == Setting("percentB") || property.Path == Setting("pressureLimit"))
            {
                UpdatePressure();
            }
        }

        /// <summary>The pump pressure follows flow and %B; above the upper limit the pump stops.</summary>
        private void UpdatePressure()
        {
            double flow = ReadNumber(Setting("flow"), Unit.MicroLiterPerMin);
            double percentB = ReadNumber(Setting("percentB"));
            double bar = flow * double.Parse(Setting("barPerMicroLiterPerMin"), CultureInfo.InvariantCulture) * (1 - 0.4 * percentB / 100);
            var pressure = (PropertyNode)Resolve(Setting("pressure"));
            double value;
            CmSdk.GetUnitConverter().TryConvert(Unit.Bar, pressure.NumericType.Unit, bar, out value);
            SetReadback(pressure.Path, Math.Round(value, pressure.NumericType.Digits));
            if (value > ReadNumber(Setting("pressureLimit")))
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Pressure {0:0.0} {1} is above the upper limit; the pump flow is stopped.", value, pressure.NumericType.Unit);
                Audit(AuditLevel.Error, AuditCategory.System, pressure.Device?.Name, message);
                ChangeValue((PropertyNode)Resolve(Setting("flow")), "0", null, true);
                InstrumentError?.Invoke(message);
            }
        }

        private void SetUserWithControl(string user)
        {
            if (UserWithControl != user)
            {
                UserWithControl = user;
                RaisePropertyChanged(nameof(UserWithControl));
            }
        }

        private void RaisePropertyChanged(string name)
        {
            var handler = PropertyChanged;
            Dispatcher.Post(() => handler?.Invoke(this, new PropertyChangedEventArgs(name)));
        }

        private PropertyNode FindGeneric(string deviceName, string genericName)
        {
            PropertyNode property = null;
            m_Devices.FirstOrDefault(item => item.Name == deviceName)?.Generics.TryGetValue(genericName ?? string.Empty, out property);
            return property;
        }

        private static ReadyCheckResult Result(bool ignoreWarnings, params IReadyCheckResultItem[] items)
        {
            return new ReadyCheckResult(items.Where(item => !ignoreWarnings || item.Level != AuditLevel.Warning));
        }

        private static IReadyCheckResultItem Error(string device, string message)
        {
            return new ReadyCheckResultItem(AuditLevel.Error, device, message);
        }

        private static string FirstSegment(string path)
        {
            int dot = (path ?? string.Empty).IndexOf('.');
            return dot < 0 ? path ?? string.Empty : path.Substring(0, dot);
        }

        private void Load(XElement element, SymbolNode parent, DeviceNode device, List<Tuple<DeviceNode, XElement>> generics)
        {
            foreach (var child in element.Elements())
            {
                string name = (string)child.Attribute("name");
                SymbolNode node = null;
                switch (child.Name.LocalName)
                {
                    case "Device":
                        var newDevice = new DeviceNode(name, parent, (string)child.Attribute("channel"), (string)child.Attribute("signalUnit"));
                        m_Devices.Add(newDevice);
                        node = newDevice;
                        break;
                    case "Symbol":
                        node = new SymbolNode(name, parent);
                        break;
                    case "Property":
                        node = LoadProperty(child, parent);
                        if (child.Attribute("generic") != null)
                        {
                            device.Generics[(string)child.Attribute("generic")] = (PropertyNode)node;
                        }
                        break;
                    case "Generic":
                        generics.Add(Tuple.Create(device, child));
                        break;
                    case "Command":
                        var command = new CommandNode(name, parent);
                        command.Parameters.AddRange(child.Elements("Parameter").Select(item => new CommandParameter
                        {
                            Name = (string)item.Attribute("name"),
                            TargetPath = (string)item.Attribute("path"),
                            Unit = (string)item.Attribute("unit"),
                            Audit = (bool?)item.Attribute("audit") ?? false
                        }));
                        command.Effects.AddRange(child.Elements("Set").Select(item => new CommandEffect
                        {
                            Path = (string)item.Attribute("path"),
                            Value = (string)item.Attribute("value"),
                            AfterSeconds = (double?)item.Attribute("afterSeconds") ?? 0
                        }));
                        node = command;
                        break;
                }
                if (node != null)
                {
                    m_Paths[node.Path] = node;
                    if (!(node is CommandNode))
                    {
                        Load(child, node, node as DeviceNode ?? device, generics);
                    }
                }
            }
        }

        private static PropertyNode LoadProperty(XElement element, SymbolNode parent)
        {
            string name = (string)element.Attribute("name");
            bool readOnly = (bool?)element.Attribute("readOnly") ?? false;
            if ((string)element.Attribute("type") == "String")
            {
                return new PropertyNode(name, parent, new StringType((string)element.Attribute("default") ?? string.Empty), (string)element.Attribute("value") ?? string.Empty, readOnly);
            }
            var range = element.Attribute("min") != null ? new ValueRange((double)element.Attribute("min"), (double)element.Attribute("max")) : null;
            var discrete = element.Elements("Discrete").Select(item => new DiscreteValue((double)item.Attribute("value"), (string)item.Attribute("name"))).ToList();
            var type = new NumericType((string)element.Attribute("unit"), (int?)element.Attribute("digits") ?? 0, (double?)element.Attribute("default"), range, discrete.Any() ? discrete : null);
            return new PropertyNode(name, parent, type, (double?)element.Attribute("value"), readOnly);
        }
    }

    /// <summary>
    /// Raises the instrument's events, in order, from one worker thread, as a service's callbacks arrive.
    /// </summary>
    internal class EventDispatcher : IDisposable
    {
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();
        private readonly Thread m_Thread;

        public EventDispatcher()
        {
            m_Thread = new Thread(Run) { IsBackground = true, Name = "SII events" };
            m_Thread.Start();
        }

        public bool IsDispatcherThread => Thread.CurrentThread == m_Thread;

        public void Post(Action action)
        {
            try
            {
                m_Queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // disposed: the instrument connection is closed and raises nothing more
            }
        }

        public void Dispose()
        {
            m_Queue.CompleteAdding();
        }

        private void Run()
        {
            foreach (var action in m_Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("SII event handler failed: " + ex);
                }
            }
        }
    }
}
