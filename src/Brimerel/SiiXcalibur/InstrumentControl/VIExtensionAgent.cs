/*
 * Relays messages between the LC instrument control and the column card modules through a
 * VIExtensionDevice. Each incoming message reaches ProcessMessage, which looks up its type GUID in
 * m_Providers and calls the matching handler. Most handlers deserialize the XML body, call an
 * optional delegate from VIExtensionDelegates (logging and returning when it is unassigned), and
 * reply through Send, which stamps the device ID and broadcasts to a fixed set of peer types. A
 * one-second timer, enabled only after InitSymbolDefinitions has run, reads symbol values and
 * pushes them out as property updates, database readbacks and card readbacks; it also drives
 * stabilization polling and the pending card eject check. Fields such as the pending equilibrate
 * and eject requests and the remembered request IDs carry state from one message to the next, and
 * Dispose closes the device and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Timers;

using log4net;

using Brimerel.Chromeleon.Sdk.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.SiiXcalbur.ViExtensionDevice;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.VIExtension;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    /// <summary>
    /// Exchanges VI extension messages between the LC system and the column card modules.
    /// </summary>
    internal class VIExtensionAgent : IDisposable
    {
        /// <summary>
        /// Exchange types passed to Send. Requests this agent starts go out as Request and replies
        /// or unsolicited notices as Notify; Response is used only by the device configuration
        /// reply, which goes through Respond instead of Send.
        /// </summary>
        private const ExchangeType RequestExchange = ExchangeType.Request;
        private const ExchangeType ResponseExchange = ExchangeType.Response;
        private const ExchangeType NotificationExchange = ExchangeType.Notify;

        /// <summary>
        /// Target units for readback conversion in SendLcToColumnCardValueUpdates. A flow or
        /// pressure whose source unit cannot be converted to these is left out of the card data and
        /// does not update the cached value.
        /// </summary>
        private const Unit FlowRateUnit = Unit.MicroLiterPerMin;
        private const Unit PressureUnit = Unit.Bar;

        /// <summary>
        /// Device ID written into every message that passes through Send.
        /// </summary>
        private static readonly Guid s_SiiXcaliburViDeviceId = new Guid("F1C1BA08-2D4C-4413-B9FB-3C174A9EBAF3");
        /// <summary>
        /// Generic symbol names compared with the second dot-separated part of a symbol ID, so an
        /// ID such as "Pump.pressure" matches s_Pressure.
        /// </summary>
        private static readonly string s_FlowValue = "flowNominal";
        private static readonly string s_Pressure = "pressure";
        private static readonly string s_PercentB = "percentB";
        /// <summary>
        /// Number of stabilization polls before a Timeout state is sent. Polls happen once per
        /// timer tick, so with the 1000 ms interval this is about 300 seconds.
        /// </summary>
        private static readonly int s_OptimizationTimeout = 300;
        /// <summary>
        /// Timer interval in milliseconds.
        /// </summary>
        private static readonly int s_TimerUpdateRate = 1000;
        /// <summary>
        /// Peer types that every message sent through Send is broadcast to.
        /// </summary>
        private static readonly List<PeerType> s_PeerTypes = new List<PeerType>
        {
            PeerType.All,
            PeerType.AllDevices,
            PeerType.Applications,
            PeerType.AcquisitionService
        };

        /// <summary>
        /// Set by Dispose(bool) so that later calls return at once.
        /// </summary>
        private bool m_Disposed;
        /// <summary>
        /// Counts timer ticks; only ticks that bring it to an even value run the slower card,
        /// database and periodic updates.
        /// </summary>
        private int m_TicCounter;
        /// <summary>
        /// Polls since the last accepted stabilize request. SendStablizeRequestToLc resets it to 0,
        /// and SendPolledOptimizationState sends Timeout when it reaches s_OptimizationTimeout.
        /// </summary>
        private int m_OptimizationStateTicCounter;
        /// <summary>
        /// Symbol definitions cached by InitSymbolDefinitions on first use. The same object is
        /// re-sent on later definition requests, with only its RequestID changed.
        /// </summary>
        private TNGVIExtDataContracts.GetSymbolsDefinitionResponse m_SymbolsDefinitionResponse;
        /// <summary>
        /// Set to null by Close, which makes later Close calls do nothing.
        /// </summary>
        private VIExtensionDevice m_ViExtensionDevice;
        private readonly VIExtensionDelegates m_ViExtensionDelegates;
        /// <summary>
        /// Flat list of all grouped and top-level symbols, handed to GetInstrumentSystemValues on
        /// each tick. It stays null until InitSymbolDefinitions runs, which is why both places that
        /// enable the timer call that method first.
        /// </summary>
        private IList<TNGVIExtDataContracts.Symbol> m_UpdateList;
        private readonly ILog m_Logger;
        /// <summary>
        /// Flags that choose what the timer sends. This class only ever adds bits with |=, so once
        /// a flag is set it stays set.
        /// </summary>
        private Updates m_UpdateOptions;
        /// <summary>
        /// Last flow converted to µL/min, or null until the first successful conversion.
        /// SendActivateCardResponse sends -1 while it is null.
        /// </summary>
        private double? m_FlowRateInMicroLpm;
        /// <summary>
        /// Last analytic pump pressure converted to bar. CheckForEjectPressure compares it with a
        /// pending request's limit.
        /// </summary>
        private double? m_AnalyticPumpPressureInBar;
        /// <summary>
        /// True while an accepted stabilize request is being polled. It is set only when
        /// ExecuteStabilization returns no error, and cleared by a cancel, by a Stabilized, Error
        /// or Timeout poll result, or by a stabilize response that carries errors.
        /// </summary>
        private bool m_DoStabilizationPolling;
        /// <summary>
        /// Makes sure that, for each stabilize request, the Stabilizing state is forwarded only
        /// once.
        /// </summary>
        private bool m_StabilizingOneShot;
        /// <summary>
        /// ID of the last location-for-method-validation request.
        /// ReceiveCardLocationFromMethodValidation logs only a response that carries this ID.
        /// </summary>
        private Guid? m_LocationForMethodValidationRequestId;
        /// <summary>
        /// ID of the last current-card request. ReceiveCurrentCardResponse logs only a response
        /// whose ID matches it.
        /// </summary>
        private Guid? m_CurrentCardRequestId;
        /// <summary>
        /// ID of the accepted stabilize request. It is copied into polled states and into the
        /// Cancelling and Cancelled states so they relate to that request.
        /// </summary>
        private Guid? m_StabilizeRequestReponseId;
        /// <summary>
        /// Eject request that is waiting for pressure to fall. While it is non-null, new eject
        /// requests are ignored. It is cleared when the OK response is sent or when the eject is
        /// cancelled.
        /// </summary>
        private TNGVIExtDataContracts.GHLCReadyForCardEjectRequest m_ReadyForCardEjectRequest;
        /// <summary>
        /// Equilibration in progress, or null when there is none. It is set only after SmartStartup
        /// succeeds and cleared by SendEquilibrateDone(true) or a stop request.
        /// </summary>
        private TNGVIExtDataContracts.GHLCEquilibrateRequest m_EquilibrateRequest;
        /// <summary>
        /// Fires on a thread-pool thread, which can run alongside message callbacks; of the shared
        /// fields, only the stabilization polling ones are locked, by m_PollingSyncObject.
        /// </summary>
        private readonly Timer m_ValueUpdate = new Timer();
        private readonly object m_PollingSyncObject = new object();
        /// <summary>
        /// Maps the GUID of a contract type to the handler for that message type. It is filled in
        /// the constructor; ProcessMessage ignores any message type that is not registered here.
        /// </summary>
        private readonly Dictionary<Guid, Action<ReceivedMessageArgs>> m_Providers = new Dictionary<Guid, Action<ReceivedMessageArgs>>();
        /// <summary>
        /// Converts the name returned by GetCardLocation into a card location. Keys use the default
        /// case-sensitive comparer, so any other name, "left" included, gives an invalid location.
        /// </summary>
        private readonly Dictionary<string, TNGVIExtDataContracts.GHCardLocation> m_CardLocationConversion = new Dictionary<string, TNGVIExtDataContracts.GHCardLocation>
        {
            { "Left", TNGVIExtDataContracts.GHCardLocation.Left },
            { "Right", TNGVIExtDataContracts.GHCardLocation.Right }
        };

        /// <summary>
        /// Throws on a null delegate set or logger, creates the device, registers one handler per
        /// incoming message type and prepares the timer. The timer does not run yet.
        /// </summary>
        public VIExtensionAgent(VIExtensionDelegates viExtensionDelegates, ILog logger)
        {
            if (viExtensionDelegates == null)
            {
                throw new ArgumentNullException("viExtensionDelegates");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            logger.Debug("VIExtensionAgent ctor");
            m_Logger = logger;
            m_ViExtensionDelegates = viExtensionDelegates;
            // The agent joins as an LcDevice peer, and every received message is passed to
            // ProcessMessage.
            m_ViExtensionDevice = new VIExtensionDevice(PeerType.LcDevice, logger, ProcessMessage);

            // Dictionary.Add throws on a duplicate key, so each contract type can be registered
            // only once.
            m_Providers.Add(typeof(TNGVIExtDataContracts.LCCurrentSampleOverlapRequest).GUID, SendSampleOverlap);
            m_Providers.Add(typeof(BrimerelFisher.Agent.VIExtDataContract.DeviceConfigRequest).GUID, SendDeviceConfiguration);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHInfoRequest).GUID, SendModuleInfo);
            m_Providers.Add(typeof(TNGVIExtDataContracts.DeviceStatusRequest).GUID, SendDeviceStatusRequestResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GetSymbolsDefinitionRequest).GUID, SendSymbolsDefinitionResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.SetPropertyValuesRequest).GUID, SetPropertyValues);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardInfoResponse).GUID, SendCardInfoToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardState).GUID, SendCardStateToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardInserted).GUID, SendCardInsertedToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardEjected).GUID, SendCardEjectedToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardFailure).GUID, SendCardFailureToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardMethodsDownloaded).GUID, SendCardMethodDownloadedToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHActivateCardRequest).GUID, SendActivateCardResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHLCReadyForCardEjectRequest).GUID, SendReadyForCardEjectResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCurrentCardSetTemperature).GUID, SendCurrentCardTemperatureToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHLCStabilizeRequest).GUID, SendStablizeRequestToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardPositionOptimized).GUID, SendCardPositionOptimizedToLc);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHOptimizationStateRequest).GUID, SendOptimizationState);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHOptimizePositionCancelRequest).GUID, SendOptimizationCancelResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHLCNominalFlowGradientRequest).GUID, SendGradientCompositionResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCardLocationForMethodValidationResponse).GUID, ReceiveCardLocationFromMethodValidation);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHCurrentCardResponse).GUID, ReceiveCurrentCardResponse);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHValidateMethodforEquilibrateRequest).GUID, ValidateMethodforEquilibrateRequest);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHLCEquilibrateRequest).GUID, EquilibrateRequest);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHLCStopEquilibrateRequest).GUID, StopEquilibrateRequest);
            m_Providers.Add(typeof(TNGVIExtDataContracts.GHLCCardEjectCancelRequest).GUID, EjectCancelRequest);

            // The timer repeats every interval but stays disabled until
            // SendSymbolsDefinitionResponse or SendModuleInfo sets Enabled.
            m_ValueUpdate.Interval = s_TimerUpdateRate;
            m_ValueUpdate.AutoReset = true;
            m_ValueUpdate.Elapsed += OnElapsed;
        }

        /// <summary>
        /// Splits at every dot, e.g. "Pump.flowNominal" gives ["Pump", "flowNominal"]. Callers take
        /// index 0 as the module name and index 1 as the generic symbol name.
        /// </summary>
        public static string[] GetModuleAndGenericSymbolNames(string key)
        {
            return key.Split('.');
        }

        /// <summary>
        /// Inverse of GetModuleAndGenericSymbolNames for a two-part ID: ("Pump", "pressure") gives
        /// "Pump.pressure".
        /// </summary>
        public static string CreateSymbolToken(string key, string value)
        {
            return key + "." + value;
        }

        /// <summary>
        /// Dispatches by message type GUID; messages with unregistered types are dropped without a
        /// log entry.
        /// </summary>
        private void ProcessMessage(ReceivedMessageArgs receivedMessageArgs)
        {
            VIExtensionMessage message = receivedMessageArgs.VIExtensionMessage;
            if (m_Providers.ContainsKey(message.MessageType))
            {
                m_Providers[message.MessageType](receivedMessageArgs);
            }
        }

        /// <summary>
        /// Stops equilibration through StopSmartStartup and reports IsStopped true when it returns
        /// a null or empty error. With no delegate, neither a response is sent nor the pending
        /// request cleared.
        /// </summary>
        private void StopEquilibrateRequest(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Info("Stop Equilibrate Request");
            TNGVIExtDataContracts.GHLCStopEquilibrateRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHLCStopEquilibrateRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_Logger.InfoFormat("\tlocation: {0}", request.Location);

            if (m_ViExtensionDelegates.StopSmartStartup == null)
            {
                m_Logger.Debug("ViExtension: No stop equilibration request delegate assigned.");
                return;
            }

            string error = m_ViExtensionDelegates.StopSmartStartup();
            TNGVIExtDataContracts.GHLCStopEquilibrateResponse response = new TNGVIExtDataContracts.GHLCStopEquilibrateResponse
            {
                Location = request.Location,
                IsStopped = string.IsNullOrEmpty(error),
                ErrorID = !string.IsNullOrEmpty(error) ? Properties.Resources.EquilibrateStopError : string.Empty,
                Error = error,
                RequestID = request.RequestID
            };
            // The stop response is sent first, and the pending request is then cleared whether or
            // not the stop succeeded, so a later SendEquilibrateDone sends nothing.
            Send(response, NotificationExchange);
            m_EquilibrateRequest = null;
        }

        /// <summary>
        /// Starts equilibration and keeps the request until completion is reported later through
        /// the public SendEquilibrateDone.
        /// </summary>
        private void EquilibrateRequest(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Info("Equilibrate Request");
            // While one equilibration is pending, a new request is not parsed. Instead a not-done
            // notice is re-sent for the pending request, carrying that request's ID, and the
            // pending request stays in place.
            if (m_EquilibrateRequest != null)
            {
                SendEquilibrateDone(false);
                return;
            }

            TNGVIExtDataContracts.GHLCEquilibrateRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHLCEquilibrateRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_Logger.InfoFormat("\tlocation: {0}  method {1}", request.Location, request.MethodPath);

            if (m_ViExtensionDelegates.SmartStartup == null)
            {
                m_Logger.Debug("ViExtension: No equilibration request delegate assigned.");
                return;
            }

            string error = m_ViExtensionDelegates.SmartStartup(request.MethodPath);
            // On a startup error, only an error response is sent and nothing is stored, so another
            // request can be made.
            if (!string.IsNullOrEmpty(error))
            {
                TNGVIExtDataContracts.GHLCEquilibrateResponse response = new TNGVIExtDataContracts.GHLCEquilibrateResponse
                {
                    Location = request.Location,
                    IsDone = false,
                    ErrorID = Properties.Resources.EquilibrateRequestError,
                    Error = error,
                    RequestID = request.RequestID
                };
                Send(response, NotificationExchange);
                return;
            }

            m_EquilibrateRequest = request;
        }

        /// <summary>
        /// Checks a method path through ValidateEquilibrationMethod; a null or empty error means
        /// valid. With no delegate, no response is sent.
        /// </summary>
        private void ValidateMethodforEquilibrateRequest(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Info("Validate Method for Equilibrate Request");
            if (m_ViExtensionDelegates.ValidateEquilibrationMethod == null)
            {
                m_Logger.Debug("ViExtension: No validiate equilibration method delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHValidateMethodforEquilibrateRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHValidateMethodforEquilibrateRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_Logger.InfoFormat("\tlocation: {0}  method {1}", request.Location, request.MethodPath);

            string error = m_ViExtensionDelegates.ValidateEquilibrationMethod(request.MethodPath);
            TNGVIExtDataContracts.GHValidateMethodforEquilibrateResponse response = new TNGVIExtDataContracts.GHValidateMethodforEquilibrateResponse
            {
                IsValid = string.IsNullOrEmpty(error),
                Location = request.Location,
                ModuleType = TNGVIExtDataContracts.GHModuleType.LC,
                ErrorID = string.IsNullOrEmpty(error) ? string.Empty : Properties.Resources.EquilibrationValidateMethodError,
                Error = error,
                RequestID = request.RequestID
            };
            Send(response, NotificationExchange);
        }

        /// <summary>
        /// Logs the current-card response only when its ID equals the one stored by
        /// SendCurrentCardRequest. A response without an ID, or with an older one, is ignored, and
        /// no state changes either way.
        /// </summary>
        private void ReceiveCurrentCardResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Info("Received Current Card Response");
            TNGVIExtDataContracts.GHCurrentCardResponse response = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCurrentCardResponse>(receivedMessageArgs.VIExtensionMessage.MessageBody);

            if (response.RequestID.HasValue && response.RequestID == m_CurrentCardRequestId)
            {
                m_Logger.Info("\trequest ID: " + response.RequestID.ToString());
                m_Logger.Info("\tis tandem: " + response.IsTandem.ToString());
                m_Logger.Info("\tlocation: " + response.Location.ToString());
                m_Logger.Info("\tnext sample card location: " + response.NextSampleCardLocation.ToString());
                m_Logger.Info("\tfail over mode enabled: " + response.IsFailOverModeEnabled.ToString());
                m_Logger.Info("\terror: " + response.Error);
                m_Logger.Info("\terror ID: " + response.ErrorID);
            }
        }

        /// <summary>
        /// Logs the validation location only when the response ID matches the one stored by
        /// SendLocationForMethodValidationRequest. No state changes.
        /// </summary>
        private void ReceiveCardLocationFromMethodValidation(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Info("card location from method validation");
            TNGVIExtDataContracts.GHCardLocationForMethodValidationResponse response = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardLocationForMethodValidationResponse>(receivedMessageArgs.VIExtensionMessage.MessageBody);

            if (response.RequestID.HasValue && response.RequestID == m_LocationForMethodValidationRequestId)
            {
                m_Logger.Info("\trequest ID: " + response.RequestID.ToString());
                m_Logger.Info("\tis tandem: " + response.IsTandem.ToString());
                m_Logger.Info("\tlocation: " + response.Location.ToString());
                m_Logger.Info("\tfail over mode enabled: " + response.IsFailOverModeEnabled.ToString());
                m_Logger.Info("\terror: " + response.Error);
                m_Logger.Info("\terror ID: " + response.ErrorID);
            }
        }

        /// <summary>
        /// Passes the card info from the response to the LC side through SetCardInfo.
        /// </summary>
        private void SendCardInfoToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCardInfo == null)
            {
                m_Logger.Debug("ViExtension: No set card info delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardInfoResponse response = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardInfoResponse>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCardInfo(response.CardInfo);
        }

        /// <summary>
        /// Answers a gradient request with the points returned by GetGradientPoints. The request is
        /// parsed before the delegate check, so its ID is logged even when no reply follows.
        /// </summary>
        private void SendGradientCompositionResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Debug("ViExtension: Gradient composition response");
            TNGVIExtDataContracts.GHLCNominalFlowGradientRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHLCNominalFlowGradientRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_Logger.DebugFormat("\trequest ID {0}", request.RequestID);

            if (m_ViExtensionDelegates.GetGradientPoints == null)
            {
                m_Logger.Debug("ViExtension: No gradient points delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHLCNominalFlowGradientResponse response = new TNGVIExtDataContracts.GHLCNominalFlowGradientResponse
            {
                Points = m_ViExtensionDelegates.GetGradientPoints(),
                RequestID = request.RequestID
            };
            Send(response, NotificationExchange);
        }

        /// <summary>
        /// Cancels optimization by sending Cancelling and then Cancelled states, followed by a
        /// cancelled stabilize response. The states carry the stabilize request ID, while the final
        /// response carries the cancel request's ID.
        /// </summary>
        private void SendOptimizationCancelResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            TNGVIExtDataContracts.GHOptimizePositionCancelRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHOptimizePositionCancelRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            // Polling stops first so the timer cannot send a Stabilized or Timeout state after the
            // cancel states; the lock waits for a poll in progress.
            lock (m_PollingSyncObject)
            {
                m_DoStabilizationPolling = false;
            }

            TNGVIExtDataContracts.GHLCOptimizationState state = new TNGVIExtDataContracts.GHLCOptimizationState
            {
                RequestID = m_StabilizeRequestReponseId,
                Location = request.Location,
                State = TNGVIExtDataContracts.OptimizationState.Cancelling
            };
            Send(state, NotificationExchange);

            // The same state object is reused; this works because Send serializes it to XML before
            // returning.
            state.State = TNGVIExtDataContracts.OptimizationState.Cancelled;
            Send(state, NotificationExchange);

            SendStablilizeResponse(request.RequestID, request.Location, null, true);
        }

        /// <summary>
        /// Answers an explicit state request with a state that is not marked cancelled, outside the
        /// polling sequence.
        /// </summary>
        private void SendOptimizationState(ReceivedMessageArgs receivedMessageArgs)
        {
            TNGVIExtDataContracts.GHOptimizationStateRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHOptimizationStateRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            SendOptimizationState(request.RequestID, request.Location, false);
        }

        /// <summary>
        /// Runs under m_PollingSyncObject from OnElapsed. When no valid card location exists, the
        /// poll is skipped, so the timeout counter does not advance either.
        /// </summary>
        private void SendPolledOptimizationState()
        {
            EasyCardLocation cardLocation = GetCurrentCardLocation();
            if (cardLocation.IsValid)
            {
                SendPolledOptimizationState(m_StabilizeRequestReponseId, cardLocation.Location);
            }
        }

        /// <summary>
        /// Forwards the downloaded-methods notice to SetCardMethodsDownloaded.
        /// </summary>
        private void SendCardMethodDownloadedToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCardMethodsDownloaded == null)
            {
                m_Logger.Debug("ViExtension: No set card method downloaded delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardMethodsDownloaded message = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardMethodsDownloaded>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCardMethodsDownloaded(message);
        }

        /// <summary>
        /// Forwards the card-inserted notice to SetCardInserted.
        /// </summary>
        private void SendCardInsertedToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCardInserted == null)
            {
                m_Logger.Debug("ViExtension: No set card inserted delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardInserted message = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardInserted>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCardInserted(message);
        }

        /// <summary>
        /// Forwards the card-ejected notice to SetCardEjected.
        /// </summary>
        private void SendCardEjectedToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCardEjected == null)
            {
                m_Logger.Debug("ViExtension: No set card ejected delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardEjected message = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardEjected>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCardEjected(message);
        }

        /// <summary>
        /// Drops any pending eject request, so CheckForEjectPressure stops waiting for it, runs a
        /// protocol command built from the resource text followed by the location name, and
        /// confirms the cancel. The confirmation is sent even when no command delegate is assigned.
        /// </summary>
        private void EjectCancelRequest(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Info("Card eject cancel request");
            TNGVIExtDataContracts.GHLCCardEjectCancelRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHLCCardEjectCancelRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_Logger.InfoFormat("\tlocation: {0}  device Id: {1}  request Id: {2}", request.Location, request.DeviceID, request.RequestID);

            m_ReadyForCardEjectRequest = null;
            TNGVIExtDataContracts.GHLCCardEjectCancelResponse response = new TNGVIExtDataContracts.GHLCCardEjectCancelResponse
            {
                Location = request.Location,
                RequestID = request.RequestID
            };

            if (m_ViExtensionDelegates.DoProtocolCommand != null)
            {
                m_ViExtensionDelegates.DoProtocolCommand(Properties.Resources.NanoCartEjectRequestCancelled + request.Location.ToString());
            }
            else
            {
                m_Logger.Debug("ViExtension: No card eject cancel delegate assigned.");
            }

            Send(response, NotificationExchange);
        }

        /// <summary>
        /// The delegate builds the LC state reply from the failure details, and that reply is
        /// broadcast.
        /// </summary>
        private void SendCardFailureToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.GetCardFailure == null)
            {
                m_Logger.Debug("ViExtension: No get card failure delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardFailure failure = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardFailure>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            TNGVIExtDataContracts.GHLCStateAtCardFailure state = m_ViExtensionDelegates.GetCardFailure(failure);
            Send(state, NotificationExchange);
        }

        /// <summary>
        /// Forwards the card set temperature to SetCurrentCardTemperature.
        /// </summary>
        private void SendCurrentCardTemperatureToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCurrentCardTemperature == null)
            {
                m_Logger.Debug("ViExtension: No set current card temperature delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCurrentCardSetTemperature message = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCurrentCardSetTemperature>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCurrentCardTemperature(message);
        }

        /// <summary>
        /// Starts stabilization and, if it succeeds, arms polling on the timer.
        /// </summary>
        private void SendStablizeRequestToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.ExecuteStabilization == null)
            {
                m_Logger.Debug("ViExtension: No set stabilize parameters delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHLCStabilizeRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHLCStabilizeRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);

            // While a previous request is still being polled, a busy error is returned and
            // ExecuteStabilization is not called.
            if (m_DoStabilizationPolling)
            {
                TNGVIExtDataContracts.GHLCStabilizedResponse busyResponse = new TNGVIExtDataContracts.GHLCStabilizedResponse
                {
                    RequestID = request.RequestID,
                    ErrorID = Properties.Resources.LCStabilizeRequestError,
                    Error = Properties.Resources.OptimizationStartError
                };
                Send(busyResponse, NotificationExchange);
                return;
            }

            string error = m_ViExtensionDelegates.ExecuteStabilization(request);
            // The response is sent even when ExecuteStabilization failed; in that case
            // SendStablilizeResponse adds the error and clears polling. The request ID is stored
            // after the response in both cases.
            SendStablilizeResponse(request.RequestID, request.Location, error, false);
            m_StabilizeRequestReponseId = request.RequestID;

            lock (m_PollingSyncObject)
            {
                // Polling is armed only on success. The timeout counter and the one-shot flag are
                // reset under the lock so that a tick running at the same time sees all three
                // values change together.
                if (string.IsNullOrEmpty(error))
                {
                    m_DoStabilizationPolling = true;
                    m_OptimizationStateTicCounter = 0;
                    m_StabilizingOneShot = true;
                }
            }
        }

        /// <summary>
        /// Forwards the optimized card position to SetCardPositionOptimized.
        /// </summary>
        private void SendCardPositionOptimizedToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCardPositionOptimized == null)
            {
                m_Logger.Debug("ViExtension: No set card position optimized delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardPositionOptimized message = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardPositionOptimized>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCardPositionOptimized(message);
        }

        /// <summary>
        /// Forwards the card state to SetCardState.
        /// </summary>
        private void SendCardStateToLc(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetCardState == null)
            {
                m_Logger.Debug("ViExtension: No set card state delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHCardState message = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHCardState>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            m_ViExtensionDelegates.SetCardState(message);
        }

        /// <summary>
        /// Answers a configuration request directly to the originator with the original request ID,
        /// using Respond and XmlSerializationHelper rather than Send. The reply is therefore not
        /// broadcast to s_PeerTypes.
        /// </summary>
        private void SendDeviceConfiguration(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.GetDeviceInfo == null)
            {
                m_Logger.Debug("ViExtension: No get device info delegate assigned.");
                return;
            }

            BrimerelFisher.Agent.VIExtDataContract.DeviceConfigResponse response = new BrimerelFisher.Agent.VIExtDataContract.DeviceConfigResponse
            {
                DeviceConfig = m_ViExtensionDelegates.GetDeviceInfo()
            };
            string body = XmlSerializationHelper.ToXml(response, typeof(BrimerelFisher.Agent.VIExtDataContract.DeviceConfigResponse));
            m_ViExtensionDevice.ViExtension.Respond(
                receivedMessageArgs.Originator,
                receivedMessageArgs.RequestId,
                new VIExtensionMessage(DateTime.Now, PeerType.OtherDevice, ResponseExchange, typeof(BrimerelFisher.Agent.VIExtDataContract.DeviceConfigResponse).GUID, body));
        }

        /// <summary>
        /// Applies each requested value through SetSymbolValue, splitting each key into module and
        /// symbol names. Each failing entry produces its own ErrorResponse, with one error per
        /// line; entries that succeed produce no reply.
        /// </summary>
        private void SetPropertyValues(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.SetSymbolValue == null)
            {
                m_Logger.Debug("ViExtension: No set symbol value delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.SetPropertyValuesRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.SetPropertyValuesRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);

            foreach (KeyValuePair<string, TNGVIExtDataContracts.PropertyValue> entry in request.Values)
            {
                string[] names = GetModuleAndGenericSymbolNames(entry.Key);
                string moduleName = names[0];
                string symbolName = names[1];
                TNGVIExtDataContracts.PropertyValue propertyValue = entry.Value;
                IEnumerable<string> errors;

                TNGVIExtDataContracts.PropertyValue<double> doubleValue = propertyValue as TNGVIExtDataContracts.PropertyValue<double>;
                if (doubleValue != null)
                {
                    // Doubles are formatted in the invariant culture, e.g. 1.5 becomes "1.5",
                    // because the SetSymbolValue delegate receives text.
                    errors = m_ViExtensionDelegates.SetSymbolValue(moduleName, symbolName, doubleValue.Value.ToString(CultureInfo.InvariantCulture), false);
                }
                else
                {
                    TNGVIExtDataContracts.PropertyValue<string> stringValue = propertyValue as TNGVIExtDataContracts.PropertyValue<string>;
                    // A value that is not a double is passed as a string wrapped in double quotes,
                    // e.g. abc becomes "abc" with the quote marks included.
                    string quotedValue = "\"" + stringValue.Value + "\"";
                    errors = m_ViExtensionDelegates.SetSymbolValue(moduleName, symbolName, quotedValue, false);
                }

                if (errors.Any())
                {
                    TNGVIExtDataContracts.ErrorResponse errorResponse = new TNGVIExtDataContracts.ErrorResponse();
                    errorResponse.RequestID = request.RequestID;
                    StringBuilder errorText = new StringBuilder();
                    foreach (string error in errors)
                    {
                        errorText.AppendLine(error);
                    }
                    errorResponse.ErrorMessage = errorText.ToString();
                    Send(errorResponse, NotificationExchange);
                }
            }
        }

        /// <summary>
        /// Fetches the definitions once; later calls return at once. Group symbols come first, then
        /// the top-level ones: for example, groups of 3 and 2 symbols plus 1 top-level symbol give
        /// a list of 6. Callers check GetInstrumentSystemDefinitions for null before calling.
        /// </summary>
        private void InitSymbolDefinitions()
        {
            if (m_SymbolsDefinitionResponse != null)
            {
                return;
            }

            m_SymbolsDefinitionResponse = m_ViExtensionDelegates.GetInstrumentSystemDefinitions();
            List<TNGVIExtDataContracts.Symbol> symbols = m_SymbolsDefinitionResponse.SymbolGroups.SelectMany(item => item.Symbols).ToList();
            symbols.AddRange(m_SymbolsDefinitionResponse.Symbols);
            m_UpdateList = symbols;
        }

        /// <summary>
        /// Replies with the cached definitions. The timer is started only when
        /// GetInstrumentSystemValues exists.
        /// </summary>
        private void SendSymbolsDefinitionResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.GetInstrumentSystemDefinitions == null)
            {
                m_Logger.Debug("ViExtension: No get instrument system definitions delegate assigned.");
                return;
            }

            InitSymbolDefinitions();

            // A reply is sent only if some group holds a symbol; top-level symbols alone do not
            // count. Even without a reply, LcParams is set so that any running timer sends value
            // updates.
            if (m_SymbolsDefinitionResponse.SymbolGroups.Any(item => item.Symbols.Any()))
            {
                m_SymbolsDefinitionResponse.RequestID = receivedMessageArgs.RequestId;
                Send(m_SymbolsDefinitionResponse, NotificationExchange);
                if (m_ViExtensionDelegates.GetInstrumentSystemValues != null)
                {
                    m_ValueUpdate.Enabled = true;
                }
            }

            m_UpdateOptions |= Updates.LcParams;
        }

        /// <summary>
        /// Always reports the agent as connected, echoing the request ID.
        /// </summary>
        private void SendDeviceStatusRequestResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            TNGVIExtDataContracts.DeviceStatusResponse response = new TNGVIExtDataContracts.DeviceStatusResponse
            {
                IsConnected = true,
                RequestID = receivedMessageArgs.RequestId
            };
            Send(response, NotificationExchange);
            m_Logger.InfoFormat("VIExtension: Connected = {0}", response.IsConnected);
        }

        /// <summary>
        /// Broadcasts module info. If the module is an LC module and definitions can be fetched, it
        /// turns on LC value updates, adds the Gss updates when IsGHModule is set, loads the symbol
        /// list and starts the timer.
        /// </summary>
        private void SendModuleInfo(Guid? requestId)
        {
            if (m_ViExtensionDelegates.GetGssModuleInfo == null)
            {
                m_Logger.Debug("ViExtension: No get GSS module info delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHModules modules = m_ViExtensionDelegates.GetGssModuleInfo();
            modules.RequestID = requestId;
            Send(modules, NotificationExchange);

            // Only LC module info continues past this point; for any other module type, only the
            // module message is sent.
            TNGVIExtDataContracts.GHLCModuleInfo lcModuleInfo = modules.ModuleInfo as TNGVIExtDataContracts.GHLCModuleInfo;
            if (lcModuleInfo == null)
            {
                return;
            }

            if (m_ViExtensionDelegates.GetInstrumentSystemDefinitions == null)
            {
                m_Logger.Debug("ViExtension: No get instrument system definitions delegate assigned.");
                return;
            }

            m_UpdateOptions |= Updates.LcParams;
            if (lcModuleInfo.IsGHModule)
            {
                m_UpdateOptions |= Updates.Gss;
            }
            // The symbol list must exist before the timer is enabled, because OnElapsed reads
            // m_UpdateList.
            InitSymbolDefinitions();
            m_ValueUpdate.Enabled = true;
        }

        private void SendModuleInfo(ReceivedMessageArgs receivedMessageArgs)
        {
            TNGVIExtDataContracts.GHInfoRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHInfoRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            SendModuleInfo(request.RequestID);
        }

        /// <summary>
        /// Reports completion of the pending equilibration; it does nothing when none is pending.
        /// done=true also clears the pending request, while done=false keeps it, which is how
        /// duplicate requests are answered.
        /// </summary>
        public void SendEquilibrateDone(bool done = true)
        {
            if (m_EquilibrateRequest == null)
            {
                return;
            }

            TNGVIExtDataContracts.GHLCEquilibrateResponse response = new TNGVIExtDataContracts.GHLCEquilibrateResponse
            {
                Location = m_EquilibrateRequest.Location,
                IsDone = done,
                ErrorID = string.Empty,
                Error = string.Empty,
                RequestID = m_EquilibrateRequest.RequestID
            };
            Send(response, NotificationExchange);

            if (done)
            {
                m_EquilibrateRequest = null;
            }
        }

        /// <summary>
        /// Remembers the new request ID so ReceiveCurrentCardResponse can match the reply.
        /// </summary>
        public void SendCurrentCardRequest()
        {
            TNGVIExtDataContracts.GHCurrentCardRequest request = new TNGVIExtDataContracts.GHCurrentCardRequest
            {
                RequestID = Guid.NewGuid()
            };
            m_CurrentCardRequestId = request.RequestID;
            Send(request, RequestExchange);
        }

        /// <summary>
        /// Unsolicited module info, sent with an empty request ID.
        /// </summary>
        public void SendModuleInfo()
        {
            SendModuleInfo(Guid.Empty);
        }

        /// <summary>
        /// Announces the LC as a module that is not a GH module. It neither stops the timer nor
        /// clears the update flags.
        /// </summary>
        public void SendModuleInfoTerminate()
        {
            TNGVIExtDataContracts.GHModules modules = new TNGVIExtDataContracts.GHModules
            {
                ModuleInfo = new TNGVIExtDataContracts.GHLCModuleInfo
                {
                    ModuleType = TNGVIExtDataContracts.GHModuleType.LC,
                    IsGHModule = false
                },
                RequestID = Guid.Empty
            };
            Send(modules, NotificationExchange);
        }

        /// <summary>
        /// Answers an overlap request with the state from GetSampleOverlapState and the request's
        /// ID.
        /// </summary>
        private void SendSampleOverlap(ReceivedMessageArgs receivedMessageArgs)
        {
            if (m_ViExtensionDelegates.GetSampleOverlapState == null)
            {
                m_Logger.Debug("ViExtension: No get sample overlap delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.LCCurrentSampleOverlapRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.LCCurrentSampleOverlapRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            SendSampleOverlap(m_ViExtensionDelegates.GetSampleOverlapState(), request.RequestID);
        }

        /// <summary>
        /// Unsolicited overlap notice, sent with an empty request ID.
        /// </summary>
        public void SendSampleOverlap(bool isOverlap)
        {
            SendSampleOverlap(isOverlap, Guid.Empty);
        }

        private void SendSampleOverlap(bool isOverlap, Guid? requestId)
        {
            TNGVIExtDataContracts.LCCurrentSampleOverlapResponse response = new TNGVIExtDataContracts.LCCurrentSampleOverlapResponse
            {
                IsSampleOverlapOn = isOverlap,
                RequestID = requestId
            };
            Send(response, NotificationExchange);
        }

        /// <summary>
        /// Sends current values keyed by symbol ID. Symbols with no value, or of a type other than
        /// double or string, are left out, and the message is sent even when it ends up empty. A
        /// string symbol overwrites a double symbol that has the same ID, because strings are added
        /// last.
        /// </summary>
        private void SendSymbolValueUpdates(IList<TNGVIExtDataContracts.Symbol> symbols)
        {
            TNGVIExtDataContracts.PropertyValuesResponse response = new TNGVIExtDataContracts.PropertyValuesResponse();

            foreach (TNGVIExtDataContracts.Symbol<double> symbol in symbols.OfType<TNGVIExtDataContracts.Symbol<double>>().Where(item => item.Value != null))
            {
                response.Values[symbol.Id] = new TNGVIExtDataContracts.PropertyValue<double> { Value = symbol.Value.Value };
            }

            foreach (TNGVIExtDataContracts.Symbol<string> symbol in symbols.OfType<TNGVIExtDataContracts.Symbol<string>>().Where(item => item.Value != null))
            {
                response.Values[symbol.Id] = new TNGVIExtDataContracts.PropertyValue<string> { Value = symbol.Value.Value };
            }

            Send(response, NotificationExchange);
        }

        /// <summary>
        /// The new request ID is not stored; SendCardInfoToLc handles any card info response
        /// regardless of its ID.
        /// </summary>
        public void SendCardInfoRequest()
        {
            TNGVIExtDataContracts.GHCardInfoRequest request = new TNGVIExtDataContracts.GHCardInfoRequest
            {
                RequestID = Guid.NewGuid()
            };
            Send(request, RequestExchange);
        }

        /// <summary>
        /// The new request ID is not stored; card state replies are handled by SendCardStateToLc.
        /// </summary>
        public void SendCardStateRequest()
        {
            TNGVIExtDataContracts.GHCardStateRequest request = new TNGVIExtDataContracts.GHCardStateRequest
            {
                RequestID = Guid.NewGuid()
            };
            Send(request, RequestExchange);
        }

        /// <summary>
        /// Stores the request ID so that only the matching validation response is logged.
        /// </summary>
        public void SendLocationForMethodValidationRequest(string methodFileName, string sequenceFileName, int sequenceRowID)
        {
            TNGVIExtDataContracts.GHCardLocationForMethodValidationRequest request = new TNGVIExtDataContracts.GHCardLocationForMethodValidationRequest
            {
                MethFilename = methodFileName,
                SequenceFilename = sequenceFileName,
                SequenceRowID = sequenceRowID,
                RequestID = Guid.NewGuid()
            };
            m_LocationForMethodValidationRequestId = request.RequestID;
            Send(request, RequestExchange);
        }

        /// <summary>
        /// Answers an activation request with the current card location and the last known flow, or
        /// -1 when no flow has been converted yet. No reply is sent when the card location is
        /// invalid.
        /// </summary>
        private void SendActivateCardResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            EasyCardLocation cardLocation = GetCurrentCardLocation();
            if (!cardLocation.IsValid)
            {
                return;
            }

            TNGVIExtDataContracts.GHActivateCardRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHActivateCardRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            TNGVIExtDataContracts.GHActivateCardResponse response = new TNGVIExtDataContracts.GHActivateCardResponse
            {
                RequestID = request.RequestID,
                Location = cardLocation.Location,
                FlowRateInMicroLPM = m_FlowRateInMicroLpm ?? -1d,
                ErrorID = string.Empty,
                Error = string.Empty
            };
            Send(response, NotificationExchange);
        }

        private void CheckForEjectPressure()
        {
            // Pressure only becomes known after the first successful card readback conversion, so
            // until then a pending eject request waits. The request is read once, since a cancel
            // on the message thread can clear it meanwhile.
            TNGVIExtDataContracts.GHLCReadyForCardEjectRequest request = m_ReadyForCardEjectRequest;
            if (!m_AnalyticPumpPressureInBar.HasValue || request == null)
            {
                return;
            }

            // Eject is allowed when the pressure is at or below the limit, or when the limit is
            // negative or NaN, which means no limit. For example, with a limit of 50 bar a reading
            // of 80 keeps the request waiting, and a later reading of 40 sends the OK. A not-OK
            // response is never sent from here.
            double maxPressure = request.MaxPressureToEjectInBar;
            if (m_AnalyticPumpPressureInBar.Value <= maxPressure || maxPressure < 0d || double.IsNaN(maxPressure))
            {
                TNGVIExtDataContracts.GHLCReadyForCardEjectResponse response = new TNGVIExtDataContracts.GHLCReadyForCardEjectResponse
                {
                    Location = request.Location,
                    IsOkToEjectCard = true,
                    RequestID = request.RequestID
                };
                // Cleared before sending, so the next tick cannot send the OK a second time.
                m_ReadyForCardEjectRequest = null;
                Send(response, NotificationExchange);
            }
        }

        /// <summary>
        /// Lets the delegate decide at once; a null response means the agent must wait for pressure
        /// to fall, so the request is stored for CheckForEjectPressure. A repeat request while one
        /// is pending gets no reply.
        /// </summary>
        private void SendReadyForCardEjectResponse(ReceivedMessageArgs receivedMessageArgs)
        {
            m_Logger.Debug("Ready for card eject");
            if (m_ReadyForCardEjectRequest != null)
            {
                m_Logger.Debug("\tReady for card eject already active");
                return;
            }

            if (m_ViExtensionDelegates.GetReadyForCardEject == null)
            {
                m_Logger.Debug("ViExtension: No get ready for card eject delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHLCReadyForCardEjectRequest request = VIExtDataContractSerializer.FromXml<TNGVIExtDataContracts.GHLCReadyForCardEjectRequest>(receivedMessageArgs.VIExtensionMessage.MessageBody);
            TNGVIExtDataContracts.GHLCReadyForCardEjectResponse response = m_ViExtensionDelegates.GetReadyForCardEject(request.Location, request.MaxPressureToEjectInBar);
            if (response != null)
            {
                response.RequestID = request.RequestID;
                Send(response, NotificationExchange);
                return;
            }

            m_ReadyForCardEjectRequest = request;
        }

        /// <summary>
        /// Builds database readbacks from doubles with zero decimal places sent as integers,
        /// doubles with decimal places sent as doubles, and strings, in that order. Symbols without
        /// a value, and doubles with negative DecimalPlaces, are skipped.
        /// </summary>
        private void SendLcToTngDbValueUpdates(IList<TNGVIExtDataContracts.Symbol> symbols)
        {
            TNGVIExtDataContracts.GHLCReadbacksToDB readbacks = new TNGVIExtDataContracts.GHLCReadbacksToDB();

            foreach (TNGVIExtDataContracts.Symbol<double> symbol in symbols.OfType<TNGVIExtDataContracts.Symbol<double>>().Where(item => item.Value != null && item.DecimalPlaces == 0))
            {
                readbacks.Readbacks.Add(new TNGVIExtDataContracts.GHLCReadbackInt
                {
                    Description = symbol.Description,
                    ID = symbol.Id,
                    Unit = symbol.Units,
                    Value = (int)symbol.Value.Value
                });
            }

            foreach (TNGVIExtDataContracts.Symbol<double> symbol in symbols.OfType<TNGVIExtDataContracts.Symbol<double>>().Where(item => item.Value != null && item.DecimalPlaces > 0))
            {
                readbacks.Readbacks.Add(new TNGVIExtDataContracts.GHLCReadbackDouble
                {
                    Description = symbol.Description,
                    ID = symbol.Id,
                    Unit = symbol.Units,
                    Value = symbol.Value.Value
                });
            }

            foreach (TNGVIExtDataContracts.Symbol<string> symbol in symbols.OfType<TNGVIExtDataContracts.Symbol<string>>().Where(item => item.Value != null))
            {
                readbacks.Readbacks.Add(new TNGVIExtDataContracts.GHLCReadbackString
                {
                    Description = symbol.Description,
                    ID = symbol.Id,
                    Unit = symbol.Units,
                    Value = symbol.Value.Value
                });
            }

            Send(readbacks, NotificationExchange);
        }

        /// <summary>
        /// Sends flow, pressure and %B to the current card. When the card location is invalid,
        /// nothing is sent and the cached flow and pressure stay unchanged, so a pending eject
        /// keeps waiting.
        /// </summary>
        private void SendLcToColumnCardValueUpdates(IList<TNGVIExtDataContracts.Symbol> symbols)
        {
            EasyCardLocation cardLocation = GetCurrentCardLocation();
            if (!cardLocation.IsValid)
            {
                return;
            }

            // Takes the first double symbol whose generic name matches; a missing symbol leaves
            // that field of the card data unset.
            TNGVIExtDataContracts.Symbol<double> flowSymbol = symbols.OfType<TNGVIExtDataContracts.Symbol<double>>().FirstOrDefault(item => GetModuleAndGenericSymbolNames(item.Id)[1] == s_FlowValue);
            TNGVIExtDataContracts.Symbol<double> pressureSymbol = symbols.OfType<TNGVIExtDataContracts.Symbol<double>>().FirstOrDefault(item => GetModuleAndGenericSymbolNames(item.Id)[1] == s_Pressure);
            TNGVIExtDataContracts.Symbol<double> percentBSymbol = symbols.OfType<TNGVIExtDataContracts.Symbol<double>>().FirstOrDefault(item => GetModuleAndGenericSymbolNames(item.Id)[1] == s_PercentB);

            TNGVIExtDataContracts.GHLCDataToCard cardData = new TNGVIExtDataContracts.GHLCDataToCard { Location = cardLocation.Location };
            IUnitConverter unitConverter = CmSdk.GetTypeFactory().GetUnitConverter();

            double flowRate;
            if (flowSymbol?.Value != null && unitConverter.TryConvert(flowSymbol.Units, FlowRateUnit, flowSymbol.Value.Value, out flowRate))
            {
                cardData.FlowRateInMicroLPM = flowRate;
                // The converted values are cached for SendActivateCardResponse and
                // CheckForEjectPressure.
                m_FlowRateInMicroLpm = flowRate;
            }

            double pressure;
            if (pressureSymbol?.Value != null && unitConverter.TryConvert(pressureSymbol.Units, PressureUnit, pressureSymbol.Value.Value, out pressure))
            {
                cardData.TotalPressureInBar = pressure;
                m_AnalyticPumpPressureInBar = pressure;
            }

            if (percentBSymbol?.Value != null)
            {
                // %B is passed on without unit conversion.
                cardData.PercentB = percentBSymbol.Value.Value;
            }

            TNGVIExtDataContracts.GHLCReadbacksToCard readbacks = new TNGVIExtDataContracts.GHLCReadbacksToCard();
            readbacks.Readbacks.Add(cardLocation.Location, cardData);
            Send(readbacks, NotificationExchange);
        }

        /// <summary>
        /// Sends a named event to the current card; the event is dropped when the card location is
        /// invalid.
        /// </summary>
        public void SendEventToCard(string text)
        {
            EasyCardLocation cardLocation = GetCurrentCardLocation();
            if (!cardLocation.IsValid)
            {
                return;
            }

            TNGVIExtDataContracts.GHLCEventsToCard cardEvent = new TNGVIExtDataContracts.GHLCEventsToCard
            {
                Location = cardLocation.Location,
                EventName = text,
                RequestID = Guid.Empty
            };
            Send(cardEvent, NotificationExchange);
        }

        /// <summary>
        /// Returns IsValid false when GetCardLocation is unassigned or returns a name that is not
        /// in m_CardLocationConversion; otherwise returns the converted location.
        /// </summary>
        private EasyCardLocation GetCurrentCardLocation()
        {
            EasyCardLocation cardLocation = new EasyCardLocation();
            if (m_ViExtensionDelegates.GetCardLocation != null)
            {
                string locationName = m_ViExtensionDelegates.GetCardLocation();
                if (m_CardLocationConversion.ContainsKey(locationName))
                {
                    cardLocation.Location = m_CardLocationConversion[locationName];
                    cardLocation.IsValid = true;
                }
            }
            else
            {
                m_Logger.Debug("ViExtension: No get current card location delegate assigned.");
            }
            return cardLocation;
        }

        /// <summary>
        /// The delegate builds the response, and any error text is added to it. When there are
        /// errors, polling is cleared so the timer does not keep waiting for a stabilization that
        /// did not start.
        /// </summary>
        private void SendStablilizeResponse(Guid? requestId, TNGVIExtDataContracts.GHCardLocation location, string errors = null, bool cancelled = false)
        {
            if (m_ViExtensionDelegates.GetStabilizeResponse == null)
            {
                m_Logger.Debug("ViExtension: No get stabilize response delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHLCStabilizedResponse response = m_ViExtensionDelegates.GetStabilizeResponse(location, cancelled);
            if (!string.IsNullOrEmpty(errors))
            {
                response.Error = errors;
                response.ErrorID = Properties.Resources.LCStabilizeResponseError;
                m_DoStabilizationPolling = false;
            }
            response.RequestID = requestId;
            Send(response, NotificationExchange);
        }

        /// <summary>
        /// Sends the state for an explicit request, with no one-shot, end-state or timeout
        /// handling.
        /// </summary>
        private void SendOptimizationState(Guid? requestId, TNGVIExtDataContracts.GHCardLocation location, bool cancelled = false)
        {
            if (m_ViExtensionDelegates.GetOptimizationState == null)
            {
                m_Logger.Debug("ViExtension: No get optimization state delegate assigned.");
                return;
            }

            m_Logger.Info("send optimization state");
            TNGVIExtDataContracts.GHLCOptimizationState state = m_ViExtensionDelegates.GetOptimizationState(location, cancelled);
            state.RequestID = requestId;
            Send(state, NotificationExchange);
        }

        /// <summary>
        /// Each call asks for the state once. Stabilizing is forwarded only on the first call after
        /// a request; Stabilized or Error is sent and ends polling; any other state advances the
        /// counter, which sends Timeout on the poll that brings it to s_OptimizationTimeout, e.g.
        /// from 299 to 300.
        /// </summary>
        private void SendPolledOptimizationState(Guid? requestId, TNGVIExtDataContracts.GHCardLocation location)
        {
            if (m_ViExtensionDelegates.GetOptimizationState == null)
            {
                m_Logger.Debug("ViExtension: No get optimization state delegate assigned.");
                return;
            }

            TNGVIExtDataContracts.GHLCOptimizationState state = m_ViExtensionDelegates.GetOptimizationState(location, false);

            if (m_StabilizingOneShot && state.State == TNGVIExtDataContracts.OptimizationState.Stabilizing)
            {
                state.RequestID = requestId;
                Send(state, NotificationExchange);
                m_Logger.Info("\t" + state.State.ToString());
                m_StabilizingOneShot = false;
            }

            if (state.State == TNGVIExtDataContracts.OptimizationState.Stabilized || state.State == TNGVIExtDataContracts.OptimizationState.Error)
            {
                m_DoStabilizationPolling = false;
                state.RequestID = requestId;
                Send(state, NotificationExchange);
                m_Logger.Info("\t" + state.State.ToString());
                return;
            }

            // A call that forwarded Stabilizing still reaches this point, so that poll also counts
            // toward the timeout.
            m_OptimizationStateTicCounter++;
            if (m_OptimizationStateTicCounter == s_OptimizationTimeout)
            {
                m_DoStabilizationPolling = false;
                state.RequestID = requestId;
                state.State = TNGVIExtDataContracts.OptimizationState.Timeout;
                Send(state, NotificationExchange);
            }
        }

        /// <summary>
        /// Stamps the device ID, serializes with the compile-time type T, and tags the message with
        /// the GUID of its runtime type, which is how receivers dispatch it.
        /// </summary>
        private void Send<T>(T message, ExchangeType exchangeType = NotificationExchange) where T : TNGVIExtDataContracts.BaseVIExtensionMessage
        {
            message.DeviceID = s_SiiXcaliburViDeviceId;
            string body = VIExtDataContractSerializer.ToXml<T>(message);
            m_ViExtensionDevice.SendMessage(exchangeType, message.GetType().GUID, body, s_PeerTypes);
        }

        /// <summary>
        /// Every tick fetches fresh values, sends LC value updates and, when Gss is on, polls
        /// stabilization under the lock. Every second tick also sends database and card readbacks,
        /// checks eject pressure and calls PeriodicUpdates; for example, ticks 1 to 4 do this extra
        /// work on ticks 2 and 4.
        /// </summary>
        private void OnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Nothing is fetched or sent when the symbol list is empty or
            // GetInstrumentSystemValues is unassigned.
            if (!m_UpdateList.Any() || m_ViExtensionDelegates.GetInstrumentSystemValues == null)
            {
                return;
            }

            IList<TNGVIExtDataContracts.Symbol> symbols = m_ViExtensionDelegates.GetInstrumentSystemValues(m_UpdateList);

            if ((m_UpdateOptions & Updates.LcParams) == Updates.LcParams)
            {
                SendSymbolValueUpdates(symbols);
            }

            lock (m_PollingSyncObject)
            {
                if ((m_UpdateOptions & Updates.Gss) == Updates.Gss && m_DoStabilizationPolling)
                {
                    SendPolledOptimizationState();
                }
            }

            if (System.Threading.Interlocked.Increment(ref m_TicCounter) % 2 == 0)
            {
                if ((m_UpdateOptions & Updates.Gss) == Updates.Gss)
                {
                    SendLcToTngDbValueUpdates(symbols);
                    SendLcToColumnCardValueUpdates(symbols);
                    CheckForEjectPressure();
                }

                if (m_ViExtensionDelegates.PeriodicUpdates != null)
                {
                    m_ViExtensionDelegates.PeriodicUpdates(m_TicCounter);
                }
            }
        }

        /// <summary>
        /// Closes the device, then stops the timer and detaches OnElapsed. Because
        /// m_ViExtensionDevice is set to null, a second call returns at once.
        /// </summary>
        private void Close()
        {
            if (m_ViExtensionDevice == null)
            {
                return;
            }

            m_ViExtensionDevice.Close();
            if (m_ValueUpdate != null)
            {
                m_ValueUpdate.Stop();
                m_ValueUpdate.Elapsed -= OnElapsed;
            }
            m_ViExtensionDevice = null;
        }

        /// <summary>
        /// Only disposing=true releases the device and the timer; either way, later calls are
        /// ignored.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (m_Disposed)
            {
                return;
            }

            if (disposing)
            {
                Close();
                if (m_ValueUpdate != null)
                {
                    m_ValueUpdate.Dispose();
                }
            }

            m_Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Result of GetCurrentCardLocation; Location has meaning only when IsValid is true, and
        /// IsValid is false by default.
        /// </summary>
        private class EasyCardLocation
        {
            public bool IsValid { get; set; }

            public TNGVIExtDataContracts.GHCardLocation Location { get; set; }
        }

        /// <summary>
        /// Bit flags combined with |= and tested with &amp;: LcParams controls the symbol value
        /// updates, and Gss controls stabilization polling and the card and database readbacks.
        /// </summary>
        [Flags]
        private enum Updates
        {
            None = 0,
            LcParams = 1,
            Gss = 2,
        }
    }
}
