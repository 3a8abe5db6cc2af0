/*
 * Recognises the 14-byte serial acknowledgement that ActiveCNX consumes without an event. It is
 * receive-only: ToArray always throws.
 */
using System;
using System.Linq;

namespace ObleNo.Crestron
{
    public class SerialACKSignal : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 14;

        #region Constructors

        public SerialACKSignal()
        {
        }

        #endregion

        #region IPacket Members

        public Int32 size
        {
            get { return SerialACKSignal.packetSize; }
        }

        public byte[] ToArray()
        {
            throw new System.NotImplementedException("SerialACKSignal is not meant to be sent to the control system");
        }

        public bool Parse(byte[] data, out Int32 size)
        {
            size = SerialACKSignal.packetSize;

            var expected = new byte[] { 0x05, 0x00, 0x0B, 0x00, 0x00, 0x08, 0x08, 0x0E, 0x00, 0x00, 0x00, 0x05, 0x12, 0x10 };

            if(data.Length < SerialACKSignal.packetSize) return false;

            // Copying these four bytes from the input makes them match anything; all other bytes
            // must equal the template.
            expected[4] = data[4];
            expected[8] = data[8];
            expected[9] = data[9];
            expected[10] = data[10];

            // SequenceEqual also compares lengths, so only a buffer of exactly 14 bytes matches; a
            // buffer with any bytes after the acknowledgement does not.
            if (System.Linq.Enumerable.SequenceEqual(expected, data))
                return true;

            return false;
        }

        #endregion
    }
}
