/*
 * Reads --url, --user and --password from the command line and refuses to start without a url. It
 * then hosts the Web API routes over HttpListener, with BSON formatting and a sign-in handler
 * built from the user and password, and sleeps forever so the host keeps serving.
 */
using System;
using System.Net.Http.Formatting;
using System.Threading;
using System.Web.Http;

using CmnGeneral;

namespace TcpWebProxy_Server
{
    /// <summary>
    /// The proxy server: mono TcpWebProxy_Server.exe --url=http://127.0.0.1:8080/ [--user=NAME --password=SECRET]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            string url = null;
            string user = null;
            string password = null;
            foreach (var arg in args)
            {
                var info = new _CommandLineExtensions.ArgumentInfo(arg);
                if (info.IsMatch("url"))
                    url = info.Value;
                else if (info.IsMatch("user"))
                    user = info.Value;
                else if (info.IsMatch("password"))
                    password = info.Value;
            }
            // An empty --url= counts as missing, and the process exits with code 1.
            if (string.IsNullOrEmpty(url))
            {
                Console.Error.WriteLine("Usage: TcpWebProxy_Server.exe --url=http://127.0.0.1:8080/ [--user=NAME --password=SECRET]");
                return 1;
            }

            using (var host = Start(url, user, password))
            {
                Console.WriteLine("Listening on {0}", url);
                // Sleep never returns normally, so the host is disposed only if this wait ends by
                // an exception.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// Starts serving the proxy on url; a null user accepts every caller's sign-in.
        /// </summary>
        public static HttpListenerHost Start(string url, string user, string password)
        {
            if (!url.EndsWith("/"))
                url += "/";
            var config = new HttpConfiguration();
            // A path such as API/TcpWebProxy/AcceptAsync picks the controller and the action by
            // name.
            config.Routes.MapHttpRoute("TcpWebProxy", "API/{controller}/{action}");
            config.Formatters.Add(new BsonMediaTypeFormatter());
            // The handler sees every request before any controller runs.
            config.MessageHandlers.Add(new TokenSignInHandler(user, password));

            var host = new HttpListenerHost(url, config);
            host.Start();
            return host;
        }
    }
}
