/*
 * Plays the downloader service by listening on loopback port 1234, runs the console client under
 * mono, and checks what crosses the socket. A typed line must arrive as its exact UTF-8 bytes; a
 * reply sent in two pieces and ended by closing the send side must be printed whole; and quit must
 * end the process.
 */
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
            // ReuseAddress lets the port be bound again soon after an earlier socket on it was
            // closed.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            try
            {
                using (MonoProcess client = new MonoProcess(MonoProcess.Exe("mDownloaderClient", "mDownloaderClient")))
                {
                    Assert.True(client.WaitFor("> "), client.Output);
                    client.WriteLine("");
                    // An empty line only prints a new prompt, so a second "> " must appear at a
                    // different index from the first.
                    Assert.True(client.WaitFor(o => o.IndexOf("> ") != o.LastIndexOf("> ")), client.Output);
                    // The line has 51 characters, but ë takes two bytes in UTF-8, which gives the
                    // 52 bytes the client reports.
                    string line = "POST http://127.0.0.1:8123/a.html name=Zoë no-proxy";
                    client.WriteLine(line);
                    using (TcpClient connection = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = connection.GetStream();
                        byte[] buffer = new byte[100];
                        // A 100-byte buffer is enough for the 52-byte command in one read.
                        int n = stream.Read(buffer, 0, buffer.Length);
                        Assert.Equal(Encoding.UTF8.GetBytes(line), buffer.Take(n).ToArray());
                        Assert.True(client.WaitFor("Sending 52 bytes: [" + line + "]"), client.Output);
                        // The reply in two segments, ended by the close, as the service ends it.
                        stream.Write(Encoding.ASCII.GetBytes("3"), 0, 1);
                        System.Threading.Thread.Sleep(50);
                        stream.Write(Encoding.ASCII.GetBytes("4"), 0, 1);
                        // Shutting down the send side is what tells the client the reply is
                        // complete; the two writes 50 ms apart must be joined into "34".
                        connection.Client.Shutdown(SocketShutdown.Send);
                        Assert.True(client.WaitFor("Received 2 bytes: [34]"), client.Output);
                        // Reading zero bytes shows the client closed the connection after the
                        // reply.
                        Assert.Equal(0, stream.Read(buffer, 0, buffer.Length));
                    }
                    // The client connects again before the next command is typed; quit then closes
                    // that connection without sending anything.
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
