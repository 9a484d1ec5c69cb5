using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace PdbWebAPI
{
    /// <summary>
    /// Concurrency: this class can only handle a single call at a time if PreMethodHandler and PostMethodHandler are not null.
    /// To overcome this, delegate the CreateHttpClient method to create an instance-specific HttpClient.
    /// 
    /// To access the client in PreMethodHandler and PostMethodHandler, use the first parameter.
    /// 
    /// If ErrorHandler is null, then exceptions thrown by the Web API service are propagated and re-thrown;
    /// Otherwise, the ErrorHandler function is instead expected to create new exceptions.
    /// A common error handling approach is to re-throw any http exception along with the exception info
    /// sent back from the server.This allows the calling client to receive exceptions from
    /// the server that would otherwise not be avialable when the http error is encountered.
    /// </summary>
    public class ClientBase
    {
        /// <summary>
        /// errorCount is passed through to the handler; its meaning is set by whoever calls it.
        /// </summary>
        public delegate Task ErrorHandlerDelegate(HttpClient client, Exception ex, int errorCount);

        public string BaseAddress { get; set; }
        /// <summary>
        /// Use this, or a Client pool, to overcome the concurrency restriction.
        /// Default:    () => new HttpClient()
        /// </summary>
        public Func<HttpClient> CreateHttpClient { get; set; }
        public ErrorHandlerDelegate ErrorHandler { get; set; }
        // PreMethodHandler and PostMethodHandler cause a race condition, so you must ensure thread safety or serialize the requests when using them.
        public Func<HttpClient, string, Task> PreMethodHandler { get; set; }
        public Func<HttpClient, string, Task> PostMethodHandler { get; set; }
        public MediaTypeFormatter[] Formatters { get; set; }
        /// <summary>
        /// Client pool
        /// </summary>
        protected static List<HttpClient> m_ClientPool = new List<HttpClient>();

        protected HttpClient GetHttpClient()
        {
            HttpClient client;
            // The pool is static, so every ClientBase instance and subclass shares the same
            // clients regardless of its own BaseAddress or CreateHttpClient.
            lock (m_ClientPool)
            {
                if (m_ClientPool.Count == 0)
                {
                    // The Accept header is set only when a client is first created; pooled clients
                    // keep whatever headers they had, so handlers that change them affect later
                    // callers.
                    client = CreateHttpClient == null ? new HttpClient() : CreateHttpClient();
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/bson"));
                }
                else
                {
                    // Taking from the end makes the pool last-in-first-out, so the most recently
                    // released client is reused first.
                    client = m_ClientPool[m_ClientPool.Count - 1];
                    m_ClientPool.RemoveAt(m_ClientPool.Count - 1);
                }
            }
            return client;
        }

        /// <summary>
        /// The pool has no size limit and nothing ever removes a client, so each client obtained
        /// concurrently stays pooled once released.
        /// </summary>
        protected void ReleaseHttpClient(HttpClient client)
        {
            lock (m_ClientPool)
            {
                m_ClientPool.Add(client);
            }
        }
    }
}
