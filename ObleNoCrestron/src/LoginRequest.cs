/*
 * Builds and parses the ten-byte login packet: 01 00 07, the four bytes of the local IPv4 address,
 * 00, the IPID and 40. ActiveCNX sends one when the connection opens. OnResponse treats a reply to
 * it as a login result.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ObleNo.Crestron
{
    public class LoginRequest : ObleNo.Network.IPacket
    {
        private const Int32 packetSize = 10;

        /// <summary>
        /// Client/Server control IPID
        /// </summary>
        public Int32 ipId = -1;

        /// <summary>
        /// Client/Server control IP address
        /// </summary>
        public Byte[] clientIp;
        
        #region Constructors

        public LoginRequest()
        {
            ipId = -1;

            InitializeLocalIp();
        }

        public LoginRequest(Int32 ipId)
        {
            this.ipId = ipId;

            InitializeLocalIp();
        }

        /// <summary>
        /// Performs a DNS lookup of the local host name and keeps the first IPv4 address found. It
        /// throws NotSupportedException when there is none, so both constructors can throw and both
        /// do network lookups.
        /// </summary>
        private void InitializeLocalIp()
        {
            var localHost = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var address in localHost.AddressList)
            {
                if (AddressFamily.InterNetwork == address.AddressFamily)
                {
                    this.clientIp = address.GetAddressBytes();
                    return;
                }
            }

            throw new NotSupportedException("Unable to fetch local IP address");

        }

        #endregion

        #region IPacket Members

        public Int32 size
        {
            get { return LoginRequest.packetSize; }
        }

        public byte[] ToArray()
        {
            // ipId must lie in 0..255 for Convert.ToByte, and clientIp must hold at least four
            // bytes.
            if (-1 == ipId) throw new System.ArgumentException("ipId is not set");
            
            var ipid_byte = System.Convert.ToByte(ipId);
            
            return new byte[] {0x01,0x00,0x07,
                                clientIp[0],clientIp[1],clientIp[2],clientIp[3],
                                0x00, ipid_byte, 0x40 };
        }

        #endregion

        #region IProtocol Members

        /// <summary>
        /// Bytes 0 to 2, 7 and 9 are fixed. Byte 8 gives the IPID, and bytes 3 to 6 are copied into
        /// a new four-byte address array.
        /// </summary>
        public bool Parse(byte[] data, out Int32 size)
        {
            size = LoginRequest.packetSize;
            
            if(data.Length < LoginRequest.packetSize) return false;
            if (data[0] == 0x01 && data[1] == 0x00 && data[2] == 0x07 && data[7] == 0x00 && data[9] == 0x40)
            {
                ipId = System.Convert.ToInt32(data[8]);
                clientIp = new Byte[4];
                Array.Copy(data, 3, clientIp, 0, 4);

                return true;
            }

            return false;
        }

        #endregion
    }
}
