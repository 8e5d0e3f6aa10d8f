/*
 * Drives VirtualInstrument through whole host cycles against the running instrument service host,
 * using method and sequence files written by Driver. The tests read the text outputs that the raw
 * file writers leave beside each raw file, named as the raw file plus "." plus a kind, a number
 * and ".txt". Status is followed by polling, and the private fields m_SiiInstrument and m_Hosts
 * are read by reflection to see the injection queue and the WCF host. RawFile deletes outputs from
 * earlier runs before a raw name is used, so the file assertions only see this run's output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Brimerel.Chromeleon.Sii;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiXcalbur.ViExtensionDevice;
using Brimerel.SiiXcalibur.Common;
using Brimerel.SiiXcalibur.InstrumentControl.Properties;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.VIExtension;
using TNGVIExtDataContracts;
using Xunit;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// The host's calls through VirtualInstrument (validate, prepare, run, stop, end of sequence and
    /// dispose), then the rules they rest on.
    /// </summary>
    public class RunCycleTests
    {
        // A one-minute run (one second of real time), acquiring UV_VIS_1 (2D) and 3DFIELD (3D).
        private static readonly string s_ShortRunXml = Driver.RunMethodXml.Replace("<TIME>2</TIME>", "<TIME>0.5</TIME>").Replace("<TIME>3</TIME>", "<TIME>1</TIME>");

        // The flow, 500 µl/min, is outside the pump's range of 0 to 100 µl/min.
        private static readonly string s_BadMethodXml = Driver.RunMethodXml.Replace("<VALUE>0.3</VALUE>", "<VALUE>500</VALUE>");

        /// <summary>
        /// Three rows: row 0 uses the good method, and rows 1 and 2 share the same bad method file.
        /// </summary>
        [Fact]
        public void ValidateMethodChecksTheMethodsOfTheSequenceOrOneMethod()
        {
            var good = Driver.WriteMethod("validGood");
            var bad = Driver.WriteMethod("validBad", s_BadMethodXml);
            var sequence = Driver.WriteSequence("valid", good, bad, bad);
            using (var driver = Driver.Start())
            {
                // Row 0 checks each method of the sequence once, under the first row that uses it.
                Assert.Equal(string.Empty, Validate(driver, good, sequence, 0));
                // Row 1 is the first row that uses the bad method, so its text is the failure
                // header followed by the flow's range error.
                string rowText = driver.ValidateMethod(bad, sequence, 1);
                Assert.StartsWith(Resources.MethodValidationFailHeader, rowText);
                Assert.Contains("Neo.PumpModule.Pump.Flow is out of range 0 to 100", rowText);
                // Row 2's method was already reported under row 1, so it adds nothing.
                Assert.Equal(string.Empty, driver.ValidateMethod(bad, sequence, 2));

                // -1 checks the one method given.
                Assert.Equal(rowText, driver.ValidateMethod(bad, sequence, -1));
                // With -1 the good method is checked alone and passes, giving an empty string.
                Assert.Equal(string.Empty, driver.ValidateMethod(good, sequence, -1));
            }
        }

        [Fact]
        public void PrepareForRunMakesTheInjectionsFromTheRowsSetsUpTheRawFileAndChecksReadiness()
        {
            var method = Driver.WriteMethod("prepare");
            var sequence = Driver.WriteSequence("prepare", method, method);
            var tooMuch = Driver.WriteSequence("prepareTooMuch", method);
            // Only row 0's volume field, the 1 between vial R:A1 and the method file name, becomes
            // 50.
            File.WriteAllText(tooMuch, File.ReadAllText(tooMuch).Replace("\tR:A1\t1\t", "\tR:A1\t50\t"));
            string raw = RawFile("prepare0.raw");
            using (var driver = Driver.Start())
            {
                // PrepareForRun is called only once the status has settled at ReadyToDownload
                // after Initialize.
                Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                Assert.True(driver.PrepareForRun(raw, method, sequence, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));

                // The tags are sequence row numbers: starting at row 0 queues both rows.
                Assert.Equal(new[] { 0, 1 }, Injections(driver).Injections.Select(item => (int)item.Tag));
                // The UV, PDA and other outputs already exist when PrepareForRun returns, before
                // any run has started.
                string uv = File.ReadAllText(Output(raw, "uv1"));
                Assert.Contains("ChannelLabels=UV_VIS_1", uv);
                Assert.Contains("StatusLogHeader\tChannel name:WCHAR_STRING", uv);
                Assert.Contains("ChannelLabels=3DFIELD", File.ReadAllText(Output(raw, "pda1")));
                Assert.Contains(Outputs(raw, "other"), file => File.ReadAllText(file).Contains("Message:WCHAR_STRING"));
                Driver.PollUntil(driver, VirInstStatus.PreparingForRun);

                // The volume comes from the sequence row (50 µl), not from the call (1 µl), and the
                // ready check refuses it.
                Assert.True(driver.PrepareForRun(RawFile("prepareTooMuch0.raw"), method, tooMuch, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));
                // PollUntil's list ends with the wanted status, so this is where a refusal that
                // never arrives fails.
                Assert.Equal(VirInstStatus.NotReady, Driver.PollUntil(driver, VirInstStatus.NotReady).Last());
                // Exactly one handed-over message asks for a message box: the failed ready check.
                var message = Assert.Single(driver.GetNextAuditMessages(), item => item.DisplayMessageBox);
                Assert.StartsWith(Resources.ReadyCheckFailHeader, message.Message);
                // 50 µl is above the sampler volume's range of 0.01 to 25.
                Assert.Contains("The value 50 µl of Neo.SamplerModule.Volume is out of range 0.01 to 25.", message.Message);

                // Started again at row 1, the sequence's injections begin there; row 0 is not
                // among them, so preparing it is an error.
                Assert.True(driver.PrepareForRun(RawFile("prepare1.raw"), method, sequence, 1, StartMode.StartDevice, "R:A2", 1, RunFlags.None));
                // Starting again at row 1 queues only row 1.
                Assert.Equal(new[] { 1 }, Injections(driver).Injections.Select(item => (int)item.Tag));
                Driver.PollUntil(driver, VirInstStatus.PreparingForRun);
                Assert.True(driver.PrepareForRun(raw, method, sequence, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));
                // Row 0 is not in the queue made for row 1, so preparing it turns into Error.
                Driver.PollUntil(driver, VirInstStatus.Error);
            }
        }

        [Fact]
        public void RunWritesTheChannelsIntoTheRawFilesAndFinalizesTheQueueAfterTheLastRow()
        {
            // Both rows use the short method, so each run lasts about a second.
            var method = Driver.WriteMethod("run", s_ShortRunXml);
            var sequence = Driver.WriteSequence("run", method, method);
            var raws = new[] { RawFile("run0.raw"), RawFile("run1.raw") };
            using (var driver = Driver.Start())
            {
                // The list starts from the settled ReadyToDownload; Follow then adds each change
                // after it.
                var seen = new List<VirInstStatus> { Driver.PollUntil(driver, VirInstStatus.ReadyToDownload).Last() };
                for (int row = 0; row < 2; row++)
                {
                    Assert.True(driver.PrepareForRun(raws[row], method, sequence, row, StartMode.StartDevice, "R:A" + (row + 1), 1, RunFlags.None));
                    Follow(driver, seen, VirInstStatus.PreparingForRun);
                    Assert.True(driver.StartRun());
                    Follow(driver, seen, VirInstStatus.Running);
                    Follow(driver, seen, VirInstStatus.ReadyToDownload);
                    // After row 0 the queue still holds row 1 (Queued); after row 1, the last row,
                    // it has been reset to NotInitialized.
                    Assert.Equal(row == 0 ? InjectionCollectionState.Queued : InjectionCollectionState.NotInitialized, Injections(driver).InjectionsState);
                }

                // Follow records only changes, so a status repeated across polls appears once;
                // each row goes PreparingForRun, Running, ReadyForRun and back to ReadyToDownload.
                Assert.Equal("ReadyToDownload Busy ReadyToDownload PreparingForRun Running ReadyForRun ReadyToDownload "
                    + "PreparingForRun Running ReadyForRun ReadyToDownload", string.Join(" ", seen));
            }

            foreach (var raw in raws)
            {
                // Over the one-minute window: UV_VIS_1 a point every 0.2 s of run time, 3DFIELD a
                // spectrum every 2 s, each spanning 220 to 400 nm in 4 nm steps (the last, empty
                // scan is the channel's closing package).
                var uvScans = Scans(Output(raw, "uv1"));
                // 60 s of run time at one point every 0.2 s gives 300 points, plus the closing
                // empty scan makes 301; the lower bound leaves room for points that are not
                // written.
                Assert.InRange(uvScans.Count, 250, 301);
                // The third tab-separated field of the last scan is "StartTime=" followed by
                // minutes, which must fall between 0.95 and 1.0.
                Assert.InRange(double.Parse(uvScans.Last().Split('\t')[2].Substring("StartTime=".Length), CultureInfo.InvariantCulture), 0.95, 1.0);
                // Keeps the values field of each scan and drops the empty "Values=" one of the
                // closing package.
                var spectra = Scans(Output(raw, "pda1")).Select(scan => scan.Split('\t').Last()).Where(values => values != "Values=").ToList();
                // 60 s at one spectrum every 2 s gives 30.
                Assert.InRange(spectra.Count, 25, 31);
                // 220 to 400 nm in 4 nm steps is (400 − 220) / 4 + 1 = 46 values.
                Assert.All(spectra, values => Assert.Equal(46, values.Split(';').Length));
                Assert.Contains("StatusLog\t0\tUV_VIS_1\tUvVis", File.ReadAllText(Output(raw, "uv1")));
            }
            // Row 1 injected the 1 µl from its vial, R:A2, as set by WriteSequence.
            Assert.Contains(Outputs(raws[1], "other"), file => File.ReadAllText(file).Contains("Injected 1 µl from vial R:A2."));
        }

        [Fact]
        public void StopRunDuringARunEndsItInterruptedAndReturnsToReadyToDownload()
        {
            // UV_VIS_1 only: a stopped 3D channel keeps the driver waiting its full 4 s for data.
            var method = Driver.WriteMethod("stop", Driver.RunMethodXml.Replace("<STEP><PATH>UV.3DFIELD.MinWavelength</PATH><VALUE>220</VALUE></STEP>", string.Empty));
            var sequence = Driver.WriteSequence("stop", method);
            string raw = RawFile("stop0.raw");
            // An external autosampler, so the contact closure start below is accepted.
            using (var driver = Driver.Start(XcaliburDeviceType.ExternalAutosampler))
            {
                var seen = new List<VirInstStatus> { Driver.PollUntil(driver, VirInstStatus.ReadyToDownload).Last() };
                Assert.True(driver.PrepareForRun(raw, method, sequence, 0, StartMode.ContactClosure, "R:A1", 1, RunFlags.None));
                // With a contact closure, preparing ends at ReadyForRun instead of
                // PreparingForRun.
                Follow(driver, seen, VirInstStatus.ReadyForRun);
                Assert.True(driver.StartRun());
                Follow(driver, seen, VirInstStatus.Running);
                Assert.True(driver.StopRun());
                Follow(driver, seen, VirInstStatus.ReadyToDownload);

                // WaitingForContactClosure comes between ReadyForRun and Running; after StopRun
                // the status goes straight to ReadyToDownload, with no ReadyForRun.
                Assert.Equal("ReadyToDownload Busy ReadyToDownload PreparingForRun ReadyForRun WaitingForContactClosure Running ReadyToDownload",
                    string.Join(" ", seen));
                Assert.Contains(driver.GetNextAuditMessages(), item => item.Message == "The queue was stopped by the user.");
                Assert.Equal(InjectionCollectionState.NotInitialized, Injections(driver).InjectionsState);
            }
            string uv = File.ReadAllText(Output(raw, "uv1"));
            // Read after disposal; the UV output carries an ErrorLog line with -1 and the
            // interrupted-sequence text.
            Assert.Contains("ErrorLog\t-1\t" + Resources.SequenceInterrupted, uv);
        }

        [Fact]
        public void EndOfSequenceFinalizesTheQueueAndDisposeSignsOff()
        {
            var method = Driver.WriteMethod("end");
            var sequence = Driver.WriteSequence("end", method, method);
            // Collects module info from GHModules messages in arrival order: the first comes from
            // Initialize, the next from Dispose.
            var modules = new BlockingCollection<GHLCModuleInfo>();
            var peer = new VIExtensionClient(PeerType.Applications);
            peer.MessageReceived += (sender, e) =>
            {
                if (e.VIExtensionMessage.MessageType == typeof(GHModules).GUID)
                {
                    modules.Add((GHLCModuleInfo)VIExtDataContractSerializer.FromXml<GHModules>(e.VIExtensionMessage.MessageBody).ModuleInfo);
                }
            };
            try
            {
                var driver = Driver.Start();
                // The driver opens exactly one WCF host, and it must be Opened after Start.
                var host = Assert.Single((List<ServiceHost>)typeof(VirtualInstrument).GetField("m_Hosts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(driver));
                Assert.Equal(CommunicationState.Opened, host.State);
                try
                {
                    Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                    Assert.True(driver.PrepareForRun(RawFile("end0.raw"), method, sequence, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));
                    Driver.PollUntil(driver, VirInstStatus.PreparingForRun);

                    // The sequence ends while row 0 waits at its inject stage and row 1 is queued.
                    Assert.NotEqual(0, AcquisitionService.RaiseRunEvent("localhost", 9920, RunEvent.EndOfSequence));
                    // Ending the sequence clears the queue, aborts the waiting injection and
                    // leaves no injections behind.
                    Assert.True(WaitFor(() => Injections(driver).InjectionsState == InjectionCollectionState.NotInitialized));
                    Assert.True(WaitFor(() => driver.GetNextAuditMessages().Any(item => item.Message == "The injection was aborted.")));
                    Assert.Empty(Injections(driver).Injections);

                    // Initialize announced the module.
                    Assert.NotNull(Take(modules).FamilyName);
                }
                finally
                {
                    // Run in finally so that the host is closed and the module is signed off even
                    // when an assertion fails.
                    driver.Dispose();
                    // A second Dispose does nothing.
                    driver.Dispose();
                }

                // The first Take consumed the Initialize announcement, so this one is the
                // sign-off, with no family name and not a GH module.
                var terminate = Take(modules);
                Assert.Null(terminate.FamilyName);
                Assert.False(terminate.IsGHModule);
                Assert.Equal(CommunicationState.Closed, host.State);
            }
            finally
            {
                // The peer is closed even if starting the driver fails.
                peer.Close();
            }
        }

        [Fact]
        public void MethodFileNamesGetTheMethExtensionUnlessTheyHaveIt()
        {
            var sequence = Driver.WriteSequence("extension", Driver.WriteMethod("extension"));
            var folder = Path.GetDirectoryName(sequence);
            MethodFile.Write(Path.Combine(folder, "extensionNone.Meth"), Driver.RunMethodXml);
            MethodFile.Write(Path.Combine(folder, "extension.txt.Meth"), Driver.RunMethodXml);
            // The kept file holds the bad method, so the failure header shows that it was found
            // and read under its own name.
            MethodFile.Write(Path.Combine(folder, "extensionKept.METH"), s_BadMethodXml);
            using (var driver = Driver.Start())
            {
                // No extension and ".txt" get ".Meth" added; ".METH" is kept as it is.
                Assert.Equal(string.Empty, Validate(driver, Path.Combine(folder, "extensionNone"), sequence, -1));
                Assert.Equal(string.Empty, driver.ValidateMethod(Path.Combine(folder, "extension.txt"), sequence, -1));
                Assert.StartsWith(Resources.MethodValidationFailHeader, driver.ValidateMethod(Path.Combine(folder, "extensionKept.METH"), sequence, -1));
            }
        }

        [Fact]
        public void StartModeMustSuitTheAutosampler()
        {
            var method = Driver.WriteMethod("startMode");
            var sequence = Driver.WriteSequence("startMode", method);
            // Each entry pairs a device type with the start mode it refuses and the message
            // expected for that refusal.
            var refused = new[]
            {
                Tuple.Create(XcaliburDeviceType.InternalAutosampler, StartMode.ContactClosure, Resources.StartInstrumentDesignationErrorInternal),
                Tuple.Create(XcaliburDeviceType.ExternalAutosampler, StartMode.StartDevice, Resources.StartInstrumentDesignationErrorExternal)
            };
            foreach (var item in refused)
            {
                // Outputs left from the previous iteration are deleted, so the empty check at the
                // end holds for each device type.
                string raw = RawFile("startMode0.raw");
                using (var driver = Driver.Start(item.Item1))
                {
                    Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                    Assert.True(driver.PrepareForRun(raw, method, sequence, 0, item.Item2, "R:A1", 1, RunFlags.None));
                    // No polling is needed: the refusal is already the status when PrepareForRun
                    // returns.
                    Assert.Equal(VirInstStatus.NotReady, driver.GetStatus());
                    var message = Assert.Single(driver.GetNextAuditMessages());
                    Assert.True(message.DisplayMessageBox);
                    Assert.Equal(item.Item3, message.Message);
                    // A refused start creates no output files for the raw file.
                    Assert.Empty(Outputs(raw, string.Empty));
                }
            }
        }

        [Fact]
        public void StatusesAreReportedOnceEachInOrderAndTheLastOneSticks()
        {
            var method = Driver.WriteMethod("queue");
            var sequence = Driver.WriteSequence("queue", method);
            using (var driver = Driver.Start())
            {
                // Queued: ReadyToDownload (Initialize), NotReady twice (refused starts),
                // ReadyToDownload (initialized again).
                driver.PrepareForRun(RawFile("queue0.raw"), method, sequence, 0, StartMode.ContactClosure, "R:A1", 1, RunFlags.None);
                driver.PrepareForRun(RawFile("queue0.raw"), method, sequence, 0, StartMode.ContactClosure, "R:A1", 1, RunFlags.None);
                driver.Initialize();

                // Select is lazy and string.Join enumerates it once, so GetStatus is called
                // exactly six times, in order; once the four queued statuses are used up, the last
                // one repeats.
                var reported = Enumerable.Range(0, 6).Select(i => driver.GetStatus());
                Assert.Equal("ReadyToDownload NotReady NotReady ReadyToDownload ReadyToDownload ReadyToDownload", string.Join(" ", reported));
            }
        }

        [Fact]
        public void DeletedRowsAreDroppedFromTheQueueButAPreparingOneIsAnError()
        {
            var method = Driver.WriteMethod("deleted");
            var sequence = Driver.WriteSequence("deleted", method, method, method);
            // Row 2 is deleted before the start, so starting at row 0 queues only rows 0 and 1.
            DeleteRow(sequence, 2);
            using (var driver = Driver.Start())
            {
                Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                Assert.True(driver.PrepareForRun(RawFile("deleted0.raw"), method, sequence, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));
                Assert.Equal(new[] { 0, 1 }, Injections(driver).Injections.Select(item => (int)item.Tag));

                // Row 0 is deleted while it waits at its inject stage.
                Driver.PollUntil(driver, VirInstStatus.PreparingForRun);
                // StageChanged on the first injection is taken as row 0 waiting at its inject
                // stage.
                Assert.True(WaitFor(() => Injections(driver).Injections.First().Status == SiiInjectionStatus.StageChanged));
                DeleteRow(sequence, 0);
                // Preparing row 1 after row 0 was deleted while it was preparing leads to Error,
                // with the deletion message shown in a box and the queue reset.
                Assert.True(driver.PrepareForRun(RawFile("deleted1.raw"), method, sequence, 1, StartMode.StartDevice, "R:A2", 1, RunFlags.None));

                Assert.Equal(VirInstStatus.Error, Driver.PollUntil(driver, VirInstStatus.Error).Last());
                Assert.Contains(driver.GetNextAuditMessages(), item => item.DisplayMessageBox && item.Message == Resources.PreparingSampleDeletion);
                Assert.Equal(InjectionCollectionState.NotInitialized, Injections(driver).InjectionsState);
            }
        }

        /// <summary>The driver's injection control, which no entry point shows.</summary>
        private static SiiInjectionControl Injections(VirtualInstrument driver)
        {
            var field = typeof(VirtualInstrument).GetField("m_SiiInstrument", BindingFlags.Instance | BindingFlags.NonPublic);
            // The field holds a Lazy; reading Value creates the instrument if the driver has not
            // yet done so.
            return ((Lazy<ISiiInstrument>)field.GetValue(driver)).Value.InjectionControl;
        }

        /// <summary>Validates once the acquisition service monitor, which connects after Initialize, has connected.</summary>
        private static string Validate(VirtualInstrument driver, string method, string sequence, int row)
        {
            string text = null;
            // If the monitor does not connect within 10 s, the not-connected text is returned and
            // the caller's assertion fails on it.
            WaitFor(() => (text = driver.ValidateMethod(method, sequence, row)) != Resources.AcquistionServiceMontorNotConnected);
            return text;
        }

        /// <summary>Polls until the status is reported and adds each status change to those seen.</summary>
        private static void Follow(VirtualInstrument driver, List<VirInstStatus> seen, VirInstStatus until)
        {
            foreach (var status in Driver.PollUntil(driver, until))
            {
                // seen.Last throws on an empty list, so callers always seed seen with a status
                // first.
                if (seen.Last() != status)
                {
                    seen.Add(status);
                }
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Returns false instead of failing, so callers assert on the result with their own
                // message.
                if (watch.ElapsedMilliseconds > 10000)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static T Take<T>(BlockingCollection<T> collection)
        {
            T item;
            // Fails the test if nothing arrives within 10 s.
            Assert.True(collection.TryTake(out item, 10000));
            return item;
        }

        /// <summary>A raw file name whose outputs from earlier test runs are removed.</summary>
        private static string RawFile(string name)
        {
            var raw = MethodFile.TempPath(name);
            // An empty kind matches every output of this raw file, whatever its kind.
            foreach (var file in Outputs(raw, string.Empty))
            {
                File.Delete(file);
            }
            return raw;
        }

        private static string[] Outputs(string raw, string kind)
        {
            // For example, raw "run0.raw" and kind "uv" match "run0.raw.uv*.txt", such as
            // "run0.raw.uv1.txt".
            return Directory.GetFiles(Path.GetDirectoryName(raw), Path.GetFileName(raw) + "." + kind + "*.txt");
        }

        private static string Output(string raw, string kindAndNumber)
        {
            return raw + "." + kindAndNumber + ".txt";
        }

        private static List<string> Scans(string file)
        {
            // Only lines that begin with "Scan" followed by a tab are counted, compared ordinally.
            return File.ReadLines(file).Where(line => line.StartsWith("Scan\t", StringComparison.Ordinal)).ToList();
        }

        /// <summary>Deletes a sequence row the way the host does: its raw file name is emptied.</summary>
        private static void DeleteRow(string sequence, int row)
        {
            var lines = File.ReadAllLines(sequence);
            // row + 1 skips the header line; the last field is RawFileName.
            var fields = lines[row + 1].Split('\t');
            fields[fields.Length - 1] = string.Empty;
            lines[row + 1] = string.Join("\t", fields);
            File.WriteAllLines(sequence, lines);
        }
    }
}
