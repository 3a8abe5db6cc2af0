/*
 * Runs a Windows service that takes text commands over a loopback TCP port, records download
 * requests in a MySQL database, and fetches and stores them through two pools of worker threads.
 * OnStart loads the settings, starts the download threads, the save threads, the listener thread
 * and, when enabled, a status thread, then opens a WCF host. The listener accepts each pending
 * connection and queues threadClient on the thread pool. threadClient reads one command, writes
 * rows through its own DownloadDatabase, pushes ClientRequest items onto the download queue and
 * sends one reply before closing the socket. The shared stopService event ends the listener,
 * download and save loops, and the listener's shutdown path then waits until the client, download
 * and save counters reach zero.
 */
using System;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Data;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Diagnostics;
using System.IO.Compression;

namespace mDownloaderService
{
    public partial class mDownloaderService : ServiceBase
    {
        #region Default Values

        /// <summary>
        /// TCP port used when the 'port' app setting is absent.
        /// </summary>
        public const int defaultPort = 3000;
        /// <summary>
        /// Added to the runtime's current maximum of worker threads in OnStart, with the total
        /// capped at 256.
        /// </summary>
        public const int defaultThreadPoolSize = 10;
        /// <summary>
        /// Number of download threads started in OnStart; the same number sizes busyDownloaders and
        /// sets the HTTP connection limit to twice this value.
        /// </summary>
        public const int defaultRequestHandlersCount = 4;
        /// <summary>
        /// Number of save threads started in OnStart, each holding its own database connection for
        /// its whole life.
        /// </summary>
        public const int defaultResponseWriterCount = 2;
        /// <summary>
        /// Passed unchanged as the Timeout of every download's request settings.
        /// </summary>
        public const int defaultHttpRequestTimeout = 100000;
        /// <summary>
        /// Size of the buffer GetClientCommand fills on each read while collecting a command.
        /// </summary>
        public const int defaultBytesToReadAtOnce = 4096;
        /// <summary>
        /// Passed as MaximumAutomaticRedirections; redirects are always allowed.
        /// </summary>
        public const int defaultHttpMaxRedirects = 3;
        /// <summary>
        /// The status thread is started only when reportStatus is set to true.
        /// </summary>
        public const bool defaultReportStatus = false;
        public const string defaultStatusPipeName = "mDownloaderService";
        public const string defaultStatusPipeServer = ".";
        /// <summary>
        /// Fallback connection string for every DownloadDatabase; each client thread and each save
        /// thread opens its own connection with it.
        /// </summary>
        public const string defaultDbConnectionString = "server=localhost;port=3306;database=mDownloaderService;user=guest;password=;charset=utf8;";
        /// <summary>
        /// Name given to Encoding.GetEncoding to build the text encoding of every DownloadDatabase.
        /// </summary>
        public const string defaultDbTextEncoding = "utf-8";

        #endregion

        #region Public properties

        /// <summary>
        /// Number of clients actually processed by the service.
        /// </summary>
        public int activeClients
        {
            // Read under the same lock that threadClient takes to change _activeClients, so the
            // shutdown wait in threadMain sees each increment and decrement whole.
            get
            {
                lock (lockActiveClients)
                {
                    return _activeClients;
                }
            }
            set
            {
                lock (lockActiveClients)
                {
                    _activeClients = value;
                }
            }
        }

        /// <summary>
        /// Number of requests that the service has accepted since the moment of startup.
        /// </summary>
        public int receivedRequests
        {
            get
            {
                // The listener's receivedRequests++ runs this getter and then the setter as two
                // separately locked steps; it stays exact because only the listener thread writes
                // it.
                lock (lockReceivedRequests)
                {
                    return _receivedRequests;
                }
            }
            set
            {
                lock (lockReceivedRequests)
                {
                    _receivedRequests = value;
                }
            }
        }

        #endregion

        #region Private Fields

        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog;

        /// <summary>
        /// Backing counters for the two properties above; they are changed only under
        /// lockActiveClients and lockReceivedRequests respectively.
        /// </summary>
        private volatile int _activeClients = 0;
        private volatile int _receivedRequests = 0;
        private object lockActiveClients = new object();
        private object lockReceivedRequests = new object();

        private Thread thMainThread;
        /// <summary>
        /// Created unset in each OnStart; once set it stays set, and the listener, download and
        /// save loops each wait on it for threadYieldTime milliseconds per pass, so setting it ends
        /// all three. Being static, it is shared by every instance of the class.
        /// </summary>
        private static ManualResetEvent stopService;
        /// <summary>
        /// Created and started inside threadMain and stopped in its finally block; it is null if
        /// creation failed.
        /// </summary>
        private TcpListener tcpListener;

        /// <summary>
        /// Hosts the mDownloaderWebService type; OnStart opens a new one and OnStop closes it and
        /// clears the field.
        /// </summary>
        private ServiceHost webServiceHost;

        #endregion

        #region Service configuration
        /// <summary>
        /// Filled by LoadConfiguration at the very start of OnStart; every thread reads these
        /// afterwards without locking.
        /// </summary>
        public int cfgPort;
        /// <summary>
        /// True only when the proxyHost setting exists and is not empty.
        /// </summary>
        public bool cfgUseProxy;
        public int cfgThreadPoolSize;
        public int cfgRequestHandlerCount;
        public int cfgResponseWriterCount;
        public int cfgHttpRequestTimeout;
        public int cfgBytesToReadAtOnce;
        public int cfgHttpMaxRedirects;
        public bool cfgReportStatus;
        public string cfgStatusPipeName;
        public string cfgStatusPipeServer;
        public string cfgDbConnectionString;
        public string cfgDbTextEncoding;
        #endregion

        /// <summary>
        /// Only binds the event log and declares the control capabilities; configuration, threads
        /// and the web host are created in OnStart.
        /// </summary>
        public mDownloaderService()
        {
            this.InitializeComponent();

            // Define this so the Service Control Manager know we can be stopped
            // and controlled
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanPauseAndContinue = false;
        }

        /// <summary>
        /// Releases the components of the service.
        /// </summary>
        /// <param name="disposing">True, if managed resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Binds eventLog to the Application log under this service's source name; every thread
        /// writes its exceptions there.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.eventLog.Log = "Application";
            this.eventLog.Source = "mDownloaderService";
            this.ServiceName = "mDownloaderService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }

        /// <summary>
        /// Method executed when the service starts.
        /// </summary>
        /// <param name="args">Command line parameters.</param>
        protected override void OnStart(string[] args)
        {
            // Must come first: the thread counts, buffer size, timeouts and database settings used
            // below and by all threads are read from the cfg fields it fills.
            this.LoadConfiguration();

            // A fresh unset event per start, so threads created below loop until OnStop or a fatal
            // error sets it.
            stopService = new ManualResetEvent(false);
            startTime = DateTime.Now;
            // One busy flag per worker thread, indexed by the thread's instance number modulo the
            // array length.
            busyDownloaders = new bool[cfgRequestHandlerCount];
            busySavers = new bool[cfgResponseWriterCount];

            //ThreadPoolSize
            int workerThreads, completionPortThreads;
            ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);
            // Raises the worker-thread limit by cfgThreadPoolSize, e.g. a current maximum of 100
            // with the default 10 becomes 110, while 250 plus 10 is cut to 256; threadClient items
            // run on these pool threads.
            ThreadPool.SetMaxThreads(Math.Min(256, workerThreads + cfgThreadPoolSize), completionPortThreads);
            
            // Start several download threads
            downloaderThreads = new Thread[cfgRequestHandlerCount];
            for (int i = 0; i < cfgRequestHandlerCount; i++)
            {
                // Each thparamDownload takes the next value of a static counter, so a second start
                // in the same process numbers its threads 4 to 7 with the defaults; the modulo in
                // threadDownload maps those back to flags 0 to 3.
                thparamDownload thparam = new thparamDownload();
                ParameterizedThreadStart threadStart = new ParameterizedThreadStart(threadDownload);
                downloaderThreads[i] = new Thread(threadStart);
                downloaderThreads[i].Start(thparam);
            }
            // Ensure that there are enough allowed concurrent web connections. Default is 2 for standard (IIS style) configs. Could set as high as threadPoolSize
            ServicePointManager.DefaultConnectionLimit = cfgRequestHandlerCount * 2;

            // Start several saver threads
            saverThreads = new Thread[cfgResponseWriterCount];
            for (int i = 0; i < cfgResponseWriterCount; i++)
            {
                // Save thread parameters are numbered the same way from their own static counter.
                thparamSave thparam = new thparamSave();
                ParameterizedThreadStart threadStart = new ParameterizedThreadStart(threadSave);
                saverThreads[i] = new Thread(threadStart);
                saverThreads[i].Start(thparam);
            }

            // Main server thread takes care of all features
            ThreadStart thMainThreadStart = new ThreadStart(threadMain);
            // Started after both worker pools, because its loop sets stopService and logs an error
            // whenever activeDownloads or activeSaves reads zero.
            thMainThread = new Thread(thMainThreadStart);
            thMainThread.Start();

            // Otherwise thStatusThread is not assigned here, and OnStop checks it for null before
            // joining.
            if (cfgReportStatus)
            {
                thStatusThread = new Thread(threadStatus);
                thStatusThread.Start();
            }

            // Closes any host still held from an earlier start before opening a fresh one.
            if (webServiceHost != null)
            {
                webServiceHost.Close();
            }
            webServiceHost = new ServiceHost(typeof(mDownloaderWebService.mDownloaderWebService));
            webServiceHost.Open();
        }

        /// <summary>
        /// Method executed when the service stops.
        /// </summary>
        protected override void OnStop()
        {
            // Closed and cleared first, so the next OnStart builds a new host.
            if (webServiceHost != null)
            {
                webServiceHost.Close();
                webServiceHost = null;
            }

            // Setting the event ends every worker loop; the listener's finally block then waits
            // for the client, download and save counters to drain.
            stopService.Set();
            if (thMainThread.IsAlive)
            {
                // The join is bounded, so OnStop returns after 5 seconds even if the listener is
                // still waiting for workers.
                thMainThread.Join(5000); // Wait up to 5 seconds for threads to terminate
            }
            if (thStatusThread != null && thStatusThread.IsAlive)
            {
                thStatusThread.Join(1000);
            }
        }
 
        #region Main (listener) thread members

        /// <summary>
        /// Accepts client connections until stopService is set, hands each one to threadClient on
        /// the thread pool, then waits for all workers to finish; after an exception it also stops
        /// the service and ends the process.
        /// </summary>
        private void threadMain()
        {
            bool fatalError = false;
            try
            {
                // Commands come from this machine only (mDownloaderClient, mDownloaderWebService).
                tcpListener = new TcpListener(IPAddress.Loopback, cfgPort);
                tcpListener.Start();

                // Polls every threadYieldTime milliseconds instead of blocking in AcceptTcpClient,
                // so a set stopService is noticed within one interval.
                while (!stopService.WaitOne(threadYieldTime))
                {
                    // An exception that escapes a worker loop ends that thread and lowers its
                    // counter; once every download thread or every save thread is gone, no queued
                    // work could complete, so the service is stopped.
                    if ((activeDownloads == 0) || (activeSaves == 0))
                    {
                        eventLog.WriteEntry("No threads available to process the client requests", EventLogEntryType.Error);
                        stopService.Set();
                    }
                    else if (tcpListener.Pending())
                    {
                        // Pending() was true, so AcceptTcpClient returns at once; threadClient's
                        // finally block closes the client.
                        thparamClient thparam = new thparamClient(tcpListener.AcceptTcpClient());
                        receivedRequests++;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(threadClient), thparam);
                    }
                }
            }
            catch (Exception ex)
            {
                // Names the listener's local endpoint when the listener exists, otherwise just the
                // configured port.
                eventLog.WriteEntry("MainThread: An exception has occured (" + ((null != tcpListener) ? tcpListener.LocalEndpoint.ToString() : cfgPort.ToString()) + "): " + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
                fatalError = true;
            }
            finally
            {
                if (null != tcpListener)
                {
                    // Stops accepting before the waits below, so no new client thread starts while
                    // counters drain.
                    tcpListener.Stop();
                }
                // Set again because the loop may have ended by exception rather than by the event,
                // and the worker threads must stop too.
                stopService.Set();
                // Spins with Sleep(0) until every client, download and save thread has decremented
                // its counter; there is no timeout on these waits.
                while (activeClients > 0)
                {
                    Thread.Sleep(0);
                }
                while (activeDownloads > 0)
                {
                    Thread.Sleep(0);
                }
                while (activeSaves > 0)
                {
                    Thread.Sleep(0);
                }
            }
            // Only after an exception in the listener: the service is stopped and the process
            // exits with code 1.
            if (fatalError)
            {
                this.Stop();
                Environment.Exit(1);
            }
        }

        #endregion


        #region Info/Help (client) thread methods

        /// <summary>
        /// Receives and treats initial requests from remote clients.
        /// </summary>
        /// <param name="threadParam">thparamClient structure.</param>
        private void threadClient(Object threadParam)
        {
            // Counted in one locked step; the decrement in finally runs on every path, so
            // threadMain's shutdown wait sees each client end.
            lock (lockActiveClients)
            {
                _activeClients++;
            }

            string thLogHeader = "ClientThread";
            thparamClient thparam = null;

            try
            {
                // Each client opens its own database connection, released when the command has
                // been answered.
                using (DownloadDatabase db = new DownloadDatabase(cfgDbConnectionString, Encoding.GetEncoding(cfgDbTextEncoding)))
                {
                    thparam = (thparamClient)threadParam;
                    // Until the endpoint is known, exceptions are logged under the bare
                    // 'ClientThread' header.
                    thLogHeader = String.Format("{0} {1} ClientThread({2}): ", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), thparam.client.Client.RemoteEndPoint.ToString());
                    NetworkStream clientStream = thparam.client.GetStream();

                    // Receive and treat client commands
                    string[] clientInput = GetClientCommand(clientStream, thparam.client.Client);
                    // Help is the default reply: it is sent for empty input, HELP, unknown words,
                    // and for MULTI, MAKEMULTI, PENDING, RESET, DELETE or RESULT with a wrong
                    // number of words.
                    string serverOutput = GetClientHelp();

                    if ((clientInput != null) && (clientInput.Length >= 1))
                    {
                        // Only the command word is matched case-insensitively; 'no-proxy' and the
                        // MAKEMULTI method words are compared as given.
                        switch (clientInput[0].ToLower())
                        {
                            case "get":
                                // GET url [no-proxy]; any third word other than exactly 'no-proxy'
                                // still means through the proxy, and a wrong word count replies
                                // -1.
                                if ((clientInput.Length == 2) || (clientInput.Length == 3))
                                {
                                    string url = clientInput[1];
                                    bool throughProxy = ((clientInput.Length == 3) && ("no-proxy" == clientInput[2])) ? false : true;
                                    // Inserts a header row and one url row, then queues the
                                    // request; the reply carries the new call id and is sent
                                    // before the download starts.
                                    ClientRequest request = db.DownloadRequestToClientRequest(new DownloadRequest(url, throughProxy));
                                    serverOutput = request.callId.ToString();
                                    enqueueClientRequest(request);
                                }
                                else
                                {
                                    serverOutput = "-1";
                                }
                                break;

                            case "post":
                                if ((clientInput.Length == 3) || (clientInput.Length == 4))
                                {
                                    string url = clientInput[1];
                                    byte[] data = Encoding.UTF8.GetBytes(clientInput[2]);
                                    bool throughProxy = ((clientInput.Length == 4) && ("no-proxy" == clientInput[3])) ? false : true;
                                    ClientRequest request = db.DownloadRequestToClientRequest(new DownloadRequest(url, throughProxy, data));
                                    serverOutput = request.callId.ToString();
                                    enqueueClientRequest(request);
                                }
                                else
                                {
                                    serverOutput = "-1";
                                }
                                break;

                            case "multi":
                                // Re-queues every url row already stored under an existing call
                                // id; the reply is that id, or -1 when no rows match.
                                if (clientInput.Length == 2) // MULTI <MultiID>
                                {
                                    // A non-numeric id throws; the catch below logs it and the
                                    // connection closes with no reply.
                                    long callId = Int64.Parse(clientInput[1]);
                                    ClientRequest[] requests = db.FetchRequests(callId);
                                    if ((requests != null) && (requests.Length > 0))
                                    {
                                        serverOutput = requests[0].callId.ToString();
                                        foreach (ClientRequest request in requests)
                                        {
                                            enqueueClientRequest(request);
                                        }
                                    }
                                    else
                                    {
                                        serverOutput = "-1";
                                    }
                                }
                                break;

                            case "makemulti":
                                // Keeps every word except the first, by index.
                                string[] arguments = clientInput.Where((str, index) => index != 0).ToArray<string>(); // Remove "MAKEMULTI"
                                int rem;
                                // Arguments come in groups of four, e.g. 8 words give two
                                // requests, while 7 leave remainder 3 and the help reply.
                                Math.DivRem(arguments.Length, 4, out rem);

                                if (arguments.Length > 0 && rem == 0)
                                {
                                    List<DownloadRequest> request_list = new List<DownloadRequest>();

                                    // Each group is method, url, post data and proxy flag; the
                                    // data word is stored only for POST, but a GET group must
                                    // still give a placeholder word there.
                                    for (int i = 0; i < arguments.Length; i += 4) // Get/Post, Url, Post-data, proxy/no-proxy
                                    {
                                        string method = arguments[i].ToLower();
                                        string url = arguments[i + 1];
                                        string post = arguments[i + 2];
                                        // Any flag other than exactly 'no-proxy' means through the
                                        // proxy.
                                        bool throughProxy = (arguments[i + 3] == "no-proxy") ? false : true;

                                        if ("post" == method)
                                        {
                                            request_list.Add(new DownloadRequest(url, throughProxy, Encoding.UTF8.GetBytes(post)));
                                        }
                                        else
                                        {
                                            request_list.Add(new DownloadRequest(url, throughProxy));
                                        }
                                    }

                                    // All groups share one new call id, with url ids 0, 1, 2 and
                                    // so on, so the reply is that shared id.
                                    ClientRequest[] requests = db.DownloadRequestToClientRequest(request_list.ToArray());

                                    if ((requests != null) && (requests.Length > 0))
                                    {
                                        serverOutput = requests[0].callId.ToString();
                                        foreach (ClientRequest request in requests)
                                        {
                                            enqueueClientRequest(request);
                                        }
                                    }
                                    else
                                    {
                                        serverOutput = "-1";
                                    }
                                }
                                break;

                            case "pending":
                                if (clientInput.Length == 2) // PENDING <MultiID>
                                {
                                    long multiID = Int64.Parse(clientInput[1]);
                                    // Counts the call's url rows that have neither an HTTP code
                                    // nor an error yet; an unknown id gives 0.
                                    long pendingMultis = db.FetchPendingDownloads(multiID);
                                    serverOutput = pendingMultis.ToString();
                                }
                                break;

                            case "reset":
                                if (clientInput.Length == 2) // RESET <MultiID>
                                {
                                    long multiID = Int64.Parse(clientInput[1]);
                                    // Replies with the number of rows whose response columns were
                                    // cleared.
                                    int resp = db.ResetResponses(multiID);
                                    serverOutput = resp.ToString();
                                }
                                break;

                            case "delete":
                                if (clientInput.Length == 2) // DELETE <MultiID>
                                {
                                    long multiID = Int64.Parse(clientInput[1]);
                                    // Replies with the number of rows deleted across both tables.
                                    int resp = db.DeleteRequest(multiID);
                                    serverOutput = resp.ToString();
                                }
                                break;

                            case "result":
                                // RESULT id [urlId ...]; with no url ids every row of the call is
                                // returned.
                                if (clientInput.Length >= 2) // RESULT <MultiID> [<UrlID>]+
                                {
                                    long multiID = Int64.Parse(clientInput[1]);
                                    // Words after the call id are url ids, each of which must
                                    // parse as Int32 or the command fails with no reply.
                                    string[] subArguments = clientInput.Where((str, index) => index > 1).ToArray<string>();
                                    List<int> urlIDList = new List<int>();
                                    if (subArguments.Length > 0)
                                    {
                                        foreach (string argStr in subArguments)
                                        {
                                            urlIDList.Add(Int32.Parse(argStr));
                                        }
                                    }
                                    SavedCallResult res = db.FetchResults(multiID, urlIDList.ToArray());
                                    // The reply is the SavedCallResult serialized as XML,
                                    // gzip-compressed in memory and sent as Base64 text.
                                    MemoryStream mem = new MemoryStream();
                                    // leaveOpen keeps mem usable after the gzip stream is
                                    // disposed; disposing it first is what writes the last
                                    // compressed block, so ToArray below sees complete data.
                                    using (GZipStream zipStream = new GZipStream(mem, CompressionMode.Compress, true))
                                    {
                                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(SavedCallResult));
                                        xmlSerializer.Serialize(zipStream, res);
                                    }
                                    mem.Position = 0;
                                    serverOutput = Convert.ToBase64String(mem.ToArray());
                                    mem.Close();
                                }
                                break;
                        }
                    }
                    // Send back the response.
                    Byte[] serverOutputByte = Encoding.UTF8.GetBytes(serverOutput);
                    // The reply has no terminator: the client sees its end when the connection is
                    // closed in finally.
                    if (serverOutputByte.Length > 0)
                    {
                        clientStream.Write(serverOutputByte, 0, serverOutputByte.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception the client receives nothing, and only the connection close
                // follows.
                eventLog.WriteEntry(thLogHeader + "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
            finally
            {
                if (thparam != null)
                {
                    // thparam is null only if the cast failed, in which case there is no client to
                    // close here.
                    thparam.client.Close();
                }
                lock (lockActiveClients)
                {
                    _activeClients--;
                }
            }
        }

        /// <summary>
        /// A client command's pieces arrive at most this many milliseconds apart.
        /// </summary>
        private const int commandGap = 100;

        /// <summary>
        /// Wait for a command from a connected client.
        /// </summary>
        /// <param name="stream">Client's network stream.</param>
        /// <param name="socket">Client's socket, polled for the rest of a command sent in pieces.</param>
        /// <returns>Input received from client.</returns>
        private string[] GetClientCommand(NetworkStream stream, Socket socket)
        {
            // Collects every segment of one command in memory; the text is decoded as UTF-8,
            // trailing CR and LF trimmed, and split on space, tab and newline, where two
            // separators in a row yield an empty word, e.g. 'GET  url' gives three words and an
            // empty url.
            MemoryStream clientInput = new MemoryStream();
            int bytesToRead = cfgBytesToReadAtOnce;
            Byte[] bytes = new Byte[bytesToRead];
            do
            {
                // Blocks until some bytes arrive or the peer closes its side.
                int readCount = stream.Read(bytes, 0, bytes.Length);
                clientInput.Write(bytes, 0, readCount);
                // A read of 0 means the peer closed; the loop must end here, because Poll on a
                // closed socket keeps reporting it readable. Poll takes microseconds, so
                // commandGap * 1000 waits 100 ms for the next segment.
                if (0 == readCount)
                {
                    break;
                }
            }
            // A command may arrive in several segments: it ends when nothing more comes within
            // commandGap milliseconds, or when the client closes its side.
            while (stream.DataAvailable || socket.Poll(commandGap * 1000, SelectMode.SelectRead));

            // The client connected and closed without sending anything; threadClient answers with
            // the help text.
            if (0 == clientInput.Length)
            {
                return null;
            }
            // A line-based client ends its command with a newline, which is not a word.
            return Encoding.UTF8.GetString(clientInput.ToArray()).TrimEnd('\r', '\n').Split(new char[] { ' ', '\t', '\n' });
        }

        /// <summary>
        /// Prints a minimal command list, and some help.
        /// </summary>
        /// <returns>String containing minimal command list documentation.</returns>
        private string GetClientHelp()
        {
            // Lists GET, POST, MULTI and MAKEMULTI; PENDING, RESET, DELETE and RESULT are accepted
            // by threadClient but not described here.
            string result = "Available commands: " + Environment.NewLine;
            result += "- HELP:  Returns this message" + Environment.NewLine;
            result += "- GET:   Fetches a document using HTTP GET method" + Environment.NewLine;
            result += "   Syntax: GET http[s]://URL [no-proxy]" + Environment.NewLine;
            result += "- POST:  Fetches a document using HTTP POST method" + Environment.NewLine;
            result += "   Syntax: POST http[s]://URL POST-DATA [no-proxy]" + Environment.NewLine;
            result += "   Note:   POST-DATA must be escaped and valid; format: NAME=VALUE&NAME2=VALUE2&..." + Environment.NewLine;
            result += "- MULTI: Fetches several documents using settings from the configured database" + Environment.NewLine;
            result += "   Syntax: MULTI MultiID" + Environment.NewLine;
            result += "- MAKEMULTI: Fetches several documents" + Environment.NewLine;
            result += "   Syntax: MAKEMULTI (GET|POST URL POST-DATA proxy|no-proxy)+" + Environment.NewLine;
            return result;
        }

        #endregion

    }
}
