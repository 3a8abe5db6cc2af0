using System;

namespace ObleNo.Crestron
{
    /// <summary>
    /// Crestron Digital Signal Message
    /// </summary>
    public class DigitalSignal : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 9;

        /// <summary>
        /// Stores the signal number.
        /// </summary>
        private Int32 _number = -1;
        public Int32 number
        {
            get { return _number; }
            set
            {
                // Limited to 15 bits because the top bit of the high byte carries the on/off
                // value.
                if (value > 32767) throw new System.OverflowException("Signal number should be less than " + 32767);

                _number = value;
            }
        }

        /// <summary>
        /// Stores the signal's value.
        /// </summary>
        public Boolean value;

        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;
        
        #region Constructors

        public DigitalSignal()
            : this(-1, -1, false)
        {
        }

        public DigitalSignal(Int32 cnxId, Int32 number, Boolean value)
        {
            this.cnxId = cnxId;
            this.number = number;
            this.value = value;
        }

        #endregion
        
        #region IPacket Members

        public Int32 size
        {
            get { return DigitalSignal.packetSize; }
        }

        public byte[] ToArray()
        {
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");
            if (-1 == number) throw new System.ArgumentException("number is not set");
            
            // Number negative offset, all values are stored as *ARG*
            var digital_number = System.Convert.ToInt16(number - 1);
            
            // Number MSB & LSB Bytes
            byte lsb = System.Convert.ToByte(digital_number & 0xff);
            // Only the low 7 bits of the high byte hold the number. Example: signal 300 gives 299,
            // which is lsb 0x2B and msb 0x01; when off it becomes 0x81.
            byte msb = System.Convert.ToByte((digital_number & 0x7F00) >> 8);
            // Set the msb's MSB if the signal value is zero, this is how Crestron
            // rolls
            msb |= (value?((byte)0x00):((byte)0x80)); 

            var cnx  = System.Convert.ToByte(cnxId);
            
            return new byte[] { 0x05, 0x00, 0x06, 0x00, cnx, 0x03, 0x00, lsb, msb };
        }

        #endregion

        #region IProtocol Members

        public bool Parse(byte[] data, out Int32 size)
        {
            size = DigitalSignal.packetSize;

            if (data.Length < DigitalSignal.packetSize) return false;
            
            // Was this packet actually one of ours?
            if (data[0] == 0x05 && data[1] == 0x00 && data[2] == 0x06 && data[3] == 0x00 && data[5] == 0x03 && data[6] == 0x00)
            {
                // Parse CnxID
                this.cnxId = System.Convert.ToInt32(data[4]);
                
                // Number LSB & MSB
                UInt32 num_msb = System.Convert.ToUInt32(data[8] & ~0x80);
                UInt32 num_lsb = System.Convert.ToUInt32(data[7]);
                
                // Parse number and value
                this.value = (num_msb & 0x80) == 0x80?false:true;
                
                // Drop off value bit, shift left 8 bits, and OR in the LSB
                num_msb &= 0x7f;
                
                num_msb <<= 8;
                
                // Adds back the 1 that ToArray subtracts, so signal numbers round-trip unchanged.
                this.number = System.Convert.ToInt32((num_msb | num_lsb) + 1);
                // The value is read from the raw byte. The earlier assignment, made after the 0x80
                // bit was masked off, is overwritten here.
                this.value = (data[8] & 0x80) == 0x80? false : true;

                return true;
            }
            
            return false;
        }
        #endregion
    }
}
