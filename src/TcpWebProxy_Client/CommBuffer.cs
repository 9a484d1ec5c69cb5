/*
 * Stores received bytes in a fixed-size circular byte array. Enqueue writes at the head index and
 * Dequeue reads from the tail index, and each index wraps back to zero at the array end. One array
 * slot is always left unused, so head equal to tail means empty rather than full; for the same
 * reason Length and FreeSpace report one less than the array size. Both transfer methods copy in
 * at most two contiguous pieces, first up to the array end and then from its start. They return
 * how many bytes actually moved, which can be fewer than requested.
 */
using System;

namespace TcpWebProxy_Client
{
    /// <summary>
    /// 수신 버퍼용 클래스
    /// </summary>
    public class CommBuffer
    {
        /// <summary>
        /// Backing storage, sized at construction; usable capacity is one byte less than its
        /// length.
        /// </summary>
        protected byte[] m_Buffer;
        /// <summary>
        /// Next index Enqueue writes to.
        /// </summary>
        protected int   m_HeadPos = 0;
        /// <summary>
        /// Next index Dequeue reads from; it moves toward m_HeadPos as data is consumed.
        /// </summary>
        protected int   m_TailPos = 0;

        /// <summary>
        /// 버퍼가 비어 있는지 확인합니다.
        /// </summary>
        public bool Empty { get { return (m_HeadPos == m_TailPos); } }

        /// <summary>
        /// 전체 버퍼 사이즈를 돌려줍니다.(내부 버퍼 사이즈보다 1바이트 줄어듬)
        /// </summary>
        public int Length { get { return ((m_Buffer.Length) - 1); } }

        /// <summary>
        /// 버퍼에 채워진 데이터의 길이를 돌려줍니다.
        /// </summary>
        public int ContentLength
        {
            get
            {
                if (m_HeadPos < m_TailPos)
                {
                    // Head behind tail means the data wraps: bytes from tail to array end plus
                    // bytes before head, e.g. size 8, tail 6, head 2 gives 2 + 2 = 4.
                    return ((m_Buffer.Length - m_TailPos) + m_HeadPos);
                }
                else
                {
                    return (m_HeadPos - m_TailPos);
                }
            }
        }

        /// <summary>
        /// 버퍼에 남아 있는 여유 공간을 돌려줍니다.
        /// </summary>
        public int FreeSpace
        {
            get
            {
                if (m_HeadPos < m_TailPos)
                {
                    // Writing may reach one slot before the tail, keeping the reserved empty slot
                    // free.
                    return (m_TailPos - m_HeadPos - 1);
                }
                else
                {
                    // Array size minus stored bytes minus the reserved slot; an empty size-8
                    // buffer reports 7.
                    return (m_Buffer.Length - (m_HeadPos - m_TailPos) - 1);
                }
            }
        }

        /// <summary>
        /// 생성자
        /// </summary>
        public CommBuffer(int bufferSize = 0x8000)
        {
            m_Buffer = new byte[bufferSize];
        }

        /// <summary>
        /// 버퍼 데이터를 초기화합니다.
        /// </summary>
        public void Clear()
        {
            m_HeadPos = m_TailPos = 0;
        }

        /// <summary>
        /// 주어진 바이트 배열을 버퍼에 추가합니다.
        /// </summary>
        public int Enqueue(byte[] buffer, int offset = 0, int count = -1)
        {
            int enqueueBytes = 0;

            if (buffer == null)
            {
                throw (new ArgumentNullException("buffer"));
            }

            if ((offset < 0) || (offset > buffer.Length))
            {
                throw (new ArgumentOutOfRangeException("offset"));
            }

            if ((count > (buffer.Length - offset)))
            {
                throw (new ArgumentOutOfRangeException("count"));
            }

            // Any negative count, including the default -1, means everything from offset to the
            // end of the source array.
            if (count < 0)
            {
                count = (buffer.Length - offset);
            }

            // Free space here runs from head to the array end, and possibly from index 0 up to
            // before tail.
            if (m_HeadPos >= m_TailPos)
            {
                int copyBytes = (m_Buffer.Length - m_HeadPos);
                // With tail at 0, filling the last index would wrap head onto tail and make a full
                // buffer look empty, so one byte is held back.
                if (m_TailPos == 0)
                {
                    copyBytes--;
                }

                int copyCount = ((count <= copyBytes) ? (count) : (copyBytes));
                if (copyCount > 0)
                {
                    Buffer.BlockCopy(buffer,
                                     offset,
                                     m_Buffer,
                                     m_HeadPos,
                                     copyCount);

                    offset      += copyCount;
                    count       -= copyCount;
                    m_HeadPos   += copyCount;
                    if (m_HeadPos >= m_Buffer.Length)
                    {
                        m_HeadPos = 0;
                    }

                    enqueueBytes += copyCount;
                }
            }

            // The second piece fills from the wrapped head up to one before tail, and head stays
            // below tail, so no wrap check is needed. For size 8, tail 3, head 5, count 6: the
            // first piece copies 3 and wraps head to 0, this piece copies 2, so 5 is returned and
            // 1 byte is left uncopied.
            if ((count > 0) && (m_HeadPos < m_TailPos))
            {
                int copyBytes = ((m_TailPos - m_HeadPos) - 1);

                int copyCount = ((count <= copyBytes) ? (count) : (copyBytes));
                if (copyCount > 0)
                {
                    Buffer.BlockCopy(buffer,
                                     offset,
                                     m_Buffer,
                                     m_HeadPos,
                                     copyCount);

                    offset      += copyCount;
                    count       -= copyCount;
                    m_HeadPos   += copyCount;

                    enqueueBytes += copyCount;
                }
            }

            // May be less than count when the buffer fills; the caller has to keep the bytes that
            // were not taken.
            return (enqueueBytes);
        }

        /// <summary>
        /// 버퍼에서 데이터를 추출합니다.
        /// </summary>
        public int Dequeue(byte[] buffer, int offset = 0, int count = -1)
        {
            int dequeueBytes = 0;

            if (buffer == null)
            {
                throw (new ArgumentNullException("buffer"));
            }

            if ((offset < 0) || (offset > buffer.Length))
            {
                throw (new ArgumentOutOfRangeException("offset"));
            }

            if ((count) > (buffer.Length - offset))
            {
                throw (new ArgumentOutOfRangeException("count"));
            }

            if (count < 0)
            {
                count = (buffer.Length - offset);
            }

            // The data wraps, so reading starts with the part from tail to the array end.
            if (m_HeadPos < m_TailPos)
            {
                int copyBytes = (m_Buffer.Length - m_TailPos);

                int copyCount = ((count <= copyBytes) ? (count) : (copyBytes));
                if (copyCount > 0)
                {
                    Buffer.BlockCopy(m_Buffer,
                                     m_TailPos,
                                     buffer,
                                     offset,
                                     copyCount);

                    offset      += copyCount;
                    count       -= copyCount;
                    m_TailPos   += copyCount;
                    if (m_TailPos >= m_Buffer.Length)
                    {
                        m_TailPos = 0;
                    }

                    dequeueBytes += copyCount;
                }
            }

            // Remaining data is contiguous from tail to head; this is the only piece when the data
            // never wrapped.
            if ((count > 0) && (m_HeadPos >= m_TailPos))
            {
                int copyBytes = (m_HeadPos - m_TailPos);

                int copyCount = ((count <= copyBytes) ? (count) : (copyBytes));
                if (copyCount > 0)
                {
                    Buffer.BlockCopy(m_Buffer,
                                     m_TailPos,
                                     buffer,
                                     offset,
                                     copyCount);

                    offset      += copyCount;
                    count       -= copyCount;
                    m_TailPos   += copyCount;

                    dequeueBytes += copyCount;
                }
            }

            // Returns 0 when empty; for size 8, tail 6, head 2, a count of 10 yields 2 + 2 = 4
            // bytes, leaving tail at 2 and the buffer empty.
            return (dequeueBytes);
        }
    }
}
