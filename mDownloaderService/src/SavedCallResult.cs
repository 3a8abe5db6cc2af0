using System;
using System.Linq;
using System.Data.Common;

namespace mDownloaderService
{
    //! Object to transfer load-balancer to pooling service as a compressed list of results
    /*!
        calls are rebuild by \ref CallDownloader object
    */
    [Serializable()]
    public class SavedCallResult
    {
        public long callId;
        public SavedDocument[] urls;

        /// <summary>
        /// Parameterless constructor so the type can be serialized; urls stays null until set.
        /// </summary>
        public SavedCallResult()
        {
            callId = 0;
            urls = null;
        }

        //! When a call is received even if no urls is done
        public SavedCallResult(long callId)
        {
            // An empty array, unlike the parameterless constructor's null, tells the receiver the
            // call was received but no urls are done yet.
            this.callId = callId;
            urls = new SavedDocument[0];
        }

        //! When results are done from the call
        public SavedCallResult(long callId, SavedDocument[] urls)
        {
            this.callId = callId;
            this.urls = urls;
        }
    }
}
