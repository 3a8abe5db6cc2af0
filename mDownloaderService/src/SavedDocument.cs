/*
 * Pairs a download request and its response with call and URL identifiers; the default constructor
 * fills both with empty objects rather than null.
 */
using System;
using System.Data.Common;

namespace mDownloaderService
{
    //! Object to transfer download-server to load-balancer
    [Serializable()]
    public class SavedDocument
    {
        public long callId;
        public long urlId;

        public DownloadRequest request;
        public DownloadResponse response;

        public SavedDocument()
        {
            callId = urlId = 0;
            request = new DownloadRequest();
            response = new DownloadResponse();
        }
    }
}
