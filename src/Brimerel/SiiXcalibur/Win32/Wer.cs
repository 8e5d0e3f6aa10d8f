using System;
using System.Runtime.InteropServices;

namespace Brimerel.SiiXcalibur.Win32
{
    /// <summary>
    /// Windows Error Reporting functions of wer.dll.
    /// </summary>
    public static class Wer
    {
        /// <summary>
        /// Excludes an application from Windows Error Reporting, so that a crash of it does not
        /// wait on a report dialog.
        /// </summary>
        /// <param name="exe">File name of the executable, e.g. "host.exe".</param>
        /// <param name="allUsers">True to exclude it for all users, false for the current user only.</param>
        /// <returns>
        /// The HRESULT read as a bool: false when it is S_OK (the exclusion was added), true when
        /// it is a failure code. Where wer.dll or the function is absent (e.g. not on Windows)
        /// nothing is excluded and true is returned; this method does not throw for that.
        /// </returns>
        public static bool WerAddExcludedApplication(string exe, bool allUsers)
        {
            try
            {
                return NativeWerAddExcludedApplication(exe, allUsers) != 0;
            }
            catch (DllNotFoundException)
            {
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                return true;
            }
        }

        [DllImport("wer.dll", EntryPoint = "WerAddExcludedApplication", CharSet = CharSet.Unicode)]
        private static extern int NativeWerAddExcludedApplication(string pwzExeName, [MarshalAs(UnmanagedType.Bool)] bool bAllUsers);
    }
}
