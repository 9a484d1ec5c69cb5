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
  /// This class actually handles the connection from the proxy
  /// to the designated TCP server.
  /// </summary>
  /// <remarks>
  /// The StartAsync() method must be called after constructing the object.
  /// The forwarding of data in both directions runs on an independent
  /// task.
  /// </remarks>
  public class ServerHandler : TcpClientHandler
  {
    protected string        m_ConnectAddress;
    protected int           m_ConnectPort;
    //****************************************************************************
    /// <summary>
    /// Constructs a server handler
    /// </summary>
    public ServerHandler(
      string          proxyEndpoint,
      Guid            socketID,
      string          connectAddress,
      int             connectPort) : base(
        proxyEndpoint,
        string.Format(
          "ServerHandler for socket {0} connecting to {1} port {2}",
          socketID,
          connectAddress,
          connectPort
        )
      )
    {
      // The ID comes from ServerConnector's accept, whereas ClientHandler obtains one through
      // ConnectAsync.
      m_SocketID = socketID;
      m_ConnectAddress = connectAddress;
      m_ConnectPort = connectPort;
    }
    //******************************************************
    /// <summary>
    /// Gets called by an instance of ServerConnector
    /// </summary>
    /// <remarks>
    /// It is necessary to set the m_TcpClient.ReceiveTimeout
    /// value incase the client closes the connection improperly
    /// (e.g. just shuts off power without closing the connection)
    /// </remarks>
    public new Task StartAsync()
    {
      using( var profiler1 = new Profiler(
        "Connect to the device from the server handler",
        maxTimeMs: 250) )
      {
        // The TcpClient constructor connects synchronously and throws SocketException if the
        // service can't be reached. ServerConnector then disposes the handler.
        m_TcpClient = new TcpClient(m_ConnectAddress, m_ConnectPort);
      }
      // 5 minute timeout
      m_TcpClient.ReceiveTimeout = 5 * 60 * 1000;
      // The timeout set above is 5 * 60 * 1000 = 300,000 ms, and the base applies it to its
      // asynchronous reads. The new keyword hides the base method, so this version runs only when
      // called through a ServerHandler reference.
      return base.StartAsync();
    } // end of StartAsync()
    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class ServerHandler


} // end of namespace TcpWebProxy_Client
