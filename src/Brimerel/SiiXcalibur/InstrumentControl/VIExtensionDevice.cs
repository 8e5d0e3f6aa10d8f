/*
 * Adapts a VI extension base device so that each received message, request and response is passed
 * to one callback given at construction. Messages whose originator type equals this device's own
 * peer type are dropped, so messages from peers of the same type are ignored. Exceptions from the
 * callback are logged as warnings and swallowed, so a failing handler does not propagate into the
 * base class's receive path.
 */
using System;
using log4net;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.VIExtension;
using Brimerel.SiiXcalbur.ViExtensionDevice;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    internal class VIExtensionDevice : ViExtensionDeviceBase
    {
        private readonly Action<ReceivedMessageArgs> m_ProcessMessage;

        private readonly ILog m_Logger;

        public VIExtensionDevice(PeerType peerType, ILog logger, Action<ReceivedMessageArgs> processMessage)
            : base(peerType, logger)
        {
            if (processMessage == null)
            {
                throw new ArgumentNullException("processMessage");
            }

            m_ProcessMessage = processMessage;
            m_Logger = logger;
            m_Logger.Debug("VIExtensionDevice ctor");
        }

        private void ForwardMessage(ReceivedMessageArgs receivedMessageArgs, string handlerId)
        {
            if (receivedMessageArgs.VIExtensionMessage.OriginatorType != PeerType)
            {
                try
                {
                    m_ProcessMessage(receivedMessageArgs);
                }
                catch (Exception ex)
                {
                    // handlerId is the warning's message text and names which of the three
                    // overrides received the message.
                    m_Logger.Warn(handlerId, ex);
                }
            }
        }

        protected override void OnReceivedMessage(object source, ReceivedMessageArgs receivedMessageArgs)
        {
            ForwardMessage(receivedMessageArgs, "OnReceivedMessage");
        }

        protected override void OnReceivedRequest(object source, ReceivedMessageArgs receivedMessageArgs)
        {
            ForwardMessage(receivedMessageArgs, "OnReceivedRequest");
        }

        protected override void OnReceivedResponse(object source, ReceivedMessageArgs receivedMessageArgs)
        {
            ForwardMessage(receivedMessageArgs, "OnReceivedResponse");
        }
    }
}
