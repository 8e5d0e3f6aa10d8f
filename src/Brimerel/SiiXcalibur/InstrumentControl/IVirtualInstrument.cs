using System;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    /// <summary>
    /// Value 3 is unused, so casting from an int may produce an unnamed member.
    /// </summary>
    public enum VIAuditLevel
    {
        Service = 0,
        Message = 1,
        Warning = 2,
        Error = 4,
        Abort = 5
    }

    public enum StartMode
    {

        // Summary:
        //     Indicates the device will be started normally by Xcalibur. In other words,
        //     in this mode, the device driver must simulate the Editor Idle, Prepare for
        //     acquisition, secondary injection initiate, and Start All commands itself (by
        //     virtue of returning True from its GetReadyStatus method and processing the Start
        //     method).
        StartDevice,
        //
        // Summary:
        //     Specifies the instrument is started by an external source (for example, a
        //     contact closure from an autosampler detects injection).
        ContactClosure
    }

    /// <summary>
    /// Flag values must stay powers of two so that they can be combined with bitwise OR.
    /// </summary>
    [Flags]
    public enum RunFlags
    {
        None = 0,

        MethodUnchanged = 0x0001,
    }

    public enum InstrumentType
    {
        MS = 0,

        LC = 1,

        GC = 2,

        AS = 3,

        Detector = 4,

        Other = 5
    }

    /// <summary>
    /// Members carry implicit values from 0 upward, so inserting one in the middle renumbers every
    /// member that follows it.
    /// </summary>
    public enum VirInstStatus
    {
        Initializing,

        ReadyToDownload,

        Downloading,

        PreparingForRun,

        ReadyForRun,

        WaitingForContactClosure,

        Running,

        PostRun,

        Error,

        Busy,

        NotConnected,

        Standby,

        Off,

        ServerFailed,

        LampWarmup,

        NotReady,

        DirectControl

    };

    /// <summary>
    /// Numbering starts at 1, so default(OperatingMode) is 0 and matches no named mode.
    /// </summary>
    public enum OperatingMode
    {
        On = 1,

        Off = 2,

        Standby = 3
    }

    public interface IVirtualInstrument
    {
        bool Initialize();

        VirInstStatus GetStatus();

        bool ChangeOperatingMode(OperatingMode newMode);

        bool Lock();

        bool Unlock();

        string ValidateMethod(string methodFileName, string sequenceFileName, int sequenceRow);

        /// <summary>
        /// sampleRow selects a row in the sequence file; StartMode decides whether the run begins
        /// on StartRun or waits for a contact closure.
        /// </summary>
        bool PrepareForRun(string rawFileName, string methodFileName, string sequencFileName, int sampleRow,
            StartMode startMode, string vial, double injectionVolume, RunFlags flags);

        bool StartRun();

        bool StopRun();

        bool InstrumentHasStopped(InstrumentType instType);

        /// <summary>
        /// Returns an array of messages for each call.
        /// </summary>
        IVIAuditMessage[] GetNextAuditMessages();
    }
}
