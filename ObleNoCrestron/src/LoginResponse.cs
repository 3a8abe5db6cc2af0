/*
 * Builds and parses the six-byte login reply 02 00 03 00, connection id, 00. ActiveCNX parses it
 * after its login request and keeps the id for every later packet.
 */
using System;

namespace ObleNo.Crestron
{
    public class LoginResponse : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 6;
        
        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;
        
        #region Constructors

        public LoginResponse()
        {
            cnxId = -1;
        }

        public LoginResponse(Int32 cnxId)
        {
            this.cnxId = cnxId;
        }

        #endregion

        #region IPacket Members

        public Int32 size
        {
            get { return LoginResponse.packetSize; }
        }

        public byte[] ToArray()
        {
            // The -1 marker blocks sending an unset id, and values above 255 make Convert.ToByte
            // throw.
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");

            var cnx  = System.Convert.ToByte(cnxId);
			
            return new byte[] { 0x02, 0x00, 0x03, 0x00, cnx, 0x00 };
        }

        #endregion

        #region IProtocol Members

        public bool Parse(byte[] data, out Int32 size)
        {
            size = LoginResponse.packetSize;

            if(data.Length < LoginResponse.packetSize) return false;
            // Only byte 4 varies; it becomes cnxId.
            if (data[0] == 0x02 && data[1] == 0x00 && data[2] == 0x03 && data[3] == 0x00 && data[5] == 0x00)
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
