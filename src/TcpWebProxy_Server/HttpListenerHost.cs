using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

using log4net;

using CmnGeneral;

namespace TcpWebProxy_Server
{
    /// <summary>
    /// Serves a Web API configuration through System.Net.HttpListener: each request is turned into
    /// an HttpRequestMessage, sent through an HttpServer, and the response copied back. Requests
    /// run concurrently, so long polls don't hold up other calls.
    /// </summary>
    public class HttpListenerHost : IDisposable
    {
        protected HttpListener m_Listener = new HttpListener();
        protected HttpMessageInvoker m_Invoker;

        public HttpListenerHost(string url, HttpConfiguration config)
        {
            m_Listener.Prefixes.Add(url);
            m_Invoker = new HttpMessageInvoker(new HttpServer(config));
        }

        public void Start()
        {
            m_Listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        protected async Task AcceptLoopAsync()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception ex)
                {
                    // Closing the listener ends the wait with an exception.
                    log.Info("Stopped listening", ex);
                    return;
                }
                Task.Run(() => ProcessAsync(context));
            }
        }

        protected async Task ProcessAsync(HttpListenerContext context)
        {
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
                {
                    // Web API stops reading once the body it expects is complete, but the listener
                    // closes the connection when the response goes out, which would cut off the
                    // rest of a chunked request, such as its last chunk. So the whole body is read
                    // first.
                    var requestBody = new MemoryStream();
                    var buffer = new byte[4096];
                    int count;
                    while ((count = await ReadAsync(context.Request.InputStream, buffer)) > 0)
                        requestBody.Write(buffer, 0, count);
                    requestBody.Position = 0;
                    request.Content = new StreamContent(requestBody);
                    foreach (string name in context.Request.Headers)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                    }

                    using (var response = await m_Invoker.SendAsync(request, CancellationToken.None))
                    {
                        // Mono's listener closes idle kept-alive connections while clients still
                        // reuse them, so each connection carries one request.
                        context.Response.KeepAlive = false;
                        context.Response.StatusCode = (int)response.StatusCode;
                        if (response.Content != null)
                        {
                            byte[] body = await response.Content.ReadAsByteArrayAsync();
                            if (response.Content.Headers.ContentType != null)
                                context.Response.ContentType = response.Content.Headers.ContentType.ToString();
                            context.Response.ContentLength64 = body.Length;
                            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex, "Unable to serve {0}", context.Request.Url);
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>
        /// Reads through BeginRead with a callback of its own. Mono's chunked request stream reports
        /// its last, empty read as completed synchronously though it completes later, so
        /// Stream.ReadAsync never sees it end; and a blocking Read would hold a pool thread that the
        /// read's own completion may need.
        /// </summary>
        protected static Task<int> ReadAsync(Stream stream, byte[] buffer)
        {
            var read = new TaskCompletionSource<int>();
            stream.BeginRead(buffer, 0, buffer.Length, result =>
            {
                try
                {
                    read.TrySetResult(stream.EndRead(result));
                }
                catch (Exception ex)
                {
                    read.TrySetException(ex);
                }
            }, null);
            return read.Task;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
