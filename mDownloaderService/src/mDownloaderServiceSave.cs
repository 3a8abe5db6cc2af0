using System;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Threading;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace mDownloaderService
{
    public partial class mDownloaderService
    {
        #region Save thread members
        private object lockSaveQueue = new object();
        private volatile Queue<SaveRequest> saveQueue = new Queue<SaveRequest>();
        private object lockActiveSaves = new object();
        private object lockInitiatedSaves = new object();

        // thparamSave::_staticInstanceNumber
        private static object lockThparamSave = new object();

        /// <summary>
        /// Handles the actual saving of downloaded requests into the database.
        /// </summary>
        /// <param name="threadParam">thparamSave structure.</param>
        private void threadSave(Object threadParam)
        {
            lock (lockActiveSaves)
            {
                _activeSaves++;
            }

            string thLogHeader = "SaveThread";

            try
            {
                using (DownloadDatabase db = new DownloadDatabase(cfgDbConnectionString, Encoding.GetEncoding(cfgDbTextEncoding)))
                {
                    thparamSave thparam = (thparamSave)threadParam;
                    thLogHeader = String.Format("{0} {1} SaveThread({2}): ", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), thparam.instanceNumber.ToString());

                    while (!stopService.WaitOne(threadYieldTime))
                    {
                        SaveRequest request = dequeueSaveRequest();
                        if (request != null)
                        {
                            busySavers[thparam.instanceNumber % busySavers.Length] = true;
                            db.SaveRequestResponse(request.request, request.response);
                            busySavers[thparam.instanceNumber % busySavers.Length] = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry(thLogHeader + "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
            finally
            {
                lock (lockActiveSaves)
                {
                    _activeSaves--;
                }
            }
        }

        /// <summary>
        /// Method to add pending save request, in a thread-safe manner.
        /// </summary>
        /// <param name="request">SaveRequest object.</param>
        protected void enqueueSaveRequest(SaveRequest request)
        {
            lock (lockSaveQueue)
            {
                saveQueue.Enqueue(request);
                initiatedSaves++;
            }
        }

        /// <summary>
        /// Method to extract a pending save request, in a thread-safe manner.
        /// </summary>
        /// <returns>Next pending SaveRequest object, or null.</returns>
        protected SaveRequest dequeueSaveRequest()
        {
            if (saveQueue.Count > 0)
            {
                lock (lockSaveQueue)
                {
                    if (saveQueue.Count > 0)
                    {
                        return saveQueue.Dequeue();
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Number of items waiting in the saveQueue.
        /// </summary>
        public int saveQueueLength
        {
            get
            {
                lock (lockSaveQueue)
                {
                    return saveQueue.Count();
                }
            }
        }

        /// <summary>
        /// Number of actual save threads.
        /// </summary>
        public int activeSaves
        {
            get
            {
                lock (lockActiveSaves)
                {
                    return _activeSaves;
                }
            }
            set
            {
                lock (lockActiveSaves)
                {
                    _activeSaves = value;
                }
            }
        }

        /// <summary>
        /// Number of save operations queued to date.
        /// </summary>
        public int initiatedSaves
        {
            get
            {
                lock (lockInitiatedSaves)
                {
                    return _initiatedSaves;
                }
            }
            set
            {
                lock (lockInitiatedSaves)
                {
                    _initiatedSaves = value;
                }
            }
        }

        private Thread[] saverThreads;

        private volatile int _activeSaves = 0;
        private volatile int _initiatedSaves = 0;

        /// <summary>
        /// Used only to encapsulate the instance number.
        /// </summary>
        protected class thparamSave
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
            public thparamSave()
            {
                lock (lockThparamSave)
                {
                    _instanceNumber = _staticInstanceNumber++;
                }
            }

        }
        #endregion
    }
}
