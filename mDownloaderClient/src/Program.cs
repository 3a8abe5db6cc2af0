/*
 * A console TCP client that sends each typed line as UTF-8 to a fixed local endpoint, reads the
 * reply until the server closes the stream, and prints it decoded as ASCII. When keepAlive is
 * true, every message gets its own connection: the client connects at the top of the loop, then
 * closes and replaces the TcpClient after the reply. When keepAlive is false, a single connection
 * is made before the loop. Any exception ends the program after its details are printed.
 */
namespace mDownloaderClient
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                var client = new System.Net.Sockets.TcpClient();

                var ipAddress = "127.0.0.1";
                var port = 1234;
                // True connects once per message inside the loop; false connects once before the
                // loop and closes after it.
                var keepAlive = true;

                var endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipAddress), port);

                System.Console.WriteLine("Connecting to " + endPoint.Address.ToString() + ":" + endPoint.Port + "...");

                if (!keepAlive)
                {
                    client.Connect(endPoint);
                    System.Console.WriteLine("Connection established (blocking: {0})", client.Client.Blocking.ToString());
                }

                while (true)
                {
                    if (keepAlive)
                    {
                        client.Connect(endPoint);
                        System.Console.WriteLine("Connection established (blocking: {0})", client.Client.Blocking.ToString());
                    }

                    var networkStream = client.GetStream();

                    string input;

                    // Empty lines prompt again without sending anything. A null from ReadLine,
                    // meaning the input has ended, leaves this loop so the check below can stop.
                    do
                    {
                        System.Console.Write("> ");
                        input = System.Console.ReadLine();
                    } while (null != input && input.Length == 0);

                    // Quitting, or the end of the input, skips the per-message cleanup, so the open
                    // connection is left unclosed when keepAlive is true.
                    if (null == input || "quit" == input || "exit" == input)
                        break;

                    var bytesToSend = System.Text.Encoding.UTF8.GetBytes(input);

                    // Empty input is filtered out above, so the count here is at least 1. For
                    // example, "hi" prints "2 bytes" and "a" prints "1 byte".
                    System.Console.WriteLine("Sending {0} byte{1}: [{2}]", bytesToSend.Length, bytesToSend.Length > 1 ? "s" : string.Empty, System.Text.Encoding.UTF8.GetString(bytesToSend));

                    networkStream.Write(bytesToSend, 0, bytesToSend.Length);

                    var stream = new System.IO.MemoryStream();

                    // A 10000-byte reply is read as 4096, 4096 and 1808 bytes, and a final read
                    // returns 0.
                    var size = 4096;
                    var bytesToReceive = new byte[size];

                    // Read blocks until at least one byte arrives or the server closes the stream,
                    // which returns 0. The server closes after its reply, so the loop reads until
                    // then, however many segments the reply takes.
                    int bytesReceived;
                    do
                    {
                        System.Console.WriteLine("READ");
                        bytesReceived = networkStream.Read(bytesToReceive, 0, bytesToReceive.Length);
                        System.Console.WriteLine("Bytes: " + bytesReceived);
                        System.Console.WriteLine("More?: " + networkStream.DataAvailable.ToString());
                        // The final read returns 0, so this Write adds nothing and the memory
                        // stream holds exactly the reply bytes.
                        stream.Write(bytesToReceive, 0, bytesReceived);
                    }
                    while (bytesReceived > 0);

                    // Bytes above 127 become '?' under ASCII decoding, so a non-ASCII reply is not
                    // echoed exactly.
                    var output = System.Text.Encoding.ASCII.GetString(stream.ToArray());

                    System.Console.WriteLine("Received {0} byte{1}: [{2}]", stream.Length, stream.Length > 1 ? "s" : string.Empty, output);

                    // Cleanup
                    if (keepAlive)
                    {
                        System.Console.WriteLine("Disconnecting...");
                        client.Close();
                        // A closed TcpClient cannot connect again, so a new instance is needed for
                        // the Connect at the top of the loop.
                        client = new System.Net.Sockets.TcpClient();
                    }
                }

                // Cleanup
                if (!keepAlive)
                {
                    System.Console.WriteLine("Disconnecting...");
                    client.Close();
                }
            }
            catch (System.Exception ex)
            {
                // This catch covers address parsing, connecting and stream I/O alike, and the
                // inner exception is printed only when one exists.
                System.Console.WriteLine("Exception: " + ex.Message + System.Environment.NewLine + (ex.InnerException != null ? ex.InnerException.ToString() : string.Empty) + System.Environment.NewLine + ex.StackTrace);
            }
        }
    }
}
