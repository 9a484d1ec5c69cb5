using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WCF_NamedPipeEnhLib
{
    /// <summary>
    /// Same as existing NamedPipeServerStream, but implemented correctly
    /// 
    /// This will take advantage of two new features in Windows 8 &amp; Server 2012:
    ///   - Message mode
    ///   - Dynamic buffers
    /// </summary>
    /// 
    public class NamedPipeServerStreamEnh : PipeStreamEnh
    {
        /// <summary>
        /// Compared with the Internal field of OVERLAPPED to see whether the kernel has finished
        /// the connect.
        /// </summary>
        private const uint STATUS_PENDING = 259;        // #define STATUS_PENDING            ((DWORD   )0x00000103L)
        private const int ERROR_PIPE_CONNECTED = 535;   // #define ERROR_PIPE_CONNECTED      535L
        private const int ERROR_PIPE_LISTENING = 536;   // #define ERROR_PIPE_LISTENING      536L

        [DllImportAttribute("advapi32.dll", EntryPoint = "ImpersonateNamedPipeClient", SetLastError = true)]
        private static extern bool ImpersonateNamedPipeClient(IntPtr hNamedPipe);

        [DllImportAttribute("advapi32.dll", EntryPoint = "RevertToSelf", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ConnectNamedPipe(IntPtr hNamedPipe,ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DisconnectNamedPipe(IntPtr hNamedPipe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr Pipe,out uint ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIo(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(
            IntPtr hFile,
            ref NativeOverlapped lpOverlapped,
            out int lpNumberOfBytesTransferred,
            bool bWait);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(
           IntPtr hHandle,
           uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            bool bManualReset,
            bool bInitialState,
            string lpName);


#pragma warning disable CS0169 // The field 'NamedPipeServerStreamEnh.NativeOverlapped.InternalHigh' is never used
        /// <summary>
        /// Must keep the native OVERLAPPED layout field for field, since it is passed by ref to
        /// ConnectNamedPipe and GetOverlappedResult.
        /// </summary>
        private struct NativeOverlapped
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public uint Offset;
            public uint OffsetHigh;
            public IntPtr EventHandle;
        }
#pragma warning restore CS0169 // The field 'NamedPipeServerStreamEnh.NativeOverlapped.InternalHigh' is never used



        /// <summary>
        /// To impersonate the client connected to the server end of this pipe
        /// </summary>
        public bool ImpersonateClient
        {
            // Impersonation applies to the calling thread; setting false reverts that thread, so
            // set and revert on the same thread.
            set
            {
                ThrowIfNotOpen();
                if (value)
                {
                    if (!ImpersonateNamedPipeClient(m_hPipe))
                    {
                        throw new Exception("Unable to impersonate!");
                    }
                }
                else
                {
                    if (!RevertToSelf())
                    {
                        throw new Exception("Unable to revert!");
                    }
                }
            }
        }

        /// <summary>
        /// A couple of variations on constructors
        /// </summary>
        public NamedPipeServerStreamEnh(string pipeName)
        {
            // Always creates the server end, with unlimited instances and overlapped I/O.
            InternalOpen(true, pipeName);
        }

        public NamedPipeServerStreamEnh(string pipeName, bool bMessageMode)
        {
            InternalOpen(true, pipeName, bMessageMode);
        }

        public NamedPipeServerStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize)
        {
            InternalOpen(true, pipeName, bMessageMode, inBufSize, outBufSize);
        }
        public NamedPipeServerStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize, NativeObjectSecurity security)
        {
            InternalOpen(true, pipeName, bMessageMode, inBufSize, outBufSize, security);
        }

        /// <summary>
        /// Overload to not have wait timeout
        /// </summary>
        public void WaitForConnection()
        {
            // -1 becomes an infinite wait below.
            WaitForConnection(-1);
        }

        /// <summary>
        /// when running in BLOCKING mode, clients can poll on the named pipe until it is created
        /// and then connect to it
        /// This routine waits for a client to connect to this one,
        /// but gives you the chance to clean up if needed if this returns false (ie, you have
        /// time to decide that you need to kill this server and try the client poll-loop)
        /// </summary>
        /// <param name="timeoutMs">Time out wait for client connection</param>
        /// <returns>Returns true if connected, and false if we got sick of waiting</returns>
        public bool WaitForConnection(int timeoutMs)
        {
            bool rc = false;

            ThrowIfNotOpen();

            // The overlapped struct is a local passed by ref, so the kernel must be done with it
            // before this method returns; the finally block cancels a pending connect and waits
            // for it to end.
            NativeOverlapped overlapped = new NativeOverlapped();
            bool bPending = false;
            try
            {
                // Manual-reset, initially unsignalled, so the event stays signalled once the
                // connect completes.
                overlapped.EventHandle = CreateEvent(IntPtr.Zero, true, false, null);
                if (IntPtr.Zero == overlapped.EventHandle)
                {
                    throw new Exception("Unable to create the wait event!");
                }

                // With an overlapped handle a true result is not expected, so it is treated as an
                // error.
                if (ConnectNamedPipe(m_hPipe, ref overlapped))
                {
                    throw new Exception("ConnectNamedPipe returned true!");
                }

                int ioResult = Marshal.GetLastWin32Error();
                // A client that connected between creation and this call gives
                // ERROR_PIPE_CONNECTED with no event signalled, so it counts as connected at once.
                if (ioResult == ERROR_PIPE_CONNECTED)
                {
                    rc = true;
                }
                else if (ioResult == ERROR_IO_PENDING || ioResult == ERROR_PIPE_LISTENING)
                {
                    bPending = ioResult == ERROR_IO_PENDING;

                    // wait for the event handle to be signalled or the timeout to elapse,
                    // you should enforce a domain & path check before impersonating the client

                    uint waitResult = WaitForSingleObject(overlapped.EventHandle,timeoutMs < 0 ? INFINITE : (uint)timeoutMs);

                    // Completion is read from the overlapped status, so a timeout and a finished
                    // connect are told apart here. A connect that ended because the pipe was
                    // closed, on another thread, did not connect.
                    if (HasOverlappedIoCompleted(ref overlapped))
                    {
                        rc = GetOverlappedResult(m_hPipe, ref overlapped, out _, false);
                    }
                    else
                    {
                        // A wait that timed out leaves the connect pending; WaitForSingleObject
                        // sets no error then, so the last error is read only after a failed wait.
                        ioResult = (waitResult == WAIT_TIMEOUT) ? ERROR_IO_PENDING : Marshal.GetLastWin32Error();
                        if (ioResult == ERROR_IO_PENDING)
                        {
                            rc = false;
                        }
                        else if (ioResult == ERROR_PIPE_CONNECTED)
                        {
                            rc = true;
                        }
                        else
                        {
                            throw new IOException("Error while checking operation status!", ioResult);
                        }
                    }

                }
                else if (ioResult == ERROR_OPERATION_ABORTED)
                {
                    // An aborted connect, such as one cancelled by another thread, reports false
                    // instead of throwing.
                    rc = false;
                }
                else
                {
                    throw new IOException("Error waiting for pipe client connection!", ioResult);
                }
            }
            finally
            {
                // CancelIo runs even after a successful connect; it only cancels I/O still pending
                // on this thread for the handle. A connect that was pending is waited for.
                if (overlapped.EventHandle != IntPtr.Zero)
                {
                    CancelIo(m_hPipe);
                    if (bPending)
                    {
                        GetOverlappedResult(m_hPipe, ref overlapped, out _, true);
                    }
                    CloseHandle(overlapped.EventHandle);
                    overlapped.EventHandle = IntPtr.Zero;
                }
            }

            return rc;
        }

        /// <summary>
        /// To disconnect the current client from the existing pipe
        /// </summary>
        public void DisconnectClient()
        {
            ThrowIfNotOpen();
            if (!DisconnectNamedPipe(m_hPipe))
            {
                throw new Exception(string.Format("Unable to disconnect client from the pipe! Error code: {0}",Marshal.GetLastWin32Error()));
            }

        }

        /// <summary>
        /// Throws if the client has already exited or its main module cannot be read, for example
        /// across bitness or without rights.
        /// </summary>
        public string GetClientProcessPath()
        {
            ThrowIfNotOpen();
            uint pid;
            if (!GetNamedPipeClientProcessId(m_hPipe, out pid))
            {
                throw new Exception("Unable to get client process ID!");
            }

            try
            {
                // The pid is taken from the pipe kernel object, not from anything the client
                // sends.
                return Process.GetProcessById((int)pid).MainModule.FileName;
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting client process path!",ex);
            }
        }

        // Work-around bug in Microsoft's STATUS_PENDING handling:
        // https://social.msdn.microsoft.com/Forums/en-US/e65db8f3-9134-4cbd-94b0-7631124c438d/missing-doc-deviceiocontrol?forum=wdk
        private bool HasOverlappedIoCompleted(ref NativeOverlapped lpOverlapped)
        {
            // Only the low 32 bits of Internal hold the status, so the cast truncates on 64-bit
            // without an overflow check; IntPtr's own conversion to int would check it.
            unchecked
            {
                return STATUS_PENDING != (int)lpOverlapped.Internal.ToInt64();
            }
        }

    }
}
