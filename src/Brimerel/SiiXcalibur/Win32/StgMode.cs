using System;

namespace Brimerel.SiiXcalibur.Win32
{
    /// <summary>
    /// Access modes for opening compound-file storages and streams; the values are the STGM
    /// access flags of structured storage.
    /// </summary>
    [Flags]
    public enum StgMode
    {
        /// <summary>Read-only access (STGM_READ).</summary>
        StgmRead = 0x0,

        /// <summary>Write-only access (STGM_WRITE).</summary>
        StgmWrite = 0x1,

        /// <summary>Read and write access (STGM_READWRITE).</summary>
        StgmReadWrite = 0x2
    }
}
