/*
 * Exposes a TCP proxy implementation as Web API actions. Each action reads its parameters from the
 * request body, runs the optional pre-method hook, calls the matching method on the wrapped
 * implementation, and then runs the post-method hook. The result and any error info are returned
 * with HTTP 200. A SecurityException raised inside the try block becomes a 401 response instead.
 * Other exceptions go through ErrorHandler, which logs them before converting them. The wrapped
 * implementation is owned by the controller and disposed along with it.
 */
using System;
using System.Net.Http.Formatting;
using log4net;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;

namespace TcpWebProxy_API
{
  public class TcpWebProxyControllerBase : PdbWebAPI.ControllerBase
  {
    /// <summary>
    /// The implementation that every action forwards to. Dispose sets it to null, so a second
    /// Dispose call skips it.
    /// </summary>
    protected TcpWebProxy_Interface.ITcpWebProxy m_Impl;
    public TcpWebProxyControllerBase(TcpWebProxy_Interface.ITcpWebProxy impl)
    {
      m_Impl = impl;
      // Every action sends caught exceptions through this delegate, so all errors are logged
      // before being turned into ExceptionInfo.
      ErrorHandler = new ErrorHandlerDelegate(HandleException);
      // Both BSON and JSON bodies can be read, and the formatter is chosen by the request's
      // content type.
      Formatters = new MediaTypeFormatter[] { new BsonMediaTypeFormatter(), new JsonMediaTypeFormatter() };
    }

    /// <summary>
    /// Releases the implementation only on an explicit dispose, not on the finalizer path. The base
    /// class is disposed after that.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_Impl != null)
        {
          m_Impl.Dispose();
          m_Impl = null;
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Logs the exception first and then returns whatever the base default handler builds. Callers
    /// store that result in the response's Error field.
    /// </summary>
    protected async Task<PdbWebAPI.ExceptionInfo> HandleException(Exception ex)
    {
      CmnGeneral.DebugHelp.StdException(log, ex);
      return await DefaultErrorHandler(ex);
    }

    [HttpPost]
    public async Task<IHttpActionResult> TestConnectionAsync()
    {
      // The body is read before the try block. If deserialization fails, the exception leaves the
      // action without going through ErrorHandler or producing a 401.
      TestConnectionAsyncInputParameters inParams = await Request.Content.ReadAsAsync<TestConnectionAsyncInputParameters>(Formatters);
      PdbWebAPI.OutputWrapper<string> _ReturnValue_ = default;
      System.Exception _ex_ = null;
      try
      {
        // The hook receives the action name. If the hook throws, the implementation is not called,
        // and its exception is handled like one from the implementation.
        if (PreMethodHandler != null)
          await PreMethodHandler("TestConnectionAsync");
        string _value_ = await m_Impl.TestConnectionAsync(inParams.token);
        _ReturnValue_.Output = _value_;
        // The post hook runs only after a successful call. If it throws, the response carries an
        // error even though the implementation succeeded.
        if (PostMethodHandler != null)
          await PostMethodHandler("TestConnectionAsync");
      }
      catch (System.Security.SecurityException)
      {
        // Only SecurityException escapes the wrapper. The client gets a 401 with no body instead
        // of a 200 carrying error info.
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        // Clears any output so a failed call never returns a partial value alongside the error.
        _ReturnValue_.Output = default(string);
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        PdbWebAPI.ExceptionInfo _serviceEx_ = await ErrorHandler(_ex_);
        _ReturnValue_.Error = _serviceEx_;
      }
      else
        _ReturnValue_.Error = null;
      
      // The status is 200 whether or not the call failed. Clients must check Error, which is null
      // on success, to tell the two apart.
      return Ok<PdbWebAPI.OutputWrapper<string>>(_ReturnValue_);
    }
    
    [HttpPost]
    public async Task<IHttpActionResult> AcceptAsync()
    {
      AcceptAsyncInputParameters inParams = await Request.Content.ReadAsAsync<AcceptAsyncInputParameters>(Formatters);
      PdbWebAPI.OutputWrapper<System.Guid> _ReturnValue_ = default;
      System.Exception _ex_ = null;
      try
      {
        if (PreMethodHandler != null)
          await PreMethodHandler("AcceptAsync");
        // The description and port come straight from the body. The returned Guid identifies what
        // was created.
        System.Guid _value_ = await m_Impl.AcceptAsync(inParams.description, inParams.port);
        _ReturnValue_.Output = _value_;
        if (PostMethodHandler != null)
          await PostMethodHandler("AcceptAsync");
      }
      catch (System.Security.SecurityException)
      {
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        _ReturnValue_.Output = default(System.Guid);
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        PdbWebAPI.ExceptionInfo _serviceEx_ = await ErrorHandler(_ex_);
        _ReturnValue_.Error = _serviceEx_;
      }
      else
        _ReturnValue_.Error = null;
      
      return Ok<PdbWebAPI.OutputWrapper<System.Guid>>(_ReturnValue_);
    }
    
    [HttpGet]
    public async Task<IHttpActionResult> GetListenersAsync()
    {
      // This is a GET action, so there is no body to read and no input parameters.
      PdbWebAPI.OutputWrapper<TcpWebProxy_Interface.Listener[]> _ReturnValue_ = default;
      System.Exception _ex_ = null;
      try
      {
        if (PreMethodHandler != null)
          await PreMethodHandler("GetListenersAsync");
        TcpWebProxy_Interface.Listener[] _value_ = await m_Impl.GetListenersAsync();
                _ReturnValue_.Output = _value_;
        if (PostMethodHandler != null)
          await PostMethodHandler("GetListenersAsync");
      }
      catch (System.Security.SecurityException)
      {
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        _ReturnValue_.Output = default(TcpWebProxy_Interface.Listener[]);
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        PdbWebAPI.ExceptionInfo _serviceEx_ = await ErrorHandler(_ex_);
        _ReturnValue_.Error = _serviceEx_;
      }
      else
        _ReturnValue_.Error = null;
      
      return Ok<PdbWebAPI.OutputWrapper<TcpWebProxy_Interface.Listener[]>>(_ReturnValue_);
    }
    
    [HttpPost]
    public async Task<IHttpActionResult> ConnectAsync()
    {
      ConnectAsyncInputParameters inParams = await Request.Content.ReadAsAsync<ConnectAsyncInputParameters>(Formatters);
      PdbWebAPI.OutputWrapper<System.Guid> _ReturnValue_ = default;
      System.Exception _ex_ = null;
      try
      {
        if (PreMethodHandler != null)
          await PreMethodHandler("ConnectAsync");
        // The listener value from the body is passed through unchanged. The resulting Guid is
        // returned the same way as in AcceptAsync.
        System.Guid _value_ = await m_Impl.ConnectAsync(inParams.listener);
        _ReturnValue_.Output = _value_;
        if (PostMethodHandler != null)
          await PostMethodHandler("ConnectAsync");
      }
      catch (System.Security.SecurityException)
      {
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        _ReturnValue_.Output = default(System.Guid);
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        PdbWebAPI.ExceptionInfo _serviceEx_ = await ErrorHandler(_ex_);
        _ReturnValue_.Error = _serviceEx_;
      }
      else
        _ReturnValue_.Error = null;
      
      return Ok<PdbWebAPI.OutputWrapper<System.Guid>>(_ReturnValue_);
    }
    
    [HttpPost]
    public async Task<IHttpActionResult> CloseAsync()
    {
      CloseAsyncInputParameters inParams = await Request.Content.ReadAsAsync<CloseAsyncInputParameters>(Formatters);
      // The implementation returns nothing here, so the response body is the ExceptionInfo itself.
      // It is null when the close succeeds.
      PdbWebAPI.ExceptionInfo _ReturnValue_;
      System.Exception _ex_ = null;
      try
      {
        if (PreMethodHandler != null)
          await PreMethodHandler("CloseAsync");
        await m_Impl.CloseAsync(inParams.socketID);
        if (PostMethodHandler != null)
          await PostMethodHandler("CloseAsync");
      }
      catch (System.Security.SecurityException)
      {
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        _ReturnValue_ = await ErrorHandler(_ex_);
      }
      else
        _ReturnValue_ = null;
      
      return Ok<PdbWebAPI.ExceptionInfo>(_ReturnValue_);
    }
    
    [HttpPost]
    public async Task<IHttpActionResult> ReceiveAsync()
    {
      ReceiveAsyncInputParameters inParams = await Request.Content.ReadAsAsync<ReceiveAsyncInputParameters>(Formatters);
      PdbWebAPI.OutputWrapper<TcpWebProxy_Interface.Packet> _ReturnValue_ = default;
      System.Exception _ex_ = null;
      try
      {
        if (PreMethodHandler != null)
          await PreMethodHandler("ReceiveAsync");
        // Takes the socket ID from the body and returns the received packet as the output. On
        // failure the packet is reset to its default.
        TcpWebProxy_Interface.Packet _value_ = await m_Impl.ReceiveAsync(inParams.socketID);
        _ReturnValue_.Output = _value_;
        if (PostMethodHandler != null)
          await PostMethodHandler("ReceiveAsync");
      }
      catch (System.Security.SecurityException)
      {
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        _ReturnValue_.Output = default(TcpWebProxy_Interface.Packet);
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        PdbWebAPI.ExceptionInfo _serviceEx_ = await ErrorHandler(_ex_);
        _ReturnValue_.Error = _serviceEx_;
      }
      else
        _ReturnValue_.Error = null;
      
      return Ok<PdbWebAPI.OutputWrapper<TcpWebProxy_Interface.Packet>>(_ReturnValue_);
    }
    
    [HttpPost]
    public async Task<IHttpActionResult> SendAsync()
    {
      SendAsyncInputParameters inParams = await Request.Content.ReadAsAsync<SendAsyncInputParameters>(Formatters);
      // Like CloseAsync, the response is just the ExceptionInfo. A null body means the data was
      // sent without error.
      PdbWebAPI.ExceptionInfo _ReturnValue_;
      System.Exception _ex_ = null;
      try
      {
        if (PreMethodHandler != null)
          await PreMethodHandler("SendAsync");
        await m_Impl.SendAsync(inParams.socketID, inParams.data);
        if (PostMethodHandler != null)
          await PostMethodHandler("SendAsync");
      }
      catch (System.Security.SecurityException)
      {
        return Unauthorized();
      }
      catch (System.Exception ex)
      {
        _ex_ = ex;
      }
      
      if (_ex_ != null)
      {
        _ReturnValue_ = await ErrorHandler(_ex_);
      }
      else
        _ReturnValue_ = null;
      
      return Ok<PdbWebAPI.ExceptionInfo>(_ReturnValue_);
    }
    
    /// <summary>
    /// One logger is shared by all instances. It is named after this class and used by
    /// HandleException.
    /// </summary>
    static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
  }
}
