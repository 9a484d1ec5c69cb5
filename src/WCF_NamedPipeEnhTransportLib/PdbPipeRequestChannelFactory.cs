/*
 * Implements the client half of a WCF transport over named pipes. The factory reads the binding's
 * encoder, message size limit and buffer pool once. Each channel it creates opens its own client
 * pipe stream when it is opened. A request writes the encoded message and reads the reply through
 * static helpers of PdbPipeReplyChannelListener, so both sides share one framing and one way of
 * turning the Via URI into a pipe name. Closing or aborting a channel disposes its pipe and clears
 * the stream field.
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
    /// Client side of the transport: makes request channels that each talk to the service over
    /// one message-mode pipe.
    /// </summary>
    public class PdbPipeRequestChannelFactory : ChannelFactoryBase<IRequestChannel>
    {
        /// <summary>
        /// Shared by every channel this factory creates; each request and reply on those channels
        /// uses it.
        /// </summary>
        public MessageEncoder Encoder { get; private set; }
        public BufferManager BufferManager { get; private set; }
        public int MaxReceivedMessageSize { get; private set; }

        public PdbPipeRequestChannelFactory(PdbPipeTransportBindingElement bindingElement, BindingContext context)
            : base(context.Binding)
        {
            // Takes the encoder from the factory of the binding's message-encoding element, so the
            // binding must contain such an element for this chain of calls to succeed.
            Encoder = context.Binding.Elements.Find<MessageEncodingBindingElement>().CreateMessageEncoderFactory().Encoder;
            MaxReceivedMessageSize = (int)bindingElement.MaxReceivedMessageSize;
            // Each pooled buffer is capped at the maximum received size, so one buffer can hold
            // the largest reply the channels accept.
            BufferManager = BufferManager.CreateBufferManager(bindingElement.MaxBufferPoolSize, MaxReceivedMessageSize);
        }

        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            return new PdbPipeRequestChannel(this, address, via);
        }

        /// <summary>
        /// The factory itself needs no work to open, because each channel connects its own pipe in
        /// its own OnOpen.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Wraps an already completed task as an IAsyncResult, so BeginOpen callers still get
            // their callback and state.
            return Task.FromResult(true).AsApm(callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
        }
    }

    /// <summary>
    /// Writes each request, encoded by the binding's encoder, as one pipe message, and reads the
    /// reply the same way. Requests on one channel take turns on its pipe.
    /// </summary>
    public class PdbPipeRequestChannel : ChannelBase, IRequestChannel
    {
        protected PdbPipeRequestChannelFactory m_Factory;
        protected NamedPipeClientStreamEnh m_Stream;

        public EndpointAddress RemoteAddress { get; private set; }
        public Uri Via { get; private set; }

        public PdbPipeRequestChannel(PdbPipeRequestChannelFactory factory, EndpointAddress address, Uri via)
            : base(factory)
        {
            m_Factory = factory;
            RemoteAddress = address;
            Via = via;
        }

        public Message Request(Message message)
        {
            return Request(message, DefaultSendTimeout);
        }

        public Message Request(Message message, TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();
            try
            {
                // The lock keeps one request's write and its reply read together, so concurrent
                // callers on a channel cannot interleave frames or take each other's replies.
                lock (m_Stream)
                {
                    PdbPipeReplyChannelListener.WriteMessage(m_Stream, message, m_Factory.Encoder);
                    // The timeout is set after the write, so it bounds only the wait for the
                    // reply.
                    m_Stream.ReadTimeout = PdbPipeReplyChannelListener.ToTimeoutMs(timeout);
                    return PdbPipeReplyChannelListener.ReadMessage(m_Stream, m_Factory.Encoder, m_Factory.BufferManager, m_Factory.MaxReceivedMessageSize);
                }
            }
            catch (IOException ex)
            {
                // Pipe failures surface as CommunicationException, the type WCF callers handle for
                // transport faults, with the IOException kept as the inner exception.
                throw new CommunicationException(string.Format("The pipe to {0} was closed: {1}", Via, ex.Message), ex);
            }
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
        {
            return BeginRequest(message, DefaultSendTimeout, callback, state);
        }

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Runs the blocking Request on a thread-pool thread; EndRequest casts the returned
            // IAsyncResult back to Task<Message>, so the two must stay paired.
            return Task.Run(() => Request(message, timeout)).AsApm(callback, state);
        }

        public Message EndRequest(IAsyncResult result)
        {
            return ((Task<Message>)result).WaitAndUnwrapException();
        }

        /// <summary>
        /// Connects to the pipe that the endpoint address names.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
            // The pipe name comes from the same listener helper the service side uses, so both
            // compute it the same way from the URI.
            string pipeName = PdbPipeReplyChannelListener.GetPipeName(Via);
            try
            {
                m_Stream = new NamedPipeClientStreamEnh(pipeName, true);
            }
            catch (Exception ex)
            {
                // Any failure to connect, whatever its type, is reported as
                // EndpointNotFoundException naming the pipe.
                throw new EndpointNotFoundException(string.Format("No service listens on pipe \"{0}\": {1}", pipeName, ex.Message), ex);
            }
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return Task.Run(() => { OnOpen(timeout); return true; }).AsApm(callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            ((Task<bool>)result).WaitAndUnwrapException();
        }

        /// <summary>
        /// Closes the pipe, so the service sees its client leave.
        /// </summary>
        protected override void OnClose(TimeSpan timeout)
        {
            // Close and abort do the same thing here: they release the pipe.
            OnAbort();
        }

        protected override void OnAbort()
        {
            if (m_Stream != null)
                m_Stream.Dispose();
            // Clearing the field makes a second Close or Abort do nothing.
            m_Stream = null;
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Closes synchronously before returning a completed result, so OnEndClose has nothing
            // left to wait for.
            OnClose(timeout);
            return Task.FromResult(true).AsApm(callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
        }
    }
}
