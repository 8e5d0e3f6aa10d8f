/*
 * Implements the virtual-instrument interface a run queue host calls to initialize, validate
 * methods, prepare, start and stop runs, and poll status, turning each call into work on an SII
 * instrument's injection collection. Control calls and SDK event handlers report status by
 * enqueuing VirInstStatus values, and GetStatus hands them out one per poll while keeping the last
 * one as the repeat value. Preparing a run builds a window of cached injections from the sequence
 * file, identified by row through each injection's Tag, and opens raw-file writers for each 2D and
 * 3D channel plus audit, diagnostic and header-only status channels. The signal handlers then
 * stream data into those writers under a shared lock until Reset disposes them. Initialize must
 * run first: it creates the lazy instrument, the acquisition monitor and the VI extension agent,
 * which receives a table of delegates for device symbols, card events, stabilization and gradient
 * data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using log4net;
using log4net.Config;

using Brimerel.Chromeleon.Sdk.Common;
using Brimerel.Chromeleon.Sdk.Interfaces;
using Brimerel.Chromeleon.Sdk.Interfaces.Data;
using Brimerel.Chromeleon.Sdk.Interfaces.Data.InstrumentMethodScript;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols;
using Brimerel.Chromeleon.Sdk.Interfaces.RawData;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.Chromeleon.Sii;
using Brimerel.Chromeleon.Sii.Interfaces;
using AuditLevel = Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common.AuditLevel;

using BrimerelFisher.Agent.VIExtDataContract;

using BrimerelFisher.CommonCore.Data;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.Interfaces;
using BrimerelFisher.CommonCore.RawFileWriter;

using Brimerel.SiiXcalibur.Common;
using Brimerel.SiiXcalibur.InstrumentControl.Services;
using Brimerel.SiiXcalibur.InstrumentControl.VIExtension;
using Brimerel.SiiXcalibur.Win32;

// ReSharper disable once CheckNamespace
namespace Brimerel.SiiXcalibur.InstrumentControl
{
    /// <summary>
    /// Instrument Control DLL SII Xcalibur implementation.
    /// The Instrument Control DLL is responsible for controlling the instrument.  It provides an interface between the Xcalibur instrument
    /// control user interface software (Queue) and the device.  The Queue uses it to manage the instrument's operation, such as starting and stopping the device, 
    /// acquiring data from the device, and acquiring messages from the device.
    /// <para>
    /// IInstControl interface implementation.  IInstControl defines the interface to be used by the Xcalibur SDK.
    /// It provides a large part the mechanism that allows Xcalibur to communicate with the device controlling software.  It enables the software 
    /// to communicate with and manage the instrument's operation.  This interface is Instrument Control DLL vendor specific, and the Xcalibur SDK may load different 
    /// Instrument Control DLLs for different instrument models and manufactures.
    /// </para>
    /// </summary>
    public sealed class VirtualInstrument : IVirtualInstrument, IDisposable
    {
        /// <summary>GetAcquistionTime multiple instrument runs cache.
        /// </summary>
        /// <remarks>
        /// single threaded, not used simultaneously
        /// </remarks>
        private class GssMethodInfoCache
        {
            /// <summary>
            /// Backing list for GradientPoints. CacheGradientPoints clears and refills it in place,
            /// so the object GetGradientPoints hands out is this list unless something assigns the
            /// public GradientPoints setter.
            /// </summary>
            private readonly IList<TNGVIExtDataContracts.FlowGradient> m_GradientPoints = new List<TNGVIExtDataContracts.FlowGradient>();

            /// <summary>Constructor</summary>
            public GssMethodInfoCache()
            {
                // The readonly field only fixes the first list instance; all reads and writes go
                // through the GradientPoints property.
                GradientPoints = m_GradientPoints; // hide readonly
            }

            /// <summary>
            /// cached method file name
            /// </summary>
            public string MethodName { get; set; }

            /// <summary>
            /// cached acquisition time
            /// </summary>
            public double AcquisitionTime { get; set; }

            /// <summary>
            /// cached gradient points
            /// </summary>
            public IList<TNGVIExtDataContracts.FlowGradient> GradientPoints { get; set; }

        }

        /// <summary>
        /// SII startup and shutdown methods run as injections.  Code supporting these injections apply and remove semantic known from the method names.
        /// </summary>
        private static readonly string s_StartRun; // "StartRun"
        /// <summary>
        /// Stage names looked up in the method script; the acquisition time is the StopRun stage
        /// minutes minus the StartRun stage minutes, e.g. StartRun at 0.5 and StopRun at 60.5 gives
        /// 60.0.
        /// </summary>
        private static readonly string s_StopRun; // "StopRun"
        /// <summary>
        /// The stage holding the gradient time steps. Every other stage is searched only for the
        /// last %B step, which becomes the initial gradient point.
        /// </summary>
        private static readonly string s_RunStageName; // "Run"

        ///<summary>
        /// There is no begin and end acquistion indication other than these two methods.  This value indicates this case.
        ///</summary>
        private static readonly double s_NoAquisitionTime; // -1.0

        /// <summary>
        /// Acquisition cache is used across instrument method runs.  The method may not have begin acquisition / end pair.
        /// </summary>
        private readonly Lazy<GssMethodInfoCache> m_GssMethodInfoCache = new Lazy<GssMethodInfoCache>(CreateGssMethodInfoCache);

        /// <summary>
        /// First access creates the single cache through the Lazy. The cache lives for the life of
        /// this object, so GetAcquistionTime and GetGradientPoints both see what the latest
        /// GetGssMethodInfo call stored.
        /// </summary>
        private GssMethodInfoCache GatesHeadMethodInfoCache => m_GssMethodInfoCache.Value;

        /// <summary>
        /// Gradient delta time curve interpolation time resolution.
        /// </summary>
        private static readonly double s_GradientCurveInterpolationIncrement; // (1/60.0) one second

        //
        //e.g. <STEP>
        //      <SYMBOL>Neo</SYMBOL>
        //      <USERLABEL>%B</USERLABEL>
        //      <PATH>Neo.PumpModule.Pump.%B.Value</PATH>
        //      <SDKTYPE>Numeric</SDKTYPE>
        //      <VALUE>25</VALUE>
        //      <UNIT>%</UNIT>
        //      <SESSION />
        //      </STEP>
        //
        // Brittle and can break with Sii system  / device updates.
        private static readonly string s_RootName; // "Neo"
        /// <summary>
        /// Matched by exact string comparison against step.Symbol.Path in CacheGradientPoints; a
        /// step whose path differs in any character is not treated as a %B step.
        /// </summary>
        private static readonly string s_PercentBPath; // s_RootName + ".PumpModule.Pump.%B.Value";
        /// <summary>
        /// A step on this path sets the curve value applied to %B points in the same time step and
        /// in later time steps until another curve step appears.
        /// </summary>
        private static readonly string s_CurvePath; // s_RootName + ".PumpModule.Pump.Curve"

        //
        // Example device name hierarchy
        //
        // Neo
        //  SystemControllerModule
        //  ColumnCompartmentModule
        //    ColumnRole
        //    SeparationColumn1
        //    SeparationColumn2
        //   .....
        //
        private static readonly string s_SystemControllerDeviceName; // "SystemControllerModule"
        /// <summary>
        /// Device name used to read the nominal column temperature and, in GetLcType, to decide
        /// whether the system counts as Other.
        /// </summary>
        private static readonly string s_ColumnCompartmentDeviceName; // "ColumnCompartmentModule"
        /// <summary>
        /// Joins path parts, e.g. "Neo" + "." + "SystemControllerModule" + "." +
        /// "ConnectedNanoCart" in SetCardState.
        /// </summary>
        private static readonly string s_SymbolDelimiter; // "."

        /// <summary>
        /// With a column number of "1" or "2" this forms paths such as
        /// Neo.SystemControllerModule.SeparationColumn1.CurrentTemperature.
        /// </summary>
        private static readonly string s_SeparationColumnPrefix; // "SeparationColumn"
        /// <summary>
        /// Last segment of the separation column temperature path written by
        /// UpdateSymbolPerEpsilon.
        /// </summary>
        private static readonly string s_CurrentTemperature; // "CurrentTemperature"

        /// <summary>
        /// Card temperature update epsilon.  To reduce network traffic.  GSS plot temporal resolution trade-off.
        /// </summary>
        private static readonly double s_CardTemperatureEpsilon; // = 1.0

        /// <summary>
        /// Property written with the active card's location in SetCardState and read back by
        /// GetCardLocation.
        /// </summary>
        private static readonly string s_ConnectedNanoCart; // "ConnectedNanoCart" 

        /// <summary>
        /// Generic symbol on the column compartment device that receives the card temperature in
        /// SetCurrentCardTemperature.
        /// </summary>
        private static readonly string s_TemperatureNominalGeneric; // "temperatureNominal"
        /// <summary>
        /// Set to "On" right after the nominal temperature is written.
        /// </summary>
        private static readonly string s_TemperatureControlGeneric; // "temperatureControl"
        /// <summary>column pressure limit device suffix</summary>
        private static readonly string s_ColumnPressureLimitSuffix; // "ColumnPressureLimit"
        /// <summary>column flow limit device suffix</summary>
        private static readonly string s_ColumnFlowLimitSuffix; // "ColumnFlowLimit"
        /// <summary>column temperature limit device suffix</summary>
        private static readonly string s_ColumnTemperatureLimitSuffix; // "ColumnTemperatureLimit"
        /// <summary>column diameter device suffix</summary>
        private static readonly string s_ColumnDiameterSuffix; // "ColumnDiameter"
        /// <summary>column length device suffix</summary>
        private static readonly string s_ColumnLengthSuffix; // "ColumnLength"
        /// <summary>max pressure change per minute up</summary>
        private static readonly string s_ColumnPressureChangeLimitUp; // "ColumnPressureChangeLimitUp"
        /// <summary>max pressure change per minute down</summary>
        private static readonly string s_ColumnPressureChangeLimitDown; // "ColumnPressureChangeLimitDown"

        /// <summary>
        /// Last card failure text sent to the protocol. GetCardFailure compares against it so an
        /// identical failure is reported once; SetCardEjected clears it.
        /// </summary>
        private string m_CurrentCardErrorText = null;
        /// <summary>
        /// Last card state error text logged by SetCardState, used the same way to suppress
        /// repeats; also cleared on eject.
        /// </summary>
        private string m_CurrentCardStateErrorText = null;

        /// <summary>
        /// Looked for next to the executing assembly. When the file is missing, only an event log
        /// entry is written and the repository is not configured.
        /// </summary>
        private static readonly string s_Log4NetConfigurationFileName = "SiiXcalibur.log4net.config";
        /// <summary>
        /// One logger shared by all instances; the static constructor configures its repository
        /// before any instance exists.
        /// </summary>
        private static readonly ILog s_Logger = LogManager.GetLogger(typeof(VirtualInstrument));

        /// <summary>
        /// Event source name under which WriteEventLogEntry writes to the System log.
        /// </summary>
        private static readonly string s_EventLogSourceName = "SiiXcalibur Instrument Control";
        /// <summary>
        /// Created once per AppDomain; WriteEventLogEntry uses it even when logging setup fails, so
        /// failures still leave a trace.
        /// </summary>
        private static readonly EventLog s_WindowsEventLog = new EventLog("System", ".", s_EventLogSourceName);
        //
        // End log fields
        //
        private bool m_InstrumentSystemInitialized = false;
        #region Start up errors

        /// <summary>
        /// ConfigureLog4Net resets this repository when it already exists and creates it otherwise.
        /// </summary>
        private static readonly string s_RepositoryName = "Brimerel.SiiXcalibur.InstrumentControl";

        /// <summary>
        /// Set only after the required services have started; a later Initialize call then just
        /// queues ReadyToDownload and returns.
        /// </summary>
        private bool m_InitializationCalled;

        /// <summary>
        /// Created in Initialize; ValidateMethod reads IsConnected from it, so Initialize must have
        /// run before method validation.
        /// </summary>
        private AcqMonitor m_AcqMonitor;

        /// <summary>
        /// Result of the last missing-vial wait; the Interrupted branch of the injection status
        /// handler reads it to pick the stopped-run path.
        /// </summary>
        private bool m_VialMissing;
        /// <summary>
        /// When true, the next prepare reinitializes the injection collection and rebuilds the
        /// window instead of appending one row. Set after a stopped or missing-vial interruption.
        /// </summary>
        private bool m_RebuidCache;

        /// <summary>
        /// Product version of the host executable; becomes DriverVersion in each DeviceInfo and
        /// stays null when it cannot be read.
        /// </summary>
        private string m_ChromeleonVersion;
        /// <summary>
        /// Version of this assembly, reported as DriverVersion in the GSS module info.
        /// </summary>
        private Version m_SiiXcalVersion;

        /// <summary>
        /// Null when the agent could not be created; calls made through ?. are then skipped.
        /// </summary>
        private VIExtensionAgent m_ViExtensionAgent;

        /// <summary>
        /// First audit message above Warning level since the last Reset, cut to
        /// s_MaxAuditMessageLength; shown in a message box when an error interrupts the injection
        /// collection.
        /// </summary>
        private string m_InterruptReasonText;

        /// <summary>
        /// Records that AddReference succeeded, so Dispose removes the scope manager reference only
        /// when one was added.
        /// </summary>
        private bool m_SdkReferenceAdded;
        /// <summary>
        /// Set to true by each prepare. It is cleared after the first interruption that is reported
        /// as Error, so StopRun and later interruptions skip their handling until the next prepare.
        /// </summary>
        private bool m_IsFirstRuntimeAbortError;

        /// <summary>
        /// Maps the system controller's numeric injectionWorkflow value to the contract enum. A
        /// value with no entry leaves GetInjectionWorkflow at Other.
        /// </summary>
        private readonly Dictionary<int, TNGVIExtDataContracts.GHLCInjectionWorkflow> m_WorkflowTranslation =
                new Dictionary<int, TNGVIExtDataContracts.GHLCInjectionWorkflow>()
                {
                    {
                        0, 
                        TNGVIExtDataContracts.GHLCInjectionWorkflow.Other
                    },
                    {
                        1, 
                        TNGVIExtDataContracts.GHLCInjectionWorkflow.DirectInjection
                    },
                    {
                        2, 
                        TNGVIExtDataContracts.GHLCInjectionWorkflow.PreconcentrationAmbient
                    },
                    {
                        3, 
                        TNGVIExtDataContracts.GHLCInjectionWorkflow.PreconcentrationHeated
                    },
                    {
                        4, 
                        TNGVIExtDataContracts.GHLCInjectionWorkflow.Online2D
                    },
                };

        /// <summary>
        /// Maps the numeric flowRegime value the same way; values without an entry give Other.
        /// </summary>
        private readonly Dictionary<int, TNGVIExtDataContracts.GHLCFlowRegime> m_FlowRegimeTranslation =
                new Dictionary<int, TNGVIExtDataContracts.GHLCFlowRegime>()
                {
                    {
                        0, 
                        TNGVIExtDataContracts.GHLCFlowRegime.Other
                    },
                    {
                        1, 
                        TNGVIExtDataContracts.GHLCFlowRegime.Nano
                    },
                    {
                        2, 
                        TNGVIExtDataContracts.GHLCFlowRegime.NanoCap
                    },
                    {
                        3, 
                        TNGVIExtDataContracts.GHLCFlowRegime.Cap
                    },
                    {
                        4, 
                        TNGVIExtDataContracts.GHLCFlowRegime.Micro
                    }
                };

        /// <summary>
        /// Maps stabilizationResponse values 0 to 3. GetOptimizationState indexes it directly, so a
        /// value with no entry raises KeyNotFoundException to the caller.
        /// </summary>
        private readonly Dictionary<int, TNGVIExtDataContracts.OptimizationState> m_OptimizationTranslation =
                new Dictionary<int, TNGVIExtDataContracts.OptimizationState>()
                {
                    {
                        0, 
                        TNGVIExtDataContracts.OptimizationState.Idle
                    },
                    {
                        1, 
                        TNGVIExtDataContracts.OptimizationState.Stabilizing
                    },
                    {
                        2, 
                        TNGVIExtDataContracts.OptimizationState.Stabilized
                    },
                    {
                        3, 
                        TNGVIExtDataContracts.OptimizationState.Error
                    },
                };

        /// <summary>
        /// Gives the NanoCart parameter text for StartStabilization. Only Left and Right have
        /// entries; any other location makes the lookup throw.
        /// </summary>
        private readonly Dictionary<TNGVIExtDataContracts.GHCardLocation, string> m_CardLocationTranslation =
                new Dictionary<TNGVIExtDataContracts.GHCardLocation, string>()
                {
                    {
                        TNGVIExtDataContracts.GHCardLocation.Left, 
                        "Left"
                    },
                    {
                        TNGVIExtDataContracts.GHCardLocation.Right, 
                        "Right"
                    },
                };

        // System instrument is the Chromeleon instrument being controlled
        private Lazy<ISiiInstrument> m_SiiInstrument;

        /// <summary>
        /// Generic symbol holding a device's module type; it selects rows in ModuleTable and
        /// ModuleParmameters.
        /// </summary>
        private static readonly string s_ModuleType = "moduleType";
        /// <summary>
        /// Generic symbol read for the serial number in device info and column info lines, and used
        /// as a fallback child name in GetChannelConfiguration.
        /// </summary>
        private static readonly string s_SerialNumber = "serialNumber";
        /// <summary>
        /// Generic symbol read for the driver ID; a non-empty value becomes a symbol group's
        /// description.
        /// </summary>
        private static readonly string s_DriverId = "driverID";

        /// <summary>
        /// m_UvChannels key of the audit trail writer. It is skipped when detector status rows are
        /// written and its state is never changed by 2D signals.
        /// </summary>
        private static readonly string s_CmAuditTrailStatusChannel = "CmAuditTrail";
        /// <summary>
        /// m_UvChannels key of the diagnostic writer. WriteDiagnosticStatusLog writes only when
        /// this key is present.
        /// </summary>
        private static readonly string s_CmDiagnosticChannel = "CmDiagnostic";
        /// <summary>
        /// 3D intensities are multiplied by 1000 before writing, e.g. 0.002 becomes 2.
        /// </summary>
        private readonly int m_MilliAUtoAU = 1000;
        /// <summary>
        /// Written as the AUScale of each PDA scan.
        /// </summary>
        private readonly int m_MicroAUtoAU = 1000000;
        /// <summary>
        /// Only the first 10 check messages of a method are considered; errors past the tenth are
        /// not reported.
        /// </summary>
        private static readonly int s_MaxMethodValidErrorLines = 10;
        /// <summary>
        /// The first 500 ready-check items are taken, and only Error and Fatal items among them go
        /// into the message box.
        /// </summary>
        private static readonly int s_MaxPreflightErrorLines = 500;
        /// <summary>
        /// Upper bound on rows CreateInjections caches at once. Initialize replaces it with the
        /// configured size when that is positive.
        /// </summary>
        private int m_InjectionQueueSize = 200;
        /// <summary>
        /// Total time WaitForDataFinish waits for running channels. At 100 ms per poll that is at
        /// most 40 polls.
        /// </summary>
        private static readonly int s_WaitForLatentData = 4000; // 4 seconds
        /// <summary>
        /// Limit for audit text: longer messages are cut before splitting, and the status log's
        /// Message column has this width.
        /// </summary>
        private static readonly int s_MaxAuditMessageLength = 600;
        /// <summary>
        /// Top-level symbol name GetDeviceNames leaves out, together with its subtree when it
        /// recurses.
        /// </summary>
        private static readonly string s_System = "System"; // brittle

        #endregion Start up errors

        /// <summary>
        /// Assigns the constant strings first, because later initializers and ConfigureLog4Net run
        /// afterwards. Logging is then configured once per AppDomain, before any instance logs.
        /// </summary>
        static VirtualInstrument()
        {
            s_StartRun = "StartRun";
            s_StopRun = "StopRun";
            s_RunStageName = "Run";
            s_NoAquisitionTime = -1.0;
            s_GradientCurveInterpolationIncrement = 1 / 60.0;
            s_RootName = "Neo";
            s_PercentBPath = s_RootName + ".PumpModule.Pump.%B.Value";
            s_CurvePath = s_RootName + ".PumpModule.Pump.Curve";
            s_SystemControllerDeviceName = "SystemControllerModule";
            s_ColumnCompartmentDeviceName = "ColumnCompartmentModule";
            s_SymbolDelimiter = ".";
            s_SeparationColumnPrefix = "SeparationColumn";
            s_CurrentTemperature = "CurrentTemperature";
            s_CardTemperatureEpsilon = 1.0;
            s_ConnectedNanoCart = "ConnectedNanoCart";
            s_TemperatureNominalGeneric = "temperatureNominal";
            s_TemperatureControlGeneric = "temperatureControl";
            s_ColumnPressureLimitSuffix = "ColumnPressureLimit";
            s_ColumnFlowLimitSuffix = "ColumnFlowLimit";
            s_ColumnTemperatureLimitSuffix = "ColumnTemperatureLimit";
            s_ColumnDiameterSuffix = "ColumnDiameter";
            s_ColumnLengthSuffix = "ColumnLength";
            s_ColumnPressureChangeLimitUp = "ColumnPressureChangeLimitUp";
            s_ColumnPressureChangeLimitDown = "ColumnPressureChangeLimitDown";
            ConfigureLog4Net();
        }

        /// <summary>Constructor</summary>
        public VirtualInstrument()
        {
            // Any failure below is logged and swallowed, so the object is still created; fields
            // not yet assigned at that point, such as the configurations or m_Instrument, stay
            // null.
            try
            {
                // Hooked for the life of the instance and removed at the end of Dispose().
                AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
                // Asks Windows Error Reporting to exclude this process's main module; the result
                // is only logged.
                var retVal = Wer.WerAddExcludedApplication(Process.GetCurrentProcess().MainModule.ModuleName, true);
                s_Logger.Debug("Windows error report exclusion: " + (!retVal).ToString());

                // Supplies instrument URI, credentials and injection queue size used in Initialize
                // and CreateInstrument.
                m_SiiConfig = SiiConfig.ReadConfiguration();
                // The device type decides which autosampler start-mode rule applies and how
                // StartInjection and the Initialized status are handled.
                m_XcaliburConfig = XcaliburConfig.ReadFromRegistry();
                // Object served by the WCF service; SetStatus puts text on it for service startup
                // failures and unhandled exceptions.
                m_Instrument = new Instrument();
                // Runs after m_Instrument exists because the service host is created around it.
                StartServices(); //Start WCF services
            }
            catch (Exception ex)
            {
                s_Logger.Warn("Unexpected error while initializing - ", ex);
            }
        }

        /// <summary>Finalize</summary>
        ~VirtualInstrument()
        {
            // Dispose(false) only marks the object disposed; it does not touch the agent, services
            // or instrument.
            Dispose(false);
        }

        /// <summary>
        /// Checked at the start of the public control methods, which throw ObjectDisposedException
        /// once it is true.
        /// </summary>
        private bool IsDisposed
        {
            get;
            set;
        }

        /// <summary>
        /// Becomes true when a GSS module is found, and nothing here sets it back. While true, each
        /// prepare with a raw file also opens the diagnostic status channel.
        /// </summary>
        private bool SaveDiagnosticData
        {
            get;
            set;
        }

        /// <summary>
        /// Reading this runs CreateInstrument once through the Lazy. A null result from failed
        /// startup is cached too, so later reads keep returning null until Initialize builds a new
        /// Lazy.
        /// </summary>
        private ISiiInstrument SiiInstrument => m_SiiInstrument.Value;

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Puts the termination status on the served instrument first, so WCF clients can see
            // the failure even if the event log write fails.
            m_Instrument.SetStatus(SiiConfig.Termination);
            string msg;
            // ExceptionObject need not be an Exception, so a non-Exception object gets the generic
            // text.
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                msg = string.Format("Unhandled exception - {0}\n{1}", exception.Message,
                    exception.StackTrace);
            }
            else
            {
                msg = "Unhandled exception";
            }
            // Goes to the Windows event log instead of log4net, so the report does not depend on
            // logging being configured.
            WriteEventLogEntry(msg,
                EventLogEntryType.Error);
        }

        /// <summary>
        /// Creates one service host around m_Instrument and opens every host in m_Hosts. Creation
        /// and opening have separate catches, so one failed open does not stop the others.
        /// </summary>
        private void StartServices()
        {
            try
            {
                var instrumentServiceHost = Brimerel.SiiXcalibur.InstrumentControl.Services.InstrumentControlService.CreateServiceHost(m_Instrument);
                m_Hosts.Add(instrumentServiceHost);
            }
            catch (Exception ex)
            {
                s_Logger.Warn("Unexpected error while creating WCF service host - " + ex.Message);
            }

            // If creating the host failed, m_Hosts is empty and nothing is opened.
            foreach (var svcHost in m_Hosts)
            {
                try
                {
                    svcHost.Open();
                }
                catch (Exception ex)
                {
                    s_Logger.WarnFormat("Unable to open WCF service {0} - {1}", svcHost.Description.Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Stops each host; StopService catches its own errors, so the list is cleared even when a
        /// host fails to close.
        /// </summary>
        private void StopServices()
        {
            try
            {
                foreach (var svcHost in m_Hosts)
                {
                    StopService(svcHost);
                }
                m_Hosts.Clear();
            }
            catch (Exception ex)
            {
                s_Logger.Warn("Error stopping WCF services " + ex.Message);
            }
        }

        private void StopService(ServiceHost host)
        {
            try
            {
                if (host != null)
                {
                    // The singleton service object is disposed before its host is closed.
                    var singletonInstance = host.SingletonInstance as IDisposable;
                    if (singletonInstance != null)
                    {
                        singletonInstance.Dispose();
                    }
                    // Only an Opened host is closed; hosts in any other state are left as they
                    // are.
                    if (host.State == CommunicationState.Opened)
                    {
                        host.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                s_Logger.WarnFormat("Error stopping WCF service {0} - {1}", host.Description.Name, ex.Message);
            }
        }

        /// <summary>
        /// Every failure to write is ignored, so callers never see an exception from logging to the
        /// event log.
        /// </summary>
        private static void WriteEventLogEntry(string msg, EventLogEntryType type)
        {
            if (s_WindowsEventLog != null)
            {
                try
                {
                    s_WindowsEventLog.WriteEntry(msg, type);
                }

                catch
                {
                    
                }
            }
        }

        /// <summary>
        /// Points log4net at the config file beside the assembly and reports each configuration
        /// problem to the event log. The file must exist, or nothing is configured.
        /// </summary>
        private static void ConfigureLog4Net()
        {
            // Uses the executing assembly's folder, not the working directory of the host process.
            string configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), s_Log4NetConfigurationFileName);
            if (!File.Exists(configFilePath))
            {
                WriteEventLogEntry(string.Format(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.LogConfigurationPathNotFoundFormat, configFilePath, Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id), EventLogEntryType.Error);
                return;
            }

            //Fix up the context data for the process
            Process proc = Process.GetCurrentProcess();
            // The pid and procname properties are set before configuring, so layout patterns in
            // the config file can refer to them.
            GlobalContext.Properties["pid"] = proc.Id;
            GlobalContext.Properties["procname"] = proc.ProcessName;

            log4net.Repository.ILoggerRepository rep;
            // An existing repository has its configuration reset first, so configuring again does
            // not stack appenders.
            if (log4net.Core.LoggerManager.RepositorySelector.ExistsRepository(s_RepositoryName))
            {
                //Get the logger repository using the name specified.
                rep = LogManager.GetRepository(s_RepositoryName);
                rep.ResetConfiguration();
            }
            else
            {
                rep = LogManager.CreateRepository(s_RepositoryName);
                rep.GetAppenders();
            }
            var logFileInfo = new FileInfo(configFilePath);
            // Configure returns log4net's internal messages about the configuration; each one
            // becomes an event log entry.
            foreach (log4net.Util.LogLog logIssue in XmlConfigurator.Configure(rep, logFileInfo))
            {
                WriteEventLogEntry(string.Format(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.LogConfigurationErrorFormat, logIssue.Message, Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id), EventLogEntryType.Error);
            }

            s_Logger.Debug("Initialize Log4Net done.");
        }

        /// <summary>
        /// Maps the SDK unit string through the unit converter, e.g. a string that parses as
        /// MilliAU gives MilliAbsorbanceUnits; any unit other than AU, mAU or µAU gives None.
        /// </summary>
        private BrimerelFisher.CommonCore.Data.Business.DataUnits GetXcaliburAbsorbanceUnit(string cmUnit)
        {
            switch (CmSdk.GetUnitConverter().GetUnit(cmUnit))
            {
                case Unit.MilliAU:
                    return BrimerelFisher.CommonCore.Data.Business.DataUnits.MilliAbsorbanceUnits;

                case Unit.MicroAU:
                    return BrimerelFisher.CommonCore.Data.Business.DataUnits.MicroAbsorbanceUnits;

                case Unit.AU:
                    return BrimerelFisher.CommonCore.Data.Business.DataUnits.AbsorbanceUnits;

                default:
                    return BrimerelFisher.CommonCore.Data.Business.DataUnits.None;
            }
        }

        /// <summary>Initializes the access to the instrument.</summary>
        /// <returns>
        ///   <b>True</b> if the device initialization was successful.
        /// </returns>
        public bool Initialize()
        {
            // Order of work: start the required services, start the acquisition monitor, create
            // the instrument Lazy, read the queue size, build the agent, read versions and config,
            // then queue ReadyToDownload and ask the agent for card and module info.
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:Initialize");
            }

            s_Logger.Info("VI:Initialize()");

            // called once per chromatography app run
            // re-initialization attempt logs and sets ready to download
            //  in case this is necessary due to a detector warning
            if (m_InitializationCalled)
            {
                s_Logger.Warn(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.DriverReinitialized);
                // A second call does not rebuild the instrument, monitor or agent; it only reports
                // ReadyToDownload again.
                m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                return true;
            }

            // On failure, StartCmRequiredServices has already queued Error. m_InitializationCalled
            // stays false, so a later Initialize tries the whole setup again.
            if (!StartCmRequiredServices())
            {
                return true;
            }

            // Set before the rest of setup, so a failure further down does not let Initialize run
            // twice.
            m_InitializationCalled = true; // If success, assure called once



            // Below chromeleon host, write SII Xcalibur driver log files
            string currentLogFilePath = string.Empty;
            // Only used to log where the file appender writes.
            if (log4net.LogManager.GetCurrentLoggers().Length > 0 &&
                log4net.LogManager.GetCurrentLoggers()[0].Logger.Repository.GetAppenders().Length > 0)
            {
                currentLogFilePath = ((log4net.LogManager.GetCurrentLoggers()[0].Logger.Repository.GetAppenders()[0]) as log4net.Appender.FileAppender).File;
            }
            s_Logger.Debug("Log file path: " + currentLogFilePath);

            // Listen to Chromeleon instrument services port events
            StartAcquisitionMonitor();

            // Session one-time service handshake
            // Supply credentials
            m_SiiInstrument = new Lazy<ISiiInstrument>(CreateInstrument);

            // Being zero is error; use default
            if ((int)m_SiiConfig.InjectionQueueSize > 0)
            {
                // For example, a configured size of 50 caps the window at 50 rows; zero or less
                // keeps 200.
                m_InjectionQueueSize = (int)m_SiiConfig.InjectionQueueSize;
            }
            s_Logger.DebugFormat("\tInjection queue size: {0}", m_InjectionQueueSize);

            // establish VI extension exchange delegate interface in parent layer
            try
            {
                // The agent calls back into these private methods. GetSampleOverlapState reads
                // m_IsPreparing at call time, so it reflects the latest StageChanged or prepare.
                VIExtensionDelegates delegates = new VIExtensionDelegates()
                {
                    GetDeviceInfo = GetDeviceInfos,
                    GetInstrumentSystemDefinitions = GetInstrumentSystemDefinitions,
                    GetInstrumentSystemValues = GetInstrumentSystemValues,
                    GetSampleOverlapState = () => m_IsPreparing, 
                    GetGssModuleInfo = GetGssModuleInfo, 
                    GetAcquistionTime = GetAcquistionTime, 
                    GetCardLocation = GetCardLocation, 
                    GetReadyForCardEject = GetReadyForCardEject, 
                    GetStabilizeResponse = GetStabilizeResponse, 
                    GetOptimizationState = GetOptimizationState, 
                    GetCardFailure = GetCardFailure,
                    GetGradientPoints = GetGradientPoints,
                    ValidateEquilibrationMethod = ValidateEquilibrationMethod, 
                    SmartStartup = SmartStartup, 
                    StopSmartStartup = StopSmartStartup, 
                    SetSymbolValue = SetGenericSymbolValue, 
                    SetCardInfo = SetCardInfo, 
                    SetCardState = SetCardState, 
                    SetCardInserted = SetCardInserted, 
                    SetCardMethodsDownloaded = SetCardMethodsDownloaded, 
                    SetCardEjected = SetCardEjected, 
                    SetCurrentCardTemperature = SetCurrentCardTemperature, 
                    ExecuteStabilization = ExecuteStabilization,
                    SetCardPositionOptimized = SetCardPositionOptimized, 
                    PeriodicUpdates = PeriodicUpdates, 
                    DoProtocolCommand = DoProtocolCommand 
                };
                // If this throws, m_ViExtensionAgent stays null and Initialize continues without
                // the agent.
                m_ViExtensionAgent = new VIExtensionAgent(delegates, s_Logger);
                s_Logger.Debug("\tVI Extension initialization ok");
            }
            catch (Exception ex)
            {
                s_Logger.Debug("\tVI Extension initialization failed: ", ex);
            }

            // log Chromeleon version - toss failures
            // may be needed by device drivers with multi-chromeleon version support
            try
            {
                // Failures are only logged, leaving the host version null in later device info.
                string exePath = Path.Combine(CmSdkScope.GetChromeleonBinPath(), "Chromeleon.exe");
                m_ChromeleonVersion = FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
                s_Logger.Debug("\tChromeleon Version: " + m_ChromeleonVersion);
            }
            catch (Exception ex)
            {
                s_Logger.Debug("\tChromeleon version determination failed: ", ex);
            }

            // The assembly's FileVersion string is parsed into a Version.
            m_SiiXcalVersion = GetSiiXcalVersion();
            s_Logger.Debug("\tSii Xcalibur version: " + m_SiiXcalVersion);

            // Reads the wait timings from app settings; missing or bad keys keep the defaults.
            AssignConfigurationValues();

            // Queued after setup, so the first GetStatus after Initialize reports ReadyToDownload
            // unless an error was queued earlier.
            m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);

            // m_ViExtensionAgent is null here if creating the agent failed above, in which case
            // nothing is sent.
            m_ViExtensionAgent?.SendCardInfoRequest();

            // Sent after the status is queued; the agent may call the delegates above at once.
            m_ViExtensionAgent?.SendModuleInfo();

            return true;
        }

        /// <summary>
        /// Builds one DeviceInfo per top-level device. moduleType, serialNumber and driverID fall
        /// back to empty strings, and a module type missing from ModuleTable gets Unknown with the
        /// raw module type as display name.
        /// </summary>
        private List<DeviceInfo> GetDeviceInfos()
        {
            s_Logger.Debug("GetDeviceInfos()");
            // The first SiiInstrument read here may create the instrument through the Lazy.
            var devices = GetDeviceNames(SiiInstrument.SdkInstrument.RootSymbol.Children);

            var deviceInfoList = new List<DeviceInfo>();
            var instrumentSystem = SiiInstrument.SdkInstrument.Name;
            s_Logger.DebugFormat("\tInstrument Name {0}", SiiInstrument.SdkInstrument.Name);
            foreach (var dev in devices)
            {
                IStringValue stringVal;

                var module = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, s_ModuleType, out stringVal) ? stringVal.Value : string.Empty;
                var serNum = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, s_SerialNumber, out stringVal) ? stringVal.Value : string.Empty;
                var driverId = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, s_DriverId, out stringVal) ? stringVal.Value : string.Empty;
                // Used only in the log line; the DeviceInfo takes its type from moduleAttributes.
                var adaptType = ModuleTable.ViExtensionDeviceTypes.ContainsKey(module) ? ModuleTable.ViExtensionDeviceTypes[module].AdaptType : DeviceInfo.DeviceType.Unknown;

                // Known modules use their ModuleTable entry; unknown ones get a stand-alone entry
                // built on the spot.
                var moduleAttributes = ModuleTable.ViExtensionDeviceTypes.ContainsKey(module) ? ModuleTable.ViExtensionDeviceTypes[module] : new ModuleTable.Parameters() { AdaptType = DeviceInfo.DeviceType.Unknown, FriendlyName = module };

                DeviceInfo info = new DeviceInfo
                {
                    Module = module,
                    SerialNumber = serNum,
                    DriverVersion = m_ChromeleonVersion,
                    DisplayName = moduleAttributes.FriendlyName, 
                    Type = moduleAttributes.AdaptType,
                    DriverId = driverId,
                    InstrumentSystem = instrumentSystem
                }; // ModuleTable.Parameters exists e.g. ColumnCompartmentModule has condition AdaptType indicating support not indicated by moduleType
                deviceInfoList.Add(info);
                s_Logger.DebugFormat("\t\tVI ext Device info: {0} {1} {2} {3} {4}", module, serNum, dev, driverId, adaptType);
            }
            return deviceInfoList;
        }

        /// <summary>
        /// Returns the ready-check messages from the set request; an empty sequence means no
        /// messages. Select is deferred, so the messages are read from readyCheckResults when the
        /// caller enumerates.
        /// </summary>
        private IEnumerable<string> SetGenericSymbolValue(string deviceName, string genericName, string value, bool ignoreWarnings)
        {
            var readyCheckResults = SiiInstrument.SdkInstrument.SetGenericSymbolValue(deviceName, genericName, value, ignoreWarnings);

            IEnumerable<string> result = Enumerable.Empty<string>();
            // With no items the empty sequence is returned.
            if (readyCheckResults.Items.Any())
            {
                result = readyCheckResults.Items.Select(item => item.Message);
            }
            return result;
        }


        /// <summary>The instrument system uses Symbols in a rooted hierarchy to specify the instrument system state.
        /// TNG symbols are ours, but follow the same idea.</summary>
        /// <returns>All define symbols.</returns>
        private TNGVIExtDataContracts.GetSymbolsDefinitionResponse GetInstrumentSystemDefinitions()
        {
            // Only devices whose moduleType has an entry in ModuleParmameters.ParamDictionary
            // produce a group. Devices with no moduleType are skipped silently; unknown types are
            // logged as not supported.
            s_Logger.Debug("GetInstrumentSystemValueDefinitions()");
            var deviceNames = GetDeviceNames(SiiInstrument.SdkInstrument.RootSymbol.Children);
            TNGVIExtDataContracts.GetSymbolsDefinitionResponse response = new TNGVIExtDataContracts.GetSymbolsDefinitionResponse();
            foreach (var devName in deviceNames)
            {
                s_Logger.DebugFormat("\t(start) device name = {0}", devName);

                IStringValue stringValue;
                // containsModuleType is reused below for the driverID read and each parameter
                // read.
                var containsModuleType = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(devName, s_ModuleType, out stringValue);
                if (containsModuleType)
                {
                    string moduleType = stringValue.Value;
                    if (ModuleParmameters.ParamDictionary.ContainsKey(stringValue.Value))
                    {
                        // A non-empty driver ID becomes the group description; otherwise the
                        // module type is used.
                        containsModuleType = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(devName, s_DriverId, out stringValue);

                        TNGVIExtDataContracts.SymbolGroup symbolGroup = new TNGVIExtDataContracts.SymbolGroup()
                        {
                            Name = devName, 
                            Description = containsModuleType && stringValue.Value != string.Empty ? stringValue.Value : moduleType
                        };

                        foreach (var param in ModuleParmameters.ParamDictionary[moduleType])
                        {
                            TNGVIExtDataContracts.Symbol symbol = null;

                            // A parameter with a SubModuleName is read from that device instead of
                            // the group's device.
                            var nm = !string.IsNullOrEmpty(param.SubModuleName) ? param.SubModuleName : devName;

                            // The parameter's SDK type decides whether the symbol is read as a
                            // string or a numeric value.
                            if (param.SdkType == ModuleParmameters.CmSdkType.StringType)
                            {
                                IStringValue strVal;
                                containsModuleType = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(nm, param.GenericName, out strVal);
                                if (containsModuleType)
                                {
                                    try
                                    {
                                        // If CmType or Value is null, the NullReferenceException
                                        // leaves symbol null and the check further down skips it.
                                        symbol = new TNGVIExtDataContracts.Symbol<string>()
                                        {
                                            DefaultValue = new TNGVIExtDataContracts.PropertyValue<string>() {Value = strVal.CmType.Default}, 
                                            Value = new TNGVIExtDataContracts.PropertyValue<string>() {Value = strVal.Value}
                                        };
                                    }
                                    catch(NullReferenceException)
                                    {
                                        // In older version of Xcalibur.Data.Driver.1 TryGetGenericSymbolValue does not null CmType or Value
                                    }
                                }
                                else
                                {
                                    // A string symbol that cannot be read is left out of the
                                    // group.
                                    s_Logger.DebugFormat("\ttry string symbol value failed, symbol may not be supported in this configuration: {0} {1}", devName, param.GenericName);
                                    continue;
                                }
                            }
                            else
                            {
                                Brimerel.Chromeleon.Sdk.Interfaces.Types.INumericValue numericValue;
                                containsModuleType = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(nm, param.GenericName, out numericValue);
                                if (containsModuleType)
                                {
                                    try
                                    {
                                        // A null value becomes 0 and Digits is cast to byte for
                                        // DecimalPlaces.
                                        var numericSymbol = new TNGVIExtDataContracts.Symbol<double>()
                                        {
                                            Units = numericValue.CmType.Unit, 
                                            Value = new TNGVIExtDataContracts.PropertyValue<double>() { Value = (numericValue.Value ?? 0) }, 
                                            DecimalPlaces = (byte)numericValue.CmType.Digits, 
                                        };
                                        // Minimum and maximum are set only when the type has a
                                        // range.
                                        if (numericValue.CmType.Range != null)
                                        {
                                            numericSymbol.MaxValue = new TNGVIExtDataContracts.PropertyValue<double>() { Value = numericValue.CmType.Range.Maximum };
                                            numericSymbol.MinValue = new TNGVIExtDataContracts.PropertyValue<double>() { Value = numericValue.CmType.Range.Minimum };
                                        }
                                        numericSymbol.DefaultValue = new TNGVIExtDataContracts.PropertyValue<double>() { Value = (numericValue.CmType.Default ?? 0) };
                                        // A type with discrete values becomes a named-values-only
                                        // symbol that maps each numeric value to its name.
                                        if (numericValue.CmType.DiscreteValues != null)
                                        {
                                            if (numericValue.CmType.DiscreteValues.Any())
                                            {
                                                numericSymbol.AllowNamedValuesOnly = true;
                                                foreach (var disVal in numericValue.CmType.DiscreteValues)
                                                {
                                                    numericSymbol.NamedValues.Add(disVal.Value, disVal.Name);
                                                }
                                            }
                                        }
                                        symbol = numericSymbol;
                                    }
                                    catch (NullReferenceException)
                                    {
                                        // In older version of Xcalibur.Data.Driver.1 TryGetGenericSymbolValue does not null CmType or Value
                                    }
                                }
                                else
                                {
                                    // A numeric symbol that cannot be read is left out of the
                                    // group.
                                    s_Logger.DebugFormat("\ttry double symbol value failed, symbol may not be supported in this configuration: {0} {1}", nm, param.GenericName);
                                    continue;
                                }
                            }
                            // Reached with null only after the NullReferenceException path above.
                            if (symbol == null)
                            {
                                continue;
                            }
                            symbol.Name = param.FriendlyName;
                            // The token joins the device actually read and the generic name;
                            // GetInstrumentSystemValues splits it back with
                            // GetModuleAndGenericSymbolNames.
                            symbol.Id = VIExtensionAgent.CreateSymbolToken(nm, param.GenericName);
                            symbol.IsSettable = param.Writable;
                            symbol.Tooltip = param.ToolTip;
                            symbol.Description = param.ToolTip;
                            // Only settable symbols point their measured value at themselves.
                            symbol.MeasuredValueId = symbol.IsSettable ? symbol.Id : null;
                            symbolGroup.Symbols.Add(symbol);
                        }
                        // A group is added even when none of its parameters produced a symbol.
                        response.SymbolGroups.Add(symbolGroup);
                        s_Logger.DebugFormat("\t(end) device name = {0}", devName);
                    }
                    else
                    {
                        s_Logger.DebugFormat("\tnot supported: {0}", devName);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Updates Value in place on the given symbols and returns the same list. A symbol whose
        /// read fails keeps its previous value.
        /// </summary>
        private IList<TNGVIExtDataContracts.Symbol> GetInstrumentSystemValues(IList<TNGVIExtDataContracts.Symbol> symbols)
        {
            foreach (TNGVIExtDataContracts.Symbol symbol in symbols)
            {
                // parts[0] is the device name and parts[1] the generic symbol name, as encoded by
                // CreateSymbolToken.
                var parts = VIExtensionAgent.GetModuleAndGenericSymbolNames(symbol.Id);
                var dev = parts[0];
                var generic = parts[1];

                IStringValue stringValue;
                // The symbol's generic type picks which TryGetGenericSymbolValue overload is used.
                if ((symbol is TNGVIExtDataContracts.Symbol<string>) && SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, generic, out stringValue))
                {
                    (symbol as TNGVIExtDataContracts.Symbol<string>).Value.Value = stringValue.Value;
                }

                Brimerel.Chromeleon.Sdk.Interfaces.Types.INumericValue numericValue;
                // A null numeric value is written as 0.
                if ((symbol is TNGVIExtDataContracts.Symbol<double>) && SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, generic, out numericValue))
                {
                    (symbol as TNGVIExtDataContracts.Symbol<double>).Value.Value = numericValue.Value ?? 0;
                }
            }
            return symbols;
        }
        
        /// <summary>
        /// Starts at Other. The value is truncated to int, e.g. 2.0 gives PreconcentrationAmbient,
        /// and a null value becomes 0, which gives Other.
        /// </summary>
        private TNGVIExtDataContracts.GHLCInjectionWorkflow GetInjectionWorkflow()
        {
            var result = TNGVIExtDataContracts.GHLCInjectionWorkflow.Other;
            Brimerel.Chromeleon.Sdk.Interfaces.Types.INumericValue numericValue;
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_SystemControllerDeviceName, "injectionWorkflow", out numericValue))
            {
                int val = (int)(numericValue.Value ?? 0);
                if (m_WorkflowTranslation.ContainsKey(val))
                {
                    result = m_WorkflowTranslation[val];
                }
            }
            return result;
        }

        /// <summary>
        /// Same steps as GetInjectionWorkflow, using flowRegime and m_FlowRegimeTranslation.
        /// </summary>
        private TNGVIExtDataContracts.GHLCFlowRegime GetFlowRegime()
        {
            var result = TNGVIExtDataContracts.GHLCFlowRegime.Other;
            Brimerel.Chromeleon.Sdk.Interfaces.Types.INumericValue numericValue;
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_SystemControllerDeviceName, "flowRegime", out numericValue))
            {
                int val = (int)(numericValue.Value ?? 0);
                if (m_FlowRegimeTranslation.ContainsKey(val))
                {
                    result = m_FlowRegimeTranslation[val];
                }
            }
            return result;
        }

        /// <summary>
        /// Defaults describe an Other LC. The first device whose ModuleTable entry is GSS fills in
        /// the details and ends the loop, so at most one module is reported.
        /// </summary>
        private TNGVIExtDataContracts.GHModules GetGssModuleInfo()
        {
            s_Logger.Debug("GetGssModuleInfo()");
            TNGVIExtDataContracts.GHModules result = new TNGVIExtDataContracts.GHModules()
            {
                ModuleInfo = new TNGVIExtDataContracts.GHLCModuleInfo()
                {
                    LCModel = TNGVIExtDataContracts.GHLCModel.Other, 
                    IsGHModule = false, 
                    ModuleType = TNGVIExtDataContracts.GHModuleType.LC, 
                    FlowRegime = TNGVIExtDataContracts.GHLCFlowRegime.Other, 
                    LCType = TNGVIExtDataContracts.GHLCType.Other, 
                    InjectionWorkflow = TNGVIExtDataContracts.GHLCInjectionWorkflow.Other
                }
            };

            // Only top-level devices are checked.
            var devices = GetDeviceNames(SiiInstrument.SdkInstrument.RootSymbol.Children);
            foreach (var dev in devices)
            {
                IStringValue stringVal;
                if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, s_ModuleType, out stringVal))
                {
                    string module = stringVal.Value;
                    if (ModuleTable.ViExtensionDeviceTypes.ContainsKey(module))
                    {
                        var moduleAttributes = ModuleTable.ViExtensionDeviceTypes[module];
                        if (moduleAttributes.IsGss)
                        {
                            s_Logger.InfoFormat("GSS device found: {0}", moduleAttributes.FriendlyName);
                            var driver = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(dev, s_DriverId, out stringVal) ? stringVal.Value : string.Empty;
                            // The cast holds because ModuleInfo was created as GHLCModuleInfo
                            // above.
                            TNGVIExtDataContracts.GHLCModuleInfo info = (TNGVIExtDataContracts.GHLCModuleInfo)result.ModuleInfo;
                            info.LCType = GetLcType();
                            // IsGHModule is true only when GetLcType returns Other, which includes
                            // any system with a column compartment module.
                            info.IsGHModule = info.LCType == TNGVIExtDataContracts.GHLCType.Other;
                            info.FamilyName = moduleAttributes.FriendlyName;
                            // Reports this assembly's version, not the host version used in
                            // DeviceInfo.
                            info.DriverVersion = m_SiiXcalVersion;
                            info.ModelName = driver;
                            info.FlowRegime = GetFlowRegime();
                            info.LCModel = moduleAttributes.GssModel;
                            info.InjectionWorkflow = GetInjectionWorkflow();
                            info.ModuleType = moduleAttributes.GssType;
                            SaveDiagnosticData = true; // save data until OnInstrumentMethodComplete() because of slow (45 sec) network up-load
                            break;
                        }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Refreshes the cache for the method, then returns the cached time: the
        /// StartRun-to-StopRun span in minutes, or -1.0 when it cannot be found.
        /// </summary>
        private double GetAcquistionTime(string method)
        {
            GetGssMethodInfo(method);
            return GatesHeadMethodInfoCache.AcquisitionTime;
        }

        /// <summary>
        /// Reads the method file, refills the gradient cache and stores the acquisition time. Any
        /// failure ends with -1.0.
        /// </summary>
        private void GetGssMethodInfo(string method)
        {
            s_Logger.DebugFormat("GetAcquistionTime() method: {0}", method);

            // last chance cache  
            // The questionable assumption is that no method change occurs while a run is occurring. 
            // This is appropriate for Xcalibur since no changes are allowed to methods while a 
            // sequence is in progress. The run sequence could change if the user uses Shut Down
            // Instrument to change the timing in the run sequence. However, in this case, the run
            // would be stopped, and the cache would be flushed before the next run.
            try
            {
                // The name is stored before reading, so the cache names the method even when
                // reading fails.
                GatesHeadMethodInfoCache.MethodName = method;
                // Disposing the reader and the method at the end of each using releases the file
                // before the next run reads it.
                using (MethodReader instrumentMethodReader = new MethodReader(method))
                {
                    var methodXmlReader = instrumentMethodReader.XmlReader;
                    var instrument = SiiInstrument;
                    if (instrument == null)
                    {
                        GatesHeadMethodInfoCache.AcquisitionTime = s_NoAquisitionTime;
                    }
                    // The method script supplies both the stages for timing and the steps for the
                    // gradient.
                    using (IInstrumentMethod instrumentMethod = CmSdk.GetItemFactory().ReadInstrumentMethodFrom(methodXmlReader))
                    {
                        CacheGradientPoints(instrumentMethod);//can fail due to improperly defined gradient steps in CM, but don't throw

                        // Both stages must be present, e.g. StartRun at 0.0 and StopRun at 45.0
                        // give 45.0 minutes.
                        if (instrumentMethod.Script.Stages.Contains(s_StartRun) && instrumentMethod.Script.Stages.Contains(s_StopRun))
                        {
                            IStage startStage = instrumentMethod.Script.Stages.GetOrInsertStage(s_StartRun);
                            IStage stopStage = instrumentMethod.Script.Stages.GetOrInsertStage(s_StopRun);
                            GatesHeadMethodInfoCache.AcquisitionTime = stopStage.Time.Minutes - startStage.Time.Minutes;
                            // Returning here skips the fallback below, which would overwrite the
                            // time with -1.0.
                            return; // normal path
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors, including a failed gradient parse, are logged at debug level and end in
                // the -1.0 fallback.
                s_Logger.Debug("\t", e);
            }

            GatesHeadMethodInfoCache.AcquisitionTime = s_NoAquisitionTime;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy; the next CacheGradientPoints call clears and
        /// refills that same list.
        /// </summary>
        private IList<TNGVIExtDataContracts.FlowGradient> GetGradientPoints()
        {
            return GatesHeadMethodInfoCache.GradientPoints;
        }

        /// <summary>
        /// Writes a card's column limits to system controller symbols named by location plus
        /// suffix, e.g. "leftColumnFlowLimit". Each value is converted from the card's unit to the
        /// symbol's unit, then LimitToSymbolMaximum replaces NaN or out-of-range values with the
        /// symbol maximum.
        /// </summary>
        private void AssignSeparatorColumnLimits(TNGVIExtDataContracts.GHCardInfo cardInfo, bool isCardInserted = true)
        {
            s_Logger.InfoFormat("AssignSeparatorColumnLimits");
            // The enum name in lower case gives the symbol prefix, e.g. Left becomes "left".
            string location = cardInfo.Location.ToString().ToLowerInvariant();
            s_Logger.InfoFormat("\tlocation: {0}", location);

            s_Logger.InfoFormat("\tmax flow rate allowed uLPM = {0}", cardInfo.MaxFlowRateAllowedInMicroLPM);
            var limitNumericValue = GetGenericSymbolNumericValue(s_SystemControllerDeviceName, location + s_ColumnFlowLimitSuffix);
            // When the flow limit symbol cannot be read, no flow limit is written and no warning
            // is logged.
            if (limitNumericValue != null)
            {
                // A failed conversion yields NaN, which LimitToSymbolMaximum turns into the
                // maximum when the symbol has a range.
                double flowLimit = ConvertUnit(Unit.MicroLiterPerMin, limitNumericValue.CmType.Unit, cardInfo.MaxFlowRateAllowedInMicroLPM);
                flowLimit = LimitToSymbolMaximum(flowLimit, limitNumericValue);
                // Invariant culture keeps '.' as the decimal separator whatever the machine
                // locale.
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnFlowLimitSuffix, flowLimit.ToString(CultureInfo.InvariantCulture), true);
            }

            s_Logger.InfoFormat("\tmax pressure allowed bar = {0}", cardInfo.MaxPressureAllowedInBar);
            limitNumericValue = GetGenericSymbolNumericValue(s_SystemControllerDeviceName, location + s_ColumnPressureLimitSuffix);
            if (limitNumericValue != null)
            {
                string targetUnit = limitNumericValue.CmType.Unit;
                double pressureLimit = ConvertUnit(Unit.Bar, targetUnit, cardInfo.MaxPressureAllowedInBar);
                pressureLimit = LimitToSymbolMaximum(pressureLimit, limitNumericValue);        
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnPressureLimitSuffix, pressureLimit.ToString(CultureInfo.InvariantCulture), true);
            }
            else
            {
                s_Logger.WarnFormat("\tfailed to obtain value from Device: {0}  Path: {1}", s_SystemControllerDeviceName, location + s_ColumnPressureLimitSuffix);
            }

            // The decrease symbol is read once, and its unit and range are also used for the
            // increase value written below.
            limitNumericValue = GetGenericSymbolNumericValue(s_SystemControllerDeviceName, location + s_ColumnPressureChangeLimitDown);
            if (limitNumericValue != null)
            {
                string targetUnit = limitNumericValue.CmType.Unit;

                s_Logger.InfoFormat("\tRate Of Pressure Decrease In Bar PerMin = {0}", cardInfo.RateOfPressureDecreaseInBarPerMin);
                double rate = ConvertUnit(Unit.BarPerMin, targetUnit, cardInfo.RateOfPressureDecreaseInBarPerMin);
                rate = LimitToSymbolMaximum(rate, limitNumericValue);
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnPressureChangeLimitDown, rate.ToString(CultureInfo.InvariantCulture), true);

                s_Logger.InfoFormat("\tRate Of Pressure Increase In Bar PerMin = {0}", cardInfo.RateOfPressureIncreaseInBarPerMin);
                rate = ConvertUnit(Unit.BarPerMin, targetUnit, cardInfo.RateOfPressureIncreaseInBarPerMin);
                rate = LimitToSymbolMaximum(rate, limitNumericValue);
                // The increase limit goes to the Up symbol without reading that symbol itself.
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnPressureChangeLimitUp, rate.ToString(CultureInfo.InvariantCulture), true);
            }
            else
            {
                s_Logger.WarnFormat("\tfailed to obtain value from Device: {0}  Path: {1}", s_SystemControllerDeviceName, location + s_ColumnPressureChangeLimitDown);
            }

            // Temperature is written as given in °C, without unit conversion or range limiting.
            SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnTemperatureLimitSuffix, cardInfo.MaxTemperatureAllowedInC.ToString(CultureInfo.InvariantCulture), true);
            s_Logger.InfoFormat("\tmax temperature allowed = {0}", cardInfo.MaxTemperatureAllowedInC);

            // When the card is not inserted, diameter and length are set to 0 instead of the
            // card's values.
            if (!isCardInserted)
            {
                // Ejecting is a deferred operation
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnDiameterSuffix, "0", true);
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnLengthSuffix, "0", true);
            }
            else
            {
                // Example device name: Neo.ColumnCompartmentModule.SeparationColumn1.ColumnDiameter
                s_Logger.InfoFormat("\tcolumn diameter = {0}", cardInfo.ColumnInternalDiameterInMicroM);
                limitNumericValue = GetGenericSymbolNumericValue(s_SystemControllerDeviceName, location + s_ColumnDiameterSuffix);
                if (limitNumericValue != null)
                {
                    // For example, a 75 µm diameter is converted to whatever unit the diameter
                    // symbol uses before it is limited and written.
                    double diameter = ConvertUnit(Unit.MicroM, limitNumericValue.CmType.Unit, cardInfo.ColumnInternalDiameterInMicroM);
                    diameter = LimitToSymbolMaximum(diameter, limitNumericValue);
                    SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnDiameterSuffix, diameter.ToString(CultureInfo.InvariantCulture), true);
                }
                else
                {
                    s_Logger.WarnFormat("\tfailed to obtain value from Device: {0}  Path: {1}", s_SystemControllerDeviceName, location + s_ColumnDiameterSuffix);
                }
                s_Logger.InfoFormat("\tcolumn length = {0}", cardInfo.ColumnLengthInCM);
                limitNumericValue = GetGenericSymbolNumericValue(s_SystemControllerDeviceName, location + s_ColumnLengthSuffix);
                if (limitNumericValue != null)
                {
                    // Length follows the same steps with centimeters as the source unit.
                    double length = ConvertUnit(Unit.CM, limitNumericValue.CmType.Unit, cardInfo.ColumnLengthInCM);
                    length = LimitToSymbolMaximum(length, limitNumericValue);
                    SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnLengthSuffix, length.ToString(CultureInfo.InvariantCulture), true);
                }
                else
                {
                    s_Logger.WarnFormat("\tfailed to obtain value from Device: {0}  Path: {1}", s_SystemControllerDeviceName, location + s_ColumnLengthSuffix);
                }
            }

            // The remaining card fields are only logged; nothing here sends them to the
            // instrument.
            s_Logger.InfoFormat("\tshort display name = {0}", cardInfo.ShortDisplayName);
            s_Logger.InfoFormat("\tdisplay name = {0}", cardInfo.DisplayName);
            s_Logger.InfoFormat("\tcard model = {0}", cardInfo.Model);
            s_Logger.InfoFormat("\tcard type = {0}", cardInfo.CardType);
            s_Logger.InfoFormat("\tcard serial number = {0}", cardInfo.SerialNo);
            s_Logger.InfoFormat("\tflow rate for optimization = {0}", cardInfo.FlowRateForOptimizationInMicroLPM);
            s_Logger.InfoFormat("\tpercent B for optimization = {0}", cardInfo.PercentBForOptimization);
            s_Logger.InfoFormat("\tTemperature for optimization C = {0}", cardInfo.TemperatureForOptimizationInC);
            s_Logger.InfoFormat("\tmax voltage allowed negative= {0}", cardInfo.MaxVoltageAllowedNegative);
            s_Logger.InfoFormat("\tmax voltage allowed postive= {0}", cardInfo.MaxVoltageAllowedPositive);
            s_Logger.InfoFormat("\tmax injections recommended = {0}", cardInfo.MaxNoOfInjectionsRecommended);
            s_Logger.InfoFormat("\tmax recommended usage in hours = {0}", cardInfo.MaxRecommendedUsageTimeInHours);
        }

        /// <summary>
        /// For each location, limits are applied when CardInfo is present and state is applied when
        /// CardState is present; each part is skipped independently.
        /// </summary>
        private void SetCardInfo(IDictionary<TNGVIExtDataContracts.GHCardLocation, TNGVIExtDataContracts.GHCardInserted> cardInfo)
        {
            s_Logger.InfoFormat("Card info: count = {0}", cardInfo.Count);
            foreach (var item in cardInfo)
            {
                s_Logger.InfoFormat("\tlocation = {0}", item.Key);

                if (item.Value.CardInfo != null)
                {
                    // A missing CardState counts as not inserted, so diameter and length are
                    // written as 0.
                    bool cardInserted = (item.Value.CardState == null) ? false : item.Value.CardState.IsCardInserted;
                    AssignSeparatorColumnLimits(item.Value.CardInfo, cardInserted);
                }
                else
                {
                    s_Logger.Debug("\tcard info null");
                }
                
                if (item.Value.CardState != null)
                {
                    SetCardState(item.Value.CardState);
                }
                else
                {
                    s_Logger.Debug("\tcard state null");
                }
                s_Logger.Info(string.Empty);
            }
        }

        private void SetCardState(TNGVIExtDataContracts.GHCardState cardState)
        {
            // Only the active card updates the connected-cart property, and only when its current
            // text differs.
            if (cardState.IsCardActive)
            {
                SetSymbolValueIfChangedLogResult(s_RootName + s_SymbolDelimiter + s_SystemControllerDeviceName + s_SymbolDelimiter + s_ConnectedNanoCart, cardState.Location.ToString());
            }

            // Right maps to column "1"; any other location maps to "2".
            string columnNumber = (cardState.Location == TNGVIExtDataContracts.GHCardLocation.Right) ? "1" : "2"; // i.e. "SeparationColumn1" or "SeparationColumn2"
            // Rewritten only when the new temperature differs by at least 1.0 °C, e.g. 30.0 to
            // 30.6 writes nothing and 30.0 to 31.0 writes. A null temperature is sent as 0.
            UpdateSymbolPerEpsilon(s_RootName + s_SymbolDelimiter + s_SystemControllerDeviceName + s_SymbolDelimiter + s_SeparationColumnPrefix + columnNumber + s_SymbolDelimiter + s_CurrentTemperature, cardState.TemperatureInC ?? 0, s_CardTemperatureEpsilon);

            if (!string.IsNullOrEmpty(cardState.ErrorID))
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendFormat("Set card state: location = {0}  error Id = {1}  error = {2}", cardState.Location, cardState.ErrorID, cardState.Error);
                // The same error text is logged only once, until a different error arrives or the
                // card is ejected.
                if (msg.ToString() != m_CurrentCardStateErrorText)
                {
                    s_Logger.Info(msg);
                    m_CurrentCardStateErrorText = msg.ToString();
                }
            }

        }

        /// <summary>
        /// Applies limits with the inserted default of true, so diameter and length are written,
        /// then applies state, logs usage and puts an inserted note in the protocol.
        /// </summary>
        private void SetCardInserted(TNGVIExtDataContracts.GHCardInserted cardInserted)
        {
            s_Logger.Info("SetCardInserted()");

            AssignSeparatorColumnLimits(cardInserted.CardInfo);
            SetCardState(cardInserted.CardState);
            SetCardUsage(cardInserted.CardUsageInfo);

            string message = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.NanoCartInserted + ": " + cardInserted.Location.ToString();
            DoProtocolCommand(message);
        }

        /// <summary>
        /// Logging only; missing timestamps are printed as "n.a.".
        /// </summary>
        private void SetCardUsage(TNGVIExtDataContracts.GHCardUsageInfo usage)
        {
            s_Logger.Info("\tSetCardUsage()");
            s_Logger.InfoFormat("\t\tlocation {0}", usage.Location);
            s_Logger.InfoFormat("\t\tNo. injections performed: {0}", usage.NoOfInjectionsPerformed);
            s_Logger.InfoFormat("\t\ttotal time used in minutes: {0}", usage.TotalTimeUsedInMins);
            s_Logger.InfoFormat("\t\tmax pressure observed in Bar: {0}", usage.MaxPressureObservedInBar);
            s_Logger.InfoFormat("\t\tmax temperature observed in C: {0}", usage.MaxTemperatureObservedInC);
            s_Logger.InfoFormat("\t\tmax flow rate observed in Micro LPM: {0}", usage.MaxFlowRateObservedInMicroLPM);
            s_Logger.InfoFormat("\t\tfirst inserted time: {0}", usage.FirstInsertedTime != null ? usage.FirstInsertedTime.Value.ToString(CultureInfo.InvariantCulture) : "n.a.");
            s_Logger.InfoFormat("\t\tlast ejected time: {0}", usage.LastEjectedTime != null ? usage.LastEjectedTime.Value.ToString(CultureInfo.InvariantCulture) : "n.a.");
            s_Logger.InfoFormat("\t\tlast inserted time: {0}", usage.LastInsertedTime != null ? usage.LastInsertedTime.Value.ToString(CultureInfo.InvariantCulture) : "n.a");
        }

        private void SetCardMethodsDownloaded(TNGVIExtDataContracts.GHCardMethodsDownloaded cardMethodsDownloaded)
        {
            // Only logged; no instrument symbol changes.
            s_Logger.Info("Card methods downloaded.");
        }

        private void SetCardEjected(TNGVIExtDataContracts.GHCardEjected cardEjected)
        {
            // eject is deferred
            m_CurrentCardErrorText = null;
            // Both remembered error texts are cleared, so the next card's errors are reported
            // again.
            m_CurrentCardStateErrorText = null;
            s_Logger.Info("Set card ejected");
            s_Logger.InfoFormat("\tlocation = {0}", cardEjected.Location);
            s_Logger.InfoFormat("\tdevice id = {0}", cardEjected.DeviceID);
            s_Logger.InfoFormat("\tIs card ejected = {0}", cardEjected.IsCardEjected);

            // Column diameter and length are zeroed only when the eject actually happened.
            if (cardEjected.IsCardEjected)
            {
                // Example device name: Neo.ColumnCompartmentModule.SeparationColumn1.ColumnDiameter
                string location = cardEjected.Location.ToString().ToLowerInvariant();
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnDiameterSuffix, "0", true);
                SetGenericSymbolValueLogResult(s_SystemControllerDeviceName, location + s_ColumnLengthSuffix, "0", true);
            }

            s_Logger.InfoFormat("\tError ID = {0}", cardEjected.ErrorID);
            s_Logger.InfoFormat("\tError text = {0}", cardEjected.Error);

            string message = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.NanoCartEject + ": " + cardEjected.Location.ToString();
            // Error details are added to the protocol line only when an ErrorID is present.
            if (!string.IsNullOrEmpty(cardEjected.ErrorID))
            {
                message += "  " + cardEjected.ErrorID + "- " + cardEjected.Error;
            }
            DoProtocolCommand(message);
        }

        private TNGVIExtDataContracts.GHLCReadyForCardEjectResponse GetReadyForCardEject(TNGVIExtDataContracts.GHCardLocation location, double maxPressure)
        {
            // The request is noted in the protocol before the flow is changed.
            string message = string.Format(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.NanoCartReadyEjectFormat, location, maxPressure);
            s_Logger.Debug("\t" + message);
            DoProtocolCommand(message);

            // Return failure if flow cannot be set
            IEnumerable<string> messages = SetGenericSymbolValue(s_RootName, "analyticalPumpNominalFlow", "0", true);

            // Any ready-check message from setting the flow to 0 produces a not-OK response
            // holding all messages, one per line.
            if (messages.Any())
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in messages)
                {
                    sb.AppendLine(item);
                }

                return new TNGVIExtDataContracts.GHLCReadyForCardEjectResponse()
                {
                    Location = location, 
                    IsOkToEjectCard = false, 
                    ErrorID = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ReadyCardEjectResponseError, 
                    Error = sb.ToString()
                };
            }
            // Returned when the flow request gave no messages.
            return null;
        }

        private TNGVIExtDataContracts.GHLCStateAtCardFailure GetCardFailure(TNGVIExtDataContracts.GHCardFailure cardFailure)
        {
            // With an empty ErrorID nothing is logged or protocolled, but the response is still
            // built.
            if (!string.IsNullOrEmpty(cardFailure.ErrorID))
            {
                string message = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.NanoCartFail + ": " + cardFailure.Location.ToString();
                message += "  " + cardFailure.ErrorID + "- " + cardFailure.Error;
                // An unchanged failure text is sent to the protocol only once.
                if (m_CurrentCardErrorText != message)
                {
                    m_CurrentCardErrorText = message;
                    DoProtocolCommand(message);
                    s_Logger.Info("Get card failure");
                    s_Logger.InfoFormat("\tlocation = {0}", cardFailure.Location);
                    s_Logger.InfoFormat("\tdevice id = {0}", cardFailure.DeviceID);
                    s_Logger.InfoFormat("\tError ID = {0}", cardFailure.ErrorID);
                    s_Logger.InfoFormat("\tError text = {0}", cardFailure.Error);
                }
            }
            // Always reports the LC as Idle and echoes the failure's location and error fields.
            return new TNGVIExtDataContracts.GHLCStateAtCardFailure()
            {
                Location = cardFailure.Location, 
                LCState = TNGVIExtDataContracts.GHLCState.Idle, 
                Error = cardFailure.Error, 
                ErrorID = cardFailure.ErrorID
            };
        }

        private string GetCardLocation()
        {
            string cardLocation = string.Empty;
            string stringVal;
            // Reads the unformatted value at SystemControllerModule.ConnectedNanoCart; the result
            // stays empty when the read fails.
            if (SiiInstrument.SdkInstrument.TryGetPropertyValue(s_SystemControllerDeviceName + s_SymbolDelimiter + s_ConnectedNanoCart, Brimerel.Chromeleon.Sdk.Interfaces.Instruments.PropertyValueFormatOption.NoFormat, out stringVal))
            {
                cardLocation = stringVal;
            }
            return cardLocation;
        }

        private void SetCurrentCardTemperature(TNGVIExtDataContracts.GHCurrentCardSetTemperature cardTemperature)
        {
            s_Logger.Info("Set card temperature");
            s_Logger.InfoFormat("\ttemperature degrees C = {0}", cardTemperature.TemperatureInC);
            // Nominal temperature is written first, then temperature control is switched on.
            SetGenericSymbolValueLogResult(s_ColumnCompartmentDeviceName, s_TemperatureNominalGeneric, cardTemperature.TemperatureInC.ToString(CultureInfo.InvariantCulture), true);
            SetGenericSymbolValueLogResult(s_ColumnCompartmentDeviceName, s_TemperatureControlGeneric, "On", true);
        }

        private string ExecuteStabilization(TNGVIExtDataContracts.GHLCStabilizeRequest stabilizeParms)
        {
            string ret = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.StabilizationRequestRejected;
            // Accepted only when the last reported status is ReadyToDownload; otherwise the
            // rejection text is returned unchanged.
            if (m_LastStatus == VirInstStatus.ReadyToDownload)
            {
                s_Logger.Info("Set stabilize parameters");
                s_Logger.InfoFormat("\tlocation = {0}", stabilizeParms.Location);
                s_Logger.InfoFormat("\tFlow rate uLP/M = {0}", stabilizeParms.FlowRateInMicroLPM);
                s_Logger.InfoFormat("\t%B = {0}", stabilizeParms.PercentB);

                // Values are formatted invariantly, e.g. 0.3 µL/min becomes "0.3".
                Dictionary<string, string> parms = new Dictionary<string, string>
                {
                    {"NanoCart", m_CardLocationTranslation[stabilizeParms.Location]},
                     {"Flow", stabilizeParms.FlowRateInMicroLPM.ToString(CultureInfo.InvariantCulture)},
                      {"%B",  stabilizeParms.PercentB.ToString(CultureInfo.InvariantCulture)}
                };

                // An empty result means the command produced no ready-check messages; callers
                // treat any text as a failure description.
                ret = DoCommand(s_RootName + s_SymbolDelimiter + s_SystemControllerDeviceName + ".StartStabilization", parms);
                if (!ret.IsNullOrEmpty())
                {
                    s_Logger.Warn("\t" + ret);
                }
            }
            return ret;
        }

        private void SetCardPositionOptimized(TNGVIExtDataContracts.GHCardPositionOptimized cardPositionOptimized)
        {
            s_Logger.Info("Card position optimized");
            s_Logger.InfoFormat("\tLocation = {0}", cardPositionOptimized.Location);
            s_Logger.InfoFormat("\tDevice Id = {0}", cardPositionOptimized.DeviceID);
            s_Logger.InfoFormat("\tCancelled = {0}", cardPositionOptimized.IsCancelled);
            s_Logger.InfoFormat("\tOptimized = {0}", cardPositionOptimized.IsCardPositionOptimized);
            s_Logger.InfoFormat("\tState before error = {0}", cardPositionOptimized.StateBeforeError);
            s_Logger.InfoFormat("\tError ID = {0}", cardPositionOptimized.ErrorID);
            s_Logger.InfoFormat("\tError text = {0}", cardPositionOptimized.Error);

            // The boolean is sent as the literal text "True" or "False".
            Dictionary<string, string> parms = new Dictionary<string, string>
            {
                {"Optimized", (cardPositionOptimized.IsCardPositionOptimized)?"True":"False"}
            };

            // Any returned messages are only logged as a warning.
            string ret = DoCommand(s_RootName + s_SymbolDelimiter + s_SystemControllerDeviceName + ".PositionOptimized", parms);
            if (!ret.IsNullOrEmpty())
            {
                s_Logger.Warn("\t" + ret);
            }
        }

        /// <summary>
        /// Flow and %B stay -1.0 when their symbols cannot be read, and become 0 when read as null.
        /// IsStabilized comes from the current stabilizationResponse value.
        /// </summary>
        private TNGVIExtDataContracts.GHLCStabilizedResponse GetStabilizeResponse(TNGVIExtDataContracts.GHCardLocation location, bool cancelled)
        {
            INumericValue numericValue;
            double actualFlow = -1.0;
            double percentB = -1.0;
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "analyticalPumpNominalFlow", out numericValue))
            {
                // Example device name: Neo.PumpModule.Pump.Flow
                actualFlow = numericValue.Value ?? 0;
            }

            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "analyticalPumpChannelBpercentage", out numericValue))
            {
                percentB = numericValue.Value ?? 0;
            }

            return new TNGVIExtDataContracts.GHLCStabilizedResponse()
            {
                Location = location, 
                FlowRateInMicroLPM = actualFlow, 
                PercentB = percentB, 
                IsCancelled = cancelled,
                IsStabilized = GetOptimizationState(location, cancelled).State == TNGVIExtDataContracts.OptimizationState.Stabilized,
                Error = string.Empty, 
                ErrorID = string.Empty
            };
        }

        private TNGVIExtDataContracts.GHLCOptimizationState GetOptimizationState(TNGVIExtDataContracts.GHCardLocation location, bool cancelled)
        {
            // Starts as Error, which is returned when stabilizationResponse cannot be read; a null
            // value maps to 0, Idle.
            var result = new TNGVIExtDataContracts.GHLCOptimizationState()
            {
                Location = location, 
                State = TNGVIExtDataContracts.OptimizationState.Error
            };
            INumericValue numericValue;
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_SystemControllerDeviceName, "stabilizationResponse", out numericValue))
            {
                result.State = m_OptimizationTranslation[(int)(numericValue.Value ?? 0)];
            }

            return result;
        }

        private string StopSmartStartup()
        {
            string stopResult;
            // Only a collection that is still Initializing, which SmartStartup leaves it in, can
            // be stopped here.
            if (SiiInstrument.InjectionControl.InjectionsState == InjectionCollectionState.Initializing)
            {
                try
                {
                    s_Logger.InfoFormat("\tbegin abort smart startup");
                    // Aborting and finalizing runs with the status handlers detached, so
                    // ReadyToDownload is queued here instead.
                    AbortInjections();
                    s_Logger.InfoFormat("\tend abort smart startup");

                    m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                    stopResult = string.Empty;
                }
                catch (Exception exception)
                {
                    s_Logger.WarnFormat("\t", exception);
                    // Any abort failure returns this text instead of throwing.
                    stopResult = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.SmartStartupStopFailed;
                }
            }
            else
            {
                return Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.SmartStartupNotRunning;
            }

            return stopResult;
        }

        private string SmartStartup(string methodPath)
        {
            // Runs only from ReadyToDownload; otherwise the rejection text comes back.
            if (m_LastStatus == VirInstStatus.ReadyToDownload)
            {
                s_Logger.InfoFormat("\tPath = {0}", methodPath);
                try
                {
                    // Reinitializes the collection so the smart startup injection stands alone.
                    SiiInstrument.InjectionControl.InitializeInjectionCollection(null);

                    // Volume -1.0 means no injection volume is set; the empty vial is passed
                    // through because only row -1 clears it.
                    ISiiInjection injection = CreateInjection(methodPath, string.Empty, -1.0, SiiInjectionType.SmartStartup, 0);
                    SiiInstrument.InjectionControl.Injections.Add(injection);
                    s_Logger.Info("\tcached file name: " + SiiInstrument.InjectionControl.Injections[0].MethodName);
                    // Smart startup runs on the method name the SDK cached for this injection.
                    ISiiValidationResult result = SiiInstrument.InjectionControl.ExecuteSmartStartup(SiiInstrument.InjectionControl.Injections[0].MethodName);
                    // An invalid result returns every ready-check message, one per line; success
                    // returns an empty string.
                    if (!result.IsValid)
                    {
                        var builder = new StringBuilder();
                        foreach (IReadyCheckResultItem resultItem in result.Items)
                        {
                            builder.AppendLine(resultItem.Message);
                            s_Logger.Warn(resultItem.Message);
                        }

                        return builder.ToString();
                    }
                    s_Logger.Info("\tsmart startup successful");
                }
                catch (Exception ex)
                {
                    s_Logger.Info("\t", ex);
                    return Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.EquilibrationRequestFailed;
                }
            }
            else
            {
                return Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.EquilibrationRequestRejected;
            }

            return string.Empty;
        }

        private string ValidateEquilibrationMethod(string methodPath)
        {
            // Same check as method validation: the first 10 messages, with errors only in the
            // returned text.
            return SiiXcaliburValidateMethod(methodPath);
        }

        private TNGVIExtDataContracts.GHLCType GetLcType()
        {
            IStringValue stringValue;
            // A column compartment module makes the type Other whatever pumps are present.
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_ColumnCompartmentDeviceName, s_ModuleType, out stringValue))
            {
                s_Logger.Debug("TCC found: " + stringValue);
                return TNGVIExtDataContracts.GHLCType.Other;
            }

            int count = 0;
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue("PumpModule", s_ModuleType, out stringValue))
            {
                count++;
            }
            if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue("Pump2Module", s_ModuleType, out stringValue))
            {
                count++;
            }
            // Counts the pump modules that have a moduleType: 1 gives Basic, 2 gives Tandem, 0
            // gives Other.
            switch (count)
            {
                case 1:
                    return TNGVIExtDataContracts.GHLCType.Basic;
                case 2:
                    return TNGVIExtDataContracts.GHLCType.Tandem;
                default:
                    return TNGVIExtDataContracts.GHLCType.Other;
            }
        }

        private void CacheGradientPoints(IInstrumentMethod instrumentMethod)
        {
            // Clears in place so the list already handed out by GetGradientPoints sees the new
            // points.
            GatesHeadMethodInfoCache.GradientPoints.Clear();
            // Across all non-Run stages in script order, the last %B step becomes the initial
            // condition, timed by its own time step.
            var stopStep = (from item in instrumentMethod.Script.Stages where item.Name != s_RunStageName from stageTimeStep in item.TimeSteps from step in stageTimeStep.Steps where step.Symbol.Path == s_PercentBPath select step).LastOrDefault();
            if (stopStep != null)
            {
                if (stopStep.ValueAsDouble != null)
                {
                    // The initial point always uses the default curve.
                    var initialCondition = new TNGVIExtDataContracts.FlowGradient() { Time = ((ITimeStep)stopStep.Parent).Time.Minutes, PercentB = (double)stopStep.ValueAsDouble, Curve = (ushort)MivotorCurveInterpolation.DefaultCurve };

                    s_Logger.InfoFormat("gradient initial condition- Minutes: {0}  %B: {1}  curve: {2}", initialCondition.Time, initialCondition.PercentB, initialCondition.Curve);

                    GatesHeadMethodInfoCache.GradientPoints.Add(initialCondition);
                }
            }

            // First() throws when the script has no Run stage; GetGssMethodInfo then catches it
            // and stores -1.0 for the acquisition time.
            var timeStepList = ((IStage)(from item in instrumentMethod.Script.Stages where item.Name == s_RunStageName select item).First()).TimeSteps;
            if (timeStepList != null)
            {
                List<double> percentBList = new List<double>();
                // The curve carries over between time steps until a Curve step changes it.
                double curve = MivotorCurveInterpolation.DefaultCurve;
                foreach (ITimeStep timeStep in timeStepList)
                {
                    double time = timeStep.Time.Minutes;
                    var steps = from step in timeStep.Steps where step.Symbol.Path == s_PercentBPath || step.Symbol.Path == s_CurvePath select step;
                    // Each time step starts with an empty %B list.
                    percentBList.Clear(); 
                    // A time step with only a Curve step updates the curve but adds no points,
                    // because its %B list is empty.
                    bool gradientStep = false;
                    foreach (var step in steps)
                    {
                        gradientStep = true;
                        if (step.Symbol.Path == s_PercentBPath)
                        {
                            if (step.ValueAsDouble != null)
                            {
                                percentBList.Add((double)step.ValueAsDouble);
                            }
                        }

                        if (step.Symbol.Path == s_CurvePath)
                        {
                            if (step.ValueAsDouble != null)
                            {
                                // The curve is applied after the loop, so a Curve step also
                                // affects %B values listed earlier in the same time step.
                                curve = (double)step.ValueAsDouble;
                            }
                        }
                    }
                    // Each %B value in this time step becomes one point with the time step's
                    // minutes and the current curve.
                    if (gradientStep)
                    {
                        foreach (var percentB in percentBList)
                        {
                            s_Logger.InfoFormat("\tgradient time steps- Minutes: {0}  %B: {1}  curve: {2}", time, percentB, curve);
                            TNGVIExtDataContracts.FlowGradient gradient = new TNGVIExtDataContracts.FlowGradient() { Time = time, PercentB = percentB, Curve = (ushort)curve };
                            GatesHeadMethodInfoCache.GradientPoints.Add(gradient);
                        }
                    }
                }
                // Points are resampled only when at least one point uses a non-default curve;
                // otherwise the break points stay as they are.
                if (GatesHeadMethodInfoCache.GradientPoints.Any(item => item.Curve != MivotorCurveInterpolation.DefaultCurve))
                {
                    // values by time increments
                    var gradientSteps = GatesHeadMethodInfoCache.GradientPoints.ToArray();
                    GatesHeadMethodInfoCache.GradientPoints.Clear();
                    // For each pair of neighboring break points, the left point is added, then
                    // values at every 1/60 minute strictly before the right time.
                    for (int i = 1; i < gradientSteps.Length; i++)
                    {
                        var leftTime = gradientSteps[i - 1].Time;
                        var rightTime = gradientSteps[i].Time;

                        var leftPcentB= gradientSteps[i - 1].PercentB;
                        var rightPcentB = gradientSteps[i].PercentB;

                        GatesHeadMethodInfoCache.GradientPoints.Add(new TNGVIExtDataContracts.FlowGradient { Time = leftTime, PercentB = leftPcentB, Curve = gradientSteps[i - 1].Curve });

                        // interpolate curves
                        var x = leftTime + s_GradientCurveInterpolationIncrement;
                        while (x < rightTime)
                        {
                            // The right point's curve shapes the segment. A null interpolation
                            // result is stored as NaN.
                            var value = MivotorCurveInterpolation.Interpolate(gradientSteps[i].Curve, leftTime, rightTime, x, leftPcentB, rightPcentB);
                            var interpolatedValue = new TNGVIExtDataContracts.FlowGradient { Time = x, PercentB = value ?? double.NaN, Curve = gradientSteps[i].Curve };
                            GatesHeadMethodInfoCache.GradientPoints.Add(interpolatedValue);
                            x += s_GradientCurveInterpolationIncrement;
                        }
                    }
                }
            }
            // Logs the final count after any resampling.
            s_Logger.InfoFormat("\ttotal gradient points: {0}", GatesHeadMethodInfoCache.GradientPoints.Count());
        }

        #region utility

        private static GssMethodInfoCache CreateGssMethodInfoCache()
        {
            // Factory for the Lazy, so the cache is created on first use.
            return new GssMethodInfoCache();
        }

        private double ConvertUnit(Unit unitSource, string unitDestination, double convert)
        {
            double converted;
            // A failed conversion returns NaN instead of throwing; callers either limit it away or
            // store NaN.
            if (!CmSdk.GetTypeFactory().GetUnitConverter().TryConvert(unitSource, unitDestination, convert, out converted))
            {
                converted = double.NaN;
            }
            return converted;
        }
        private double ConvertUnit(string unitSource, Unit unitDestination, double convert)
        {
            double converted;
            // Same rule for conversion from a symbol's unit string to a fixed unit.
            if (!CmSdk.GetTypeFactory().GetUnitConverter().TryConvert(unitSource, unitDestination, convert, out converted))
            {
                converted = double.NaN;
            }
            return converted;
        }

        private INumericValue GetGenericSymbolNumericValue(string device, string source)
        {
            INumericValue numericValue;
            // Returns null when the symbol cannot be read, so callers test for null instead of
            // using the out value.
            if (!SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(device, source, out numericValue))
            {
                numericValue = null;
            }
            return numericValue;
        }

        private void SetGenericSymbolValueLogResult(string deviceName, string genericName, string value, bool ignoreWarnings)
        {
            // Each ready-check message is logged as a warning; nothing is returned to the caller.
            foreach (var result in SetGenericSymbolValue(deviceName, genericName, value, ignoreWarnings))
            {
                s_Logger.WarnFormat("\tSet generic symbol result: device- {0}  symbol- {1}  value- {2}  result- {3}", deviceName, genericName, value, result);
            }
        }

        private void SetSymbolValueLogResult(string path, string value, PropertyValueParseOption parseOption = PropertyValueParseOption.NoParse, bool ignoreWarnings = true)
        {
            // Each ready-check message of a path write is logged as a warning.
            foreach (var result in SetSymbolValue(path, value, parseOption, ignoreWarnings))
            {
                s_Logger.WarnFormat("\tSet symbol result: path- {0}  value- {1}  result- {2}", path, value, result);
            }
        }

        private bool GetSymbolValue(string path, out string propertyValue)
        {
            // Reads the raw, unformatted value at a full symbol path.
            return SiiInstrument.SdkInstrument.TryGetPropertyValue(path, PropertyValueFormatOption.NoFormat, out propertyValue);
        }

        private void SetSymbolValueIfChangedLogResult(string path, string value)
        {
            string current;
            // When the current value cannot be read, nothing is written.
            if (GetSymbolValue(path, out current))
            {
                // Compares text, so "30" and "30.0" count as different values.
                if (value != current)
                {
                    SetSymbolValueLogResult(path, value);
                }
            }
        }

        private IEnumerable<string> SetSymbolValue(string path, string value, PropertyValueParseOption parseOption = PropertyValueParseOption.NoParse, bool ignoreWarnings = true)
        {
            // TakeControl is required before a property change is accepted. As in DoCommand,
            // control is released once the change is requested.
            SiiInstrument.SdkInstrument.TakeControl();
            var readyCheckResults = SiiInstrument.SdkInstrument.RequestPropertyChange(path, value, parseOption, ignoreWarnings);
            SiiInstrument.SdkInstrument.ReleaseControl();

            IEnumerable<string> result = Enumerable.Empty<string>();
            if (readyCheckResults.Items.Any())
            {
                // Select is deferred; the messages are produced when the caller enumerates the
                // result.
                result = readyCheckResults.Items.Select(item => item.Message);
            }
            return result;
        }

        private void UpdateSymbolPerEpsilon(string path, double update, double epsilon)
        {
            string current;
            // A failed read writes nothing; an unparsable current value is always overwritten.
            if (GetSymbolValue(path, out current))
            {
                double val;
                if (double.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                {
                    // For example, epsilon 1.0 with current 25.2 and update 26.1 writes nothing;
                    // with update 26.2 it writes.
                    if (Math.Abs(val - update) >= epsilon)
                    {
                        SetSymbolValueLogResult(path, update.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    SetSymbolValueLogResult(path, update.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        private double LimitToSymbolMaximum(double check, INumericValue value)
        {
            // Without a range the value is returned unchanged, NaN included.
            var range = value.CmType.Range;
            if (range != null)
            {
                // NaN or any value outside the range is replaced by the range maximum, e.g. range
                // 0 to 1000 turns 1200 into 1000.
                if (check < value.CmType.Range.Minimum || check > value.CmType.Range.Maximum || double.IsNaN(check))
                {
                    return value.CmType.Range.Maximum;
                }
            }
            return check;
        }

        private string DoCommand(string symbolPath, Dictionary<string, string> parameters)
        {
            string msg = string.Empty;
            // Control is taken before the command and released after the messages are read.
            SiiInstrument.SdkInstrument.TakeControl();
            var readyCheckResults = SiiInstrument.SdkInstrument.ExecuteCommand(symbolPath, parameters, PropertyValueParseOption.NoParse, true);

            var sb = new StringBuilder();
            // Returns all ready-check messages, one per line, or an empty string when there are
            // none.
            if (readyCheckResults.Items.Any())
            {
                foreach (var result in readyCheckResults.Items)
                {
                    sb.AppendLine(result.Message);
                }
                msg = sb.ToString();
            }
            SiiInstrument.SdkInstrument.ReleaseControl();
            return msg;
        }

        #endregion utility

        /// <summary>Gets the current status. </summary>
        /// <returns>The current instrument status.</returns>
        public VirInstStatus GetStatus()
        {
            // Each call consumes one queued status. When the queue is empty, the last status is
            // queued and read back, so it repeats; e.g. a queue of PreparingForRun and ReadyForRun
            // answers those two, then ReadyForRun on every further poll.
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:GetStatus");
            }

            // Last state sticky - queue has final say
            bool result;
            if (m_StatusQueue.Any())
            {
                // The peek writes straight into m_LastStatus, so m_LastStatus changes only when a
                // status is handed out here.
                result = m_StatusQueue.TryPeek(out m_LastStatus);
                s_Logger.WarnFormat("VI:GetStatus() {0}  peek result- {1}", m_LastStatus, result);
            }
            else
            {
                // Queueing and then dequeuing the last status keeps a single path for the return
                // value.
                m_StatusQueue.Enqueue(m_LastStatus);
            }

            VirInstStatus ret;
            // Another thread could empty the queue between peek and dequeue; then ret is the
            // enum's default value and a warning is logged.
            result = m_StatusQueue.TryDequeue(out ret);
            if (!result)
                s_Logger.WarnFormat("VI:GetStatus() Dequeue false: {0}", m_LastStatus);

            return ret;
        }

        /// <summary>Change the operating mode for the instrument hardware.</summary>
        /// <param name="newMode">A member of the OperatingMode enumeration.  This cannot be the same mode that is already set, otherwise the operation 
        /// will fail.</param>
        /// <returns><b>True</b> if the mode change was successful.</returns>
        public bool ChangeOperatingMode(OperatingMode newMode)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:ChangeOperatingMode");
            }

            // GUI mode change notification
            m_ViExtensionAgent?.SendEventToCard("VI mode change: " + newMode.ToString());

            s_Logger.DebugFormat("VI:ChangeOperatingMode() newMode: {0}", newMode);

            // Ignore early attempts - drivers loaded during chromeleon application initialization / use module - too early here to do compatibility check
            if (!m_InstrumentSystemInitialized)
            {
                // Before the instrument exists, mode changes are accepted and ignored.
                return true;
            }

            // Errors are sticky - do not allow changing to any other state
            if (m_LastStatus == VirInstStatus.Error)
            {
                // In Error, a mode change only queues ReadyToDownload, so the next poll leaves the
                // error state, and returns.
                m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                return true;
            }

            string message = string.Format(CultureInfo.CurrentCulture, Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.XcaliburDeviceOperatingMode, newMode);
            // Every accepted mode change is written to the protocol.
            DoProtocolCommand(message);

            // Re-initialization sends Mode Off to the driver
            if (m_LastStatus == VirInstStatus.ReadyToDownload && SiiInstrument.InjectionControl.InjectionsState == InjectionCollectionState.Queued)
            {
                // Queued injections are aborted when the instrument is ready to download and the
                // mode changes.
                AbortInjections();
            }

            // On Startup Standby and Off Shutdown are always together - prevent both from executing here
            if (SiiInstrument.InjectionControl.InjectionsState == InjectionCollectionState.NotInitialized && SiiInstrument.SupportsSmartX)
            {
                ISiiValidationResult validationResult = null;
                switch (newMode)
                {
                    case OperatingMode.Off:
                        validationResult = SiiInstrument.InjectionControl.ExecuteSmartShutdown();
                        break;
                    case OperatingMode.Standby:
                        validationResult = SiiInstrument.InjectionControl.ExecuteSmartStandby();
                        break;
                }
                // The validation result is only logged; the call returns true either way.
                if (validationResult != null)
                {
                    s_Logger.DebugFormat("\tvalidation result: {0}", validationResult.IsValid);
                    foreach (var item in validationResult.Items)
                    {
                        s_Logger.DebugFormat("\t\tvalidation message: {0}", item.Message);
                    }
                }
            }
            else
            {
                s_Logger.DebugFormat("\tInjections State: {0}  Supports SmartX: {1}", SiiInstrument.InjectionControl.InjectionsState, SiiInstrument.SupportsSmartX);
            }

            return true;
        }

        /// <summary>Attempt to acquire a lock not supported.</summary>
        /// <returns><b>False</b> Lock is not supported.</returns>
        public bool Lock()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:Lock");
            }

            // Locking is not supported, so the answer is always false.
            return false;
        }

        /// <summary>Release a lock not supported.</summary>
        /// <returns><b>False</b> Lock is not supported.</returns>
        public bool Unlock()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:Unlock");
            }

            // Unlocking is likewise unsupported and always false.
            return false;
        }

        /// <summary>Validates a Method for a specified target sample.  This method determines whether a Method can be utilized by this 
        /// instrument control implementation and also determines if required information is specified.</summary>
        /// <param name="methodFileName">An instrument method path and file name.</param>
        /// <param name="sequenceFileName">A sequence file path and filename.</param>
        /// <param name="sequenceRow">The target sequence row number.</param>
        /// <returns>The validation error text, empty if there are no errors.</returns>
        public string ValidateMethod(string methodFileName, string sequenceFileName, int sequenceRow)
        {
            // Rows 0 and -1 rebuild the per-row error cache; any other row only reads what the
            // last rebuild stored.
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VIrtualInstrument:ValidateMethod");
            }

            // Validate Method is for all methods because sequence is time critical,
            // Prepare For Run is one method validation time critical.
            // Monitor is connected means Queue is running and so should acquisition - run validation checks
            if (!m_AcqMonitor.IsConnected)
            {
                // Without a connected acquisition monitor the not-connected text is returned as
                // the validation error.
                return Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.AcquistionServiceMontorNotConnected;
            }

            s_Logger.DebugFormat("VI:ValidateMethod  methodFileName: {0}  sequenceFileName: {1}  sequenceRow: {2}", methodFileName, sequenceFileName, sequenceRow);

            // The agent is told which method, sequence and row are being validated.
            m_ViExtensionAgent?.SendLocationForMethodValidationRequest(methodFileName, sequenceFileName, sequenceRow);

            // VI extension calls first with actual sequence aggregate creation row, otherwise an assist row - re-cache as necessary
            if (sequenceRow == 0 || sequenceRow == -1)
            {
                // A null instrument, from failed startup, returns the initialization failure text.
                var instrument = SiiInstrument;
                if (instrument == null)
                {
                    return Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ValidationInitializationFailure;
                }

                // The previous rebuild's results are discarded before any method is checked.
                m_ValidationErrorTextPerRow.Clear();
                Dictionary<string, int> rows = new Dictionary<string, int>();
                if (sequenceRow == 0)
                {
                    // Row 0 checks every sample's method. Each distinct file is stored under the
                    // first row that uses it, e.g. rows 0, 1, 2 using A, B, A check A for row 0
                    // and B for row 1; row 2 later finds no entry and gets an empty string.
                    ISequenceFileAccess sequence = SequenceFileReaderFactory.ReadFile(sequenceFileName);
                    int count = sequence.Samples.Count;
                    for (int i = 0; i < count; i++)
                    {
                        string fileName = FixMethodFileNameExtension(sequence.Samples[i].InstrumentMethodFile);
                        if (!rows.ContainsKey(fileName))
                        {
                            rows[fileName] = i;
                        }
                    }
                }
                else
                {
                    // Row -1 checks the single given method and stores it under -1.
                    string fileName = FixMethodFileNameExtension(methodFileName);
                    rows[fileName] = sequenceRow;
                }

                try
                {
                    foreach (var item in rows)
                    {
                        s_Logger.DebugFormat("\tvalidating method file: {0}", item);
                        using (MethodReader instrumentMethodReader = new MethodReader(item.Key))
                        {
                            using (var instrumentMethod = CmSdk.GetItemFactory().ReadInstrumentMethodFrom(instrumentMethodReader.XmlReader))
                            {
                                StringBuilder builder = new StringBuilder();
                                // Checks the method against every connection of the instrument.
                                var messages = instrument.SdkInstrument.CheckMethod(instrumentMethod, MethodCheckOption.AllConnections);
                                // Only the first s_MaxMethodValidErrorLines messages are looked
                                // at.
                                var fixedResults = (messages.Items.Count() > s_MaxMethodValidErrorLines)?messages.Items.Take(s_MaxMethodValidErrorLines):messages.Items;
                                // The header appears only when a kept message is an error.
                                if (fixedResults.Any(resultItem => resultItem.Level == AuditLevel.Error))
                                {
                                    builder.AppendLine(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.MethodValidationFailHeader);
                                }
                                foreach (var message in fixedResults)
                                {
                                    if (message.Level == AuditLevel.Error)
                                    {
                                        builder.AppendLine(message.Message); // error
                                    }
                                    else
                                    {
                                        // Non-error messages are logged but not returned, so
                                        // warnings never fail validation.
                                        s_Logger.ErrorFormat("\tnon-error message: {0}: ", message.Message); // warning
                                    }
                                }
                                s_Logger.DebugFormat("\tvalidation text: {0}", builder);
                                m_ValidationErrorTextPerRow[item.Value] = builder.ToString();
                            }
                        }
                    }
                    // Flush runs once after all methods have been read.
                    CmSdk.GetItemFactory().Flush();
                }
                catch (Exception ex)
                {
                    s_Logger.Warn("\t", ex);
                    // Failures are logged and rethrown to the caller.
                    throw;
                }

            }
            // Rows with no entry, including rows sharing an earlier method, return an empty
            // string, meaning no errors.
            if (m_ValidationErrorTextPerRow.ContainsKey(sequenceRow))
            {
                return m_ValidationErrorTextPerRow[sequenceRow];
            }

            return string.Empty;
        }

        /// <summary>This method commands the instrument hardware to prepare for run, but not actually start the run.
        /// The important functions of this method are to download methods to the module and set other control parameters in the instrument 
        /// hardware, while not beginning the main part of the run.</summary>
        /// <param name="rawFileName">The name of a raw file to be created.</param>
        /// <param name="methodFileName">The path of the method file to download.</param>
        /// <param name="sequenceFileName">The path of the sequence file.</param>
        /// <param name="sampleRow">The row of this sample in the sequence.</param>
        /// <param name="startMode">The startmode to be used: Immediate - no contact closure externally or internally to device.
        /// Contact closure the device must be connect to await signal
        /// </param>
        /// <param name="vial">The vial position where this run should initialize and acquisitions should run.</param>
        /// <param name="injectionVolume">The amount of liquid to be injected.</param>
        /// <param name="flags">Special run commands.</param>
        /// <returns><b>True</b> if the preparation process began.</returns>
        public bool PrepareForRun(string rawFileName, string methodFileName, string sequenceFileName, int sampleRow, StartMode startMode, string vial, double injectionVolume, RunFlags flags)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:PrepareForRun");
            }

            // The sequence file name is needed to read rows and compare sequences.
            if (sequenceFileName == null)
            {
                throw new ArgumentNullException("sequenceFileName");
            }
            // A null raw file name is rejected; an empty one skips all writer setup.
            if (rawFileName == null)
            {
                throw new ArgumentNullException("rawFileName");
            }

            s_Logger.DebugFormat("VI:PrepareForRun() rawFileName: {0}  methodFileName: {1}  sequenceFileName: {2}  sampleRow: {3}  startMode: {4}  vial: {5}  injectionVolume: {6}  flags: {7}  Status: {8}  rebuild cache: {9}:",
                rawFileName, methodFileName, sequenceFileName, sampleRow, startMode, vial, injectionVolume, flags, m_LastStatus, m_RebuidCache);
            try
            {
               // Exceptions are logged here and rethrown unchanged.
               return SiiXcaliburPrepareForRun(rawFileName, methodFileName, sequenceFileName, sampleRow, startMode, vial, injectionVolume, flags);
            }
            catch (Exception ex)
            {
                s_Logger.Warn("\tVI:PrepareForRun() exception:", ex);
                throw;
            }
        }

        private bool SiiXcaliburPrepareForRun(string rawFileName, string methodFileName, string sequenceFileName, int sampleRow, StartMode startMode, string vial, double injectionVolume, RunFlags flags)
        {
            // Just in case
            Reset();
            // Cleared until the next StageChanged event marks the sample as preparing.
            m_IsPreparing = false;
            // Saved for the autosampler checks, StartRun and CreateInjection's volume rule.
            m_StartMode = startMode;

            // Each prepare re-enables the one-time handling of interruptions and StopRun.
            m_IsFirstRuntimeAbortError = true;

            // Condition 1- non-start instrument can only operate when set to contact closure
            if (!CheckNonStartExternalAutosampler())
            {
                // A rule violation queues NotReady and returns true; the host learns of it by
                // polling status.
                return true;
            }

            // Condition 2 - start instrument with inbuilt shaker can only operate with immediate mode
            if (!CheckStartInternalAutosampler())
            {
                // Same handling for an internal autosampler set to contact closure.
                return true;
            }

            // A different sequence with cached injections aborts them first, without queueing
            // ReadyToDownload.
            if (m_PreviousSequenceFileName != sequenceFileName && SiiInstrument.InjectionControl.Injections.Any())
            {
                // Early abort of previous sequence, but don't sent back to down load state because another sequence was started.  Goal - assure method downloaded to instrument prior to injection
                AbortInjections();
            }

            // The agent is asked for the current card before the method is read.
            m_ViExtensionAgent?.SendCurrentCardRequest();
            // The return value is discarded; the call refreshes the cached acquisition time and
            // gradient points that the agent reads later.
            GetAcquistionTime(FixMethodFileNameExtension(methodFileName));
            m_PreviousSequenceFileName = sequenceFileName;

            // Kept for logging in the injection status handler.
            m_CurrentSampleRow = sampleRow;
            ISiiInjection injection;
            ISiiMethodProperties methodProperties;
            ISiiValidationResult validationResult;

            // Call for each sample
            if (!SiiInstrument.InjectionControl.Injections.Any() || m_RebuidCache)
            {
                // Cleared here so the rebuild happens once.
                m_RebuidCache = false;

                // This function is called when the sequence is compiled, executed, or a new is sample added.
                try
                {
                    // Startup or shutdown and sequence rows all start from a fresh collection on
                    // this path.
                    SiiInstrument.InjectionControl.InitializeInjectionCollection(null);
                }
                catch (Exception)
                {
                    s_Logger.Warn("SiiInstrument.InjectionControl.InitializeInjectionCollection exception");
                    throw;
                }

                // Rows of zero or more cache a window of up to m_InjectionQueueSize rows starting
                // at this row.
                if (sampleRow > -1)
                {
                    // For a sequence read in all the sequence items beginning from passed sample row index
                    CreateInjections(sequenceFileName, sampleRow);
                }
                else
                {
                    // Assume startup or shutdown
                    ISiiInjection newInjection = CreateInjection(methodFileName, vial, -1, SiiInjectionType.SmartStartup, sampleRow);
                    // Row -1 caches a single startup or shutdown injection; m_LastSampleRow
                    // becomes -1.
                    SiiInstrument.InjectionControl.Injections.Add(newInjection);
                    m_LastSampleRow = sampleRow;
                    s_Logger.Debug("single sample: startup or shutdown run");
                }
            }
            else
            {
                // otherwise just append the next injection
                AppendInjection(sequenceFileName, m_LastSampleRow);
            }

            // Checks rows 0 through the last cached row for deletions; -1 means an abort already
            // happened and Error is queued.
            if (AdjustInjectionsForDeletions(sequenceFileName, 0, m_LastSampleRow) == -1)
            {
                return true;
            }

            // Reset was needed to rebuild SII Injection Cache as necessary
            if (sampleRow == -1 && m_LastSampleRow != -1)
            {
                // A startup or shutdown after a sequence window is added to the existing
                // collection without rebuilding it.
                ISiiInjection newInjection = CreateInjection(methodFileName, vial, -1, SiiInjectionType.SmartStartup, sampleRow);
                SiiInstrument.InjectionControl.Injections.Add(newInjection);
                m_LastSampleRow = sampleRow;
                s_Logger.Debug("single sample: startup or shutdown run");
            }

            // The injection is found by its Tag, which holds the sequence row. A row that is not
            // in the cached window cannot be prepared, so Error is queued and true is returned.
            injection = SiiInstrument.InjectionControl.Injections.FirstOrDefault(item => (int)item.Tag == sampleRow);
            if (injection == null)
            {
                s_Logger.WarnFormat("\tprepare for run: row {0} is not in the injection cache", sampleRow);
                m_StatusQueue.Enqueue(VirInstStatus.Error);
                return true;
            }
            s_Logger.DebugFormat("\tprepare for run injection: {0}", (int)injection.Tag);
            methodProperties = null;
            try
            {
                // Method properties supply the channels and run time for the writers.
                methodProperties = injection.GetMethodProperties(); // cached override
            }
            catch (Exception)
            {
                s_Logger.Warn("GetMethodProperties exception");
                throw;
            }

            if (!string.IsNullOrEmpty(rawFileName))
            {
                // 2D and 3D writers are created only when a raw file name is given.
                Assign2DChannels(methodProperties, rawFileName);
                Assign3DChannels(methodProperties, rawFileName);
            }

            // For file allocation table size reduction replace standard 2D and 3D DAD data files with header only
            if (sampleRow > -1 && !string.IsNullOrEmpty(rawFileName) && !m_PdaChannels3D.Any() && !m_UvChannels.Any())
            {
                // Sequence rows with no detector channels get one header-only writer instead.
                AssignHeaderOnlyFile(methodProperties, rawFileName);
            }

            if (!string.IsNullOrEmpty(rawFileName))
            {
                if (SaveDiagnosticData)
                {
                    // The diagnostic channel exists only after a GSS module has been found.
                    AssignCmDiagnosticStatusFile(methodProperties, rawFileName);
                }
                // The audit trail channel is opened for every run with a raw file.
                AssignCmAuditTrailStatusFile(methodProperties, rawFileName);
            }

            validationResult = null;
            try
            {
                // The argument is true only for an internal autosampler.
                validationResult = SiiInstrument.InjectionControl.StartInjection(m_XcaliburConfig.DeviceType == XcaliburDeviceType.InternalAutosampler);
            }
            catch (Exception e)
            {
                s_Logger.Warn("\t start injection exception: ", e);
                // A start failure queues Error, and the call still returns true.
                m_StatusQueue.Enqueue(VirInstStatus.Error);
            }

            if (validationResult != null)
            {
                if (!validationResult.IsValid)
                {
                    // An invalid result queues NotReady and shows one message box listing Error
                    // and Fatal items.
                    m_StatusQueue.Enqueue(VirInstStatus.NotReady);

                    StringBuilder message = new StringBuilder();
                    message.AppendLine(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ReadyCheckFailHeader);
                    foreach (var result in validationResult.Items.Take(s_MaxPreflightErrorLines).Where(item => item.Level == AuditLevel.Error || item.Level == AuditLevel.Fatal))
                    {
                        message.AppendLine();
                        if (string.IsNullOrEmpty(result.DeviceName))
                        {
                            message.AppendLine(result.Message);
                        }
                        else
                        {
                            // Items with a device name are prefixed by it and the resource
                            // delimiter.
                            message.AppendLine(result.DeviceName + Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.DeviceDelimiter + result.Message);
                        }
                    }
                    s_Logger.Warn(message.ToString());
                    DisplayXcaliburMessageBox(message.ToString(), ErrorRecordSeverity.Information);
                }
            }

            // Returns true on every path that does not throw; problems are reported through the
            // status queue.
            return true;
        }

        /// <summary>Inform the instrument it can start the run.  This method tells the instrument
        /// it should signal for run start, both locally at the instrument hardware and sending any
        /// necessary network messages to the instrument run controller (e.g. Queue).</summary>
        /// <returns><b>True</b> if the run is wished to start.</returns>
        public bool StartRun()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:StartRun");
            }

            s_Logger.DebugFormat("VI:StartRun() start mode = {0}", StartMode.ContactClosure);

            if (m_StartMode == StartMode.ContactClosure)
            {
                // Under contact closure nothing is sent to the instrument; only the waiting status
                // is queued.
                m_StatusQueue.Enqueue(VirInstStatus.WaitingForContactClosure);
            }
            else
            {
                try
                {
                    // Otherwise the injection continues into its inject stage at once.
                    SiiInstrument.InjectionControl.ContinueWithInjectStage();
                }
                catch (Exception e)
                {
                    s_Logger.Warn("\t", e);
                    throw;
                }
            }

            return true;
        }

        /// <summary>Instructs the instrument indicates to halt the current  run.</summary>
        /// <returns><b>True</b> if the instrument acknowledges the request.</returns>
        public bool StopRun()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:StopRun");
            }

            s_Logger.Debug("VI:StopRun()");

            // Only the first stop after a prepare is handled; later calls just return true.
            if (m_IsFirstRuntimeAbortError)
            {
                try
                {
                    // When the last reported status is NotReady, the injections are aborted
                    // locally and ReadyToDownload is queued, without stopping the queue.
                    if (m_LastStatus == VirInstStatus.NotReady)
                    {
                        AbortInjections();
                        Reset();
                        m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                        return true;
                    }

                    // The queue item's state is only logged.
                    var queueItem = SiiInstrument.SdkInstrument.QueueControl.QueueItems.FirstOrDefault();
                    if (queueItem == null)
                    {
                        s_Logger.Debug("\tsequence queue item null");
                    }
                    else
                    {
                        s_Logger.Debug("\tsequence queue item: " + queueItem.RunState.ToString());
                    }

                    SiiInstrument.SdkInstrument.TakeControl();

                    // The instrument aborts, and the sequence is not disposed automatically.
                    SiiInstrument.SdkInstrument.QueueControl.StopQueue(StopOption.InstrumentAbortsAndSequenceNotAutoDisposed);

                    // Tells the Interrupted handler to treat the coming interruption as a user
                    // stop.
                    m_StopRunInitiated = true;
                }
                catch (Exception ex)
                {
                    s_Logger.Warn("\tVI:StopRun() exception: ", ex);
                    // A failed stop is shown in a message box; the call still returns true.
                    DisplayXcaliburMessageBox(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.StopSequenceError, ErrorRecordSeverity.Information);
                }
            }
            return true;
        }

        /// <summary>Verifies the instrument that there are no run stop conditions</summary>
        /// <param name="instType">Only used by the EDM board, indicated which device is being queried about its stop status</param>
        /// <returns>True if the instrument is not running.</returns>
        public bool InstrumentHasStopped(InstrumentType instType)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("VirtualInstrument:InstrumentHasStopped");
            }

            s_Logger.DebugFormat("VI:InstrumentHasStopped() InstrumentType: {0}", instType);

            // Always reports that the instrument has not stopped.
            return false;
        }

        /// <summary>
        /// Get the next group of available messages, or no collection if none available.  This method is used by the host to 
        /// retrieve all asynchronously received messages from the instrument.
        /// </summary>
        /// <returns>An array of messages, which is populated if there are messages to be retrieved</returns>
        public IVIAuditMessage[] GetNextAuditMessages()
        {
            // Taking a snapshot and clearing under the lock hands each message out exactly once;
            // with no messages an empty array is returned.
            lock (m_AuditMessageSyncObject)
            {
                var messages = m_AuditMessages.ToArray();
                m_AuditMessages.Clear();
                return messages;
            }
        }

        /// <summary>
        /// Read data collected during 2D run injection detailed audit item states.
        /// </summary>
        private void OnAuditTrailMessagesReceived(IEnumerable<IAuditTrailMessage> messages)
        {
            // Copied once because the sequence is enumerated several times below.
            var cloned = messages.ToList();
            // Messages go to the audit trail channel only while preparing, waiting or running.
            if (CanSaveAuditTrailMessages())
            {
                WriteCmAuditTrailStatusLog(cloned);
            }

            // Only Warning, Error and Fatal messages are forwarded to the host and to detector
            // error logs.
            var errorMessages = cloned.Where(item => item.Level == AuditLevel.Error || item.Level == AuditLevel.Fatal || item.Level == AuditLevel.Warning).ToList();
            if (errorMessages.Any())
            {
                lock (m_AuditMessageSyncObject)
                {
                    foreach (var message in errorMessages)
                    {
                        // m_DataAccessSyncObject is taken inside m_AuditMessageSyncObject here, so
                        // no code may take them in the opposite order.
                        lock (m_DataAccessSyncObject)
                        {
                            foreach (var item in m_UvChannels.Values)
                            {
                                // Detector error logs are written only while the last reported
                                // status is Running.
                                if (m_LastStatus == VirInstStatus.Running)
                                {
                                    if (item.Writer.HasError)
                                    {
                                        s_Logger.Debug(item.Writer.ErrorMessage);
                                    }
                                    else
                                    {
                                        // A missing retention time is written as 0.
                                        item.Writer.WriteErrorLog((float)message.RetentionTime.GetValueOrDefault(), message.Message);
                                        item.Writer.LogWriterError(s_Logger, false);
                                    }
                                }
                            }
                        }
                        s_Logger.Warn(message.Message);

                        ErrorRecordSeverity severity = ErrorRecordSeverity.Information;
                        // Fatal maps to High, Error to Medium, Warning to Low.
                        switch (message.Level)
                        {
                            case AuditLevel.Fatal:
                                severity = ErrorRecordSeverity.High;
                                break;
                            case AuditLevel.Error:
                                severity = ErrorRecordSeverity.Medium;
                                break;
                            case AuditLevel.Warning:
                                severity = ErrorRecordSeverity.Low;
                                break;
                            default:
                                break;
                        }
                        string retain = message.Message;
                        // Cut to s_MaxAuditMessageLength characters before splitting.
                        if (retain.Length > s_MaxAuditMessageLength)
                        {
                            retain = retain.Substring(0, s_MaxAuditMessageLength);
                        }

                        // Each host record holds at most ErrorRecordMessageLength characters; the
                        // pieces are added in reverse order.
                        foreach (var linePart in SplitByLength(retain, VIAuditMessage.ErrorRecordMessageLength).Reverse())
                        {
                            // The source is the instrument system URI plus "." and the device.
                            m_AuditMessages.Add(new VIAuditMessage(m_SiiConfig.InstrumentSystemUri + "." + message.Device, severity, message.Id, linePart, message.RetentionTime, false));
                        }

                        // The first Error or Fatal text since the last Reset is kept as the
                        // interrupt reason.
                        if (string.IsNullOrEmpty(m_InterruptReasonText) && message.Level > AuditLevel.Warning)
                        {
                            // last one
                            m_InterruptReasonText = retain; // brittle, no need to restart splitting process in Chromeleon
                        }
                    }
                }
            }
        }

        private void OnInjectionControlInjectionStatusChanged(ISiiInjection injection, SiiInjectionStatus status)
        {
            s_Logger.DebugFormat("InjectionStatusChanged: {0} VirInstStatus- {1}", status, m_LastStatus);
            
            switch (status)
            {
                case SiiInjectionStatus.Initialized:
                    // Initialized means ready only for devices other than the internal
                    // autosampler.
                    if (m_XcaliburConfig.DeviceType != XcaliburDeviceType.InternalAutosampler)
                    {
                        m_StatusQueue.Enqueue(VirInstStatus.ReadyForRun);
                    }

                    break;

                case SiiInjectionStatus.DataWriteCompleting:
                    // Data write completion makes the next run ready.
                    m_StatusQueue.Enqueue(VirInstStatus.ReadyForRun);
                    break;

                case SiiInjectionStatus.SettingMethod:
                    // Setting the method is reported as preparing.
                    m_StatusQueue.Enqueue(VirInstStatus.PreparingForRun);
                    break;

                case SiiInjectionStatus.Injected:
                    // Log system column info
                    IList<string> currentColumns = GetCurrentColumnInfo();
                    // Each 3D channel and each detector channel gets one row listing the current
                    // columns.
                    foreach (var item in m_PdaChannels3D)
                    {
                        WriteDetectorStatusLog(item.Key, item.Value.Writer, currentColumns, SiiChannelType.UvVis);
                    }
                    foreach (var item in m_UvChannels)
                    {
                        // The audit and diagnostic channels are not detector channels and get no
                        // column row.
                        if (item.Key != s_CmAuditTrailStatusChannel && item.Key != s_CmDiagnosticChannel)
                        {
                            WriteDetectorStatusLog(item.Key, item.Value.Writer, currentColumns, item.Value.ChannelType);
                        }
                    }
                    // m_LastStatus changes only when GetStatus is polled, so the diagnostic write
                    // after this runs only if Running was already reported.
                    m_StatusQueue.Enqueue(VirInstStatus.Running);
                    WriteDiagnosticStatusLog();
                    break;

                case SiiInjectionStatus.Completed:
                    // Writes a last diagnostic row before waiting for data.
                    WriteDiagnosticStatusLog();
                    VirInstStatus reDispatchStatus = VirInstStatus.ReadyToDownload;
                    s_Logger.DebugFormat("\t\t current row: {0}  last sample row: {1}  injection tag row: {2}", m_CurrentSampleRow, m_LastSampleRow, (int)injection.Tag);
                    // Waits up to s_WaitForLatentData ms for channels still marked Running.
                    WaitForDataFinish();
                    // The collection is finalized only after the last cached row completes.
                    if (m_LastSampleRow == (int)injection.Tag)
                    {
                        s_Logger.Debug("\t\tdo finalize injection collection");
                        if (SiiInstrument.InjectionControl.InjectionsState != InjectionCollectionState.NotInitialized)
                        {
                            // might have occurred - throws
                            try
                            {
                                SiiInstrument.InjectionControl.FinalizeInjectionCollection();
                            }
                            catch (Exception ex)
                            {
                                s_Logger.Warn("\t", ex);
                                // A failed finalize makes the status Error and writes the failure
                                // to the protocol and detector error logs.
                                reDispatchStatus = VirInstStatus.Error;
                            }
                        }

                        if (reDispatchStatus == VirInstStatus.Error)
                        {
                            DoProtocolCommand(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.SequenceCompletionError); // fail describe
                            foreach (var item in m_UvChannels.Values)
                            {
                                if (m_LastStatus == VirInstStatus.Running)
                                {
                                    item.Writer.WriteErrorLog(-1, Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.SequenceCompletionError);
                                    item.Writer.LogWriterError(s_Logger, false);
                                }
                            }
                        }
                    }
                    // Writers are disposed whether or not finalizing succeeded.
                    Reset();
                    // Nothing is queued while the last reported status is Error.
                    if (m_LastStatus != VirInstStatus.Error)
                    {
                        m_StatusQueue.Enqueue(reDispatchStatus);
                    }

                    break;

                case SiiInjectionStatus.Interrupted: // rare
                    s_Logger.DebugFormat("\t\t current row: {0}  last sample row: {1}  injection tag row: {2}", m_CurrentSampleRow, m_LastSampleRow, (int)injection.Tag);
                    // An interruption before injection needs no finalizing here.
                    if (m_LastStatus == VirInstStatus.NotReady || m_LastStatus == VirInstStatus.ReadyToDownload)
                    {
                        // error found before injection
                        break;
                    }
                    s_Logger.Debug("\t\tdo finalize injection collection");
                    try
                    {
                        // check instrument stop state here (e.g. sequence queue state stopped: Incomplete)
                        if (m_VialMissing || m_StopRun)
                        {
                            // A user stop or missing vial finalizes, marks the window for rebuild,
                            // and queues Running then ReadyToDownload.
                            s_Logger.Debug("\t\trun stopped");
                            SiiInstrument.InjectionControl.FinalizeInjectionCollection();
                            m_RebuidCache = true;
                            m_StatusQueue.Enqueue(VirInstStatus.Running);
                            Reset();
                            m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                            // The stop flag is consumed here.
                            m_StopRun = false;
                        }
                        else
                        {
                            // Other interruptions only finalize the collection.
                            SiiInstrument.InjectionControl.FinalizeInjectionCollection();
                        }
                    }
                    catch (Exception ex)
                    {
                        s_Logger.Warn("\t\t SiiInjectionStatus.Interrupted exception: ", ex);
                    }
                    // Writers are disposed on every interruption that reaches this point.
                    Reset();
                    break;

                case SiiInjectionStatus.StageChanged:
                    // set up for call back
                    m_IsPreparing = true;
                    // The agent is told a sample overlap has started.
                    m_ViExtensionAgent?.SendSampleOverlap(true); // restore step execute
                    break;

                default:
                    break;
            }
        }

        private void OnInjectionsStatusChanged(InjectionCollectionState state)
        {
            s_Logger.DebugFormat("Injection collection state changed: {0} VirInstStatus- {1}", state, m_LastStatus);
            switch (state)
            {
                case InjectionCollectionState.Initializing:
                case InjectionCollectionState.StabilizingRunCondition:
                case InjectionCollectionState.Downloading:
                    // Initializing, stabilizing and downloading all report Busy.
                    m_StatusQueue.Enqueue(VirInstStatus.Busy);
                    break;
                case InjectionCollectionState.Prepared:
                case InjectionCollectionState.Stabilized:
                    // Prepared and Stabilized both allow the next download.
                    m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                    break;
                case InjectionCollectionState.StabilizedAndInjectable:
                    try
                    {
                        // Stabilized-and-injectable ends equilibration: the collection is
                        // finalized, ReadyToDownload is queued and the agent is told equilibration
                        // is done. Failures are only logged.
                        SiiInstrument.InjectionControl.FinalizeInjectionCollection();
                        m_StatusQueue.Enqueue(VirInstStatus.ReadyToDownload);
                        m_ViExtensionAgent.SendEquilibrateDone(true);
                    }
                    catch (Exception ex)
                    {
                        s_Logger.Info("\t", ex);
                    }
                    break;

                case InjectionCollectionState.Interrupted:
                    // during initial download path aborts return here
                    if (m_IsFirstRuntimeAbortError && m_LastStatus != VirInstStatus.NotReady && m_LastStatus != VirInstStatus.ReadyToDownload)
                    {
                        // Write to SII during studio run - for post batch diagnostics
                        foreach (var item in m_UvChannels.Values)
                        {
                            // Interruption is written to detector error logs only while the last
                            // reported status is Running.
                            if (m_LastStatus == VirInstStatus.Running)
                            {
                                item.Writer.WriteErrorLog(-1, Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.SequenceInterrupted);
                                item.Writer.LogWriterError(s_Logger, false);
                            }
                        }
                        // Write to Chromeleon host instrument status panel
                        WaitForDataFinish();
                        // A user stop consumes the stop flag and queues nothing.
                        if (m_StopRunInitiated && IsRunStopped())
                        {
                            m_StopRunInitiated = false;
                            s_Logger.Debug("\tStop Run");
                        }
                        else if (IsVialMissing())
                        {
                            // A missing vial is only logged; the injection status handler queues
                            // the statuses.
                            s_Logger.Debug("\tvial missing");
                        }
                        else
                        {
                            // Any other interruption queues Error and turns off this handling
                            // until the next prepare.
                            m_StatusQueue.Enqueue(VirInstStatus.Error);
                            m_IsFirstRuntimeAbortError = false;
                            lock (m_AuditMessageSyncObject)
                            {
                                if (!string.IsNullOrEmpty(m_InterruptReasonText))
                                {
                                    // The stored interrupt reason, if any, is shown in a message
                                    // box.
                                    DisplayXcaliburMessageBox(" " + m_InterruptReasonText);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached for later interruptions or when no run had started.
                        s_Logger.Debug("\tinterrupted by ready check fail");
                    }

                    break;

                default:
                    break;
            }
        }

        private void OnSdkInstrumentOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only RootSymbol changes are logged; nothing else reacts.
            if (propertyChangedEventArgs.PropertyName == "RootSymbol")
            {
                s_Logger.DebugFormat("instrument property changed: {0}", propertyChangedEventArgs.PropertyName);
            }
        }

        private void OnQueueControlOnInjectionRunStarted(object sender, InjectionChangedEventArgs injectionChangedEventArgs)
        {
            // Logs the URI of a started injection.
            s_Logger.DebugFormat("SDK queue control: {0}", injectionChangedEventArgs.InjectionUri);
        }

        /// <summary>
        /// Assign any changeable configuration values (does not require driver re-initialization)
        /// </summary>
        private void AssignConfigurationValues()
        {
            // Each key is optional; a missing, non-numeric or negative value keeps the current
            // setting.
            var val = GetUnsignedInt(ConfigurationManager.AppSettings, "MissingVialCheckSleepWaitMilliSeconds");
            if (val != null)
            {
                m_MissingVialCheckSleepWaitMilliSeconds = val.Value;
            }
            val = GetUnsignedInt(ConfigurationManager.AppSettings, "MissingVialCheckSleepWaitRetrys");
            if (val != null)
            {
                m_MissingVialCheckSleepWaitRetrys = val.Value;
            }
            val = GetUnsignedInt(ConfigurationManager.AppSettings, "InjectionCancelledCheckSleepWaitMilliSeconds");
            if (val != null)
            {
                m_InjectionCancelledCheckSleepWaitMilliSeconds = val.Value;
            }
            val = GetUnsignedInt(ConfigurationManager.AppSettings, "InjectionCancelledCheckSleepWaitRetrys");
            if (val != null)
            {
                m_InjectionCancelledCheckSleepWaitRetrys = val.Value;
            }
        }

        /// <summary>
        /// Returns a value of zero or more, or null, e.g. "250" gives 250 while "-3" and "abc" give
        /// null and log an error.
        /// </summary>
        private int? GetUnsignedInt(NameValueCollection settings, string name)
        {
            if (settings[name] != null)
            {
                string setting = settings[name];
                int value;
                if (int.TryParse(setting, out value))
                {
                    if (value >= 0)
                    {
                        s_Logger.Info(string.Format("{0} changed to {1}", name, value));
                        return value;
                    }
                    s_Logger.Error(string.Format("Configuration key {0} contains an negative value {1}", name, setting));
                }
                else
                {
                    s_Logger.Error(string.Format("Configuration key {0} contains an invalid value {1}", name, setting));
                }
            }
            return null;
        }

        /// <summary>
        /// Ensure an instrument that acts an injector - filling its internal loop has committed all of its information needed to run correctly.
        /// </summary>
        private void EnsureFinalizeQueue()
        {
            // Callback for the acquisition monitor. It aborts any cached injections and swallows
            // failures, so the monitor is not affected.
            s_Logger.Debug("EnsureFinalizeQueue");
            // try local attempt to finalize queue
            if (SiiInstrument.InjectionControl.Injections.Any())
            {
                s_Logger.Debug("\tAttempt abort");
                try
                {
                    AbortInjections(); // throws sometimes
                }
                catch (Exception ex) // might occur - throws via SDK
                {
                    s_Logger.Debug("\tEnsureFinalizeQueue ", ex);
                }
            }
            s_Logger.Debug("exit EnsureFinalizeQueue");
        }

        /// <summary>
        /// Indicate to Chromeleon instrument path that data can be acquired. Independent of sequence execution.
        /// </summary>
        private void StartAcquisitionMonitor()
        {
            // The monitor is created at once so ValidateMethod can read it; connecting and
            // subscribing run on a thread-pool task.
            m_AcqMonitor = new AcqMonitor(EnsureFinalizeQueue, s_Logger);
            Task.Run(() =>
            {
                // Connects to port 9920 on the local host and subscribes only when the connection
                // succeeds.
                if (m_AcqMonitor.EstablishAcquisitionServiceConnection("localHost", 9920))
                {
                    m_AcqMonitor.Subscribe();
                }
            });
        }

        private string SiiXcaliburValidateMethod(string methodPath)
        {
            // A null instrument returns the initialization failure text instead of checking.
            var instrument = SiiInstrument;
            if (instrument == null)
            {
                return Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ValidationInitializationFailure;
            }

            using (MethodReader instrumentMethodReader = new MethodReader(methodPath))
            {
                using (var instrumentMethod = CmSdk.GetItemFactory().ReadInstrumentMethodFrom(instrumentMethodReader.XmlReader))
                {
                    StringBuilder builder = new StringBuilder();
                    // Same rules as ValidateMethod: the first 10 messages, errors in the text and
                    // other levels only logged.
                    var messages = instrument.SdkInstrument.CheckMethod(instrumentMethod, MethodCheckOption.AllConnections);
                    var fixedResults = (messages.Items.Count() > s_MaxMethodValidErrorLines) ? messages.Items.Take(s_MaxMethodValidErrorLines) : messages.Items;
                    if (fixedResults.Any(item => item.Level == AuditLevel.Error))
                    {
                        builder.AppendLine(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.MethodValidationFailHeader);
                    }
                    foreach (var message in fixedResults)
                    {
                        if (message.Level == AuditLevel.Error)
                        {
                            builder.AppendLine(message.Message); // error
                        }
                        else
                        {
                            s_Logger.ErrorFormat("\tnon-error message: {0}: ", message.Message); // warning
                        }
                    }
                    s_Logger.DebugFormat("\tvalidation text: {0}", builder);
                    return builder.ToString();
                }
            }
        }

        private bool IsRunStopped()
        {
            WaitForSequenceCancelled();
            return m_StopRun = true;
        }

        private bool IsVialMissing()
        {
            // Stores the wait result so the Interrupted injection handler can read it.
            return m_VialMissing = WaitForSequencePause();
        }

        private bool WaitForSequenceCancelled()
        {
            s_Logger.Debug("WaitSequenceCancelled()");
            // With no queue item there is nothing to wait for and false is returned.
            ISequenceQueueItem queueItem = SiiInstrument.SdkInstrument.QueueControl.QueueItems.FirstOrDefault();
            if (queueItem == null)
            {
                s_Logger.Warn("WaitSequenceCancelled() sequence queue item null ");
                return false;
            }

            s_Logger.Debug("\tsequence queue item: " + queueItem.RunState.ToString());

            // Polls while the item is Running, up to retries plus one sleeps; with the defaults of
            // 100 and 100 ms that is about 10.1 seconds.
            int count = m_InjectionCancelledCheckSleepWaitRetrys;
            while (queueItem.RunState == SequenceQueueItemState.Running)
            {
                count--;
                System.Threading.Thread.Sleep(m_InjectionCancelledCheckSleepWaitMilliSeconds);
                if (count < 0)
                {
                    break;
                }
            }

            s_Logger.Debug("\twait exit: " + queueItem.RunState.ToString());

            // True only if the item ends up Stopped.
            return queueItem.RunState == SequenceQueueItemState.Stopped;
        }

        private bool WaitForSequencePause()
        {
            s_Logger.Debug("WaitSequencePause()");
            ISequenceQueueItem queueItem = SiiInstrument.SdkInstrument.QueueControl.QueueItems.FirstOrDefault();
            if (queueItem == null)
            {
                s_Logger.Warn("WaitSustainedPause() sequence queue item null ");
                return false;
            }
            s_Logger.Debug("\tsequence queue item: " + queueItem.RunState.ToString());
            // Same polling using the missing-vial settings.
            int count = m_MissingVialCheckSleepWaitRetrys;
            while (queueItem.RunState == SequenceQueueItemState.Running)
            {
                count--;
                System.Threading.Thread.Sleep(m_MissingVialCheckSleepWaitMilliSeconds);
                if (count < 0)
                {
                    break;
                }
            }
            
            s_Logger.Debug("\twait exit: " + queueItem.RunState.ToString());
            // True only if the item ends up in SystemError.
            return queueItem.RunState == SequenceQueueItemState.SystemError;
        }

        private Version GetSiiXcalVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = FileVersionInfo.GetVersionInfo(assembly.Location);
            // Throws when the FileVersion string is not a valid version.
            return new Version(info.FileVersion);
        }

        /// <summary>
        ///  None of methods that receive string can contain "\' or " - gets script errors.
        /// </summary>
        /// <param name="message"></param>
        private void DoProtocolCommand(string message)
        {
            // The message is wrapped in double quotes as the Text parameter of the Protocol
            // command.
            var commandParameters = new Dictionary<string, string>
            {
                {"Text", "\"" + message + "\""}
            };

            // Control is taken for the command and released afterwards; any ready-check messages
            // are only logged.
            SiiInstrument.SdkInstrument.TakeControl();
            var readyCheckResults = SiiInstrument.SdkInstrument.ExecuteCommand("Protocol", commandParameters, PropertyValueParseOption.NoParse, true);

            if (readyCheckResults.Items.Any())
            {
                s_Logger.Debug("\tProtocol check results message(s):");
                foreach (var result in readyCheckResults.Items)
                {
                    s_Logger.Debug("\t\t" + result.Message); 
                }
            }
            SiiInstrument.SdkInstrument.ReleaseControl();
        }

        /// <summary>
        /// Made permissive to allow run with defaults
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string FixMethodFileNameExtension(string fileName)
        {
            // Adds ".Meth" unless the extension already matches case-insensitively, e.g.
            // "Gradient" gives "Gradient.Meth", "x.meth" stays, and "x.txt" gives "x.txt.Meth".
            if (!Path.GetExtension(fileName).Equals(".Meth", StringComparison.InvariantCultureIgnoreCase))
            {
                return fileName + ".Meth";
            }
            return fileName;
        }

        private bool StartCmRequiredServices()
        {
            // Check for MS SQL Server service status, set it as automatic and start it if it is not yet started
            try
            {
                // The database service is started first; on failure the instrument service is not
                // tried.
                SiiConfig.StartSqlService();
            }
            catch (Exception ex)
            {
                s_Logger.Warn(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.DataVaultConnectionFail, ex);
                // Status text goes to the served instrument, and Error is queued for the host.
                m_Instrument.SetStatus(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.DataVaultConnectionFail);
                m_StatusQueue.Enqueue(VirInstStatus.Error);
                return false;
            }

            // Check for Chromeleon Instrument Service status, set it as automatic and start it if it is not yet started
            try
            {
                // The instrument service is started second.
                SiiConfig.StartInstrumentService();
            }
            catch (Exception ex)
            {
                s_Logger.Warn(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ChromeleonInstrumentServiceStartFail, ex);
                m_Instrument.SetStatus(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ChromeleonInstrumentServiceStartFail);
                m_StatusQueue.Enqueue(VirInstStatus.Error);
                return false;
            }
            return true;
        }

        private ISiiInstrument CreateInstrument()
        {
            // Factory behind the SiiInstrument Lazy. It returns null when services fail or setup
            // throws, and Error is queued.
            s_Logger.Debug("CreateInstrument");
            if (!StartCmRequiredServices())
            {
                return null; // i.e. no instrument
            }

            try
            {
                ISdkScopeManager manager = SiiCtrl.GetSdkScopeManager();
                // Credentials are set only when the scope manager does not already have them.
                if (!manager.CredentialsSet)
                {
                    SecureString password = new SecureString();
                    string pwd = m_SiiConfig.Password;
                    // The configured password is copied character by character into a
                    // SecureString.
                    for (int i = 0; i < pwd.Length; i++)
                    {
                        password.AppendChar(pwd[i]);
                    }

                    manager.SetLogonCredentials(m_SiiConfig.UserName, password);
                    s_Logger.DebugFormat("User name: {0}", m_SiiConfig.UserName);

                }
                // The application token is registered before the reference is taken.
                manager.SetSiiApplicationToken("<SII-APPLICATION-TOKEN>");
                // Dispose removes this reference only when the flag below is set.
                manager.AddReference(this);
                m_SdkReferenceAdded = true;

                ISiiInstrument instrument = Brimerel.Chromeleon.Sii.SiiCtrl.GetInstrument(m_SiiConfig.InstrumentSystemUri);

                // A missing instrument or injection control throws into the catch below, which
                // queues Error and returns null.
                if (instrument == null || instrument.InjectionControl == null)
                {
                    throw new Exception("Failed to get the instrument with Uri \"" + m_SiiConfig.InstrumentSystemUri + "\"");
                }

                // The handlers attached here are detached in Dispose(); AbortInjections briefly
                // detaches the two status handlers.
                instrument.SdkInstrument.QueueControl.InjectionRunStarted += OnQueueControlOnInjectionRunStarted;

                instrument.SdkInstrument.PropertyChanged += OnSdkInstrumentOnPropertyChanged;

                instrument.InjectionControl.InjectionStatusChanged += OnInjectionControlInjectionStatusChanged;

                // Collection state changes drive Busy, ReadyToDownload and interruption handling.
                instrument.InjectionControl.InjectionsStatusChanged += OnInjectionsStatusChanged;

                // Must occur before sequence prepare for run
                instrument.InjectionControl.Signal2DReceived += OnInjectionControlSignal2DReceived;

                // Must occur before sequence prepare for run
                instrument.InjectionControl.Signal3DReceived += OnInjectionControlSignal3DReceived;

                // method validation supported
                instrument.AuditTrailMessagesReceived += OnAuditTrailMessagesReceived;

                // Set only on success; ChangeOperatingMode and Dispose() depend on it.
                m_InstrumentSystemInitialized = true;

                return instrument;
            }
            catch (Exception ex)
            {
                m_StatusQueue.Enqueue(VirInstStatus.Error);
                s_Logger.Debug("\tinstrument initialization failed:", ex);
            }
            return null;
        }


        /// <summary>
        /// Returns names of child symbols that are devices and are not named System. Every caller
        /// here uses the top-level default; with topLevelOnly false it also recurses into children
        /// outside System.
        /// </summary>
        private IList<string> GetDeviceNames(System.Collections.Generic.IEnumerable<ISymbol> symbols, bool topLevelOnly = true)
        {
            // e.g. NeoLC.System is the child 
            // Brittle: NeoLC.System hides the real LC device names
            var deviceNames = new List<string>();
            var enumerator = symbols.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var device = enumerator.Current as IDevice;
                if (device != null && device.Name != s_System)
                {
                    deviceNames.Add(device.Name);
                }

                if (!topLevelOnly && enumerator.Current.Children != null && enumerator.Current.Name != s_System)
                {
                    deviceNames.AddRange(GetDeviceNames(enumerator.Current.Children, topLevelOnly));
                }
            }
            return deviceNames;
        }

        private IEnumerable<string> SplitByLength(string message, int entryLength)
        {
            var lines = new List<string>();
            var condensed = message.Trim();
            // Short messages are returned whole and untrimmed.
            if (condensed.Length <= entryLength)
            {
                // nothing fancy required
                lines.Add(message);
                return lines;
            }
            var separators = new[] { ' ', '\t' };
            // Splits on spaces and tabs, dropping empty parts, so runs of whitespace collapse.
            var parts = condensed.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var line = string.Empty;
            foreach (var part in parts)
            {
                // Greedy wrap, e.g. width 10 turns "alpha beta gamma" into "alpha beta" and
                // "gamma".
                if (line.Length + part.Length + 1 <= entryLength) // to add space between new words
                {
                    if (line.Length == 0)
                        line = part;
                    else
                        line = line + " " + part;
                }
                else
                {
                    lines.Add(line);
                    line = part;
                }
            }

            // The line being built is added at the end as the last entry.
            if (lines.LastOrDefault() != line)
            {
                lines.Add(line);
            }

            return lines;
        }

        private void AbortInjections()
        {
            s_Logger.Debug("AbortInjections()");

            // Aborts are serialized across the host and event threads.
            lock (m_AbortSyncObject)
            {
                try
                {
                    // Handlers are detached so status events raised during Abort and finalizing
                    // are not handled.
                    SiiInstrument.InjectionControl.InjectionsStatusChanged -= OnInjectionsStatusChanged;
                    SiiInstrument.InjectionControl.InjectionStatusChanged -= OnInjectionControlInjectionStatusChanged;
                    SiiInstrument.InjectionControl.Abort();
                    s_Logger.Debug("\taborted");
                    // Finalizing runs only when a collection exists.
                    if (SiiInstrument.InjectionControl.InjectionsState != InjectionCollectionState.NotInitialized)
                    {
                        s_Logger.Debug("\tfinalize");
                        SiiInstrument.InjectionControl.FinalizeInjectionCollection();
                    }
                }
                catch (Exception ex)
                {
                    s_Logger.Warn("\tAbort / FinalizeInjectionCollection exception", ex);
                    // Failures are logged and rethrown after the finally block reattaches the
                    // handlers.
                    throw;
                }
                finally
                {
                    // Reattached in the same order they were attached in CreateInstrument.
                    SiiInstrument.InjectionControl.InjectionStatusChanged += OnInjectionControlInjectionStatusChanged;
                    SiiInstrument.InjectionControl.InjectionsStatusChanged += OnInjectionsStatusChanged;
                    s_Logger.Debug("\tInjectionStatusChanged and OnInjectionsStatusChanged handlers restored");
                }
            }

        }

        private void DisplayXcaliburMessageBox(string message, ErrorRecordSeverity severity = ErrorRecordSeverity.Information)
        {
            // No device and a final flag of true make this entry show up as a message box in the
            // host.
            lock (m_AuditMessageSyncObject)
            {
                // Added under the audit lock, so GetNextAuditMessages returns it with the next
                // batch.
                m_AuditMessages.Add(new VIAuditMessage(string.Empty, severity, string.Empty, message, 0.0, true));
            }
            s_Logger.Info("Xcalibur Message Box: " + message);
        }

        private bool CheckNonStartExternalAutosampler()
        {
            bool result = true;
            // Any device other than the internal autosampler must use contact closure; otherwise
            // NotReady is queued.
            if (m_XcaliburConfig.DeviceType != XcaliburDeviceType.InternalAutosampler && m_StartMode != StartMode.ContactClosure)
            {
                DisplayXcaliburMessageBox(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.StartInstrumentDesignationErrorExternal);
                m_StatusQueue.Enqueue(VirInstStatus.NotReady);
                result = false;
            }
            return result;
        }

        private bool CheckStartInternalAutosampler()
        {
            bool result = true;
            // The internal autosampler must not use contact closure.
            if (m_XcaliburConfig.DeviceType == XcaliburDeviceType.InternalAutosampler && m_StartMode == StartMode.ContactClosure)
            {
                DisplayXcaliburMessageBox(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.StartInstrumentDesignationErrorInternal);
                m_StatusQueue.Enqueue(VirInstStatus.NotReady);
                result = false;
            }
            return result;
        }

        private void AppendInjection(string sequenceFileName, int lastRow)
        {
            try
            {
                // The sequence file is read again on every append, so edits to later rows are
                // picked up.
                ISequenceFileAccess sequence = SequenceFileReaderFactory.ReadFile(sequenceFileName);
                int rows = sequence.Samples.Count;
                int nextRow = lastRow + 1;
                // No row is added past the end of the sequence, and m_LastSampleRow then stays the
                // same.
                if (nextRow < rows)
                {
                    var sample = sequence.Samples[nextRow];
                    var sampleType = sample.SampleType;
                    var sampleName = sample.SampleName;
                    var methodFile = sample.InstrumentMethodFile;
                    var injectionVolume = sample.InjectionVolume;
                    var vial = sample.Vial;
                    var rowNumber = sample.RowNumber;
                    // Every sample type becomes SingleStandard.
                    var injectionType = XcaliburSampleTypeToSiiInjectionType(sampleType);
                    s_Logger.DebugFormat("\t\tAppended row: {0}  method file: {1}  volume: {2}  vial: {3}  sampleType {4}:  sample name {5}  row number: {6}", nextRow, methodFile, injectionVolume, vial, sampleType, sampleName, rowNumber);
                    ISiiInjection injection = CreateInjection(methodFile, vial, injectionVolume, injectionType, nextRow);
                    SiiInstrument.InjectionControl.Injections.Add(injection);
                    m_LastSampleRow = nextRow;
                }
                else
                {
                    s_Logger.Debug("\t\tno more rows to append");
                }
            }
            catch (Exception)
            {
                s_Logger.Warn("AppendInjection exception");
                throw;
            }
        }

        private void CreateInjections(string sequenceFileName, int startRow)
        {
            try
            {
                IList<ISiiInjection> injections = new List<ISiiInjection>();
                ISequenceFileAccess sequence = SequenceFileReaderFactory.ReadFile(sequenceFileName);
                // The window is the remaining rows capped at m_InjectionQueueSize, e.g. 250
                // samples from row 10 with size 200 cover rows 10 to 209, and m_LastSampleRow
                // becomes 209.
                int rows = sequence.Samples.Count - startRow;

                if (rows > m_InjectionQueueSize)
                {
                    rows = m_InjectionQueueSize;
                }

                rows = startRow + rows;
                for (int i = startRow; i < rows; i++)
                {
                    var sample = sequence.Samples[i];
                    var sampleType = sample.SampleType;
                    var sampleName = sample.SampleName;
                    var methodFile = sample.InstrumentMethodFile;
                    var injectionVolume = sample.InjectionVolume;
                    var vial = sample.Vial;
                    var rowNumber = sample.RowNumber;
                    var injectionType = XcaliburSampleTypeToSiiInjectionType(sampleType);
                    s_Logger.DebugFormat("\t\trow: {0}  method file: {1}  volume: {2}  vial: {3}  sampleType {4}:  sample name: {5}  row number: {6}", i, methodFile, injectionVolume, vial, sampleType, sampleName, rowNumber);
                    var injection = CreateInjection(methodFile, vial, injectionVolume, injectionType, i);
                    injections.Add(injection);
                }
                m_LastSampleRow = rows - 1;
                // All injections are added at once after each was built, so a failure partway adds
                // none.
                SiiInstrument.InjectionControl.Injections.AddRange(injections);
                s_Logger.DebugFormat("\t\tinjections initially in queue: {0}", SiiInstrument.InjectionControl.Injections.Count);
            }
            catch (Exception)
            {
                s_Logger.Warn("\t\tCreateInjections exception: " + SiiInstrument.InjectionControl.InjectionsState.ToString());
                // On failure the collection is finalized before the exception is rethrown.
                SiiInstrument.InjectionControl.FinalizeInjectionCollection();
                s_Logger.Debug("\t\t\tCreateInjections exception: finalize  " + SiiInstrument.InjectionControl.InjectionsState.ToString());
                throw;
            }
        }

        private ISiiInjection CreateInjection(string methodFileName, string vial, double volume, SiiInjectionType injectionType, int row)
        {
            if (string.IsNullOrEmpty(methodFileName))
            {
                // The message is "CreateInjection" and the parameter name is "methodFileName".
                throw new ArgumentException("CreateInjection", "methodFileName");
            }

            try
            {
                methodFileName = FixMethodFileNameExtension(methodFileName);

                IUnitConverter unitConverter = CmSdk.GetUnitConverter();
                ValueUnitPair injectVolume = null;
                // A volume is set only in StartDevice mode and for volumes of zero or more; -1
                // from startup calls leaves it null.
                if (m_StartMode == StartMode.StartDevice && volume >= 0)
                {
                    ITypeNumeric injectVolumeType = SiiInstrument.SdkInstrument.GetInjectVolumeType();
                    if (injectVolumeType != null)
                    {
                        // The value is kept in the unit the instrument's inject volume type uses.
                        injectVolume = new ValueUnitPair(volume, unitConverter.GetUnit(injectVolumeType.Unit));
                    }
                    else
                    {
                        s_Logger.Debug("\t\t\tNo injection volume type");
                    }
                }

                string fileName = Path.GetFileNameWithoutExtension(methodFileName);
                string methodName;
                using (MethodReader instrumentMethodReader = new MethodReader(methodFileName))
                {
                    // The method is cached under the file name without extension, and the SDK's
                    // returned name is used for the injection.
                    methodName = SiiInstrument.InjectionControl.AddAndCacheMethod(instrumentMethodReader.XmlReader, fileName);
                }
                s_Logger.DebugFormat("\t\t\tCreateInjection method file name: {0}  cached method name: {1}", fileName, methodName);
                //
                // Startup and Shutdown files need no location information.
                //
                if (row == -1)
                {
                    // Row -1 is a startup or shutdown run, so the vial is cleared.
                    vial = null;
                }
                return SiiInstrument.InjectionControl.CreateInjection(injectVolume, vial, injectionType, methodName, row);
            }
            catch (Exception)
            {
                s_Logger.Warn("CreateInjection exception");
                throw;
            }
        }

        private int AdjustInjectionsForDeletions(string sequenceFileName, int startRow, int lastRow)
        {
            int ret = startRow;
            try
            {
                IList<int> deletedRows = new List<int>();
                ISequenceFileAccess sequence = SequenceFileReaderFactory.ReadFile(sequenceFileName);
                // A row with an empty raw file name and a RowNumber of zero or more counts as
                // deleted; the index of the last row that is not deleted is returned, or startRow
                // if every row is deleted.
                for (int i = startRow; i <= lastRow; i++)
                {
                    var sample = sequence.Samples[i];
                    if (string.IsNullOrEmpty(sample.RawFileName) && sample.RowNumber > -1) // startup shutdown assist rows
                    {
                        // initial row filename always empty, actual sample initially had a file name (and vial though vial not tested here)
                        deletedRows.Add(i); // row may have been edited / changed
                    }
                    else
                    {
                        ret = i; // actual last row before deletion
                    }

                }

                // Cached injections are matched to deleted rows through their Tag.
                var deleted = SiiInstrument.InjectionControl.Injections.Where(item => deletedRows.Contains((int)item.Tag)).ToList();
                s_Logger.DebugFormat("\t\tdeleted injections count : {0}", deleted.Count());
                // Deleted rows are removed only if none is already preparing.
                if (!deleted.Any(item => item.Status == SiiInjectionStatus.StageChanged))
                {
                    deleted.ToList().ForEach(item => SiiInstrument.InjectionControl.Injections.Remove(item));
                    s_Logger.DebugFormat("\t\tadjusted last row : {0}", ret);
                }
                else
                {
                    s_Logger.Warn("Attempt to delete preparing injection.");
                    // A preparing injection cannot be removed: everything is aborted, a message
                    // box is shown, Error is queued and -1 is returned.
                    AbortInjections();
                    DisplayXcaliburMessageBox(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.PreparingSampleDeletion);
                    m_StatusQueue.Enqueue(VirInstStatus.Error);
                    return -1;
                }
            }
            catch (Exception)
            {
                s_Logger.Warn("\tAdjustInjectionsForDeletions exception");
                throw;
            }
            return ret;
        }
        
        private void Reset()
        {
            // Under the data lock, so no signal handler writes to a writer while it is disposed.
            lock (m_DataAccessSyncObject)
            {
                s_Logger.Debug("begin Reset()");
                // The audit row counter restarts at 0 for the next run's file.
                m_AuditTrailCounter = 0;
                m_InterruptReasonText = string.Empty;
                if (m_UvChannels.Any())
                {
                    foreach (var value in m_UvChannels.Values)
                    {
                        // Each writer is disposed before the maps are cleared, so no open writer
                        // is left behind.
                        value.Writer.Dispose();
                    }

                    m_UvChannels.Clear();
                }

                if (m_PdaChannels3D.Any())
                {
                    foreach (var value in m_PdaChannels3D.Values)
                    {
                        value.Writer.Dispose();
                    }

                    m_PdaChannels3D.Clear();
                }
                s_Logger.Debug("\tend Reset()");
            }
        }

        private SiiInjectionType XcaliburSampleTypeToSiiInjectionType(BrimerelFisher.CommonCore.Data.Business.SampleType sampleType)
        {
            // The sample type is ignored.
            return SiiInjectionType.SingleStandard;
        }

        private void PeriodicUpdates(int tic)
        {
            // The tick count is not used; each periodic call adds a diagnostic row while Running.
            WriteDiagnosticStatusLog();
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                // The agent is disposed first, so it no longer calls back into this object.
                if (m_ViExtensionAgent != null)
                {
                    m_ViExtensionAgent.Dispose();
                    m_ViExtensionAgent = null;
                }

                // Close WCF services
                StopServices();

                if (m_SdkReferenceAdded)
                {
                    // Only a reference that was added is removed.
                    SiiCtrl.GetSdkScopeManager().RemoveReference(this);
                }

                // Disconnect from Chromelon instrument service acquisition port
                if (m_AcqMonitor != null)
                {
                    // Disconnects from the acquisition port.
                    m_AcqMonitor.Disconnect();
                }
                // The event log object is static and shared by every instance.
                s_WindowsEventLog.Dispose();
            }
            IsDisposed = true;
        }

        /// <summary>
        /// Dispose of unmanaged resources
        /// </summary>
        /// <remarks>Close any open handles or resources.</remarks>
        public void Dispose()
        {
            // Sent while the agent is still alive, before Dispose(true) disposes it.
            m_ViExtensionAgent?.SendModuleInfoTerminate();
            // The handlers are removed only if the instrument was created and is not yet disposed,
            // because otherwise reading SiiInstrument would start creating it now.
            if (m_InstrumentSystemInitialized && m_SiiInstrument != null)
            {
                SiiInstrument.SdkInstrument.QueueControl.InjectionRunStarted -= OnQueueControlOnInjectionRunStarted;

                SiiInstrument.SdkInstrument.PropertyChanged -= OnSdkInstrumentOnPropertyChanged;

                SiiInstrument.InjectionControl.InjectionStatusChanged -= OnInjectionControlInjectionStatusChanged;

                SiiInstrument.InjectionControl.InjectionsStatusChanged -= OnInjectionsStatusChanged;

                SiiInstrument.InjectionControl.Signal2DReceived -= OnInjectionControlSignal2DReceived;

                SiiInstrument.InjectionControl.Signal3DReceived -= OnInjectionControlSignal3DReceived;

                SiiInstrument.AuditTrailMessagesReceived -= OnAuditTrailMessagesReceived;

                // After the handlers are detached, the instrument is disposed and the Lazy
                // dropped.
                SiiInstrument.Dispose();
                m_SiiInstrument = null;
            }

            // Managed cleanup runs after the instrument is released.
            Dispose(true);
            GC.SuppressFinalize(this);

            // The unhandled exception hook is removed last.
            AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
        }

        private void AssignCmDiagnosticStatusFile(ISiiMethodProperties methodProperties, string rawFileName)
        {
            // Another writer on the same raw file, holding the diagnostic status log.
            var writer = DeviceWriterFactory.CreateOtherWriter(rawFileName);
            writer.LogWriterError(s_Logger, false);
            var runTime = GetRunTime(methodProperties);
            writer.WriteInstExpectedRunTime(runTime);
            writer.LogWriterError(s_Logger, true);
            // Starts as Disposed, so WaitForDataFinish does not wait on this channel.
            m_UvChannels[s_CmDiagnosticChannel] = new DataChannelInfo(SiiChannelType.Analog, writer);
            m_UvChannels[s_CmDiagnosticChannel].State = SiiSignalState.Disposed;
            // Five float columns in DiagnosticStatus order.
            WriteDiagnosticStatusLogHeader(writer);
            writer.LogWriterError(s_Logger, true);
            // Placeholder instrument info, since this channel has no device.
            var info = new InstrumentData
            {
                Name = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                Model = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                SerialNumber = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                IsValid = true,
                Units = DataUnits.None,
                ChannelLabels = new[] { string.Empty },
                AxisLabelY = string.Empty
            };
            writer.WriteInstrumentInfo(info);
            writer.LogWriterError(s_Logger, true);
            s_Logger.DebugFormat("\t\tCM diagnostic status file assigned");
        }

        private void AssignCmAuditTrailStatusFile(ISiiMethodProperties methodProperties, string rawFileName)
        {
            double runTime = GetRunTime(methodProperties);
            var writer = DeviceWriterFactory.CreateOtherWriter(rawFileName);
            writer.LogWriterError(s_Logger, false);
            // Entry for the audit trail writer, which starts as Disposed.
            m_UvChannels[s_CmAuditTrailStatusChannel] = new DataChannelInfo((SiiChannelType)(-1), writer);
            m_UvChannels[s_CmAuditTrailStatusChannel].State = SiiSignalState.Disposed;
            writer.WriteInstExpectedRunTime(runTime);
            writer.LogWriterError(s_Logger, true);
            // Fifteen columns in CmAuditTrailItem order.
            WriteCmAuditTrailStatusLogHeader(m_UvChannels[s_CmAuditTrailStatusChannel].Writer);
            writer.LogWriterError(s_Logger, true);

            var info = new InstrumentData
            {
                Name = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                Model = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                SerialNumber = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                IsValid = true,
                Units = DataUnits.None,
                ChannelLabels = new[] { string.Empty },
                AxisLabelY = string.Empty
            };
            writer.WriteInstrumentInfo(info);
            writer.LogWriterError(s_Logger, true);
            s_Logger.DebugFormat("\t\tCM audit trail item status file assigned");
        }

        private void AssignHeaderOnlyFile(ISiiMethodProperties methodProperties, string rawFileName)
        {
            double runTime = GetRunTime(methodProperties);
            var writer = DeviceWriterFactory.CreateOtherWriter(rawFileName);
            writer.LogWriterError(s_Logger, false);
            // Keyed "HeaderOnly", so a run with no detector channels still has one file with the
            // column header.
            m_UvChannels["HeaderOnly"] = new DataChannelInfo((SiiChannelType)(-1), writer);
            m_UvChannels["HeaderOnly"].State = SiiSignalState.Disposed;
            writer.WriteInstExpectedRunTime(runTime);
            writer.LogWriterError(s_Logger, true);
            // The header has one column per current column, like a detector channel.
            WriteDetectorStatusLogHeader(writer, GetCurrentColumnInfo().Count);
            writer.LogWriterError(s_Logger, true);

            var info = new InstrumentData
            {
                Name = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                Model = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                SerialNumber = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None,
                IsValid = true,
                Units = DataUnits.None,
                ChannelLabels = new[] { string.Empty },
                AxisLabelY = string.Empty
            };
            writer.WriteInstrumentInfo(info);
            writer.LogWriterError(s_Logger, true);
            s_Logger.DebugFormat("\t\theader only channel assigned");
        }

        private void Assign2DChannels(ISiiMethodProperties methodProperties, string rawFileName)
        {
            double runTime = GetRunTime(methodProperties);
            int numberOfColumns = GetCurrentColumnInfo().Count;
            // Each 2D channel gets its own writer on the raw file, keyed by channel name; a later
            // channel with the same name replaces the earlier entry.
            foreach (var channel in methodProperties.Channels2D)
            {
                var channelType = channel.ChannelType;
                IBaseDeviceWriter writer;
                // Analog channels get an analog writer and all others get a UV writer; the 2D
                // handler casts by the same rule.
                if (channelType != SiiChannelType.Analog)
                {
                    writer = DeviceWriterFactory.CreateUvWriter(rawFileName);
                }
                else
                { 
                    writer = DeviceWriterFactory.CreateAnalogWriter(rawFileName); 
                }
                writer.LogWriterError(s_Logger, false);
                string channelName = channel.Name;

                s_Logger.DebugFormat("\t\t2d channel assigned: {0} {1}", channelName, channelType);

                m_UvChannels[channelName] = new DataChannelInfo(channelType, writer);
                writer.WriteInstExpectedRunTime(runTime);
                writer.LogWriterError(s_Logger, true);

                WriteDetectorStatusLogHeader(writer, numberOfColumns);
                writer.LogWriterError(s_Logger, true);

                // Model, serial and driver come from the device that holds a child named after the
                // channel.
                var channelConfigInfo = GetChannelConfiguration(channelName);
                var unit = channel.Unit;

                // UV/Vis channels take their unit from the channel; other non-analog and analog
                // channels are labeled micro-absorbance.
                var info = new InstrumentData
                {
                    Name = channelConfigInfo.DriverId,
                    Model = channelConfigInfo.ModelNumber,
                    SerialNumber = channelConfigInfo.SerialNumber,
                    IsValid = true,
                    Units = (channelType == SiiChannelType.UvVis) ? GetXcaliburAbsorbanceUnit(unit) : DataUnits.MicroAbsorbanceUnits,
                    ChannelLabels = new[] { channelName },
                    AxisLabelY = channelName + " " + unit
                };
                writer.WriteInstrumentInfo(info);
                writer.LogWriterError(s_Logger, true);
            }
        }

        private void Assign3DChannels(ISiiMethodProperties methodProperties, string rawFileName)
        {
            double runTime = GetRunTime(methodProperties);
            int numberOfColumns = GetCurrentColumnInfo().Count;
            foreach (var channel in methodProperties.Channels3D)
            {
                // Each 3D channel gets a PDA writer; its data is written in AU with AUScale
                // 1,000,000.
                var writer = DeviceWriterFactory.CreatePdaWriter(rawFileName);
                writer.LogWriterError(s_Logger, true);
                string channelName = channel.Name;
                // Starts as Disposed until the first spectra mark it Running.
                m_PdaChannels3D[channelName] = new DataChannelInfo3D(writer);

                writer.WriteInstExpectedRunTime(runTime);
                writer.LogWriterError(s_Logger, true);

                WriteDetectorStatusLogHeader(writer, numberOfColumns);
                writer.LogWriterError(s_Logger, true);

                var channelConfigInfo = GetChannelConfiguration(channelName);
                var info = new InstrumentData
                {
                    Name = channelConfigInfo.DriverId,
                    Model = channelConfigInfo.ModelNumber,
                    SerialNumber = channelConfigInfo.SerialNumber,
                    IsValid = true,
                    ChannelLabels = new[] { channelName },
                    AxisLabelY = channelName,
                    Units = DataUnits.AbsorbanceUnits
                };
                writer.WriteInstrumentInfo(info);
                writer.LogWriterError(s_Logger, true);
                s_Logger.DebugFormat("\t\t3d channel assigned: {0}", channelName);
            }
        }

        private void WriteDiagnosticStatusLogHeader(IOtherDeviceWriter writer)
        {

            // Column order must match the DiagnosticStatus enum, because rows are filled by enum
            // index.
            var headers = new IHeaderItem[]
            {
                new HeaderItem("PercentBComposition", GenericDataTypes.FLOAT, 2, false),
                new HeaderItem("AnalyticalPumpNominalFlowInMicroLPM", GenericDataTypes.FLOAT, 2, false),
                new HeaderItem("AnalyticalPumpPressureInBar", GenericDataTypes.FLOAT, 2, false),
                new HeaderItem("AutosamplerTemperatureInC", GenericDataTypes.FLOAT, 2, false),
                new HeaderItem("AmbientAutosamplerTemperatureInC", GenericDataTypes.FLOAT, 2, false)
            };
            writer.WriteStatusLogHeader(headers);
        }

        private bool WriteCmAuditTrailStatusLogHeader(IBaseDeviceWriter writer)
        {
            // Column order must match CmAuditTrailItem, which indexes the row array.
            var headers = new IHeaderItem[]
            {
                new HeaderItem("Category", GenericDataTypes.USHORT, 1, false), 
                new HeaderItem("Time", GenericDataTypes.WCHAR_STRING, 64, false), 
                new HeaderItem("Retention time", GenericDataTypes.WCHAR_STRING, 16, false), 
                new HeaderItem("Device", GenericDataTypes.WCHAR_STRING, 32, false), 
                new HeaderItem("Message", GenericDataTypes.WCHAR_STRING, s_MaxAuditMessageLength, false), 
                new HeaderItem("Audit Level", GenericDataTypes.USHORT, 1, false),
                new HeaderItem("Gradient duration", GenericDataTypes.WCHAR_STRING, 16, false),
                new HeaderItem("Gradient end value", GenericDataTypes.WCHAR_STRING, 16, false), 
                new HeaderItem("Property name", GenericDataTypes.WCHAR_STRING, 32, false), 
                new HeaderItem("Property unit", GenericDataTypes.WCHAR_STRING, 32, false), 
                new HeaderItem("Property value", GenericDataTypes.WCHAR_STRING, 32, false), 
                new HeaderItem("Is overlapped", GenericDataTypes.TRUEFALSE, 1, false), 
                new HeaderItem("Id", GenericDataTypes.WCHAR_STRING, 64, false), 
                new HeaderItem("User", GenericDataTypes.WCHAR_STRING, 32, false), 
                new HeaderItem("Text", GenericDataTypes.WCHAR_STRING, 256, false)
            };

            return writer.WriteStatusLogHeader(headers);
        }

        private enum DiagnosticStatus
        {
            /// <summary>
            /// Index into the five-slot diagnostic row; order matches the diagnostic header.
            /// </summary>
            PercentB,
            Flow,
            Pressure,
            TemperatureAutosampler,
            AmbientTemperatureAutosampler,
        }

        private enum CmAuditTrailItem
        {
            /// <summary>
            /// Index into the fifteen-slot audit row; order matches the audit header.
            /// </summary>
            Category,
            Time,
            RetentionTime,
            Device,
            Message,
            AuditLevel,
            GradientDuration,
            GradientEndValue,
            PropertyName,
            PropertyUnit,
            PropertyValue,
            IsOverlapped,
            Id,
            User,
            Text
        }

        private bool WriteDetectorStatusLogHeader(IBaseDeviceWriter writer, int currentColumnCount)
        {
            // Two fixed columns plus one per current column, e.g. two columns give "Channel name",
            // "Channel type", "Current column 1: " and "Current column 2: ".
            var headers = new IHeaderItem[currentColumnCount + 2];
            headers[0] = new HeaderItem("Channel name", GenericDataTypes.WCHAR_STRING, 75, false);
            headers[1] = new HeaderItem("Channel type", GenericDataTypes.WCHAR_STRING, 75, false);
            for (int i = 0; i < currentColumnCount; i++)
            {
                headers[i + 2] = new HeaderItem("Current column " + (i + 1).ToString(CultureInfo.InvariantCulture) + ": ", GenericDataTypes.WCHAR_STRING, 75, false);
            }

            return writer.WriteStatusLogHeader(headers);
        }

        private void WriteDiagnosticStatusLog()
        {
            lock (m_DataAccessSyncObject)
            {
                // Writes only while the last reported status is Running and the diagnostic channel
                // exists.
                if (m_LastStatus == VirInstStatus.Running)
                {
                    if (m_UvChannels.ContainsKey(s_CmDiagnosticChannel))
                    {
                        string value;
                        // The retention value, parsed invariantly, becomes the row time; a failed
                        // read or parse writes nothing.
                        if (GetSymbolValue("System.Retention", out value))
                        {
                            float time;
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out time))
                            {
                                var diagnostics = new object[5];

                                INumericValue doubleVal;
                                bool result = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "analyticalPumpChannelBpercentage", out doubleVal);
                                // %B is stored without unit conversion, and NaN when unreadable.
                                double val = (result && doubleVal.Value != null) ? (double)doubleVal.Value : float.NaN;
                                diagnostics[(int)DiagnosticStatus.PercentB] = (float)val;

                                result = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "analyticalPumpNominalFlow", out doubleVal);
                                if (result)
                                {
                                    if (doubleVal.Value != null)
                                    {
                                        // Flow is converted to µL/min; a failed conversion stores
                                        // NaN.
                                        double converted = ConvertUnit(doubleVal.CmType.Unit, Unit.MicroLPM, (double)doubleVal.Value);
                                        diagnostics[(int)DiagnosticStatus.Flow] = (float)converted;
                                    }
                                    else
                                    {
                                        diagnostics[(int)DiagnosticStatus.Flow] = float.NaN;
                                    }
                                }
                                else
                                {
                                    diagnostics[(int)DiagnosticStatus.Flow] = float.NaN;
                                }

                                result = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "analyticalPumpPressure", out doubleVal);
                                if (result)
                                {
                                    if (doubleVal.Value != null)
                                    {
                                        // Pressure is converted to bar.
                                        double converted = ConvertUnit(doubleVal.CmType.Unit, Unit.Bar, (double)doubleVal.Value);
                                        diagnostics[(int)DiagnosticStatus.Pressure] = (float)converted;
                                    }
                                    else
                                    {
                                        diagnostics[(int)DiagnosticStatus.Pressure] = float.NaN;
                                    }
                                }
                                else
                                {
                                    diagnostics[(int)DiagnosticStatus.Pressure] = float.NaN;
                                }

                                result = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "temperatureAutosampler", out doubleVal);
                                if (result)
                                {
                                    if (doubleVal.Value != null)
                                    {
                                        // Autosampler temperature is converted to °C.
                                        double converted = ConvertUnit(doubleVal.CmType.Unit, Unit.Cel, (double)doubleVal.Value);
                                        diagnostics[(int)DiagnosticStatus.TemperatureAutosampler] = (float)converted;
                                    }
                                    else
                                    {
                                        diagnostics[(int)DiagnosticStatus.TemperatureAutosampler] = float.NaN;
                                    }
                                }
                                else
                                {
                                    diagnostics[(int)DiagnosticStatus.TemperatureAutosampler] = float.NaN;
                                }

                                result = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(s_RootName, "temperatureRoom", out doubleVal);
                                if (result)
                                {
                                    if (doubleVal.Value != null)
                                    {
                                        // Room temperature is converted to °C and stored as
                                        // ambient autosampler temperature.
                                        double converted = ConvertUnit(doubleVal.CmType.Unit, Unit.Cel, (double)doubleVal.Value);
                                        diagnostics[(int)DiagnosticStatus.AmbientTemperatureAutosampler] = (float)converted;
                                    }
                                    else
                                    {
                                        diagnostics[(int)DiagnosticStatus.AmbientTemperatureAutosampler] = float.NaN;
                                    }
                                }
                                else
                                {
                                    diagnostics[(int)DiagnosticStatus.AmbientTemperatureAutosampler] = float.NaN;
                                }

                                // The cast holds because the diagnostic writer was made by
                                // CreateOtherWriter.
                                var writer = (IOtherDeviceWriter)m_UvChannels[s_CmDiagnosticChannel].Writer;
                                writer.WriteStatusLog(time, diagnostics);
                                writer.LogWriterError(s_Logger, false);
                            }
                        }
                        else
                        {
                            s_Logger.Debug("retention time read failed");
                        }
                    }
                }
            }
        }

        private void WriteCmAuditTrailStatusLog(IEnumerable<IAuditTrailMessage> messages)
        {
            lock (m_DataAccessSyncObject)
            {
                // Without the audit channel, that is before a prepare or after Reset, messages are
                // not written.
                if (!m_UvChannels.ContainsKey(s_CmAuditTrailStatusChannel))
                {
                    s_Logger.Debug("WriteCmAuditTrailStatusLog() no channels");
                    return;
                }

                // One row array is reused; every slot is overwritten for each message.
                var items = new object[15];
                foreach (var message in messages)
                {
                    items[(int)CmAuditTrailItem.Category] = message.Category;
                    // Time and retention are formatted with the current culture for display.
                    items[(int)CmAuditTrailItem.Time] = message.Time.ToString(CultureInfo.CurrentCulture);
                    string retensionTime = message.RetentionTime != null ? message.RetentionTime.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
                    items[(int)CmAuditTrailItem.RetentionTime] = retensionTime;
                    string device = message.Device ?? string.Empty;
                    items[(int)CmAuditTrailItem.Device] = device;
                    items[(int)CmAuditTrailItem.Message] = message.Message;
                    items[(int)CmAuditTrailItem.AuditLevel] = message.Level;
                    string gradientDuration = message.GradientDuration != null ? message.GradientDuration.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
                    items[(int)CmAuditTrailItem.GradientDuration] = gradientDuration;
                    items[(int)CmAuditTrailItem.GradientEndValue] = message.GradientEndValue ?? string.Empty;
                    items[(int)CmAuditTrailItem.PropertyName] = message.PropertyName ?? string.Empty;
                    items[(int)CmAuditTrailItem.PropertyUnit] = message.PropertyUnit ?? string.Empty;
                    items[(int)CmAuditTrailItem.PropertyValue] = message.PropertyValue ?? string.Empty;
                    items[(int)CmAuditTrailItem.IsOverlapped] = message.IsOverlapped;
                    items[(int)CmAuditTrailItem.Id] = message.Id ?? string.Empty;
                    // The user currently holding control, or empty.
                    items[(int)CmAuditTrailItem.User] = SiiInstrument.SdkInstrument.UserWithControl ?? string.Empty;
                    // The Text column uses retention rounded to 3 decimals, or the not-applicable
                    // text.
                    retensionTime = message.RetentionTime != null ? Math.Round(message.RetentionTime.Value, 3).ToString(CultureInfo.CurrentCulture): Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.NotApplicable;
                    device = (device == string.Empty) ? Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.NotApplicable : device;
                    string line = string.Format(CultureInfo.CurrentCulture, "{0} {1} {2} {3} {4}", message.Category, message.Time, retensionTime, device, message.Message);
                    items[(int)CmAuditTrailItem.Text] = line;
                    // Rows are numbered 0, 1, 2 and so on until Reset.
                    m_UvChannels[s_CmAuditTrailStatusChannel].Writer.WriteStatusLog(m_AuditTrailCounter, items);
                    m_UvChannels[s_CmAuditTrailStatusChannel].Writer.LogWriterError(s_Logger, true);
                    m_AuditTrailCounter++;
                }
            }
        }

        private void WriteDetectorStatusLog(string channelName, IBaseDeviceWriter writer, IList<string> currentColumns, SiiChannelType channelType)
        {
            // Two fixed values, then one per current column, matching
            // WriteDetectorStatusLogHeader.
            var items = new object[currentColumns.Count + 2];
            items[0] = channelName;
            items[1] = channelType.ToString();
            for (int i = 0; i < currentColumns.Count; i++)
            {
                items[i + 2] = currentColumns[i];
            }

            // Written at time 0.
            writer.WriteStatusLog(0, items);
            writer.LogWriterError(s_Logger, true);
        }

        [HandleProcessCorruptedStateExceptions]
        private void OnInjectionControlSignal2DReceived(System.Collections.Generic.Dictionary<string, ISiiSignal2DDataPackage> signals)
        {
            lock (m_DataAccessSyncObject)
            {
                // Data is written only while the last reported status is Running or ReadyForRun;
                // other signals are logged and dropped.
                if (m_LastStatus == VirInstStatus.Running || m_LastStatus == VirInstStatus.ReadyForRun)
                {
                    try
                    {
                        // Only channels opened by the prepare are written; signals for other names
                        // are ignored.
                        foreach (var channelName in m_UvChannels.Keys)
                        {
                            if (!string.IsNullOrEmpty(channelName))
                            {
                                if (signals.Keys.Contains(channelName))
                                {
                                    var signal = signals[channelName];
                                    var analog = m_UvChannels[channelName].ChannelType == SiiChannelType.Analog;
                                    var writer = m_UvChannels[channelName].Writer;

                                    // An aborted signal writes its error message to the channel's
                                    // error log instead of data.
                                    if (signal.State != SiiSignalState.Aborted) // write errors
                                    {
                                        foreach (var dataPoint in signal.DataPoints)
                                        {
                                            // Analog channels go through the analog writer with a
                                            // one-value scan. Every other channel type is written
                                            // as a UV scan.
                                            if (analog)
                                            {
                                                // Analog: one value, with the scan's TIC equal to Y
                                                // and its start time equal to X.
                                                var analogVal = new[] { dataPoint.Y };
                                                var scan = new AnalogScanIndex { TIC = dataPoint.Y, StartTime = dataPoint.X, NumberOfChannels = 1 };
                                                ((IAnalogDeviceWriter)writer).WriteInstData(analogVal, scan);
                                                writer.LogWriterError(s_Logger, false);
                                            }
                                            else
                                            {
                                                // UV: the value array carries Y and X, and the scan
                                                // is marked non-uniform in time.
                                                double[] uvVal = new double[] { dataPoint.Y, dataPoint.X };
                                                var scan = new BrimerelFisher.CommonCore.Data.Business.UvScanIndex { TIC = dataPoint.Y, StartTime = dataPoint.X, NumberOfChannels = 1, Frequency = 0, IsUniformTime = false };
                                                ((IUvDeviceWriter)writer).WriteInstData(uvVal, scan);
                                                writer.LogWriterError(s_Logger, false);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        writer.WriteErrorLog(-1, signal.ErrorMessage);
                                        writer.LogWriterError(s_Logger, false);
                                        s_Logger.Warn(signal.ErrorMessage);
                                    }

                                    // The audit channel's state is not taken from signals.
                                    if (channelName != s_CmAuditTrailStatusChannel)
                                    {
                                        // The state lets WaitForDataFinish wait while any channel
                                        // is Running.
                                        m_UvChannels[channelName].State = signal.State;
                                    }
                                    else
                                    {
                                        s_Logger.Debug("\t\t\tCmAuditTrail");
                                    }
                                    if (signal.State == SiiSignalState.Disposed)
                                    {
                                        s_Logger.DebugFormat("\tChannel {0} {1}", channelName, signal.State);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {        
                        // Cannot recover - session is corrupted
                        AbortInjections();
                        // Any exception aborts all injections and queues Error.
                        m_StatusQueue.Enqueue(VirInstStatus.Error);
                        s_Logger.Warn("OnInjectionControlSignal2DReceive", e);
                    }

                }
                else
                {
                    // Signals outside Running or ReadyForRun are dropped.
                    s_Logger.WarnFormat("Attempt to save data in not allowed state: {0}", m_LastStatus);
                }
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void OnInjectionControlSignal3DReceived(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ISiiSignal3DDataPackage>> spectra)
        {
            lock (m_DataAccessSyncObject)
            {
                // GUI instrument maintenance monitors can alter instrument state ok, but not save data off the acquisition thread.
                if (m_LastStatus == VirInstStatus.Running || m_LastStatus == VirInstStatus.ReadyForRun)
                {
                    try
                    {
                        // Only 3D channels opened by the prepare are written.
                        foreach (var channelName in m_PdaChannels3D.Keys)
                        {
                            if (!string.IsNullOrEmpty(channelName))
                            {
                                if (spectra.Keys.Contains(channelName))
                                {
                                    var writer = m_PdaChannels3D[channelName].Writer;
                                    var channelSpectra = spectra[channelName];
                                    var allDisposed = true;

                                    foreach (ISiiSignal3DDataPackage dataPackage in channelSpectra)
                                    {
                                        if (dataPackage.State != SiiSignalState.Aborted) // write errors
                                        {
                                            var shortWavelength = double.MaxValue;
                                            var longWavelength = double.MinValue;
                                            // Each intensity is scaled by 1000 and summed for the
                                            // TIC, e.g. points (200, 0.001) and (202, 0.002) give
                                            // intensities 1 and 2, TIC 3, wavelengths 200 to 202
                                            // and step 2.
                                            double[] intensities = new double[dataPackage.DataPoints.Count()];
                                            int j = 0;
                                            double tic = 0.0;
                                            // The step is taken from the first two points; a
                                            // single-point spectrum has step 0.
                                            double waveStep = (dataPackage.DataPoints.Count() > 1) ? dataPackage.DataPoints.ElementAt(1).X - dataPackage.DataPoints.ElementAt(0).X : 0;
                                            foreach (var point in dataPackage.DataPoints)
                                            {
                                                var wave = point.X;
                                                shortWavelength = Math.Min(wave, shortWavelength);
                                                longWavelength = Math.Max(wave, longWavelength);
                                                var intentsity = point.Y * m_MilliAUtoAU;
                                                intensities[j] = intentsity;
                                                tic += intentsity;
                                                j++;
                                            }
                                            var scanId = new PdaScanIndex { TIC = tic, StartTime = dataPackage.RetentionTime, ShortWavelength = shortWavelength, LongWavelength = longWavelength, AUScale = m_MicroAUtoAU, WavelengthStep = waveStep };
                                            var result = writer.WriteInstData(intensities, scanId);
                                            // A failed write logs the writer error and the scan's
                                            // details.
                                            if (!result)
                                            {
                                                writer.LogWriterError(s_Logger, false);
                                                s_Logger.DebugFormat("WriteRawScanData result:{0}  points={1}  min={2}  max={3}  totalY={4}  waveStep={5}  ret time={6}  state={7}",
                                                    result, dataPackage.DataPoints.Count(), shortWavelength, longWavelength, tic, waveStep, scanId.StartTime, dataPackage.State
                                                    );                                               
                                            }
                                        }
                                        else
                                        {
                                            // An aborted package writes only its error message.
                                            writer.WriteErrorLog(-1, dataPackage.ErrorMessage);
                                            s_Logger.Warn(dataPackage.ErrorMessage);
                                        }
                                        allDisposed &= (dataPackage.State == SiiSignalState.Disposed);
                                        if (dataPackage.State == SiiSignalState.Disposed)
                                        {
                                            s_Logger.DebugFormat("Channel {0} {1}", channelName, dataPackage.State);
                                        }
                                    }
                                    // The channel becomes Disposed only if every package in this
                                    // batch was Disposed; otherwise it is Running.
                                    m_PdaChannels3D[channelName].State = (allDisposed) ? SiiSignalState.Disposed : SiiSignalState.Running;
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Any exception aborts all injections and queues Error.
                        AbortInjections();
                        m_StatusQueue.Enqueue(VirInstStatus.Error);
                        s_Logger.Warn("OnInjectionControlSignal3DReceived", e);
                    }
                }
                else
                {
                    s_Logger.WarnFormat("3D- Attempt to save data in not allowed state: {0}", m_LastStatus);
                }
            }
        }

        /// <summary>
        /// Used to defer sending detailed audit trail to save scheme until injection starts (i.e. DAD or VWD warmup can't corrupt the sequence header)
        /// </summary>
        private bool CanSaveAuditTrailMessages()
        {
            // Audit rows are saved only while preparing, waiting for contact closure, ready or
            // running.
            return m_LastStatus == VirInstStatus.ReadyForRun || m_LastStatus == VirInstStatus.Running || m_LastStatus == VirInstStatus.PreparingForRun || m_LastStatus == VirInstStatus.WaitingForContactClosure;
        }

        private void WaitForDataFinish()
        {
            s_Logger.Warn("WaitForDataFinish()");
            // Polls every 100 ms for at most about 4 seconds, i.e. 40 polls.
            int i = s_WaitForLatentData;
            while (m_UvChannels.Any(item => item.Value.State == SiiSignalState.Running) || m_PdaChannels3D.Any(item => item.Value.State == SiiSignalState.Running))
            {
                Thread.Sleep(100);
                i -= 100;
                if (i <= 0)
                {
                    break;
                }
            }
            // could be status monitor e.g. CAP pump error dialog up
            if (i <= 0)
            {
                s_Logger.Warn("\tAcquisition wait time out");
            }
            else
            {
                s_Logger.Warn("\tAcquisition wait complete");
            }

            foreach (var item in m_UvChannels)
            {
                s_Logger.DebugFormat("uv {0} {1}", item.Key, item.Value.State);
            }

            foreach (var item in m_PdaChannels3D)
            {
                s_Logger.DebugFormat("3d {0} {1}", item.Key, item.Value.State);
            }
        }

        private IList<string> GetCurrentColumnInfo()
        {
            // Top-level devices with a currentColumn symbol each add one formatted line.
            var deviceNames = GetDeviceNames(SiiInstrument.SdkInstrument.RootSymbol.Children);
            IList<string> currentColumns = new List<string>();
            foreach (var device in deviceNames)
            {
                INumericValue value;
                if (SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(device, "currentColumn", out value))
                {
                    // The column name is the discrete value name that matches the current value; a
                    // null value gives the None text.
                    string column = value.Value != null ? value.CmType.DiscreteValues.ToList().Find(item => item.Value == value.Value).Name : Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.None;
                    IStringValue descriptor;
                    string moduleType = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(device, s_ModuleType, out descriptor) ? descriptor.Value : string.Empty;
                    string serialNumber = SiiInstrument.SdkInstrument.TryGetGenericSymbolValue(device, s_SerialNumber, out descriptor) ? descriptor.Value : string.Empty;
                    string line = string.Format(Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources.ColumnInfoFormat, column, device, moduleType, serialNumber);
                    currentColumns.Add(line);
                }
            }
            return currentColumns;
        }

        private double GetRunTime(ISiiMethodProperties methodProperties)
        {
            // Run time in minutes is StopTime minus StartTime, raised to m_MinimumRunTime, e.g. 0
            // becomes 0.1.
            var timeSpan = methodProperties.StopTime - methodProperties.StartTime;
            var runTime = timeSpan.TotalMinutes;
            if (runTime < m_MinimumRunTime)
            {
                runTime = m_MinimumRunTime;
                s_Logger.Debug("\trunTime " + runTime + " fixed up from " + timeSpan.TotalMinutes);
            }

            return runTime;
        }

        private ChannelConfiguration GetChannelConfiguration(string channelName)
        {
            string modelNumber = string.Empty;
            string serialNumber = string.Empty;
            string driverId = string.Empty;

            // The device that holds a child named after the channel supplies the info; if none is
            // found, all three fields stay empty.
            ISymbol symbol = FindChannelRootDevice(SiiInstrument.SdkInstrument.RootSymbol.Children, channelName);
            if (symbol != null)
            {
                var model = symbol.FindChild("ModelNo") as IStringProperty;
                if (model != null)
                {
                    modelNumber = model.OnlineValue;
                }
                // SerialNo is tried first, then serialNumber.
                var prop = symbol.FindChild("SerialNo") as IStringProperty;
                if (prop != null)
                {
                    serialNumber = prop.OnlineValue;
                }
                else
                {
                    prop = symbol.FindChild(s_SerialNumber) as IStringProperty;
                    if (prop != null)
                    {
                        serialNumber = prop.OnlineValue;
                    }
                }
                var driver = symbol.FindChild(s_DriverId) as IStringProperty;
                if (driver != null)
                {
                    driverId = driver.OnlineValue;
                }
                else
                {
                    // The driver ID falls back to the parent symbol when the device has none.
                    if (symbol.Parent != null)
                    {
                        driver = symbol.Parent.FindChild(s_DriverId) as IStringProperty;
                        if (driver != null)
                        {
                            driverId = driver.OnlineValue;
                        }
                    }
                }

            }

            return new ChannelConfiguration(modelNumber, serialNumber, driverId);
        }

        private ISymbol FindChannelRootDevice(IEnumerable<ISymbol> symbols, string channelName)
        {
            // Depth-first search: a level that has the channel as a device child returns that
            // child's parent, which is the symbol at that level; otherwise its children are
            // searched.
            ISymbol result = null;
            var enumerator = symbols.GetEnumerator();
            while (enumerator.MoveNext())
            {
                IDevice device = enumerator.Current.FindChild(channelName) as IDevice;
                if (device == null)
                {
                    var item = FindChannelRootDevice(enumerator.Current.Children, channelName);
                    if (item != null)
                    {
                        result = item;
                        break;
                    }
                }
                else
                {
                    return device.Parent;
                }
            }
            return result;
        }

        private class ChannelConfiguration
        {
            /// <summary>
            /// Immutable holder for model number, serial number and driver ID.
            /// </summary>
            public string ModelNumber
            {
                get;
                private set;
            }

            public string SerialNumber
            {
                get;
                private set;
            }

            public string DriverId
            {
                get;
                private set;
            }

            public ChannelConfiguration(string modelNumber, string serialNumber, string driverId)
            {
                ModelNumber = modelNumber;
                SerialNumber = serialNumber;
                DriverId = driverId;
            }
        }

        private class DataChannelInfo
        {
            public DataChannelInfo(SiiChannelType channelType, IBaseDeviceWriter writer)
            {
                // Starts as Disposed, so a new channel does not hold up WaitForDataFinish until a
                // signal marks it Running.
                ChannelType = channelType;
                Writer = writer;
                State = SiiSignalState.Disposed;
            }

            public SiiSignalState State
            {
                get;
                set;
            }

            public SiiChannelType ChannelType
            {
                get;
                private set;
            }

            public IBaseDeviceWriter Writer
            {
                get;
                private set;
            }
        }

        private class DataChannelInfo3D
        {
            public DataChannelInfo3D(IPdaDeviceWriter writer)
            {
                // Same starting state as DataChannelInfo.
                Writer = writer;
                State = SiiSignalState.Disposed;
            }

            public SiiSignalState State
            {
                get;
                set;
            }

            public IPdaDeviceWriter Writer
            {
                get;
                private set;
            }
        }

        #region Private fields

        /// <summary>
        /// Keyed by channel name, including the HeaderOnly, CmAuditTrail and CmDiagnostic entries.
        /// Reset and the data handlers use it under m_DataAccessSyncObject.
        /// </summary>
        private readonly Dictionary<string, DataChannelInfo> m_UvChannels = new Dictionary<string, DataChannelInfo>();

        /// <summary>
        /// 3D writers keyed by channel name, also cleared by Reset.
        /// </summary>
        private readonly Dictionary<string, DataChannelInfo3D> m_PdaChannels3D = new Dictionary<string, DataChannelInfo3D>();

        /// <summary>
        /// Guards m_AuditMessages and the read of m_InterruptReasonText before it is shown.
        /// </summary>
        private readonly object m_AuditMessageSyncObject = new object();

        /// <summary>
        /// Guards the writer maps against Reset while data or status rows are written.
        /// </summary>
        private readonly object m_DataAccessSyncObject = new object();

        /// <summary>
        /// Serializes AbortInjections.
        /// </summary>
        private readonly object m_AbortSyncObject = new object();

        /// <summary>
        /// Concurrent because event threads enqueue while the host polls GetStatus.
        /// </summary>
        private readonly ConcurrentQueue<VirInstStatus> m_StatusQueue = new ConcurrentQueue<VirInstStatus>();

        /// <summary>
        /// Pending audit messages and message boxes, drained by GetNextAuditMessages.
        /// </summary>
        private readonly List<VIAuditMessage> m_AuditMessages = new List<VIAuditMessage>();

        /// <summary>
        /// Service hosts opened at construction and closed in Dispose.
        /// </summary>
        private readonly List<ServiceHost> m_Hosts = new List<ServiceHost>();

        /// <summary>
        /// Validation text per row, rebuilt for rows 0 and -1.
        /// </summary>
        private readonly Dictionary<int, string> m_ValidationErrorTextPerRow = new Dictionary<int, string>();

        /// <summary>
        /// Start mode saved by the last prepare.
        /// </summary>
        private StartMode m_StartMode;
        /// <summary>
        /// The status GetStatus last handed out; it gates data writes, stabilization, smart startup
        /// and interruption handling.
        /// </summary>
        private VirInstStatus m_LastStatus;
        /// <summary>
        /// Row of the current prepare, used only in log lines.
        /// </summary>
        private int m_CurrentSampleRow;
        /// <summary>
        /// Last row in the cached window; -1 after a startup or shutdown injection.
        /// </summary>
        private int m_LastSampleRow;
        /// <summary>
        /// Compared with the next prepare's sequence to decide whether to abort the cached
        /// injections.
        /// </summary>
        private string m_PreviousSequenceFileName;
        /// <summary>
        /// Row index for the next audit trail status row.
        /// </summary>
        private int m_AuditTrailCounter;
        /// <summary>
        /// Reported to the agent as sample overlap; set on StageChanged and cleared by each
        /// prepare.
        /// </summary>
        private bool m_IsPreparing;
        /// <summary>
        /// Read and cleared by the stopped-run path of the injection Interrupted handler.
        /// </summary>
        private bool m_StopRun;
        /// <summary>
        /// Set by StopRun and consumed when the collection is interrupted.
        /// </summary>
        private bool m_StopRunInitiated;
        private readonly SiiConfig m_SiiConfig;
        private readonly XcaliburConfig m_XcaliburConfig;
        private readonly Instrument m_Instrument;
        /// <summary>
        /// Smallest expected run time in minutes given to the writers.
        /// </summary>
        private readonly double m_MinimumRunTime = 0.1;
        /// <summary>
        /// Sleep per poll and number of polls while waiting for a missing-vial pause; settable
        /// through app settings.
        /// </summary>
        private int m_MissingVialCheckSleepWaitMilliSeconds = 100;
        private int m_MissingVialCheckSleepWaitRetrys = 100;
        /// <summary>
        /// Sleep per poll and number of polls while waiting for a cancelled sequence; settable
        /// through app settings.
        /// </summary>
        private int m_InjectionCancelledCheckSleepWaitMilliSeconds = 100;
        private int m_InjectionCancelledCheckSleepWaitRetrys = 100;

        #endregion Private fields

    }
}
