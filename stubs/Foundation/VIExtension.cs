// Stand-in for the data system's VI extension bus (BrimerelFisher.Foundation.VIExtension): an in-process
// bus. Peers join with a PeerType, messages go to the peers of the named types (never back to the sender),
// responses go back to the requesting peer only. Each peer receives its messages in order on its own
// worker thread, so a sender never waits for a receiver.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BrimerelFisher.Foundation.VIExtension
{
    /// <summary>
    /// Kinds of bus peers. All and AllDevices are only used as targets, naming groups of peers.
    /// </summary>
    public enum PeerType
    {
        All,
        AllDevices,
        Applications,
        AcquisitionService,
        LcDevice,
        OtherDevice
    }

    /// <summary>
    /// The kind of exchange a message belongs to.
    /// </summary>
    public enum ExchangeType
    {
        Request = 0,
        Response = 1,
        Notify = 2
    }

    /// <summary>
    /// A message on the bus: who sent it, what kind of exchange, the type of the body and the body.
    /// </summary>
    public class VIExtensionMessage
    {
        /// <summary>
        /// Creates a message.
        /// </summary>
        public VIExtensionMessage(DateTime timeStamp, PeerType originatorType, ExchangeType exchangeType, Guid messageType, string messageBody)
        {
            TimeStamp = timeStamp;
            OriginatorType = originatorType;
            ExchangeType = exchangeType;
            MessageType = messageType;
            MessageBody = messageBody;
        }

        /// <summary>
        /// When the message was created.
        /// </summary>
        public DateTime TimeStamp { get; }

        /// <summary>
        /// The peer type the sender states.
        /// </summary>
        public PeerType OriginatorType { get; }

        /// <summary>
        /// Request, response or notification.
        /// </summary>
        public ExchangeType ExchangeType { get; }

        /// <summary>
        /// Identifies the kind of body (the GUID of the body's contract type).
        /// </summary>
        public Guid MessageType { get; }

        /// <summary>
        /// The serialized body.
        /// </summary>
        public string MessageBody { get; }
    }

    /// <summary>
    /// A message as delivered to a peer.
    /// </summary>
    public class ReceivedMessageArgs : EventArgs
    {
        /// <summary>
        /// Creates the delivery of <paramref name="message"/> from peer <paramref name="originator"/>.
        /// </summary>
        public ReceivedMessageArgs(VIExtensionMessage message, Guid originator, Guid requestId)
        {
            VIExtensionMessage = message;
            Originator = originator;
            RequestId = requestId;
        }

        /// <summary>
        /// The message.
        /// </summary>
        public VIExtensionMessage VIExtensionMessage { get; }

        /// <summary>
        /// The peer that sent the message; pass it to <see cref="VIExtensionClient.Respond"/>.
        /// </summary>
        public Guid Originator { get; }

        /// <summary>
        /// The bus's ID of the request (for a request or its response); empty for a notification.
        /// </summary>
        public Guid RequestId { get; }
    }

    /// <summary>
    /// One peer's membership of the bus. Created joined; <see cref="Close"/> leaves the bus.
    /// </summary>
    public class VIExtensionClient
    {
        private static readonly object s_SyncObject = new object();
        private static readonly List<VIExtensionClient> s_Peers = new List<VIExtensionClient>();

        private readonly BlockingCollection<Tuple<ReceivedMessageArgs, ExchangeType>> m_Inbox = new BlockingCollection<Tuple<ReceivedMessageArgs, ExchangeType>>();
        private volatile bool m_Closed;

        /// <summary>
        /// Joins the bus as a peer of <paramref name="peerType"/> (All and AllDevices name groups and cannot join).
        /// </summary>
        public VIExtensionClient(PeerType peerType)
        {
            if (peerType == PeerType.All || peerType == PeerType.AllDevices)
            {
                throw new ArgumentException("A peer joins with its own type, not a group.", nameof(peerType));
            }
            PeerType = peerType;
            Id = Guid.NewGuid();
            var worker = new Thread(Deliver) { IsBackground = true, Name = "VIExtension peer " + peerType };
            worker.Start();
            lock (s_SyncObject)
            {
                s_Peers.Add(this);
            }
        }

        /// <summary>
        /// Notifications delivered to this peer.
        /// </summary>
        public event EventHandler<ReceivedMessageArgs> MessageReceived;

        /// <summary>
        /// Requests delivered to this peer.
        /// </summary>
        public event EventHandler<ReceivedMessageArgs> RequestReceived;

        /// <summary>
        /// Responses to this peer's requests.
        /// </summary>
        public event EventHandler<ReceivedMessageArgs> ResponseReceived;

        /// <summary>
        /// This peer's ID on the bus (the Originator its messages carry).
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// The type this peer joined with.
        /// </summary>
        public PeerType PeerType { get; }

        /// <summary>
        /// True once the peer has left the bus.
        /// </summary>
        public bool IsClosed => m_Closed;

        /// <summary>
        /// Sends <paramref name="message"/> to every other open peer whose type is named in
        /// <paramref name="targets"/> (All: every peer; AllDevices: LcDevice and OtherDevice peers).
        /// Returns the request ID the receivers see: a new ID for a request, empty otherwise.
        /// </summary>
        public Guid Send(VIExtensionMessage message, IEnumerable<PeerType> targets)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            CheckOpen();
            List<PeerType> targetList = targets.ToList();
            Guid requestId = message.ExchangeType == ExchangeType.Request ? Guid.NewGuid() : Guid.Empty;
            var args = new ReceivedMessageArgs(message, Id, requestId);
            List<VIExtensionClient> receivers;
            lock (s_SyncObject)
            {
                receivers = s_Peers.Where(peer => peer != this && targetList.Any(target => peer.IsTargetedBy(target))).ToList();
            }
            foreach (VIExtensionClient receiver in receivers)
            {
                receiver.Enqueue(args, message.ExchangeType);
            }
            return requestId;
        }

        /// <summary>
        /// Sends <paramref name="message"/> as the response to request <paramref name="requestId"/> to the peer
        /// <paramref name="originator"/> that sent it, and to no one else. Nothing is sent if that peer has left.
        /// </summary>
        public void Respond(Guid originator, Guid requestId, VIExtensionMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            CheckOpen();
            VIExtensionClient receiver;
            lock (s_SyncObject)
            {
                receiver = s_Peers.FirstOrDefault(peer => peer.Id == originator && peer != this);
            }
            if (receiver != null)
            {
                receiver.Enqueue(new ReceivedMessageArgs(message, Id, requestId), ExchangeType.Response);
            }
        }

        /// <summary>
        /// Leaves the bus; messages not yet delivered to this peer are dropped.
        /// </summary>
        public void Close()
        {
            lock (s_SyncObject)
            {
                if (m_Closed)
                {
                    return;
                }
                m_Closed = true;
                s_Peers.Remove(this);
            }
            m_Inbox.CompleteAdding();
        }

        private bool IsTargetedBy(PeerType target)
        {
            return target == PeerType.All
                || target == PeerType
                || (target == PeerType.AllDevices && (PeerType == PeerType.LcDevice || PeerType == PeerType.OtherDevice));
        }

        private void Enqueue(ReceivedMessageArgs args, ExchangeType exchangeType)
        {
            try
            {
                m_Inbox.Add(Tuple.Create(args, exchangeType));
            }
            catch (InvalidOperationException)
            {
                // The peer closed while the message was on its way.
            }
        }

        private void Deliver()
        {
            foreach (Tuple<ReceivedMessageArgs, ExchangeType> delivery in m_Inbox.GetConsumingEnumerable())
            {
                if (m_Closed)
                {
                    break;
                }
                EventHandler<ReceivedMessageArgs> handler;
                switch (delivery.Item2)
                {
                    case ExchangeType.Request:
                        handler = RequestReceived;
                        break;
                    case ExchangeType.Response:
                        handler = ResponseReceived;
                        break;
                    default:
                        handler = MessageReceived;
                        break;
                }
                handler?.Invoke(this, delivery.Item1);
            }
        }

        private void CheckOpen()
        {
            if (m_Closed)
            {
                throw new ObjectDisposedException(nameof(VIExtensionClient), "The peer has left the bus.");
            }
        }
    }
}
