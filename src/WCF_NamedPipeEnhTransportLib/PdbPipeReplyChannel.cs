/*
 * Turns one connected pipe into a WCF reply channel. TryReceiveRequest reads one pipe message with
 * the listener's encoder, buffer manager and size limit, and wraps it in a PdbPipeRequestContext,
 * whose Reply writes back on the same pipe. A read timeout only returns false, while an
 * IOException marks the client as gone. On close, the listener's Release gets the stream with that
 * flag; abort and Dispose always release it as gone. The Begin methods run the synchronous calls
 * in a Task, and the End methods cast the IAsyncResult back to that Task<T>, so they need the
 * result their Begin returned.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

using CmnGeneral;
using WCF_NamedPipeEnhLib;

namespace WCF_NamedPipeEnhTransportLib
{
    /// <summary>
    /// The service's side of one client's pipe: each pipe message is a request, answered through
    /// its RequestContext. Receiving ends when the client closes the pipe; until then, closing the
    /// channel hands the pipe back to the listener.
    /// </summary>
    public class PdbPipeReplyChannel : ChannelBase, IReplyChannel, IDisposable
    {
        protected PdbPipeReplyChannelListener m_Listener;
        protected NamedPipeServerStreamEnh m_Stream;
        /// <summary>
        /// Set only by a failed read; in OnClose it decides whether the listener disposes the pipe
        /// or keeps it for the client's next request.
        /// </summary>
        protected bool m_bClientGone;

        public EndpointAddress LocalAddress { get; private set; }

        public PdbPipeReplyChannel(PdbPipeReplyChannelListener listener, NamedPipeServerStreamEnh stream)
            : base(listener)
        {
            m_Listener = listener;
            m_Stream = stream;
            LocalAddress = new EndpointAddress(listener.Uri);
        }

        /// <summary>
        /// False when no request came in time, or the client closed the pipe.
        /// </summary>
        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            context = null;
            // A channel that is closing, closed or faulted reports no request instead of throwing.
            if (State != CommunicationState.Opened)
                return false;
            try
            {
                // Spans of int.MaxValue ms or more, such as TimeSpan.MaxValue, become -1.
                m_Stream.ReadTimeout = PdbPipeReplyChannelListener.ToTimeoutMs(timeout);
                var request = PdbPipeReplyChannelListener.ReadMessage(m_Stream, m_Listener.Encoder, m_Listener.BufferManager, m_Listener.MaxReceivedMessageSize);
                context = new PdbPipeRequestContext(this, request);
                return true;
            }
            catch (TimeoutException)
            {
                // The client is still there, so the pipe stays reusable.
                return false;
            }
            catch (IOException)
            {
                // This covers both a closed pipe and an oversized message from ReadMessage, and
                // either one makes close dispose the pipe.
                m_bClientGone = true;
                return false;
            }
        }

        public RequestContext ReceiveRequest()
        {
            return ReceiveRequest(DefaultReceiveTimeout);
        }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            RequestContext context;
            // A timeout, a closed pipe and a channel that isn't open all end in the same
            // exception.
            if (!TryReceiveRequest(timeout, out context))
                throw new CommunicationException("No request was received!");
            return context;
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return Task.Run(() =>
            {
                RequestContext context;
                // The bool is dropped: a null context alone marks failure, and
                // EndTryReceiveRequest turns it back into false.
                TryReceiveRequest(timeout, out context);
                return context;
            }).AsApm(callback, state);
        }

        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            context = ((Task<RequestContext>)result).WaitAndUnwrapException();
            return context != null;
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            return BeginReceiveRequest(DefaultReceiveTimeout, callback, state);
        }

        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Unlike the Try form, a failed receive comes out as the CommunicationException from
            // ReceiveRequest when the result is ended.
            return Task.Run(() => ReceiveRequest(timeout)).AsApm(callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            return ((Task<RequestContext>)result).WaitAndUnwrapException();
        }

        public bool WaitForRequest(TimeSpan timeout)
        {
            throw new NotSupportedException();
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public bool EndWaitForRequest(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public void Reply(Message message)
        {
            // Replies can come from several threads, such as BeginReply's pool tasks, so writes
            // are serialized to keep each reply one whole message.
            lock (m_Stream)
                PdbPipeReplyChannelListener.WriteMessage(m_Stream, message, m_Listener.Encoder);
        }

        /// <summary>
        /// The listener hands over an already connected stream, so opening has nothing to do.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return Task.FromResult(true).AsApm(callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
        }

        protected override void OnClose(TimeSpan timeout)
        {
            // The stream now belongs to the listener, which either queues it for the next channel
            // or disposes it.
            m_Listener.Release(m_Stream, m_bClientGone);
        }

        protected override void OnAbort()
        {
            // An abort never reuses the pipe.
            m_Listener.Release(m_Stream, true);
        }

        /// <summary>
        /// A channel that is dropped unused, as when the dispatcher stops, closes its pipe.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // The close runs synchronously before the completed async result is returned.
            OnClose(timeout);
            return Task.FromResult(true).AsApm(callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
        }
    }

    /// <summary>
    /// One received request; Reply writes the encoded reply to the request's pipe.
    /// </summary>
    public class PdbPipeRequestContext : RequestContext
    {
        protected PdbPipeReplyChannel m_Channel;
        protected Message m_Request;
        /// <summary>
        /// It is set before writing, so a Close after a failed Reply doesn't send a second reply.
        /// </summary>
        protected bool m_bReplied;

        public PdbPipeRequestContext(PdbPipeReplyChannel channel, Message request)
        {
            m_Channel = channel;
            m_Request = request;
        }

        public override Message RequestMessage
        {
            get { return m_Request; }
        }

        public override void Reply(Message message)
        {
            m_bReplied = true;
            m_Channel.Reply(message);
        }

        public override void Reply(Message message, TimeSpan timeout)
        {
            Reply(message);
        }

        public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
        {
            // The reply is written on a pool thread, and EndReply casts the result back to this
            // Task<bool>.
            return Task.Run(() => { Reply(message); return true; }).AsApm(callback, state);
        }

        public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return BeginReply(message, callback, state);
        }

        public override void EndReply(IAsyncResult result)
        {
            ((Task<bool>)result).WaitAndUnwrapException();
        }

        /// <summary>
        /// A request that is closed or aborted without a reply, such as a one-way call, still ends
        /// the client's request, with an empty reply, while its channel is open.
        /// </summary>
        public override void Abort()
        {
            Close();
        }

        public override void Close()
        {
            // The empty reply carries the request's message version and a null body. It goes out
            // only while the channel is open, since after close the stream belongs to the
            // listener.
            if (!m_bReplied && m_Channel.State == CommunicationState.Opened)
                Reply(Message.CreateMessage(m_Request.Version, (string)null));
        }

        public override void Close(TimeSpan timeout)
        {
            Close();
        }
    }
}
