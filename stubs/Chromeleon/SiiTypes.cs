// Stand-in for the instrument service host's SII (Brimerel.Chromeleon.Sii.Interfaces): the instrument,
// injection, method-properties, validation and signal interfaces and enumerations, the sequence queue of
// the SDK instrument (Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue) and the SII data types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.RawData;
using Brimerel.Chromeleon.Sii;

namespace Brimerel.Chromeleon.Sii.Interfaces
{
    /// <summary>State of one injection.</summary>
    public enum SiiInjectionStatus
    {
        /// <summary>Created, not yet started.</summary>
        Waiting,
        /// <summary>The method's pre-injection stages are being set.</summary>
        SettingMethod,
        /// <summary>The method is set; the injection can be made.</summary>
        Initialized,
        /// <summary>The inject stage is reached; the injection waits for its trigger.</summary>
        StageChanged,
        /// <summary>Injected; the run is going.</summary>
        Injected,
        /// <summary>The run has ended; the last data is being written.</summary>
        DataWriteCompleting,
        /// <summary>Done.</summary>
        Completed,
        /// <summary>Stopped before its end.</summary>
        Interrupted
    }

    /// <summary>Kind of injection.</summary>
    public enum SiiInjectionType
    {
        /// <summary>Smart startup run.</summary>
        SmartStartup,
        /// <summary>A sample injection.</summary>
        SingleStandard
    }

    /// <summary>Kind of a 2D channel.</summary>
    public enum SiiChannelType
    {
        /// <summary>UV/visible absorbance.</summary>
        UvVis = 0,
        /// <summary>Analog signal.</summary>
        Analog = 1
    }

    /// <summary>State of a signal carried by a data package.</summary>
    public enum SiiSignalState
    {
        /// <summary>More data follows.</summary>
        Running,
        /// <summary>The signal has ended; this is its last package.</summary>
        Disposed,
        /// <summary>The signal was aborted; the package has an error message and no data.</summary>
        Aborted
    }

    /// <summary>State of the injection collection (the instrument's injection queue).</summary>
    public enum InjectionCollectionState
    {
        /// <summary>No collection.</summary>
        NotInitialized,
        /// <summary>Created, injections being added; also while a smart startup sets its method.</summary>
        Initializing,
        /// <summary>Methods being downloaded to the instrument.</summary>
        Downloading,
        /// <summary>Methods downloaded.</summary>
        Prepared,
        /// <summary>Injections are queued and run.</summary>
        Queued,
        /// <summary>Smart startup: waiting for stable run conditions.</summary>
        StabilizingRunCondition,
        /// <summary>Smart startup: run conditions stable.</summary>
        Stabilized,
        /// <summary>Smart startup done: ready to inject.</summary>
        StabilizedAndInjectable,
        /// <summary>Stopped by a user, an abort or an error.</summary>
        Interrupted
    }

    /// <summary>
    /// Error of the SII.
    /// </summary>
    public class SiiControlException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public SiiControlException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// An instrument system reached through the SII.
    /// </summary>
    public interface ISiiInstrument : IDisposable
    {
        /// <summary>The SDK view of the instrument.</summary>
        SdkInstrument SdkInstrument { get; }

        /// <summary>The instrument's injection control.</summary>
        SiiInjectionControl InjectionControl { get; }

        /// <summary>True when smart startup, standby and shutdown are supported.</summary>
        bool SupportsSmartX { get; }

        /// <summary>Raised with new audit-trail messages.</summary>
        event Action<IEnumerable<IAuditTrailMessage>> AuditTrailMessagesReceived;
    }

    /// <summary>
    /// One injection.
    /// </summary>
    public interface ISiiInjection
    {
        /// <summary>The client's tag: the sequence row (int).</summary>
        object Tag { get; }

        /// <summary>Name of its cached method.</summary>
        string MethodName { get; }

        /// <summary>Its state.</summary>
        SiiInjectionStatus Status { get; }

        /// <summary>What its method acquires and when.</summary>
        ISiiMethodProperties GetMethodProperties();
    }

    /// <summary>A detector channel a method acquires.</summary>
    public class SiiChannel
    {
        /// <summary>Creates it.</summary>
        public SiiChannel(SiiChannelType channelType, string name, string unit)
        {
            ChannelType = channelType;
            Name = name;
            Unit = unit;
        }

        /// <summary>Kind of channel (2D channels).</summary>
        public SiiChannelType ChannelType { get; }

        /// <summary>Channel name.</summary>
        public string Name { get; }

        /// <summary>Unit of its signal.</summary>
        public string Unit { get; }
    }

    /// <summary>
    /// What a method acquires and when.
    /// </summary>
    public interface ISiiMethodProperties
    {
        /// <summary>Start of data acquisition, from the injection.</summary>
        TimeSpan StartTime { get; }

        /// <summary>End of data acquisition, from the injection.</summary>
        TimeSpan StopTime { get; }

        /// <summary>2D channels acquired.</summary>
        IEnumerable<SiiChannel> Channels2D { get; }

        /// <summary>3D channels acquired.</summary>
        IEnumerable<SiiChannel> Channels3D { get; }
    }

    /// <summary>
    /// Result of a validation; valid when it has no Error or Fatal item.
    /// </summary>
    public interface ISiiValidationResult
    {
        /// <summary>True when valid.</summary>
        bool IsValid { get; }

        /// <summary>The findings.</summary>
        IEnumerable<IReadyCheckResultItem> Items { get; }
    }

    /// <summary>
    /// A package of 2D signal data.
    /// </summary>
    public interface ISiiSignal2DDataPackage
    {
        /// <summary>State of the signal.</summary>
        SiiSignalState State { get; }

        /// <summary>Points: X retention time (min), Y signal in the channel's unit.</summary>
        IEnumerable<DataPoint> DataPoints { get; }

        /// <summary>Why the signal was aborted.</summary>
        string ErrorMessage { get; }
    }

    /// <summary>
    /// One spectrum of a 3D signal.
    /// </summary>
    public interface ISiiSignal3DDataPackage : ISiiSignal2DDataPackage
    {
        /// <summary>Retention time of the spectrum (min); points are X wavelength (nm), Y absorbance (AU).</summary>
        double RetentionTime { get; }
    }

    /// <summary>A validation result.</summary>
    public class SiiValidationResult : ISiiValidationResult
    {
        /// <summary>Creates it from its findings.</summary>
        public SiiValidationResult(IEnumerable<IReadyCheckResultItem> items)
        {
            Items = items.ToList();
        }

        /// <inheritdoc/>
        public bool IsValid => !Items.Any(item => item.Level >= AuditLevel.Error);

        /// <inheritdoc/>
        public IEnumerable<IReadyCheckResultItem> Items { get; }
    }

    /// <summary>A signal data package.</summary>
    public class SiiSignalDataPackage : ISiiSignal3DDataPackage
    {
        /// <summary>Creates it.</summary>
        public SiiSignalDataPackage(SiiSignalState state, IEnumerable<DataPoint> dataPoints, string errorMessage, double retentionTime)
        {
            State = state;
            DataPoints = dataPoints.ToList();
            ErrorMessage = errorMessage ?? string.Empty;
            RetentionTime = retentionTime;
        }

        /// <inheritdoc/>
        public SiiSignalState State { get; }

        /// <inheritdoc/>
        public IEnumerable<DataPoint> DataPoints { get; }

        /// <inheritdoc/>
        public string ErrorMessage { get; }

        /// <inheritdoc/>
        public double RetentionTime { get; }
    }

    /// <summary>
    /// The injections of the collection; safe to use from several threads.
    /// </summary>
    public class SiiInjectionList : IEnumerable<ISiiInjection>
    {
        private readonly List<ISiiInjection> m_Items = new List<ISiiInjection>();

        /// <summary>Number of injections.</summary>
        public int Count
        {
            get
            {
                lock (m_Items)
                {
                    return m_Items.Count;
                }
            }
        }

        /// <summary>The injection at an index.</summary>
        public ISiiInjection this[int index]
        {
            get
            {
                lock (m_Items)
                {
                    return m_Items[index];
                }
            }
        }

        /// <summary>Appends an injection.</summary>
        public void Add(ISiiInjection injection)
        {
            lock (m_Items)
            {
                m_Items.Add(injection);
            }
        }

        /// <summary>Appends injections.</summary>
        public void AddRange(IEnumerable<ISiiInjection> injections)
        {
            lock (m_Items)
            {
                m_Items.AddRange(injections);
            }
        }

        /// <summary>Removes an injection.</summary>
        public bool Remove(ISiiInjection injection)
        {
            lock (m_Items)
            {
                return m_Items.Remove(injection);
            }
        }

        internal void Clear()
        {
            lock (m_Items)
            {
                m_Items.Clear();
            }
        }

        /// <inheritdoc/>
        public IEnumerator<ISiiInjection> GetEnumerator()
        {
            lock (m_Items)
            {
                return m_Items.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue
{
    /// <summary>A sequence in the queue.</summary>
    public class SequenceQueueItem : ISequenceQueueItem
    {
        /// <summary>Creates it.</summary>
        public SequenceQueueItem(string name)
        {
            Name = name;
        }

        /// <summary>Name of the sequence (the injection collection).</summary>
        public string Name { get; }

        /// <inheritdoc/>
        public SequenceQueueItemState RunState { get; internal set; }
    }

    /// <summary>
    /// The instrument's sequence queue.
    /// </summary>
    public class SequenceQueueControl
    {
        private readonly List<SequenceQueueItem> m_Items = new List<SequenceQueueItem>();
        private readonly EventDispatcher m_Dispatcher;

        internal SequenceQueueControl(EventDispatcher dispatcher)
        {
            m_Dispatcher = dispatcher;
        }

        /// <summary>Raised from the event thread when an injection's run starts.</summary>
        public event EventHandler<InjectionChangedEventArgs> InjectionRunStarted;

        /// <summary>Raised when a client stops the queue.</summary>
        internal event Action<StopOption> StopRequested;

        /// <summary>The sequences in the queue.</summary>
        public IEnumerable<ISequenceQueueItem> QueueItems
        {
            get
            {
                lock (m_Items)
                {
                    return m_Items.ToList();
                }
            }
        }

        /// <summary>Stops the queue: the running injection is aborted (asynchronously) and the sequence
        /// becomes Stopped.</summary>
        public void StopQueue(StopOption option)
        {
            StopRequested?.Invoke(option);
        }

        /// <summary>The running sequence of this name, added when there is none.</summary>
        internal SequenceQueueItem Run(string name)
        {
            lock (m_Items)
            {
                var item = m_Items.FirstOrDefault(entry => entry.RunState == SequenceQueueItemState.Running);
                if (item == null)
                {
                    item = new SequenceQueueItem(name) { RunState = SequenceQueueItemState.Running };
                    m_Items.Insert(0, item);
                }
                return item;
            }
        }

        /// <summary>Ends the running sequence with a state.</summary>
        internal void End(SequenceQueueItemState state)
        {
            lock (m_Items)
            {
                m_Items.Where(item => item.RunState == SequenceQueueItemState.Running).ToList().ForEach(item => item.RunState = state);
            }
        }

        internal void Clear()
        {
            lock (m_Items)
            {
                m_Items.Clear();
            }
        }

        internal void RaiseInjectionRunStarted(string injectionUri)
        {
            var handler = InjectionRunStarted;
            m_Dispatcher.Post(() => handler?.Invoke(this, new InjectionChangedEventArgs(injectionUri)));
        }
    }
}
