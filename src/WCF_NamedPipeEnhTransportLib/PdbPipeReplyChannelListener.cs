using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

using log4net;

using CmnGeneral;
using WCF_NamedPipeEnhLib;

namespace WCF_NamedPipeEnhTransportLib
{
    /// <summary>
    /// Service side of the transport: accepts reply channels on the clients' pipes to the name
    /// that the listen address gives. The dispatcher closes a reply channel after each call, so a
    /// pipe whose client is still there comes back here and gets the next channel.
    /// </summary>
    public class PdbPipeReplyChannelListener : ChannelListenerBase<IReplyChannel>
    {
        protected Uri m_Uri;
        protected string m_PipeName;
        protected string m_RestrictClientsDir;
        /// <summary>
        /// The server instance that waits for the next client.
        /// </summary>
        protected NamedPipeServerStreamEnh m_Pending;
        /// <summary>
        /// Pipes with a client, handed back by closed channels.
        /// </summary>
        protected Queue<NamedPipeServerStreamEnh> m_Connected = new Queue<NamedPipeServerStreamEnh>();

        public MessageEncoder Encoder { get; private set; }
        public BufferManager BufferManager { get; private set; }
        public int MaxReceivedMessageSize { get; private set; }

        public PdbPipeReplyChannelListener(PdbPipeTransportBindingElement bindingElement, BindingContext context, string restrictClientsDir)
            : base(context.Binding)
        {
            m_Uri = new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress);
            m_PipeName = GetPipeName(m_Uri);
            m_RestrictClientsDir = restrictClientsDir;
            Encoder = context.Binding.Elements.Find<MessageEncodingBindingElement>().CreateMessageEncoderFactory().Encoder;
            MaxReceivedMessageSize = (int)bindingElement.MaxReceivedMessageSize;
            BufferManager = BufferManager.CreateBufferManager(bindingElement.MaxBufferPoolSize, MaxReceivedMessageSize);
        }

        public override Uri Uri
        {
            get { return m_Uri; }
        }

        /// <summary>
        /// PDB.pipe://host/path names the pipe "host/path".
        /// </summary>
        public static string GetPipeName(Uri uri)
        {
            return (uri.Host + uri.AbsolutePath).Replace('\\', '/');
        }

        public static int ToTimeoutMs(TimeSpan timeout)
        {
            return timeout.TotalMilliseconds >= int.MaxValue ? -1 : (int)timeout.TotalMilliseconds;
        }

        /// <summary>
        /// Writes the message as one pipe message of its encoded length. A message larger than the
        /// reader allows fails at the reader, with IOException.
        /// </summary>
        public static void WriteMessage(PipeStreamEnh stream, Message message, MessageEncoder encoder)
        {
            var data = new MemoryStream();
            encoder.WriteMessage(message, data);
            stream.Write(data.GetBuffer(), 0, (int)data.Length);
        }

        /// <summary>
        /// Reads one pipe message; a message larger than maxMessageSize fails with IOException.
        /// </summary>
        public static Message ReadMessage(PipeStreamEnh stream, MessageEncoder encoder, BufferManager bufferManager, int maxMessageSize)
        {
            byte[] buffer = bufferManager.TakeBuffer(maxMessageSize);
            int count = stream.Read(buffer, 0, maxMessageSize);
            if (count == 0)
                throw new IOException("The pipe was closed!");
            // A longer message fills the buffer, and its rest waits in the pipe.
            if (count == maxMessageSize && stream.GetPendingMessageSize() > 0)
                throw new IOException(string.Format("The message is larger than {0} bytes!", maxMessageSize));
            return encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, count), bufferManager);
        }

        /// <summary>
        /// Waits for a client, and refuses those whose process doesn't run from the restricted
        /// directory. Returns null when the time runs out or the listener closes.
        /// </summary>
        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            DateTime end = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            while (State == CommunicationState.Opened && DateTime.UtcNow < end)
            {
                lock (m_Connected)
                {
                    if (m_Connected.Count > 0)
                        return new PdbPipeReplyChannel(this, m_Connected.Dequeue());
                }
                // A close of the listener ends the wait too.
                if (!m_Pending.WaitForConnection(50) || State != CommunicationState.Opened)
                    continue;

                var stream = m_Pending;
                if (m_RestrictClientsDir != null && !IsClientAllowed(stream))
                {
                    stream.DisconnectClient();
                    continue;
                }
                m_Pending = new NamedPipeServerStreamEnh(m_PipeName, true);
                return new PdbPipeReplyChannel(this, stream);
            }
            return null;
        }

        /// <summary>
        /// Takes back the pipe of a closed channel: it waits for its client's next request, unless
        /// the client has gone or the listener is closing, when the pipe is closed.
        /// </summary>
        public void Release(NamedPipeServerStreamEnh stream, bool bClientGone)
        {
            lock (m_Connected)
            {
                if (bClientGone || State != CommunicationState.Opened)
                    stream.Dispose();
                else
                    m_Connected.Enqueue(stream);
            }
        }

        protected bool IsClientAllowed(NamedPipeServerStreamEnh stream)
        {
            string path;
            try
            {
                path = stream.GetClientProcessPath();
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex, "Refused a client of pipe \"{0}\"", m_PipeName);
                return false;
            }
            if (path.Contains(m_RestrictClientsDir))
                return true;
            log.WarnFormat("Refused client \"{0}\" of pipe \"{1}\": not in \"{2}\"", path, m_PipeName, m_RestrictClientsDir);
            return false;
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return Task.Run(() => OnAcceptChannel(timeout)).AsApm(callback, state);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return ((Task<IReplyChannel>)result).WaitAndUnwrapException();
        }

        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates the first server instance, so clients can connect as soon as the service is open.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
            m_Pending = new NamedPipeServerStreamEnh(m_PipeName, true);
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            OnOpen(timeout);
            return Task.FromResult(true).AsApm(callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
        }

        /// <summary>
        /// Lets the waiting clients go and closes every server instance, so the pipe name is free.
        /// </summary>
        protected override void OnClose(TimeSpan timeout)
        {
            lock (m_Connected)
            {
                while (m_Connected.Count > 0)
                    m_Connected.Dequeue().Dispose();
                m_Pending.Dispose();
            }
        }

        protected override void OnAbort()
        {
            OnClose(TimeSpan.Zero);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            OnClose(timeout);
            return Task.FromResult(true).AsApm(callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
