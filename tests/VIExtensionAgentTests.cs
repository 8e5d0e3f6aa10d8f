/*
 * Drives the driver's VI extension agent from the outside, the way a column-card peer on the bus
 * would. Each test opens a Peer first and then starts the driver, so anything the agent sends
 * during Initialize is already recorded. The test sends data-contract messages addressed to the LC
 * device and waits for typed answers in the peer's ordered record. It checks the effects on the
 * instrument through SiiOf and Value, which reach the driver's private instrument system by
 * reflection. Protocol captures the audit trail, and LogLength with LogSince reads the log file
 * written after a known offset. A few tests call the curve interpolation and the bus serializer
 * directly, without a driver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiXcalbur.ViExtensionDevice;
using Brimerel.SiiXcalibur.InstrumentControl.VIExtension;
using BrimerelFisher.Agent.VIExtDataContract;
using BrimerelFisher.Foundation.VIExtension;
using TNGVIExtDataContracts;
using Xunit;
using Resources = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// The driver's VIExtensionAgent as VirtualInstrument joins it after Initialize, seen from a
    /// column-card peer on the VI extension bus; answers come from the instrument service stand-in.
    /// </summary>
    public class VIExtensionAgentTests
    {
        /// <summary>
        /// Instrument property that holds the active card's location as text. Card messages set it,
        /// and the CardLocation test writes it directly to see which texts name a card.
        /// </summary>
        private const string CartPath = "Neo.SystemControllerModule.ConnectedNanoCart";

        [Fact]
        public void DeviceStatus_AnswersConnectedUnderTheBusRequestId()
        {
            // The nested usings dispose the driver before the peer, so the peer still records
            // whatever the agent sends while it shuts down.
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // Send returns the id the bus gave the request, and the agent must copy that id
                // into the response's RequestID, so the request object needs no RequestID of its
                // own.
                Guid busId = peer.Send(new DeviceStatusRequest());

                Assert.True(peer.Wait<DeviceStatusResponse>(item => item.RequestID == busId).IsConnected);
            }
        }

        [Fact]
        public void DeviceConfiguration_ListsTheTopLevelDevicesFromTheModuleTable_ToTheAskingPeerOnly()
        {
            // A second peer that sends nothing shows whether the response goes only to the asker
            // or is spread to every application peer.
            using (var peer = new Peer())
            using (var other = new Peer())
            using (var driver = Driver.Start())
            {
                Guid busId = peer.Send(new DeviceConfigRequest());

                // WaitArgs keeps the bus envelope, so the match can use its RequestId and the test
                // can check the exchange type, which the typed Wait would drop.
                ReceivedMessageArgs answer = peer.WaitArgs<DeviceConfigResponse>(args => args.RequestId == busId);
                Assert.Equal(ExchangeType.Response, answer.VIExtensionMessage.ExchangeType);
                // The body is read with the plain XmlSerializer for the type, not the bus
                // serializer, so this assertion also pins the body format of this response.
                var response = (DeviceConfigResponse)new XmlSerializer(typeof(DeviceConfigResponse)).Deserialize(new StringReader(answer.VIExtensionMessage.MessageBody));
                // Each column is compared by position, so the two devices must come in the order
                // Neo system first and diode array second, and every list must line up with it.
                Assert.Equal(new[] { "VN-S10-A", "VH-D10-A" }, response.DeviceConfig.Select(item => item.Module));
                Assert.Equal(new[] { "8301120", "8302210" }, response.DeviceConfig.Select(item => item.SerialNumber));
                Assert.Equal(new[] { "NeoSystem", "DiodeArray" }, response.DeviceConfig.Select(item => item.DriverId));
                Assert.Equal(new[] { "AS", "Lamp" }, response.DeviceConfig.Select(item => item.Type.ToString()));
                Assert.Equal(new[] { ModuleParameterText.VanquishNeo, ModuleParameterText.VanquishDiodeArrayDetector }, response.DeviceConfig.Select(item => item.DisplayName));
                Assert.All(response.DeviceConfig, item => Assert.Equal("LcSystem", item.InstrumentSystem));
                // Syncing first gives the agent time to finish this exchange before the other peer
                // is checked. Without it, an empty list could only mean the response had not
                // arrived yet.
                peer.Sync();
                Assert.Empty(other.AllArgs<DeviceConfigResponse>());
            }
        }

        [Fact]
        public void ModuleInfo_IsSentAtInitialize_AnsweredOnRequest_AndTerminatedAtDispose()
        {
            using (var peer = new Peer())
            {
                // The driver is not in a using here, so the test can dispose it in the middle
                // while the peer keeps listening and can still catch the module's terminate
                // message.
                var driver = Driver.Start();
                try
                {
                    // The announcement sent during Initialize carries an empty RequestID, which
                    // tells it apart from the answer to the explicit request below.
                    AssertNeoModule(peer.Wait<GHModules>(item => item.RequestID == Guid.Empty));

                    var request = new GHInfoRequest { RequestID = Guid.NewGuid() };
                    peer.Send(request);
                    AssertNeoModule(peer.Wait<GHModules>(item => item.RequestID == request.RequestID));
                }
                finally
                {
                    driver.Dispose();
                }

                // The announcement sent after Dispose is the GHModules whose info has IsGHModule
                // false. The predicate casts every ModuleInfo to GHLCModuleInfo, so any other info
                // type in the record would throw inside the match.
                var terminate = (GHLCModuleInfo)peer.Wait<GHModules>(item => !((GHLCModuleInfo)item.ModuleInfo).IsGHModule).ModuleInfo;
                Assert.Equal(GHModuleType.LC, terminate.ModuleType);
            }
        }

        [Fact]
        public void SampleOverlap_IsOffUntilTheInjectStage_ThenNotifiedAndAnsweredOn()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // Before any run is prepared, the agent should report sample overlap as off.
                var before = new LCCurrentSampleOverlapRequest { RequestID = Guid.NewGuid() };
                peer.Send(before);
                Assert.False(peer.Wait<LCCurrentSampleOverlapResponse>(item => item.RequestID == before.RequestID).IsSampleOverlapOn);

                // Preparing row 0 with Driver.RunMethodXml should reach the inject stage. The
                // agent then sends an unsolicited response, which is why the wait below matches on
                // Guid.Empty.
                Prepare(driver, "overlap", Driver.RunMethodXml);

                // Both the pushed notice and the later explicit answer must report overlap as on.
                Assert.True(peer.Wait<LCCurrentSampleOverlapResponse>(item => item.RequestID == Guid.Empty).IsSampleOverlapOn);
                var after = new LCCurrentSampleOverlapRequest { RequestID = Guid.NewGuid() };
                peer.Send(after);
                Assert.True(peer.Wait<LCCurrentSampleOverlapResponse>(item => item.RequestID == after.RequestID).IsSampleOverlapOn);
            }
        }

        [Fact]
        public void SymbolDefinitions_DescribeTheModuleSymbolsWithTheInstrumentsValues()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // The "en" locale makes the symbol names comparable with the ModuleParameterText
                // resource strings.
                Guid busId = peer.Send(new GetSymbolsDefinitionRequest { Locale = "en" });

                var response = peer.Wait<GetSymbolsDefinitionResponse>(item => item.RequestID == busId);
                // Assert.Single fails if the agent describes more than one group, and otherwise
                // returns that group.
                SymbolGroup group = Assert.Single(response.SymbolGroups);
                Assert.Equal("Neo", group.Name);
                Assert.Equal("NeoSystem", group.Description);
                // The count is fixed, so any symbol added to or removed from the module's list
                // changes this number.
                Assert.Equal(17, group.Symbols.Count);

                // Symbols form a polymorphic list. The cast fails if the flow symbol is ever
                // described with a type other than double.
                var flow = (Symbol<double>)group.Symbols.Single(item => item.Id == "PumpModule.flowNominal");
                Assert.Equal(ModuleParameterText.FlowNominal, flow.Name);
                Assert.Equal("µl/min", flow.Units);
                Assert.Equal(0.3, flow.Value.Value);
                Assert.Equal(0, flow.MinValue.Value);
                Assert.Equal(100, flow.MaxValue.Value);
                Assert.Equal(3, flow.DecimalPlaces);
                Assert.True(flow.IsSettable);
                // The settable flow names itself as its measured value, while the read-only
                // pressure below has no measured id.
                Assert.Equal(flow.Id, flow.MeasuredValueId);

                var pressure = (Symbol<double>)group.Symbols.Single(item => item.Id == "PumpModule.pressure");
                // The pressure is compared to six decimal places because it is a computed reading,
                // not a set value.
                Assert.Equal(441, pressure.Value.Value, 6);
                Assert.False(pressure.IsSettable);
                Assert.Null(pressure.MeasuredValueId);

                var connected = (Symbol<double>)group.Symbols.Single(item => item.Id == "Neo.connected");
                // Connected is a double symbol limited to named values, and index 1 reads "True".
                // This matches the value 1 the database readback reports for Neo.connected.
                Assert.True(connected.AllowNamedValuesOnly);
                Assert.Equal("True", connected.NamedValues[1]);

                // The sampler has its own serial number, which differs from the serial number the
                // module table lists for the whole system.
                Assert.Equal("8301122", ((Symbol<string>)group.Symbols.Single(item => item.Id == "SamplerModule.serialNumber")).Value.Value);
            }
        }

        [Fact]
        public void SetPropertyValues_RefusesAValueOutOfRange_AndAppliesAGoodOne()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                var bad = new SetPropertyValuesRequest { RequestID = Guid.NewGuid() };
                // 500 lies above the 0 to 100 range that the symbol definition reports for this
                // flow, so the instrument must refuse it.
                bad.Values["PumpModule.flowNominal"] = new PropertyValue<double> { Value = 500 };
                peer.Send(bad);

                // The error carries the refused request's own RequestID, and its text names the
                // instrument path Neo.PumpModule.Pump.Flow rather than the symbol id.
                string error = peer.Wait<ErrorResponse>(item => item.RequestID == bad.RequestID).ErrorMessage;
                Assert.Contains("Neo.PumpModule.Pump.Flow", error);
                Assert.Contains("out of range", error);

                var good = new SetPropertyValuesRequest { RequestID = Guid.NewGuid() };
                good.Values["PumpModule.flowNominal"] = new PropertyValue<double> { Value = 0.5 };
                peer.Send(good);

                // The next value update reads the instrument: the new flow and the pressure it gives.
                var values = peer.Wait<PropertyValuesResponse>(item => Double(item, "PumpModule.flowNominal") == 0.5);
                // The pressure reading changes along with the flow. The baseline is 441 at the 0.3
                // flow used in the other tests.
                Assert.Equal(735, Double(values, "PumpModule.pressure"), 6);
                // This is checked only after the update showing the new flow, so the good request
                // has been handled by then.
                Assert.False(peer.Has<ErrorResponse>(item => item.RequestID == good.RequestID));
            }
        }

        [Fact]
        public void PeriodicUpdates_SendTheValuesToThePeers_TheCardDatabase_AndTheActiveColumnCard()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // A notify exchange gets no bus request id. Making Right the active card is what
                // gives the card readbacks below an entry for Right.
                peer.Send(new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true, TemperatureInC = 38 }, ExchangeType.Notify);

                // Every response counts, including one recorded before this wait started, because
                // the peer keeps all messages in its list.
                var values = peer.Wait<PropertyValuesResponse>(item => true);
                Assert.Equal(0.3, Double(values, "PumpModule.flowNominal"));
                Assert.Equal("8301122", ((PropertyValue<string>)values.Values["SamplerModule.serialNumber"]).Value);

                // Database readbacks are typed per value: the double carries its unit, the
                // named-value connected symbol arrives as the int 1, and the serial number arrives
                // as a string.
                var database = peer.Wait<GHLCReadbacksToDB>(item => true);
                var flow = (GHLCReadbackDouble)database.Readbacks.Single(item => item.ID == "PumpModule.flowNominal");
                Assert.Equal(0.3, flow.Value);
                Assert.Equal("µl/min", flow.Unit);
                Assert.Equal(1, ((GHLCReadbackInt)database.Readbacks.Single(item => item.ID == "Neo.connected")).Value);
                Assert.Equal("8301122", ((GHLCReadbackString)database.Readbacks.Single(item => item.ID == "SamplerModule.serialNumber")).Value);

                // Card readbacks are keyed by location. The wait skips any sent before the Right
                // card became active, because those have no Right entry.
                GHLCDataToCard card = peer.Wait<GHLCReadbacksToCard>(item => item.Readbacks.ContainsKey(GHCardLocation.Right)).Readbacks[GHCardLocation.Right];
                Assert.Equal(GHCardLocation.Right, card.Location);
                Assert.Equal(0.3, card.FlowRateInMicroLPM, 9);
                Assert.Equal(441, card.TotalPressureInBar, 6);
                // PercentB comes from the instrument's %B, which starts at 5.
                Assert.Equal(5, card.PercentB);
            }
        }

        [Fact]
        public void CardInfoAndState_AnswerTheInitializeRequest_SetTheColumnLimitsTheActiveCardAndItsTemperature()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // At start-up the agent itself asks for card info. The test plays the card device
                // and answers that request.
                ReceivedMessageArgs request = peer.WaitArgs<GHCardInfoRequest>(args => args.VIExtensionMessage.ExchangeType == ExchangeType.Request);
                // The response reuses the agent's own RequestID so the agent can pair it with its
                // request. Only a Left card is reported.
                var info = new GHCardInfoResponse
                {
                    RequestID = FromXml<GHCardInfoRequest>(request).RequestID,
                    CardInfo = new Dictionary<GHCardLocation, GHCardInserted>
                    {
                        {
                            GHCardLocation.Left, new GHCardInserted
                            {
                                Location = GHCardLocation.Left,
                                CardInfo = Card(GHCardLocation.Left),
                                CardState = new GHCardState { Location = GHCardLocation.Left, IsCardInserted = true, IsCardActive = true, TemperatureInC = 45 }
                            }
                        }
                    }
                };
                // Respond goes back to the request's originator under the bus request id, as a
                // Response exchange.
                peer.Respond(request, info);
                peer.Sync();

                // The limits expected here are exactly the Card defaults (2, 1200, 100, 200, 60,
                // 75 and 25), written with no formatting.
                Assert.Equal("2", Value(driver, "Neo.SystemControllerModule.LeftColumnFlowLimit"));
                Assert.Equal("1200", Value(driver, "Neo.SystemControllerModule.LeftColumnPressureLimit"));
                Assert.Equal("100", Value(driver, "Neo.SystemControllerModule.LeftColumnPressureChangeLimitDown"));
                Assert.Equal("200", Value(driver, "Neo.SystemControllerModule.LeftColumnPressureChangeLimitUp"));
                Assert.Equal("60", Value(driver, "Neo.SystemControllerModule.LeftColumnTemperatureLimit"));
                Assert.Equal("75", Value(driver, "Neo.SystemControllerModule.LeftColumnDiameter"));
                Assert.Equal("25", Value(driver, "Neo.SystemControllerModule.LeftColumnLength"));
                // The card whose state has IsCardActive set becomes the active cart location.
                Assert.Equal("Left", Value(driver, CartPath));
                // The Left card's temperature lands on SeparationColumn2. Further down, the Right
                // card's temperature lands on SeparationColumn1.
                Assert.Equal("45", Value(driver, "Neo.SystemControllerModule.SeparationColumn2.CurrentTemperature"));

                // A later state moves the active card; a temperature change below 1 °C is not written.
                peer.Send(new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true, TemperatureInC = 38 }, ExchangeType.Notify);
                // 38.6 minus 38 is 0.6, which is below the 1 °C step, so the value stays "38"
                // after the sync.
                peer.Send(new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true, TemperatureInC = 38.6 }, ExchangeType.Notify);
                peer.Sync();
                Assert.Equal("Right", Value(driver, CartPath));
                Assert.Equal("38", Value(driver, "Neo.SystemControllerModule.SeparationColumn1.CurrentTemperature"));
            }
        }

        [Fact]
        public void CardInsertedAndEjected_SetAndClearTheColumn_AndWriteTheProtocol()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // The audit trail listener is attached before the card message goes out, so none
                // of its entries are missed.
                List<string> protocol = Protocol(driver);
                peer.Send(new GHCardInserted
                {
                    Location = GHCardLocation.Right,
                    CardInfo = Card(GHCardLocation.Right, diameter: 50, length: 15),
                    CardState = new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true, TemperatureInC = 30 },
                    CardUsageInfo = new GHCardUsageInfo { Location = GHCardLocation.Right, NoOfInjectionsPerformed = 12 }
                }, ExchangeType.Notify);
                // The sync makes sure the inserted message has been applied before the column
                // values are read.
                peer.Sync();

                Assert.Equal("50", Value(driver, "Neo.SystemControllerModule.RightColumnDiameter"));
                Assert.Equal("15", Value(driver, "Neo.SystemControllerModule.RightColumnLength"));
                // 1200 is the Card default for the maximum pressure, and it also becomes the right
                // column's pressure limit.
                Assert.Equal("1200", Value(driver, "Neo.SystemControllerModule.RightColumnPressureLimit"));
                Assert.Equal("Right", Value(driver, CartPath));
                // The audit entry arrives through an event, so the test polls for it. Its text is
                // the resource, then ": ", then the location.
                WaitUntil(() => Contains(protocol, Resources.NanoCartInserted + ": Right"));

                // An ejection that carries an error id and error text, both of which must appear
                // in the audit entry.
                peer.Send(new GHCardEjected { Location = GHCardLocation.Right, IsCardEjected = true, ErrorID = "E7", Error = "Door open" }, ExchangeType.Notify);
                peer.Sync();

                Assert.Equal("0", Value(driver, "Neo.SystemControllerModule.RightColumnDiameter"));
                Assert.Equal("0", Value(driver, "Neo.SystemControllerModule.RightColumnLength"));
                // The text is the resource, ": ", the location, two spaces, the error id, "- " and
                // the error text.
                WaitUntil(() => Contains(protocol, Resources.NanoCartEject + ": Right  E7- Door open"));
            }
        }

        [Fact]
        public void CardNotices_SetTemperature_PositionOptimized_AndMethodsDownloaded()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // The log length taken now is the offset from which LogSince later reads only the
                // lines written by these notices.
                long logStart = LogLength();
                // Temperature control is switched off first, so the later "1" shows that the
                // set-temperature notice turned it on. The change must come back with no items.
                Assert.Empty(SiiOf(driver).SdkInstrument.RequestPropertyChange("Neo.ColumnCompartmentModule.TemperatureControl", "Off", PropertyValueParseOption.NoParse, true).Items);

                // Three notices go out in a row and are covered by one sync, since the agent
                // handles them in order before the sync is answered.
                peer.Send(new GHCurrentCardSetTemperature { TemperatureInC = 45 }, ExchangeType.Notify);
                peer.Send(new GHCardPositionOptimized { Location = GHCardLocation.Right, IsCardPositionOptimized = true }, ExchangeType.Notify);
                peer.Send(new GHCardMethodsDownloaded(), ExchangeType.Notify);
                peer.Sync();

                Assert.Equal("45", Value(driver, "Neo.ColumnCompartmentModule.TemperatureNominal"));
                Assert.Equal("1", Value(driver, "Neo.ColumnCompartmentModule.TemperatureControl"));
                Assert.Equal("1", Value(driver, "Neo.SystemControllerModule.CardPositionOptimized"));
                Assert.Contains("Card methods downloaded.", LogSince(logStart));
            }
        }

        [Fact]
        public void CardFailure_AnswersTheLcState_AndWritesEachNewFailureToTheProtocolOnce()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                List<string> protocol = Protocol(driver);
                // The same failure object is sent twice, so both notices carry the same location,
                // error id and text.
                var failure = new GHCardFailure { Location = GHCardLocation.Left, ErrorID = "E12", Error = "Leak" };
                peer.Send(failure, ExchangeType.Notify);

                // Each failure is answered with the LC state at that moment. With no run going,
                // the state is Idle.
                var state = peer.Wait<GHLCStateAtCardFailure>(item => item.ErrorID == "E12");
                Assert.Equal(GHCardLocation.Left, state.Location);
                Assert.Equal(GHLCState.Idle, state.LCState);
                Assert.Equal("Leak", state.Error);
                // The audit text follows the same layout as the eject entry: resource, location,
                // two spaces, id, "- " and text.
                string text = Resources.NanoCartFail + ": Left  E12- Leak";
                WaitUntil(() => Contains(protocol, text));

                // The same failure again is answered again but not written again.
                peer.Send(failure, ExchangeType.Notify);
                // After the sync, both answers to the two notices are in the record.
                peer.Sync();
                Assert.Equal(2, peer.All<GHLCStateAtCardFailure>().Count);
                // No event shows that a second audit entry will never come, so the test waits 200
                // ms and then counts under the list's lock.
                Thread.Sleep(200);
                lock (protocol)
                {
                    Assert.Single(protocol, item => item == text);
                }
            }
        }

        [Fact]
        public void ActivateCard_AnswersTheActiveCardWithTheFlowOfTheLastReadback()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // This card state sets no temperature. It only makes Right active so that card
                // readbacks begin.
                peer.Send(new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true }, ExchangeType.Notify);
                // Waiting for a card readback ensures the agent already holds the flow it will
                // report in the activation answer.
                peer.Wait<GHLCReadbacksToCard>(item => true);

                var request = new GHActivateCardRequest { RequestID = Guid.NewGuid() };
                peer.Send(request);

                var response = peer.Wait<GHActivateCardResponse>(item => item.RequestID == request.RequestID);
                Assert.Equal(GHCardLocation.Right, response.Location);
                // The reported flow is the 0.3 µl/min from the last readback.
                Assert.Equal(0.3, response.FlowRateInMicroLPM, 9);
                // The error is an empty string, not null.
                Assert.Equal(string.Empty, response.Error);
            }
        }

        [Fact]
        public void ReadyForCardEject_StopsTheFlowAndAnswersOnceThePressureIsLow_CancelDropsAPendingRequest()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                List<string> protocol = Protocol(driver);

                // No card is active yet, so no pressure is read back and the request waits; the cancel drops it.
                var dropped = new GHLCReadyForCardEjectRequest { Location = GHCardLocation.Right, MaxPressureToEjectInBar = 50, RequestID = Guid.NewGuid() };
                // This request names a location but waits indefinitely, because there is no
                // pressure readback to check against the 50 bar limit.
                peer.Send(dropped);
                // The cancel names the same location as the pending eject request.
                var cancel = new GHLCCardEjectCancelRequest { Location = GHCardLocation.Right, RequestID = Guid.NewGuid() };
                peer.Send(cancel);
                Assert.Equal(GHCardLocation.Right, peer.Wait<GHLCCardEjectCancelResponse>(item => item.RequestID == cancel.RequestID).Location);
                // The flow reads 0 even after the cancel, so receiving the eject request is what
                // stopped the flow.
                Assert.Equal("0", Value(driver, "Neo.PumpModule.Pump.Flow"));
                // Unlike the other card entries, this text has no separator between the resource
                // and the location.
                WaitUntil(() => Contains(protocol, Resources.NanoCartEjectRequestCancelled + "Right"));

                // Activating Right starts card readbacks, which give the second eject request a
                // pressure to compare.
                peer.Send(new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true }, ExchangeType.Notify);
                peer.Wait<GHLCReadbacksToCard>(item => true);
                var request = new GHLCReadyForCardEjectRequest { Location = GHCardLocation.Right, MaxPressureToEjectInBar = 50, RequestID = Guid.NewGuid() };
                peer.Send(request);

                var response = peer.Wait<GHLCReadyForCardEjectResponse>(item => item.RequestID == request.RequestID);
                Assert.True(response.IsOkToEjectCard);
                Assert.Equal(GHCardLocation.Right, response.Location);
                // The answer follows a card readback whose pressure is within the limit.
                Assert.True(peer.IndexOf<GHLCReadbacksToCard>(item => item.Readbacks[GHCardLocation.Right].TotalPressureInBar <= 50)
                    < peer.IndexOf<GHLCReadyForCardEjectResponse>(item => item.RequestID == request.RequestID));
                // The ready entry is built from the format resource with the location and the
                // limit passed as the double 50.
                WaitUntil(() => Contains(protocol, string.Format(Resources.NanoCartReadyEjectFormat, GHCardLocation.Right, 50d)));
                // The cancelled request never gets an answer, not even after later readbacks show
                // a low pressure.
                Assert.False(peer.Has<GHLCReadyForCardEjectResponse>(item => item.RequestID == dropped.RequestID));
            }
        }

        [Fact]
        public void Stabilization_RunsTheCommand_AnswersAtOnce_ThenReportsStabilizingAndStabilized()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // Stabilization is only started once the instrument reports ReadyToDownload;
                // PollUntil blocks until then.
                Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                var request = new GHLCStabilizeRequest { Location = GHCardLocation.Right, FlowRateInMicroLPM = 0.4, PercentB = 20, RequestID = Guid.NewGuid() };
                peer.Send(request);

                // The first answer comes at once with IsStabilized false and echoes the requested
                // flow and %B.
                var response = peer.Wait<GHLCStabilizedResponse>(item => item.RequestID == request.RequestID);
                Assert.Equal(GHCardLocation.Right, response.Location);
                Assert.Equal(0.4, response.FlowRateInMicroLPM);
                Assert.Equal(20, response.PercentB);
                Assert.False(response.IsStabilized);
                Assert.Equal(string.Empty, response.Error);
                // Starting stabilization also switches the active cart to the requested location.
                Assert.Equal("Right", Value(driver, CartPath));

                // The Stabilizing state is tagged with the stabilize request's RequestID, not a
                // new one.
                peer.Wait<GHLCOptimizationState>(item => item.RequestID == request.RequestID && item.State == OptimizationState.Stabilizing);
                // A second request while the first is polled is refused.
                var busy = new GHLCStabilizeRequest { Location = GHCardLocation.Right, FlowRateInMicroLPM = 0.2, PercentB = 10, RequestID = Guid.NewGuid() };
                peer.Send(busy);
                // The refusal puts the resource text in ErrorID rather than in Error.
                Assert.Equal(Resources.LCStabilizeRequestError, peer.Wait<GHLCStabilizedResponse>(item => item.RequestID == busy.RequestID).ErrorID);

                // The longer 8000 ms limit covers the stabilization run. The final state carries
                // the id of the request that started it.
                var done = peer.Wait<GHLCOptimizationState>(item => item.State == OptimizationState.Stabilized, 8000);
                Assert.Equal(request.RequestID, done.RequestID);
                Assert.Equal(GHCardLocation.Right, done.Location);
            }
        }

        [Fact]
        public void OptimizationState_AnswersTheInstrumentsState_AndCancelReportsCancellingCancelledAndACancelledResponse()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                var idle = new GHOptimizationStateRequest { Location = GHCardLocation.Left, RequestID = Guid.NewGuid() };
                peer.Send(idle);
                // Before any stabilization, the optimization state is Idle.
                Assert.Equal(OptimizationState.Idle, peer.Wait<GHLCOptimizationState>(item => item.RequestID == idle.RequestID).State);

                Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                var stabilize = new GHLCStabilizeRequest { Location = GHCardLocation.Left, FlowRateInMicroLPM = 0.4, PercentB = 20, RequestID = Guid.NewGuid() };
                peer.Send(stabilize);
                var running = new GHOptimizationStateRequest { Location = GHCardLocation.Left, RequestID = Guid.NewGuid() };
                peer.Send(running);
                // Asked right after the stabilize request, the state is already Stabilizing.
                Assert.Equal(OptimizationState.Stabilizing, peer.Wait<GHLCOptimizationState>(item => item.RequestID == running.RequestID).State);

                var cancel = new GHOptimizePositionCancelRequest { Location = GHCardLocation.Left, RequestID = Guid.NewGuid() };
                peer.Send(cancel);
                // The cancel is answered with a stabilized response under the cancel's own
                // RequestID, flagged as cancelled.
                var cancelled = peer.Wait<GHLCStabilizedResponse>(item => item.RequestID == cancel.RequestID);
                Assert.True(cancelled.IsCancelled);
                Assert.Equal(GHCardLocation.Left, cancelled.Location);
                // Both states carry the stabilize request's id. The comparison of indexes in the
                // ordered record proves that Cancelling came before Cancelled.
                Assert.True(peer.IndexOf<GHLCOptimizationState>(item => item.RequestID == stabilize.RequestID && item.State == OptimizationState.Cancelling)
                    < peer.IndexOf<GHLCOptimizationState>(item => item.RequestID == stabilize.RequestID && item.State == OptimizationState.Cancelled));
            }
        }

        [Fact]
        public void EquilibrationValidateMethod_AcceptsAGoodMethod_AndRefusesOneOutOfRange()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // Called with only a name, Driver.WriteMethod writes its default method, which
                // must validate as a good equilibration method.
                var good = new GHValidateMethodforEquilibrateRequest { Location = GHCardLocation.Left, MethodPath = Driver.WriteMethod("equilibrationgood"), RequestID = Guid.NewGuid() };
                peer.Send(good);
                var valid = peer.Wait<GHValidateMethodforEquilibrateResponse>(item => item.RequestID == good.RequestID);
                Assert.True(valid.IsValid);
                Assert.Equal(GHModuleType.LC, valid.ModuleType);
                Assert.Equal(GHCardLocation.Left, valid.Location);
                Assert.Equal(string.Empty, valid.ErrorID);

                // A flow of 500 lies outside the pump flow's 0 to 100 range, so validation must
                // fail.
                var bad = new GHValidateMethodforEquilibrateRequest { Location = GHCardLocation.Right, MethodPath = Driver.WriteMethod("equilibrationbad", EquilibrationXml("500", "0")), RequestID = Guid.NewGuid() };
                peer.Send(bad);
                var invalid = peer.Wait<GHValidateMethodforEquilibrateResponse>(item => item.RequestID == bad.RequestID);
                Assert.False(invalid.IsValid);
                // ErrorID holds the fixed resource. Error starts with the failure header and then
                // includes the range message.
                Assert.Equal(Resources.EquilibrationValidateMethodError, invalid.ErrorID);
                Assert.StartsWith(Resources.MethodValidationFailHeader, invalid.Error);
                Assert.Contains("out of range", invalid.Error);
            }
        }

        [Fact]
        public void EquilibrationStart_IsRefusedUntilReadyToDownload_ThenRunsSmartStartupAndReportsDone()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // The last %B step is at minute 0, so the whole method applies at once and can
                // finish.
                string method = Driver.WriteMethod("equilibrationdone", EquilibrationXml("0.4", "0"));
                var early = new GHLCEquilibrateRequest { Location = GHCardLocation.Left, MethodPath = method, RequestID = Guid.NewGuid() };
                // This goes out before ReadyToDownload, so the agent must refuse it with the
                // rejection text.
                peer.Send(early);
                var refused = peer.Wait<GHLCEquilibrateResponse>(item => item.RequestID == early.RequestID);
                Assert.False(refused.IsDone);
                Assert.Equal(Resources.EquilibrationRequestRejected, refused.Error);

                Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                var request = new GHLCEquilibrateRequest { Location = GHCardLocation.Right, MethodPath = method, RequestID = Guid.NewGuid() };
                peer.Send(request);

                // The 8000 ms limit covers the smart startup run up to its done response.
                var done = peer.Wait<GHLCEquilibrateResponse>(item => item.RequestID == request.RequestID, 8000);
                Assert.True(done.IsDone);
                Assert.Equal(GHCardLocation.Right, done.Location);
                // The method's flow of 0.4 is set on the pump once the startup runs.
                Assert.Equal("0.4", Value(driver, "Neo.PumpModule.Pump.Flow"));
            }
        }

        [Fact]
        public void EquilibrationSecondStart_ReReportsThePendingOne_AndStopEndsTheSmartStartup()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // The last %B step at minute 3 keeps the startup running long enough for the
                // second request and the stop to arrive.
                string method = Driver.WriteMethod("equilibrationstop", EquilibrationXml("0.4", "3"));
                Driver.PollUntil(driver, VirInstStatus.ReadyToDownload);
                var first = new GHLCEquilibrateRequest { Location = GHCardLocation.Left, MethodPath = method, RequestID = Guid.NewGuid() };
                peer.Send(first);
                var second = new GHLCEquilibrateRequest { Location = GHCardLocation.Right, MethodPath = method, RequestID = Guid.NewGuid() };
                // A second start for the other card arrives while the first is still running.
                peer.Send(second);

                // The answer carries the first request's id and its Left location, marked not
                // done. This is the re-report of the startup that is still pending.
                var pending = peer.Wait<GHLCEquilibrateResponse>(item => item.RequestID == first.RequestID);
                Assert.False(pending.IsDone);
                Assert.Equal(GHCardLocation.Left, pending.Location);

                var stop = new GHLCStopEquilibrateRequest { Location = GHCardLocation.Left, RequestID = Guid.NewGuid() };
                peer.Send(stop);
                // A stop during the run succeeds with an empty ErrorID.
                var stopped = peer.Wait<GHLCStopEquilibrateResponse>(item => item.RequestID == stop.RequestID);
                Assert.True(stopped.IsStopped);
                Assert.Equal(string.Empty, stopped.ErrorID);

                var again = new GHLCStopEquilibrateRequest { Location = GHCardLocation.Left, RequestID = Guid.NewGuid() };
                peer.Send(again);
                // A second stop finds nothing running and is refused with both resource texts.
                var notRunning = peer.Wait<GHLCStopEquilibrateResponse>(item => item.RequestID == again.RequestID);
                Assert.False(notRunning.IsStopped);
                Assert.Equal(Resources.EquilibrateStopError, notRunning.ErrorID);
                Assert.Equal(Resources.SmartStartupNotRunning, notRunning.Error);
                // The second start request never gets an answer under its own id.
                Assert.False(peer.Has<GHLCEquilibrateResponse>(item => item.RequestID == second.RequestID));
            }
        }

        [Fact]
        public void NominalFlowGradient_GivesThePreparedMethodsPoints_InterpolatedOnItsCurve()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // Prepares a run with the gradient method, whose Run stage goes from 5 to 45 %B on
                // curve 2 over the first minute.
                Prepare(driver, "gradient", GradientXml);
                var request = new GHLCNominalFlowGradientRequest { RequestID = Guid.NewGuid() };
                peer.Send(request);

                IList<FlowGradient> points = peer.Wait<GHLCNominalFlowGradientResponse>(item => item.RequestID == request.RequestID).Points;
                // The initial condition from the equilibration stage, the run's first point, then the
                // segment to 1 min on curve 2 in one-second steps (its end point is not added).
                Assert.InRange(points.Count, 61, 62);
                // The first two points are the equilibration's initial condition and the run's
                // first point: time 0, %B 5 and curve 5.
                Assert.All(points.Take(2), item => Assert.Equal(new[] { 0d, 5, 5 }, new[] { item.Time, item.PercentB, item.Curve }));
                // Point i lies at (i - 1) / 60 min. For example, i = 2 is at 1 s and i = 31 is at
                // 30 s, or 0.5 min.
                for (int i = 2; i < points.Count; i++)
                {
                    Assert.Equal((i - 1) / 60.0, points[i].Time, 9);
                    Assert.Equal(2, points[i].Curve);
                    // Each point must equal the interpolation on curve 2 of the segment from 0 to
                    // 1 min, going from 5 to 45.
                    Assert.Equal(MivotorCurveInterpolation.Interpolate(2, 0, 1, points[i].Time, 5, 45).Value, points[i].PercentB, 9);
                }
                Assert.True(points.Last().Time < 1);
                // At 0.5 min a linear ramp would give 5 + 40 × 0.5 = 25. Curve 2 bends early, so
                // the value lies above that.
                Assert.True(points[31].PercentB > 25);
            }
        }

        [Fact]
        public void LcRequests_MethodValidationLocation_ModeChangeEvent_AndCurrentCard_AreSent_AndTheirAnswersLogged()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // Writes the default method and a one-row sequence that runs it.
                string method = Driver.WriteMethod("lcrequests");
                string sequence = Driver.WriteSequence("lcrequests", method);
                // The log offset is taken before validation, so the logged answers are read from
                // here on.
                long logStart = LogLength();

                // An empty result means row 0 validated. Validate first waits until the
                // acquisition monitor is connected.
                Assert.Equal(string.Empty, Validate(driver, method, sequence));
                // Validation makes the agent ask the card side which card location applies to this
                // method.
                ReceivedMessageArgs location = peer.WaitArgs<GHCardLocationForMethodValidationRequest>(args => true);
                var locationRequest = FromXml<GHCardLocationForMethodValidationRequest>(location);
                Assert.Equal(ExchangeType.Request, location.VIExtensionMessage.ExchangeType);
                Assert.Equal(method, locationRequest.MethFilename);
                Assert.Equal(sequence, locationRequest.SequenceFilename);
                // The sequence row id is 0, the row that was validated.
                Assert.Equal(0, locationRequest.SequenceRowID);
                // The answer reports tandem on the Right card, and the agent logs it.
                peer.Respond(location, new GHCardLocationForMethodValidationResponse { RequestID = locationRequest.RequestID, IsTandem = true, Location = GHCardLocation.Right, ErrorID = string.Empty, Error = string.Empty });

                // Making Right active determines where the mode-change event is sent.
                peer.Send(new GHCardState { Location = GHCardLocation.Right, IsCardInserted = true, IsCardActive = true }, ExchangeType.Notify);
                peer.Sync();
                // Changing to Standby sends a card event named after the new mode.
                Assert.True(driver.ChangeOperatingMode(OperatingMode.Standby));
                var modeEvent = peer.Wait<GHLCEventsToCard>(item => true);
                Assert.Equal(GHCardLocation.Right, modeEvent.Location);
                Assert.Equal("VI mode change: Standby", modeEvent.EventName);

                // Preparing a run makes the agent ask for the current card.
                Prepare(driver, "lcrequests", Driver.RunMethodXml);
                ReceivedMessageArgs current = peer.WaitArgs<GHCurrentCardRequest>(args => true);
                // RequestID is a nullable Guid, and it is kept to find the logged answer.
                Guid? currentId = FromXml<GHCurrentCardRequest>(current).RequestID;
                peer.Respond(current, new GHCurrentCardResponse { RequestID = currentId, Location = GHCardLocation.Left, NextSampleCardLocation = GHCardLocation.Right, ErrorID = string.Empty, Error = string.Empty });
                peer.Sync();

                // Each answer is logged with one field per tab-indented line, and the assertions
                // below look for those lines.
                string log = LogSince(logStart);
                Assert.Contains("\trequest ID: " + locationRequest.RequestID, log);
                Assert.Contains("\tis tandem: True", log);
                Assert.Contains("\trequest ID: " + currentId, log);
                Assert.Contains("\tnext sample card location: Right", log);
            }
        }

        [Fact]
        public void RequestIds_OnlyAnswersToTheLatestLcRequestAreLogged()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                string method = Driver.WriteMethod("requestids");
                string sequence = Driver.WriteSequence("requestids", method);
                long logStart = LogLength();

                // Validating twice makes the agent send two location requests, each with a new id.
                Assert.Equal(string.Empty, Validate(driver, method, sequence));
                Assert.Equal(string.Empty, driver.ValidateMethod(method, sequence, 0));
                List<ReceivedMessageArgs> requests = null;
                // The lambda stores the snapshot in requests, so the list is kept once it holds
                // both requests.
                WaitUntil(() => (requests = peer.AllArgs<GHCardLocationForMethodValidationRequest>()).Count == 2);
                Guid? older = FromXml<GHCardLocationForMethodValidationRequest>(requests[0]).RequestID;
                Guid? latest = FromXml<GHCardLocationForMethodValidationRequest>(requests[1]).RequestID;
                Assert.NotEqual(older, latest);

                // Three answers arrive: one to the older id, one with a null id, and one to the
                // latest id. Only the last should be logged.
                peer.Respond(requests[0], new GHCardLocationForMethodValidationResponse { RequestID = older, Location = GHCardLocation.Left });
                peer.Respond(requests[1], new GHCardLocationForMethodValidationResponse { RequestID = null, Location = GHCardLocation.Left });
                peer.Respond(requests[1], new GHCardLocationForMethodValidationResponse { RequestID = latest, Location = GHCardLocation.Right });
                peer.Sync();

                string log = LogSince(logStart);
                Assert.DoesNotContain("\trequest ID: " + older, log);
                Assert.Contains("\trequest ID: " + latest, log);
                // Exactly one location line shows that the older answer and the null-id answer,
                // both Left, were dropped.
                Assert.Single(log.Split('\n'), line => line.Contains("\tlocation: "));
                Assert.Contains("\tlocation: Right", log);
            }
        }

        [Fact]
        public void CardLocation_OnlyLeftAndRightExactlyNameACard()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // An empty text, the wrong case, an unknown name and an exact "Left" are tried in
                // turn.
                foreach (string name in new[] { string.Empty, "right", "Middle", "Left" })
                {
                    // Each value is written to the cart property, then an activation request is
                    // sent, and the sync lets it be handled before the next write.
                    Assert.Empty(SiiOf(driver).SdkInstrument.RequestPropertyChange(CartPath, name, PropertyValueParseOption.NoParse, true).Items);
                    peer.Send(new GHActivateCardRequest { RequestID = Guid.NewGuid() });
                    peer.Sync();
                }

                // Only the exact "Left" produces an answer. The other texts name no card, so their
                // requests get no response.
                GHActivateCardResponse response = Assert.Single(peer.All<GHActivateCardResponse>());
                Assert.Equal(GHCardLocation.Left, response.Location);
            }
        }

        [Fact]
        public void ColumnLimits_AboveOrBelowTheSymbolRangeBecomeItsMaximum_AndACardNotInsertedZeroesTheColumn()
        {
            using (var peer = new Peer())
            using (var driver = Driver.Start())
            {
                // The diameter is preset to 50 so that the zeroing below can be seen.
                Assert.Empty(SiiOf(driver).SdkInstrument.RequestPropertyChange("Neo.SystemControllerModule.LeftColumnDiameter", "50", PropertyValueParseOption.NoParse, true).Items);
                var info = new GHCardInfoResponse
                {
                    CardInfo = new Dictionary<GHCardLocation, GHCardInserted>
                    {
                        {
                            GHCardLocation.Left, new GHCardInserted
                            {
                                Location = GHCardLocation.Left,
                                CardInfo = Card(GHCardLocation.Left, flow: 10, pressure: 2000, down: -5, up: 5000, temperature: 55.5),
                                CardState = new GHCardState { Location = GHCardLocation.Left, IsCardInserted = false }
                            }
                        }
                    }
                };
                // Card info sent as a notify, without a RequestID, is applied just like an answer.
                peer.Send(info, ExchangeType.Notify);
                peer.Sync();

                // Out-of-range limits are clamped: a flow of 10 becomes 5 and a pressure of 2000
                // becomes 1500.
                Assert.Equal("5", Value(driver, "Neo.SystemControllerModule.LeftColumnFlowLimit"));
                Assert.Equal("1500", Value(driver, "Neo.SystemControllerModule.LeftColumnPressureLimit"));
                // A rate of -5, below the range, becomes the maximum 3000, not the minimum. A rate
                // of 5000, above it, also becomes 3000.
                Assert.Equal("3000", Value(driver, "Neo.SystemControllerModule.LeftColumnPressureChangeLimitDown"));
                Assert.Equal("3000", Value(driver, "Neo.SystemControllerModule.LeftColumnPressureChangeLimitUp"));
                // 55.5 lies within range and is kept unchanged.
                Assert.Equal("55.5", Value(driver, "Neo.SystemControllerModule.LeftColumnTemperatureLimit"));
                // Because the card is not inserted, the diameter and length are zeroed instead of
                // taking the card's 75 and 25.
                Assert.Equal("0", Value(driver, "Neo.SystemControllerModule.LeftColumnDiameter"));
                Assert.Equal("0", Value(driver, "Neo.SystemControllerModule.LeftColumnLength"));
            }
        }

        [Fact]
        public void CurveInterpolation_IsLinearOnCurve5_BendsEarlyBelowAndLateAbove_AndChecksItsInput()
        {
            // Curve 5 is linear. Time 5 is the midpoint of 0 to 10, so the value is 20 + (60 − 20)
            // × 0.5 = 40.
            Assert.Equal(40, MivotorCurveInterpolation.Interpolate(5, 0, 10, 5, 20, 60).Value, 9);
            // A segment from 3 to 3 has no length, so it gives the start value 20 even for time 7.
            Assert.Equal(20, MivotorCurveInterpolation.Interpolate(5, 3, 3, 7, 20, 60).Value);

            // Curve 2 is taken at 30% of the segment. A linear ramp there would give 20 + 40 × 0.3
            // = 32.
            double early = MivotorCurveInterpolation.Interpolate(2, 0, 10, 3, 20, 60).Value;
            double late = MivotorCurveInterpolation.Interpolate(8, 0, 10, 7, 20, 60).Value;
            Assert.True(early > 20 + 40 * 0.3);
            // Curve 8 at 70% mirrors curve 2 at 30%: early − 20 equals 60 − late, so the two add
            // up to 80.
            Assert.Equal(80, early + late, 9);
            // Every curve, including fractional ones, must still hit the start value at time 0 and
            // the end value at time 10.
            foreach (double curve in new[] { 1d, 4.9, 6, 9 })
            {
                Assert.Equal(20, MivotorCurveInterpolation.Interpolate(curve, 0, 10, 0, 20, 60).Value, 6);
                Assert.Equal(60, MivotorCurveInterpolation.Interpolate(curve, 0, 10, 10, 20, 60).Value, 6);
            }

            // Curve 0 has no constant in the table, so it gives no value rather than an overshoot.
            Assert.Null(MivotorCurveInterpolation.Interpolate(0, 0, 10, 5, 20, 60));

            // An end time before the start time throws, and so does a NaN start value.
            Assert.Throws<ArgumentException>(() => MivotorCurveInterpolation.Interpolate(5, 10, 0, 5, 20, 60));
            Assert.Throws<ArgumentException>(() => MivotorCurveInterpolation.Interpolate(5, 0, 10, 5, double.NaN, 60));
        }

        [Fact]
        public void ExecuteCommandRequest_KeepsItsParametersThroughTheBusSerializer()
        {
            // Parameters is a dictionary of polymorphic property values, which is the case the
            // round trip must keep.
            var request = new ExecuteCommandRequest { CommandId = "PumpModule.Purge" };
            request.Parameters.Add("Duration", new PropertyValue<double> { Value = 2.5 });

            // This is the same serializer pair that Peer uses to build and read bus message
            // bodies.
            var received = VIExtDataContractSerializer.FromXml<ExecuteCommandRequest>(VIExtDataContractSerializer.ToXml(request));

            // The value must come back as a PropertyValue of double; the cast fails otherwise.
            Assert.Equal(2.5, ((PropertyValue<double>)received.Parameters["Duration"]).Value);
        }

        /// <summary>
        /// Equilibration sets flow 0.3 and %B 5. Run holds %B 5 at 0 min and switches to curve 2
        /// with %B 45 at 1 min. StopRun at 2 min has no steps.
        /// </summary>
        private const string GradientXml =
            "<Method>" +
            "<STAGE><NAME>Equilibration</NAME><TIMESTEP><TIME>0</TIME>" +
            "<STEP><PATH>Neo.PumpModule.Pump.Flow</PATH><VALUE>0.3</VALUE></STEP>" +
            "<STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>5</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>Inject</NAME><TIMESTEP><TIME>0</TIME>" +
            "<STEP><PATH>Neo.SamplerModule.Volume</PATH><VALUE>1</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>StartRun</NAME><TIMESTEP><TIME>0</TIME>" +
            "<STEP><PATH>UV.UV_VIS_1.Wavelength</PATH><VALUE>254</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>Run</NAME>" +
            "<TIMESTEP><TIME>0</TIME><STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>5</VALUE></STEP></TIMESTEP>" +
            "<TIMESTEP><TIME>1</TIME><STEP><PATH>Neo.PumpModule.Pump.Curve</PATH><VALUE>2</VALUE></STEP>" +
            "<STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>45</VALUE></STEP></TIMESTEP></STAGE>" +
            "<STAGE><NAME>StopRun</NAME><TIME>2</TIME></STAGE>" +
            "</Method>";

        /// <summary>An equilibration method setting the flow at 0 min, with a last %B step at the given minute.</summary>
        private static string EquilibrationXml(string flow, string lastMinute)
        {
            // Only the flow and the minute of the last step vary. The %B value of 10 is fixed.
            return "<Method><STAGE><NAME>Equilibration</NAME>" +
                "<TIMESTEP><TIME>0</TIME><STEP><PATH>Neo.PumpModule.Pump.Flow</PATH><VALUE>" + flow + "</VALUE></STEP></TIMESTEP>" +
                "<TIMESTEP><TIME>" + lastMinute + "</TIME><STEP><PATH>Neo.PumpModule.Pump.%B.Value</PATH><VALUE>10</VALUE></STEP></TIMESTEP>" +
                "</STAGE></Method>";
        }

        /// <summary>
        /// The defaults are the values the CardInfoAndState test expects. Named arguments let other
        /// tests override single limits.
        /// </summary>
        private static GHCardInfo Card(GHCardLocation location, double flow = 2, double pressure = 1200, double down = 100, double up = 200,
            double temperature = 60, double diameter = 75, double length = 25)
        {
            return new GHCardInfo
            {
                Location = location,
                MaxFlowRateAllowedInMicroLPM = flow,
                MaxPressureAllowedInBar = pressure,
                RateOfPressureDecreaseInBarPerMin = down,
                RateOfPressureIncreaseInBarPerMin = up,
                MaxTemperatureAllowedInC = temperature,
                ColumnInternalDiameterInMicroM = diameter,
                ColumnLengthInCM = length
            };
        }

        /// <summary>Prepares row 0 of a one-row sequence running the given method, as the host does.</summary>
        private static void Prepare(VirtualInstrument driver, string name, string xml)
        {
            // Writes the method and a one-row sequence to files. PrepareForRun must return true,
            // with the raw file named name + "0.raw" under the temp path.
            string method = Driver.WriteMethod(name, xml);
            string sequence = Driver.WriteSequence(name, method);
            Assert.True(driver.PrepareForRun(MethodFile.TempPath(name + "0.raw"), method, sequence, 0, StartMode.StartDevice, "R:A1", 1, RunFlags.None));
        }

        /// <summary>Validates row 0 once the acquisition monitor has connected (ValidateMethod refuses before).</summary>
        private static string Validate(VirtualInstrument driver, string method, string sequence)
        {
            string result = null;
            // ValidateMethod is retried until it stops answering with the monitor-not-connected
            // text. The first other answer is returned, and WaitUntil fails after 5 s.
            WaitUntil(() => (result = driver.ValidateMethod(method, sequence, 0)) != Resources.AcquistionServiceMontorNotConnected);
            return result;
        }

        /// <summary>The instrument system the driver controls (no entry point exposes it).</summary>
        private static ISiiInstrument SiiOf(VirtualInstrument driver)
        {
            // Reads the private Lazy field by reflection. Its Value creates the instrument system
            // on first access if it does not exist yet.
            var field = typeof(VirtualInstrument).GetField("m_SiiInstrument", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((Lazy<ISiiInstrument>)field.GetValue(driver)).Value;
        }

        private static string Value(VirtualInstrument driver, string path)
        {
            string value;
            // The path is the failure message, so a failed read names the property.
            Assert.True(SiiOf(driver).SdkInstrument.TryGetPropertyValue(path, PropertyValueFormatOption.NoFormat, out value), path);
            return value;
        }

        /// <summary>Collects the texts the instrument writes into its audit trail from now on.</summary>
        private static List<string> Protocol(VirtualInstrument driver)
        {
            var texts = new List<string>();
            // The handler is never removed and stays attached for the instrument's life. The list
            // is locked here and wherever it is read, since events may append while the test
            // reads.
            SiiOf(driver).AuditTrailMessagesReceived += messages =>
            {
                lock (texts)
                {
                    texts.AddRange(messages.Select(item => item.Message));
                }
            };
            return texts;
        }

        private static bool Contains(List<string> texts, string text)
        {
            lock (texts)
            {
                return texts.Contains(text);
            }
        }

        private static double Double(PropertyValuesResponse response, string id)
        {
            // A missing id gives NaN, which never equals a wanted value, so a Wait on it skips
            // responses that lack the id. The cast throws if the value is not a double.
            return response.Values.TryGetValue(id, out PropertyValue value) ? ((PropertyValue<double>)value).Value : double.NaN;
        }

        private static T FromXml<T>(ReceivedMessageArgs args)
        {
            // The body is read with the same serializer that Peer.Message writes with.
            return VIExtDataContractSerializer.FromXml<T>(args.VIExtensionMessage.MessageBody);
        }

        private static void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            // The condition is checked before any sleep, so one that already holds returns at
            // once. Otherwise it is retried every 20 ms until the limit fails the test.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "Condition not met in time.");
                Thread.Sleep(20);
            }
        }

        private static string LogFile()
        {
            // Takes the first appender of the named log4net repository and casts it to
            // FileAppender. The cast throws if that appender is of another kind.
            var appender = (log4net.Appender.FileAppender)log4net.LogManager.GetRepository("Brimerel.SiiXcalibur.InstrumentControl").GetAppenders()[0];
            return appender.File;
        }

        private static long LogLength()
        {
            // The length in bytes serves as the offset for a later LogSince.
            return new FileInfo(LogFile()).Length;
        }

        private static string LogSince(long offset)
        {
            // FileShare.ReadWrite lets the file open while the logger still holds it for writing.
            using (var stream = new FileStream(LogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                // Reads from the saved byte offset up to the file's current end.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static void AssertNeoModule(GHModules modules)
        {
            // Both the announcement and the answer must describe the Neo system as a nano-flow,
            // direct-injection LC module.
            var info = (GHLCModuleInfo)modules.ModuleInfo;
            Assert.True(info.IsGHModule);
            Assert.Equal(GHModuleType.LC, info.ModuleType);
            Assert.Equal(GHLCModel.GatesheadLC, info.LCModel);
            Assert.Equal(GHLCType.Other, info.LCType);
            Assert.Equal(GHLCFlowRegime.Nano, info.FlowRegime);
            Assert.Equal(GHLCInjectionWorkflow.DirectInjection, info.InjectionWorkflow);
            Assert.Equal(ModuleParameterText.VanquishNeo, info.FamilyName);
            Assert.Equal("NeoSystem", info.ModelName);
            Assert.Equal(new Version(1, 0, 0, 0), info.DriverVersion);
        }

        /// <summary>
        /// A column-card peer on the bus (the card device or its database agent): sends to the LC
        /// device and keeps, in order, everything it receives.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// The client joins the bus as an application peer, and everything it sends is
            /// addressed to the LC device.
            /// </summary>
            private readonly VIExtensionClient m_Client = new VIExtensionClient(PeerType.Applications);
            /// <summary>
            /// Holds every received envelope in arrival order. It is also the lock and the monitor
            /// that WaitArgs sleeps on.
            /// </summary>
            private readonly List<ReceivedMessageArgs> m_Received = new List<ReceivedMessageArgs>();

            public Peer()
            {
                // All three events go to one handler, so notifications, requests and responses end
                // up in the same ordered record.
                m_Client.MessageReceived += OnReceived;
                m_Client.RequestReceived += OnReceived;
                m_Client.ResponseReceived += OnReceived;
            }

            /// <summary>Sends a message; returns the bus's request ID (empty for a notification).</summary>
            public Guid Send<T>(T message, ExchangeType exchangeType = ExchangeType.Request)
            {
                // Every message goes to the LcDevice peer type only. Other application peers do
                // not receive it from here.
                return m_Client.Send(Message(message, exchangeType), new[] { PeerType.LcDevice });
            }

            public void Respond<T>(ReceivedMessageArgs request, T message)
            {
                // The answer is addressed to the request's originator under its bus request id, so
                // the agent can pair it.
                m_Client.Respond(request.Originator, request.RequestId, Message(message, ExchangeType.Response));
            }

            /// <summary>Waits until the agent has handled everything sent before.</summary>
            public void Sync()
            {
                // A status request is answered after everything sent before it, which is what
                // makes it a barrier.
                Guid busId = Send(new DeviceStatusRequest());
                Wait<DeviceStatusResponse>(item => item.RequestID == busId);
            }

            public T Wait<T>(Func<T, bool> match, int timeoutMilliseconds = 5000)
            {
                // The match deserializes each candidate envelope, and the found one is
                // deserialized again for the return value.
                return FromXml<T>(WaitArgs<T>(args => match(FromXml<T>(args)), timeoutMilliseconds));
            }

            /// <summary>Waits for a message of type T that matches; fails when none comes in time.</summary>
            public ReceivedMessageArgs WaitArgs<T>(Func<ReceivedMessageArgs, bool> match, int timeoutMilliseconds = 5000)
            {
                var watch = Stopwatch.StartNew();
                lock (m_Received)
                {
                    while (true)
                    {
                        // Each pass scans the whole record from the start, so messages that
                        // arrived before the call count too, and the earliest match wins. The type
                        // GUID is the same one Message stamps on sent messages.
                        ReceivedMessageArgs found = m_Received.FirstOrDefault(args => args.VIExtensionMessage.MessageType == typeof(T).GUID && match(args));
                        // Remaining time: with the 5000 ms default and 1200 ms spent, the next
                        // wait lasts 3800 ms.
                        long left = timeoutMilliseconds - watch.ElapsedMilliseconds;
                        if (found != null || left <= 0)
                        {
                            // When time runs out with no match, the assertion fails the test and
                            // the return is never reached.
                            Assert.True(found != null, typeof(T).Name + " not received in time.");
                            return found;
                        }
                        // Monitor.Wait releases the lock so OnReceived can append, and the loop
                        // scans again after each pulse or when the time is up.
                        Monitor.Wait(m_Received, (int)left);
                    }
                }
            }

            public bool Has<T>(Func<T, bool> match)
            {
                // A message counts as present when IndexOf finds it at any position.
                return IndexOf(match) >= 0;
            }

            public int IndexOf<T>(Func<T, bool> match)
            {
                lock (m_Received)
                {
                    // Returns the position in arrival order, or -1 when there is none. Tests
                    // compare these positions to check the order of messages.
                    return m_Received.FindIndex(args => args.VIExtensionMessage.MessageType == typeof(T).GUID && match(FromXml<T>(args)));
                }
            }

            public List<T> All<T>()
            {
                return AllArgs<T>().Select(FromXml<T>).ToList();
            }

            public List<ReceivedMessageArgs> AllArgs<T>()
            {
                lock (m_Received)
                {
                    // Returns a copy made under the lock, so the caller can enumerate it while new
                    // messages keep arriving.
                    return m_Received.Where(args => args.VIExtensionMessage.MessageType == typeof(T).GUID).ToList();
                }
            }

            public void Dispose()
            {
                m_Client.Close();
            }

            private static VIExtensionMessage Message<T>(T message, ExchangeType exchangeType)
            {
                // The envelope carries the current time, the sender type, the exchange type, the
                // type GUID and the XML body.
                return new VIExtensionMessage(DateTime.Now, PeerType.Applications, exchangeType, typeof(T).GUID, VIExtDataContractSerializer.ToXml(message));
            }

            private void OnReceived(object sender, ReceivedMessageArgs args)
            {
                lock (m_Received)
                {
                    m_Received.Add(args);
                    // PulseAll wakes every waiting WaitArgs, and each one rescans the record for
                    // its own match.
                    Monitor.PulseAll(m_Received);
                }
            }
        }
    }
}
