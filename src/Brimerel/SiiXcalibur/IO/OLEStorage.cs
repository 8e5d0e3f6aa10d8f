using System;
using System.IO;
using Brimerel.SiiXcalibur.Win32;
using OpenMcdf;

namespace Brimerel.SiiXcalibur.IO
{
    /// <summary>
    /// A storage of an OLE compound file: either the root storage of the file, which owns the
    /// open file, or a sub-storage opened from another storage. Dispose to release the file.
    /// </summary>
    public class OLEStorage : IDisposable
    {
        #region Member Variables

        private readonly RootStorage m_RootStorage;
        private bool m_Disposed;

        #endregion

        #region Constructors

        /// <summary>
        /// Opens the compound file at the given path as its root storage.
        /// </summary>
        /// <param name="path">Path of an existing compound file.</param>
        /// <param name="mode">Access mode; read-only unless it asks for write access.</param>
        public OLEStorage(string path, StgMode mode)
        {
            m_RootStorage = RootStorage.Open(path, FileMode.Open, ToFileAccess(mode));
            Storage = m_RootStorage;
        }

        private OLEStorage(Storage storage)
        {
            Storage = storage;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The underlying compound-file storage.
        /// </summary>
        internal Storage Storage { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Opens a sub-storage of this storage.
        /// </summary>
        /// <param name="name">Name of the sub-storage.</param>
        /// <param name="mode">Access mode; the access is that of the file the root storage opened.</param>
        /// <returns>The sub-storage; it shares the file of this storage's root.</returns>
        public OLEStorage OpenStorage(string name, StgMode mode)
        {
            return new OLEStorage(Storage.OpenStorage(name));
        }

        internal static FileAccess ToFileAccess(StgMode mode)
        {
            return (mode & (StgMode.StgmWrite | StgMode.StgmReadWrite)) == 0 ? FileAccess.Read : FileAccess.ReadWrite;
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Releases the file when this is the root storage; a sub-storage holds nothing of its own.
        /// </summary>
        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }
            m_RootStorage?.Dispose();
            m_Disposed = true;
        }

        #endregion
    }
}
