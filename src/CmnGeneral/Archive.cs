using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CmnGeneral
{
    /// <remarks>
    /// Does not buffer any data nor seek within the Stream. Client must handle that if needed.
    /// </remarks>
    public class Archive
    {
        public enum MODE { LOAD, STORE };

        public class Exception : System.Exception
        {
            public enum CAUSE { GENERIC, BAD_SCHEMA, END_OF_FILE, READ_ONLY, WRITE_ONLY };

            public CAUSE m_eCause;

            public Exception() => m_eCause = CAUSE.GENERIC;

            public Exception(CAUSE eCause, string message) : base(message) => m_eCause = eCause;

            public Exception(string message) : base(message) => m_eCause = CAUSE.GENERIC;

            public Exception(string message, System.Exception inner) : base(message, inner) => m_eCause = CAUSE.GENERIC;

            public static void Throw(CAUSE eCause, string origin) => throw new Exception(eCause, "Archive exception " + eCause.ToString() + ", " + origin);
        }

        public class ByteLimitException : System.Exception
        {
        }

        public class ArchiveContext
        {
            /// <summary>
            /// Type that is having the archive applied to it.
            /// If null, then the client will probably raise an exception or return false from Serialize().
            /// </summary>
            public Type ClassType { get; set; }

            /// <summary>
            /// Used to return a child context for deeper serialization.
            /// </summary>
            public virtual ArchiveContext CreateNew()
            {
                return new ArchiveContext();
            }
        }

        public bool IsStoring => m_eMode == MODE.STORE;
        public bool IsLoading => m_eMode == MODE.LOAD;
        /// <summary>
        /// If true, then a limit of the number of bytes that can be read or written is enforced. When the total
        /// amount of bytes that will be read or written due to the next call to Write or Read exceeds the limit.
        /// the exception will be thrown: (Archive.ByteLimitException).
        /// Use StreamState to read or write the stream state that is a requirement for enforcing this limit.
        /// </summary>
        public bool ByteLimitEnabled
        {
            // MaxBytes of -1 means no limit; any value of zero or more turns the limit on.
            get { return MaxBytes >= 0; }
            set
            {
                // The limit can only be switched off here; enabling it requires a concrete
                // MaxBytes value.
                if (value)
                    throw new InvalidOperationException("To enable the byte limit, set MaxBytes!");
                MaxBytes = -1;
            }
        }
        /// <summary>
        /// The number of bytes that can be written (MODE.Store) or read (MODE.Load).
        /// Attempting to read or write more bytes than this will cause and exception to be thrown: (Archive.ByteLimitException).
        /// (ByteLimitEnabled must be true to enforce this limit).
        /// </summary>
        /// <remarks>
        /// If ByteLimitEnabled is false, then this is ignored.
        /// When the MaxBytes is set, it should be set immediately after the the stream has been positioned.
        /// Use StreamState to achieve this (restoring the previous stream position may be desired afterwards).
        /// </remarks>
        public int MaxBytes { get; set; }
        public long StreamPos
        {
            get { return m_Stream.Position; }
            set { m_Stream.Position = value; }
        }
        /// <summary>
        /// Retrieve the state of the archive in regards to:
        /// 1. stream position
        /// 2. bytes read or written
        /// </summary>
        public StreamStateData StreamState
        {
            get
            {
                // A non-seekable stream reports position -1, and restoring that state throws
                // because Position cannot be set.
                long position = m_Stream.CanSeek ? m_Stream.Position : -1;
                return new StreamStateData() { m_Position = position, m_MaxBytes = MaxBytes };
            }
            set
            {
                m_Stream.Position = value.m_Position;
                MaxBytes = value.m_MaxBytes;
            }
        }

        public struct StreamStateData
        {
            public long m_Position;
            public int m_MaxBytes;
        }

        /// <summary>
        /// Gets the built-in context variable; and is never null.
        /// </summary>
        public ArchiveContext Context
        {
            get
            {
                // The constructor pushes a root context and RestoreContext never pops it, so this
                // is never null.
                return m_ContextStack.Any() ? m_ContextStack.Peek() : null;
            }
        }

        /// <summary>
        /// Mode can be MODE.LOAD or MODE.STORE.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="eMode"></param>
        public Archive(Stream stream, MODE eMode)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            m_Stream = stream;
            m_eMode = eMode;
            MaxBytes = -1;

            // Shared scratch buffer for values up to 64 bytes; larger arrays get their own buffer.
            m_Buffer = new byte[64];

            m_ContextStack = new Stack<ArchiveContext>();
            m_ContextStack.Push(new ArchiveContext());
        }

        public int RawRead(byte[] buffer, int offset, int count)
        {
            bool bExceedsLimit;
            int nReadCount = RawRead(buffer, offset, count, out bExceedsLimit);
            if (bExceedsLimit)
                throw new ByteLimitException();
            return nReadCount;
        }

        public int RawRead(byte[] buffer, int offset, int count, out bool bExceedsLimit)
        {
            // The check is against the full requested count before reading, so a request over the
            // remaining limit reads nothing rather than a partial amount.
            bExceedsLimit = ByteLimitEnabled && count > MaxBytes;
            int nReadCount;
            if (bExceedsLimit)
                nReadCount = 0;
            else
            {
                nReadCount = m_Stream.Read(buffer, offset, count);
                if (ByteLimitEnabled)
                    MaxBytes -= nReadCount;
            }
            return nReadCount;
        }

        public void RawWrite(byte[] buffer, int offset, int count)
        {
            bool bExceedsLimit;
            RawWrite(buffer, offset, count, out bExceedsLimit);
            if (bExceedsLimit)
                throw new ByteLimitException();
        }

        public void RawWrite(byte[] buffer, int offset, int count, out bool bExceedsLimit)
        {
            // Same all-or-nothing check as RawRead: nothing is written when count exceeds the
            // remaining MaxBytes.
            bExceedsLimit = ByteLimitEnabled && count > MaxBytes;
            if (!bExceedsLimit)
            {
                m_Stream.Write(buffer, offset, count);
                if (ByteLimitEnabled)
                    MaxBytes -= count;
            }
        }

        public void Process<T>(ref T Value) where T : struct
        {
            if (IsStoring)
                Write(Value);
            else
                Read(out Value);
        }

        public void Process(ref string Value)
        {
            if (IsStoring)
                Write(Value);
            else
                Read(out Value);
        }

        public void Process(ref DateTime Value)
        {
            if (IsStoring)
                Write(Value);
            else
                Read(out Value);
        }

        // primitives
        public void Write<T>(T Value) where T : struct
        {
            Write(new T[] { Value });
        }

        public void Write<T>(T[] ValueArray) where T : struct
        {
            if (!IsStoring)
                Exception.Throw(Exception.CAUSE.READ_ONLY, "OPL2.Archive.Write");

            if (ValueArray.Length == 0) return;

            int nTotalSize = Buffer.ByteLength(ValueArray);
            // Element size is derived from the total, e.g. an int[3] gives 12 / 3 = 4 bytes each.
            int nSizeOfT = nTotalSize / ValueArray.Length;
            if (nTotalSize != nSizeOfT * ValueArray.Length)
                throw new Archive.Exception("Incorrect byte count!");

            byte[] buffer = nTotalSize <= m_Buffer.Length ? m_Buffer : new byte[nTotalSize];
            System.Buffer.BlockCopy(ValueArray, 0, buffer, 0, nTotalSize);
            // Values are always stored little-endian; on big-endian hosts each element is
            // byte-swapped in place, e.g. int 1 becomes 01 00 00 00.
            if (!BitConverter.IsLittleEndian)
                for (int i = 0; i < nTotalSize; i += nSizeOfT)
                    Array.Reverse(buffer, i, nSizeOfT);
            RawWrite(buffer, 0, nTotalSize);
        }

        public void Read<T>(out T Value) where T : struct
        {
            T[] valueArray = new T[1];
            Read(valueArray);
            Value = valueArray[0];
        }

        public void Read<T>(T[] ValueArray) where T : struct
        {
            if (!IsLoading)
                Exception.Throw(Exception.CAUSE.WRITE_ONLY, "OPL2.Archive.Read");

            if (ValueArray.Length == 0) return;

            int nTotalSize = Buffer.ByteLength(ValueArray);
            int nSizeOfT = nTotalSize / ValueArray.Length;
            if (nTotalSize != nSizeOfT * ValueArray.Length)
                throw new Archive.Exception("Incorrect byte count!");

            byte[] buffer = nTotalSize <= m_Buffer.Length ? m_Buffer : new byte[nTotalSize];
            // A stream may return fewer bytes than asked, so reading goes on until all have come.
            // Only the end of the stream leaves the target array unchanged and raises END_OF_FILE.
            int nReadCount = 0, nCount;
            while (nReadCount < nTotalSize && (nCount = RawRead(buffer, nReadCount, nTotalSize - nReadCount)) > 0)
                nReadCount += nCount;
            if (nReadCount != nTotalSize)
                Exception.Throw(Exception.CAUSE.END_OF_FILE, "OPL2.Archive.Read");

            if (!BitConverter.IsLittleEndian)
                for (int i = 0; i < nTotalSize; i += nSizeOfT)
                    Array.Reverse(buffer, i, nSizeOfT);
            System.Buffer.BlockCopy(buffer, 0, ValueArray, 0, nTotalSize);
        }

        // lang
        public void Write(DateTime Value)
        {
            // Stored as 8 bytes of ticks followed by 4 bytes of kind, 12 bytes in all; Read must
            // consume them in the same order.
            Write(Value.Ticks);
            Write((int)Value.Kind);
        }

        public void Read(out DateTime Value)
        {
            long Ticks;
            Read(out Ticks);
            int eKind;
            Read(out eKind);

            Value = new DateTime(Ticks, (DateTimeKind)eKind);
        }

        public void Write(string Value)
        {
            // Encoding happens before the mode check, so a null string throws from GetBytes even
            // when loading.
            byte[] buffer = Encoding.Unicode.GetBytes(Value);

            if (!IsStoring)
                Exception.Throw(Exception.CAUSE.READ_ONLY, "OPL2.Archive.Write");

            // UTF-16 uses 2 bytes per code unit, so this is the count of chars, e.g. "ab" gives 4
            // bytes and length 2.
            int nLength = buffer.Length / 2;
            if (nLength < 0)
                throw new Exception("Character count is invalid!");

            // The length is stored negated to mark UTF-16; Read treats a positive length as a
            // UTF-8 byte count instead, and zero as an empty string.
            Write(-nLength);

            if (nLength > 0)
                Write(buffer);
        }

        public void Read(out string Value)
        {
            if (!IsLoading)
                Exception.Throw(Exception.CAUSE.WRITE_ONLY, "OPL2.Archive.Read");

            int nLength;
            Read(out nLength);
            if (nLength > 0)
            {
                // unicode stored unmanaged as UTF8
                byte[] buffer = ReadStringBytes(nLength);
                Value = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                return;
            }

            if (nLength < 0)
            {
                // Widened to long before doubling so a large negative length cannot overflow int,
                // e.g. -3 gives 6 bytes.
                byte[] buffer = ReadStringBytes(-2L * nLength);
                Value = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
                return;
            }

            Value = "";
        }

        private byte[] ReadStringBytes(long nByteCount)
        {
            // These checks run before allocating, so a corrupt length fails instead of allocating
            // a huge buffer.
            if (nByteCount > int.MaxValue)
                throw new Exception("Character count is invalid!");
            if (ByteLimitEnabled && nByteCount > MaxBytes)
                throw new ByteLimitException();
            // Only seekable streams can be checked against their remaining length; others fail
            // later at the read.
            if (m_Stream.CanSeek && nByteCount > m_Stream.Length - m_Stream.Position)
                Exception.Throw(Exception.CAUSE.END_OF_FILE, "OPL2.Archive.Read");

            byte[] buffer = new byte[nByteCount];
            Read(buffer);
            return buffer;
        }

        public static byte[] GetBytes<T>(T Value) where T : struct
        {
            T[] valueArray = new T[1] { Value };
            byte[] buffer = new byte[System.Buffer.ByteLength(valueArray)];
            System.Buffer.BlockCopy(valueArray, 0, buffer, 0, buffer.Length);
            // Reverses the whole buffer, which matches little-endian order only for single
            // primitive values.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(buffer);
            return buffer;
        }

        /// <remarks>
        /// Make sure buffer has at least required contents, you may provided a large buffer
        /// to accept all returns of this form in turn.
        /// </remarks>
        public static T ToValue<T>(byte[] buffer, int Offset) where T : struct
        {
            int Count;
            return ToValue<T>(buffer, Offset, out Count);
        }

        /// <summary>
        /// Same as above but returns size that was copied.
        /// </summary>
        public static T ToValue<T>(byte[] buffer, int Offset, out int Count) where T : struct
        {
            T[] valueArray = new T[1];
            Count = System.Buffer.ByteLength(valueArray);

            if (!BitConverter.IsLittleEndian)
            {
                // On big-endian hosts the bytes are copied out first so the caller's buffer is not
                // reversed in place.
                byte[] bufferTmp = new byte[Count];
                System.Buffer.BlockCopy(buffer, Offset, bufferTmp, 0, bufferTmp.Length);
                Array.Reverse(bufferTmp);
                buffer = bufferTmp;
                Offset = 0;
            }
            System.Buffer.BlockCopy(buffer, Offset, valueArray, 0, Count);
            return valueArray[0];
        }

        public void SaveContext(ArchiveContext context = null)
        {
            // With no context given, the new one is derived from the current top via CreateNew,
            // which a subclass can override.
            if (context == null)
                context = Context.CreateNew();
            m_ContextStack.Push(context);
        }

        public void RestoreContext()
        {
            // The root context is kept, so unmatched RestoreContext calls are ignored.
            if (m_ContextStack.Count > 1)
                m_ContextStack.Pop();
        }

        ////////////
        // protected members
        ////////////
        protected Stream m_Stream;
        protected MODE m_eMode;
        protected byte[] m_Buffer;
        protected Stack<ArchiveContext> m_ContextStack;
    }
}
