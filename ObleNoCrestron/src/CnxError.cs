/*
 * Builds and parses the seven-byte error packet 04 00 04 00, connection id, 00, error code.
 * ActiveCNX tries this parser both for a login reply and first among incoming messages, and it
 * raises OnCnxError with the code.
 */
using System;

namespace ObleNo.Crestron
{
    public class CnxError : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 7;
        
        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;

        /// <summary>
        /// Error Code
        /// </summary>
        public Int32 errorCode = -1;

        #region Constructors

        /// <summary>
        /// The -1 markers make ToArray throw until both fields are set.
        /// </summary>
        public CnxError()
        {
            cnxId = -1;
            errorCode = -1;
        }

        public CnxError(Int32 cnxId, Int32 errorCode)
        {
            this.cnxId = cnxId;
            this.errorCode = errorCode;
        }

        #endregion

        #region IPacket Members

        public Int32 size
        {
            get { return CnxError.packetSize; }
        }

        /// <summary>
        /// Both fields must lie in 0..255, or Convert.ToByte throws OverflowException.
        /// </summary>
        public byte[] ToArray()
        {
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");
            if (-1 == errorCode) throw new System.ArgumentException("errorCode is not set");

            var cnx  = System.Convert.ToByte(cnxId);
            var err  = System.Convert.ToByte(errorCode);
            
            return new byte[] { 0x04, 0x00, 0x04, 0x00, cnx, 0x00, err };
        }

        #endregion

        #region IProtocol Members

        /// <summary>
        /// The size is always 7. Bytes 4 and 6 carry the connection id and error code unchecked;
        /// the remaining five header bytes must match exactly.
        /// </summary>
        public bool Parse(byte[] data, out Int32 size)
        {
            size = CnxError.packetSize;
            
            if(data.Length < CnxError.packetSize) return false;
            
            if(data[0] == 0x04 && data[1] == 0x00 && data[2] == 0x04 && 
                data[3] == 0x00 && data[5] == 0x00)
            {
                // Parse CnxID
                this.cnxId = System.Convert.ToInt32(data[4]);
                
                // Parse Error CODE
                this.errorCode = System.Convert.ToInt32(data[6]);

                return true;
            }
            
            return false;
        }

        #endregion
    }
}
