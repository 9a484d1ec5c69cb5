/*
 * Calls a remote TCP proxy service over HTTP. Each public method serializes its arguments with
 * BSON, sends one request to an action under the endpoint's API/TcpWebProxy/ path, and then
 * unwraps either the result or an error the server reported. The constructor wires the base class
 * hooks: a client factory whose handler buffers request bodies, a pre-call hook that fetches a
 * bearer token from the endpoint's Token action when a client has none, and HandleHttpErrorAsync
 * as the error hook. The error hook retries once after re-authenticating on a first 401. Otherwise
 * it turns status codes and socket failures into exceptions that name the server. Credentials live
 * on the instance, while the token sits in the HttpClient headers until ClearLoginCredentials
 * removes it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CmnGeneral;

using TcpWebProxy_Interface;


namespace TcpWebProxy_API
{
	public class TcpWebProxyClient
		: PdbWebAPI.ClientBase,
		ITcpWebProxy,
		IDisposable
	{
		/// <summary>
		/// Shape of the error body the server sends with a 500 response; HandleHttpErrorAsync reads
		/// it with the BSON formatter and uses ExceptionMessage as the thrown message.
		/// </summary>
		[DataContract]
		protected class ApiErrorMessage
		{
			[DataMember]
			public string Message;
			[DataMember]
			public string ExceptionMessage;
			[DataMember]
			public string ExceptionType;
			[DataMember]
			public string StackTrace;
		}

		/// <summary>
		/// Endpoint as given, ending in '/' after construction; the token request goes to this
		/// root, API calls use BaseAddress below it, and error messages quote it.
		/// </summary>
		protected string m_RemoteEndPoint;
		/// <summary>
		/// Credentials posted to the Token action; set through SetLoginCredentials, and m_User also
		/// appears in the message for a failed 401.
		/// </summary>
		protected string m_User;
		protected string m_Password;
#pragma warning disable IDE0049
		/// <summary>
		/// One logger for the class, named after the declaring type found through reflection.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
#pragma warning restore IDE0049


		public TcpWebProxyClient(string remoteEndPoint)
		{
			// Only an empty string is rejected here; any other text is accepted as given, with no
			// check that it forms a URL.
			if (remoteEndPoint.Length == 0)
				throw DebugHelp.NEW_EXCEPTION("Invalid remote endpoint \"{0}\"!", remoteEndPoint);

			m_RemoteEndPoint = remoteEndPoint;
			if (remoteEndPoint[remoteEndPoint.Length - 1] != '/')
				m_RemoteEndPoint += "/";
			BaseAddress = m_RemoteEndPoint + "API/";

			// Only one formatter is set: every request body is written with Formatters[0], so
			// requests go out as BSON, and responses are read with this same list.
			Formatters = new MediaTypeFormatter[] { new BsonMediaTypeFormatter() };

			// Factory the base class uses to make new clients. Each one gets a BufferingHandler
			// chain and a five-minute timeout, after which a pending request is cancelled and the
			// methods below report a TimeoutException.
			CreateHttpClient = () =>
			{
				HttpClient httpClient;

				// Only the construction is inside the Profiler scope, so the timing covers
				// creating the client and its handlers.
				using (new Profiler("Creating a new HttpClient", 250))
					httpClient = new HttpClient(new BufferingHandler());
				httpClient.Timeout = TimeSpan.FromMinutes(5);

				return httpClient;
			};

			// Runs before every API call. A client with no Authorization header first gets a
			// token, except for TestConnectionAsync, which is sent without one. A failed token
			// request stops the call with an exception.
			PreMethodHandler = async (client, methodName) =>
			{
				if (client.DefaultRequestHeaders.Authorization == null && !methodName.EqualsInvariant("TestConnectionAsync"))
				{
					if (!await PerformAuthenticationAsync(client))
						throw DebugHelp.NEW_EXCEPTION("Authentication failed!");
				}
			};

			// With this handler, a call's request loop retries only after a first 401 that
			// re-authentication fixes; every other path ends in an exception.
			ErrorHandler = HandleHttpErrorAsync;
		}


		/// <summary>
		/// BSON formatters write a request body synchronously, and Mono's request stream blocks a
		/// pool thread on each flush until the write completes on another. Under concurrent calls
		/// that starves the thread pool for seconds, so each body is first serialized into memory.
		/// </summary>
		protected class BufferingHandler : DelegatingHandler
		{
			public BufferingHandler() : base(new HttpClientHandler()) { }

			/// <summary>
			/// Forces the content to be serialized into a memory buffer before the base handler
			/// sends it; otherwise the request is passed on unchanged.
			/// </summary>
			protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
			{
				// GET requests such as GetListenersAsync have no content, so there is nothing to
				// buffer.
				if (request.Content != null)
					await request.Content.LoadIntoBufferAsync();
				return await base.SendAsync(request, cancellationToken);
			}
		}


		/// <summary>
		/// Finalizer path; Dispose(true) and Dispose(false) both do nothing in this class beyond
		/// what a subclass override adds.
		/// </summary>
		~TcpWebProxyClient()
		{
			Dispose(false);
		}


		public void Dispose()
		{
			Dispose(true);
		}


		/// <summary>
		/// Virtual so a subclass can release its own resources; bDisposing is true when called from
		/// Dispose() and false when called from the finalizer.
		/// </summary>
		public virtual void Dispose(bool bDisposing)
		{
			// Nothing to do other than base class stuff
		}


		/// <summary>
		/// The new credentials are stored first and every pooled client's token is then cleared. As
		/// a result, the next call made through this instance fetches a token with the new user and
		/// password.
		/// </summary>
		public void SetLoginCredentials(string userName, string password)
		{
			m_User = userName;
			m_Password = password;
			ClearLoginCredentials();
		}


		/// <summary>
		/// Static, and it locks the shared m_ClientPool, so it drops the bearer token from every
		/// client in the pool, whichever instance set it.
		/// </summary>
		public static void ClearLoginCredentials()
		{
			lock (m_ClientPool)
			{
				foreach (var client in m_ClientPool)
					client.DefaultRequestHeaders.Authorization = null;
			}
		}


		/// <summary>
		/// errorCount is the number of failed responses so far in the current request loop, or
		/// int.MaxValue for the final pass after a method has caught an exception. Each call logs
		/// the error, so an error that passes through both calls is logged twice.
		/// </summary>
		protected async Task HandleHttpErrorAsync(HttpClient client, Exception error, int errorCount)
		{
			log.ErrorFormat("Sync client error:\n{0}", error.ToString());
			if (error is HttpResponseException)
			{
				var responseEx = (HttpResponseException)error;
				// Only a first 401 may be retried: if a fresh token is obtained, the method
				// returns normally and the caller's loop sends the request again. A second 401
				// (errorCount 2) or a failed token request falls through to the Unauthorized case
				// below.
				if (errorCount == 1 && responseEx.Response.StatusCode == HttpStatusCode.Unauthorized &&
					await PerformAuthenticationAsync(client))
				{
					return;
				}

				// Example: a 503 becomes "Unable to connect to server ..." with the response
				// exception as its inner exception. Statuses not listed, such as 400, are rethrown
				// as the HttpResponseException itself.
				switch (responseEx.Response.StatusCode)
				{
					case HttpStatusCode.UseProxy:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.RequestTimeout:
					case HttpStatusCode.BadGateway:
					case HttpStatusCode.ServiceUnavailable:
					case HttpStatusCode.GatewayTimeout:
						throw new Exception(string.Format("Unable to connect to server \"{0}\"", m_RemoteEndPoint), responseEx);
					case HttpStatusCode.NotFound:
					case HttpStatusCode.Gone:
					case HttpStatusCode.NotImplemented:
						throw new Exception(string.Format("Missing resource on server \"{0}\"", m_RemoteEndPoint), responseEx);
					case HttpStatusCode.InternalServerError:
						string msg;
						try
						{
							// Reads the server's error body with the same BSON formatters; if that
							// read or the logging fails, the catch builds a generic message from
							// the response exception instead.
							var e = await responseEx.Response.Content.ReadAsAsync<ApiErrorMessage>(Formatters);
#pragma warning disable IDE0049
							log.ErrorFormat("An error occurred on the server:\n{0}", JObject.FromObject(e));
#pragma warning restore IDE0049
							msg = e.ExceptionMessage;
						}
						catch
						{
							msg = string.Format("An error occurred on the server \"{0}\":\n{1}", m_RemoteEndPoint, responseEx);
						}
						throw new Exception(msg, responseEx);
					case HttpStatusCode.Unauthorized:
						throw new Exception(string.Format("Authorization failed for user \"{0}\"", m_User), responseEx);
					default:
						throw responseEx;
				}
			}
			else
			{
				Exception innerEx;
				// Searches the whole inner exception chain, so a SocketException wrapped at any
				// depth is still found; the thrown exception keeps the outer error as its inner
				// exception.
				for (innerEx = error; innerEx != null; innerEx = innerEx.InnerException)
				{
					if (innerEx is SocketException)
						throw new Exception(string.Format("Communications failed to server \"{0}\"", m_RemoteEndPoint), error);
				}
			}

			// Reached for non-response errors with no SocketException in their chain. On the final
			// pass this includes the status-based exceptions thrown above, which come back here
			// and are rethrown as they are.
			throw error;
		}


		/// <summary>
		/// Requests a bearer token with the password grant, posting form fields to the endpoint
		/// root's Token action rather than under API/. On success, the access_token value from the
		/// JSON reply becomes the client's Authorization header. On failure the header is left as
		/// it was and false is returned. Exceptions from the post itself are not caught here.
		/// </summary>
		protected async Task<bool> PerformAuthenticationAsync(HttpClient client)
		{
			// Get the authentication token
			var tokenResponse = await client.PostAsync(
				m_RemoteEndPoint + "Token",
				new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
				new KeyValuePair<string, string>("grant_type", "password"),
				new KeyValuePair<string, string>("UserName", m_User),
				new KeyValuePair<string, string>("Password", m_Password)
				}));
			if (tokenResponse.IsSuccessStatusCode)
			{
				var json = JObject.Parse(await tokenResponse.Content.ReadAsStringAsync());
				var newToken = json.GetValue("access_token").ToString();

				// Set the token on the client
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", newToken);
			}
			else
				log.ErrorFormat("Failed to get a new access token ({0})", tokenResponse.ToString());

			return tokenResponse.IsSuccessStatusCode;
		}



		// Test Connection with Server
		public async Task<string> TestConnectionAsync(string token)
		{
			var _ReturnValue_ = new PdbWebAPI.OutputWrapper<string>();
			var inParams = new TestConnectionAsyncInputParameters();

			inParams.token = token;
			// The client is released in the finally block on every path, including when the
			// pre-call hook throws.
			var client = GetHttpClient();

			Exception errorException;
			try
			{
				// TestConnectionAsync is the one method the pre-call hook does not authenticate,
				// so this call can be made before any credentials are set.
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "TestConnectionAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "TestConnectionAsync";
				int errorCount = 0;

				// The loop normally runs once. It repeats only when the error hook returns, which
				// with HandleHttpErrorAsync happens after re-authentication on the first 401, so
				// at most two requests are sent.
				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						// HttpClient reports its five-minute timeout as a cancelled task, which is
						// turned into a TimeoutException here.
						responseMessage = await client.PostAsync(fullAddress, inParams, Formatters[0]);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							// A success status can still carry a server-side failure in the
							// wrapper's Error; it is thrown with the server's message and a
							// RemoteException holding the details.
							_ReturnValue_ = await responseMessage.Content.ReadAsAsync<PdbWebAPI.OutputWrapper<string>>(Formatters);
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new PdbWebAPI.RemoteException(_ReturnValue_.Error));
							break;
						}
						else
						{
							// Counting before the hook call makes the first failure arrive with
							// errorCount 1, the only count that allows a retry.
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "TestConnectionAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				_ReturnValue_.Output = default(string);
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			// Every exception, translated or not, goes through the error hook again with
			// int.MaxValue, which rules out another retry. HandleHttpErrorAsync always throws on
			// this pass, so the throw below is reached only without a hook. The client is already
			// released, but this pass never sends a request with it.
			if (errorException != null)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}

			return _ReturnValue_.Output;
		}


		// Create connection server listener, Returns: the listner ID used by the client, to open "a virtual" socket connection
		public async Task<Guid> AcceptAsync(string description, int port)
		{
			var _ReturnValue_ = new PdbWebAPI.OutputWrapper<Guid>();
			var inParams = new AcceptAsyncInputParameters();

			inParams.description = description;
			inParams.port = port;
			var client = GetHttpClient();

			Exception errorException;
			try
			{
				// Same request cycle as TestConnectionAsync, except that the pre-call hook
				// authenticates first if the client holds no token.
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "AcceptAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "AcceptAsync";
				int errorCount = 0;

				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						responseMessage = await client.PostAsync(fullAddress, inParams, Formatters[0]);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							_ReturnValue_ = await responseMessage.Content.ReadAsAsync<PdbWebAPI.OutputWrapper<Guid>>(Formatters);
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new PdbWebAPI.RemoteException(_ReturnValue_.Error));
							break;
						}
						else
						{
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "AcceptAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				_ReturnValue_.Output = default(Guid);
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}

			return _ReturnValue_.Output;
		}


		/// <summary>
		/// Fetches the listeners through a GET request with no parameters, then follows the same
		/// authentication, retry and error path as the POST calls.
		/// </summary>
		public async Task<Listener[]> GetListenersAsync()
		{
			var _ReturnValue_ = new PdbWebAPI.OutputWrapper<Listener[]>();

			var client = GetHttpClient();

			Exception errorException;
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "GetListenersAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "GetListenersAsync";
				int errorCount = 0;

				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						responseMessage = await client.GetAsync(fullAddress);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							_ReturnValue_ = await responseMessage.Content.ReadAsAsync<PdbWebAPI.OutputWrapper<Listener[]>>(Formatters);
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new PdbWebAPI.RemoteException(_ReturnValue_.Error));
							break;
						}
						else
						{
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "GetListenersAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				_ReturnValue_.Output = null;
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}

			return _ReturnValue_.Output;
		}


		// Connects to Listener, Return: client socket ID
		public async Task<Guid> ConnectAsync(Listener listener)
		{
			var _ReturnValue_ = new PdbWebAPI.OutputWrapper<Guid>();
			var inParams = new ConnectAsyncInputParameters();

			// The whole Listener object is sent in the BSON body, not only an identifier.
			inParams.listener = listener;
			var client = GetHttpClient();

			Exception errorException;
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "ConnectAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "ConnectAsync";
				int errorCount = 0;

				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						responseMessage = await client.PostAsync(fullAddress, inParams, Formatters[0]);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							_ReturnValue_ = await responseMessage.Content.ReadAsAsync<PdbWebAPI.OutputWrapper<Guid>>(Formatters);
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new PdbWebAPI.RemoteException(_ReturnValue_.Error));
							break;
						}
						else
						{
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "ConnectAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				_ReturnValue_.Output = default(Guid);
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}

			return _ReturnValue_.Output;
		}


		public async Task CloseAsync(Guid socketID)
		{
			var inParams = new CloseAsyncInputParameters();

			inParams.socketID = socketID;
			var client = GetHttpClient();

			Exception errorException;
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "CloseAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "CloseAsync";
				int errorCount = 0;

				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						responseMessage = await client.PostAsync(fullAddress, inParams, Formatters[0]);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							// This call returns nothing, so a successful response body is read as
							// an ExceptionInfo instead of an output wrapper; a non-null value
							// means the server reported a failure.
							var exceptionInfo = await responseMessage.Content.ReadAsAsync<PdbWebAPI.ExceptionInfo>(Formatters);
							if (exceptionInfo != null)
								throw new Exception(exceptionInfo["Message"], new PdbWebAPI.RemoteException(exceptionInfo));
							break;
						}
						else
						{
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "CloseAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}
		}


		// Return: Packet with (maybe) empty data
		public async Task<Packet> ReceiveAsync(Guid socketID)
		{
			var _ReturnValue_ = new PdbWebAPI.OutputWrapper<Packet>();
			var inParams = new ReceiveAsyncInputParameters();

			inParams.socketID = socketID;
			var client = GetHttpClient();

			Exception errorException;
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "ReceiveAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "ReceiveAsync";
				int errorCount = 0;

				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						// Each receive is one POST; a reply that takes longer than the five-minute
						// client timeout ends in a TimeoutException rather than an empty packet.
						responseMessage = await client.PostAsync(fullAddress, inParams, Formatters[0]);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							_ReturnValue_ = await responseMessage.Content.ReadAsAsync<PdbWebAPI.OutputWrapper<Packet>>(Formatters);
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new PdbWebAPI.RemoteException(_ReturnValue_.Error));
							break;
						}
						else
						{
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "ReceiveAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				_ReturnValue_.Output = default(Packet);
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}

			return _ReturnValue_.Output;
		}


		// Forwards data to remote client
		public async Task SendAsync(Guid socketID, byte[] data)
		{
			var inParams = new SendAsyncInputParameters();

			inParams.socketID = socketID;
			// The byte array goes into the BSON body as it is. BufferingHandler serializes it into
			// memory before sending, so the data is also held in serialized form for the whole
			// request.
			inParams.data = data;
			var client = GetHttpClient();

			Exception errorException;
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "SendAsync");

				string fullAddress = BaseAddress + "TcpWebProxy/" + "SendAsync";
				int errorCount = 0;

				while (true)
				{
					HttpResponseMessage responseMessage;
					try
					{
						responseMessage = await client.PostAsync(fullAddress, inParams, Formatters[0]);
					}
					catch (TaskCanceledException cancelEx)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
					}

					using (responseMessage)
					{
						if (responseMessage.IsSuccessStatusCode)
						{
							// As in CloseAsync, success is signalled by an empty ExceptionInfo
							// body; a non-null one is thrown as a server error.
							var exceptionInfo = await responseMessage.Content.ReadAsAsync<PdbWebAPI.ExceptionInfo>(Formatters);
							if (exceptionInfo != null)
								throw new Exception(exceptionInfo["Message"], new PdbWebAPI.RemoteException(exceptionInfo));
							break;
						}
						else
						{
							errorCount++;
							var e = new HttpResponseException(responseMessage);
							if (ErrorHandler != null)
								await ErrorHandler(client, e, errorCount);
							else
								throw e;
						}
					}
				}

				if (PostMethodHandler != null)
					await PostMethodHandler(client, "SendAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				errorException = ex;
			}
			finally
			{
				ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				// As in the other calls, this final pass converts the exception, so a send that
				// fails on a status or socket error surfaces with the server endpoint in its
				// message.
				if (ErrorHandler != null)
					await ErrorHandler(client, errorException, int.MaxValue);
				throw errorException;
			}
		}

	}  // TcpWebProxyClient
}
