/*
 * Pairs a payload byte array with a sequence number.
 */
using System.IO.Compression;

namespace TcpWebProxy_Interface
{
    public struct Packet
    {
        public byte[] Data { get; set; }
        public uint Sequence { get; set; }
    }
}
