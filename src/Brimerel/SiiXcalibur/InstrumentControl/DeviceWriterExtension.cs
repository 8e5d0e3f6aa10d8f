/*
 * Extends device writers with a check that, when an error is flagged, throws it as a
 * SiiControlException or logs it at debug level.
 */
using log4net;
using BrimerelFisher.CommonCore.Data.Interfaces;
using Brimerel.Chromeleon.Sii.Interfaces;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    internal static class DeviceWriterExtension
    {
        public static void LogWriterError(this IBaseDeviceWriter writer, ILog logger, bool doThrow = false)
        {
            if (writer.HasError)
            {
                if (doThrow)
                {
                    // Throwing skips the log line.
                    throw new SiiControlException(writer.ErrorMessage);
                }

                logger.DebugFormat("Device writer : {0}", writer.ErrorMessage);
            }
        }
    }
}
