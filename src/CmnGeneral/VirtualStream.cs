/*
 * Presents a window of a backing stream, starting at a fixed offset, as a stream of its own. It
 * keeps its own position and length and adds the start offset to set the backing stream's Position
 * before each read or write, so that position is moved by every call. Length starts at the bytes
 * present after the start offset, capped at the maximum length, and writes extend it up to that
 * cap.
 */
using System;
using System.IO;

namespace CmnGeneral
{
    /// <summary>
    /// Implements <see cref="Stream"/> around a region of an existing <see cref="Stream"/>.
    /// </summary>
    public class VirtualStream : Stream
    {
        protected Stream m_BackingStream;
        protected long m_StartPosition;
        protected long m_MaxLength;
        protected long m_VirtualPosition;
        protected long m_VirtualLength;

        /// <summary>
        /// Example: backing length 100, start 30, max 50 gives Length 50; a start of 120 gives
        /// Length 0.
        /// </summary>
        public VirtualStream(Stream backingStream, long startPosition, long maxLength = long.MaxValue)
        {
            m_BackingStream = backingStream;
            m_StartPosition = startPosition;
            m_MaxLength = maxLength;

            m_VirtualPosition = 0;
            if (m_BackingStream.Length > m_StartPosition)
                m_VirtualLength = m_BackingStream.Length - m_StartPosition;
            else
                m_VirtualLength = 0;
            if (m_VirtualLength > maxLength)
                m_VirtualLength = maxLength;
        }

        public override bool CanRead
        {
            get { return m_BackingStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return m_BackingStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return m_BackingStream.CanWrite; }
        }

        public override void Flush()
        {
            m_BackingStream.Flush();
        }

        public override long Length
        {
            get { return m_VirtualLength; }
        }

        public override long Position
        {
            get
            {
                return m_VirtualPosition;
            }
            set
            {
                // Positions past Length are accepted; reads there return 0 and writes fill from
                // that point.
                if (value < 0)
                    throw DebugHelp.NEW_EXCEPTION("Invalid stream position!");
                m_VirtualPosition = value;
            }
        }

        /// <summary>
        /// Only moves the virtual position; End is relative to the virtual length and the backing
        /// stream is not touched.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    this.Position = offset;
                    break;

                case SeekOrigin.Current:
                    this.Position = this.Position + offset;
                    break;

                case SeekOrigin.End:
                    this.Position = this.Length + offset;
                    break;
            }
            return this.Position;
        }

        /// <summary>
        /// Grows the backing stream when the window would pass its end but never shrinks it; for
        /// example, start 30, backing length 40, SetLength(20) makes the backing length 50.
        /// </summary>
        public override void SetLength(long value)
        {
            if (value < 0 || value > m_MaxLength)
                throw new ArgumentOutOfRangeException("value");

            m_VirtualLength = value;
            if (m_StartPosition + value > m_BackingStream.Length)
                m_BackingStream.SetLength(m_StartPosition + value);
        }

        /// <summary>
        /// Clamps the request to the bytes left in the window; for example, Length 50, Position 45,
        /// count 10 reads at most 5 bytes from backing offset 75. The position advances by what the
        /// backing stream actually returned.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            int read;

            if (m_VirtualPosition < m_VirtualLength)
            {
                long remainingLength = m_VirtualLength - m_VirtualPosition;
                if (count > remainingLength)
                    count = (int)remainingLength;
                m_BackingStream.Position = m_StartPosition + m_VirtualPosition;
                read = m_BackingStream.Read(buffer, offset, count);
                m_VirtualPosition += read;
            }
            else
            {
                read = 0;
            }

            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            // A write that would pass the maximum length is rejected before anything is written.
            if (count < 0 || m_VirtualPosition + count > m_MaxLength)
                throw new ArgumentOutOfRangeException("count");

            m_BackingStream.Position = m_StartPosition + m_VirtualPosition;
            m_BackingStream.Write(buffer, offset, count);
            m_VirtualPosition += count;
            if (m_VirtualPosition > m_VirtualLength)
                m_VirtualLength = m_VirtualPosition;
        }
    }
}
