/*
 * Holds the data objects passed between the download service and its clients, plus the HTTP fetch
 * itself. DownloadResponse rebuilds a stored result from a database row, looking each column up by
 * name. mWebDocument.httpRequest performs one GET or POST with HttpWebRequest and copies the
 * response metadata. It keeps the body either as UTF-16LE text or as raw bytes, and records any
 * failure in LastException instead of throwing. mWebDocumentRequestSettings optionally tunes that
 * request, while ClientRequest, SaveRequest and debugStatus carry identifiers, a request paired
 * with its result, and thread and queue counters for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Net;

namespace mDownloaderService
{
    //! Result container for a downloaded file
    [Serializable()]
    public class DownloadResponse
    {
        /// <summary>
        /// Failure means only that Error is non-null; IsComplete turns true once either an error or
        /// content is present, so a result with neither reads as still pending.
        /// </summary>
        public bool IsFailed { get { return null != Error; } }
        public bool IsComplete { get { return null != Error || null != Content; } }
        public double Duration; /*!< In seconds */
        public DateTime LastUpdate;

        public string Content;
        public string ContentType;
        public Int64 ContentLength;
        /// <summary>
        /// Encoding is not XML-serializable, so it is skipped; because ContentType keeps only the
        /// media type, the charset is lost after an XML round trip.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Encoding CharacterSet;

        /// <summary>
        /// Neither constructor fills this from data: the default constructor sets 0 and the reader
        /// constructor leaves it at 0.
        /// </summary>
        public Int64 Length; /*!< Of the result. In bytes */

        public String[] Headers; /*!< HTTP Headers */

        public String Error; /*!< Error message, if any */

        public DownloadResponse()
        {
            Length = 0;
        }

        /// <summary>
        /// Reads the reader's current row without calling Read, so the caller must position the
        /// reader first; a field is copied only when its column exists and is not DBNull, and
        /// otherwise keeps its default.
        /// </summary>
        public DownloadResponse(DbDataReader reader)
        {
            // With no rows every field keeps its default, so IsComplete and IsFailed are both
            // false.
            if (false == reader.HasRows)
                return;

            // Names are collected once so each lookup below is a case-sensitive IndexOf that
            // yields -1 for an absent column.
            List<string> fields = new List<string>(); // to get index

            for (int i = 0; i < reader.FieldCount; i++) fields.Add(reader.GetName(i));

            int idx = 0;

            if (-1 != (idx = fields.IndexOf("call_content_type")) && !reader.IsDBNull(idx))
            {
                // For "text/html; charset=utf-8" the split gives "text/html" and " charset=utf-8";
                // ContentType becomes "text/html" and the loop below selects UTF-8.
                String[] data = reader.GetString(idx).Split(';');
                ContentType = data[0].Trim();

                if (data.Length > 1)
                {
                    String[] parameter;
                    // The indexed Where skips element 0, the media type, and the loop stops at the
                    // first charset parameter found.
                    foreach (string sp in data.Where<string>((string sp, int index) => 0 != index))
                    {
                        // Splitting into at most two parts keeps any '=' inside the value; the
                        // name is trimmed and lower-cased, so "Charset" also matches.
                        parameter = sp.Trim().Split(new char[] { '=' }, 2);
                        if (2 == parameter.Length && "charset" == parameter[0].Trim().ToLower())
                        {
                            CharacterSet = Encoding.GetEncoding(parameter[1]);
                            break;
                        }
                    }
                }
            }

            if (-1 != (idx = fields.IndexOf("call_content_length")) && !reader.IsDBNull(idx))
                ContentLength = reader.GetInt64(idx);

            if (-1 != (idx = fields.IndexOf("call_content")) && !reader.IsDBNull(idx))
                Content = reader.GetString(idx);

            // One entry per stored header line.
            if (-1 != (idx = fields.IndexOf("call_header")) && !reader.IsDBNull(idx))
                Headers = reader.GetString(idx).Split('\n');

            if (-1 != (idx = fields.IndexOf("call_error")) && !reader.IsDBNull(idx))
                Error = reader.GetString(idx);

            if (-1 != (idx = fields.IndexOf("duration")) && !reader.IsDBNull(idx))
                Duration = reader.GetDouble(idx);

            if (-1 != (idx = fields.IndexOf("last_update")) && !reader.IsDBNull(idx))
                LastUpdate = reader.GetDateTime(idx);
        }
    }

    //! From the Client (\ref mDownloader) to the Web-service (\ref LoadManager)
    /*!
        Store response
    */
    [Serializable()]
    public class SaveRequest
    {
        public ClientRequest request;
        public mWebDocument response;

        public SaveRequest(ClientRequest request, mWebDocument response)
        {
            this.request = request;
            this.response = response;
        }

        public SaveRequest()
        {
            this.response = null;
            this.request = null;
        }
    }

    //! Client requests
    [Serializable()]
    public class ClientRequest
    {
        public long callId;
        public long urlId;
        public DownloadRequest request;

        public ClientRequest()
        {
            callId = urlId = 0;
            this.request = null;
        }

        /// <summary>
        /// callId and urlId stay 0 here; the three-argument constructor chains through this one and
        /// then sets them.
        /// </summary>
        public ClientRequest(DownloadRequest request)
        {
            this.request = request;
        }

        public ClientRequest(long callId, long urlId, DownloadRequest request)
            : this(request)
        {
            this.callId = callId;
            this.urlId = urlId;
        }
    }

    //! Settings for a request
    /*!
     * The only mandatory field is Timeout
     */
    [Serializable()]
    public class mWebDocumentRequestSettings
    {
        public WebProxy Proxy;
        /// <summary>
        /// The field initializers repeat the defaults that init assigns, so every constructor
        /// yields redirects on and three redirects unless told otherwise.
        /// </summary>
        public Boolean AllowAutoRedirect = true;
        public Int32 MaximumAutomaticRedirections = 3;
        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds, so the default 100000 is 100 seconds.
        /// </summary>
        public Int32 Timeout = 100000;

        public mWebDocumentRequestSettings()
        {
            init(null, true, 3, 100000);
        }

        public mWebDocumentRequestSettings(Boolean allowAutoRedirect, Int32 maxRedirects)
        {
            init(null, allowAutoRedirect, maxRedirects, 100000);
        }

        public mWebDocumentRequestSettings(Boolean allowAutoRedirect, Int32 maxRedirects, Int32 timeout)
        {
            init(null, allowAutoRedirect, maxRedirects, timeout);
        }

        public mWebDocumentRequestSettings(IWebProxy proxy, Boolean allowAutoRedirect, Int32 maxRedirects)
        {
            init(proxy, allowAutoRedirect, maxRedirects, 100000);
        }

        public mWebDocumentRequestSettings(IWebProxy proxy, Boolean allowAutoRedirect, Int32 maxRedirects, Int32 timeout)
        {
            init(proxy, allowAutoRedirect, maxRedirects, timeout);
        }

        /// <summary>
        /// Every constructor funnels through here; overloads without a timeout pass 100000 and
        /// those without a proxy pass null.
        /// </summary>
        protected void init(IWebProxy proxy, Boolean allowAutoRedirect, Int32 maxRedirects, Int32 timeout)
        {
            // The field is typed WebProxy, so the proxy given must be a WebProxy or null; any
            // other IWebProxy makes the cast throw InvalidCastException.
            this.Proxy = (WebProxy)proxy;
            this.AllowAutoRedirect = allowAutoRedirect;
            this.MaximumAutomaticRedirections = maxRedirects;
            this.Timeout = timeout;
        }
    }

    //! Represents a HttpWebResponse result
    [Serializable()]
    public class mWebDocument
    {

        protected enum method { Get, Post }
        private Exception _LastException;
        private string _ContentEncoding;
        private Encoding _CharacterSet;
        private string _CharacterSetName;
        private Boolean _WasCharacterSetConverted;
        private long _ContentLength;
        private string _ContentType;
        private CookieCollection _Cookies;
        private WebHeaderCollection _Headers;
        /// <summary>
        /// Holds UTF-16LE text when the text path ran, otherwise the response bytes as received.
        /// </summary>
        private byte[] document;
        private TimeSpan _Duration;
        private Boolean _IsFromCache;
        private Boolean _IsMutuallyAuthenticated;
        private DateTime _LastModified;
        private String _Method;
        private Version _ProtocolVersion;
        private Uri _ResponseUri;
        private String _Server;
        private HttpStatusCode _StatusCode;
        private String _StatusDescription;

        public Exception LastException { get { return _LastException; } }

        /// <summary>
        /// Only reports that no exception was recorded; an HTTP error status such as 404 raises a
        /// WebException, so Success is false then too.
        /// </summary>
        public Boolean Success { get { return null == _LastException; } }

        public String ContentEncoding { get { return _ContentEncoding; } }

        //! This is the character set of the result. UTF-8, UTF-16 etc.
        public Encoding CharacterSet { get { return _CharacterSet; } }

        //! Input the encoding of the body (result) if available
        public String CharacterSetName { get { return _CharacterSetName; } }

        public Boolean HasCharacterSet { get { return !String.IsNullOrEmpty(_CharacterSetName); } }

        //! Wether or not the encoding on the body (result) is available AND supported by .NET
        public Boolean HasSupportedCharacterSet { get { return null != _CharacterSet; } }

        //! Was the character set converted
        /*!
         * If the result is encoded in UTF-16(LE) (which is the only supported encoding by .NET)
         * then this will be false too
         */
        public Boolean WasCharacterSetConverted { get { return _WasCharacterSetConverted; } }

        public long ContentLength { get { return _ContentLength; } }

        public String ContentType { get { return _ContentType; } }

        //! Is the result a text document (text/htm etc.)
        public Boolean IsTextContentType { get { return !String.IsNullOrEmpty(_ContentType) && _ContentType.StartsWith("text/"); } }

        public CookieCollection Cookies { get { return _Cookies; } }

        //! Http headers
        public WebHeaderCollection Headers { get { return _Headers; } }

        //! This is the document downloaded
        public byte[] Body { get { return document; } }

        //! Return the body as UTF-8
        public byte[] BodyUtf8 { get { return Encoding.Convert(Encoding.Unicode, Encoding.UTF8, document); } }

        /// <summary>
        /// Decodes Body as UTF-16LE, which matches how the text path stores it; a body kept as raw
        /// bytes is read as UTF-16 all the same.
        /// </summary>
        public override string ToString()
        {
            return Encoding.Unicode.GetString(document);
        }

        public TimeSpan Duration { get { return _Duration; } }

        public Boolean IsFromCache { get { return _IsFromCache; } }

        public Boolean IsMutuallyAuthenticated { get { return _IsMutuallyAuthenticated; } }

        public DateTime LastModified { get { return _LastModified; } }

        public String Method { get { return _Method; } }

        public Version ProtocolVersion { get { return _ProtocolVersion; } }

        //! The document URI
        public Uri ResponseUri { get { return _ResponseUri; } }

        public String Server { get { return _Server; } }

        public HttpStatusCode StatusCode { get { return _StatusCode; } }

        public String StatusDescription { get { return _StatusDescription; } }

        /// <summary>
        /// Private, so instances come only from httpRequest via the httpGet and httpPost overloads.
        /// </summary>
        private mWebDocument()
        { }

        /// <summary>
        /// The string overloads build the Uri before httpRequest runs, so a malformed address
        /// throws UriFormatException to the caller instead of landing in LastException.
        /// </summary>
        public static mWebDocument httpGet(String uri)
        {
            return mWebDocument.httpRequest(method.Get, new Uri(uri), null, null);
        }

        /// <summary>
        /// A null postData sends a POST with no body and no Content-Length set.
        /// </summary>
        public static mWebDocument httpPost(String uri, byte[] postData)
        {
            return mWebDocument.httpRequest(method.Post, new Uri(uri), postData, null);
        }

        public static mWebDocument httpGet(Uri uri)
        {
            return mWebDocument.httpRequest(method.Get, uri, null, null);
        }

        public static mWebDocument httpPost(Uri uri, byte[] postData)
        {
            return mWebDocument.httpRequest(method.Post, uri, postData, null);
        }

        public static mWebDocument httpGet(String uri, mWebDocumentRequestSettings settings)
        {
            return mWebDocument.httpRequest(method.Get, new Uri(uri), null, settings);
        }

        public static mWebDocument httpPost(String uri, byte[] postData, mWebDocumentRequestSettings settings)
        {
            return mWebDocument.httpRequest(method.Post, new Uri(uri), postData, settings);
        }

        public static mWebDocument httpGet(Uri uri, mWebDocumentRequestSettings settings)
        {
            return mWebDocument.httpRequest(method.Get, uri, null, settings);
        }

        public static mWebDocument httpPost(Uri uri, byte[] postData, mWebDocumentRequestSettings settings)
        {
            return mWebDocument.httpRequest(method.Post, uri, postData, settings);
        }

        //! Wrapper method to receive Http[Get|Post]
        protected static mWebDocument httpRequest(method httpMethod, Uri uri, byte[] requestData, mWebDocumentRequestSettings settings)
        {
            // Works in two guarded phases: building and sending the request, where a failure
            // returns a document holding only the exception and requested URI, then reading the
            // response, where a failure is stored and the partly filled document is still
            // returned.
            mWebDocument doc = new mWebDocument();
            HttpWebRequest httpRequest; HttpWebResponse httpResponse = null;

            // Taken before the request is built, so Duration includes connection setup and, for
            // POST, the body upload.
            DateTime start = DateTime.Now;
            // Set early so a failed document still reports the requested address; a successful
            // response replaces it with the final URI after any redirects.
            doc._ResponseUri = uri;

            try
            {
                httpRequest = (HttpWebRequest)HttpWebRequest.Create(uri);

                // Without settings the HttpWebRequest defaults apply; with settings, the proxy is
                // replaced only when one is given.
                if (null != settings)
                {
                    if (null != settings.Proxy)
                        httpRequest.Proxy = settings.Proxy;

                    httpRequest.MaximumAutomaticRedirections = settings.MaximumAutomaticRedirections;
                    httpRequest.AllowAutoRedirect = settings.AllowAutoRedirect;
                    httpRequest.Timeout = settings.Timeout;
                }

                if (method.Post == httpMethod)
                {
                    httpRequest.Method = "POST";
                    // Every POST is labelled form-encoded, whatever postData holds.
                    httpRequest.ContentType = "application/x-www-form-urlencoded";
                }
                else
                {
                    httpRequest.Method = "GET";
                }

                // GetRequestStream opens the connection and sends the body here, so failures
                // during upload land in the first catch.
                if (null != requestData)
                {
                    httpRequest.ContentLength = requestData.Length;
                    using (Stream streamWriter = httpRequest.GetRequestStream())
                    {
                        streamWriter.Write(requestData, 0, requestData.Length);
                    }
                }

                // HttpWebResponse.Cookies is only filled when the request has a CookieContainer,
                // so it must be assigned before GetResponse.
                httpRequest.CookieContainer = new CookieContainer();
            }
            catch (Exception ex)
            {
                doc._LastException = ex;
                return doc;
            }

            Stream dataStream;
            try
            {
                // GetResponse throws WebException for error statuses as well as network faults;
                // both are handled by the catch blocks below.
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                DateTime lap = DateTime.Now;

                doc._ContentEncoding = httpResponse.ContentEncoding; // not reliable
                doc._ContentLength = httpResponse.ContentLength;
                doc._ContentType = httpResponse.ContentType;
                doc._Headers = httpResponse.Headers;
                doc._Cookies = httpResponse.Cookies;
                // Time until the headers arrived; it is replaced by the full time once the body is
                // read, so it stays header-only if reading the body fails.
                doc._Duration = lap - start;

                doc._CharacterSetName = httpResponse.CharacterSet;
                doc._Cookies = httpResponse.Cookies;
                doc._Headers = httpResponse.Headers;
                doc._IsFromCache = httpResponse.IsFromCache; // not reliable
                // Mono does not implement IsMutuallyAuthenticated; it stays false there.
                try { doc._IsMutuallyAuthenticated = httpResponse.IsMutuallyAuthenticated; }
                catch (NotImplementedException) { }
                doc._LastModified = httpResponse.LastModified;
                doc._Method = httpResponse.Method;
                doc._ProtocolVersion = httpResponse.ProtocolVersion;
                doc._ResponseUri = httpResponse.ResponseUri;
                doc._Server = httpResponse.Server;
                doc._StatusCode = httpResponse.StatusCode;
                doc._StatusDescription = httpResponse.StatusDescription;

                // An unknown or malformed charset name leaves CharacterSet null, so
                // HasCharacterSet can be true while HasSupportedCharacterSet is false, which sends
                // the body down the byte path.
                if (!String.IsNullOrEmpty(doc._CharacterSetName))
                {
                    try
                    {
                        doc._CharacterSet = Encoding.GetEncoding(doc._CharacterSetName);
                    }
                    catch (ArgumentException)
                    {
                        // unsupported or malformed character encoding on web-page
                        // should be rare but it happens!
                    }
                }

                // Text is decoded only for a text/ type with a usable charset; "text/html" without
                // a charset, or "image/png", is copied byte for byte, and StartsWith is
                // case-sensitive, so "Text/html" is too.
                if (doc.IsTextContentType && doc.HasSupportedCharacterSet)
                {
                    dataStream = httpResponse.GetResponseStream();
                    StreamReader reader = new StreamReader(dataStream, doc.CharacterSet);
                    String raw_html = reader.ReadToEnd();
                    reader.Close();

                    // Encoding.Unicode is UTF-16LE; when the page already uses it, the decoded
                    // string is re-encoded as is and no conversion is flagged.
                    if (Encoding.Unicode.Equals(doc.CharacterSet))
                    {
                        doc._WasCharacterSetConverted = false;
                        doc.document = Encoding.Unicode.GetBytes(raw_html);
                    }
                    else
                    {
                        // The string is encoded back into the page charset and then converted to
                        // UTF-16LE, so Body is UTF-16LE in both branches; the flag records only
                        // that the source charset differed.
                        doc._WasCharacterSetConverted = true;
                        doc.document = Encoding.Convert(
                            doc.CharacterSet, Encoding.Unicode, doc.CharacterSet.GetBytes(raw_html));
                    }

                }
                else
                {
                    doc._WasCharacterSetConverted = false;
                    dataStream = httpResponse.GetResponseStream();
                    BinaryReader reader = new BinaryReader(dataStream);
                    MemoryStream writer = new MemoryStream();

                    // BinaryReader.ReadBytes returns fewer bytes than asked only at end of stream,
                    // so a short chunk ends the loop: a 10000-byte body reads 4096, 4096 and 1808,
                    // while an 8192-byte body needs a third, empty read.
                    int maxSize = 4096; byte[] chunk;
                    do
                    {
                        chunk = reader.ReadBytes(maxSize);
                        writer.Write(chunk, 0, chunk.Length);
                    }
                    while (chunk.Length == maxSize);

                    reader.Close();

                    doc.document = writer.ToArray();
                }

                DateTime end = DateTime.Now;
                doc._Duration = end - start;
            }
            catch (WebException ex)
            {
                doc._LastException = ex;

                // Only a ProtocolError carries an HTTP response, such as a 404; its status is
                // copied and the response closed, while other statuses such as a timeout leave
                // StatusCode at its default.
                if (WebExceptionStatus.ProtocolError == ex.Status)
                {
                    doc._StatusCode = ((HttpWebResponse)ex.Response).StatusCode; // not reliable
                    doc._StatusDescription = ((HttpWebResponse)ex.Response).StatusDescription; // not reliable
                    ex.Response.Close();
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as an IO error while reading the body, is stored the
                // same way; fields filled before it stay set.
                doc._LastException = ex;
            }
            finally
            {
                // httpResponse is only assigned when GetResponse succeeded, so this closes it on
                // success and on a later failure alike.
                if (null != httpResponse)
                {
                    httpResponse.Close();
                    httpResponse = null;
                }
            }

            return doc;
        }
    }

    //! Status of service's threads and upload/download counters
    [Serializable()]
    public class debugStatus
    {
        /// <summary>
        /// One flag per worker; ToString shows a busy worker as the spinner character and an idle
        /// one as '.'.
        /// </summary>
        public bool[] downloadThreads;
        public int downloadQueue;

        public bool[] writerThreads;
        public int writerQueue;

        public int clientThreads;

        public int writerCounter;
        public int downloadCounter;
        public int clientCounter;

        public TimeSpan upTime;

        /// <summary>
        /// Static, so the spinner position is shared by all instances and advances once per
        /// ToString call on any of them.
        /// </summary>
        static char[] charFlag = { '-', '\\', '|', '/' };
        static int charFlagIdx = 0;

        #region Ctors

        public debugStatus()
        {
        }

        /// <summary>
        /// Only this constructor creates the thread arrays that ToString enumerates, so an instance
        /// from the parameterless constructor needs them assigned first.
        /// </summary>
        public debugStatus(int nbDownloads, int nbWriters)
        {
            downloadThreads = new bool[nbDownloads];
            downloadQueue = 0;
            for (int i = 0; i < downloadThreads.Length; i++)
                downloadThreads[i] = false;

            writerThreads = new bool[nbWriters];
            writerQueue = 0;
            for (int i = 0; i < writerThreads.Length; i++)
                writerThreads[i] = false;
        }
        #endregion

        public override string ToString()
        {
            // Incremented before use, so starting from 0 the first call shows '\\', then '|', '/',
            // '-', repeating every four calls.
            charFlagIdx++;
            if (charFlagIdx >= charFlag.Length)
                charFlagIdx = 0;

            char displayChar = charFlag[charFlagIdx];

            System.Text.StringBuilder sb = new StringBuilder();

            sb.AppendLine("Service's Up-time: " + upTime.ToString());

            sb.AppendLine("Downloader Threads:");
            foreach (bool v in downloadThreads) sb.Append(v ? displayChar : '.');
            sb.AppendLine(String.Empty);
            // "{0,-3}" left-aligns the value in a three-character column; the counters below use
            // five.
            sb.AppendLine("Download Queue: " + String.Format("{0,-3}", downloadQueue)); sb.AppendLine(String.Empty);

            sb.AppendLine("Writer Threads:");
            foreach (bool v in writerThreads) sb.Append(v ? displayChar : '.');
            sb.AppendLine(String.Empty);
            sb.AppendLine("Writer queue:    " + String.Format("{0,-3}", writerQueue)); sb.AppendLine(String.Empty);

            sb.AppendLine("Client Threads:  " + String.Format("{0,-3}", clientThreads)); sb.AppendLine(String.Empty);

            sb.AppendLine("Download count:  " + String.Format("{0,-5}", downloadCounter));
            sb.AppendLine("Writer count:    " + String.Format("{0,-5}", writerCounter));
            sb.AppendLine("Client count:    " + String.Format("{0,-5}", clientCounter));

            return sb.ToString();
        }
    }
}
