namespace Brimerel.SiiXcalibur.InstrumentControl
{
    using System.Net;

    /// <summary>
    /// This class defines a mock instrument class which connects to the "fake" instrument.
    /// </summary>
    internal class Instrument
    {
        /// <summary>
        /// Gets a value indicating whether the instrument is connected or not.
        /// </summary>
        public bool IsConnected { get { return false; } }

        /// <summary>
        /// Starts empty, so GetStatus reports an empty text until SetStatus is called; this field
        /// is the only state the class keeps.
        /// </summary>
        private string m_Status = string.Empty;

        /// <summary>
        /// The connect method sets up a connection to the instrument.
        /// </summary>
        /// <param name="address">address of the instrument</param>
        /// <param name="port">port to communicate with the instrument</param>
        /// <returns>the connection status</returns>
        public bool Connect(IPAddress address, int port)
        {
            // Always fails and opens nothing; the address and port are ignored, and IsConnected
            // stays false whatever this returns.
            return false;
        }

        /// <summary>
        /// The Disconnect method disconnects from the instrument.
        /// </summary>
        public void Disconnect()
        {
        }

        /// <summary>
        /// The Return instrument status.
        /// </summary>
        /// <param name="status">status of the instrument</param>
        /// <returns>success flag</returns>
        public bool GetStatus(out SiiStatus status)
        {
            // A new status object is built on every call, so callers never share or alter the
            // stored text through it.
            status = new SiiStatus();
            // Reports whatever SetStatus last stored, including null if null was passed in.
            status.Text = m_Status;
            // Always succeeds, even though the instrument never connects.
            return true;
        }

        /// <summary>
        ///  The Return instrument method.
        /// </summary>
        /// <param name="method">method running on the instrument</param>
        /// <returns>success flag</returns>
        public bool GetMethod(out SiiMethod method)
        {
            // Always returns a fresh, default method; a method given to SendMethod is not kept or
            // returned here.
            method = new SiiMethod();
            return true;
        }

        /// <summary>
        /// The Send instrumentmethod to the instrument.
        /// </summary>
        /// <param name="method">method to send to the instrument</param>
        /// <returns>  return status of the method</returns>
        public bool SendMethod(SiiMethod method)
        {
            // Accepts any method, null included, without storing or checking it.
            return true;
        }

        /// <summary>
        /// The Set the instrument status.
        /// </summary>
        /// <param name="status">instrument to set to status</param>
        public void SetStatus(string status)
        {
            // Stored as given with no check; the next GetStatus reports it.
            m_Status = status;
        }
    }
}
