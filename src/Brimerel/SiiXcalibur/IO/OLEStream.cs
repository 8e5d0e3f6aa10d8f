using System.IO;
using Brimerel.SiiXcalibur.Win32;
using OpenMcdf;

namespace Brimerel.SiiXcalibur.IO
{
    /// <summary>
    /// A stream of an OLE compound-file storage.
    /// </summary>
    public class OLEStream : Stream
    {
        #region Member Variables

        private readonly CfbStream m_Stream;
        private readonly bool m_CanWrite;

        #endregion

        #region Constructors

        /// <summary>
        /// Opens a stream of the given storage.
        /// </summary>
        /// <param name="storage">Storage holding the stream.</param>
        /// <param name="name">Name of the stream.</param>
        /// <param name="mode">Access mode; writing needs write access here and in the file.</param>
        public OLEStream(OLEStorage storage, string name, StgMode mode)
        {
            m_Stream = storage.Storage.OpenStream(name);
            m_CanWrite = OLEStorage.ToFileAccess(mode) != FileAccess.Read && m_Stream.CanWrite;
        }

        #endregion

        #region Stream implementation

        /// <inheritdoc/>
        public override bool CanRead => m_Stream.CanRead;

        /// <inheritdoc/>
        public override bool CanSeek => m_Stream.CanSeek;

        /// <inheritdoc/>
        public override bool CanWrite => m_CanWrite;

        /// <inheritdoc/>
        public override long Length => m_Stream.Length;

        /// <inheritdoc/>
        public override long Position
        {
            get => m_Stream.Position;
            set => m_Stream.Position = value;
        }

        /// <inheritdoc/>
        public override void Flush()
        {
            m_Stream.Flush();
        }

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_Stream.Read(buffer, offset, count);
        }

        /// <inheritdoc/>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return m_Stream.Seek(offset, origin);
        }

        /// <inheritdoc/>
        public override void SetLength(long value)
        {
            if (!m_CanWrite)
            {
                throw new System.NotSupportedException("The stream was not opened for writing.");
            }
            m_Stream.SetLength(value);
        }

        /// <inheritdoc/>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!m_CanWrite)
            {
                throw new System.NotSupportedException("The stream was not opened for writing.");
            }
            m_Stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Closes the compound-file stream.
        /// </summary>
        /// <param name="disposing">True when called from Dispose.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_Stream.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
