/*
 * Tests three host-facing pieces of the driver on their own, each releasing what it opens in a
 * finally block. The acquisition monitor test connects on a port of its own, subscribes, and
 * raises run events through AcquisitionService. It checks that only EndOfSequence fires the
 * callback and that nothing is reached after Disconnect. The VI extension test sends messages from
 * an Applications peer to an LcDevice device and records what the device's handler gets. The
 * writer test builds UV writers on a failing path and a working path, and checks how
 * LogWriterError chooses between throwing and logging, using a private log4net repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brimerel.Chromeleon.Sii.Interfaces;
using BrimerelFisher.CommonCore.RawFileWriter;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.VIExtension;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// The driver's parts that the data system host's services reach: the acquisition monitor, the
    /// VI extension peer and agent on the message bus, and the raw file writers' error report.
    /// </summary>
    public class HostServicesTests
    {
        // A port of its own: a driver disposed before its connect task ran stays listening on 9920.
        private const int AcquisitionPort = 9921;

        /// <summary>
        /// Shared by the monitor and the device; no test reads what it logs.
        /// </summary>
        private static readonly ILog s_Logger = LogManager.GetLogger(typeof(HostServicesTests));

        [Fact]
        public void AcqMonitorConnectsAndCallsBackOnTheHostsEndOfSequence()
        {
            // Counts callbacks: each EndOfSequence callback releases it once, so a second
            // successful Wait would mean a second callback.
            var endOfSequence = new SemaphoreSlim(0);
            var monitor = new AcqMonitor(() => endOfSequence.Release(), s_Logger);
            try
            {
                // An empty host name and a name other than the local machine are both refused, and
                // the monitor stays disconnected; "localHost" in mixed case is accepted below.
                Assert.False(monitor.EstablishAcquisitionServiceConnection(string.Empty, AcquisitionPort));
                Assert.False(monitor.EstablishAcquisitionServiceConnection("otherComputer", AcquisitionPort));
                Assert.False(monitor.IsConnected);

                Assert.True(monitor.EstablishAcquisitionServiceConnection("localHost", AcquisitionPort));
                Assert.True(monitor.IsConnected);
                // Subscribing after the connection succeeds is what lets the run events raised
                // below reach the monitor.
                monitor.Subscribe();

                // Each event returns 1 while the monitor is subscribed, against 0 after
                // Disconnect; EndOfSample reaches it but must not release the semaphore.
                Assert.Equal(1, AcquisitionService.RaiseRunEvent("localhost", AcquisitionPort, RunEvent.EndOfSample));
                Assert.Equal(1, AcquisitionService.RaiseRunEvent("localhost", AcquisitionPort, RunEvent.EndOfSequence));
                // The first Wait takes the single release; the short second Wait shows that
                // EndOfSample added none.
                Assert.True(endOfSequence.Wait(5000));
                Assert.False(endOfSequence.Wait(300), "Only EndOfSequence calls back.");
            }
            finally
            {
                // Run in finally so that a failed assertion still stops the listener on 9921
                // before later tests use it.
                monitor.Disconnect();
            }

            Assert.False(monitor.IsConnected);
            // With the monitor disconnected, the same event now returns 0.
            Assert.Equal(0, AcquisitionService.RaiseRunEvent("localhost", AcquisitionPort, RunEvent.EndOfSequence));
        }

        [Fact]
        public void VIExtensionDeviceHandsPeerMessagesToItsHandlerButNotItsOwnKind()
        {
            // The handler adds each message before it throws, so the "throws" body is still
            // collected, and the later bodies show that delivery went on after the exception.
            var received = new BlockingCollection<ReceivedMessageArgs>();
            var device = new VIExtensionDevice(PeerType.LcDevice, s_Logger, args =>
            {
                received.Add(args);
                if (args.VIExtensionMessage.MessageBody == "throws")
                {
                    throw new InvalidOperationException("handler failed");
                }
            });
            var peer = new VIExtensionClient(PeerType.Applications);
            try
            {
                var type = Guid.NewGuid();
                // Its sender type is LcDevice, the device's own kind, so it must be filtered out
                // and never appear in bodies.
                peer.Send(new VIExtensionMessage(DateTime.Now, PeerType.LcDevice, ExchangeType.Notify, type, "own kind"), new[] { PeerType.LcDevice });
                peer.Send(new VIExtensionMessage(DateTime.Now, PeerType.Applications, ExchangeType.Notify, type, "throws"), new[] { PeerType.LcDevice });
                peer.Send(new VIExtensionMessage(DateTime.Now, PeerType.Applications, ExchangeType.Notify, type, "notice"), new[] { PeerType.LcDevice });
                // A Request sent to AllDevices also reaches the LcDevice; the id Send returns must
                // come back as args.RequestId.
                var requestId = peer.Send(new VIExtensionMessage(DateTime.Now, PeerType.Applications, ExchangeType.Request, type, "request"), new[] { PeerType.AllDevices });

                var bodies = new List<string>();
                ReceivedMessageArgs args;
                // Stops at three bodies or after a 5 s gap; a delivered "own kind" message would
                // come first and break the expected order.
                while (bodies.Count < 3 && received.TryTake(out args, 5000))
                {
                    bodies.Add(args.VIExtensionMessage.MessageBody);
                    Assert.Equal(peer.Id, args.Originator);
                    Assert.Equal(type, args.VIExtensionMessage.MessageType);
                    if (args.VIExtensionMessage.MessageBody == "request")
                    {
                        Assert.Equal(requestId, args.RequestId);
                    }
                }
                Assert.Equal(new[] { "throws", "notice", "request" }, bodies);
            }
            finally
            {
                // The peer is closed before the device; both run even when an assertion fails.
                peer.Close();
                device.Close();
            }
        }

        [Fact]
        public void LogWriterErrorThrowsOrLogsTheWritersRealFailure()
        {
            // A new repository with a unique name means the MemoryAppender sees only this test's
            // events.
            var repository = LogManager.CreateRepository("HostServicesTests" + Guid.NewGuid().ToString("N"));
            var memory = new MemoryAppender();
            BasicConfigurator.Configure(repository, memory);
            var logger = LogManager.GetLogger(repository.Name, "writer");

            // This folder under the temp path is never created, so the writer fails, and the
            // random name lets the test find the path in its error text.
            var missingFolder = "missing" + Guid.NewGuid().ToString("N");
            var failing = DeviceWriterFactory.CreateUvWriter(Path.Combine(MethodFile.TempPath(missingFolder), "run.raw"));
            // With true, the failure is thrown as SiiControlException carrying ErrorMessage, and
            // nothing is logged.
            var exception = Assert.Throws<SiiControlException>(() => failing.LogWriterError(logger, true));
            Assert.Contains(missingFolder, exception.Message);
            Assert.Equal(failing.ErrorMessage, exception.Message);
            Assert.Empty(memory.PopAllEvents());

            // With false, the same failure is logged once as "Device writer : " plus ErrorMessage
            // instead of thrown.
            failing.LogWriterError(logger, false);
            Assert.Equal(new[] { "Device writer : " + failing.ErrorMessage }, memory.PopAllEvents().Select(item => item.RenderedMessage));

            var working = DeviceWriterFactory.CreateUvWriter(MethodFile.TempPath("logwriter.raw"));
            try
            {
                // A writer without an error neither throws nor logs, whichever flag is passed.
                working.LogWriterError(logger, true);
                working.LogWriterError(logger, false);
                Assert.Empty(memory.PopAllEvents());
            }
            finally
            {
                working.Dispose();
            }
        }
    }
}
