using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using CmnGeneral;
using DebugHelp = CmnGeneral.DebugHelp;
using TcpWebProxy_Interface;
using TcpWebProxy_API;

namespace TcpWebProxy_Client
{
  //******************************************************
  /// <summary>
  /// This class will be used by the ClientDevice to request
  /// raw data from the ClientProxy and will also be constructed
  /// and deconstructed and handle connection tasks with the ClientProxy.
  /// 
  /// This implements a simple socket that doesn't require implementation
  /// of any networking classes/methods.
  /// </summary>
  public class ProxySocket : ConnectionHandler
  {
    protected string      m_TargetDescription;
    protected int         m_TargetPort;
    /// <summary>
    /// Each queue is also the lock object that guards it and its matching signal.
    /// </summary>
    protected CommBuffer  m_RecvQueue = new CommBuffer(32768);
    protected CommBuffer  m_SendQueue = new CommBuffer(32768);
    /// <summary>
    /// Set while m_RecvQueue holds data. It is null once disposed, and Recv and FlushInput treat
    /// null as ObjectDisposedException.
    /// </summary>
    protected ManualResetEventSlim m_RecvDataAvailable = new ManualResetEventSlim();
    /// <summary>
    /// Non-null only while the forwarding loop waits for data to send. Send completes it and
    /// Dispose faults it.
    /// </summary>
    protected TaskCompletionSource<Object> m_SendDataAvailable;
    /// <summary>
    /// The forwarding loop's wait for room in m_RecvQueue. Recv and FlushInput complete it and
    /// Dispose faults it.
    /// </summary>
    protected TaskCompletionSource<Object> m_RecvSpaceAvailable;

    public int BytesToSend { get { lock(m_SendQueue) return m_SendQueue.ContentLength; } }
    public int TargetPort { get { return m_TargetPort; } }
    //******************************************************
    /// <summary>
    /// Constructs a ProxySocket
    /// </summary>
    public ProxySocket(
      string          proxyEndpoint,
      string          targetDescription,
      int             targetPort) : base(
        proxyEndpoint,
        string.Format(
          "ProxySocket for target \"{0}\" port {1}",
          targetDescription,
          targetPort
        )
      )
    {
      m_TargetDescription = targetDescription;
      m_TargetPort = targetPort;

      // Connect and forwarding start in the background. Until then, Send only queues data and Recv
      // blocks until data arrives. If they fail, the socket is disposed, so Recv throws
      // ObjectDisposedException.
      StartAsync().ContinueWith(t => {
        DebugHelp.StdException(log, t.Exception, "[{0}] Unable to start", m_HandlerName);
        Dispose();
      }, TaskContinuationOptions.OnlyOnFaulted);
    }
    //******************************************************
    /// <summary>
    /// This ensures that the CommBuffers are cleaned up correctly
    /// </summary>
    protected override void Dispose(bool bDisposing)
    {
      if( bDisposing )
      {
        lock(m_RecvQueue)
        {
          if(m_RecvDataAvailable != null)
          {
            // Setting before disposal wakes any Recv blocked on this event. That Recv then finds
            // the field null and throws ObjectDisposedException.
            m_RecvDataAvailable.Set();
            m_RecvDataAvailable.Dispose();
            m_RecvDataAvailable = null;
          }
          if(m_RecvSpaceAvailable != null)
            m_RecvSpaceAvailable.TrySetException(new ObjectDisposedException("ProxySocket"));
        }

        lock(m_SendQueue)
        {
          if(m_SendDataAvailable != null)
          {
            // Faulting the pending read makes the forwarding loop close the proxy socket and exit.
            m_SendDataAvailable.TrySetException(new ObjectDisposedException("ProxySocket"));
            m_SendDataAvailable = null;
          }
        }
      }

      base.Dispose(bDisposing);
    }
    //*******************************************************
    /// <summary>
    /// This just gets the current data in the queue, does
    /// not wait.
    /// </summary>
    protected int GetRecvData(byte[] buffer, int offset, int count)
    {
      // Callers must hold the m_RecvQueue lock. The event is reset once the queue is drained, so
      // the next Recv blocks. The room made wakes a delivery waiting for it.
      int result = m_RecvQueue.Dequeue(buffer, offset, count);
      if( m_RecvQueue.Empty )
        m_RecvDataAvailable.Reset();
      if( m_RecvSpaceAvailable != null )
        m_RecvSpaceAvailable.TrySetResult(null);
      return result;
    } // end of GetRecvData()
    //******************************************************
    /// <summary>
    /// This gets data received from our socket, it does block
    /// by default. If there is data already available, this will
    /// not block.
    /// </summary>
    public int Recv(byte[] buffer, int offset = 0, int count = -1,
      int timeoutMs = -1)
    {
      int result  = 0;
      if( buffer == null )
        throw new ArgumentNullException("buffer");
      if( offset < 0 || offset > buffer.Length )
        throw new ArgumentOutOfRangeException("offset");
      if( count > buffer.Length - offset )
        throw new ArgumentOutOfRangeException("count");
      // A negative count means the rest of the buffer after offset.
      if(count < 0)
        count = buffer.Length - offset;

      ManualResetEventSlim waitObject = null;

      lock( m_RecvQueue )
      {
        if( m_RecvDataAvailable == null )
          throw new ObjectDisposedException("ProxySocket");

        if(m_RecvQueue.Empty)
        {
          // The wait happens outside the lock so m_LocalWriteAsync can take the lock and set the
          // event.
          waitObject = m_RecvDataAvailable;
        }
        else
          result = GetRecvData(buffer, offset, count);
      }

      if( waitObject != null )
      {
        // After a timeout the queue may still be empty, and then Recv returns 0.
        waitObject.Wait(timeoutMs);
        lock( m_RecvQueue )
        {
          if( m_RecvDataAvailable == null )
            throw new ObjectDisposedException("ProxySocket");

          if(!m_RecvQueue.Empty)
          result = GetRecvData(buffer, offset, count);
        }
      }

      return result;
    }
    //******************************************************
    /// <summary>
    /// This sends data from our buffer to the proxy
    /// </summary>
    public int Send( byte[] buffer, int offset = 0, int count = -1 )
    {
      if( buffer == null )
        throw new ArgumentNullException("buffer");
      if(offset < 0 || offset > buffer.Length)
        throw new ArgumentOutOfRangeException("offset");
      if(count > buffer.Length - offset)
        throw new ArgumentOutOfRangeException("count");
      if(count < 0)
        count = buffer.Length - offset;

      int result;
      lock( m_SendQueue )
      {
        // The result is what Enqueue reports, so callers should compare it with count.
        result = m_SendQueue.Enqueue(buffer, offset, count);
        offset += result;
        count -= result;
        // Only a read that found the queue empty leaves a waiter here to complete.
        if(m_SendDataAvailable != null)
          m_SendDataAvailable.TrySetResult(null);
      }

      return result;
    } // end of Send()
    //****************************************************************************
    /// <summary>
    /// Flushes the input buffer. Any subsequent use of Recv() will
    /// wait until new data has been received.
    /// </summary>
    public void FlushInput()
    {
      lock( m_RecvQueue )
      {
        if( m_RecvDataAvailable == null )
          throw new ObjectDisposedException("ProxySocket");

        m_RecvQueue.Clear();
        m_RecvDataAvailable.Reset(); // wait will be satisfied on next receive data
        if( m_RecvSpaceAvailable != null )
          m_RecvSpaceAvailable.TrySetResult(null);
      }
    } // end of FlushInput()
    //****************************************************************************
    /// <summary>
    /// This begins the connection handling operations for this object
    /// </summary>
    /// <returns>Task that is completed when the connection handling
    /// has been started.</returns>
    protected async Task StartAsync()
    {
      using( var profiler0 = new Profiler(
        "Creating a new proxy client for ProxySocket",
        maxTimeMs: 250) )
      {
        m_ProxyClient = new TcpWebProxyClient(m_ProxyEndpoint);
      }

      // step 1:
      using( var profiler1 = new Profiler(
        "Connect to a listener from the ProxySocket",
        maxTimeMs: 250) )
      {
        m_SocketID = await m_ProxyClient.ConnectAsync(
          new Listener()
          {
            Description = m_TargetDescription,
            Port = m_TargetPort,
          }
        );
      }

      // step 2:
      byte[] tcpBuffer = new byte[64 * 1024];
      m_LocalReadAsync = async () => {
        Packet result = new Packet();
        Task sendDataAvailable = null;
        lock( m_SendQueue )
        {
          // The empty check and the new waiter are made under the same lock Send uses, so data
          // sent between them can't be missed.
          if( m_SendQueue.Empty )
          {
            m_SendDataAvailable = new TaskCompletionSource<Object>();
            sendDataAvailable = m_SendDataAvailable.Task;
          }
          else
          {
            int count = m_SendQueue.Dequeue(tcpBuffer, 0, -1);

            if(m_SendQueue.Empty)
              m_SendDataAvailable = null;

            result.Data = new byte[count];
            Buffer.BlockCopy(tcpBuffer, 0, result.Data, 0, count);
            // Sequence is set to 1, but the loop inspects only Data on local reads.
            result.Sequence = 1;
          }
        }

        // The await is outside the lock so Send can take the lock to complete the waiter.
        if( sendDataAvailable != null ) // outside lock
        {
          // If Dispose faulted the waiter, this await throws and the loop closes the socket.
          await sendDataAvailable;

          // we assume data is now ready
          lock( m_SendQueue )
          {
            int count = m_SendQueue.Dequeue(tcpBuffer, 0, -1);

            if(m_SendQueue.Empty)
              m_SendDataAvailable = null;

            result.Data = new byte[count];
            Buffer.BlockCopy(tcpBuffer, 0, result.Data, 0, count);
            result.Sequence = 1;
          }
        }

        return result;
      };
      // Delivered blocks are appended to the receive queue and wake any waiting Recv. What doesn't
      // fit waits until Recv or FlushInput makes room, so the loop takes no more from the proxy.
      m_LocalWriteAsync = async (buffer) => {
        int offset = 0;
        while( true )
        {
          Task recvSpaceAvailable;
          lock(m_RecvQueue)
          {
            if( m_RecvDataAvailable == null )
              throw new ObjectDisposedException("ProxySocket");
            offset += m_RecvQueue.Enqueue(buffer, offset, buffer.Length - offset);
            m_RecvDataAvailable.Set();
            if( offset == buffer.Length )
              return;
            m_RecvSpaceAvailable = new TaskCompletionSource<Object>(
              TaskCreationOptions.RunContinuationsAsynchronously);
            recvSpaceAvailable = m_RecvSpaceAvailable.Task;
          }

          // The await is outside the lock so Recv can take the lock to complete the waiter.
          await recvSpaceAvailable;
        }
      };

      await base.StartAsync();
    } // end of StartAsync()
    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class ProxySocket

}
