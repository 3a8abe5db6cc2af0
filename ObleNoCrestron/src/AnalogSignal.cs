/*
 * Builds and parses analog-signal packets in two forms, chosen by signal number. Numbers up to 256
 * use a 10-byte packet with a one-byte number, and larger numbers use an 11-byte packet with a
 * two-byte number. The API number is 1-based and the wire carries number-1. The 16-bit value is
 * sent most significant byte first.
 */
using System;

namespace ObleNo.Crestron
{
    /// <summary>
    /// Crestron Analog Signal Message
    /// </summary>
    public class AnalogSignal : ObleNo.Network.IPacket
    {
        /// <summary>
        /// Buffer size for the smallest signal packet
        /// </summary>
        private const Int32 minPacketSize = 10;
        
        /// <summary>
        /// Buffer size for the largest signal packet
        /// </summary>
        private const Int32 maxPacketSize = 11;
        
        /// <summary>
        /// Stores the signal number.
        /// </summary>
        private Int32 _number = -1;
        public Int32 number
        {
            get { return _number; }
            // 65536 is allowed because it goes on the wire as 65535, which still fits in two
            // bytes. There is no lower bound, and -1 serves as the unset marker that ToArray
            // checks.
            set
            {
                if (value > 65536) throw new System.OverflowException("Signal number should be less than 65536");

                _number = value;
            }
        }

        /// <summary>
        /// Stores the signal value.
        /// </summary>
        private Int32 _value;
        public Int32 value
        {
            get { return _value; }
            // Negative values pass this setter but fail later in ToArray, where Convert.ToUInt32
            // throws OverflowException for them.
            set
            {
                if (value > 65535) throw new System.OverflowException("Analog signal's value should not exceed 65535");
                
                _value = value;
            }
        }
        
        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;
        
        #region Constructors

        /// <summary>
        /// The -1 markers make ToArray throw until real values are set; Parse fills them from
        /// received bytes.
        /// </summary>
        public AnalogSignal()
            : this(-1, -1, 0)
        {
        }
        
        public AnalogSignal(Int32 cnxId, Int32 number, Int32 value)
        {
            this.cnxId = cnxId;
            this.number = number;
            this.value = value;
        }
        
        #endregion

        #region IPacket Members

        public Int32 size
        {
            get { 
                // Example: number 256 goes on the wire as 255, which fits one byte, so the packet
                // is 10 bytes; 257 becomes 256 and needs the 11-byte form.
                if (this.number > 256 ) return maxPacketSize;
                return minPacketSize; 
            }
        }

        /// <summary>
        /// Short form example: cnxId 3, number 5, value 1000 (0x03E8) gives 05 00 07 00 03 04 01 04
        /// 03 E8. Byte 2 is always the packet length minus 3.
        /// </summary>
        public byte[] ToArray()
        {
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");
            if (-1 == number) throw new System.ArgumentException("number is not set");
            
            // Number negative offset, all values are stored as *ARG*
            var analog_number = System.Convert.ToUInt16(number - 1);

            // cnxId outside 0..255 makes Convert.ToByte throw OverflowException.
            var cnx   = System.Convert.ToByte(cnxId);
            var value_msb = System.Convert.ToByte((System.Convert.ToUInt32(value) & 0xff00) >> 8);
            var value_lsb = System.Convert.ToByte(System.Convert.ToUInt32(value) & 0xff);

            if (number > 256)
            {
                byte num_msb = System.Convert.ToByte((analog_number & 0xff00) >> 8);
                byte num_lsb = System.Convert.ToByte(analog_number & 0xff);
                
                var target = new byte[] { 0x05, 0x00, 0x08, 0x00, 0x00, 0x05, 0x14, 0x00, 0x00,
                                    0x00, 0x00 };
                
                target[4] = cnx;
                target[7] = num_msb;
                target[8] = num_lsb;
                target[9] = value_msb;
                target[10] = value_lsb;

                return target;
            }
            else
            {
                byte num = System.Convert.ToByte(analog_number);

                var target = new byte[] { 0x05, 0x00, 0x07, 0x00, 0x00, 0x04, 0x01, 0x00, 0x00,
                                    0x00 };

                target[4] = cnx;
                target[7] = num;
                target[8] = value_msb;
                target[9] = value_lsb;

                return target;
            }
        }

        #endregion

        #region IProtocol Members

        /// <summary>
        /// The length byte picks the form: data[2]+3 must equal 10 for the short form or 11 for the
        /// long form. Parsing the short example from ToArray gives cnxId 3, number 5 and value
        /// 1000.
        /// </summary>
        public bool Parse(byte[] data, out Int32 size)
        {
            size = AnalogSignal.minPacketSize;

            if (data.Length < AnalogSignal.minPacketSize) return false;
            
            // I use this variable a few times because the packet length is variable
            // based on the signal number.
            size = System.Convert.ToInt32(data[2]) + 0x03;

            // Was this packet actually one of ours?
            if (size == AnalogSignal.minPacketSize)
            {
                // Byte 4 is the connection id and is not checked; every other header byte must
                // match.
                if (data[0] == 0x05 && 
                    data[1] == 0x00 && 
                    data[2] == 0x07 && 
                    data[3] == 0x00 &&
                    data[5] == 0x04 && 
                    data[6] == 0x01)
                {
                    // Parse CnxID
                    cnxId = System.Convert.ToInt32(data[4]);
                    
                    // Number
                    number = System.Convert.ToInt32(data[7]) + 1;
                    
                    // Value
                    value = System.Convert.ToInt32(System.Convert.ToUInt32(data[8]) << 8 | System.Convert.ToUInt32(data[9]));
                    
                    return true;
                }
            }
            else
            {
                // Any length other than 10 is tried as the long form, so a length of 8 is needed
                // to match, and all 11 bytes must be there.
                if (data.Length >= AnalogSignal.maxPacketSize &&
                    data[0] == 0x05 && 
                    data[1] == 0x00 && 
                    data[2] == 0x08 && 
                    data[3] == 0x00 &&
                    data[5] == 0x05 && 
                    data[6] == 0x14)
                {
                    // Parse CnxID
                    cnxId = System.Convert.ToInt32(data[4]);
                    
                    // Number
                    number = System.Convert.ToInt32(System.Convert.ToUInt32(data[7]) << 8 | System.Convert.ToUInt32(data[8])) + 1;
                    
                    // Value
                    value = System.Convert.ToInt32(System.Convert.ToUInt32(data[9]) << 8 | System.Convert.ToUInt32(data[10]));
                    
                    return true;

                }
            }
            // The result is false when the header bytes differ or the length byte fits neither
            // form.
            return false;
        }
        #endregion
    }
}
