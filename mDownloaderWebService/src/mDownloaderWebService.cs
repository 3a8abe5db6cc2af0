/*
 * Implements the service contract by turning each call into a space-separated text command. The
 * command is sent over TCP to a command server on the local machine, and the service returns its
 * reply. Single and batch submissions go through SendRequests, which picks the get, post or
 * makemulti command; every other operation builds its command directly. SendPacket opens a new
 * connection per call, writes the command, reads until the server closes, and wraps any failure in
 * a SoapException. Operations that return int parse the reply text as that number.
 */
namespace mDownloaderWebService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Web.Services.Protocols;
    using System.Net.Sockets;
    using System.Net;
    using System.IO;

    public class mDownloaderWebService : ImDownloaderWebService
    {
        #region ImDownloaderWebService Members

        public int SendGetRequest(string url, bool intranet)
        {
            DownloadRequest request = new DownloadRequest();

            request.Intranet = intranet;
            request.Url = url;
            request.Method = HttpMethod.Get;
            request.PostData = string.Empty;

            // A one-element array takes the single-request branch of SendRequests, so the server
            // gets a get command rather than makemulti.
            return int.Parse(SendRequests(new DownloadRequest[] {request}));
        }

        public int SendPostRequest(string url, string postData, bool intranet)
        {
            DownloadRequest request = new DownloadRequest();

            request.Intranet = intranet;
            request.Url = url;
            request.Method = HttpMethod.Post;
            request.PostData = postData;

            return int.Parse(SendRequests(new DownloadRequest[] { request }));
        }

        public int ProcessExistingMultipleRequest(int requestId)
        {
            // Sends multi with the id, so id 7 becomes the text "multi 7".
            return int.Parse(SendPacket(new string[]{ "multi", requestId.ToString() }));
        }

        public int SendMultipleRequests(DownloadRequest[] requests)
        {
            // The reply is parsed outside SendPacket's try block, so a non-numeric reply surfaces
            // as a FormatException, not a SoapException.
            return int.Parse(SendRequests(requests));
        }

        public int PendingResponses(int requestId)
        {
            return int.Parse(SendPacket(new string[]{ "pending", requestId.ToString() }));
        }

        public int ResetRequest(int requestId)
        {
            return int.Parse(SendPacket(new string[] { "reset", requestId.ToString() }));
        }

        public int DeleteRequest(int requestId)
        {
            return int.Parse(SendPacket(new string[] { "delete", requestId.ToString() }));
        }

        public string GetResults(int requestId)
        {
            return SendPacket(new string[] { "result", requestId.ToString() });
        }

        public string GetResultsFiltered(int requestId, int[] urlIds)
        {
            List<string> words = new List<string>();

            words.Add("result");
            words.Add(requestId.ToString());

            // Each id becomes its own word, so id 7 with urlIds {2, 5} sends "result 7 2 5". An
            // empty array sends the same text as GetResults.
            foreach (int urlId in urlIds)
                words.Add(urlId.ToString());

            return SendPacket(words.ToArray());
        }

        #endregion

        private string SendRequests(DownloadRequest[] requests)
        {
            // Exactly one request is sent as a standalone get or post command; any other count,
            // including zero, goes to makemulti.
            if (1 == requests.Length)
            {
                if (requests[0].Method == HttpMethod.Post)
                    return SendPacket(new string[] { "post", requests[0].Url, requests[0].PostData, (requests[0].Intranet) ? "no-proxy" : "with-proxy" });
                else
                    return SendPacket(new string[] { "get", requests[0].Url, (requests[0].Intranet) ? "no-proxy" : "proxy" });
            }
            else
            {
                List<string> words = new List<string>();

                words.Add("makemulti");

                // Every request adds four words: method, URL, body and proxy flag. GET adds an
                // empty body word, which keeps each request at four words.
                foreach (DownloadRequest request in requests)
                {
                    words.Add( (request.Method == HttpMethod.Post) ? "post" : "get" );
                    words.Add(request.Url);
                    words.Add((request.Method == HttpMethod.Post) ? request.PostData : string.Empty);
                    words.Add((request.Intranet) ? "no-proxy" : "proxy");
                }

                return SendPacket(words.ToArray());
            }
        }

        private string SendPacket(string[] words)
        {
            TcpClient client = new TcpClient();
            string result = "0";

            try 
            {
                client.Connect(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 1234));

                using (NetworkStream stream = client.GetStream())
                {
                    string request = string.Empty;

                    // Joins the words with single spaces; the length check skips the separator
                    // before the first word.
                    foreach (string word in words)
                    {
                        if (request.Length != 0)
                            request += " ";
                        request += word;
                    }

                    byte[] requestBytes = Encoding.UTF8.GetBytes(request);
                    stream.Write(requestBytes, 0, requestBytes.Length);

                    // Collects all reply bytes before decoding, so a UTF-8 character split across
                    // two reads is decoded whole.
                    MemoryStream reply = new MemoryStream();
                    int bufferSize = 4096;
                    byte[] bytes = new byte[bufferSize];
                    int bytesRead;
                    // The command server closes the connection after its reply, which may come in
                    // several segments: everything up to the close is the reply.
                    do
                    {
                        bytesRead = stream.Read(bytes, 0, bytes.Length);
                        reply.Write(bytes, 0, bytesRead);
                    }
                    while (bytesRead > 0);
                    result = Encoding.UTF8.GetString(reply.ToArray());
                }
            }
            catch (Exception exception)
            {
                // Any connection, write or read failure reaches the client as a SOAP client fault
                // with the original exception attached.
                throw new SoapException("An error has occured",
                    SoapException.ClientFaultCode, exception);
            }
            finally
            {
                // Closes the client whether the call succeeds or fails, so no call leaves its
                // connection open.
                client.Close();
            }

            return result;
        }
    }
}
