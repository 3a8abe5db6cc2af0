using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests
{
    public class mDownloaderClientTests
    {
        [Fact]
        public void TypedLineReachesTheServerAndTheReplyIsPrinted()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1234);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            try
            {
                using (MonoProcess client = new MonoProcess(MonoProcess.Exe("004_mDownloaderClient", "mDownloaderClient")))
                {
                    Assert.True(client.WaitFor("> "), client.Output);
                    client.WriteLine("");
                    Assert.True(client.WaitFor(o => o.IndexOf("> ") != o.LastIndexOf("> ")), client.Output);
                    string line = "POST http://127.0.0.1:8123/a.html name=Zoë no-proxy";
                    client.WriteLine(line);
                    using (TcpClient connection = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = connection.GetStream();
                        byte[] buffer = new byte[100];
                        int n = stream.Read(buffer, 0, buffer.Length);
                        Assert.Equal(Encoding.UTF8.GetBytes(line), buffer.Take(n).ToArray());
                        Assert.True(client.WaitFor("Sending 52 bytes: [" + line + "]"), client.Output);
                        byte[] reply = Encoding.ASCII.GetBytes("3");
                        stream.Write(reply, 0, reply.Length);
                        Assert.True(client.WaitFor("Received 1 byte: [3]"), client.Output);
                        // The client closes first, so port 1234 is left free for the service.
                        Assert.Equal(0, stream.Read(buffer, 0, buffer.Length));
                    }
                    using (TcpClient next = listener.AcceptTcpClient())
                    {
                        client.WriteLine("quit");
                        Assert.True(client.WaitForExit(), client.Output);
                        Assert.Equal(0, next.GetStream().Read(new byte[1], 0, 1));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
