using System;
using System.Net;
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
  //******************************************************************************
  /// <summary>
  /// This is the class that responds to the TcpClient connectiona as a client
  /// </summary>
  /// <remarks><para>
  /// The following illustrates the entire connection, including the connection
	/// handler, the connection waiting for the connect message, and the handlers
	/// used to forward packets of data.
	/// </para><para>
	/// <code>
	/// Instances: -----(a)------- -----(c)------
	/// Execution: -(1)------------------------->
  ///                       -(2)-> -(3)-> -(4)->
  /// Task:       ----------(k)-> -(l)-> -(m)-->
	/// For each socket: --(d)-- --(e)-- --(f)--
	/// Protocol:  Connect  ---- data --   data
	/// </code>
	/// </para><para>
  /// Notes:
	/// - (a) This is our TcpListener that's started in the constructor, and we
  ///   wait for a connection from a local client.
  /// - (c) This is our http polling for a Client request from the Device
  /// - (b) This is the ProxySocket, our socket in CmdProcessor for comm
  ///   sending and receiving data processing commands.
	/// - (d) When a TCP client connects to (a), StartAsync() is called. This uses
	///   the information it receives with the Connect message from the ProxySocket
	///   so the Device knows what TCP client is connected.
	/// - (e) The local side of the handler responds to the local client sending
	///   data, and will send that data to the ProxySocket.
	/// - (f) The proxy side of the handler will receive data from the ProxySocket
	///   and provide that data to the local client.
  ///
  /// Legend:
  ///      -(#)-> -- A start of an invidual thread
  ///      -(x)-- -- End of an individual thread
  ///      ------ -- Time that is occurring
	/// </para></remarks>
  public class ClientConnector
  {
    //****************************************************************************
    /// <summary>
    /// Constructor for ClientConnector object
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", 
      "CA2008:Do not create tasks without passing a TaskScheduler"
    )]
    public ClientConnector(
      string          proxyEndpoint,
      string          targetDescription,
      int             targetPort,
      int             listenPort = -1,
      IPAddress       listenAddress = null
    )
    {
      // A negative listenPort, the default, means listen on the target's port number. For example,
      // targetPort 502 with no listenPort listens on 502.
      if( listenPort < 0 )
        listenPort = targetPort;
      // A null address listens on all local interfaces.
      if( listenAddress == null )
        listenAddress = IPAddress.Any;
      var tcpListener = new TcpListener(listenAddress, listenPort);
      // Start() runs in the constructor, so a port already in use throws SocketException to the
      // caller before the accept task exists.
      tcpListener.Start();
      // Local clients are accepted one at a time, and each one is handed to its own ClientHandler.
      Task.Run(async () => {
        while( true )
        {
          log.DebugFormat(
            "Waiting for a client to connect to target {0} port {1}...",
            targetDescription,
            targetPort);
          var tcpClient = await tcpListener.AcceptTcpClientAsync();
          using( var profiler1 = new Profiler(
            "Start a new client handler",
            maxTimeMs: 250) )
          {
            log.DebugFormat("Accepted a TCP connection");
            var handler = new ClientHandler(
              proxyEndpoint,
              targetDescription,
              targetPort,
              tcpClient);
            // The TcpClient now belongs to the handler, which closes it when disposed.
            tcpClient = null;
            try
            {
              // This awaits only the proxy Connect. Forwarding then runs on the handler's own
              // task, so the next accept waits only for this connect step.
              await handler.StartAsync();
            }
            catch(Exception ex)
            {
              DebugHelp.StdException(log, ex, "Unable to start client handler");
              // A failed start disposes the handler, which closes the accepted TcpClient and any
              // proxy client it created.
              handler.Dispose();
            }
            handler = null;
          }
          if(tcpClient != null)
            tcpClient.Close();
          tcpClient = null;
        }
      });
    }
    //****************************************************************************
    protected bool m_bRun = true;

    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class ClientConnector

} // end of namespace TcpWebProxy_Client
