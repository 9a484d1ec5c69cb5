/*
 * Identifies a listener by port and description. LastActiveTime is left out of both equality and
 * hashing, so two records that differ only in their times compare equal.
 */
using System;

namespace TcpWebProxy_Interface
{
    public struct Listener : IEquatable<Listener>
    {
        public string Description { get; set; }

        public int Port { get; set; }

        public DateTime LastActiveTime { get; set; }

        public bool Equals(Listener other)
        {
            return Description == other.Description && Port == other.Port;
        }

        public override bool Equals(object obj)
        {
            if (obj is Listener)
            {
                return Equals((Listener)obj);
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // The upper 24 bits come from the description hash and the low 8 bits from the port:
            // port 8080 (0x1F90) contributes 0x90.
            return Description.GetHashCode() & ~0xff | Port & 0xff;
        }

        public override string ToString()
        {
            return String.Format("[{0}]: {1}", Port, Description);
        }
    }
}
