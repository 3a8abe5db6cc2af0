/*
 * Runs the download stage between the client threads and the save threads. Client threads push
 * ClientRequest items onto a locked queue; each download thread polls it every threadYieldTime
 * milliseconds, fetches the url with GET or POST under the configured timeout, redirect and proxy
 * settings, and passes the request and the resulting document to the save queue. Counters of
 * running threads and queued downloads, plus per-thread busy flags, are kept for readers such as
 * the listener's startup and shutdown checks.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Xml.Serialization;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;

namespace mDownloaderService
{
    public partial class mDownloaderService
    {
        #region Download thread members
        private object lockDownloadQueue = new object();
        /// <summary>
        /// Accessed under lockDownloadQueue, apart from the unlocked Count pre-check in
        /// dequeueClientRequest.
        /// </summary>
        private volatile Queue<ClientRequest> downloadQueue = new Queue<ClientRequest>();
        private object lockActiveDownloads = new object();
        private object lockInitiatedDownloads = new object();

        private Thread[] downloaderThreads;
        /// <summary>
        /// Also the poll interval of the save threads and the listener, e.g. 10 ms means an idle
        /// queue is checked about 100 times a second.
        /// </summary>
        internal int threadYieldTime = 10; // Threads wait this many milliseconds until requesting the stopService mutex

        // thparamDownload::_staticInstanceNumber
        private static object lockThparamDownload = new object();

        /// <summary>
        /// Handles the actual file download.
        /// </summary>
        /// <param name="threadParam">thparamDownload structure.</param>
        private void threadDownload(Object threadParam)
        {
            // Counted before any work so the listener sees this thread as running; the decrement
            // in finally runs on every exit.
            lock (lockActiveDownloads)
            {
                _activeDownloads++;
            }

            string thLogHeader = "DownloadThread";

            try
            {
                thparamDownload thparam = (thparamDownload)threadParam;
                thLogHeader = String.Format("{0} {1} DownloadThread({2}): ", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), thparam.instanceNumber.ToString());

                // An exception escaping the loop body ends this thread for good, and the listener
                // stops the service once no download thread remains.
                while (!stopService.WaitOne(threadYieldTime))
                {
                    ClientRequest request = dequeueClientRequest();
                    if (request != null)
                    {
                        // Modulo is needed because instance numbers keep growing across restarts
                        // within the same process.
                        busyDownloaders[thparam.instanceNumber % busyDownloaders.Length] = true;
                        mWebDocument response = Download(request); // Get back document + response code

                        // Every dequeued request is passed on for saving, whether the download
                        // succeeded or not.
                        enqueueSaveRequest(new SaveRequest(request, response));
                        busyDownloaders[thparam.instanceNumber % busyDownloaders.Length] = false;
                    }
                }
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry(thLogHeader + "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
            finally
            {
                lock (lockActiveDownloads)
                {
                    _activeDownloads--;
                }
            }
        }

        private mWebDocument Download(ClientRequest request)
        {
            mWebDocumentRequestSettings settings = new mWebDocumentRequestSettings();
            settings.AllowAutoRedirect = true;
            settings.MaximumAutomaticRedirections = cfgHttpMaxRedirects;
            settings.Timeout = cfgHttpRequestTimeout;

            // A proxy is used only when one is configured and the request did not ask for
            // no-proxy.
            if (cfgUseProxy && request.request.throughProxy)
            {
                settings.Proxy = new WebProxy();
                // proxyHost is read on every download and must be an absolute URI, or the Uri
                // constructor throws.
                settings.Proxy.Address = new Uri(System.Configuration.ConfigurationSettings.AppSettings["proxyHost"]);
                
                // Credentials are set only when proxyUser exists; proxyPassword may then be absent
                // and null.
                if (System.Configuration.ConfigurationSettings.AppSettings["proxyUser"] != null)
                {
                    settings.Proxy.Credentials = new NetworkCredential(System.Configuration.ConfigurationSettings.AppSettings["proxyUser"], System.Configuration.ConfigurationSettings.AppSettings["proxyPassword"]);
                }
                if (System.Configuration.ConfigurationSettings.AppSettings["proxyBypass"] != null)
                {
                    // The bypass list is semicolon-separated.
                    settings.Proxy.BypassList = System.Configuration.ConfigurationSettings.AppSettings["proxyBypass"].Split(new char[] { ';' });
                }
            }

            mWebDocument response;

            if( DownloadRequest.HttpMethod.post == request.request.method ) {
                response = mWebDocument.httpPost(request.request.url, request.request.data, settings);
            } else {
                response = mWebDocument.httpGet(request.request.url, settings);
            }

            return response;
        }

        /// <summary>
        /// Method to add pending client request, in a thread-safe manner.
        /// </summary>
        /// <param name="request">ClientRequest object.</param>
        protected void enqueueClientRequest(ClientRequest request)
        {
            lock (lockDownloadQueue)
            {
                downloadQueue.Enqueue(request);
                // Counted inside the queue lock; this code only ever increases the total.
                initiatedDownloads++;
            }
        }

        /// <summary>
        /// Method to extract a pending client request, in a thread-safe manner.
        /// </summary>
        /// <returns>Next pending ClientRequest object, or null.</returns>
        protected ClientRequest dequeueClientRequest()
        {
            // The unlocked check skips the lock for an empty queue; Count is checked again under
            // the lock because another thread may have taken the last item meanwhile.
            if (downloadQueue.Count > 0)
            {
                lock (lockDownloadQueue)
                {
                    if (downloadQueue.Count > 0)
                    {
                        return downloadQueue.Dequeue();
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Number of items waiting in the downloadQueue.
        /// </summary>
        public int downloadQueueLength
        {
            get
            {
                lock (lockDownloadQueue)
                {
                    return downloadQueue.Count();
                }
            }
        }

        /// <summary>
        /// Number of actual download threads.
        /// </summary>
        public int activeDownloads
        {
            // threadMain stops the service when this reads 0 while running, and waits for 0 during
            // shutdown.
            get
            {
                lock (lockActiveDownloads)
                {
                    return _activeDownloads;
                }
            }
            set
            {
                lock (lockActiveDownloads)
                {
                    _activeDownloads = value;
                }
            }
        }

        /// <summary>
        /// Number of download/save operations queued to date.
        /// </summary>
        public int initiatedDownloads
        {
            get
            {
                lock (lockInitiatedDownloads)
                {
                    return _initiatedDownloads;
                }
            }
            set
            {
                lock (lockInitiatedDownloads)
                {
                    _initiatedDownloads = value;
                }
            }
        }

        private volatile int _activeDownloads = 0;
        private volatile int _initiatedDownloads = 0;

        /// <summary>
        /// Used only to encapsulate the instance number.
        /// </summary>
        protected class thparamDownload
        {
            /// <summary>
            /// Static instance counter; every allocated Id is unique.
            /// </summary>
            private static int _staticInstanceNumber = 0;

            /// <summary>
            /// Instance#, stored in members
            /// </summary>
            private int _instanceNumber;

            /// <summary>
            /// Read-only accessor to _instanceNumber
            /// </summary>
            public int instanceNumber
            {
                get
                {
                    return _instanceNumber;
                }
            }

            /// <summary>
            /// Standard constructor; allocates a unique instance Id.
            /// </summary>
            public thparamDownload()
            {
                lock (lockThparamDownload)
                {
                    // Post-increment: the first instance in the process gets 0, the next 1, and so
                    // on.
                    _instanceNumber = _staticInstanceNumber++;
                }
            }

        }

        #endregion
    }
}
