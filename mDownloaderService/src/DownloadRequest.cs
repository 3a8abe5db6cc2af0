/*
 * A serializable description of one download: its URL, whether to use a proxy, GET or POST, and a
 * body. Both shorter constructors pass their values on to the four-argument one.
 */
using System;

namespace mDownloaderService
{
    //! A URL to download, with its method, post data and proxy choice
    [Serializable()]
    public class DownloadRequest
    {
        public enum HttpMethod { get, post }

        public string url;
        public bool throughProxy;
        public HttpMethod method;
        /// <summary>
        /// Stays null for a GET made with the two-argument constructor.
        /// </summary>
        public byte[] data;

        /// <summary>
        /// Leaves url and data null, throughProxy false and method get, the enum's zero value.
        /// </summary>
        public DownloadRequest()
        {
        }

        //! A GET
        public DownloadRequest(string url, bool throughProxy)
            : this(url, throughProxy, HttpMethod.get, null)
        {
        }

        //! A POST of data
        public DownloadRequest(string url, bool throughProxy, byte[] data)
            : this(url, throughProxy, HttpMethod.post, data)
        {
        }

        public DownloadRequest(string url, bool throughProxy, HttpMethod method, byte[] data)
        {
            this.url = url;
            this.throughProxy = throughProxy;
            this.method = method;
            this.data = data;
        }
    }
}
