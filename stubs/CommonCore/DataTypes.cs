// Stand-in for the data system's common data library (BrimerelFisher.CommonCore.Data, .Data.Business,
// .Data.Interfaces): the values handed to the raw file device writers and the rows of a sequence file.
using System;
using System.Collections.Generic;

namespace BrimerelFisher.CommonCore.Data
{
    /// <summary>
    /// Data types of status log columns.
    /// </summary>
    public enum GenericDataTypes
    {
        FLOAT,
        USHORT,
        WCHAR_STRING,
        TRUEFALSE
    }
}

namespace BrimerelFisher.CommonCore.Data.Business
{
    using BrimerelFisher.CommonCore.Data.Interfaces;

    /// <summary>
    /// Units of a detector's signal.
    /// </summary>
    public enum DataUnits
    {
        None,
        AbsorbanceUnits,
        MilliAbsorbanceUnits,
        MicroAbsorbanceUnits
    }

    /// <summary>
    /// Kinds of sequence rows.
    /// </summary>
    public enum SampleType
    {
        Unknown,
        Blank,
        QC,
        Std,
        StdClear,
        StdUpdate,
        StdBracket,
        Program
    }

    /// <summary>
    /// Describes the instrument (device) whose data a device writer stores.
    /// </summary>
    public class InstrumentData
    {
        /// <summary>Instrument name.</summary>
        public string Name { get; set; }

        /// <summary>Instrument model.</summary>
        public string Model { get; set; }

        /// <summary>Instrument serial number.</summary>
        public string SerialNumber { get; set; }

        /// <summary>Whether the description is valid.</summary>
        public bool IsValid { get; set; }

        /// <summary>Units of the signal.</summary>
        public DataUnits Units { get; set; }

        /// <summary>Labels of the channels.</summary>
        public string[] ChannelLabels { get; set; }

        /// <summary>Label of the signal axis.</summary>
        public string AxisLabelY { get; set; }
    }

    /// <summary>
    /// One column of a status log.
    /// </summary>
    public class HeaderItem : IHeaderItem
    {
        /// <summary>
        /// Creates a column: its label, data type, precision (FLOAT: decimals) or length (WCHAR_STRING:
        /// characters), and whether a FLOAT is written in scientific notation.
        /// </summary>
        public HeaderItem(string label, GenericDataTypes dataType, int precision, bool isScientificNotation)
        {
            Label = label;
            DataType = dataType;
            Precision = precision;
            IsScientificNotation = isScientificNotation;
        }

        /// <inheritdoc/>
        public string Label { get; }

        /// <inheritdoc/>
        public GenericDataTypes DataType { get; }

        /// <inheritdoc/>
        public int Precision { get; }

        /// <inheritdoc/>
        public bool IsScientificNotation { get; }
    }

    /// <summary>
    /// Index entry of one analog scan.
    /// </summary>
    /// <summary>
    /// Index entry of one analog scan.
    /// </summary>
    public class AnalogScanIndex
    {
        /// <summary>Total ion current (sum of the scan's values).</summary>
        public double TIC { get; set; }

        /// <summary>Retention time of the scan, minutes.</summary>
        public double StartTime { get; set; }

        /// <summary>Number of channels in the scan.</summary>
        public int NumberOfChannels { get; set; }
    }

    /// <summary>
    /// Index entry of one UV scan.
    /// </summary>
    public class UvScanIndex
    {
        /// <summary>Total ion current (sum of the scan's values).</summary>
        public double TIC { get; set; }

        /// <summary>Retention time of the scan, minutes.</summary>
        public double StartTime { get; set; }

        /// <summary>Number of channels in the scan.</summary>
        public int NumberOfChannels { get; set; }

        /// <summary>Sampling frequency, Hz.</summary>
        public double Frequency { get; set; }

        /// <summary>Whether scans are evenly spaced in time.</summary>
        public bool IsUniformTime { get; set; }
    }

    /// <summary>
    /// Index entry of one PDA spectrum.
    /// </summary>
    public class PdaScanIndex
    {
        /// <summary>Total absorbance of the spectrum.</summary>
        public double TIC { get; set; }

        /// <summary>Retention time of the spectrum, minutes.</summary>
        public double StartTime { get; set; }

        /// <summary>First wavelength, nm.</summary>
        public double ShortWavelength { get; set; }

        /// <summary>Last wavelength, nm.</summary>
        public double LongWavelength { get; set; }

        /// <summary>Wavelength step, nm.</summary>
        public double WavelengthStep { get; set; }

        /// <summary>Scale of the intensities relative to AU.</summary>
        public double AUScale { get; set; }
    }

    /// <summary>
    /// One row of a sequence.
    /// </summary>
    public class SequenceSample
    {
        /// <summary>Row number shown to the user; -1 for startup and shutdown rows.</summary>
        public int RowNumber { get; set; }

        /// <summary>Kind of row.</summary>
        public SampleType SampleType { get; set; }

        /// <summary>Sample name.</summary>
        public string SampleName { get; set; }

        /// <summary>Vial position.</summary>
        public string Vial { get; set; }

        /// <summary>Injection volume, µL.</summary>
        public double InjectionVolume { get; set; }

        /// <summary>Instrument method file.</summary>
        public string InstrumentMethodFile { get; set; }

        /// <summary>Raw file the row acquires into; empty once the row was deleted.</summary>
        public string RawFileName { get; set; }
    }
}

namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    using BrimerelFisher.CommonCore.Data.Business;

    /// <summary>
    /// One column of a status log.
    /// </summary>
    public interface IHeaderItem
    {
        /// <summary>Column label.</summary>
        string Label { get; }

        /// <summary>Column data type.</summary>
        GenericDataTypes DataType { get; }

        /// <summary>FLOAT: decimals; WCHAR_STRING: maximum length.</summary>
        int Precision { get; }

        /// <summary>Whether a FLOAT is written in scientific notation.</summary>
        bool IsScientificNotation { get; }
    }

    /// <summary>
    /// Writes one device's part of a raw file.
    /// </summary>
    public interface IBaseDeviceWriter : IDisposable
    {
        /// <summary>True after a write failed.</summary>
        bool HasError { get; }

        /// <summary>Message of the failure; empty when there is none.</summary>
        string ErrorMessage { get; }

        /// <summary>Writes the expected run time, minutes.</summary>
        bool WriteInstExpectedRunTime(double runTime);

        /// <summary>Writes the instrument description.</summary>
        bool WriteInstrumentInfo(InstrumentData instrumentData);

        /// <summary>Writes the columns of the status log.</summary>
        bool WriteStatusLogHeader(IHeaderItem[] headerItems);

        /// <summary>Writes one status log row at <paramref name="retentionTime"/>.</summary>
        bool WriteStatusLog(float retentionTime, object[] values);

        /// <summary>Writes an error log entry at <paramref name="retentionTime"/>.</summary>
        bool WriteErrorLog(float retentionTime, string message);
    }

    /// <summary>
    /// Writer of a device that stores only logs.
    /// </summary>
    public interface IOtherDeviceWriter : IBaseDeviceWriter
    {
    }

    /// <summary>
    /// Writer of a UV detector channel.
    /// </summary>
    public interface IUvDeviceWriter : IBaseDeviceWriter
    {
        /// <summary>Writes one scan.</summary>
        bool WriteInstData(double[] values, UvScanIndex scanIndex);
    }

    /// <summary>
    /// Writer of an analog channel.
    /// </summary>
    public interface IAnalogDeviceWriter : IBaseDeviceWriter
    {
        /// <summary>Writes one scan.</summary>
        bool WriteInstData(double[] values, AnalogScanIndex scanIndex);
    }

    /// <summary>
    /// Writer of a PDA detector.
    /// </summary>
    public interface IPdaDeviceWriter : IBaseDeviceWriter
    {
        /// <summary>Writes one spectrum.</summary>
        bool WriteInstData(double[] intensities, PdaScanIndex scanIndex);
    }

    /// <summary>
    /// A sequence as read from its file.
    /// </summary>
    public interface ISequenceFileAccess
    {
        /// <summary>The rows, in file order (index 0 is the first row).</summary>
        IList<SequenceSample> Samples { get; }
    }
}
