using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WCF_NamedPipeEnhLib
{
    /// <summary>
    /// Same as existing NamedPipeClientStream, but implemented correctly
    /// 
    /// This will take advantage of two new features in Windows 8 &amp; Server 2012:
    ///   - Message mode
    ///   - Dynamic buffers
    /// </summary>
    public class NamedPipeClientStreamEnh : PipeStreamEnh
    {
        public NamedPipeClientStreamEnh(string pipeName)
        {
            // Always opens the client end (bServer false), in byte mode with 8 KB buffers unless
            // an overload says otherwise.
            InternalOpen(false, pipeName);
        }

        public NamedPipeClientStreamEnh(string pipeName, bool bMessageMode)
        {
            // In message mode the client handle is switched to message read mode after connecting.
            InternalOpen(false, pipeName, bMessageMode);
        }

        public NamedPipeClientStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize)
        {
            InternalOpen(false, pipeName, bMessageMode, inBufSize, outBufSize);
        }

        public NamedPipeClientStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize, NativeObjectSecurity security)
        {
            // The security descriptor's length is filled in for CreateFile, but its pointer is set
            // only when security is non-null.
            InternalOpen(false, pipeName, bMessageMode, inBufSize, outBufSize, security);
        }
    }
}
