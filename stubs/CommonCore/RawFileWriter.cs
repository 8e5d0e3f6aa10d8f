// Stand-in for the data system's raw file writer (BrimerelFisher.CommonCore.RawFileWriter): instead of the
// binary raw file, each device writer writes what it is given into a readable text file beside the raw
// file name, "<raw file name>.<kind><n>.txt" (kind: uv, analog, pda, other; n counts the writers of that
// kind open at once for the raw file, from 1). Each line is a record name followed by tab-separated fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrimerelFisher.CommonCore.Data;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.Interfaces;

namespace BrimerelFisher.CommonCore.RawFileWriter
{
    /// <summary>
    /// Creates the device writers of a raw file.
    /// </summary>
    public static class DeviceWriterFactory
    {
        /// <summary>Creates the writer of a UV channel of <paramref name="rawFileName"/>.</summary>
        public static IUvDeviceWriter CreateUvWriter(string rawFileName)
        {
            return new UvDeviceWriter(rawFileName);
        }

        /// <summary>Creates the writer of an analog channel of <paramref name="rawFileName"/>.</summary>
        public static IAnalogDeviceWriter CreateAnalogWriter(string rawFileName)
        {
            return new AnalogDeviceWriter(rawFileName);
        }

        /// <summary>Creates the writer of a PDA detector of <paramref name="rawFileName"/>.</summary>
        public static IPdaDeviceWriter CreatePdaWriter(string rawFileName)
        {
            return new PdaDeviceWriter(rawFileName);
        }

        /// <summary>Creates the writer of a log-only device of <paramref name="rawFileName"/>.</summary>
        public static IOtherDeviceWriter CreateOtherWriter(string rawFileName)
        {
            return new OtherDeviceWriter(rawFileName);
        }
    }

    /// <summary>
    /// Writes records into one device file. A failure is kept in HasError/ErrorMessage and every later write fails.
    /// </summary>
    internal abstract class DeviceFileWriter : IBaseDeviceWriter
    {
        private static readonly HashSet<string> s_OpenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly object m_SyncObject = new object();
        private readonly string m_FileName;
        private StreamWriter m_Writer;
        private IHeaderItem[] m_Header;
        private int m_ScanCount;
        private bool m_Disposed;

        protected DeviceFileWriter(string rawFileName, string kind)
        {
            ErrorMessage = string.Empty;
            if (string.IsNullOrEmpty(rawFileName))
            {
                SetError("No raw file name.");
                return;
            }
            try
            {
                string prefix = Path.GetFullPath(rawFileName) + "." + kind;
                lock (s_OpenFiles)
                {
                    int number = 1;
                    while (s_OpenFiles.Contains(prefix + number.ToString(CultureInfo.InvariantCulture) + ".txt"))
                    {
                        number++;
                    }
                    m_FileName = prefix + number.ToString(CultureInfo.InvariantCulture) + ".txt";
                    s_OpenFiles.Add(m_FileName);
                }
                m_Writer = new StreamWriter(m_FileName, false) { AutoFlush = true };
                m_Writer.WriteLine("Device\t" + kind + "\t" + rawFileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                SetError(e.Message);
            }
        }

        /// <inheritdoc/>
        public bool HasError { get; private set; }

        /// <inheritdoc/>
        public string ErrorMessage { get; private set; }

        /// <inheritdoc/>
        public bool WriteInstExpectedRunTime(double runTime)
        {
            return Write("ExpectedRunTime", Format(runTime));
        }

        /// <inheritdoc/>
        public bool WriteInstrumentInfo(InstrumentData instrumentData)
        {
            if (instrumentData == null)
            {
                return SetError("No instrument data.");
            }
            return Write("InstrumentInfo",
                "Name=" + Clean(instrumentData.Name),
                "Model=" + Clean(instrumentData.Model),
                "SerialNumber=" + Clean(instrumentData.SerialNumber),
                "IsValid=" + instrumentData.IsValid,
                "Units=" + instrumentData.Units,
                "ChannelLabels=" + string.Join("|", (instrumentData.ChannelLabels ?? new string[0]).Select(Clean)),
                "AxisLabelY=" + Clean(instrumentData.AxisLabelY));
        }

        /// <inheritdoc/>
        public bool WriteStatusLogHeader(IHeaderItem[] headerItems)
        {
            if (headerItems == null)
            {
                return SetError("No status log header.");
            }
            m_Header = headerItems;
            return Write("StatusLogHeader", headerItems.Select(item => Clean(item.Label) + ":" + item.DataType).ToArray());
        }

        /// <inheritdoc/>
        public bool WriteStatusLog(float retentionTime, object[] values)
        {
            if (values == null)
            {
                return SetError("No status log values.");
            }
            var fields = new List<string> { Format(retentionTime) };
            for (int i = 0; i < values.Length; i++)
            {
                fields.Add(FormatStatusValue(values[i], m_Header != null && i < m_Header.Length ? m_Header[i] : null));
            }
            return Write("StatusLog", fields.ToArray());
        }

        /// <inheritdoc/>
        public bool WriteErrorLog(float retentionTime, string message)
        {
            return Write("ErrorLog", Format(retentionTime), Clean(message));
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            lock (m_SyncObject)
            {
                if (m_Disposed)
                {
                    return;
                }
                m_Disposed = true;
                m_Writer?.Dispose();
                m_Writer = null;
            }
            if (m_FileName != null)
            {
                lock (s_OpenFiles)
                {
                    s_OpenFiles.Remove(m_FileName);
                }
            }
        }

        /// <summary>
        /// Writes one scan: its number (from 1), its index fields and its values.
        /// </summary>
        protected bool WriteScan(double[] values, params string[] indexFields)
        {
            if (values == null)
            {
                return SetError("No scan values.");
            }
            m_ScanCount++;
            return Write("Scan", new[] { m_ScanCount.ToString(CultureInfo.InvariantCulture) }.Concat(indexFields).Concat(new[] { "Values=" + string.Join(";", values.Select(Format)) }).ToArray());
        }

        protected static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private bool Write(string record, params string[] fields)
        {
            lock (m_SyncObject)
            {
                if (HasError)
                {
                    return false;
                }
                if (m_Disposed)
                {
                    return SetError("The device file " + m_FileName + " is closed.");
                }
                try
                {
                    m_Writer.WriteLine(record + "\t" + string.Join("\t", fields));
                    return true;
                }
                catch (IOException e)
                {
                    return SetError(e.Message);
                }
            }
        }

        private bool SetError(string message)
        {
            HasError = true;
            ErrorMessage = message;
            return false;
        }

        private static string FormatStatusValue(object value, IHeaderItem header)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (header != null && header.DataType == GenericDataTypes.FLOAT && value is IConvertible && !(value is string))
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                string format = (header.IsScientificNotation ? "E" : "F") + header.Precision.ToString(CultureInfo.InvariantCulture);
                return number.ToString(format, CultureInfo.InvariantCulture);
            }
            string text = Clean(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (header != null && header.DataType == GenericDataTypes.WCHAR_STRING && header.Precision > 0 && text.Length > header.Precision)
            {
                text = text.Substring(0, header.Precision);
            }
            return text;
        }

        private static string Clean(string text)
        {
            return (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    /// <summary>
    /// Writes a log-only device file.
    /// </summary>
    internal class OtherDeviceWriter : DeviceFileWriter, IOtherDeviceWriter
    {
        public OtherDeviceWriter(string rawFileName)
            : base(rawFileName, "other")
        {
        }
    }

    /// <summary>
    /// Writes a UV channel file.
    /// </summary>
    internal class UvDeviceWriter : DeviceFileWriter, IUvDeviceWriter
    {
        public UvDeviceWriter(string rawFileName)
            : base(rawFileName, "uv")
        {
        }

        public bool WriteInstData(double[] values, UvScanIndex scanIndex)
        {
            return WriteScan(values,
                "StartTime=" + Format(scanIndex.StartTime),
                "TIC=" + Format(scanIndex.TIC),
                "NumberOfChannels=" + scanIndex.NumberOfChannels.ToString(CultureInfo.InvariantCulture),
                "Frequency=" + Format(scanIndex.Frequency),
                "IsUniformTime=" + scanIndex.IsUniformTime);
        }
    }

    /// <summary>
    /// Writes an analog channel file.
    /// </summary>
    internal class AnalogDeviceWriter : DeviceFileWriter, IAnalogDeviceWriter
    {
        public AnalogDeviceWriter(string rawFileName)
            : base(rawFileName, "analog")
        {
        }

        public bool WriteInstData(double[] values, AnalogScanIndex scanIndex)
        {
            return WriteScan(values,
                "StartTime=" + Format(scanIndex.StartTime),
                "TIC=" + Format(scanIndex.TIC),
                "NumberOfChannels=" + scanIndex.NumberOfChannels.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Writes a PDA detector file.
    /// </summary>
    internal class PdaDeviceWriter : DeviceFileWriter, IPdaDeviceWriter
    {
        public PdaDeviceWriter(string rawFileName)
            : base(rawFileName, "pda")
        {
        }

        public bool WriteInstData(double[] intensities, PdaScanIndex scanIndex)
        {
            return WriteScan(intensities,
                "StartTime=" + Format(scanIndex.StartTime),
                "TIC=" + Format(scanIndex.TIC),
                "ShortWavelength=" + Format(scanIndex.ShortWavelength),
                "LongWavelength=" + Format(scanIndex.LongWavelength),
                "WavelengthStep=" + Format(scanIndex.WavelengthStep),
                "AUScale=" + Format(scanIndex.AUScale));
        }
    }
}
