/*
 * Hosts the web service over WCF in a separate application domain, calls each operation through
 * the generated client, and plays the command server itself on a loopback listener. For each call,
 * Expect runs the client call on a pool task and accepts the connection the service opens. It then
 * checks the exact command text and answers in two writes before shutting down its send side, so
 * the service must read the reply until the close. The listener must be started before the host
 * opens, and the calls run one at a time because each Expect accepts exactly one connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using mDownloaderWebServiceClient.mDownloaderWebService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// mDownloaderWebService as WCF hosts it, called through the client class EntryPoint uses,
    /// with a listener in the test standing in for mDownloaderService's command server.
    /// </summary>
    public class mDownloaderWebServiceTests
    {
        /// <summary>
        /// The call starts first because it is what makes the service connect. The single read is
        /// taken as the whole command, so each command must arrive in one segment of at most 4096
        /// bytes. A client fault comes back through pending.Result as an AggregateException and
        /// fails the test.
        /// </summary>
        private static void Expect(TcpListener commandServer, Func<object> call, string words, string reply, object result)
        {
            Task<object> pending = Task.Run(call);
            using (TcpClient connection = commandServer.AcceptTcpClient())
            {
                NetworkStream stream = connection.GetStream();
                byte[] buffer = new byte[4096];
                int n = stream.Read(buffer, 0, buffer.Length);
                Assert.Equal(words, Encoding.UTF8.GetString(buffer, 0, n));
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                // The reply in two segments, ended by the close, as the command server ends it.
                stream.Write(bytes, 0, bytes.Length / 2);
                stream.Flush();
                // For a four-byte reply such as "H4sI", the first write is "H4" and the second
                // "sI". For a one-byte reply such as "7", the first write is empty. The pause
                // keeps the halves apart, so a single read on the service side would not see the
                // whole reply.
                System.Threading.Thread.Sleep(50);
                stream.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                connection.Client.Shutdown(SocketShutdown.Send);
                // Blocks until the service sends more or closes its side, so this end is not
                // disposed before the service has read the whole reply.
                stream.Read(buffer, 0, buffer.Length);
            }
            Assert.Equal(result, pending.Result);
        }

        /// <summary>
        /// The web service hosted as mDownloaderService hosts it, in an application domain of its
        /// own: a fault leaves a completed TransactionScope on Mono's dispatch thread, which would
        /// break MySql.Data in later tests on that pool thread.
        /// </summary>
        public sealed class Host : MarshalByRefObject
        {
            /// <summary>
            /// Set by Open; Close needs Open to have run first.
            /// </summary>
            private ServiceHost host;

            public void Open()
            {
                host = new ServiceHost(typeof(mDownloaderWebService.mDownloaderWebService));
                host.Open();
            }

            public void Close()
            {
                host.Close();
            }
        }

        [Fact]
        public void EachOperationSendsItsCommandAndReturnsTheAnswer()
        {
            // ReuseAddress lets the fixed port be bound again right after an earlier listener on
            // it has closed.
            TcpListener commandServer = new TcpListener(IPAddress.Loopback, 1234);
            commandServer.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            commandServer.Start();
            // Passing the current setup information gives the new domain the same base directory
            // and configuration file, which is where ServiceHost reads its endpoints.
            AppDomain domain = AppDomain.CreateDomain("mDownloaderWebService", null, AppDomain.CurrentDomain.SetupInformation);
            Host host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
            host.Open();
            ImDownloaderWebServiceClient client = new ImDownloaderWebServiceClient();
            try
            {
                client.Open();
                // The boolean becomes the last word of a get command: false gives "proxy" and true
                // gives "no-proxy".
                Expect(commandServer, () => client.SendGetRequest("http://x/a", false), "get http://x/a proxy", "7", 7);
                Expect(commandServer, () => client.SendGetRequest("http://x/a", true), "get http://x/a no-proxy", "8", 8);
                // Post spells the proxied case "with-proxy", unlike get's "proxy".
                Expect(commandServer, () => client.SendPostRequest("http://x/p", "a=1", false), "post http://x/p a=1 with-proxy", "9", 9);
                Expect(commandServer, () => client.SendPostRequest("http://x/p", "a=1", true), "post http://x/p a=1 no-proxy", "9", 9);
                DownloadRequest[] requests =
                {
                    new DownloadRequest { Method = "Post", Url = "http://x/p", PostData = "b=2", Intranet = true },
                    new DownloadRequest { Method = "Get", Url = "http://x/g", PostData = "ignored", Intranet = false }
                };
                // Each request adds its method in lower case, its url, its post data for post
                // only, and the proxy word taken from Intranet. The get entry's PostData is
                // dropped, which leaves an empty field and hence the two spaces.
                Expect(commandServer, () => client.SendMultipleRequests(requests), "makemulti post http://x/p b=2 no-proxy get http://x/g  proxy", "10", 10);
                Expect(commandServer, () => client.ProcessExistingMultipleRequest(10), "multi 10", "10", 10);
                Expect(commandServer, () => client.PendingResponses(10), "pending 10", "2", 2);
                Expect(commandServer, () => client.GetResults(10), "result 10", "H4sI", "H4sI");
                // The indices follow the id as separate words.
                Expect(commandServer, () => client.GetResultsFiltered(10, new[] { 0, 1 }), "result 10 0 1", "H4sJ", "H4sJ");
                Expect(commandServer, () => client.ResetRequest(10), "reset 10", "2", 2);
                Expect(commandServer, () => client.DeleteRequest(10), "delete 10", "3", 3);

                client.Close();
                // With the listener stopped, the service's next connect fails, and the client
                // program is expected to report that as a FaultException.
                commandServer.Stop();
                // The client program sees the fault of an unreachable command server.
                using (MonoProcess program = new MonoProcess(MonoProcess.Exe("mDownloaderWebServiceClient", "mDownloaderWebServiceClient")))
                {
                    program.WriteLine("pending 10");
                    Assert.True(program.WaitFor("FaultException"), program.Output);
                }
            }
            finally
            {
                commandServer.Stop();
                host.Close();
                AppDomain.Unload(domain);
            }
        }
    }
}
