/*
 * Connects to an acquisition server by computer name and TCP port, attaches an AcquisitionMonitor
 * to it, and, once subscribed, runs a caller-supplied callback on a thread-pool task whenever a
 * run event reports EndOfSequence. The expected order is EstablishAcquisitionServiceConnection,
 * then Subscribe, then Disconnect. Subscribe does nothing unless the monitor connected. The name
 * and port stored during connection are the shared state that Disconnect later uses to release the
 * same server.
 */
using System;
using System.Threading.Tasks;
using log4net;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    /// <summary>
    /// Subscribe events from SiiXcalibur. Wait for EndOfSequence event in while code to process
    /// </summary>
    internal class AcqMonitor
    {
        private readonly AcquisitionMonitor m_AcquisitionMonitor;
        private IAcquisition m_AcquisitionService;
        /// <summary>
        /// Stays null, and the port stays 0, if no connection was attempted or the name was empty;
        /// Disconnect still passes these values on.
        /// </summary>
        private string m_ComputerName;
        private int m_TcpPort;
        private readonly ILog m_Logger;
        private readonly Action m_ProcessEndOfSequence;

        /// <summary>
        /// The property pattern is false when the monitor is null, so this never throws.
        /// </summary>
        public bool IsConnected => m_AcquisitionMonitor is { IsConnected: true };

        /// <summary>
        /// The logger is checked first so the later debug line can use it; a null for either
        /// argument throws ArgumentNullException.
        /// </summary>
        public AcqMonitor(Action processEndOfSequence, ILog logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }
            m_Logger = logger;
            m_Logger.Debug("AcqMonitor ctor");
            if (processEndOfSequence == null)
            {
                throw new ArgumentNullException(nameof(processEndOfSequence));
            }
            m_ProcessEndOfSequence = processEndOfSequence;
            m_AcquisitionMonitor = new AcquisitionMonitor();
        }

        /// <summary>
        /// Returns false for an empty name, a null server, a refused monitor connection or any
        /// exception, which is logged as a warning. Name and port are stored before the attempt, so
        /// Disconnect can release them even after a failure.
        /// </summary>
        public bool EstablishAcquisitionServiceConnection(string computerName = "localHost", int tcpPort = 9920)
        {
            m_Logger.Info("EstablishAcquisitionServiceConnection");
            if (string.IsNullOrEmpty(computerName))
            {
                return false;
            }
            m_ComputerName = computerName;
            m_TcpPort = tcpPort;

            try
            {
                m_AcquisitionService = AcquisitionService.GetServer(m_ComputerName, m_TcpPort);
                if (m_AcquisitionService == null)
                {
                    return false;
                }
                // The monitor must connect as well as the server being found; only then can
                // Subscribe attach the handler.
                if (!m_AcquisitionMonitor.Connect(m_AcquisitionService, false))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                m_Logger.Warn("\t", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs every run event, but only EndOfSequence starts the callback, so other events cost
        /// only a log line.
        /// </summary>
        private void OnRunEventNotify(object sender, RunEventEventArgs e)
        {
            m_Logger.Info("Acquisition monitor run event: " + e.RunEvent.RunEvent);
            if (e.RunEvent.RunEvent == RunEvent.EndOfSequence)
            {
                // Respond asynchronously without blocking the main thread
                Task.Run(() => { m_ProcessEndOfSequence(); });
            }
        }

        /// <summary>
        /// Each call adds the handler again. Calling it twice means one EndOfSequence starts the
        /// callback twice.
        /// </summary>
        public void Subscribe()
        {
            m_Logger.Info("Subscribe acquisition events");
            if (m_AcquisitionMonitor == null || !m_AcquisitionMonitor.IsConnected)
            {
                m_Logger.Warn("\tacquisition monitor is not connected");
                return;
            }

            m_AcquisitionMonitor.RunEventNotify += OnRunEventNotify;
        }

        /// <summary>
        /// Returns early when the monitor is no longer connected, which leaves the handler attached
        /// in that case.
        /// </summary>
        private void Unsubscribe()
        {
            m_Logger.Info("Unsubscribe acquisition events");
            if (m_AcquisitionMonitor == null || !m_AcquisitionMonitor.IsConnected)
            {
                m_Logger.Warn("\tacquisition monitor is not connected");
                return;
            }
            m_AcquisitionMonitor.RunEventNotify -= OnRunEventNotify;
        }

        /// <summary>
        /// Errors from unsubscribing or disconnecting the monitor are logged, not thrown. The
        /// finally block always releases the server by the stored name and port and drops the
        /// reference.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                m_Logger.Info("AcqService disconnecting...");
                Unsubscribe();
                if (m_AcquisitionMonitor != null)
                {
                    m_AcquisitionMonitor.Disconnect();
                }
            }
            catch (Exception e)
            {
                m_Logger.Warn("\tAcqService disconnecting ", e);
            }
            finally
            {
                AcquisitionService.Disconnect(m_ComputerName, m_TcpPort);
                m_AcquisitionService = null;
            }
        }
    }
}
