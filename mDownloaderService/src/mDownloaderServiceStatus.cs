using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace mDownloaderService
{
    public partial class mDownloaderService
    {
        #region Status thread members

        private Thread thStatusThread;
        private DateTime startTime;
        private bool[] busyDownloaders;
        private bool[] busySavers;

        /// <summary>
        /// Sends a debugStatus on the status pipe once a second while a monitor listens, on one
        /// connection kept until the monitor goes away.
        /// </summary>
        private void threadStatus()
        {
            DateTime lastReportTime = new DateTime(0);
            NamedPipeClientStream pipeClient = null;
            while (!stopService.WaitOne(threadYieldTime))
            {
                try
                {
                    if (0 == lastReportTime.Ticks || 1000 < (DateTime.Now - lastReportTime).TotalMilliseconds)
                    {
                        if (null == pipeClient)
                        {
                            pipeClient = new NamedPipeClientStream(cfgStatusPipeServer, cfgStatusPipeName, PipeDirection.Out);
                            // No wait for a monitor: with none listening, TimeoutException skips
                            // the report.
                            pipeClient.Connect(0);
                        }
                        debugStatus status = new debugStatus(busyDownloaders.Length, busySavers.Length);
                        Array.Copy(busyDownloaders, status.downloadThreads, busyDownloaders.Length);
                        Array.Copy(busySavers, status.writerThreads, busySavers.Length);
                        status.downloadQueue = downloadQueueLength;
                        status.writerQueue = saveQueueLength;
                        status.clientThreads = activeClients;
                        status.clientCounter = receivedRequests;
                        status.downloadCounter = initiatedDownloads;
                        status.writerCounter = initiatedSaves;
                        status.upTime = DateTime.Now - startTime;
                        new BinaryFormatter().Serialize(pipeClient, status);
                        pipeClient.Flush();
                        lastReportTime = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    // A write fails with IOException once the monitor has gone away; the
                    // connection is dropped and made again on a later pass.
                    if (!(ex is TimeoutException || ex is IOException))
                        eventLog.WriteEntry("StatusThread: " + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
                    if (null != pipeClient) pipeClient.Dispose();
                    pipeClient = null;
                }
            }
            if (null != pipeClient) pipeClient.Dispose();
        }

        #endregion
    }
}
