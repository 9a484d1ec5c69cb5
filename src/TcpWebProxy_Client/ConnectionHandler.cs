using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

using log4net;

using CmnGeneral;
using DebugHelp = CmnGeneral.DebugHelp;

using TcpWebProxy_API;
using TcpWebProxy_Interface;

namespace TcpWebProxy_Client
{
  //******************************************************
  /// <summary>
  /// This class contains the connection handler, which is an async
  /// method that handles all incoming and outgoing data via the
  /// proxy server and ultimately the device.
  /// </summary>
  public class ConnectionHandler : IDisposable
  {
    /// <summary>
    /// A derived class must set m_SocketID, m_LocalReadAsync and m_LocalWriteAsync before
    /// StartAsync, because the loop uses them without checks.
    /// </summary>
    protected System.Guid                     m_SocketID;
    protected string                          m_ProxyEndpoint;
    protected string                          m_HandlerName;
    protected TcpWebProxyClient               m_ProxyClient;
    /// <summary>
    /// A local read returning a Packet with null or empty Data means the local side closed.
    /// </summary>
    protected Func<Task<Packet>>              m_LocalReadAsync;
    protected Func<byte[], Task>              m_LocalWriteAsync;
    //****************************************************************************
    /// <summary>
    /// Constructs a generic connection handler
    /// </summary>
    public ConnectionHandler(
      string          proxyEndpoint,
      string          handlerName
    )
    {
      m_ProxyEndpoint = proxyEndpoint;
      m_HandlerName = handlerName;
    }
    //****************************************************************************
    /// <summary>
    /// The finalizer
    /// </summary>
    ~ConnectionHandler()
    {
      // False skips m_ProxyClient, since a managed object may already have been finalized.
      Dispose(false);
    }
    //****************************************************************************
    /// <summary>
    /// Ensures all resources are released.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    //****************************************************************************
    /// <summary>
    /// This typically just ensures the pipe is closed.
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
      if( bDisposing && m_ProxyClient != null )
      {
        m_ProxyClient.Dispose();
      }
    }
    //****************************************************************************
    /// <summary>
    /// This just returns a completed task value
    /// </summary>
    private static Task m_CompletedTask = Task.FromResult(0);
    //****************************************************************************
    /// <summary>
    /// This begins the connection handling operations for this object
    /// </summary>
    /// <returns>A completed task; the connection handling continues
    /// on its own task.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", 
      "CA2008:Do not create tasks without passing a TaskScheduler"
    )]
    protected Task StartAsync()
    {
      using(var profiler = new Profiler(
        "Creating a new proxy client for connection handler",
        maxTimeMs: 250) )
      {
        // Each handler owns its own proxy client, and Dispose(true) releases it.
        m_ProxyClient = new TcpWebProxyClient(
          m_ProxyEndpoint
        );
      }

      log.DebugFormat(
        "[{0}] Initiating connection handler task for socket {1}",
        m_HandlerName,
        m_SocketID
      );

      // Forwarding runs here. StartAsync returns m_CompletedTask without waiting, so callers learn
      // only that the loop was started.
      Task.Run(async () => {
        try
        {
          log.DebugFormat(
            "[{0}] Starting connection handler for socket {1}",
            m_HandlerName,
            m_SocketID
          );

          uint nextSequence = 0;
          var proxyBufferMap = new Dictionary<uint, byte[]>();
          // Slot 0 holds the single pending local read. Slots 1 to 3 hold three concurrent proxy
          // receives, so replies can arrive out of order and are reordered by sequence number.
          var handlers = new Task<Packet>[4];
          while (true)
          {
            // A slot is refilled only after its result was consumed and the slot set to null, so
            // at most one local read is ever pending.
            if( handlers[0] == null )
              handlers[0] = m_LocalReadAsync();

            for( int call_select = 1; call_select < handlers.Length; call_select++ )
              if( handlers[call_select] == null )
                handlers[call_select] = m_ProxyClient.ReceiveAsync(m_SocketID);

            // WhenAny returns the finished task itself, so the slot is found by reference
            // comparison.
            var t = await Task.WhenAny(handlers);
            int handler_index = -1;
            for (int i = 0; i < handlers.Length; i++)
              if (t == handlers[i])
              {
                handler_index = i;
                break;
              }

            if( handler_index < 0 )
              throw new Exception("Unable to get handler index!");

            log.DebugFormat(
              "[{0}] Async call {1} has completed",
              m_HandlerName,
              handler_index
            );

            switch( handler_index )
            {
              // data from local TCP pipe
              case 0:
              {
                // A faulted local read closes the proxy socket and ends the loop. This includes
                // the ObjectDisposedException a disposed ProxySocket puts into its pending read.
                if(handlers[handler_index].Exception != null)
                {
                  log.InfoFormat(
                    "[{0}] Local read threw an exception: {1}",
                    m_HandlerName,
                    handlers[handler_index].Exception);
                  await m_ProxyClient.CloseAsync(m_SocketID);
                  return;
                }

                var data = handlers[handler_index].Result;
                handlers[handler_index] = null;

                // Null or empty Data is the local end-of-stream signal.
                if( data.Data == null || data.Data.Length == 0 )
                {
                  // connection closed gracefully
                  log.InfoFormat(
                    "[{0}] TCP connection closed gracefully.",
                    m_HandlerName
                  );
                  await m_ProxyClient.CloseAsync(m_SocketID);
                  return;
                }

                log.DebugFormat(
                  "[{0}] Sending {1} bytes to socket {2}",
                  m_HandlerName,
                  data.Data.Length,
                  m_SocketID
                );

                // send data to proxy
                await m_ProxyClient.SendAsync(m_SocketID, data.Data);
                break;
              }

              // data from proxy
              default:
              {
                var result = handlers[handler_index].Result;

                byte[] proxyData    = result.Data;
                var sequenceNumber  = result.Sequence;
                handlers[handler_index] = null;

                // A null payload with sequence 0 carries no data, so the slot is simply issued
                // again. A null payload with any other sequence means the remote side closed.
                if(proxyData == null )
                {
                  // SequenceNumber == 0 is filler to check if the
                  // Connection closed
                  if(sequenceNumber == 0)
                    continue;

                  // connection closed gracefully
                  log.InfoFormat(
                    "[{0}] Proxy connection closed gracefully.",
                    m_HandlerName
                  );

                  // Another pending receive may already hold data sent before the close, and its
                  // answer can come back later. Those receives are awaited and their data written
                  // in sequence order first; a failed one carries no data.
                  for( int i = 1; i < handlers.Length; i++ )
                  {
                    if( handlers[i] == null )
                      continue;
                    await Task.WhenAny(handlers[i]);
                    if( handlers[i].Status == TaskStatus.RanToCompletion && handlers[i].Result.Data != null )
                      proxyBufferMap.Add(handlers[i].Result.Sequence, handlers[i].Result.Data);
                  }
                  while( proxyBufferMap.TryGetValue(nextSequence, out proxyData) )
                  {
                    await m_LocalWriteAsync(proxyData);
                    nextSequence++;
                  }
                  return;
                }

                log.DebugFormat(
                  "[{0}] Received {1} bytes from socket {2} (sequence = {3})",
                  m_HandlerName,
                  proxyData.Length,
                  m_SocketID,
                  sequenceNumber
                );

                // Blocks are written strictly in sequence order starting at 0. For arrivals 2, 0,
                // 1: block 2 is held and block 0 is written. Then blocks 1 and 2 are written, and
                // nextSequence becomes 3. A repeated sequence number makes Add throw, which ends
                // the loop through the catch below.
                proxyBufferMap.Add(sequenceNumber, proxyData);
                while( proxyBufferMap.TryGetValue(nextSequence, out proxyData) )
                {
                  log.DebugFormat(
                    "[{0}] Sending {1} bytes from socket {2} (sequence = {3})",
                    m_HandlerName,
                    proxyData.Length,
                    m_SocketID,
                    nextSequence
                  );

                  // send data to TCP pipe
                  await m_LocalWriteAsync(proxyData);

                  proxyBufferMap.Remove(nextSequence);
                  nextSequence++;
                }
                break; // switch statement
              }
            }
          }
        }
        catch(Exception ex)
        {
          DebugHelp.StdException(log, ex,
            "[{0}] Error while processing the messages",
              m_HandlerName);
        }
        finally
        {
          // However the loop ends, this releases the proxy client. In derived classes it also
          // releases the local stream and TcpClient, or the ProxySocket signals.
          Dispose();
        }
      });
      return m_CompletedTask;
    } // end of StartAsync()
    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class ConnectionHandler

} // end of namespace TcpWebProxy_Client
