/*
 * Builds and parses the five-byte logout packet 03 00 02 00, connection id. ActiveCNX.Close sends
 * it while still logged in.
 */
using System;

namespace ObleNo.Crestron
{
    public class LogoutMessage : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 5;
        
        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;
        
        #region Constructors

        public LogoutMessage()
        {
            cnxId = -1;
        }

        public LogoutMessage(Int32 cnxId)
        {
            this.cnxId = cnxId;
        }

        #endregion
        
        #region IPacket Members

        public Int32 size
        {
            get { return LogoutMessage.packetSize; }
        }

        public byte[] ToArray()
        {
            // The -1 marker blocks sending an unset id, and values outside 0..255 make
            // Convert.ToByte throw.
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");

            var cnx  = System.Convert.ToByte(cnxId);
			
            return new byte[] { 0x03, 0x00, 0x02, 0x00, cnx };
		}

		#endregion

		#region IProtocol Members

        public bool Parse(byte[] data, out Int32 size)
        {
            size = LogoutMessage.packetSize;

            if(data.Length < LogoutMessage.packetSize) return false;
            // The first four bytes are checked; byte 4 is taken as the connection id unchecked.
            if (data[0] == 0x03 && data[1] == 0x00 && data[2] == 0x02 && data[3] == 0x00)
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
