using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using mDownloaderService;
using MySql.Data.MySqlClient;
using Xunit;
using DownloadDatabase = mDownloaderService.mDownloaderService.DownloadDatabase;

namespace Tests
{
    /// <summary>
    /// mDownloaderService hosted by mono-service, with documents served on 127.0.0.1.
    /// </summary>
    public sealed class DownloaderServiceFixture : IDisposable
    {
        public const string ConnectionString = "server=127.0.0.1;port=3306;database=mDownloaderService;user=guest;password=;charset=utf8mb4;";
        public readonly HttpServer Server = new HttpServer();
        public readonly MonoService Service;

        public DownloaderServiceFixture()
        {
            // Latin-1 bytes of a document whose declaration also names iso-8859-1, so the e-acute
            // tests decoding.
            Server.Add("/latin.xml", "text/xml; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes("<?xml version='1.0' encoding='iso-8859-1'?><a>caf\u00e9</a>"));
            Server.Add("/form", "text/plain; charset=utf-8", "posted");
            Server.Add("/utf8.html", "text/html; charset=utf-8", "caf\u00e9");
            Service = new MonoService("mDownloaderService", "mDownloaderService");
            // The constructor returns only once the service accepts TCP connections; otherwise it
            // fails and shows the service's event log.
            Assert.True(MonoProcess.Wait(() =>
            {
                try { new TcpClient("127.0.0.1", 1234).Close(); return true; }
                catch (SocketException) { return false; }
            }), Service.EventLog);
        }

        public static string Send(string command)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 1234))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(command);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd finishes only when the service closes the connection, which is how a
                // reply is ended.
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        public static SavedCallResult Result(string base64)
        {
            // Reverses the reply's encoding: Base64 text to gzip bytes to the XML of a
            // SavedCallResult.
            using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
                return (SavedCallResult)new XmlSerializer(typeof(SavedCallResult)).Deserialize(zip);
        }

        public void Dispose()
        {
            Service.Dispose();
            Server.Dispose();
        }
    }

    public class mDownloaderServiceTests : IClassFixture<DownloaderServiceFixture>
    {
        private readonly DownloaderServiceFixture fixture;

        public mDownloaderServiceTests(DownloaderServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static bool Done(string callId)
        {
            // The service answers "0" once no URL of the call is waiting for a download.
            return MonoProcess.Wait(() => DownloaderServiceFixture.Send("PENDING " + callId) == "0");
        }

        [Fact]
        public void GetAndPostAnswerACallIdAndSaveTheDocument()
        {
            // GET and POST answer with the new call id. "no-proxy" turns the proxy off, and a POST
            // without it keeps throughProxy true.
            string get = DownloaderServiceFixture.Send("GET " + fixture.Server.Url("/latin.xml") + " no-proxy");
            string post = DownloaderServiceFixture.Send("POST " + fixture.Server.Url("/form") + " a=1&b=2");
            Assert.True(Done(get) && Done(post), fixture.Service.EventLog);
            // The server records each request as method, path and body.
            Assert.Contains("POST /form a=1&b=2", fixture.Server.Requests);

            SavedDocument document = DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + get)).urls.Single();
            Assert.Equal("<?xml version='1.0' encoding='iso-8859-1'?><a>caf\u00e9</a>", document.response.Content);
            // ContentType holds only the media type; the charset parameter is removed.
            Assert.Equal("text/xml", document.response.ContentType);
            Assert.False(document.request.throughProxy);
            Assert.Contains(document.response.Headers, h => h.StartsWith("Content-Type"));
            SavedDocument posted = DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + post)).urls.Single();
            Assert.Equal("posted", posted.response.Content);
            Assert.Equal(DownloadRequest.HttpMethod.post, posted.request.method);
            Assert.True(posted.request.throughProxy);
            Assert.Equal("a=1&b=2", Encoding.UTF8.GetString(posted.request.data));

            // An emoji in the query string must come back in the stored url unchanged.
            string emoji = DownloaderServiceFixture.Send("GET " + fixture.Server.Url("/latin.xml?q=\U0001F600") + " no-proxy");
            Assert.True(Done(emoji), fixture.Service.EventLog);
            Assert.Equal(fixture.Server.Url("/latin.xml?q=\U0001F600"), DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + emoji)).urls.Single().request.url);
        }

        [Fact]
        public void MultiCommandsRunThroughACallAndOthersAnswerHelpOrMinusOne()
        {
            // Each MAKEMULTI entry is method, url, data and proxy flag, so the get entry carries
            // "x" as its data.
            string call = DownloaderServiceFixture.Send("MAKEMULTI get " + fixture.Server.Url("/latin.xml") + " x no-proxy post " + fixture.Server.Url("/form") + " a=1 no-proxy");
            Assert.True(Done(call), fixture.Service.EventLog);
            Assert.Equal(2, DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + call)).urls.Length);
            // A trailing index selects one URL of the call; index 1 is the post.
            SavedDocument second = DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + call + " 1")).urls.Single();
            Assert.Equal("posted", second.response.Content);

            // RESET answers with the count of reset URLs, and both become pending again.
            Assert.Equal("2", DownloaderServiceFixture.Send("RESET " + call));
            Assert.Equal("2", DownloaderServiceFixture.Send("PENDING " + call));
            // MULTI re-runs an existing call and answers with its id.
            Assert.Equal(call, DownloaderServiceFixture.Send("MULTI " + call));
            Assert.True(Done(call), fixture.Service.EventLog);
            // Deleting the two-URL call answers 3; once it is deleted, MULTI answers -1.
            Assert.Equal("3", DownloaderServiceFixture.Send("DELETE " + call));
            Assert.Equal("-1", DownloaderServiceFixture.Send("MULTI " + call));

            // Incomplete GET or POST lines answer -1, while a bad MAKEMULTI or a bare PENDING
            // answers with the help text.
            Assert.Equal("-1", DownloaderServiceFixture.Send("GET"));
            Assert.Equal("-1", DownloaderServiceFixture.Send("POST " + fixture.Server.Url("/form")));
            Assert.StartsWith("Available commands:", DownloaderServiceFixture.Send("HELP"));
            Assert.StartsWith("Available commands:", DownloaderServiceFixture.Send("MAKEMULTI get url"));
            Assert.StartsWith("Available commands:", DownloaderServiceFixture.Send("PENDING"));
        }

        [Fact]
        public void CommandsInPiecesOrEndedByANewlineAreWholeAndOnlyThisMachineIsServed()
        {
            // A trailing CRLF on the command, and a newline after the id in the next line, must
            // both be ignored.
            string call = DownloaderServiceFixture.Send("GET " + fixture.Server.Url("/form") + " no-proxy\r\n");
            Assert.True(Done(call + "\n"), fixture.Service.EventLog);
            using (TcpClient client = new TcpClient("127.0.0.1", 1234))
            {
                NetworkStream stream = client.GetStream();
                // The command arrives in two writes 30 ms apart and still has to be read as one
                // RESULT.
                stream.Write(Encoding.UTF8.GetBytes("RESULT "), 0, 7);
                System.Threading.Thread.Sleep(30);
                byte[] rest = Encoding.UTF8.GetBytes(call + " 0");
                stream.Write(rest, 0, rest.Length);
                Assert.Equal("posted", DownloaderServiceFixture.Result(new StreamReader(stream, Encoding.UTF8).ReadToEnd()).urls.Single().response.Content);
            }
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.2", 1234));
        }

        [Fact]
        public void AFailedUrlSavesItsError()
        {
            // Nothing is expected to listen on port 1, so the download fails and the failure is
            // saved as the response.
            string call = DownloaderServiceFixture.Send("GET http://127.0.0.1:1/ no-proxy");
            Assert.True(Done(call), fixture.Service.EventLog);
            DownloadResponse response = DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + call)).urls.Single().response;
            Assert.True(response.IsFailed);
        }

        [Fact]
        public void WebServiceClientCommandsPrintTheServicesAnswers()
        {
            using (MonoProcess client = new MonoProcess(MonoProcess.Exe("mDownloaderWebServiceClient", "mDownloaderWebServiceClient")))
            {
                Assert.True(client.WaitFor("Command arguments:"), client.Output);
                client.WriteLine("get " + fixture.Server.Url("/utf8.html") + " intranet");
                Assert.True(client.WaitFor("RequestId: "), client.Output);
                // The id is the rest of the line after "RequestId: ", which is 11 characters long.
                string id = client.Output.Substring(client.Output.IndexOf("RequestId: ") + 11).Split('\n')[0].Trim();
                Assert.True(Done(id), fixture.Service.EventLog);
                client.WriteLine("pending " + id);
                Assert.True(client.WaitFor("Pending: 0"), client.Output);
                client.WriteLine("result " + id + " 0");
                Assert.True(client.WaitFor("<Content>caf\u00e9</Content>"), client.Output);
                client.WriteLine("multiple get " + fixture.Server.Url("/latin.xml") + " 0 intranet post " + fixture.Server.Url("/form") + " a=1 no-proxy");
                // Three pieces after splitting on "RequestId: " mean a second id has been printed,
                // the one for the multiple call.
                Assert.True(client.WaitFor(o => o.Split(new[] { "RequestId: " }, StringSplitOptions.None).Length == 3), client.Output);
                string multiple = client.Output.Split(new[] { "RequestId: " }, StringSplitOptions.None)[2].Split('\n')[0].Trim();
                Assert.True(Done(multiple), fixture.Service.EventLog);
                Assert.All(DownloaderServiceFixture.Result(DownloaderServiceFixture.Send("RESULT " + multiple)).urls, u => Assert.False(u.request.throughProxy));
                client.WriteLine("reset " + id);
                // Resetting the single-URL call affects one row, and deleting it later affects
                // two.
                Assert.True(client.WaitFor("Affected rows: 1"), client.Output);
                client.WriteLine("process " + id);
                Assert.True(client.WaitFor("RequestId: " + id + "\n"), client.Output);
                Assert.True(Done(id), fixture.Service.EventLog);
                client.WriteLine("delete " + id);
                Assert.True(client.WaitFor("Affected rows: 2"), client.Output);
                client.WriteLine("pending");
                // Without an id, pending prints -1.
                Assert.True(client.WaitFor("Pending: -1"), client.Output);
                client.WriteLine("quit");
                Assert.True(client.WaitForExit(), client.Output);
            }
        }

        [Fact]
        public void StatusIsShownByMDownloaderStatus()
        {
            using (MonoProcess status = new MonoProcess(MonoProcess.Exe("mDownloaderStatus", "mDownloaderStatus")))
            {
                // At least two Up-time blocks show that the display refreshed more than once.
                Assert.True(status.WaitFor(o => o.Split(new[] { "Service's Up-time:" }, StringSplitOptions.None).Length >= 3), status.Output);
                Assert.Contains("Downloader Threads:", status.Output);
                // Exactly one "Client connected..." shows that the refreshes used one connection.
                Assert.Single(status.Output.Split(new[] { "Client connected..." }, StringSplitOptions.None).Skip(1));
            }
        }

        [Fact]
        public void DownloadDatabaseStoresFetchesCountsResetsAndDeletesACall()
        {
            using (DownloadDatabase db = new DownloadDatabase(DownloaderServiceFixture.ConnectionString, Encoding.UTF8))
            {
                // Storing the requests returns them with the new call id; the second one carries
                // data, so it is a post, and its false argument shows up as throughProxy false.
                ClientRequest[] stored = db.DownloadRequestToClientRequest(new[]
                {
                    new DownloadRequest("http://127.0.0.1/a", true),
                    new DownloadRequest("http://127.0.0.1/b", false, Encoding.UTF8.GetBytes("x=1"))
                });
                long call = stored[0].callId;
                ClientRequest[] fetched = db.FetchRequests(call);
                Assert.Equal(new[] { "http://127.0.0.1/a", "http://127.0.0.1/b" }, fetched.Select(r => r.request.url));
                // URL ids are numbered from 0 in the order they were given.
                Assert.Equal(new[] { 0L, 1L }, fetched.Select(r => r.urlId));
                Assert.Equal(DownloadRequest.HttpMethod.post, fetched[1].request.method);
                Assert.False(fetched[1].request.throughProxy);
                Assert.Equal("x=1", Encoding.UTF8.GetString(fetched[1].request.data));
                Assert.Equal(2, db.FetchPendingDownloads(call));

                using (MySqlConnection connection = new MySqlConnection(DownloaderServiceFixture.ConnectionString))
                {
                    connection.Open();
                    // Writing a response straight into the table stands for a finished download of
                    // URL 1.
                    MySqlCommand command = new MySqlCommand("UPDATE ajax_call_urls SET http_code = 200, call_content = 'done', call_content_type = 'text/plain; charset=utf-8' WHERE call_id = @id AND url_id = 1", connection);
                    command.Parameters.AddWithValue("@id", call);
                    command.ExecuteNonQuery();
                }
                Assert.Equal(1, db.FetchPendingDownloads(call));
                // An index array limits the results to those URLs; the charset comes from the
                // stored content type.
                SavedDocument only = db.FetchResults(call, new[] { 1 }).urls.Single();
                Assert.Equal("done", only.response.Content);
                Assert.Equal(Encoding.UTF8.WebName, only.response.CharacterSet.WebName);
                Assert.Equal(2, db.FetchResults(call).urls.Length);

                // The counts returned here are 2 reset URLs and 3 deleted rows for a two-URL call,
                // after which nothing can be fetched.
                Assert.Equal(2, db.ResetResponses(call));
                Assert.Equal(2, db.FetchPendingDownloads(call));
                Assert.Equal(3, db.DeleteRequest(call));
                Assert.Empty(db.FetchRequests(call));
            }
        }
    }
}
