/*
 * Declares the WCF operations that clients call. Submitting one request or a batch returns a
 * request id, and later calls use that id to poll the pending count, fetch results, reset or
 * delete.
 */
namespace mDownloaderWebService
{
    using System.ServiceModel;

    [ServiceContract]
    public interface ImDownloaderWebService
    {
        [OperationContract]
        int SendGetRequest(string url, bool intranet);

        [OperationContract]
        int SendPostRequest(string url, string postData, bool intranet);

        [OperationContract]
        int SendMultipleRequests(DownloadRequest[] requests);

        [OperationContract]
        int ProcessExistingMultipleRequest(int requestId);

        [OperationContract]
        int PendingResponses(int requestId);

        [OperationContract]
        string GetResults(int requestId);

        /// <summary>
        /// Each value in urlIds is appended after the request id in the result command.
        /// </summary>
        [OperationContract]
        string GetResultsFiltered(int requestId, int[] urlIds);

        [OperationContract]
        int ResetRequest(int requestId);

        [OperationContract]
        int DeleteRequest(int requestId);
    }
}
