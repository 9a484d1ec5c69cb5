using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using log4net;

using TcpWebProxy_Interface;

namespace TcpWebProxy_Server
{
    /// <summary>
    /// The server side of ITcpWebProxy. A connection is a pair of virtual sockets: data sent on one
    /// side is queued, numbered, for the other side's ReceiveAsync. Web API disposes each controller
    /// and so each instance after its request, so the listeners and sockets are kept in static
    /// fields that outlive them.
    /// </summary>
    public class TcpWebProxyServer : ITcpWebProxy
    {
        /// <summary>
        /// Every wait stays well under the client's five-minute HttpClient timeout.
        /// </summary>
        protected static readonly TimeSpan m_AcceptWait = TimeSpan.FromSeconds(20);
        protected static readonly TimeSpan m_ReceiveWait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// One side of a connection. All fields are guarded by the static m_Lock.
        /// </summary>
        protected class VirtualSocket
        {
            public Guid ID = Guid.NewGuid();
            public VirtualSocket Peer;
            public Queue<Packet> Packets = new Queue<Packet>();
            public uint NextSequence;
            public bool bClosed;
            public bool bPeerClosed;
            public bool bCloseDelivered;
        }

        protected class ListenerEntry
        {
            public Listener Listener;
            public Queue<Guid> PendingAccepts = new Queue<Guid>();
        }

        protected static readonly object m_Lock = new object();
        protected static Dictionary<Listener, ListenerEntry> m_Listeners = new Dictionary<Listener, ListenerEntry>();
        protected static Dictionary<Guid, VirtualSocket> m_Sockets = new Dictionary<Guid, VirtualSocket>();
        /// <summary>
        /// Completed and replaced on every change, which wakes all waiting calls to look again.
        /// </summary>
        protected static TaskCompletionSource<bool> m_Changed = NewChangeSignal();

        public void Dispose()
        {
            // The state is shared by all instances, so nothing is released here.
        }

        public Task<string> TestConnectionAsync(string token)
        {
            return Task.FromResult(token);
        }

        public async Task<Guid> AcceptAsync(string description, int port)
        {
            var key = new Listener() { Description = description, Port = port };
            return await WaitAsync(m_AcceptWait, Guid.Empty, () =>
            {
                ListenerEntry entry;
                if (!m_Listeners.TryGetValue(key, out entry))
                {
                    entry = new ListenerEntry() { Listener = key };
                    m_Listeners.Add(key, entry);
                    log.InfoFormat("Registered listener {0}", key);
                }
                var listener = entry.Listener;
                listener.LastActiveTime = DateTime.UtcNow;
                entry.Listener = listener;

                Guid socketID = entry.PendingAccepts.Count > 0 ? entry.PendingAccepts.Dequeue() : Guid.Empty;
                return Tuple.Create(socketID != Guid.Empty, socketID);
            });
        }

        public Task<Listener[]> GetListenersAsync()
        {
            lock (m_Lock)
                return Task.FromResult(m_Listeners.Values.Select(entry => entry.Listener).ToArray());
        }

        public Task<Guid> ConnectAsync(Listener listener)
        {
            lock (m_Lock)
            {
                ListenerEntry entry;
                if (!m_Listeners.TryGetValue(listener, out entry))
                    throw new Exception(string.Format("No listener {0} is registered!", listener));

                var connecting = new VirtualSocket();
                var accepting = new VirtualSocket() { Peer = connecting };
                connecting.Peer = accepting;
                m_Sockets.Add(connecting.ID, connecting);
                m_Sockets.Add(accepting.ID, accepting);
                entry.PendingAccepts.Enqueue(accepting.ID);
                SignalChange();
                return Task.FromResult(connecting.ID);
            }
        }

        public Task SendAsync(Guid socketID, byte[] data)
        {
            lock (m_Lock)
            {
                var peer = GetSocket(socketID).Peer;
                peer.Packets.Enqueue(new Packet() { Data = data, Sequence = peer.NextSequence++ });
                SignalChange();
            }
            return Task.FromResult(0);
        }

        public async Task<Packet> ReceiveAsync(Guid socketID)
        {
            // Null Data with Sequence 0 is filler; null Data with a non-zero Sequence tells the
            // caller that the connection is closed. BSON carries no unsigned values, so that
            // Sequence stays within int. A socket no longer known belongs to a pair forgotten after
            // its close, so a receive that comes later is answered the same way.
            VirtualSocket socket;
            lock (m_Lock)
                if (!m_Sockets.TryGetValue(socketID, out socket))
                    return new Packet() { Data = null, Sequence = int.MaxValue };

            return await WaitAsync(m_ReceiveWait, new Packet(), () =>
            {
                if (socket.Packets.Count > 0)
                    return Tuple.Create(true, socket.Packets.Dequeue());
                if (!socket.bClosed && !socket.bPeerClosed)
                    return Tuple.Create(false, new Packet());

                socket.bCloseDelivered = true;
                RemoveIfDone(socket);
                return Tuple.Create(true, new Packet() { Data = null, Sequence = int.MaxValue });
            });
        }

        public Task CloseAsync(Guid socketID)
        {
            lock (m_Lock)
            {
                var socket = GetSocket(socketID);
                socket.bClosed = true;
                socket.Peer.bPeerClosed = true;
                RemoveIfDone(socket);
                SignalChange();
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Calls poll under the lock until it reports success or the wait runs out, in which case
        /// the timeout value is returned.
        /// </summary>
        protected static async Task<T> WaitAsync<T>(TimeSpan wait, T timeoutValue, Func<Tuple<bool, T>> poll)
        {
            DateTime end = DateTime.UtcNow + wait;
            while (true)
            {
                Task changed;
                lock (m_Lock)
                {
                    var result = poll();
                    if (result.Item1)
                        return result.Item2;
                    changed = m_Changed.Task;
                }

                TimeSpan remaining = end - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                    return timeoutValue;
                await Task.WhenAny(changed, Task.Delay(remaining));
            }
        }

        protected static void SignalChange()
        {
            var changed = m_Changed;
            m_Changed = NewChangeSignal();
            changed.TrySetResult(true);
        }

        /// <summary>
        /// Waiters continue on the thread pool, never inside the lock of the call that signals.
        /// </summary>
        protected static TaskCompletionSource<bool> NewChangeSignal()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        protected static VirtualSocket GetSocket(Guid socketID)
        {
            VirtualSocket socket;
            if (!m_Sockets.TryGetValue(socketID, out socket))
                throw new Exception(string.Format("Unknown socket {0}!", socketID));
            return socket;
        }

        /// <summary>
        /// A pair is forgotten once each side has closed or has been told of the close.
        /// </summary>
        protected static void RemoveIfDone(VirtualSocket socket)
        {
            var peer = socket.Peer;
            if ((socket.bClosed || socket.bCloseDelivered) && (peer.bClosed || peer.bCloseDelivered))
            {
                m_Sockets.Remove(socket.ID);
                m_Sockets.Remove(peer.ID);
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
