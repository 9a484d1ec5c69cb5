using System;
using System.Net;
using System.Threading;

using CmnGeneral;
using TcpWebProxy_Client;

namespace TcpWebProxy_Connector
{
  //******************************************************************************
  /// <summary>
  /// Starts a ServerConnector or a ClientConnector and runs until stopped:
  ///   --proxy=URL --server=DESCRIPTION --port=N [--address=HOST]
  ///   --proxy=URL --client=DESCRIPTION --port=N [--listen=N]
  /// </summary>
  public class Program
  {
    //****************************************************************************
    public static int Main(string[] args)
    {
      string proxy = null, server = null, client = null, address = "localhost";
      int port = -1, listen = -1;
      foreach( var arg in args )
      {
        var info = new _CommandLineExtensions.ArgumentInfo(arg);
        if( info.IsMatch("proxy") ) proxy = info.Value;
        else if( info.IsMatch("server") ) server = info.Value;
        else if( info.IsMatch("client") ) client = info.Value;
        else if( info.IsMatch("address") ) address = info.Value;
        else if( info.IsMatch("port") ) port = int.Parse(info.Value);
        else if( info.IsMatch("listen") ) listen = int.Parse(info.Value);
      }
      if( proxy == null || port < 0 || (server == null) == (client == null) )
      {
        Console.Error.WriteLine("Usage: TcpWebProxy_Connector.exe --proxy=URL --server=DESCRIPTION --port=N [--address=HOST]");
        Console.Error.WriteLine("       TcpWebProxy_Connector.exe --proxy=URL --client=DESCRIPTION --port=N [--listen=N]");
        return 1;
      }

      // Each connection handler keeps several calls to the proxy outstanding, more than the two
      // connections per host that are allowed by default.
      ServicePointManager.DefaultConnectionLimit = 1000;
      if( server != null )
      {
        new ServerConnector(proxy, server, port, address);
        Console.WriteLine("Publishing {0} port {1} as \"{2}\" through {3}", address, port, server, proxy);
      }
      else
      {
        new ClientConnector(proxy, client, port, listen);
        Console.WriteLine("Listening on port {0} for \"{1}\" port {2} through {3}", listen < 0 ? port : listen, client, port, proxy);
      }
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }
  } // end of class Program

} // end of namespace TcpWebProxy_Connector
