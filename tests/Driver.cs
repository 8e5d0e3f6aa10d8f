using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Brimerel.SiiXcalibur.Common;
using Microsoft.Win32;
using Xunit;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// Does the data system host's part for the tests: the device configuration, method and
    /// sequence files, and a driver that has been initialized.
    /// </summary>
    internal static class Driver
    {
        public const string RunMethodXml =
            "<Method>" +
            "<STAGE><NAME>Equilibration</NAME><TIMESTEP><TIME>0</TIME>" +
            "<STEP><PATH>Neo.PumpModule.Pump.Flow</PATH><VALUE>0.3</VALUE></STEP>" +
            "<STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>5</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>Inject</NAME><TIMESTEP><TIME>0</TIME>" +
            "<STEP><PATH>Neo.SamplerModule.Volume</PATH><VALUE>1</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>StartRun</NAME><TIMESTEP><TIME>0</TIME>" +
            "<STEP><PATH>UV.UV_VIS_1.Wavelength</PATH><VALUE>254</VALUE></STEP>" +
            "<STEP><PATH>UV.3DFIELD.MinWavelength</PATH><VALUE>220</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>Run</NAME>" +
            "<TIMESTEP><TIME>0</TIME><STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>5</VALUE></STEP></TIMESTEP>" +
            "<TIMESTEP><TIME>2</TIME><STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>45</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>StopRun</NAME><TIME>3</TIME></STAGE>" +
            "</Method>";

        /// <summary>Writes the host's device configuration that XcaliburConfig reads.</summary>
        public static void SetDeviceType(XcaliburDeviceType deviceType)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Brimerel\SiiXcalibur\InstrumentControl"))
            {
                key.SetValue("DeviceType", deviceType.ToString());
            }
        }

        /// <summary>Writes a method file (.meth) holding the given method XML.</summary>
        public static string WriteMethod(string name, string xml = RunMethodXml)
        {
            var path = MethodFile.TempPath(name + ".meth");
            File.Delete(path);
            MethodFile.Write(path, xml);
            return path;
        }

        /// <summary>Writes a sequence file with a row a method, in the sequence reader's format.</summary>
        public static string WriteSequence(string name, params string[] methods)
        {
            var path = MethodFile.TempPath(name + ".seq");
            var lines = new List<string> { "RowNumber\tSampleType\tSampleName\tVial\tInjectionVolume\tInstrumentMethodFile\tRawFileName" };
            for (int i = 0; i < methods.Length; i++)
            {
                lines.Add(string.Join("\t", i, "Unknown", "Sample" + i, "R:A" + (i + 1), "1", methods[i], MethodFile.TempPath(name + i + ".raw")));
            }
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>Creates the driver and initializes it, as the host does.</summary>
        public static VirtualInstrument Start(XcaliburDeviceType deviceType = XcaliburDeviceType.InternalAutosampler)
        {
            SetDeviceType(deviceType);
            var driver = new VirtualInstrument();
            Assert.True(driver.Initialize());
            return driver;
        }

        /// <summary>
        /// Polls GetStatus as the host does until the wanted status is reported, and returns every
        /// status seen on the way; fails when it is not reported in time.
        /// </summary>
        public static List<VirInstStatus> PollUntil(VirtualInstrument driver, VirInstStatus wanted, int timeoutMilliseconds = 20000)
        {
            var seen = new List<VirInstStatus>();
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                var status = driver.GetStatus();
                if (seen.Count == 0 || seen[seen.Count - 1] != status)
                {
                    seen.Add(status);
                }
                if (status == wanted)
                {
                    return seen;
                }
                Thread.Sleep(50);
            }
            Assert.Fail("Status " + wanted + " not reported; seen: " + string.Join(", ", seen));
            return seen;
        }
    }
}
