namespace Brimerel.SiiXcalibur.InstrumentControl
{
    /// <summary>
    /// Fixed audit-trail entry: every value is set once by the constructor and cannot change after
    /// it.
    /// </summary>
    public class VIAuditMessage : IVIAuditMessage
    {
        /// <summary>
        /// message length limit in audit trail
        /// </summary>
        public static int ErrorRecordMessageLength = 50;

        /// <summary>
        /// Internal, so only this assembly can create audit messages; the text is stored as given
        /// and is not cut to the length limit here.
        /// </summary>
        internal VIAuditMessage(
            string device,
            ErrorRecordSeverity level,
            string id,
            string message,
            double? retentiontime,
            bool displayMessageBox = false)
        {
            this.Device = device;
            this.Level = level;
            this.Id = id;
            this.Message = message;
            // Null means the message is tied to no retention time.
            this.RetentionTime = retentiontime;
            // Defaults to false, so a message box is shown only when a caller asks for one.
            this.DisplayMessageBox = displayMessageBox;
        }

        public string Device { get; private set; }

        public ErrorRecordSeverity Level { get; private set; }

        public string Id { get; private set; }

        public string Message { get; private set; }

        public double? RetentionTime { get; private set; }

        public bool DisplayMessageBox { get; private set; }

        /// <summary>
        /// Reads the shared static field on each call, so a change to ErrorRecordMessageLength
        /// affects every existing message at once.
        /// </summary>
        public int MaxErrorRecordMessageLength { get { return ErrorRecordMessageLength; } }
    }
}
