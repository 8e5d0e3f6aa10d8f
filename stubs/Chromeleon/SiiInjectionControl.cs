// Stand-in for the instrument service host's SII: the injection control. It runs injections, smart
// startup, standby and shutdown on the simulated instrument, one at a time on a worker thread, and
// raises its events from the instrument's event thread. Time is compressed: a run minute lasts
// Simulation/@secondsPerMinute real seconds.
//
// An injection: SettingMethod (stages before "Inject" are set) -> Initialized -> StageChanged (the
// "Inject" stage is reached) -> the inject trigger (ContinueWithInjectStage after StartInjection(true);
// otherwise the external autosampler's contact closure Simulation/@contactClosureDelaySeconds later) ->
// Injected -> the run (steps at their times, %B ramps between its steps, 2D/3D data from StartRun to
// StopRun) -> last packages Disposed -> DataWriteCompleting -> Completed. A queue stop, an abort or an
// instrument error ends it as Interrupted after Aborted packages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

using Brimerel.Chromeleon.Sdk.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Data;
using Brimerel.Chromeleon.Sdk.Interfaces.Data.InstrumentMethodScript;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols;
using Brimerel.Chromeleon.Sdk.Interfaces.RawData;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.Chromeleon.Sii.Interfaces;

namespace Brimerel.Chromeleon.Sii
{
    /// <summary>
    /// The injection control of an instrument system.
    /// </summary>
    public class SiiInjectionControl
    {
        private const string InjectStageName = "Inject";
        private const string StartRunStageName = "StartRun";
        private const string StopRunStageName = "StopRun";

        private readonly SdkInstrument m_Instrument;
        private readonly string m_Uri;
        private readonly object m_Sync = new object();
        private readonly Dictionary<string, InstrumentMethod> m_Methods = new Dictionary<string, InstrumentMethod>();
        private readonly double m_SecondsPerMinute;
        private readonly double m_TickSeconds;
        private readonly double m_ContactClosureDelaySeconds;
        private InjectionCollectionState m_State = InjectionCollectionState.NotInitialized;
        private string m_CollectionName;
        private Thread m_Worker;
        private volatile bool m_Busy;
        private volatile bool m_ContinueRequested;
        private volatile string m_StopReason;
        private SequenceQueueItemState m_StopState;

        /// <summary>Thrown inside the worker when its work is stopped.</summary>
        private class StoppedException : Exception
        {
        }

        internal SiiInjectionControl(SdkInstrument instrument, string uri)
        {
            m_Instrument = instrument;
            m_Uri = uri;
            m_SecondsPerMinute = double.Parse(instrument.Setting("secondsPerMinute"), CultureInfo.InvariantCulture);
            m_TickSeconds = double.Parse(instrument.Setting("tickSeconds"), CultureInfo.InvariantCulture);
            m_ContactClosureDelaySeconds = double.Parse(instrument.Setting("contactClosureDelaySeconds"), CultureInfo.InvariantCulture);
            instrument.QueueControl.StopRequested += option => Stop("The queue was stopped by the user.", SequenceQueueItemState.Stopped, false);
            instrument.InstrumentError += message => Stop(message, SequenceQueueItemState.SystemError, false);
        }

        /// <summary>Raised when an injection's state changes.</summary>
        public event Action<ISiiInjection, SiiInjectionStatus> InjectionStatusChanged;

        /// <summary>Raised when the collection's state changes.</summary>
        public event Action<InjectionCollectionState> InjectionsStatusChanged;

        /// <summary>Raised with 2D data packages, keyed by channel name.</summary>
        public event Action<Dictionary<string, ISiiSignal2DDataPackage>> Signal2DReceived;

        /// <summary>Raised with spectra, keyed by 3D channel name.</summary>
        public event Action<Dictionary<string, List<ISiiSignal3DDataPackage>>> Signal3DReceived;

        /// <summary>The collection's state.</summary>
        public InjectionCollectionState InjectionsState => m_State;

        /// <summary>The injections of the collection.</summary>
        public SiiInjectionList Injections { get; } = new SiiInjectionList();

        /// <summary>Starts a new, empty collection.</summary>
        public void InitializeInjectionCollection(string name)
        {
            ThrowIfBusy();
            Injections.Clear();
            m_Instrument.QueueControl.Clear();
            m_CollectionName = name ?? "Queue" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            SetState(InjectionCollectionState.Initializing);
        }

        /// <summary>Reads a method and caches it under a name; returns the name to use for it.</summary>
        public string AddAndCacheMethod(XmlReader reader, string name)
        {
            var method = InstrumentMethod.Read(reader);
            lock (m_Sync)
            {
                m_Methods[name] = method;
            }
            return name;
        }

        /// <summary>Creates an injection of a cached method; a null volume means the method's or the
        /// autosampler's volume.</summary>
        public ISiiInjection CreateInjection(ValueUnitPair volume, string vial, SiiInjectionType injectionType, string methodName, int row)
        {
            InstrumentMethod method;
            lock (m_Sync)
            {
                if (methodName == null || !m_Methods.TryGetValue(methodName, out method))
                {
                    throw new SiiControlException("The method '" + methodName + "' is not cached.");
                }
            }
            return new SiiInjection(this, method, methodName, volume, vial, injectionType, row);
        }

        /// <summary>Starts the next waiting injection; with waitForInjectCommand it waits at its inject
        /// stage for <see cref="ContinueWithInjectStage"/>.</summary>
        public ISiiValidationResult StartInjection(bool waitForInjectCommand)
        {
            var injection = Injections.OfType<SiiInjection>().FirstOrDefault(item => item.Status == SiiInjectionStatus.Waiting);
            var items = new List<IReadyCheckResultItem>();
            if (m_State == InjectionCollectionState.NotInitialized || m_Busy || injection == null)
            {
                items.Add(Error(m_State == InjectionCollectionState.NotInitialized ? "The injection collection is not initialized."
                    : m_Busy ? "The instrument is busy." : "No injection waits to be started."));
                return new SiiValidationResult(items);
            }
            items.AddRange(m_Instrument.CheckMethod(injection.Method, MethodCheckOption.AllConnections).Items);
            if (injection.Volume != null)
            {
                var volumeProperty = (PropertyNode)m_Instrument.Resolve(m_Instrument.Setting("injectVolume"));
                object parsed;
                items.AddRange(m_Instrument.CheckValue(volumeProperty, injection.Volume.Value.ToString("R", CultureInfo.InvariantCulture),
                    UnitConverter.GetText(injection.Volume.Unit), false, out parsed));
            }
            var result = new SiiValidationResult(items);
            if (result.IsValid)
            {
                m_ContinueRequested = false;
                StartWorker(() => RunInjection(injection, waitForInjectCommand));
            }
            return result;
        }

        /// <summary>Lets the injection waiting at its inject stage inject.</summary>
        public void ContinueWithInjectStage()
        {
            if (!m_Busy)
            {
                throw new SiiControlException("No injection is running.");
            }
            m_ContinueRequested = true;
        }

        /// <summary>Ends the collection.</summary>
        public void FinalizeInjectionCollection()
        {
            if (m_State == InjectionCollectionState.NotInitialized)
            {
                throw new SiiControlException("The injection collection is not initialized.");
            }
            ThrowIfBusy();
            Injections.Clear();
            m_Instrument.QueueControl.Clear();
            SetState(InjectionCollectionState.NotInitialized);
        }

        /// <summary>Aborts what runs and waits until it has stopped; the collection becomes Interrupted.</summary>
        public void Abort()
        {
            Stop("The injection was aborted.", SequenceQueueItemState.Stopped, true);
            if (m_State != InjectionCollectionState.NotInitialized && m_State != InjectionCollectionState.Interrupted)
            {
                SetState(InjectionCollectionState.Interrupted);
            }
        }

        /// <summary>Runs a cached method as smart startup; reports StabilizedAndInjectable when done.</summary>
        public ISiiValidationResult ExecuteSmartStartup(string methodName)
        {
            InstrumentMethod method;
            lock (m_Sync)
            {
                m_Methods.TryGetValue(methodName ?? string.Empty, out method);
            }
            if (method == null || m_Busy)
            {
                return new SiiValidationResult(new[] { Error(m_Busy ? "The instrument is busy." : "The method '" + methodName + "' is not cached.") });
            }
            var result = new SiiValidationResult(m_Instrument.CheckMethod(method, MethodCheckOption.AllConnections).Items);
            if (result.IsValid)
            {
                if (m_State == InjectionCollectionState.NotInitialized)
                {
                    SetState(InjectionCollectionState.Initializing);
                }
                StartWorker(() => RunSmartStartup(method));
            }
            return result;
        }

        /// <summary>Sets the instrument's standby values.</summary>
        public ISiiValidationResult ExecuteSmartStandby()
        {
            return ApplySettings("SmartStandby", "Smart standby: the instrument is in standby.");
        }

        /// <summary>Sets the instrument's shutdown values.</summary>
        public ISiiValidationResult ExecuteSmartShutdown()
        {
            return ApplySettings("SmartShutdown", "Smart shutdown: the instrument is shut down.");
        }

        /// <summary>The acquisition window and channels of a method.</summary>
        internal ISiiMethodProperties GetMethodProperties(InstrumentMethod method)
        {
            var channels = ChannelsOf(method);
            return new SiiMethodProperties(
                TimeSpan.FromMinutes(StageTime(method, StartRunStageName) ?? 0),
                TimeSpan.FromMinutes(StopTime(method)),
                channels.Where(item => item.ChannelType != "3D").Select(item => new SiiChannel(
                    item.ChannelType == "Analog" ? SiiChannelType.Analog : SiiChannelType.UvVis, item.Name, item.SignalUnit)).ToList(),
                channels.Where(item => item.ChannelType == "3D").Select(item => new SiiChannel((SiiChannelType)(-1), item.Name, item.SignalUnit)).ToList());
        }

        /// <summary>Stops what runs without events, for the end of the connection.</summary>
        internal void Close()
        {
            Stop("The instrument connection was closed.", SequenceQueueItemState.Stopped, true);
        }

        private void RunInjection(SiiInjection injection, bool waitForInjectCommand)
        {
            var stages = injection.Method.Script.Stages.ToList();
            int injectIndex = stages.FindIndex(item => item.Name == InjectStageName);
            var queueItem = m_Instrument.QueueControl.Run(m_CollectionName);
            bool injected = false;
            var channels = ChannelsOf(injection.Method);
            try
            {
                if (m_State == InjectionCollectionState.Initializing)
                {
                    SetState(InjectionCollectionState.Downloading);
                    Pause(m_TickSeconds);
                    SetState(InjectionCollectionState.Prepared);
                    Pause(m_TickSeconds);
                }
                if (m_State != InjectionCollectionState.Queued)
                {
                    SetState(InjectionCollectionState.Queued);
                }

                m_Instrument.Overlapped = true;
                SetStatus(injection, SiiInjectionStatus.SettingMethod);
                foreach (var step in stages.Take(Math.Max(injectIndex, 0)).SelectMany(StepsOf))
                {
                    ApplyStep(step, null);
                }
                Pause(m_TickSeconds);
                SetStatus(injection, SiiInjectionStatus.Initialized);
                m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, "Inject stage reached for " + injection.MethodName + ".");
                SetStatus(injection, SiiInjectionStatus.StageChanged);
                if (waitForInjectCommand)
                {
                    while (!m_ContinueRequested)
                    {
                        Pause(0.02);
                    }
                }
                else
                {
                    Pause(m_ContactClosureDelaySeconds);
                    m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, "Inject contact closure received from the external autosampler.");
                }

                double volume = injection.Volume != null ? Convert(injection.Volume.Value, UnitConverter.GetText(injection.Volume.Unit), Unit.MicroLiter)
                    : m_Instrument.ReadNumber(m_Instrument.Setting("injectVolume"), Unit.MicroLiter);
                m_Instrument.Overlapped = false;
                m_Instrument.RetentionTime = 0;
                m_Instrument.QueueControl.RaiseInjectionRunStarted(m_Uri + "/" + m_CollectionName + "/" + injection.Tag);
                m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, string.Format(CultureInfo.InvariantCulture,
                    "Injected {0} µl from vial {1}.", volume, string.IsNullOrEmpty(injection.Vial) ? "-" : injection.Vial));
                injected = true;
                SetStatus(injection, SiiInjectionStatus.Injected);

                RunTimeline(stages.Skip(injectIndex + 1).ToList(), injection.Method, channels, volume);

                SendFinalPackages(channels, SiiSignalState.Disposed, null);
                m_Instrument.RetentionTime = null;
                SetStatus(injection, SiiInjectionStatus.DataWriteCompleting);
                m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, "Injection of " + injection.MethodName + " completed.");
                m_Busy = false;
                SetStatus(injection, SiiInjectionStatus.Completed);
            }
            catch (StoppedException)
            {
                m_Instrument.RetentionTime = null;
                m_Instrument.Overlapped = false;
                m_Instrument.QueueControl.End(m_StopState);
                m_Instrument.Audit(AuditLevel.Warning, AuditCategory.Injection, null, m_StopReason);
                if (injected)
                {
                    SendFinalPackages(channels, SiiSignalState.Aborted, m_StopReason);
                }
                m_Busy = false;
                SetState(InjectionCollectionState.Interrupted);
                SetStatus(injection, SiiInjectionStatus.Interrupted);
            }
        }

        private void RunSmartStartup(InstrumentMethod method)
        {
            try
            {
                m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, "Smart startup started.");
                RunTimeline(method.Script.Stages.ToList(), method, new List<DeviceNode>(), 0);
                SetState(InjectionCollectionState.StabilizingRunCondition);
                Pause(5 * m_TickSeconds);
                SetState(InjectionCollectionState.Stabilized);
                Pause(m_TickSeconds);
                foreach (var injection in Injections.OfType<SiiInjection>().Where(item => item.Method == method))
                {
                    injection.Status = SiiInjectionStatus.Completed;
                }
                m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, "Smart startup done: the instrument is ready to inject.");
                m_Busy = false;
                SetState(InjectionCollectionState.StabilizedAndInjectable);
            }
            catch (StoppedException)
            {
                m_Instrument.Audit(AuditLevel.Warning, AuditCategory.Injection, null, m_StopReason);
                m_Busy = false;
                SetState(InjectionCollectionState.Interrupted);
            }
        }

        /// <summary>Runs stages in compressed time from retention time 0: steps at their times, %B ramps
        /// between its steps, data of the channels between the StartRun and StopRun times.</summary>
        private void RunTimeline(List<IStage> stages, InstrumentMethod method, List<DeviceNode> channels, double volume)
        {
            var steps = stages.SelectMany(StepsOf).OrderBy(item => item.Parent.Time.Minutes).ToList();
            string percentBPath = m_Instrument.Resolve(m_Instrument.Setting("percentB")).Path;
            var gradient = steps.Where(item => IsPath(item, percentBPath) && item.ValueAsDouble.HasValue).ToList();
            double start = StageTime(method, StartRunStageName) ?? 0;
            double stop = StopTime(method);
            double end = Math.Max(stop, steps.Select(item => item.Parent.Time.Minutes).DefaultIfEmpty(0).Max());
            var peaks = Peaks(volume);
            var nextPoint = channels.ToDictionary(item => item, item => start);
            var startedStages = new HashSet<IStage>();
            double? lastGradientTime = null;
            var clock = Stopwatch.StartNew();
            int next = 0;
            double time = 0;
            while (true)
            {
                time = Math.Min(end, clock.Elapsed.TotalSeconds / m_SecondsPerMinute);
                m_Instrument.SetReadback(m_Instrument.Setting("retention"), Math.Round(time, 3));
                if (m_Instrument.RetentionTime.HasValue)
                {
                    m_Instrument.RetentionTime = time;
                }
                foreach (var stage in stages.Where(item => item.Time.Minutes <= time && startedStages.Add(item)))
                {
                    m_Instrument.Audit(AuditLevel.Normal, AuditCategory.Injection, null, "Stage " + stage.Name + " started.");
                }
                for (; next < steps.Count && steps[next].Parent.Time.Minutes <= time; next++)
                {
                    double? duration = null;
                    if (gradient.Contains(steps[next]))
                    {
                        duration = steps[next].Parent.Time.Minutes - (lastGradientTime ?? steps[next].Parent.Time.Minutes);
                        lastGradientTime = steps[next].Parent.Time.Minutes;
                    }
                    ApplyStep(steps[next], duration);
                }
                RampGradient(gradient, time, percentBPath);
                SendData(channels, nextPoint, Math.Min(time, stop), peaks);
                if (time >= end)
                {
                    break;
                }
                Pause(m_TickSeconds);
            }
        }

        /// <summary>Between two %B steps, %B follows the straight line from the earlier to the later one.</summary>
        private void RampGradient(List<MethodStep> gradient, double time, string percentBPath)
        {
            var before = gradient.LastOrDefault(item => item.Parent.Time.Minutes <= time);
            var after = gradient.FirstOrDefault(item => item.Parent.Time.Minutes > time);
            if (before != null && after != null)
            {
                double t0 = before.Parent.Time.Minutes;
                double t1 = after.Parent.Time.Minutes;
                double value = before.ValueAsDouble.Value + (after.ValueAsDouble.Value - before.ValueAsDouble.Value) * (time - t0) / (t1 - t0);
                m_Instrument.SetReadback(percentBPath, Math.Round(value, 1));
            }
        }

        /// <summary>Raises the 2D points and spectra of each channel due up to a time.</summary>
        private void SendData(List<DeviceNode> channels, Dictionary<DeviceNode, double> nextPoint, double until, List<Peak> peaks)
        {
            var packages2D = new Dictionary<string, ISiiSignal2DDataPackage>();
            var packages3D = new Dictionary<string, List<ISiiSignal3DDataPackage>>();
            double baseline = m_Instrument.ReadNumber(m_Instrument.Setting("percentB"))
                * double.Parse(m_Instrument.Setting("baselineAUPerPercentB"), CultureInfo.InvariantCulture);
            foreach (var channel in channels)
            {
                double step = 1.0 / (ChannelNumber(channel, "DataCollectionRate") * 60);
                var times = new List<double>();
                for (double t = nextPoint[channel]; t <= until + 1e-9; t += step)
                {
                    times.Add(t);
                }
                if (times.Count == 0)
                {
                    continue;
                }
                nextPoint[channel] = times.Last() + step;
                if (channel.ChannelType == "3D")
                {
                    double min = ChannelNumber(channel, "MinWavelength");
                    double max = ChannelNumber(channel, "MaxWavelength");
                    double width = ChannelNumber(channel, "BunchWidth");
                    packages3D[channel.Name] = times.Select(t => (ISiiSignal3DDataPackage)new SiiSignalDataPackage(SiiSignalState.Running,
                        Enumerable.Range(0, (int)Math.Floor((max - min) / width) + 1)
                            .Select(i => new DataPoint(min + i * width, Convert(Absorbance(peaks, t, min + i * width) + baseline, "AU", channel.SignalUnit))),
                        null, t)).ToList();
                }
                else
                {
                    double wavelength = ChannelNumber(channel, "Wavelength");
                    packages2D[channel.Name] = new SiiSignalDataPackage(SiiSignalState.Running,
                        times.Select(t => new DataPoint(t, Convert(Absorbance(peaks, t, wavelength) + baseline, "AU", channel.SignalUnit))), null, times.Last());
                }
            }
            Raise(packages2D, packages3D);
        }

        private void SendFinalPackages(List<DeviceNode> channels, SiiSignalState state, string errorMessage)
        {
            double time = m_Instrument.RetentionTime ?? 0;
            Raise(channels.Where(item => item.ChannelType != "3D").ToDictionary(item => item.Name,
                    item => (ISiiSignal2DDataPackage)new SiiSignalDataPackage(state, new DataPoint[0], errorMessage, time)),
                channels.Where(item => item.ChannelType == "3D").ToDictionary(item => item.Name,
                    item => new List<ISiiSignal3DDataPackage> { new SiiSignalDataPackage(state, new DataPoint[0], errorMessage, time) }));
        }

        private void Raise(Dictionary<string, ISiiSignal2DDataPackage> packages2D, Dictionary<string, List<ISiiSignal3DDataPackage>> packages3D)
        {
            var handler2D = Signal2DReceived;
            var handler3D = Signal3DReceived;
            if (packages2D.Any())
            {
                m_Instrument.Dispatcher.Post(() => handler2D?.Invoke(packages2D));
            }
            if (packages3D.Any())
            {
                m_Instrument.Dispatcher.Post(() => handler3D?.Invoke(packages3D));
            }
        }

        /// <summary>A component's peak: retention time from its retention volume at the flow at injection.</summary>
        private class Peak
        {
            public double Time;
            public double Sigma;
            public double Height;
            public double MaxWavelength;
            public double BandWidth;
        }

        /// <summary>
        /// In this stub the signal is computed from the sample components in the data file, while a
        /// real instrument reports detector readings. A peak's time is its retention volume divided
        /// by the flow in µl/min, so 50 µl at 100 µl/min peaks at 0.5 min. With no positive flow or
        /// injected volume there are no peaks, and the channels carry only the %B baseline.
        /// </summary>
        private List<Peak> Peaks(double volume)
        {
            double flow = m_Instrument.ReadNumber(m_Instrument.Setting("flow"), Unit.MicroLiterPerMin);
            if (flow <= 0 || volume <= 0)
            {
                return new List<Peak>();
            }
            return m_Instrument.Definition.Element("Sample").Elements("Component").Select(item => new Peak
            {
                Time = (double)item.Attribute("retentionVolume") / flow,
                Sigma = (double)item.Attribute("retentionVolume") / flow * (double)item.Attribute("widthFraction"),
                Height = (double)item.Attribute("auPerMicroLiter") * volume,
                MaxWavelength = (double)item.Attribute("maxWavelength"),
                BandWidth = (double)item.Attribute("bandWidth")
            }).ToList();
        }

        private static double Absorbance(List<Peak> peaks, double time, double wavelength)
        {
            return peaks.Sum(peak => peak.Height
                * Math.Exp(-Math.Pow(time - peak.Time, 2) / (2 * peak.Sigma * peak.Sigma))
                * Math.Exp(-Math.Pow(wavelength - peak.MaxWavelength, 2) / (2 * peak.BandWidth * peak.BandWidth)));
        }

        private double ChannelNumber(DeviceNode channel, string property)
        {
            return m_Instrument.ReadNumber(channel.Path + "." + property);
        }

        private static double Convert(double value, string from, Unit to)
        {
            double converted;
            return CmSdk.GetUnitConverter().TryConvert(from, to, value, out converted) ? converted : value;
        }

        private static double Convert(double value, string from, string to)
        {
            double converted;
            return UnitConverter.Instance.TryConvert(from, to, value, out converted) ? converted : value;
        }

        private void ApplyStep(MethodStep step, double? gradientDuration)
        {
            var symbol = m_Instrument.Resolve(step.Symbol.Path);
            var property = symbol as PropertyNode;
            if (property != null)
            {
                m_Instrument.ChangeValue(property, step.Value, step.Unit, false, gradientDuration);
            }
            else if (symbol is CommandNode)
            {
                m_Instrument.ExecuteCommand(symbol.Path, new Dictionary<string, string>(), PropertyValueParseOption.NoParse, true);
            }
        }

        private ISiiValidationResult ApplySettings(string element, string done)
        {
            var settings = m_Instrument.Definition.Element(element).Elements("Set")
                .Select(item => Tuple.Create(m_Instrument.Resolve((string)item.Attribute("path")) as PropertyNode, (string)item.Attribute("value"), (string)item.Attribute("path"))).ToList();
            var items = new List<IReadyCheckResultItem>();
            if (m_Busy)
            {
                items.Add(Error("The instrument is busy."));
            }
            foreach (var setting in settings)
            {
                object parsed;
                items.AddRange(setting.Item1 == null ? new[] { Error("Unknown symbol: " + setting.Item3) }
                    : (IEnumerable<IReadyCheckResultItem>)m_Instrument.CheckValue(setting.Item1, setting.Item2, null, false, out parsed));
            }
            var result = new SiiValidationResult(items);
            if (result.IsValid)
            {
                settings.ForEach(setting => m_Instrument.ChangeValue(setting.Item1, setting.Item2, null));
                m_Instrument.Audit(AuditLevel.Normal, AuditCategory.System, null, done);
            }
            return result;
        }

        private List<DeviceNode> ChannelsOf(InstrumentMethod method)
        {
            var symbols = method.Script.Stages.SelectMany(StepsOf).Select(item => m_Instrument.Resolve(item.Symbol.Path)).Where(item => item != null).ToList();
            return m_Instrument.Channels.Where(channel => symbols.Any(symbol => IsWithin(symbol, channel))).ToList();
        }

        private static bool IsWithin(SymbolNode symbol, SymbolNode ancestor)
        {
            for (var node = symbol; node != null; node = node.ParentNode)
            {
                if (node == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsPath(MethodStep step, string path)
        {
            return m_Instrument.Resolve(step.Symbol.Path)?.Path == path;
        }

        private static IEnumerable<MethodStep> StepsOf(IStage stage)
        {
            return stage.TimeSteps.SelectMany(item => item.Steps);
        }

        private static double? StageTime(InstrumentMethod method, string name)
        {
            return method.Script.Stages.Contains(name) ? method.Script.Stages.GetOrInsertStage(name).Time.Minutes : (double?)null;
        }

        private static double StopTime(InstrumentMethod method)
        {
            return StageTime(method, StopRunStageName)
                ?? method.Script.Stages.SelectMany(StepsOf).Select(item => item.Parent.Time.Minutes).DefaultIfEmpty(0).Max();
        }

        private void StartWorker(ThreadStart work)
        {
            lock (m_Sync)
            {
                ThrowIfBusy();
                m_Busy = true;
                m_StopReason = null;
                m_Worker = new Thread(work) { IsBackground = true, Name = "SII injection" };
                m_Worker.Start();
            }
        }

        /// <summary>Asks the worker to stop; with wait, returns once it has.</summary>
        private void Stop(string reason, SequenceQueueItemState state, bool wait)
        {
            Thread worker;
            lock (m_Sync)
            {
                worker = m_Worker;
                if (m_Busy && m_StopReason == null)
                {
                    m_StopState = state;
                    m_StopReason = reason;
                }
            }
            if (worker == null || !m_Busy)
            {
                m_Instrument.QueueControl.End(state);
            }
            if (wait && worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
        }

        private void Pause(double seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                if (m_StopReason != null)
                {
                    throw new StoppedException();
                }
                Thread.Sleep(Math.Max(0, Math.Min(20, (int)(until - DateTime.UtcNow).TotalMilliseconds)));
            }
            while (DateTime.UtcNow < until);
            if (m_StopReason != null)
            {
                throw new StoppedException();
            }
        }

        private void ThrowIfBusy()
        {
            if (m_Busy)
            {
                throw new SiiControlException("The instrument is busy with an injection or smart startup.");
            }
        }

        private void SetState(InjectionCollectionState state)
        {
            m_State = state;
            var handler = InjectionsStatusChanged;
            m_Instrument.Dispatcher.Post(() => handler?.Invoke(state));
        }

        private void SetStatus(SiiInjection injection, SiiInjectionStatus status)
        {
            injection.Status = status;
            var handler = InjectionStatusChanged;
            m_Instrument.Dispatcher.Post(() => handler?.Invoke(injection, status));
        }

        private static IReadyCheckResultItem Error(string message)
        {
            return new ReadyCheckResultItem(AuditLevel.Error, string.Empty, message);
        }

        /// <summary>An injection.</summary>
        private class SiiInjection : ISiiInjection
        {
            private readonly SiiInjectionControl m_Control;

            public SiiInjection(SiiInjectionControl control, InstrumentMethod method, string methodName, ValueUnitPair volume, string vial, SiiInjectionType type, int row)
            {
                m_Control = control;
                Method = method;
                MethodName = methodName;
                Volume = volume;
                Vial = vial;
                Type = type;
                Tag = row;
            }

            public object Tag { get; }

            public string MethodName { get; }

            public SiiInjectionStatus Status { get; set; }

            public InstrumentMethod Method { get; }

            public ValueUnitPair Volume { get; }

            public string Vial { get; }

            public SiiInjectionType Type { get; }

            public ISiiMethodProperties GetMethodProperties()
            {
                return m_Control.GetMethodProperties(Method);
            }
        }

        /// <summary>A method's acquisition window and channels.</summary>
        private class SiiMethodProperties : ISiiMethodProperties
        {
            public SiiMethodProperties(TimeSpan start, TimeSpan stop, IEnumerable<SiiChannel> channels2D, IEnumerable<SiiChannel> channels3D)
            {
                StartTime = start;
                StopTime = stop;
                Channels2D = channels2D;
                Channels3D = channels3D;
            }

            public TimeSpan StartTime { get; }

            public TimeSpan StopTime { get; }

            public IEnumerable<SiiChannel> Channels2D { get; }

            public IEnumerable<SiiChannel> Channels3D { get; }
        }
    }
}
