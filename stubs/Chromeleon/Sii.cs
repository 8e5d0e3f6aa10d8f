// Stand-in for the instrument service host's SII (Brimerel.Chromeleon.Sii): the entry point, the sign-in
// scope (records what it is given) and the connection to the one instrument system of InstrumentSystem.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml.Linq;

using Brimerel.Chromeleon.Sdk.Interfaces;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sii.Interfaces;

namespace Brimerel.Chromeleon.Sii
{
    /// <summary>
    /// Entry point of the SII.
    /// </summary>
    public static class SiiCtrl
    {
        /// <summary>Name of the instrument system data file beside the SII assembly.</summary>
        public const string InstrumentSystemFileName = "InstrumentSystem.xml";

        private static readonly SdkScopeManager s_ScopeManager = new SdkScopeManager();
        private static readonly object s_SyncObject = new object();
        private static InstrumentSystem s_System;

        /// <summary>The sign-in scope of this process.</summary>
        public static ISdkScopeManager GetSdkScopeManager()
        {
            return s_ScopeManager;
        }

        /// <summary>Connects to the instrument system of this URI; null when there is none.</summary>
        public static ISiiInstrument GetInstrument(string uri)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(SiiCtrl).Assembly.Location), InstrumentSystemFileName);
            var definition = XDocument.Load(file).Root;
            if (uri == null || !string.Equals(Normalize((string)definition.Attribute("uri")), Normalize(uri), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            lock (s_SyncObject)
            {
                // Every client connects to the same running instrument system; it starts with the first
                // connection and stops (and starts afresh from the data file) when the last one closes.
                if (s_System == null)
                {
                    s_System = new InstrumentSystem(definition, () => s_ScopeManager.UserName);
                }
                s_System.Connections++;
                return new SiiInstrumentConnection(s_System);
            }
        }

        /// <summary>Releases a connection; the last one stops the instrument system.</summary>
        internal static void Release(InstrumentSystem system)
        {
            lock (s_SyncObject)
            {
                if (--system.Connections > 0)
                {
                    return;
                }
                if (s_System == system)
                {
                    s_System = null;
                }
            }
            system.InjectionControl.Close();
            system.SdkInstrument.Dispatcher.Dispose();
        }

        private static string Normalize(string uri)
        {
            return (uri ?? string.Empty).Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// The sign-in scope: records the credentials, token and clients it is given.
    /// </summary>
    public class SdkScopeManager : ISdkScopeManager
    {
        private readonly List<object> m_References = new List<object>();

        /// <inheritdoc/>
        public bool CredentialsSet => UserName != null;

        /// <summary>The user name given with the credentials.</summary>
        public string UserName { get; private set; }

        /// <summary>A read-only copy of the password given with the credentials.</summary>
        public SecureString Password { get; private set; }

        /// <summary>The application token given.</summary>
        public string ApplicationToken { get; private set; }

        /// <summary>Number of clients registered.</summary>
        public int ReferenceCount
        {
            get
            {
                lock (m_References)
                {
                    return m_References.Count;
                }
            }
        }

        /// <inheritdoc/>
        public void SetLogonCredentials(string userName, SecureString password)
        {
            UserName = userName;
            Password = password?.Copy();
            Password?.MakeReadOnly();
        }

        /// <inheritdoc/>
        public void SetSiiApplicationToken(string token)
        {
            ApplicationToken = token;
        }

        /// <inheritdoc/>
        public void AddReference(object client)
        {
            lock (m_References)
            {
                m_References.Add(client);
            }
        }

        /// <inheritdoc/>
        public void RemoveReference(object client)
        {
            lock (m_References)
            {
                m_References.Remove(client);
            }
        }
    }

    /// <summary>
    /// The running instrument system that the connections share.
    /// </summary>
    internal class InstrumentSystem
    {
        internal InstrumentSystem(XElement definition, Func<string> userName)
        {
            SdkInstrument = new SdkInstrument(definition, userName);
            InjectionControl = new SiiInjectionControl(SdkInstrument, (string)definition.Attribute("uri"));
            SupportsSmartX = (bool?)definition.Attribute("supportsSmartX") ?? false;
        }

        /// <summary>The SDK view of the instrument.</summary>
        public SdkInstrument SdkInstrument { get; }

        /// <summary>The instrument's injection control.</summary>
        public SiiInjectionControl InjectionControl { get; }

        /// <summary>True when smart startup, standby and shutdown are supported.</summary>
        public bool SupportsSmartX { get; }

        /// <summary>Number of open connections.</summary>
        public int Connections { get; set; }
    }

    /// <summary>
    /// A connection to the instrument system.
    /// </summary>
    public class SiiInstrumentConnection : ISiiInstrument
    {
        private readonly InstrumentSystem m_System;
        private bool m_Disposed;

        internal SiiInstrumentConnection(InstrumentSystem system)
        {
            m_System = system;
            SdkInstrument = system.SdkInstrument;
            InjectionControl = system.InjectionControl;
            SupportsSmartX = system.SupportsSmartX;
            SdkInstrument.AuditTrailMessagesWritten += OnAuditTrailMessagesWritten;
        }

        /// <inheritdoc/>
        public event Action<IEnumerable<IAuditTrailMessage>> AuditTrailMessagesReceived;

        /// <inheritdoc/>
        public SdkInstrument SdkInstrument { get; }

        /// <inheritdoc/>
        public SiiInjectionControl InjectionControl { get; }

        /// <inheritdoc/>
        public bool SupportsSmartX { get; }

        /// <summary>Closes the connection; closing the last one stops what runs.</summary>
        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }
            m_Disposed = true;
            SdkInstrument.AuditTrailMessagesWritten -= OnAuditTrailMessagesWritten;
            SiiCtrl.Release(m_System);
        }

        private void OnAuditTrailMessagesWritten(IEnumerable<IAuditTrailMessage> messages)
        {
            AuditTrailMessagesReceived?.Invoke(messages);
        }
    }
}
