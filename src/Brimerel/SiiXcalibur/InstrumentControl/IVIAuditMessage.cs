/*
 * Declares a severity scale and the read-only fields of an audit message.
 */
namespace Brimerel.SiiXcalibur.InstrumentControl
{
    public enum ErrorRecordSeverity
    {
        Information = 0,

        Low = 1,

        /// <summary>
        /// Values skip 2 and 4, so severities are not consecutive numbers.
        /// </summary>
        Medium = 3,

        High = 5
    }

    public interface IVIAuditMessage
    {
        string Device { get; }

        ErrorRecordSeverity Level { get; }

        string Id { get; }

        string Message { get; }

        double? RetentionTime { get; }

        bool DisplayMessageBox { get; }

        int MaxErrorRecordMessageLength { get; }
    }
}
