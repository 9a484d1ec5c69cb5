/*
 * Wraps a Win32 named pipe handle, opened for overlapped I/O, as a non-seekable Stream.
 * InternalOpen either creates the server end with CreateNamedPipe or opens an existing pipe as the
 * client with CreateFile, retrying while the pipe is busy, and stores the handle in m_hPipe. The
 * other operations check that handle through ThrowIfNotOpen. Read and Write copy through an
 * unmanaged buffer and start an overlapped call signalled by a fresh event. They wait up to the
 * stored timeout, then cancel and drain anything still pending before the buffer is freed. Dispose
 * and the finalizer close the handle and reset it to Zero, after which every operation throws.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

#pragma warning disable IDE0044 // Add readonly modifier

namespace WCF_NamedPipeEnhLib
{
    /// <summary>
    /// Same as existing PipeStream, but implemented correctly
    /// 
    /// This will take advantage of two new features in Windows 8 &amp; Server 2012:
    ///   - Message mode
    ///   - Dynamic buffers
    /// </summary>
    public class PipeStreamEnh : System.IO.Stream
    {
        #region Windows API
        /// <summary>
        /// Access masks for CreateFile's dwDesiredAccess. Only READ and WRITE are combined here,
        /// giving 0xC0000000, which still fits the uint the call takes.
        /// </summary>
        [Flags]
        public enum GenericRights : long
        {
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL = 0x10000000
        }

        /// <summary>
        /// Direction bits for CreateNamedPipe's open mode. The server end uses DUPLEX, which is
        /// INBOUND | OUTBOUND (0x1 | 0x2 = 0x3).
        /// </summary>
        [Flags]
        public enum PipeAccess : uint
        {
            PIPE_ACCESS_INBOUND = 0x1,
            PIPE_ACCESS_OUTBOUND = 0x2,
            PIPE_ACCESS_DUPLEX = 0x3
        } // PipeAccess

        /// <summary>
        /// Of these flags the class uses only FILE_FLAG_OVERLAPPED, on both ends, so that ReadFile
        /// and WriteFile return at once and finish through an OVERLAPPED event.
        /// </summary>
        [Flags]
        public enum FileFlags : uint
        {
            FILE_FLAG_WRITE_THROUGH = 0x80000000,
            FILE_FLAG_OVERLAPPED = 0x40000000,
            FILE_FLAG_NO_BUFFERING = 0x20000000,
            FILE_FLAG_RANDOM_ACCESS = 0x10000000,
            FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
            FILE_FLAG_DELETE_ON_CLOSE = 0x04000000,
            FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
            FILE_FLAG_POSIX_SEMANTICS = 0x01000000,
            FILE_FLAG_SESSION_AWARE = 0x00800000,
            FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000,
            FILE_FLAG_OPEN_NO_RECALL = 0x00100000,
            FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000
        } // FileFlags

        /// <summary>
        /// PIPE_WAIT and PIPE_READMODE_BYTE are both zero, so a mode of 0 means blocking byte
        /// reads; only PIPE_READMODE_MESSAGE adds a bit.
        /// </summary>
        [Flags]
        public enum PipeMode : uint
        {
            PIPE_WAIT = 0x00000000,
            PIPE_NOWAIT = 0x00000001,
            PIPE_READMODE_BYTE = 0x00000000,
            PIPE_READMODE_MESSAGE = 0x00000002
        } // PipeMode

        /// <summary>
        /// Sets how the server end writes; InternalOpen ORs it with PIPE_READMODE_MESSAGE for
        /// message mode, giving 0x2 | 0x4 = 0x6.
        /// </summary>
        [Flags]
        public enum PipeType : uint
        {
            PIPE_TYPE_BYTE = 0x00000000,
            PIPE_TYPE_MESSAGE = 0x00000004
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateNamedPipe(
            string lpName,
            uint dwOpenMode,
            uint dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            SECURITY_ATTRIBUTES lpSecurityAttributes);


        /// <summary>
        /// Opens the client end of a pipe that a server has already created; the template handle is
        /// always passed as Zero.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        SECURITY_ATTRIBUTES lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

        /// <summary>
        /// Only OPEN_EXISTING is used, for the client open.
        /// </summary>
        public enum CreationDisposition : uint
        {
            CREATE_NEW = 0x1,
            CREATE_ALWAYS = 0x2,
            OPEN_EXISTING = 0x3,
            OPEN_ALWAYS = 0x4,
            TRUNCATE_EXISTING = 0x5,

        } // CreationDisposition

        /// <summary>
        /// Closes the pipe handle in Dispose and each per-call event handle in Read and Write.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Used by Flush; on a pipe it blocks until the peer has read everything written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushFileBuffers(IntPtr hFile);

        /// <summary>
        /// A class, so passing it by value passes a pointer to it, and null means "no attributes".
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Set to Marshal.SizeOf of this class before the attributes are passed, as the API
            /// expects.
            /// </summary>
            public uint nLength;
            /// <summary>
            /// Points at unmanaged memory holding the descriptor copied in InternalOpen; Zero
            /// leaves the pipe with default security.
            /// </summary>
            public IntPtr lpSecurityDescriptor;
            /// <summary>
            /// Always false here, so child processes do not inherit the pipe handle.
            /// </summary>
            public bool bInheritHandle;

            public SECURITY_ATTRIBUTES() { }
        }

        /// <summary>
        /// Takes an IntPtr buffer rather than a byte[] so the memory stays at a fixed address while
        /// an overlapped read is pending; Read supplies an AllocHGlobal block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            IntPtr hFile,
            IntPtr lpBuffer,
            int nNumberOfBytesToRead,
            out int lpNumberOfBytesRead,
            ref NativeOverlapped lpOverlapped);

        /// <summary>
        /// Same shape as ReadFile; Write copies the caller's bytes into unmanaged memory before
        /// calling it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(
            IntPtr hFile,
            IntPtr lpBuffer,
            int nNumberOfBytesToWrite,
            out int lpNumberOfBytesWritten,
            ref NativeOverlapped lpOverlapped);
        
        /// <summary>
        /// Only the last value is read back: the bytes left in the current message. The other
        /// pointers are Zero, so nothing is copied or removed from the pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(
            IntPtr hNamedPipe,
            IntPtr lpBuffer,
            int nBufferSize,
            IntPtr lpBytesRead,
            IntPtr lpTotalBytesAvail,
            ref uint lpBytesLeftThisMessage);

        /// <summary>
        /// With bWait false it only reports the state, failing with ERROR_IO_INCOMPLETE while the
        /// operation runs; with true it blocks until the operation ends, which the finally blocks
        /// use to drain a cancelled call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(
            IntPtr hFile,
            ref NativeOverlapped lpOverlapped,
            out int lpNumberOfBytesTransferred,
            bool bWait);

        /// <summary>
        /// Cancels only I/O that the calling thread issued on the handle, so it must run on the
        /// thread that started the read or write.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIo(IntPtr hFile);

        /// <summary>
        /// Waits on the per-call event; INFINITE (0xffffffff) never expires, and an expired wait
        /// returns WAIT_TIMEOUT.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(
           IntPtr hHandle,
           uint dwMilliseconds);

        /// <summary>
        /// Called unnamed, with manual reset on and initial state off, so the event is signalled
        /// only when the overlapped operation ends.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            bool bManualReset,
            bool bInitialState,
            string lpName);

        /// <summary>
        /// Switches the client handle's read mode, since CreateFile opens a pipe handle in byte
        /// read mode.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetNamedPipeHandleState(
            IntPtr hNamedPipe,
            ref uint lpMode,
            IntPtr lpMaxCollectionCount,
            IntPtr lpCollectDataTimeout);

        /// <summary>
        /// Stored for any negative timeout; the timeout getters map it back to -1.
        /// </summary>
        public const uint INFINITE = 0xffffffff;
        /// <summary>
        /// Returned by CreateFile while every server instance is taken; the client open loop
        /// retries on it.
        /// </summary>
        public const int ERROR_PIPE_BUSY = 231;
        /// <summary>
        /// The normal result of starting an overlapped call: the operation continues, and the event
        /// is set when it ends.
        /// </summary>
        public const int ERROR_IO_PENDING = 997;
        /// <summary>
        /// Returned by a non-waiting GetOverlappedResult when the operation has not ended; Read and
        /// Write treat it as a timeout.
        /// </summary>
        public const int ERROR_IO_INCOMPLETE = 996;
        /// <summary>
        /// In message mode, the message is longer than the buffer; Read accepts it as a partial
        /// read.
        /// </summary>
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_OPERATION_ABORTED = 995;
        /// <summary>
        /// The peer closed its end; Read turns this into a 0-byte result.
        /// </summary>
        public const int ERROR_BROKEN_PIPE = 109;
        public const int WAIT_TIMEOUT = 258;                // #define STATUS_TIMEOUT ((DWORD)WAIT_TIMEOUT)

        /// <summary>
        /// What CreateNamedPipe and CreateFile return on failure (-1). This differs from Zero,
        /// which the class uses for "not open".
        /// </summary>
        protected static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Passed as nMaxInstances, so several server ends can share one pipe name.
        /// </summary>
        public const uint PIPE_UNLIMITED_INSTANCES = 255;
        
        #endregion

        #region Class Definitions
        /// <summary>
        /// Zero while unopened or disposed; InternalOpen never leaves it as INVALID_HANDLE_VALUE.
        /// </summary>
        protected IntPtr m_hPipe;

        /// <summary>
        /// Read wait in milliseconds as passed to WaitForSingleObject; INFINITE means no limit.
        /// </summary>
        protected uint m_ReadTimeoutMs;

        protected uint m_WriteTimeoutMs;
        #endregion

        #region Inherited from Stream
        /// <summary>
        /// Both ends are opened for reading and writing (a duplex server, a read/write client), so
        /// both directions are reported.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A pipe has no position, so Length, Position, SetLength and Seek all throw
        /// NotSupportedException.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Maps Stream's -1 convention onto INFINITE: setting -5 stores 0xffffffff and reads back
        /// as -1. Setting 0 stores 0, which makes a read that goes pending time out at once.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                return (m_ReadTimeoutMs != INFINITE) ? (int)m_ReadTimeoutMs : -1;
            }
            set
            {
                m_ReadTimeoutMs = (value >= 0) ? (uint)value : INFINITE;
            }
        }

        /// <summary>
        /// Same mapping as ReadTimeout, applied to the wait in Write.
        /// </summary>
        public override int WriteTimeout
        {
            get
            {
                return (m_WriteTimeoutMs != INFINITE) ? (int)m_WriteTimeoutMs : -1;
            }
            set
            {
                m_WriteTimeoutMs = (value >= 0) ? (uint)value : INFINITE;
            }
        }
        #endregion
        #region Constructor/Destructor
        /// <summary>
        /// Starts unopened with no time limits; the derived constructors then call InternalOpen.
        /// </summary>
        public PipeStreamEnh()
        {
            m_hPipe = IntPtr.Zero;
            m_ReadTimeoutMs = INFINITE;
            m_WriteTimeoutMs = INFINITE;
        }

        /// <summary>
        /// Closes the handle of a stream that was never disposed.
        /// </summary>
        ~PipeStreamEnh()
        {
            Dispose(false);
        }

        /// <summary>
        /// Closes the handle, so the peer sees the pipe end at once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The Zero check means a second Dispose, or the finalizer after Dispose, closes
            // nothing.
            if (IntPtr.Zero != m_hPipe)
            {
                CloseHandle(m_hPipe);
                m_hPipe = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Class Methods
        /// <summary>
        /// Failures surface as IOException carrying the Win32 error code.
        /// </summary>
        public override void Flush()
        {
            ThrowIfNotOpen();

            if (!FlushFileBuffers(m_hPipe))
            {
                throw new IOException("Error flushing pipe!", Marshal.GetLastWin32Error());
            }
        }
        /// <summary>
        /// Reads at most count bytes into the start of buffer and returns how many arrived, with 0
        /// meaning the peer closed. A timeout throws TimeoutException.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int rc = 0;

            ThrowIfNotOpen();

            // Any nonzero offset is rejected, so data always lands at buffer[0].
            if (offset != 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            // A count of 0 returns 0 without touching the pipe.
            if (count > 0)
            {
                IntPtr hBuffer = Marshal.AllocHGlobal(count);

                try
                {
                    // The overlapped record is a local passed by ref; the finally below must be
                    // done with it before this frame ends.
                    NativeOverlapped overlapped = new NativeOverlapped();
                    // Set only when the read went asynchronous; it tells the finally whether there
                    // is an operation to wait out.
                    bool bPending = false;

                    // A fresh unsignalled event for each call, so the wait below sees only this
                    // read's completion.
                    overlapped.EventHandle = CreateEvent(IntPtr.Zero, true, false, null);

                    if (IntPtr.Zero == overlapped.EventHandle)
                    {
                        throw new Exception("Unable to create the wait event!");
                    }

                    try
                    {
                        // A synchronous success fills rc directly. In message mode a message
                        // longer than count fails with ERROR_MORE_DATA: its first count bytes are
                        // read, GetOverlappedResult below tells how many, and the rest stays for
                        // the next read. A closed peer is the end of the stream, and gives 0.
                        if (!ReadFile(m_hPipe, hBuffer, count, out rc, ref overlapped))
                        {
                            // Read right after the failing call, before any other API can
                            // overwrite the thread's last error.
                            int ioResult = Marshal.GetLastWin32Error();
                            if (ioResult == ERROR_BROKEN_PIPE)
                            {
                                return 0;
                            }
                            if (ioResult != ERROR_IO_PENDING && ioResult != ERROR_MORE_DATA)
                            {
                                throw new IOException("Error reading from pipe!", ioResult);
                            }
                            // Stays false for ERROR_MORE_DATA, because that read has already
                            // ended.
                            bPending = ioResult == ERROR_IO_PENDING;

                            // A timeout throws from inside the try, so the finally cancels the
                            // read and waits for it before the buffer is freed.
                            if (WaitForSingleObject(overlapped.EventHandle, m_ReadTimeoutMs) == WAIT_TIMEOUT)
                            {
                                throw new TimeoutException();
                            }

                            // rc receives the byte count. With ERROR_MORE_DATA it is the partial
                            // count: a 100-byte message read with count 64 yields 64 here and
                            // leaves 36 for the next Read.
                            if (!GetOverlappedResult(m_hPipe, ref overlapped, out rc, false))
                            {
                                ioResult = Marshal.GetLastWin32Error();
                                if (ioResult == ERROR_IO_INCOMPLETE || ioResult == ERROR_IO_PENDING)
                                {
                                    throw new TimeoutException();
                                }
                                else if (ioResult == ERROR_BROKEN_PIPE)
                                {
                                    return 0;
                                }
                                else if (ioResult != ERROR_MORE_DATA)
                                {
                                    throw new IOException("Error reading from pipe!", ioResult);
                                }
                            }
                        }

                    }
                    finally
                    {
                        // A pending read is cancelled and waited for before the event is closed
                        // and the buffer freed, so the kernel never writes into freed memory after
                        // this returns.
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

                    // Runs only after the finally, when nothing is pending, and copies rc bytes
                    // into buffer[0..rc). An early return or throw skips it, but the outer finally
                    // still frees the block.
                    Marshal.Copy(hBuffer, buffer, offset, rc);
                }
                finally
                {
                    // Freed on every path, including the early returns for a closed peer.
                    Marshal.FreeHGlobal(hBuffer);
                }
            }

            return rc;
        }

        /// <summary>
        /// Sends count bytes from the start of buffer and returns once the write has completed, or
        /// throws TimeoutException after WriteTimeout.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            ThrowIfNotOpen();

            if (offset != 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (count > 0)
            {
                // Get this into an unmanaged buffer so it's pinned down...
                IntPtr hBuffer = Marshal.AllocHGlobal(count);

                try
                {
                    // Copies count bytes from the offset, which is always 0 here; a buffer shorter
                    // than count throws before any pipe call.
                    Marshal.Copy(buffer, offset, hBuffer, count);

                    NativeOverlapped overlapped = new NativeOverlapped();
                    bool bPending = false;

                    overlapped.EventHandle = CreateEvent(IntPtr.Zero, true, false, null);

                    if (IntPtr.Zero == overlapped.EventHandle)
                    {
                        throw new Exception("Unable to create the wait event!");
                    }

                    try
                    {
                        // A synchronous success skips the wait; the finally then finds nothing
                        // pending and only cancels and closes the event.
                        if (!WriteFile(m_hPipe, hBuffer, count, out int rc, ref overlapped))
                        {
                            int ioResult = Marshal.GetLastWin32Error();
                            // Unlike Read, a broken pipe or any other error ends in IOException;
                            // writing has no end-of-stream case.
                            if (ioResult != ERROR_IO_PENDING)
                            {
                                throw new IOException("Error writing to pipe!", ioResult);
                            }
                            // Always true at this point, because only ERROR_IO_PENDING gets past
                            // the check above.
                            bPending = true;

                            if (WaitForSingleObject(overlapped.EventHandle, m_WriteTimeoutMs) == WAIT_TIMEOUT)
                            {
                                throw new TimeoutException();
                            }

                            // A write that completed with an error, such as the peer closing
                            // mid-write, reaches the IOException below.
                            if (!GetOverlappedResult(m_hPipe, ref overlapped, out rc, false))
                            {
                                ioResult = Marshal.GetLastWin32Error();
                                if (ioResult == ERROR_IO_INCOMPLETE || ioResult == ERROR_IO_PENDING)
                                {
                                    throw new TimeoutException();
                                }
                                else
                                {
                                    throw new IOException("Error writing to pipe!", ioResult);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // As in Read, a pending write is cancelled and waited for first.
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
                }
                finally
                {
                    // Freed only after the finally has drained any pending write.
                    Marshal.FreeHGlobal(hBuffer);
                }
            }
        }
        #endregion

        /// <summary>
        /// Unique to this class -- this allows you to know how many bytes the next
        /// message contains -- note that this will be zero if the system used does
        /// not support this mode
        /// </summary>
        /// <returns></returns>
        public int GetPendingMessageSize()
        {
            ThrowIfNotOpen();

            uint rc = 0;
            // All buffers are Zero, so the pipe's contents are left in place; only the bytes left
            // in the current message are filled, which for a byte-type pipe is 0.
            if (!PeekNamedPipe(m_hPipe, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, ref rc))
            {
                throw new IOException("Error checking pipe!", Marshal.GetLastWin32Error());
            }

            return (int)rc;
        }

        #region Common Init Code
        /// <summary>
        /// Common init code for the two inherited classes
        /// </summary>
        protected void InternalOpen(bool bServer, string pipeName)
        {
            InternalOpen(bServer, pipeName, false);
        }

        protected void InternalOpen(bool bServer, string pipeName, bool bMessageMode)
        {
            // Defaults to byte mode with 8 * 1024 = 8192 bytes for each direction.
            InternalOpen(bServer, pipeName, bMessageMode, 8 * 1024, 8 * 1024);
        }

        protected void InternalOpen(bool bServer, string pipeName, bool bMessageMode, int inBufSize, int outBufSize)
        {
            // A null security object leaves the pipe with default security.
            InternalOpen(bServer, pipeName, bMessageMode, inBufSize, outBufSize, null);
        }

        /// <summary>
        /// Opens the pipe and stores its handle. The server end is created duplex and overlapped;
        /// the client end opens an existing server by path. Throws and leaves the object unopened
        /// on failure.
        /// </summary>
        protected void InternalOpen(bool bServer, string pipeName, bool bMessageMode, int inBufSize, int outBufSize, NativeObjectSecurity security)
        {
            // Refuses a second open on the same object, which would otherwise overwrite the first
            // handle.
            if (IntPtr.Zero != m_hPipe)
            {
                throw new Exception("Already open!");
            }

            // The bare name is appended to the local pipe prefix, so "foo" becomes \\.\pipe\foo; a
            // backslash in it is rejected.
            if (pipeName.Contains(@"\"))
            {
                throw new ArgumentException(@"Pipe names cannot contain backslashes!");
            }

            pipeName = @"\\.\pipe\" + pipeName;

            // Stays 0 (byte type, byte read, blocking) unless message mode is asked for.
            uint mode = 0;

            if (bMessageMode)
            {
                // The server needs both bits: message type for writes and message read mode, 0x2 |
                // 0x4 = 0x6.
                mode |= (uint)PipeMode.PIPE_READMODE_MESSAGE | (uint)PipeType.PIPE_TYPE_MESSAGE;
            }

            // secAttribs is what CreateNamedPipe receives and may be null; secInfo is always built
            // and is what CreateFile receives.
            SECURITY_ATTRIBUTES secAttribs;
            SECURITY_ATTRIBUTES secInfo = new SECURITY_ATTRIBUTES();

            secInfo.nLength = (uint)Marshal.SizeOf(secInfo);
            secInfo.bInheritHandle = false;

            if (security != null)
            {
                // The descriptor's binary form is copied into unmanaged memory, because
                // SECURITY_ATTRIBUTES holds only a pointer to it.
                byte[] sd = security.GetSecurityDescriptorBinaryForm();
                IntPtr pSd = Marshal.AllocHGlobal(sd.Length);
                try
                {
                    Marshal.Copy(sd, 0, pSd, sd.Length);

                    secInfo.lpSecurityDescriptor = pSd;
                    secAttribs = secInfo;
                }
                catch
                {
                    // The allocation is freed here only when the copy fails; on success secInfo
                    // points at it.
                    Marshal.FreeHGlobal(pSd);
                    throw;
                }
            }
            else
            {
                secAttribs = null;
            }


            if (bServer)
            {
                // Buffer sizes go in the API's order, out before in; a default timeout of 0 lets
                // the system pick its own.
                m_hPipe = CreateNamedPipe(pipeName, (uint)PipeAccess.PIPE_ACCESS_DUPLEX | (uint)FileFlags.FILE_FLAG_OVERLAPPED, mode, PIPE_UNLIMITED_INSTANCES, (uint)outBufSize, (uint)inBufSize, 0, secAttribs);
            }
            else
            {
                // In theory, you should be able to use CallNamedPipe, but because the setup of this SHOULD be
                // faster than connecting a database and doing real work, it should be safe to just let it roll.

                // Use the CreateFile call and not WaitNamedPipe/ConnectAsync as this is implemented EXACTLY 
                // as a file is connected and we know we'll get the same behavior

                do
                {
                    // Opens with share mode 0 and OPEN_EXISTING, and the same overlapped flag as
                    // the server, so Read and Write work alike on both ends. Only ERROR_PIPE_BUSY
                    // repeats the attempt, with no limit on retries; any other failure leaves the
                    // loop with INVALID_HANDLE_VALUE.
                    m_hPipe = CreateFile(pipeName, (uint)(GenericRights.GENERIC_READ | GenericRights.GENERIC_WRITE), 0, secInfo, (uint)CreationDisposition.OPEN_EXISTING, (uint)FileFlags.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                    // The sleep follows every attempt, successful ones too, so each client open
                    // takes at least 50 ms.
                    Thread.Sleep(50);
                }
                while (m_hPipe == PipeStreamEnh.INVALID_HANDLE_VALUE && Marshal.GetLastWin32Error() == PipeStreamEnh.ERROR_PIPE_BUSY);

                // Skipped when the open failed, leaving the check below to report it.
                if (bMessageMode && m_hPipe != PipeStreamEnh.INVALID_HANDLE_VALUE)
                {
                    // Only the read mode is set here; the pipe's type was fixed by the server when
                    // it created the pipe.
                    uint flags = (uint)PipeMode.PIPE_READMODE_MESSAGE;
                    if (!SetNamedPipeHandleState(m_hPipe, ref flags, IntPtr.Zero, IntPtr.Zero))
                    {
                        // On failure the handle is closed and reset to Zero so the object stays
                        // unopened and the finalizer does not close it again. The error is read
                        // before CloseHandle can change it.
                        int ioResult = Marshal.GetLastWin32Error();
                        CloseHandle(m_hPipe);
                        m_hPipe = IntPtr.Zero;
                        throw new Exception(string.Format("Unable to set message mode! ({0})", ioResult));
                    }
                }
            }

            // Both server and client failures end here. m_hPipe goes back to Zero, so the object
            // stays unopened.
            if (INVALID_HANDLE_VALUE == m_hPipe)
            {
                m_hPipe = IntPtr.Zero;
                throw new Exception(string.Format("Failed to open pipe! ({0})", Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// Flush, Read, Write and GetPendingMessageSize call this first, so a stream that was
        /// disposed or never opened throws instead of passing Zero to Win32.
        /// </summary>
        protected void ThrowIfNotOpen()
        {
            if (IntPtr.Zero == m_hPipe)
            {
                throw new Exception("Not open!");
            }
        }

        #endregion
    }
}
