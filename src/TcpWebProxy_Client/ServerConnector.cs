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
	/// Instances: -----(a)-------
	/// Execution: -(1)> ---------
  ///                ---(2)-----
	///                ---(2)-----
  ///
  /// Task:      x--(m)-x --------
  ///            ------(n)-- ------
	/// For each socket: --(d)-- --(e)-- --(f)--
	/// Protocol:   Accept  -Connect--   data
	/// </code>
	/// </para><para>
  /// Notes:
	/// - (a) This is our Http polling for a Client request from the Device
	/// - (c) This is our TcpClient connecting to the designated address and port
	/// - (d) When a connection is accepted, we connect the TcpClient (c)
  /// - (e) The local side handler handles forwarding data from the Device
  ///       to the designated address and port.
	/// - (f) The proxy side handler, which will receive data from the ProxySocket
	///   and provide that data to the local client, but we don't support that now
  ///
  /// Legend:
  ///      -(#)-> -- A start of an invidual thread
  ///      -(x)-- -- End of an individual thread
  ///      ------ -- Time that is occurring
	/// </para></remarks>
  public class ServerConnector : IDisposable
  {
    protected string        m_ProxyEndpoint;
    protected string        m_ServerDescription;
    protected string        m_ConnectAddress;
    protected int           m_ConnectPort;
    /// <summary>
    /// Checked only at the top of each polling iteration, so a pending AcceptAsync still runs to
    /// completion after Dispose.
    /// </summary>
    protected bool          m_bRun = true;
    //****************************************************************************
    /// <summary>
    /// Constructor for ServerConnector object
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability",
      "CA2008:Do not create tasks without passing a TaskScheduler"
    )]
    public ServerConnector(
      string          proxyEndpoint,
      string          serverDescription,
      int             connectPort,
      string          connectAddress = "localhost"
    )
    {
      m_ProxyEndpoint = proxyEndpoint;
      m_ServerDescription = serverDescription;
      m_ConnectPort = connectPort;
      m_ConnectAddress = connectAddress;

      // Two loops keep two accepts outstanding, so one can start a handler while the other waits.
      // The returned tasks are not kept.
      PollingLoopAsync(1);
      PollingLoopAsync(2);
    } // end of ServerConnector()
    //****************************************************************************
    /// <summary>
    /// The finalizer
    /// </summary>
    ~ServerConnector()
    {
      Dispose(false);
    }
    //****************************************************************************
    /// <summary>
    /// Properly cleans up any resources
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    //****************************************************************************
    /// <summary>
    /// Stops the polling loops
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
      // Also reached from the finalizer. Clearing the flag stops both loops at their next
      // iteration.
      m_bRun = false;
    }
    //****************************************************************************
    /// <summary>
    /// This polls the proxy server for connections and starts a
    /// server handler for each accepted connection.
    /// </summary>
    /// <remarks>Suppressed: This task will run until the object
    /// is disposed
    /// </remarks>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability",
      "CA2008:Do not create tasks without passing a TaskScheduler"
    )]
    protected async Task PollingLoopAsync(
      int loopID
    )
    {
      log.DebugFormat("Starting polling loop {0}", loopID);
      TcpWebProxyClient proxyClient = null;
      while (m_bRun)
      {
        try
        {
          // A new proxy client is created after any failure, because the catch below disposes the
          // old one.
          if( proxyClient == null )
          {
            proxyClient = new TcpWebProxyClient(m_ProxyEndpoint);
          }

          log.DebugFormat("Loop {0} waiting for connection...", loopID);
          var socketID = await proxyClient.AcceptAsync(
            m_ServerDescription,
            m_ConnectPort);

          // An empty ID means the accept returned without a connection, and the loop simply polls
          // again.
          if (socketID != Guid.Empty)
          {
            log.DebugFormat("Loop {0} accepted a connection on socket {1}",
              loopID, socketID);

            using( var profiler1 = new Profiler(
              "Start a new server handler",
              maxTimeMs: 250) )
            {
              // The accepted socket ID is handed over, so this handler needs no Connect of its
              // own.
              var handler = new ServerHandler(
                m_ProxyEndpoint,
                socketID,
                m_ConnectAddress,
                m_ConnectPort);
              try
              {
                // ServerHandler.StartAsync connects synchronously to the local service, so this
                // loop waits for that connect before accepting again.
                await handler.StartAsync();
              }
              catch(Exception ex)
              {
                DebugHelp.StdException(log, ex, "Unable to start server handler");
                handler.Dispose();
                // The caller's connection ends just as when the server closes it.
                await proxyClient.CloseAsync(socketID);
              }
            }
          }
        }
        catch (Exception ex)
        {
          // After any error the proxy client is discarded, and the loop retries at once with a new
          // one.
          DebugHelp.StdException(log, ex, "Error in polling loop {0}", loopID);
          if( proxyClient != null )
          {
            proxyClient.Dispose();
            proxyClient = null;
          }
        }
      }
      if( proxyClient != null )
        proxyClient.Dispose();
    } // end of PollingLoopAsync()
    //****************************************************************************
    /// logger for all logging in this class
    private static readonly ILog log = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

  } // end of class ServerConnector

} // end of namespace TcpWebProxy_Client
