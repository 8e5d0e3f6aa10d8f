/*
 * Opens an OLE compound file read-only, enters its "SiiXcalibur" sub-storage, reads the "Data"
 * stream there as text and exposes it as an XmlReader. Each layer wraps the one before it. The
 * caller owns the instance and must Dispose it to close every layer. Disposal releases the layers
 * in the reverse order of their creation.
 */
using Brimerel.SiiXcalibur.IO;
using Brimerel.SiiXcalibur.Win32;
using System.IO;
using System.Xml;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    internal class MethodReader : System.IDisposable
    {
        #region Member Variables

        private readonly OLEStorage m_OleStorage;
        private readonly OLEStorage m_SiiXcaliburStorage;
        private readonly System.IO.TextReader m_TextReader;
        private readonly System.IO.Stream m_Stream;
        private bool m_Disposed;

        #endregion

        #region Properties

        /// <summary>
        /// Usable only until Dispose, which sets it to null.
        /// </summary>
        public XmlReader XmlReader { get; private set; }

        #endregion

        #region Constructors

        public MethodReader(string method)
        {
            // Each later step needs the previous one; a failure part way disposes the earlier
            // objects, so the file is not left open.
            try
            {
                m_OleStorage = new OLEStorage(method, StgMode.StgmRead);
                m_SiiXcaliburStorage = m_OleStorage.OpenStorage( "SiiXcalibur", StgMode.StgmRead );
                m_Stream = new OLEStream(m_SiiXcaliburStorage, "Data", StgMode.StgmRead );
                m_TextReader = new StreamReader( m_Stream );
                XmlReader = XmlReader.Create( m_TextReader );
            }
            catch
            {
                // Readonly fields not yet assigned when the exception hit are still null, and the
                // null checks in Dispose skip them. Only the opened layers are closed before the
                // exception is rethrown.
                Dispose();
                throw;
            }
        }

        #endregion
        #region IDisposable implementation

        /// <summary>
        /// Closes the outermost reader first and the file storage last, the reverse of creation, so
        /// no wrapper outlives what it reads from. A second call returns at once because of
        /// m_Disposed.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (m_Disposed)
            {
                return;
            }
            if (disposing)
            {
                if( XmlReader != null )
                    XmlReader.Dispose();
                XmlReader = null;
                if( m_TextReader != null )
                    m_TextReader.Dispose();
                if( m_Stream != null )
                    m_Stream.Dispose();
                if( m_SiiXcaliburStorage != null )
                    m_SiiXcaliburStorage.Dispose();
                if( m_OleStorage != null )
                    m_OleStorage.Dispose();
            }
            m_Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
