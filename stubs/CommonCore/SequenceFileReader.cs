// Stand-in for the data system's sequence file reader (BrimerelFisher.CommonCore.Data): reads a plain
// text sequence, tab-separated. The first line names the columns (any order, case ignored; RowNumber,
// SampleType, SampleName, Vial, InjectionVolume, InstrumentMethodFile and RawFileName are required, others
// are ignored); every further non-blank line is one sample. InjectionVolume is a number with a '.' decimal
// point, RowNumber an integer (-1 for startup/shutdown rows), SampleType a SampleType member name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.Interfaces;

namespace BrimerelFisher.CommonCore.Data
{
    /// <summary>
    /// Reads sequence files.
    /// </summary>
    public static class SequenceFileReaderFactory
    {
        private static readonly string[] s_Columns =
        {
            "RowNumber", "SampleType", "SampleName", "Vial", "InjectionVolume", "InstrumentMethodFile", "RawFileName"
        };

        /// <summary>
        /// Reads the sequence file <paramref name="path"/>. Throws FileNotFoundException for a missing file and
        /// FormatException for a missing column or a malformed row.
        /// </summary>
        public static ISequenceFileAccess ReadFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0)
            {
                throw new FormatException(path + ": no header line.");
            }
            string[] names = lines[0].Split('\t').Select(name => name.Trim()).ToArray();
            var column = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                column[names[i]] = i;
            }
            string missing = s_Columns.FirstOrDefault(name => !column.ContainsKey(name));
            if (missing != null)
            {
                throw new FormatException(path + ": the header has no " + missing + " column.");
            }

            var samples = new List<SequenceSample>();
            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                if (string.IsNullOrWhiteSpace(lines[lineIndex]))
                {
                    continue;
                }
                string[] fields = lines[lineIndex].Split('\t');
                string where = path + " line " + (lineIndex + 1).ToString(CultureInfo.InvariantCulture) + ": ";
                if (fields.Length != names.Length)
                {
                    throw new FormatException(where + fields.Length + " fields, the header names " + names.Length + ".");
                }

                int rowNumber;
                if (!int.TryParse(fields[column["RowNumber"]], NumberStyles.Integer, CultureInfo.InvariantCulture, out rowNumber))
                {
                    throw new FormatException(where + "RowNumber is not an integer.");
                }
                double volume;
                if (!double.TryParse(fields[column["InjectionVolume"]], NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
                {
                    throw new FormatException(where + "InjectionVolume is not a number.");
                }
                SampleType sampleType;
                string typeText = fields[column["SampleType"]].Trim();
                if (!Enum.TryParse(typeText, true, out sampleType) || !Enum.GetNames(typeof(SampleType)).Contains(typeText, StringComparer.OrdinalIgnoreCase))
                {
                    throw new FormatException(where + "unknown SampleType '" + typeText + "'.");
                }

                samples.Add(new SequenceSample
                {
                    RowNumber = rowNumber,
                    SampleType = sampleType,
                    SampleName = fields[column["SampleName"]],
                    Vial = fields[column["Vial"]],
                    InjectionVolume = volume,
                    InstrumentMethodFile = fields[column["InstrumentMethodFile"]],
                    RawFileName = fields[column["RawFileName"]]
                });
            }
            return new SequenceFile(samples);
        }

        private class SequenceFile : ISequenceFileAccess
        {
            public SequenceFile(IList<SequenceSample> samples)
            {
                Samples = samples;
            }

            public IList<SequenceSample> Samples { get; }
        }
    }
}
