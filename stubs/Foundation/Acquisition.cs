// Stand-in for the data system host's acquisition service (BrimerelFisher.Foundation.Acquisition):
// the service runs in this process and is reached as the local computer under a TCP port; the host
// raises run events on it and every monitor connected to that service is notified.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// Run events the acquisition service announces while it works through a sequence.
    /// </summary>
    public enum RunEvent
    {
        StartOfSequence,
        StartOfSample,
        EndOfSample,
        EndOfSequence,
        SequenceAborted
    }

    /// <summary>
    /// One announced run event.
    /// </summary>
    public class RunEventInfo
    {
        /// <summary>
        /// Creates the announcement of a run event.
        /// </summary>
        public RunEventInfo(RunEvent runEvent)
        {
            RunEvent = runEvent;
        }

        /// <summary>
        /// The event that happened.
        /// </summary>
        public RunEvent RunEvent { get; }
    }

    /// <summary>
    /// Arguments of <see cref="AcquisitionMonitor.RunEventNotify"/>.
    /// </summary>
    public class RunEventEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for an announced run event.
        /// </summary>
        public RunEventEventArgs(RunEventInfo runEvent)
        {
            RunEvent = runEvent;
        }

        /// <summary>
        /// The announced run event.
        /// </summary>
        public RunEventInfo RunEvent { get; }
    }

    /// <summary>
    /// A connection to an acquisition service, as returned by <see cref="AcquisitionService.GetServer"/>.
    /// </summary>
    public interface IAcquisition
    {
    }

    /// <summary>
    /// The acquisition services of this computer, one per TCP port, and the host's part: raising run events.
    /// </summary>
    public static class AcquisitionService
    {
        private static readonly object s_SyncObject = new object();
        private static readonly Dictionary<int, AcquisitionServer> s_Servers = new Dictionary<int, AcquisitionServer>();

        /// <summary>
        /// Connects to the acquisition service of <paramref name="host"/> on <paramref name="port"/>. Only the
        /// local computer ("localhost", ".", or the machine name, in any case) is reachable; any other host gives null.
        /// </summary>
        public static IAcquisition GetServer(string host, int port)
        {
            if (!IsLocalHost(host))
            {
                return null;
            }
            CheckPort(port);
            lock (s_SyncObject)
            {
                AcquisitionServer server = GetOrCreate(port);
                server.Connections++;
                return server;
            }
        }

        /// <summary>
        /// Releases one connection made by <see cref="GetServer"/>. When the last connection to a service is
        /// released, the monitors still connected through it are disconnected.
        /// </summary>
        public static void Disconnect(string host, int port)
        {
            if (!IsLocalHost(host))
            {
                return;
            }
            List<AcquisitionMonitor> dropped = null;
            lock (s_SyncObject)
            {
                AcquisitionServer server;
                if (!s_Servers.TryGetValue(port, out server) || server.Connections == 0)
                {
                    return;
                }
                server.Connections--;
                if (server.Connections == 0)
                {
                    s_Servers.Remove(port);
                    dropped = new List<AcquisitionMonitor>(server.Monitors);
                    server.Monitors.Clear();
                }
            }
            if (dropped != null)
            {
                foreach (AcquisitionMonitor monitor in dropped)
                {
                    monitor.Disconnect();
                }
            }
        }

        /// <summary>
        /// The host's part: announces <paramref name="runEvent"/> on the acquisition service of the local
        /// computer at <paramref name="port"/>. Every monitor connected to that service receives it.
        /// Returns the number of monitors notified.
        /// </summary>
        public static int RaiseRunEvent(string host, int port, RunEvent runEvent)
        {
            if (!IsLocalHost(host))
            {
                throw new ArgumentException("The acquisition service can only be reached on the local computer: " + host, nameof(host));
            }
            CheckPort(port);
            List<AcquisitionMonitor> monitors;
            lock (s_SyncObject)
            {
                monitors = new List<AcquisitionMonitor>(GetOrCreate(port).Monitors);
            }
            var info = new RunEventInfo(runEvent);
            foreach (AcquisitionMonitor monitor in monitors)
            {
                monitor.Notify(info);
            }
            return monitors.Count;
        }

        internal static bool Attach(AcquisitionServer server, AcquisitionMonitor monitor)
        {
            lock (s_SyncObject)
            {
                AcquisitionServer current;
                if (!s_Servers.TryGetValue(server.Port, out current) || current != server)
                {
                    // The connection was released before the monitor connected.
                    return false;
                }
                if (!server.Monitors.Contains(monitor))
                {
                    server.Monitors.Add(monitor);
                }
                return true;
            }
        }

        internal static void Detach(AcquisitionServer server, AcquisitionMonitor monitor)
        {
            lock (s_SyncObject)
            {
                server.Monitors.Remove(monitor);
            }
        }

        private static AcquisitionServer GetOrCreate(int port)
        {
            AcquisitionServer server;
            if (!s_Servers.TryGetValue(port, out server))
            {
                server = new AcquisitionServer(port);
                s_Servers[port] = server;
            }
            return server;
        }

        private static bool IsLocalHost(string host)
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || host == "."
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static void CheckPort(int port)
        {
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), port, "Not a TCP port.");
            }
        }
    }

    /// <summary>
    /// The acquisition service listening on one port of the local computer.
    /// </summary>
    internal class AcquisitionServer : IAcquisition
    {
        public AcquisitionServer(int port)
        {
            Port = port;
        }

        public int Port { get; }

        public int Connections { get; set; }

        public List<AcquisitionMonitor> Monitors { get; } = new List<AcquisitionMonitor>();
    }

    /// <summary>
    /// Receives the run events of one acquisition service.
    /// </summary>
    public class AcquisitionMonitor
    {
        private readonly object m_SyncObject = new object();
        private AcquisitionServer m_Server;
        private bool m_NotifyOnWorkerThread;

        /// <summary>
        /// Raised for every run event the connected service announces.
        /// </summary>
        public event EventHandler<RunEventEventArgs> RunEventNotify;

        /// <summary>
        /// True between a successful <see cref="Connect"/> and <see cref="Disconnect"/>.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (m_SyncObject)
                {
                    return m_Server != null;
                }
            }
        }

        /// <summary>
        /// Connects to <paramref name="server"/>. With <paramref name="notifyOnWorkerThread"/> events are
        /// raised on a thread-pool thread, otherwise on the thread that announces them. False when the
        /// server is null, not an acquisition service of this computer, or already released.
        /// </summary>
        public bool Connect(IAcquisition server, bool notifyOnWorkerThread)
        {
            var acquisitionServer = server as AcquisitionServer;
            if (acquisitionServer == null)
            {
                return false;
            }
            Disconnect();
            if (!AcquisitionService.Attach(acquisitionServer, this))
            {
                return false;
            }
            lock (m_SyncObject)
            {
                m_Server = acquisitionServer;
                m_NotifyOnWorkerThread = notifyOnWorkerThread;
            }
            return true;
        }

        /// <summary>
        /// Stops receiving run events.
        /// </summary>
        public void Disconnect()
        {
            AcquisitionServer server;
            lock (m_SyncObject)
            {
                server = m_Server;
                m_Server = null;
            }
            if (server != null)
            {
                AcquisitionService.Detach(server, this);
            }
        }

        internal void Notify(RunEventInfo info)
        {
            bool onWorker;
            lock (m_SyncObject)
            {
                if (m_Server == null)
                {
                    return;
                }
                onWorker = m_NotifyOnWorkerThread;
            }
            var args = new RunEventEventArgs(info);
            if (onWorker)
            {
                Task.Run(() => RunEventNotify?.Invoke(this, args));
            }
            else
            {
                RunEventNotify?.Invoke(this, args);
            }
        }
    }
}
