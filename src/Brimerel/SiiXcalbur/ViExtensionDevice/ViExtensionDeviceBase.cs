using System;
using System.Collections.Generic;
using log4net;
using BrimerelFisher.Foundation.VIExtension;

namespace Brimerel.SiiXcalbur.ViExtensionDevice
{
    /// <summary>
    /// A peer on the VI extension bus. Joins the bus as its <see cref="PeerType"/> when created and hands
    /// received notifications, requests and responses to the derived class until <see cref="Close"/>.
    /// </summary>
    public abstract class ViExtensionDeviceBase
    {
        private readonly ILog m_Logger;
        private readonly VIExtensionClient m_ViExtension;

        /// <summary>
        /// Joins the bus as a peer of <paramref name="peerType"/>.
        /// </summary>
        protected ViExtensionDeviceBase(PeerType peerType, ILog logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }
            m_Logger = logger;
            PeerType = peerType;
            m_ViExtension = new VIExtensionClient(peerType);
            m_ViExtension.MessageReceived += OnReceivedMessage;
            m_ViExtension.RequestReceived += OnReceivedRequest;
            m_ViExtension.ResponseReceived += OnReceivedResponse;
            m_Logger.DebugFormat("VI extension peer {0} joined as {1}", m_ViExtension.Id, peerType);
        }

        /// <summary>
        /// The type this device joined the bus with.
        /// </summary>
        public PeerType PeerType { get; }

        /// <summary>
        /// This device's bus connection; use it to respond to a request.
        /// </summary>
        public VIExtensionClient ViExtension => m_ViExtension;

        /// <summary>
        /// Sends a message of <paramref name="messageType"/> with <paramref name="messageBody"/> to the peers of
        /// the <paramref name="targets"/> types.
        /// </summary>
        public void SendMessage(ExchangeType exchangeType, Guid messageType, string messageBody, List<PeerType> targets)
        {
            var message = new VIExtensionMessage(DateTime.Now, PeerType, exchangeType, messageType, messageBody);
            m_ViExtension.Send(message, targets);
        }

        /// <summary>
        /// Leaves the bus; nothing is received afterwards.
        /// </summary>
        public void Close()
        {
            m_ViExtension.MessageReceived -= OnReceivedMessage;
            m_ViExtension.RequestReceived -= OnReceivedRequest;
            m_ViExtension.ResponseReceived -= OnReceivedResponse;
            m_ViExtension.Close();
            m_Logger.DebugFormat("VI extension peer {0} left", m_ViExtension.Id);
        }

        /// <summary>
        /// Called for every notification delivered to this device.
        /// </summary>
        protected abstract void OnReceivedMessage(object source, ReceivedMessageArgs receivedMessageArgs);

        /// <summary>
        /// Called for every request delivered to this device.
        /// </summary>
        protected abstract void OnReceivedRequest(object source, ReceivedMessageArgs receivedMessageArgs);

        /// <summary>
        /// Called for every response to this device's requests.
        /// </summary>
        protected abstract void OnReceivedResponse(object source, ReceivedMessageArgs receivedMessageArgs);
    }
}
