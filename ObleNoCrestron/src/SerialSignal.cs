/*
 * Builds and parses serial-signal packets that carry ASCII text of up to 123 characters. Numbers
 * up to 127 use a 9-byte header with a one-byte number, and larger numbers use a 10-byte header
 * with a two-byte number. As with the other signals, the wire carries number-1. ActiveCNX.Signal
 * splits longer strings into 123-character packets before building them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObleNo.Crestron
{
    /// <summary>
    /// Crestron Serial Signal Message
    /// </summary>
    public class SerialSignal : ObleNo.Network.IPacket
    {
        /// <summary>
        /// Buffer size for the smallest signal packet
        /// </summary>
        private const Int32 minPacketSize = 9;
        
        /// <summary>
        /// Buffer is 133 bytes big at most: 10 bytes for the header, 123 bytes for the data
        /// </summary>
        private const Int32 maxPacketSize = 133;
        
        /// <summary>
        /// Stores the signal number.
        /// </summary>
        private Int32 _number = -1;
        public Int32 number
        {
            get { return _number; }
            set
            {
                // 65536 is allowed because it goes on the wire as 65535, still two bytes; -1
                // serves as the unset marker.
                if (value > 65536) throw new System.OverflowException("Signal number should be less than 65536");

                _number = value;
            }
        }

        /// <summary>
        /// Stores the signal value.
        /// </summary>
        private String _value;
        public String value
        {
            get { return _value; }
            set
            {
                // A null string throws here when Length is read.
                if (value.Length > 123) throw new System.OverflowException("String length may not exceed 123 bytes, consider splitting it");
                
                _value = value;
            }
        }

        /// <summary>
        /// Control Station IP ID
        /// </summary>
        public Int32 cnxId = -1;

        #region Constructors

        public SerialSignal()
            : this(-1, -1, String.Empty)
        {
        }

        public SerialSignal(Int32 cnxId, Int32 number, String value)
        {
            this.cnxId = cnxId;
            this.number = number;
            this.value = value;
        }

        #endregion

        #region IPacket Members

        public Int32 size
        {
            get 
            {
                // Example: number 200 with "hello" uses the long form, so the size is 10 + 5 = 15
                // bytes.
                if (this.number > 127 ) return minPacketSize + 1 + this.value.Length;
                return minPacketSize + this.value.Length;
            }
        }

        /// <summary>
        /// Short form example: cnxId 3, number 2, "AB" gives 05 00 08 00 03 05 12 00 01 followed by
        /// the two text bytes, 11 bytes in all. Byte 2 is the total length minus 3, and byte 5 is
        /// byte 2 minus 3.
        /// </summary>
        public byte[] ToArray()
        {
            if (-1 == cnxId) throw new System.ArgumentException("cnxId is not set");
            if (-1 == number) throw new System.ArgumentException("number is not set");

            // Convert the CNX Id to a Crestron neutral byte
            var cnx  = System.Convert.ToByte(cnxId);

            // Number negative offset, all values are stored as *ARG*
            var serial_number = System.Convert.ToUInt16(number - 1);

            // Encoding.ASCII turns characters outside ASCII into '?', so the byte count always
            // equals the string length.
            var data = System.Text.Encoding.ASCII.GetBytes(value);
            byte[] header;

            if (number > 127)
            {
                byte num_msb = System.Convert.ToByte((serial_number & 0xff00) >> 8);
                byte num_lsb = System.Convert.ToByte(serial_number & 0xff);
                
                header = new byte[] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x15, 0x00, 0x00, 0x01 };
                // At most 7 + 123 = 130, so the length byte cannot overflow.
                header[2] = System.Convert.ToByte(7 + data.Length);
                header[4] = cnx;
                header[5] = System.Convert.ToByte(4 + data.Length);
                
                header[7] = num_msb;
                header[8] = num_lsb;
            }
            else
            {
                var num = System.Convert.ToByte(serial_number);
                
                header = new byte[] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x12, 0x00, 0x00 };
                header[2] = System.Convert.ToByte(6 + data.Length);
                header[4] = cnx;
                header[5] = System.Convert.ToByte(3 + data.Length);
                
                header[8] = num;
            }
            

            var buffer = new List<byte>();
            
            buffer.AddRange(header);
            buffer.AddRange(data);
            
            return buffer.ToArray();
        }

        #endregion

        #region IProtocol Members

        /// <summary>
        /// Only when the header matches one form, byte 5 equals byte 2 minus 3, and the whole
        /// packet is present, does it return true. Parsing the ToArray example gives size 11,
        /// number 2, text offset 9, and the value read from bytes 9 to 10.
        /// </summary>
        public bool Parse(byte[] data, out Int32 size)
        {
            // Start out with the minimum packet size
            size = 0;
            if (data.Length < minPacketSize) return false;
            
            // Size up the packet size
            size = System.Convert.ToInt32(data[2]) + 3;
            
            // Storage for conversion
            number = 0;
            Int32 offset = 0;

            // The two forms differ at byte 6 (12 or 15). The long form also requires byte 9 to be
            // 01.
            if (data.Length >= 9 && data[6] == 0x12 && data[7] == 0x00)
            {
                number = System.Convert.ToInt32(data[8]) + 1;
                offset = 9;
            }
            else if (data.Length >= 10 && data[6] == 0x15 && data[9] == 0x01)
            {
                // The wire holds number - 1, as ToArray writes it.
                number = System.Convert.ToInt32(System.Convert.ToUInt32(data[7]) << 8 | System.Convert.ToUInt32(data[8])) + 1;
                offset = 10;
            }
            else return false;
            
            // Parse CnxID
            cnxId = System.Convert.ToInt32(data[4]);

            // Parse value
            if (data[5] == data[2] - 0x03 && data.Length >= size) 
            {
                value = System.Text.Encoding.ASCII.GetString(data, offset, size - offset);

                return true;
            }

            return false;
        }

        #endregion
    }
}
