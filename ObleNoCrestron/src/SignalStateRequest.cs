/*
 * Builds and parses the eight-byte request 05 00 05 00, connection id, 02 03 00, asking the
 * control system to report its signal states. ActiveCNX sends it from RequestSignalState, either
 * on demand or from the polling loop about every 500 ms. The reply's signal packets come back
 * through OnResponse.
 */
using System;

namespace ObleNo.Crestron
{
    public class SignalStateRequest : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 8;

        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;

        #region Constructors

        public SignalStateRequest()
        {
            cnxId = -1;
        }

        public SignalStateRequest(Int32 cnxId)
        {
            this.cnxId = cnxId;
        }

        #endregion

        #region IPacket Members

        public Int32 size
        {
            get { return SignalStateRequest.packetSize; }
        }

        public byte[] ToArray()
        {
            // The -1 marker blocks sending an unset id, and values outside 0..255 make
            // Convert.ToByte throw.
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");


            var cnx  = System.Convert.ToByte(cnxId);

            return new byte[] { 0x05, 0x00, 0x05, 0x00, cnx, 0x02, 0x03, 0x00 };
        }

        #endregion

        #region IProtocol Members

        public bool Parse(byte[] data, out Int32 size)
        {
            size = SignalStateRequest.packetSize;

            if (data.Length < SignalStateRequest.packetSize) return false;
            
            // Was this packet actually one of ours?
            if (data[0] == 0x05 && data[1] == 0x00 && data[2] == 0x05 && data[3] == 0x00 && data[5] == 0x02 && data[6] == 0x03 && data[7] == 0x00)
            {
                // Parse CnxID
                this.cnxId = System.Convert.ToInt32(data[4]);


                return true;
            }
            
            return false;
        }
        #endregion
        
    }
}
