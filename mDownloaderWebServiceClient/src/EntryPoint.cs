/*
 * Runs an interactive console client for a download service. Run opens one proxy, reads commands
 * line by line, and sends each to a helper that checks its arguments and makes one service call.
 * The get, post, process and multiple helpers return a request id, which Run prints unless it is
 * -1. The pending, reset, delete and result helpers give text for Run to print. help prints usage
 * and returns -1, so a bad get, post, process or multiple prints nothing more, while a bad
 * pending, reset or delete prints the usage and then a -1 count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using mDownloaderWebServiceClient.mDownloaderWebService;

namespace mDownloaderWebServiceClient
{
    class EntryPoint
    {
        /// <summary>
        /// Any exception from Run reaches this handler, including one rethrown after the channel
        /// was aborted; it is printed and the program then ends.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                EntryPoint entryPoint = new EntryPoint();
                entryPoint.Run();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                Console.WriteLine(exception.StackTrace);
            }
        }

        /// <summary>
        /// Built in the constructor, opened once in Run, and shared by every helper, so helpers
        /// only work while Run's loop is active.
        /// </summary>
        private ImDownloaderWebServiceClient client;

        public EntryPoint()
        {
            // Constructing the proxy does not open a channel; the channel is opened by client.Open
            // in Run.
            client = new ImDownloaderWebServiceClient();
        }

        public void Run()
        {
            signature();
            help();

            try
            {
                client.Open();

                bool done = false;
                while (!done)
                {
                    // ReadLine returns null at end of input, which quits as "quit" does.
                    string input = Console.ReadLine();
                    // Splitting on single spaces means two spaces in a row give an empty token,
                    // and a blank line gives inputs[0] as "", which the empty case ignores.
                    string[] inputs = (input ?? "quit").Split(' ');
                    string command = string.Empty;
                    // -1 and string.Empty mean "nothing to print" and are tested after the switch.
                    int requestId = -1;

                    switch (inputs[0].ToLower())
                    {
                        case "quit":
                            done = true;
                            break;
                        case "get":
                            // The Where drops index 0, the command word, so "get URL intranet"
                            // hands get the array [URL, "intranet"].
                            requestId = get(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "post":
                            requestId = post(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "process":
                            requestId = processMultiple(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "multiple":
                            requestId = createMultiple(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "pending":
                            command = "Pending: " + pending(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "result":
                            command = results(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "reset":
                            command = "Affected rows: " + reset(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "delete":
                            command = "Affected rows: " + delete(inputs.Where((str, index) => 0 != index).ToArray());
                            break;
                        case "":
                            break;
                        default:
                            help();
                            break;
                    }

                    if (-1 != requestId || string.Empty != command)
                    {
                        if (-1 != requestId)
                        {
                            Console.WriteLine("RequestId: " + requestId.ToString());
                        }
                        if (string.Empty != command)
                        {
                            Console.WriteLine(command);
                        }
                    }
                }

                // Close runs only after "quit" or the end of input; every other exit goes through
                // Abort.
                client.Close();
            }
            catch (Exception)
            {
                // Any failure, such as a fault from the service, aborts the channel instead of
                // closing it and rethrows to Main.
                client.Abort();
                throw;
            }
        }


        private string results(string[] arguments)
        {
            // At least the request id is required, and every id must be a number; an empty string
            // tells Run to print nothing more.
            int requestId;
            if (arguments.Length < 1 || !int.TryParse(arguments[0], out requestId))
            {
                help();
                return string.Empty;
            }

            List<int> urlIds = new List<int>();
            // Index 0 is the request id parsed above, so "result 5 3 7" gives requestId 5 and
            // urlIds [3, 7], and "result 5" sends an empty array.
            foreach (string argument in arguments.Where((str, index) => 0 != index))
            {
                int urlId;
                if (!int.TryParse(argument, out urlId))
                {
                    help();
                    return string.Empty;
                }
                urlIds.Add(urlId);
            }

            // The reply is treated as base64 text of gzip-compressed UTF-8, which is decoded,
            // decompressed and read into one string. A reply that is not base64 makes Convert
            // throw, and that exception goes to Run's catch, which aborts the channel.
            string data = client.GetResultsFiltered(requestId, urlIds.ToArray());
            string result;

            {
                byte[] bytes = Convert.FromBase64String(data);
                MemoryStream ms = new MemoryStream(bytes);
                using (GZipStream decompressedStream = new GZipStream(ms, CompressionMode.Decompress))
                {
                    result = new StreamReader(decompressedStream, System.Text.Encoding.UTF8).ReadToEnd();
                }
                ms.Close();
            }

            return result;
        }

        private int pending(string[] arguments)
        {
            int requestId;
            if (arguments.Length < 1 || !int.TryParse(arguments[0], out requestId))
            {
                // help's -1 becomes the number Run prints after "Pending: ".
                return help();
            }

            // Extra arguments after the id are ignored here, and in reset and delete as well.
            return client.PendingResponses(requestId);
        }

        private int delete(string[] arguments)
        {
            int requestId;
            if (arguments.Length < 1 || !int.TryParse(arguments[0], out requestId))
            {
                return help();
            }

            // Run prints whatever int the service returns as "Affected rows".
            return client.DeleteRequest(requestId);
        }

        private int reset(string[] arguments)
        {
            int requestId;
            if (arguments.Length < 1 || !int.TryParse(arguments[0], out requestId))
            {
                return help();
            }

            return client.ResetRequest(requestId);
        }

        private int get(string[] arguments)
        {
            // Takes the URL alone or the URL plus an option. Any option other than "intranet", in
            // any case, gives false, so "internet" and a misspelling act the same.
            if (1 != arguments.Length && 2 != arguments.Length)
            {
                return help();
            }

            return client.SendGetRequest(arguments[0], 2 == arguments.Length && "intranet" == arguments[1].ToLower());
        }

        private int post(string[] arguments)
        {
            if (2 != arguments.Length && 3 != arguments.Length)
            {
                return help();
            }

            // DATA is one space-free token because the input line is split on spaces.
            return client.SendPostRequest(arguments[0], arguments[1], 3 == arguments.Length && "intranet" == arguments[2].ToLower());
        }

        private int processMultiple(string[] arguments)
        {
            int requestId;
            // Unlike pending, reset and delete, exactly one argument is required here.
            if (1 != arguments.Length || !int.TryParse(arguments[0], out requestId))
            {
                return help();
            }

            return client.ProcessExistingMultipleRequest(requestId);
        }

        private int createMultiple(string[] arguments)
        {
            int rest;
            // Each request uses exactly four tokens (METHOD URL DATA OPT), so rest must be 0. For
            // example, 8 tokens give 2 requests and leave rest 0, while 6 tokens leave rest 2 and
            // fall to help.
            Math.DivRem(arguments.Length, 4, out rest);

            if (0 == arguments.Length || 0 != rest)
            {
                return help();
            }

            List<DownloadRequest> requests = new List<DownloadRequest>();
            for (int i = 0; i < arguments.Length; i+=4)
            {
                DownloadRequest request = new DownloadRequest();
                // Any method word other than "post", in any case, becomes Get. For Get, the DATA
                // token is read but replaced with an empty string, so the placeholder that help
                // asks for is never sent.
                request.Method = ("post" == arguments[i].ToLower() ? "Post" : "Get");
                request.Url = arguments[i + 1];
                request.PostData = ("post" == arguments[i].ToLower() ? arguments[i + 2] : string.Empty);
                // "intranet", as the help names it, or "no-proxy" sets Intranet; any other fourth
                // token leaves it false.
                request.Intranet = "intranet" == arguments[i + 3].ToLower() || "no-proxy" == arguments[i + 3].ToLower();
                requests.Add(request);
            }

            // The whole batch goes in one call, and the single returned id is what Run prints.
            return client.SendMultipleRequests(requests.ToArray());
        }

        private void signature()
        {
            Console.WriteLine("mDownloaderWebServiceClient 0.1");
            Console.WriteLine("Author: Sam Placeholder");
            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Returns -1 so that callers can write "return help();" and hand Run the value it treats
        /// as "no request id".
        /// </summary>
        private int help()
        {
            Console.WriteLine("Commands:");
            Console.WriteLine("help                                    : Print this help message");
            Console.WriteLine("quit                                    : Close the application");
            Console.WriteLine("get URL [OPT]                           : Enqueue an HTTP GET request");
            Console.WriteLine("post URL DATA [OPT]                     : Enqueue an HTTP POST request");
            Console.WriteLine("process REQUEST_ID                      : Request processing of existing multiple request");
            Console.WriteLine("multiple REQUEST[ REQUEST[ ...]         : Enqueue multiple HTTP requests");
            Console.WriteLine("pending REQUEST_ID                      : Fetch the number of pending downloads");
            Console.WriteLine("result REQUEST_ID [URLID [URLID [...]]  : Feth downloaded documents");
            Console.WriteLine("reset REQUEST_ID                        : Clear results from a given request");
            Console.WriteLine("delete REQUEST_ID                       : Delete a request and its results");
            Console.WriteLine(string.Empty);
            Console.WriteLine("Command arguments:");
            Console.WriteLine("URL        ::= (String) Document's URL");
            Console.WriteLine("OPT        ::= (String) Location of the URL: 'intranet' or 'internet'(default)");
            Console.WriteLine("DATA       ::= (String) HTT POST's data");
            Console.WriteLine("REQUEST_ID ::= (Int)    ID of the request");
            Console.WriteLine("METHOD     ::= (String) Http method: 'get' or 'post'");
            Console.WriteLine("REQUEST    ::= METHOD URL DATA OPT   Note: for GET requests, DATA should be set to 0");
            Console.WriteLine(string.Empty);

            return -1;
        }
    }
}
