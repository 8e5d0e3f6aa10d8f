// Stand-in for the instrument service host's SDK: the instrument method read from its XML
// (Brimerel.Chromeleon.Sdk.Interfaces.Data and .Data.InstrumentMethodScript).
//
// Method XML: any root element; every STAGE element below it, in document order, is one stage:
//   <STAGE>
//     <NAME>Run</NAME>            stage name; "Inject" marks the injection, "StartRun"/"StopRun" the data window
//     <TIME>0</TIME>              optional stage time in minutes from the injection (default: its first time step's)
//     <TIMESTEP>
//       <TIME>2.5</TIME>          minutes from the injection
//       <STEP>
//         <PATH>Neo.PumpModule.Pump.%B.Value</PATH>   symbol path of a property or command
//         <VALUE>25</VALUE>                           value (empty for a command)
//         <UNIT>%</UNIT>                              optional; converted to the property's unit
//         (SYMBOL, USERLABEL, SDKTYPE and SESSION may be present and are kept as read)
//       </STEP>
//     </TIMESTEP>
//   </STAGE>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Brimerel.Chromeleon.Sdk.Interfaces.Data.InstrumentMethodScript;

namespace Brimerel.Chromeleon.Sdk.Interfaces.Data
{
    /// <summary>
    /// An instrument method.
    /// </summary>
    public interface IInstrumentMethod : IDisposable
    {
        /// <summary>The method's script.</summary>
        MethodScript Script { get; }
    }

    /// <summary>
    /// The script of an instrument method: its stages.
    /// </summary>
    public class MethodScript
    {
        internal MethodScript(StageCollection stages)
        {
            Stages = stages;
        }

        /// <summary>The stages in run order.</summary>
        public StageCollection Stages { get; }
    }

    /// <summary>
    /// The stages of a script.
    /// </summary>
    public class StageCollection : IEnumerable<IStage>
    {
        private readonly List<Stage> m_Stages = new List<Stage>();

        /// <summary>True when a stage of this name exists.</summary>
        public bool Contains(string name)
        {
            return m_Stages.Any(item => item.Name == name);
        }

        /// <summary>The stage of this name; an empty one is appended when there is none.</summary>
        public IStage GetOrInsertStage(string name)
        {
            var stage = m_Stages.FirstOrDefault(item => item.Name == name);
            if (stage == null)
            {
                double time = m_Stages.Count == 0 ? 0 : m_Stages.Last().Time.Minutes;
                stage = new Stage(name, time);
                m_Stages.Add(stage);
            }
            return stage;
        }

        internal void Add(Stage stage)
        {
            m_Stages.Add(stage);
        }

        /// <inheritdoc/>
        public IEnumerator<IStage> GetEnumerator()
        {
            return m_Stages.Cast<IStage>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// An instrument method read from XML.
    /// </summary>
    public class InstrumentMethod : IInstrumentMethod
    {
        private InstrumentMethod(MethodScript script)
        {
            Script = script;
        }

        internal event Action<InstrumentMethod> Disposed;

        /// <inheritdoc/>
        public MethodScript Script { get; }

        /// <summary>True once disposed.</summary>
        public bool IsDisposed { get; private set; }

        /// <summary>Reads a method from its XML (format in this file's header); throws XmlException on bad XML.</summary>
        public static InstrumentMethod Read(XmlReader reader)
        {
            var document = XDocument.Load(reader);
            var stages = new StageCollection();
            foreach (var stageElement in document.Descendants("STAGE"))
            {
                var timeSteps = stageElement.Elements("TIMESTEP").ToList();
                double firstStepTime = timeSteps.Count > 0 ? ReadMinutes(timeSteps[0]) : 0;
                var stage = new Stage(((string)stageElement.Element("NAME") ?? string.Empty).Trim(),
                                      stageElement.Element("TIME") != null ? ReadMinutes(stageElement) : firstStepTime);
                foreach (var timeStepElement in timeSteps)
                {
                    var timeStep = new TimeStep(stage, ReadMinutes(timeStepElement));
                    foreach (var stepElement in timeStepElement.Elements("STEP"))
                    {
                        timeStep.Add(new MethodStep(timeStep,
                            ((string)stepElement.Element("PATH") ?? string.Empty).Trim(),
                            ((string)stepElement.Element("VALUE") ?? string.Empty).Trim(),
                            ((string)stepElement.Element("UNIT") ?? string.Empty).Trim()));
                    }
                    stage.Add(timeStep);
                }
                stages.Add(stage);
            }
            return new InstrumentMethod(new MethodScript(stages));
        }

        private static double ReadMinutes(XElement element)
        {
            string text = ((string)element.Element("TIME") ?? "0").Trim();
            double minutes;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes))
            {
                throw new XmlException("Invalid TIME '" + text + "' in the instrument method.");
            }
            return minutes;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                Disposed?.Invoke(this);
            }
        }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Data.InstrumentMethodScript
{
    /// <summary>A time in a method.</summary>
    public class MethodTime
    {
        /// <summary>Creates the time.</summary>
        public MethodTime(double minutes)
        {
            Minutes = minutes;
        }

        /// <summary>Minutes from the injection.</summary>
        public double Minutes { get; }
    }

    /// <summary>
    /// A stage of a method.
    /// </summary>
    public interface IStage
    {
        /// <summary>Stage name.</summary>
        string Name { get; }

        /// <summary>Stage time.</summary>
        MethodTime Time { get; }

        /// <summary>Its time steps in time order.</summary>
        IEnumerable<ITimeStep> TimeSteps { get; }
    }

    /// <summary>
    /// A time step of a stage.
    /// </summary>
    public interface ITimeStep
    {
        /// <summary>Its time.</summary>
        MethodTime Time { get; }

        /// <summary>Its steps.</summary>
        IEnumerable<MethodStep> Steps { get; }

        /// <summary>The stage it belongs to.</summary>
        IStage Stage { get; }
    }

    /// <summary>The symbol a step addresses.</summary>
    public class StepSymbol
    {
        /// <summary>Creates it.</summary>
        public StepSymbol(string path)
        {
            Path = path;
        }

        /// <summary>Symbol path.</summary>
        public string Path { get; }
    }

    /// <summary>
    /// One step: a value for a property or a command call.
    /// </summary>
    public class MethodStep
    {
        /// <summary>Creates a step.</summary>
        public MethodStep(ITimeStep parent, string path, string value, string unit)
        {
            Parent = parent;
            Symbol = new StepSymbol(path);
            Value = value;
            Unit = unit;
        }

        /// <summary>The time step it belongs to.</summary>
        public ITimeStep Parent { get; }

        /// <summary>The symbol it addresses.</summary>
        public StepSymbol Symbol { get; }

        /// <summary>The value text.</summary>
        public string Value { get; }

        /// <summary>The value's unit text, empty when the property's own unit.</summary>
        public string Unit { get; }

        /// <summary>The value as a number, null when it is not one.</summary>
        public double? ValueAsDouble
        {
            get
            {
                double value;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
            }
        }
    }

    internal class Stage : IStage
    {
        private readonly List<ITimeStep> m_TimeSteps = new List<ITimeStep>();

        public Stage(string name, double minutes)
        {
            Name = name;
            Time = new MethodTime(minutes);
        }

        public string Name { get; }

        public MethodTime Time { get; }

        public IEnumerable<ITimeStep> TimeSteps => m_TimeSteps;

        public void Add(ITimeStep timeStep)
        {
            m_TimeSteps.Add(timeStep);
        }
    }

    internal class TimeStep : ITimeStep
    {
        private readonly List<MethodStep> m_Steps = new List<MethodStep>();

        public TimeStep(IStage stage, double minutes)
        {
            Stage = stage;
            Time = new MethodTime(minutes);
        }

        public MethodTime Time { get; }

        public IEnumerable<MethodStep> Steps => m_Steps;

        public IStage Stage { get; }

        public void Add(MethodStep step)
        {
            m_Steps.Add(step);
        }
    }
}
