/*
 * Drives a VirtualInstrument as the data system host does and, through a second SII connection to
 * the same LcSystem, reads the pump and sampler properties and the audit trail that the driver's
 * calls produce. The helpers build method XML from single steps, read property values as text, and
 * gather audit trail messages into a BlockingCollection as their batches arrive. They also wait
 * under fixed limits: 5 s between audit messages and 10 s for a condition. Collect subscribes only
 * when it is called, so each test calls it before the driver action whose messages it awaits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Queue;
using Brimerel.Chromeleon.Sii;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiXcalibur.Common;
using Xunit;
using Resources = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// The driver's operations that rest on the instrument service host's SDK and SII, driven as the data
    /// system host drives them. Their effect on the instrument is read through a second SII
    /// connection, as another client of the instrument service host would see it.
    /// </summary>
    public class InstrumentServiceTests
    {
        /// <summary>
        /// The driver's audit messages name their device as this URI, a dot, and the audit trail's
        /// device name (see the assertion on item.Device).
        /// </summary>
        private const string Uri = "sii://localhost/LcSystem";
        private const string FlowPath = "Neo.PumpModule.Pump.Flow";

        [Fact]
        public void InitializeReportsReadyToDownloadAndAgainWhenCalledAgain()
        {
            // Written before the driver is constructed, as Driver.Start also does.
            Driver.SetDeviceType(XcaliburDeviceType.InternalAutosampler);
            using (var driver = new VirtualInstrument())
            {
                Assert.True(driver.Initialize());
                Assert.Equal(VirInstStatus.ReadyToDownload, driver.GetStatus());

                // Leave ReadyToDownload: a contact closure start is refused with an internal autosampler.
                Assert.True(driver.PrepareForRun("a.raw", "a.meth", "a.seq", 0, StartMode.ContactClosure, "R:A1", 1, RunFlags.None));
                // PrepareForRun still returns true; the refused start only shows in the status,
                // which becomes NotReady.
                Assert.Equal(VirInstStatus.NotReady, driver.GetStatus());

                // A second Initialize brings the status back to ReadyToDownload from NotReady.
                Assert.True(driver.Initialize());
                Assert.Equal(VirInstStatus.ReadyToDownload, driver.GetStatus());
            }
        }

        [Fact]
        public void StandbyAndOffRunSmartStandbyAndShutdownAndWriteTheModeIntoTheAuditTrail()
        {
            using (var driver = Driver.Start())
            using (var instrument = SiiCtrl.GetInstrument(Uri))
            {
                // Attached before the mode changes so their audit messages are caught.
                var audit = Collect(instrument);
                Assert.Equal(VirInstStatus.ReadyToDownload, driver.GetStatus());
                // The flow before any mode change is 0.3; Standby lowers it to 0.1 and Off to 0.
                Assert.Equal("0.3", Value(instrument, FlowPath));

                Assert.True(driver.ChangeOperatingMode(OperatingMode.Standby));
                // WaitFor drops earlier messages until this one, so the flow is read only after
                // the mode's audit entry has arrived.
                WaitFor(audit, item => item.Message == "Xcalibur Standby");
                Assert.Equal("0.1", Value(instrument, FlowPath));

                Assert.True(driver.ChangeOperatingMode(OperatingMode.Off));
                WaitFor(audit, item => item.Message == "Xcalibur Off");
                Assert.Equal("0", Value(instrument, FlowPath));
                // Off also sets the sampler's temperature control to 0.
                Assert.Equal("0", Value(instrument, "Neo.SamplerModule.TemperatureControl"));
            }
        }

        [Fact]
        public void AfterAnErrorAModeChangeQueuesReadyToDownloadAndRunsNoSmartOperation()
        {
            // UV_VIS_1 only: an aborted 3D channel would hold the driver's wait for its data (4 s).
            var method = Driver.WriteMethod("modeerror", Driver.RunMethodXml.Replace("<STEP><PATH>UV.3DFIELD.MinWavelength</PATH><VALUE>220</VALUE></STEP>", string.Empty));
            // A one-row sequence; StartDevice below suits the internal autosampler that
            // Driver.Start selects by default.
            var sequence = Driver.WriteSequence("modeerror", method);
            using (var driver = Driver.Start())
            using (var instrument = SiiCtrl.GetInstrument(Uri))
            {
                Assert.Equal(VirInstStatus.ReadyToDownload, driver.GetStatus());
                Assert.True(driver.PrepareForRun(MethodFile.TempPath("modeerror0.raw"), method, sequence, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));
                Assert.True(driver.StartRun());
                Driver.PollUntil(driver, VirInstStatus.Running);

                // A user of the instrument service host stops its queue: the driver did not ask for it.
                instrument.SdkInstrument.QueueControl.StopQueue(StopOption.InstrumentAbortsAndSequenceNotAutoDisposed);
                // The queue stopped by the other client shows as Error to the host.
                Driver.PollUntil(driver, VirInstStatus.Error);
                // Waits until the injections are cleared, so the mode change below comes after the
                // queue has been reset.
                WaitUntil(() => instrument.InjectionControl.InjectionsState == InjectionCollectionState.NotInitialized);

                // After the error, Standby returns true and the status is ReadyToDownload at once;
                // the flow stays 0.3 rather than Standby's 0.1, so no standby operation ran.
                Assert.True(driver.ChangeOperatingMode(OperatingMode.Standby));
                Assert.Equal(VirInstStatus.ReadyToDownload, driver.GetStatus());
                Assert.Equal("0.3", Value(instrument, FlowPath));
            }
        }

        [Fact]
        public void LockUnlockAndInstrumentHasStoppedAnswerFalseUntilDisposed()
        {
            // Held outside the using statement so that the same calls can be made again after
            // disposal.
            var driver = Driver.Start();
            using (driver)
            {
                // While the driver is alive, each of these answers false.
                Assert.False(driver.Lock());
                Assert.False(driver.Unlock());
                Assert.False(driver.InstrumentHasStopped(InstrumentType.LC));
            }

            // After Dispose, each throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => driver.Lock());
            Assert.Throws<ObjectDisposedException>(() => driver.Unlock());
            Assert.Throws<ObjectDisposedException>(() => driver.InstrumentHasStopped(InstrumentType.LC));
        }

        [Fact]
        public void GetNextAuditMessagesHandsAnInstrumentErrorOverOnceInParts()
        {
            using (var driver = Driver.Start())
            using (var instrument = SiiCtrl.GetInstrument(Uri))
            {
                // Attached before the flow change, so the error it causes is caught.
                var audit = Collect(instrument);

                // 2 µl/min passes the pump's upper pressure limit: the instrument stops the flow with an error.
                instrument.SdkInstrument.RequestPropertyChange(FlowPath, "2", PropertyValueParseOption.NoParse, true);
                // The error's message, device and id are kept to compare with what the driver
                // hands over.
                var error = WaitFor(audit, item => item.Level == AuditLevel.Error);

                IVIAuditMessage[] messages = new IVIAuditMessage[0];
                // Polls until the driver has something to hand over; the closure keeps the array
                // that was returned.
                WaitUntil(() => (messages = driver.GetNextAuditMessages()).Any());
                // A second call is empty, so each message is handed over only once.
                Assert.Empty(driver.GetNextAuditMessages());

                // Only the error is handed over (not the flow changes), split into parts the host can
                // show, the last part first.
                Assert.Equal(error.Message, string.Join(" ", Enumerable.Reverse(messages).Select(item => item.Message)));
                // More than one part shows that the message really was split.
                Assert.True(messages.Length > 1);
                Assert.All(messages, item =>
                {
                    Assert.True(item.Message.Length <= item.MaxErrorRecordMessageLength);
                    Assert.Equal(ErrorRecordSeverity.Medium, item.Level);
                    Assert.Equal(Uri + "." + error.Device, item.Device);
                    Assert.Equal(error.Id, item.Id);
                    Assert.False(item.DisplayMessageBox);
                });
            }
        }

        [Fact]
        public void TheMethodCheckConvertsStepUnitsAndReportsOnlyTheErrors()
        {
            // 50000 nl/min is 50 µl/min (in range); 0.2 ml/min is 200 µl/min, above the pump's 100;
            // bar is no flow unit; the symbol does not exist; a rounded volume is only a warning.
            var method = Driver.WriteMethod("methodcheck", Method(
                Step(FlowPath, "50000", "nl/min"),
                Step(FlowPath, "0.2", "ml/min"),
                Step(FlowPath, "5", "bar"),
                Step("Neo.PumpModule.Pump.Nothing", "1"),
                Step("Neo.SamplerModule.Volume", "1.234")));
            using (var driver = Driver.Start())
            {
                string text = null;
                // The not-connected text is returned until the acquisition monitor connects after
                // Initialize, so the call is repeated; with -1 only the method itself is checked,
                // and the sequence name given is never written by this test.
                WaitUntil(() => (text = driver.ValidateMethod(method, "methodcheck.seq", -1)) != Resources.AcquistionServiceMontorNotConnected);

                // The header comes first, then one line for each erroneous step in step order,
                // each prefixed with its stage and time; the 50000 nl/min step and the rounded
                // volume add no line.
                Assert.Equal(new[]
                {
                    Resources.MethodValidationFailHeader,
                    "Equilibration 0 min: The value 200 µl/min of Neo.PumpModule.Pump.Flow is out of range 0 to 100.",
                    "Equilibration 0 min: The unit 'bar' does not convert to Neo.PumpModule.Pump.Flow's unit 'µl/min'.",
                    "Equilibration 0 min: Unknown symbol: Neo.PumpModule.Pump.Nothing"
                }, text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Every step goes into one Equilibration stage at time 0, which is where the
        /// "Equilibration 0 min" prefix of the expected lines comes from.
        /// </summary>
        private static string Method(params string[] steps)
        {
            return "<Method><STAGE><NAME>Equilibration</NAME><TIMESTEP><TIME>0</TIME>" + string.Concat(steps) + "</TIMESTEP></STAGE></Method>";
        }

        private static string Step(string path, string value, string unit = null)
        {
            // The UNIT element is written only when a unit is given.
            return "<STEP><PATH>" + path + "</PATH><VALUE>" + value + "</VALUE>" + (unit == null ? string.Empty : "<UNIT>" + unit + "</UNIT>") + "</STEP>";
        }

        private static string Value(ISiiInstrument instrument, string path)
        {
            string value;
            // The value is compared as text, for example "0.1"; the test fails if the property
            // cannot be read.
            Assert.True(instrument.SdkInstrument.TryGetPropertyValue(path, PropertyValueFormatOption.NoFormat, out value));
            return value;
        }

        private static BlockingCollection<IAuditTrailMessage> Collect(ISiiInstrument instrument)
        {
            var messages = new BlockingCollection<IAuditTrailMessage>();
            // Every message of every batch is added; the handler stays attached for as long as the
            // connection lives.
            instrument.AuditTrailMessagesReceived += received =>
            {
                foreach (var message in received)
                {
                    messages.Add(message);
                }
            };
            return messages;
        }

        private static IAuditTrailMessage WaitFor(BlockingCollection<IAuditTrailMessage> messages, Func<IAuditTrailMessage, bool> wanted)
        {
            IAuditTrailMessage message;
            // Each TryTake waits up to 5 s for the next message; non-matching messages are
            // dropped, so a later WaitFor only sees what came after this match.
            while (messages.TryTake(out message, 5000))
            {
                if (wanted(message))
                {
                    return message;
                }
            }
            // Assert.Fail throws, so the return after it is never reached.
            Assert.Fail("The audit trail message did not come.");
            return null;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Checked before each 20 ms sleep, so the condition gets about 10 s in all.
                Assert.True(watch.ElapsedMilliseconds < 10000, "The condition was not met in time.");
                Thread.Sleep(20);
            }
        }
    }
}
