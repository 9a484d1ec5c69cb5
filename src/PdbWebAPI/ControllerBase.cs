using System;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;

namespace PdbWebAPI
{
    /// <summary>
    /// If ErrorHandler is null, then exceptions thrown inside Web API services are propagated and re-thrown;
    /// Otherwise, the ErrorHandler function is instead expected to create new exceptions.
    /// A common error handling approach is to re-throw any http exception along with the exception info
    /// sent back from the server. This allows the calling client to receive exceptions from
    /// the server that would otherwise not be avialable when the http error is encountered.
    /// </summary>
    public class ControllerBase : ApiController
    {
        /// <summary>
        /// Returns the record to send back in place of the exception; ExceptionInfo is what the
        /// client side can turn into a RemoteException.
        /// </summary>
        public delegate Task<ExceptionInfo> ErrorHandlerDelegate(Exception ex);

        public ErrorHandlerDelegate ErrorHandler { get; set; }
        /// <summary>
        /// The formatters to use to format and deserialize the response and request content.
        /// If this is null, then the formatters are retrieved via Configuration.Formatters.
        /// Otherwise, Configuration.Formatters is ignored.
        /// </summary>
        public MediaTypeFormatter[] Formatters { get; set; }
        /// <summary>
        /// Each of these can be delegates, allowing the first parameter to be used to facilitate the handlers,
        /// by having access to instance variables etc. The first parameter is the method name.
        /// </summary>
        public Func<string, Task> PreMethodHandler { get; set; }
        public Func<string, Task> PostMethodHandler { get; set; }

        public ControllerBase()
        {
            // A non-null default means errors are converted to ExceptionInfo unless a subclass or
            // caller sets ErrorHandler to null.
            ErrorHandler = DefaultErrorHandler;
        }

        public static Task<ExceptionInfo> DefaultErrorHandler(Exception ex)
        {
            return Task.FromResult(new ExceptionInfo(ex));
        }
    }
}
