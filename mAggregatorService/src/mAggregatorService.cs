/*
 * Runs a service that keeps a MySQL feed store current by polling for outdated feeds, downloading
 * and parsing them, and writing the results back. One main thread reads outdated feeds through
 * FeedDatabase and puts them on a download queue. A pool of download threads takes them off,
 * fetches and parses each one into Article objects through Feed.Download, and passes successes to
 * a save queue drained by a pool of save threads. All threads share one ManualResetEvent as the
 * stop signal and one counter set, which an optional status thread sends to a named pipe about
 * once a second. LoadConfiguration runs first in OnStart because every thread reads the cfg fields
 * it sets.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data;
using System.Net;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using MySql.Data.MySqlClient;
using mCounterSet = ObleNo.Diagnostics.CounterSet;
using mWebDocumentRequestSettings = ObleNo.Net.WebDocumentRequestSettings;
using mXslTools = ObleNo.Xml.Tools;

namespace mAggregatorService {
    /// <summary>
    /// Gives every thread argument an instance number that appears in log text. The counter is
    /// static on this base class, so download, save and status arguments share one sequence: with
    /// the defaults and no earlier instances, downloaders get 0 to 19, savers 20 to 24 and the
    /// status thread 25. The increment runs under a lock, so two constructors running at once
    /// cannot read the same value.
    /// </summary>
    public class mThreadParam
    {
        private static int StaticInstanceNumber = 0;

        private int PrivateInstanceNumber;
        public int InstanceNumber {
            get {
                return PrivateInstanceNumber;
            }
        }

        public mThreadParam() {
            lock (mSingletonLock.Lock)
            {
                this.PrivateInstanceNumber = StaticInstanceNumber++;
            }
        }

        /// <summary>
        /// Holds the one lock object used for instance numbering; the static readonly Singleton is
        /// built once by the type initializer, so every read of Lock returns the same object.
        /// </summary>
        private sealed class mSingletonLock {
            public static readonly mSingletonLock Singleton = new mSingletonLock();

            private Object PrivateLock;
            public static object Lock {
                get {
                    return mSingletonLock.Singleton.PrivateLock;
                }
            }

            // Constructor
            private mSingletonLock() {
                PrivateLock = new Object();
            }
        }
    }

    public class mAggregatorService : ServiceBase
    {
        #region Default service variables

        /// <summary>
        /// Fallbacks LoadConfiguration uses when the matching appSettings key is absent;
        /// defaultStatusPipeName also becomes the service name and the event log source in
        /// InitializeComponent.
        /// </summary>
        public const int defaultNumDownloaders = 20;
        public const int defaultNumSavers = 5;
        public const int defaultHttpRequestTimeout = 100000;
        public const int defaultBytesToReadAtOnce = 4096;
        public const int defaultHttpMaxRedirects = 50;
        public const string defaultDbConnectionString = "server=localhost;port=3306;database=mAggregatorService;user=guest;password=;charset=utf8;";
        public const string defaultDbTextEncoding = "utf-8";
        public const bool defaultReportStatus = false;
        public const string defaultStatusPipeName = "mAggregatorService";
        public const string defaultStatusPipeServer = ".";

        #endregion

        #region Components

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            // 
            // eventLog
            // 
            this.eventLog.Log = "Application";
            this.eventLog.Source = defaultStatusPipeName;
            // 
            // mAggregatorService
            // 
            this.ServiceName = defaultStatusPipeName;
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }

        #endregion

        #endregion

        #region Service Code

        private EventLog eventLog;
        private Thread thMainThread;
        private Thread thStatusThread;
        /// <summary>
        /// Kept so OnStop can join every worker it started.
        /// </summary>
        private List<Thread> downloadThreads = new List<Thread>();
        private List<Thread> saveThreads = new List<Thread>();
        /// <summary>
        /// Stop signal for every loop: each loop calls WaitOne(cfgYieldTime), which pauses up to
        /// that many milliseconds and returns true once the event is set, ending the loop. OnStart
        /// recreates it; OnStop or a failing main thread sets it.
        /// </summary>
        private static ManualResetEvent stopService;
        /// <summary>
        /// Named counters shared by all threads. Request counters rise on enqueue and fall on
        /// dequeue, so DownloadRequest and SaveRequest follow the queue lengths; Active and Thread
        /// counters rise on entry and fall on exit.
        /// </summary>
        private mCounterSet Counters = new mCounterSet();

        /// <summary>
        /// Each queue has its own lock object, taken by every enqueue and dequeue. The main thread
        /// fills the download queue and download threads drain it; download threads fill the save
        /// queue after a successful parse and save threads drain it.
        /// </summary>
        private object SaveQueueLocker = new object();
        private volatile Queue<Feed> SaveQueue = new Queue<Feed>();
        private object DownloadQueueLocker = new object();
        private volatile Queue<Feed> DownloadQueue = new Queue<Feed>();

        /// <summary>
        /// True only when proxyHost is present and non-empty.
        /// </summary>
        public bool cfgUseProxy;
        public int cfgNumDownloaders;
        public int cfgNumSavers;
        public int cfgHttpRequestTimeout;
        public int cfgBytesToReadAtOnce;
        public int cfgHttpMaxRedirects;

        public string cfgDbConnectionString;
        public string cfgDbTextEncoding;

        public bool cfgReportStatus;
        public string cfgStatusPipeName;
        public string cfgStatusPipeServer;

        /// <summary>
        /// Request settings for the two kinds of feed: both carry the same redirect and timeout
        /// values, and only internetSettings can carry a proxy. Feed.Internet picks one for each
        /// download.
        /// </summary>
        mWebDocumentRequestSettings intranetSettings;
        mWebDocumentRequestSettings internetSettings;

        #region XML Configuration Variables
        /// <summary>
        /// Millisecond values: yield is the pause between loop passes, poll the minimum gap between
        /// reads of outdated feeds.
        /// </summary>
        public const int defaultYieldTime = 10;
        public const int defaultPollInterval = 60000;
        public const int defaultStatusInterval = 250;

        public int cfgYieldTime;
        public int cfgPollInterval;
        public int cfgStatusInterval;

        #endregion

        /// <summary>
        /// Pause and continue are turned off, so the service only starts and stops.
        /// </summary>
        public mAggregatorService() {
            this.InitializeComponent();
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanPauseAndContinue = false;
        }

        /// <summary>
        /// Thread counts, yield time and request settings come from the configuration, so it is
        /// read before anything else, and a fresh stop event exists before any thread can wait on
        /// it. A configured count of zero or less starts no thread of that kind.
        /// </summary>
        protected override void OnStart(string[] args) {
            LoadConfiguration();
            stopService = new ManualResetEvent(false);

            // Start all download threads
            ParameterizedThreadStart ts =
                new System.Threading.ParameterizedThreadStart(ThreadDownload);
            for (int i = 0; i < cfgNumDownloaders; i++) {
                downloadThreads.Add(new Thread(ts));
                downloadThreads.Last().Start(new ThreadParamDownload());
            }
            // Start all save threads
            ts =
                new System.Threading.ParameterizedThreadStart(ThreadSave);
            for (int i = 0; i < cfgNumSavers; i++) {
                saveThreads.Add(new Thread(ts));
                saveThreads.Last().Start(new ThreadParamSave());
            }
            // Start status and main threads
            ts =
                new System.Threading.ParameterizedThreadStart(ThreadStatus);
            thStatusThread = new Thread(ts);
            thStatusThread.Start(new mThreadParam());

            ThreadStart ths =
                new System.Threading.ThreadStart(ThreadMain);
            thMainThread = new Thread(ths);
            thMainThread.Start();
        }

        /// <summary>
        /// Threads are joined one after another, so the wait can add up: with the default 25
        /// workers all still running, up to 250 seconds plus 6 more for the status and main
        /// threads. A thread still running after its wait is not joined again.
        /// </summary>
        protected override void OnStop() {
            stopService.Set();
            foreach (Thread th in downloadThreads.Union(saveThreads))
            {
                // Wait up to 10 seconds for download/save thread to finish
                if (th.IsAlive)
                    th.Join(10000);
            }
            // Wait up to 1 second for status thread to finish
            if (thStatusThread.IsAlive)
                thStatusThread.Join(1000);
            // Wait up to 5 seconds for main thread to finish
            if (thMainThread.IsAlive)
                thMainThread.Join(5000);
        }

        /// <summary>
        /// <para>MainThread. Polls the outdated feeds and enqueues them for download.</para>
        /// </summary>
        private void ThreadMain() {
            bool killService = false;
            try {
                DateTime lastPollTime = new DateTime(0); // Zero ticks means not polled yet

                // Each pass opens a FeedDatabase and disposes it at the end of the pass, whether
                // or not a poll is due.
                while (!stopService.WaitOne(cfgYieldTime))
                {
                    // A poll runs on the first pass and afterwards only when more than
                    // cfgPollInterval ms have passed: with 60000, a pass 59995 ms after the last
                    // poll skips, and the first pass past 60000 polls.
                    using (FeedDatabase db = new FeedDatabase(cfgDbConnectionString, Encoding.GetEncoding(cfgDbTextEncoding)))
                    {
                        // Poll all outdated feeds if enough time has passed
                        if (0 == lastPollTime.Ticks || cfgPollInterval < (DateTime.Now - lastPollTime).TotalMilliseconds) {
                            Feed[] outdatedFeeds = db.GetOutdatedFeeds();
                            // DownloadRequest is bumped before each enqueue, matching the
                            // decrement a downloader makes when it takes the feed.
                            foreach (Feed f in outdatedFeeds) {
                                Counters.Increment("DownloadRequest");
                                EnqueueDownloadRequest(f);
                            }
                            // Taken after enqueuing, so the interval counts from the end of a
                            // poll.
                            lastPollTime = DateTime.Now;
                        }
                    }
                }
            }
            catch (Exception e){
                // Any exception ends the main loop: it is logged, and the flag makes the process
                // exit with code 1 only after the finally block has set the stop event for all
                // workers.
                eventLog.WriteEntry("MainThread: An exception has occured " + e.ToString(), EventLogEntryType.Error);
                killService = true;            
            } finally {
                // Main loop break
                stopService.Set();
            }

            // Terminate the service if something went haywire in the main loop.
            if (killService)
                Environment.Exit(1);
        }

        /// <summary>
        /// <para>StatusThread. Sends a copy of the counters to the status pipe.</para>
        /// </summary>
        private void ThreadStatus(object param)
        {
            mThreadParam tParam = (mThreadParam)param;
            string strCurrFeedInfo = "StatusThread#" + tParam.InstanceNumber;

            // The matching decrement also runs when reporting is off, in which case the thread
            // exits at once.
            Counters.Increment("ThreadStatus");
            if (cfgReportStatus) {
                DateTime lastReportTime = new DateTime(0);
                while (!stopService.WaitOne(cfgYieldTime))
                {
                    try {
                        // lastReportTime moves only after a write, so a failed connect is retried
                        // on the very next pass rather than a second later.
                        if (0 == lastReportTime.Ticks ||
                        // Report once a second
                        1000 < (DateTime.Now - lastReportTime).TotalMilliseconds) {
                            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(cfgStatusPipeServer, cfgStatusPipeName, PipeDirection.Out)) {
                                // A zero timeout makes Connect throw TimeoutException at once when
                                // no pipe server is listening; that exception is swallowed below,
                                // so a missing listener is never logged.
                                pipeClient.Connect(0);
                                if (pipeClient.CanWrite) {
                                    BinaryFormatter bf = new BinaryFormatter();
                                    // Serializes the copy from GetCountersCopy, not the live
                                    // counter set, into the pipe.
                                    bf.Serialize(pipeClient, Counters.GetCountersCopy());
                                    pipeClient.Flush();
                                }
                            }
                            lastReportTime = DateTime.Now;
                        }
                    } catch (System.TimeoutException) {
                    } catch (Exception e) {
                        // Other errors are logged and the loop continues, so reporting resumes on
                        // the next pass.
                        eventLog.WriteEntry(strCurrFeedInfo + ": " +e.ToString(), EventLogEntryType.Error);
                    }
                }
            }
            Counters.Decrement("ThreadStatus");
        }

        /// <summary>
        /// <para>DownloadThread. Needs SaveQueue to pass forward the actually downloaded data.</para>
        /// </summary>
        public void ThreadDownload(object param)
        {
            ThreadParamDownload tParam = (ThreadParamDownload)param;
            // Log prefix; replaced with the feed id and URL once a feed is taken, so the outer
            // catch names the last feed handled.
            string strCurrFeedInfo = "DownloadThread#" + tParam.InstanceNumber;

            Counters.Increment("ThreadDownload");
            try
            {
                while (!stopService.WaitOne(cfgYieldTime))
                {
                    // Null means the queue was empty; the loop then waits cfgYieldTime before
                    // trying again.
                    Feed currFeed = DequeueDownloadRequest();
                    if (null != currFeed)
                    {
                        // This connection is used only on the error path, to store the failure
                        // description.
                        using (FeedDatabase db = new FeedDatabase(cfgDbConnectionString, Encoding.GetEncoding(cfgDbTextEncoding)))
                        {
                            string exType = string.Empty;
                            string exMessage = string.Empty;
                            string exFull = string.Empty;

                            // Moves one unit from waiting to active.
                            Counters.Increment("ActiveDownload");
                            Counters.Decrement("DownloadRequest");
                            try
                            {
                                strCurrFeedInfo = "DownloadThread#" + tParam.InstanceNumber + "\r\nFeed#" + currFeed.FeedId + "\r\nUrl:" + currFeed.Url + "\r\n\r\n";
                                // Feed.Internet, loaded from the use_proxy column, selects the
                                // proxied settings. The return value counts every parsed item,
                                // including ones ThreadSave later drops for lacking a link.
                                int nParsedArticles = currFeed.Download(currFeed.Internet ? internetSettings : intranetSettings);
                                Counters.Increment("SaveRequest");
                                Counters.Increment("DownloadedDocuments");
                                Counters.Increment("ParsedArticles", nParsedArticles);
                                // Only feeds that downloaded and parsed go on to the save queue;
                                // failed feeds are written in the finally block instead.
                                EnqueueSaveRequest(currFeed);
                            }
                            catch (UriFormatException ex)
                            {
                                // These four exception types are handled per feed in the finally
                                // block; any other type leaves the loop through the outer catch.
                                exFull = ex.ToString();
                                exType = ex.GetType().Name;
                                exMessage = ex.Message;
                            }
                            catch (WebException ex)
                            {
                                exFull = ex.ToString();
                                exType = ex.GetType().Name;
                                exMessage = ex.Message;
                            }
                            catch (InvalidOperationException ex)
                            {
                                exFull = ex.ToString();
                                exType = ex.GetType().Name;
                                exMessage = ex.Message;
                            }
                            catch (XmlException ex)
                            {
                                exFull = ex.ToString();
                                exType = ex.GetType().Name;
                                exMessage = ex.Message;
                            }
                            finally
                            {
                                Counters.Decrement("ActiveDownload");
                                // A non-empty exFull means one of the four catches ran.
                                if (String.Empty != exFull)
                                {
                                    Counters.Increment("DownloadErrors");

                                    // The marker is joined directly to type and message: a
                                    // WebException with message "HTTP NotFound: Not Found" gives
                                    // "[mAggregator::WebExceptionHTTP NotFound: Not Found".
                                    string exDescription = "[mAggregator::" + exType + exMessage;
                                    string oldDescription = currFeed.Description;
                                    string newDescription = exDescription;
                                    // A warning is written unless the stored description already
                                    // carries the marker with the same text, so a feed failing the
                                    // same way on every poll is logged once until its error
                                    // changes.
                                    if (null != currFeed.Description && currFeed.Description.StartsWith("[mAggregator::"))
                                    {
                                        // If old description is identical to exception description do not write in log
                                        if (oldDescription != newDescription)
                                            eventLog.WriteEntry(strCurrFeedInfo + ": " + exFull, EventLogEntryType.Warning);
                                    }
                                    else
                                        eventLog.WriteEntry(strCurrFeedInfo + ": " + exFull, EventLogEntryType.Warning);

                                    // Touch feed to show last time refreshed
                                    currFeed.Description = newDescription;
                                    // The feed is stored here through UpdateFeed with the marker
                                    // text as its description and never reaches the save queue.
                                    db.UpdateFeed(currFeed);
                                }
                            }
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // The loop is inside this try, so after logging an exception this downloader stops
                // for good while the others keep running.
                string errorText = strCurrFeedInfo + ": " + e.ToString();
                eventLog.WriteEntry(strCurrFeedInfo + ": " + errorText, EventLogEntryType.Error);
            }
            finally
            {
                // Runs whether the thread ends by stop signal or by exception, so ThreadDownload
                // tracks the number of live downloaders.
                Counters.Decrement("ThreadDownload");
            }
        }

        /// <summary>
        /// <para>SaveThread. Writes the downloaded feeds and their articles to the database.</para>
        /// </summary>
        public void ThreadSave(object param)
        {
            ThreadParamSave tParam = (ThreadParamSave)param;
            string strCurrFeedInfo = "SaveThread#" + tParam.InstanceNumber;

            Counters.Increment("ThreadSave");
            try {
                while (!stopService.WaitOne(cfgYieldTime))
                {
                    Feed currFeed = DequeueSaveRequest();
                    if (null != currFeed)
                    {
                        using (FeedDatabase db = new FeedDatabase(cfgDbConnectionString, Encoding.GetEncoding(cfgDbTextEncoding)))
                        {
                            Counters.Increment("ActiveSave");
                            // Articles is set here because only feeds whose parse returned are
                            // queued. Items whose link was missing or empty have a null Link and
                            // are dropped, so 10 parsed items with 2 link-less ones leave 8 to
                            // save.
                            Counters.Decrement("SaveRequest");

                            // For some reason some article items have empty links
                            currFeed.Articles = currFeed.Articles.Where(article => article.Link != null).ToArray();

                            try
                            {
                                strCurrFeedInfo = "SaveThread#" + tParam.InstanceNumber + " Feed#" + currFeed.FeedId;
                                // With nothing left to write, only the feed's refresh is recorded
                                // through TouchFeed; otherwise SaveFeed returns the number it
                                // wrote, which is added to SavedArticles.
                                if (currFeed.Articles.Length == 0)
                                {
                                    db.TouchFeed(currFeed.FeedId);
                                }
                                else
                                {
                                    int nWrittenArticles = db.SaveFeed(currFeed);
                                    Counters.Increment("SavedArticles", nWrittenArticles);
                                }
                            }
                            catch (MySql.Data.MySqlClient.MySqlException e)
                            {
                                // A database error costs only this feed: it is logged as a
                                // warning, counted, and the loop moves on. Other exceptions end
                                // the thread through the outer catch.
                                eventLog.WriteEntry(strCurrFeedInfo + ": " + e.ToString(), EventLogEntryType.Warning);
                                Counters.Increment("SaveErrors");
                            }
                            finally
                            {
                                Counters.Decrement("ActiveSave");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(strCurrFeedInfo + ": " + e.ToString(), EventLogEntryType.Error);                
            }
            finally
            {
                // Keeps ThreadSave equal to the number of live save threads.
                Counters.Decrement("ThreadSave");
            }
        }

        /// <summary>
        /// Both enqueue methods hold the queue's lock for the whole call.
        /// </summary>
        protected void EnqueueSaveRequest(Feed feed) {
            lock (SaveQueueLocker) {
                SaveQueue.Enqueue(feed);
            }
        }
        /// <summary>
        /// Count is read once without the lock as a cheap empty check, then again under it, because
        /// another thread may take the last item in between; null is returned when nothing is left.
        /// The download pair below works the same way.
        /// </summary>
        protected Feed DequeueSaveRequest() {
            if (SaveQueue.Count > 0) {
                lock (SaveQueueLocker) {
                    if (SaveQueue.Count > 0)
                        return SaveQueue.Dequeue();
                }
            }
            return null;
        }
        protected void EnqueueDownloadRequest(Feed feed) {
            lock (DownloadQueueLocker)
            {
                DownloadQueue.Enqueue(feed);
            }
        }
        protected Feed DequeueDownloadRequest() {
            if (DownloadQueue.Count > 0) {
                lock (DownloadQueueLocker) {
                    if (DownloadQueue.Count > 0)
                        return DownloadQueue.Dequeue();
                }
            }
            return null;
        }

        /// <summary>
        /// OnStart builds this with the parameterless constructor, so Feed stays null there and
        /// ThreadDownload reads only the inherited instance number.
        /// </summary>
        public class ThreadParamDownload : mThreadParam
        {
            private Feed _feed;
            public Feed Feed
            {
                get
                {
                    return _feed;
                }
            }

            #region Constructors
            public ThreadParamDownload()
            {
            }
            public ThreadParamDownload(Feed Feed)
            {
                this._feed = Feed;
            }
            #endregion
        }
        /// <summary>
        /// Built by OnStart with the parameterless constructor; ThreadSave reads only the inherited
        /// instance number.
        /// </summary>
        public class ThreadParamSave : mThreadParam
        {
            private Feed _feed;
            public Feed Feed
            {
                get
                {
                    return _feed;
                }
            }

            #region Constructors
            public ThreadParamSave()
            {
            }
            public ThreadParamSave(Feed Feed)
            {
                this._feed = Feed;
            }
            #endregion
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Each setting falls back to its default when the key is absent. Numbers and booleans go
        /// through Convert, which throws FormatException on text it cannot parse; since this runs
        /// first in OnStart, such a value makes OnStart throw before any thread exists.
        /// </summary>
        protected void LoadConfiguration()
        {
            // An empty proxyHost counts as no proxy.
            this.cfgUseProxy = System.Configuration.ConfigurationSettings.AppSettings["proxyHost"] != null && System.Configuration.ConfigurationSettings.AppSettings["proxyHost"].Length != 0;
            this.cfgNumDownloaders = System.Configuration.ConfigurationSettings.AppSettings["maxDownloaders"] == null ? defaultNumDownloaders : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["maxDownloaders"]);
            this.cfgNumSavers = System.Configuration.ConfigurationSettings.AppSettings["maxSavers"] == null ? defaultNumSavers : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["maxSavers"]);
            this.cfgHttpRequestTimeout = System.Configuration.ConfigurationSettings.AppSettings["httpTimeout"] == null ? defaultHttpRequestTimeout : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["httpTimeout"]);
            this.cfgBytesToReadAtOnce = System.Configuration.ConfigurationSettings.AppSettings["defaultBufferSize"] == null ? defaultBytesToReadAtOnce : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["defaultBufferSize"]);
            this.cfgHttpMaxRedirects = System.Configuration.ConfigurationSettings.AppSettings["maxRedirects"] == null ? defaultHttpMaxRedirects : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["maxRedirects"]);

            this.cfgYieldTime = System.Configuration.ConfigurationSettings.AppSettings["yieldTime"] == null ? defaultYieldTime : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["yieldTime"]);
            this.cfgPollInterval = System.Configuration.ConfigurationSettings.AppSettings["pollInterval"] == null ? defaultPollInterval : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["pollInterval"]);
            this.cfgStatusInterval = System.Configuration.ConfigurationSettings.AppSettings["statusInterval"] == null ? defaultStatusInterval : Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["statusInterval"]);

            this.cfgReportStatus = System.Configuration.ConfigurationSettings.AppSettings["reportStatus"] == null ? defaultReportStatus : Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["reportStatus"]);
            this.cfgStatusPipeName = System.Configuration.ConfigurationSettings.AppSettings["statusPipeName"] == null ? defaultStatusPipeName : System.Configuration.ConfigurationSettings.AppSettings["statusPipeName"];
            this.cfgStatusPipeServer = System.Configuration.ConfigurationSettings.AppSettings["statusPipeServer"] == null ? defaultStatusPipeServer : System.Configuration.ConfigurationSettings.AppSettings["statusPipeServer"];

            this.cfgDbConnectionString = System.Configuration.ConfigurationSettings.AppSettings["dbConnectionString"] == null ? defaultDbConnectionString : System.Configuration.ConfigurationSettings.AppSettings["dbConnectionString"];
            this.cfgDbTextEncoding = System.Configuration.ConfigurationSettings.AppSettings["dbTextEncoding"] == null ? defaultDbTextEncoding : System.Configuration.ConfigurationSettings.AppSettings["dbTextEncoding"];

            // Intranet settings follow redirects up to cfgHttpMaxRedirects with the configured
            // timeout; internet settings copy those three values through the constructor and add a
            // proxy only when one is configured.
            this.intranetSettings = new mWebDocumentRequestSettings();
            intranetSettings.AllowAutoRedirect = true;
            intranetSettings.MaximumAutomaticRedirections = cfgHttpMaxRedirects;
            intranetSettings.Timeout = cfgHttpRequestTimeout;

            this.internetSettings = new mWebDocumentRequestSettings(intranetSettings.AllowAutoRedirect, intranetSettings.MaximumAutomaticRedirections, intranetSettings.Timeout);
            if (cfgUseProxy) {
                // new Uri throws UriFormatException when proxyHost is not a valid URI, which also
                // ends OnStart.
                WebProxy proxy = new WebProxy();
                internetSettings.Proxy = proxy;
                proxy.Address = new Uri(System.Configuration.ConfigurationSettings.AppSettings["proxyHost"]);
                // Credentials are set whenever proxyUser exists; proxyPassword is passed as read
                // and may be absent.
                if (null != System.Configuration.ConfigurationSettings.AppSettings["proxyUser"]) {
                    proxy.Credentials = new NetworkCredential(System.Configuration.ConfigurationSettings.AppSettings["proxyUser"], System.Configuration.ConfigurationSettings.AppSettings["proxyPassword"]);
                }
                if (null != System.Configuration.ConfigurationSettings.AppSettings["proxyBypass"]) {
                    // Entries are separated by semicolons: "a;b" gives the two entries "a" and
                    // "b".
                    proxy.BypassList = System.Configuration.ConfigurationSettings.AppSettings["proxyBypass"].Split(';');
                }
            }
        }

        #endregion
    }

    #region DB Objects

    /// <summary>
    /// Feed as stored in the database, plus the Articles array filled by its latest successful
    /// parse.
    /// </summary>
    [Serializable()]
    public class Feed {
        public long FeedId;
        public Uri Url;
        public string Title;
        public string Description;
        public Uri Picture;
        public Uri PictureLink;
        public string Language;
        public string Copyright;
        public int UpdateRate;
        public DateTime LastUpdated;
        /// <summary>
        /// Defaults to true, so a feed whose use_proxy column is null or absent uses the internet
        /// settings.
        /// </summary>
        public bool Internet = true;

        public Article[] Articles;

        #region Constructors

        public Feed() { }

        /// <summary>
        /// Columns are matched by name and unknown ones are ignored; a null column leaves the field
        /// at its default. The link column fills PictureLink, and use_proxy counts as internet only
        /// when it equals 1, so 0 or 2 both select the intranet settings.
        /// </summary>
        public Feed(MySqlDataReader reader) {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                bool wasNull = reader.IsDBNull(i);

                switch (name)
                {
                    case "feed_id":
                        if (wasNull) continue;
                        // Read as an unsigned 32-bit value and widened to long.
                        this.FeedId = reader.GetUInt32(i);
                        break;
                    case "url":
                        if (wasNull) continue;
                        this.Url = new Uri(reader.GetString(i));
                        break;
                    case "title":
                        if (wasNull) continue;
                        this.Title = reader.GetString(i);
                        break;
                    case "description":
                        if (wasNull) continue;
                        this.Description = reader.GetString(i);
                        break;
                    case "picture":
                        if (wasNull) continue;
                        this.Picture = new Uri(reader.GetString(i));
                        break;
                    case "link":
                        if (wasNull) continue;
                        this.PictureLink = new Uri(reader.GetString(i));
                        break;
                    case "language":
                        if (wasNull) continue;
                        this.Language = reader.GetString(i);
                        break;
                    case "copyright":
                        if (wasNull) continue;
                        this.Copyright = reader.GetString(i);
                        break;
                    case "refresh_rate":
                        if (wasNull) continue;
                        this.UpdateRate = (int)reader.GetUInt32(i);
                        break;
                    case "last_refresh":
                        if (wasNull) continue;
                        this.LastUpdated = reader.GetDateTime(i);
                        break;
                    case "use_proxy":
                        if (wasNull) continue;
                        this.Internet = (reader.GetInt16(i) == 1);
                        break;
                }
            }
        }

        #endregion


        /// <summary>
        /// Downloads the feed and parses its articles.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>The number of parsed articles.</returns>
        public int Download(mWebDocumentRequestSettings settings) {
            // Fetches with the chosen settings and parses in one step; a non-OK response surfaces
            // from ParseFeed as a WebException.
            return ParseFeed(mWebDocument.httpGet(this.Url, settings));
        }

        /// <summary>
        /// Rejects non-OK responses, re-encodes and sanitizes the text, parses it with XmlReader,
        /// and reshapes it with the compiled RSSParser transform; every field is then read by XPath
        /// from the rss/channel layout of that output. Returns the number of items read.
        /// </summary>
        public int ParseFeed(mWebDocument document) {
            if (document.StatusCode != System.Net.HttpStatusCode.OK) {
                // The exception the document recorded, if any, becomes the InnerException.
                if (null != document.LastException) {
                    throw new WebException("HTTP " + document.StatusCode + ": " + document.StatusDescription, document.LastException);
                }
                else {
                    throw new WebException("HTTP " + document.StatusCode + ": " + document.StatusDescription);
                }
            }

            List<Article> Articles = new List<Article>();
            try {
                byte[] rawStream;
                bool shouldUTF8 = false;

                // Content that does not begin with < even after trimming spaces, tabs, line
                // breaks, form feeds and NUL has its raw bytes decoded again as UTF-8.
                if (!document.ContentString.StartsWith("<") && !document.ContentString.TrimStart(' ', '\r', '\n', '\0', '\t', '\f').StartsWith("<")) {
                    // Hack for Korean RSS feeds: reread the content as UTF-8
                    string utf8Text = Encoding.UTF8.GetString(document.ContentBytes);
                    rawStream = Encoding.Unicode.GetBytes(utf8Text);
                    shouldUTF8 = true;
                }
                else {
                    rawStream = document.ContentBytes;
                }

                // The current bytes are decoded as UTF-16 (Encoding.Unicode), passed through
                // SanitizeXmlString and encoded back as UTF-16 before the final conversion.
                rawStream = Encoding.Unicode.GetBytes(mXslTools.SanitizeXmlString(Encoding.Unicode.GetString(rawStream)));

                // The target encoding is UTF-8 for reread content, the response's charset when one
                // is named, and UTF-8 otherwise; Encoding.GetEncoding throws ArgumentException for
                // a name it does not know.
                if (shouldUTF8) // Korean feed
                    rawStream = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, rawStream);
                else if (null != document.CharacterSetName && String.Empty != document.CharacterSetName)
                    rawStream = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(document.CharacterSetName), rawStream);
                else
                    rawStream = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, rawStream);

                XPathDocument doc;
                XDocument simplifiedDoc;
                using (MemoryStream rawStreamMS = new System.IO.MemoryStream(rawStream))
                {
                    // DTDs are ignored and no resolver is set, so the reader neither processes a
                    // DOCTYPE nor loads external resources.
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    readerSettings.DtdProcessing = DtdProcessing.Ignore;
                    readerSettings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(rawStreamMS, readerSettings))
                    {
                        doc = new XPathDocument(reader);
                    }
                    // Every XPath below reads this transform output, not the raw feed.
                    simplifiedDoc = mXslTools.LinqTransformXml(
                        CompiledXslFiles.RSSParser
                        , doc);
                    rawStreamMS.Close();
                }

                // Channel title and description are read without a null check, so the transform
                // output must contain both. Url is replaced by the document's ResponseUri.
                Title = simplifiedDoc.XPathSelectElement("/rss/channel/title").Value;
                Url = document.ResponseUri;
                Description = simplifiedDoc.XPathSelectElement("/rss/channel/description").Value;

                // Image fields are optional: they are set only when present and non-empty,
                // otherwise earlier values stay.
                XElement element = simplifiedDoc.XPathSelectElement("/rss/channel/image/url");
                if (null != element && !String.IsNullOrEmpty(element.Value))
                    Picture = new Uri(element.Value);

                element = simplifiedDoc.XPathSelectElement("/rss/channel/image/link");
                if (null != element && !String.IsNullOrEmpty(element.Value))
                    PictureLink = new Uri(element.Value);

                // Each item becomes an Article tied to this feed. Title and description must
                // exist; a missing or empty link leaves Link null, which is what ThreadSave
                // filters on.
                IEnumerable<XElement> items = simplifiedDoc.XPathSelectElements("/rss/channel/item");
                foreach (XElement item in items) {
                    Article article = new Article();
                    article.FeedId = this.FeedId;
                    article.Title = item.XPathSelectElement("title").Value;

                    element = item.XPathSelectElement("link");
                    if (null != element && !String.IsNullOrEmpty(element.Value))
                        article.Link = new Uri(element.Value);

                    article.Description = item.XPathSelectElement("description").Value;
                    // Load time is UTC and doubles as the default publication date.
                    article.LoadDate = DateTime.UtcNow;
                    article.Date = article.LoadDate;

                    // When pubDate is present and non-empty, TryParseDateTime assigns Date through
                    // its out argument whatever it returns; otherwise the load time stays.
                    element = item.XPathSelectElement("pubDate");
                    if (element != null && element.Value.Length > 0) {
                        mXslTools.TryParseDateTime(element.Value, out article.Date);
                    }

                    Articles.Add(article);
                }
                // The previous array is replaced only after every item has been read; an exception
                // earlier leaves it as it was.
                this.Articles = Articles.ToArray();
            }
            catch (Exception) {
                throw;
            }

            // Counts all items, linked or not.
            return this.Articles.Length;
        }
    }

    /// <summary>
    /// Article read from the database or parsed from a feed item; FeedId ties it to its feed.
    /// </summary>
    [Serializable()]
    public class Article {
        public long ArticleId;
        public long FeedId;
        public DateTime Date;
        public string Title;
        public string Headline;
        public string Description;
        public Uri Link;
        public string Comments;
        public string Author;
        public DateTime LoadDate;

        #region Constructors

        public Article() { }

        /// <summary>
        /// Same by-name mapping as Feed: nulls and unknown columns are skipped, ts_article fills
        /// LoadDate, and ids are read as unsigned 32-bit values widened to long.
        /// </summary>
        public Article(MySqlDataReader reader) {
            for (int i = 0; i < reader.FieldCount; i++) {
                string name = reader.GetName(i);
                bool wasNull = reader.IsDBNull(i);

                switch (name) {
                    case "feed_id":
                        if (wasNull) continue;
                        this.FeedId = reader.GetUInt32(i);
                        break;
                    case "article_id":
                        if (wasNull) continue;
                        this.ArticleId = reader.GetUInt32(i);
                        break;
                    case "date":
                        if (wasNull) continue;
                        this.Date = reader.GetDateTime(i);
                        break;
                    case "title":
                        if (wasNull) continue;
                        this.Title = reader.GetString(i);
                        break;
                    case "headline":
                        if (wasNull) continue;
                        this.Headline = reader.GetString(i);
                        break;
                    case "description":
                        if (wasNull) continue;
                        this.Description = reader.GetString(i);
                        break;
                    case "link":
                        if (wasNull) continue;
                        this.Link = new Uri(reader.GetString(i));
                        break;
                    case "comments":
                        if (wasNull) continue;
                        this.Comments = reader.GetString(i);
                        break;
                    case "author":
                        if (wasNull) continue;
                        this.Author = reader.GetString(i);
                        break;
                    case "ts_article":
                        if (wasNull) continue;
                        this.LoadDate = reader.GetDateTime(i);
                        break;
                }
            }
        }

        #endregion
    }

    #endregion
}
