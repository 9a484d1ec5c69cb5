using System;
using System.Net.Sockets;
using System.Reflection;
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
  /// This class actually handles the connection from the TCP client
  /// thru the proxy and to the device.
  /// </summary>
  /// <remarks>
  /// The StartAsync() method must be called after constructing the object.
  /// The forwarding of data in both directions runs on an independent
  /// task.
  /// </remarks>
  public class ClientHandler : TcpClientHandler
  {
    protected string    m_TargetDescription;
    protected int       m_TargetPort;

    //******************************************************
    /// <summary>
    /// Constructs a client handler
    /// </summary>
    public ClientHandler(
      string          proxyEndpoint,
      string          targetDescription,
      int             targetPort,
      TcpClient       tcpClient) : base(
        proxyEndpoint,
        string.Format(
          "ClientHandler for target \"{0}\" port {1}",
          targetDescription,
          targetPort
        )
      )
    {
      m_TargetDescription = targetDescription;
      m_TargetPort = targetPort;
      // The accepted client is stored now, but its stream is opened only in the base StartAsync,
      // so StartAsync must follow construction.
      m_TcpClient = tcpClient;
    }
    //******************************************************
    /// <summary>
    /// This gets a unique guid for this socket, and intializes
    /// all tasks need to "connect" on the proxy server.
    /// </summary>
    /// <remarks>
    /// It is necessary to set the m_TcpClient.ReceiveTimeout
    /// value incase the client closes the connection improperly
    /// (e.g. just shuts off power without closing the connection)
    /// </remarks>
    public async Task StartAsync()
    {
      using( var profiler1 = new Profiler(
        "Connect to a listener from the client handler",
        maxTimeMs: 250) )
      {
        // This proxy client only obtains the socket ID and is disposed right after. The forwarding
        // loop creates its own.
        using( var proxyClient = new TcpWebProxyClient(m_ProxyEndpoint) )
        {
          // Every later SendAsync, ReceiveAsync and CloseAsync for this connection uses the socket
          // ID returned here.
          m_SocketID = await proxyClient.ConnectAsync(
            new Listener()
            {
              Description = m_TargetDescription,
              Port = m_TargetPort,
            }
          );
        }
      }
      // 30 minute timeout
      m_TcpClient.ReceiveTimeout = 30 * 60 * 1000;
      // The timeout set above is 30 * 60 * 1000 = 1,800,000 ms. This call returns as soon as the
      // forwarding task has been started.
      await base.StartAsync();
    } // end of StartAsync()
    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class ClientHandler


} // end of namespace TcpWebProxy_Client
