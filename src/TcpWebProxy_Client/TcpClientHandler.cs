using System;
using System.Net.Sockets;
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
  //******************************************************************************
  /// <summary>
  /// This is a conneciton handler that handles a connections to
  /// a TcpClient, and will come from either side of the proxy-local
  /// connection.
  /// </summary>
  public class TcpClientHandler : ConnectionHandler
  {
    protected TcpClient          m_TcpClient;
    protected System.IO.Stream   m_Stream;
    //****************************************************************************
    /// <summary>
    /// For building this generic connection handler.
    /// </summary>
    public TcpClientHandler(
      string          proxyEndpoint,
      string          handlerName) : base(
        proxyEndpoint,
        handlerName
      ) { }
    //****************************************************************************
    /// <summary>
    /// This typically just ensures the pipe is closed.
    /// </summary>
    protected override void Dispose(bool bDisposing)
    {
      if( bDisposing )
      {
        // The stream is disposed before the client that owns it. Both fields are nulled, so a
        // second Dispose does nothing.
        if(m_Stream != null)
        {
          m_Stream.Dispose();
          m_Stream = null;
        }

        if(m_TcpClient != null)
        {
          m_TcpClient.Close();
          m_TcpClient = null;
        }
      }
      base.Dispose(bDisposing);
    }
    //******************************************************
    /// <summary>
    /// This begins the connection handling operations for this object
    /// </summary>
    /// <remarks>Since a TCP client's connection will be terminated
    /// from the proxy (or remotely), the local read will end or
    /// receive an exception here. This ensures the proxy socket and
    /// the connection handling task are terminated.
    /// </remarks>
    protected new Task StartAsync()
    {
      // One 64 KB buffer serves every read. This works because the loop keeps only one local read
      // pending, and each read copies its bytes out before returning.
      byte[] tcpBuffer = new byte[64 * 1024];
      // m_TcpClient must already be connected here, or GetStream throws.
      m_Stream = m_TcpClient.GetStream();
      // ReceiveTimeout covers only synchronous reads, so it is applied to each read here; 0 means
      // no timeout. A read that times out ends the connection like a failed one.
      int receiveTimeout = m_TcpClient.ReceiveTimeout;
      m_LocalReadAsync = async () => {
        var read = m_Stream.ReadAsync(
          tcpBuffer, 0, tcpBuffer.Length);
        using( var timeout = new CancellationTokenSource() )
        {
          if( receiveTimeout > 0 &&
            await Task.WhenAny(read, Task.Delay(receiveTimeout, timeout.Token)) != read )
            throw new TimeoutException("No data from the TCP connection in time");
          timeout.Cancel();
        }
        int count = await read;
        var result = new Packet();
        // A read of 0 bytes is end of stream, and null Data tells the loop the local side closed.
        if(count > 0)
        {
          result.Data = new byte[count];
          Buffer.BlockCopy(tcpBuffer, 0, result.Data, 0, count);
          result.Sequence = 1;
        }
        else
        {
          result.Data = null;
          result.Sequence = 1;
        }
        return result;
      };
      // The loop awaits each write before taking the next block, so blocks reach the stream in
      // sequence order.
      m_LocalWriteAsync = (buffer) => {
        return m_Stream.WriteAsync(buffer, 0, buffer.Length);
      };

      return base.StartAsync();
    } // end of StartAsync()
    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class TcpClientHandler
} // end of namespace TcpWebProxy_Client
