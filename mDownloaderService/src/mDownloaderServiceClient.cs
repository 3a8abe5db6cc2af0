using System.Net.Sockets;
using System.Xml.Serialization;

namespace mDownloaderService
{
    partial class mDownloaderService
    {
        /// <summary>
        /// Used only to encapsulate the TcpClient structure (from .NET) for threading.
        /// </summary>
        protected class thparamClient
        {
            /// <summary>
            /// TcpClient passed to threadClient
            /// </summary>
            public TcpClient client;

            /// <summary>
            /// Simple constructor.
            /// </summary>
            /// <param name="client">TcpClient</param>
            public thparamClient(TcpClient client)
            {
                // The reference is stored as given without a null check, so a null client fails
                // only once the thread that receives it uses it.
                this.client = client;
            }
        }
    }
}
