/*
 * Carries one download job across the service boundary as a data contract: the HTTP method, the
 * target URL, the body used for POST, and whether to send it without the proxy.
 */
namespace mDownloaderWebService
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DownloadRequest
    {
        private HttpMethod method;
        private string url;
        private string postData;
        private bool intranet;

        [DataMember]
        public HttpMethod Method
        {
            get { return method; }
            set { method = value; }
        }

        [DataMember]
        public string PostData
        {
            get { return postData; }
            set { postData = value; }
        }

        [DataMember]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// When true the request is sent to the command server with the no-proxy flag, otherwise
        /// with a proxy flag.
        /// </summary>
        [DataMember]
        public bool Intranet
        {
            get { return intranet; }
            set { intranet = value; }
        }
    }
}
