/*
 * Starts from an empty Data folder and sets the registry device type, turns each XML file in
 * Methods into a .meth compound file, and writes a two-row sequence that names them. It then
 * drives a VirtualInstrument through Initialize, ValidateMethod, and PrepareForRun then StartRun
 * for each row, calling Poll between steps until GetStatus reports the awaited status. Poll and
 * PrintAuditMessages print as they go, and s_LastStatus carries the last printed status from one
 * Poll call to the next. After the rows it raises an end-of-sequence event, sets standby, and
 * counts Scan and StatusLog records in each raw text file. Returns 1 when validation reports
 * errors, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brimerel.SiiXcalibur.Common;
using Brimerel.SiiXcalibur.InstrumentControl;
using BrimerelFisher.Foundation.Acquisition;
using Microsoft.Win32;
using OpenMcdf;

namespace Brimerel.SiiXcalibur.Example
{
    /// <summary>
    /// Does the data system host's part with the driver: device configuration, method and sequence
    /// files, then a sequence run through <see cref="VirtualInstrument"/>.
    /// </summary>
    public static class Program
    {
        private static readonly string s_DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        private static readonly int s_SequenceRows = 2;
        /// <summary>
        /// Null until the first poll, so the first status read always prints; a later Poll whose
        /// wanted status is already current returns without reading.
        /// </summary>
        private static VirInstStatus? s_LastStatus;

        /// <summary>Runs a sequence of two rows and prints what the driver reports.</summary>
        public static int Main()
        {
            // Deleting the folder first keeps raw files left from earlier runs out of the summary
            // printed at the end.
            if (Directory.Exists(s_DataFolder))
            {
                Directory.Delete(s_DataFolder, true);
            }
            Directory.CreateDirectory(s_DataFolder);

            // The host's device configuration, read by XcaliburConfig.ReadFromRegistry.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Brimerel\SiiXcalibur\InstrumentControl"))
            {
                key.SetValue("DeviceType", XcaliburDeviceType.InternalAutosampler.ToString());
            }

            // Throws when the Methods folder is absent; with no XML files in it, methods is empty
            // and methods[0] below throws.
            var methods = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Methods"), "*.xml").Select(WriteMethodFile).ToList();
            string sequenceFile = WriteSequenceFile(methods);
            Console.WriteLine("Sequence: " + sequenceFile);
            Console.WriteLine("Driver settings: " + Path.Combine(Path.GetDirectoryName(typeof(VirtualInstrument).Assembly.Location), "SiiXcalibur.config"));

            var driver = new VirtualInstrument();
            Console.WriteLine("Initialize: " + driver.Initialize());
            // Poll has no timeout; it returns only once the driver reports the wanted status.
            Poll(driver, VirInstStatus.ReadyToDownload);

            string errors = driver.ValidateMethod(methods[0], sequenceFile, 0);
            Console.WriteLine("ValidateMethod: " + (errors.Length == 0 ? "no errors" : errors));
            if (errors.Length > 0)
            {
                driver.Dispose();
                return 1;
            }

            for (int row = 0; row < s_SequenceRows; row++)
            {
                Console.WriteLine("Row " + row);
                // Rows cycle through the methods: with one file both rows use it, with three only
                // the first two are used; vial and raw name match the sequence file's row.
                driver.PrepareForRun(RawFileName(row), methods[row % methods.Count], sequenceFile, row, StartMode.StartDevice, Vial(row), 1.0, RunFlags.None);
                Poll(driver, VirInstStatus.PreparingForRun);
                driver.StartRun();
                Poll(driver, VirInstStatus.Running);
                // Returning to ReadyToDownload marks the end of the run, so the next row's
                // PrepareForRun can follow.
                Poll(driver, VirInstStatus.ReadyToDownload);
            }

            // The driver handles the end of the sequence on a pool thread.
            Console.WriteLine("EndOfSequence reached " + AcquisitionService.RaiseRunEvent("localhost", 9920, RunEvent.EndOfSequence) + " monitor(s)");
            // Gives the pool thread handling end of sequence time before the audit messages are
            // read and the driver is disposed.
            Thread.Sleep(500);
            PrintAuditMessages(driver);
            Console.WriteLine("ChangeOperatingMode(Standby): " + driver.ChangeOperatingMode(OperatingMode.Standby));
            driver.Dispose();

            Console.WriteLine("Raw files:");
            foreach (var file in Directory.GetFiles(s_DataFolder, "*.raw.*.txt").OrderBy(item => item))
            {
                // A line's record type is its first tab-separated field, so "Scan\t..." counts as
                // one scan.
                var records = File.ReadLines(file).Select(line => line.Split('\t')[0]).ToList();
                Console.WriteLine("  " + file + " (" + records.Count(item => item == "Scan") + " scans, " + records.Count(item => item == "StatusLog") + " status-log rows)");
            }
            // Reads the log path from the repository named in the driver's assembly attributes;
            // First throws when no file appender is configured.
            var appender = log4net.LogManager.GetRepository("Brimerel.SiiXcalibur.InstrumentControl").GetAppenders().OfType<log4net.Appender.FileAppender>().First();
            Console.WriteLine("Driver log: " + appender.File);
            return 0;
        }

        /// <summary>Polls the status as the host does, printing each change and each audit message, until the status is reached.</summary>
        private static void Poll(VirtualInstrument driver, VirInstStatus wanted)
        {
            // Starting from the last printed status lets a status already reached return at once.
            var status = s_LastStatus;
            while (status != wanted)
            {
                status = driver.GetStatus();
                if (status != s_LastStatus)
                {
                    Console.WriteLine("  status: " + status);
                    s_LastStatus = status;
                }
                PrintAuditMessages(driver);
                // Audit messages are drained on every pass, so they print between status changes;
                // 50 ms separates reads.
                Thread.Sleep(50);
            }
        }

        private static void PrintAuditMessages(VirtualInstrument driver)
        {
            foreach (var message in driver.GetNextAuditMessages())
            {
                Console.WriteLine("  audit: " + message.Level + " " + message.Device + " " + message.Message);
            }
        }

        /// <summary>Writes the method file (.meth): a compound file whose SiiXcalibur/Data stream holds the method XML.</summary>
        private static string WriteMethodFile(string xmlFile)
        {
            // A.xml in Methods becomes A.meth in Data.
            string path = Path.Combine(s_DataFolder, Path.GetFileNameWithoutExtension(xmlFile) + ".meth");
            // File.Delete does nothing when the file is absent, so RootStorage.Create always
            // starts without an old file.
            File.Delete(path);
            using (var root = RootStorage.Create(path))
            {
                using (var stream = root.CreateStorage("SiiXcalibur").CreateStream("Data"))
                {
                    var bytes = File.ReadAllBytes(xmlFile);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            Console.WriteLine("Method: " + path);
            return path;
        }

        /// <summary>Writes the sequence in the sequence reader's format: a header line, then a row a sample.</summary>
        private static string WriteSequenceFile(IList<string> methods)
        {
            string path = Path.Combine(s_DataFolder, "Example.seq");
            // Each row below fills these columns in the same order.
            var lines = new List<string> { "RowNumber\tSampleType\tSampleName\tVial\tInjectionVolume\tInstrumentMethodFile\tRawFileName" };
            for (int row = 0; row < s_SequenceRows; row++)
            {
                // Row 0 yields 0, Unknown, Sample1, R:A1, 1, the first method path and the
                // Sample1.raw path, joined by tabs.
                lines.Add(string.Join("\t", row, "Unknown", "Sample" + (row + 1), Vial(row), "1", methods[row % methods.Count], RawFileName(row)));
            }
            File.WriteAllLines(path, lines, Encoding.UTF8);
            return path;
        }

        private static string Vial(int row)
        {
            // Row 0 gives R:A1; the vial number is one-based.
            return "R:A" + (row + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string RawFileName(int row)
        {
            // Row 1 gives Sample2.raw in Data; the sequence file and PrepareForRun both use this,
            // so they name the same file.
            return Path.Combine(s_DataFolder, "Sample" + (row + 1).ToString(CultureInfo.InvariantCulture) + ".raw");
        }
    }
}
