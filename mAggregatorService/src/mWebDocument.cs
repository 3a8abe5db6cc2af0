using System;
using System.Text;
using System.Net;
using System.IO;
using mWebDocumentRequestSettings = ObleNo.Net.WebDocumentRequestSettings;

namespace mAggregatorService
{
    [Serializable]
    public class mWebDocument
    {
        /// <summary>
        /// If you want to know what went wrong with last operation.
        /// </summary>
        private Exception _LastException = null;

        /// <summary>
        /// How does HTTP server say it encoded document? (without curt marks)
        /// </summary>
        private string _ContentEncoding = null;

        private Encoding _CharacterSet = null;

        private string _CharacterSetName = null;

        private bool _WasCharacterSetConverted = false;

        private long _ContentLength;

        private string _ContentType = null;

        private CookieCollection _Cookies = null;

        private WebHeaderCollection _Headers = null;

        /// <summary>
        /// And what the document is all about?
        /// </summary>
        private byte[] document = null;

        private TimeSpan _Duration;

        private bool _IsFromCache;

        private bool _IsMutuallyAuthenticated = false;

        private DateTime _LastModified;

        private string _Method;

        private Version _ProtocolVersion;

        private Uri _ResponseUri;

        private string _Server;

        private HttpStatusCode _StatusCode;

        private string _StatusDescription;

        /// <summary>
        /// When there is error condition it stores an exception.
        /// </summary>
        public Exception LastException
        {
            get { return this._LastException; }
        }

        /// <summary>
        /// Whether last operation was successful(ish). Successful(ish) means that 
        /// no exceptions were raised doing the request, but the document may not 
        /// have been decoded.
        /// </summary>
        public bool Success
        {
            // True even for a non-2xx status that did not throw, and even if the body was left
            // undecoded.
            get { return (null == this._LastException); }
        }

        /// <summary>
        /// How does HTTP server say it encoded document? (without curt marks)
        /// </summary>
        public string ContentEncoding
        {
            get { return this._ContentEncoding; }
        }

        /// <summary>
        /// What character set are we going to assume when decoding requested document?
        /// </summary>
        public Encoding CharacterSet
        {
            get { return this._CharacterSet; }
        }

        /// <summary>
        /// What character set are we going to assume when decoding requested document?
        /// </summary>
        public string CharacterSetName
        {
            get { return this._CharacterSetName; }
        }

        /// <summary>
        /// Character set reported by server in an HTTP response header
        /// </summary>
        public bool HasCharacterSet
        {
            get { return !string.IsNullOrEmpty(this._CharacterSetName); }
        }

        /// <summary>
        /// Character set used for decoding tells whether we 
        /// managed to find a character decoding to convert and whether we 
        /// managed to use it.
        /// </summary>
        public bool HasSupportedCharacterSet
        {
            // Null when the named charset is unknown to Encoding.GetEncoding or when non-text
            // content had no charset name.
            get { return (null != this._CharacterSet); }
        }

        public bool WasCharacterSetConverted
        {
            get { return this._WasCharacterSetConverted; }
        }

        public long ContentLength
        {
            get { return this._ContentLength; }
        }

        public string ContentType
        {
            get { return this._ContentType; }
        }

        public bool IsTextContentType
        {
            get
            {
                // A null or empty Content-Type is never text; the charset fallback treats it
                // separately through HasContentType.
                if (string.IsNullOrEmpty(this._ContentType)) return false;

                // Media types are matched in any letter case.
                if (this._ContentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)) return true;

                // The media type alone is compared, without parameters such as "; charset=".
                switch (this._ContentType.Split(';')[0].Trim().ToLower())
                {
                    // fact: RSS documents are XML

                    case "application/rss+xml": return true;
                    case "application/rdf+xml": return true;
                    case "application/atom+xml": return true;
                    case "application/xml": return true;
                }

                return false;
            }
        }

        public bool HasContentType
        {
            get
            {
                if (string.IsNullOrEmpty(this._ContentType)) return false;


                return true;
            }
        }

        public CookieCollection Cookies
        {
            get { return this._Cookies; }
        }

        public WebHeaderCollection Headers
        {
            get { return this._Headers; }
        }

        /// <summary>
        /// Raw data of the document retrieved. WATCH OUT! Memory occupied.
        /// </summary>
        public byte[] ContentBytes
        {
            get { return this.document; }
        }

        /// <summary>
        /// Raw data of the document retrieved. WATCH OUT! Memory occupied.
        /// </summary>
        public byte[] ContentBytes_Utf8Encoded
        {
            // Assumes document holds UTF-16 bytes, which only holds for text content; raw binary
            // content gives meaningless output.
            get { return Encoding.Convert(Encoding.Unicode, Encoding.UTF8, this.document); }
        }

        /// <summary>
        /// Raw data of the document retrieved. WATCH OUT! Memory occupied.
        /// </summary>
        public byte[] ContentBytes_FixedFromUtf8
        {
            // Round-trips the UTF-8 reading of the stored bytes back into UTF-16 bytes.
            get { return Encoding.Unicode.GetBytes(this.ContentString_FixedFromUTF8); }
        }

        /// <summary>
        /// Raw data of the document retrieved. WATCH OUT! Memory occupied.
        /// </summary>
        public byte[] ContentBytes_ASCIIEncoded
        {
            // Characters outside ASCII become '?' in the result.
            get { return Encoding.Convert(Encoding.Unicode, Encoding.ASCII, this.document); }
        }

        /// <summary>
        /// Raw data of the document retrieved. WATCH OUT! Memory occupied.
        /// </summary>
        public byte[] ContentBytes_FixedFromASCII
        {
            get { return Encoding.Unicode.GetBytes(this.ContentString_FixedFromASCII); }
        }

        /// <summary>
        /// Document retrieved in text form in assumed correct character set
        /// unless there was a documented mismatch. For diagnosing character set
        /// issues find <code>ContentString_FixedFromUTF8</code> and 
        /// <code>ContentString_FixedFromASCII</code>.
        /// 
        /// WATCH OUT! Watch out! Extra memory occupied.
        /// </summary>
        public string ContentString
        {
            get
            {
                if (this.document == null) return null;

                // the document was produced and stored from strings of 
                // .NET's native UTF-16 Unicode encoding so now we return 
                // that back to string
                return Encoding.Unicode.GetString(this.document);
            }
        }

        /// <summary>
        /// Document retrieved in text form in character set that assume the document is.
        /// 
        /// WATCH OUT! Extra memory occupied.
        /// </summary>
        public string ContentString_FixedFromASCII
        {
            get
            {
                if (this.document == null) return null;

                // the document was produced and stored from strings of 
                // .NET's native UTF-16 Unicode encoding so now we return 
                // that using the nominated character decoding back to string
                return Encoding.ASCII.GetString(this.document);
            }
        }

        /// <summary>
        /// Document retrieved in text form in character set that assume the document is.
        /// 
        /// WATCH OUT! Extra memory occupied.
        /// </summary>
        public string ContentString_FixedFromUTF8
        {
            get
            {
                if (this.document == null) return null;

                // the document was produced and stored from strings of 
                // .NET's native UTF-16 Unicode encoding so now we return 
                // that using the nominated character decoding back to string
                return Encoding.UTF8.GetString(this.document);
            }
        }

        public override string ToString()
        {
            return this.ContentString;
        }

        public TimeSpan Duration
        {
            get { return this._Duration; }
        }

        public bool IsFromCache
        {
            get { return this._IsFromCache; }
        }

        public bool IsMutuallyAuthenticated
        {
            get { return this._IsMutuallyAuthenticated; }
        }

        public DateTime LastModified
        {
            get { return this._LastModified; }
        }

        public string Method
        {
            get { return this._Method; }
        }

        public Version ProtocolVersion
        {
            get { return this._ProtocolVersion; }
        }

        public Uri ResponseUri
        {
            get { return this._ResponseUri; }
        }

        public string Server
        {
            get { return this._Server; }
        }

        public HttpStatusCode StatusCode
        {
            get { return this._StatusCode; }
        }

        public string StatusDescription
        {
            get { return this._StatusDescription; }
        }

        /// <summary>
        /// Instances are only created through httpGet and httpPost.
        /// </summary>
        private mWebDocument()
        {
        }

        public static mWebDocument httpGet(string uri)
        {
            return httpRequest(method.Get, new Uri(uri), null, null);
        }

        public static mWebDocument httpPost(string uri, byte[] postData)
        {
            return httpRequest(method.Post, new Uri(uri), postData, null);
        }

        public static mWebDocument httpGet(Uri uri)
        {
            return httpRequest(method.Get, uri, null, null);
        }

        public static mWebDocument httpPost(Uri uri, byte[] postData)
        {
            return httpRequest(method.Post, uri, postData, null);
        }

        public static mWebDocument httpGet(string uri, mWebDocumentRequestSettings settings)
        {
            return httpRequest(method.Get, new Uri(uri), null, settings);
        }

        public static mWebDocument httpPost(string uri, byte[] postData, mWebDocumentRequestSettings settings)
        {
            return httpRequest(method.Post, new Uri(uri), postData, settings);
        }

        public static mWebDocument httpGet(Uri uri, mWebDocumentRequestSettings settings)
        {
            return httpRequest(method.Get, uri, null, settings);
        }

        public static mWebDocument httpPost(Uri uri, byte[] postData, mWebDocumentRequestSettings settings)
        {
            return httpRequest(method.Post, uri, postData, settings);
        }

        protected enum method { Get, Post };

        /// <summary>
        /// Never throws for request or response failures; errors are reported through LastException
        /// and Success.
        /// </summary>
        protected static mWebDocument httpRequest
            (method httpMethod, Uri uri, byte[] requestData, mWebDocumentRequestSettings settings)
        {
            mWebDocument resultDocument = new mWebDocument();

            HttpWebRequest request;

            HttpWebResponse response = null;

            DateTime t0 = DateTime.Now;

            // Preset so a failed request still reports which URI was tried; replaced by the final
            // URI after redirects on success.
            resultDocument._ResponseUri = uri;

            // create request
            try
            {
                request = (HttpWebRequest)WebRequest.Create(uri);

                // need a sensible user agent string or properties are empty
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
                request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

                // apply settings
                if (settings != null)
                {
                    if (settings.Proxy != null) request.Proxy = (IWebProxy)settings.Proxy;
                    request.MaximumAutomaticRedirections = settings.MaximumAutomaticRedirections;
                    request.AllowAutoRedirect = settings.AllowAutoRedirect;
                    request.Timeout = settings.Timeout;
                }

                // POST if we really complement GET
                if (method.Post == httpMethod)
                {
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                }
                else
                {
                    request.Method = "GET";
                }

                // send optional data if we have some (ie. if it is POST)
                if (requestData != null)
                {
                    // Request data is sent whenever it is non-null, even for GET.
                    request.ContentLength = requestData.Length;

                    using (System.IO.Stream outStream = request.GetRequestStream())
                    {
                        outStream.Write(requestData, 0, requestData.Length);
                    }
                }

                // cookie container so that responses with cookies wont throw 
                // an exception
                request.CookieContainer = new CookieContainer();
            }
            catch (Exception ex)
            {
                // Any failure while building or sending the request returns a document holding
                // only the exception and the requested URI.
                resultDocument._LastException = ex;

                return resultDocument;
            }

            // make the request and retrieve response data
            try
            {
                response = (HttpWebResponse)request.GetResponse();

                DateTime t1 = DateTime.Now;

                resultDocument._ContentEncoding = response.ContentEncoding;
                resultDocument._ContentLength = response.ContentLength;
                resultDocument._ContentType = response.ContentType;
                resultDocument._Headers = response.Headers;
                resultDocument._Cookies = response.Cookies;
                // Provisional value covering only the wait for headers; overwritten once the body
                // has been read.
                resultDocument._Duration = t1 - t0;
                resultDocument._CharacterSetName = response.CharacterSet;

                // The server's ISO-8859-1 may be a default rather than a declaration, so for
                // anything but text/html the name is replaced by UTF-8 unless some header value
                // actually mentions iso-8859-1.
                if ("ISO-8859-1" == response.CharacterSet && !response.ContentType.StartsWith("text/html"))
                {
                    bool hasContentTypeDefinition = false;

                    // Loop through the response headers and search for the content type header
                    for (int i = 0; i < ((WebHeaderCollection)response.Headers).Count; i++)
                        if (((WebHeaderCollection)response.Headers)[i].ToString().ToLower().Contains("iso-8859-1"))
                            hasContentTypeDefinition = true;

                    // This is not a text document with a charset declared in the headers
                    if (!hasContentTypeDefinition) resultDocument._CharacterSetName = "UTF-8";
                }

                resultDocument._Cookies = response.Cookies;
                resultDocument._Headers = response.Headers;
                resultDocument._IsFromCache = response.IsFromCache;
                // Mono does not implement IsMutuallyAuthenticated; it stays false there.
                try { resultDocument._IsMutuallyAuthenticated = response.IsMutuallyAuthenticated; }
                catch (NotImplementedException) { }
                resultDocument._LastModified = response.LastModified;
                resultDocument._Method = response.Method;
                resultDocument._ProtocolVersion = response.ProtocolVersion;
                resultDocument._ResponseUri = response.ResponseUri;
                resultDocument._Server = response.Server;
                resultDocument._StatusCode = response.StatusCode;
                resultDocument._StatusDescription = response.StatusDescription;

                if (!string.IsNullOrEmpty(resultDocument._CharacterSetName))
                {
                    try
                    {
                        resultDocument._CharacterSet = Encoding.GetEncoding(resultDocument._CharacterSetName);
                    }
                    catch (ArgumentException)
                    {
                        // there will be no _CharacterSet object
                    }
                }
                // set default character set decoding if not supplied 
                // (normally this would only happen if there is no 
                // Content-Type accompanying the content type the decoding can 
                // only be applied if content is text and by, now, we know that the 
                // character decoding wasn't provided)
                else if (!resultDocument.HasContentType || resultDocument.IsTextContentType)
                    resultDocument._CharacterSet = Encoding.UTF8;

                // Only text with a usable decoder is read as a string; everything else, including
                // text whose charset name GetEncoding rejected, is stored as raw bytes.
                if (resultDocument.IsTextContentType && resultDocument.HasSupportedCharacterSet)
                    using (Stream serverResponse = response.GetResponseStream())
                    {
                        StreamReader responseReader =
                            new StreamReader(serverResponse, resultDocument.CharacterSet);

                        string responseText = responseReader.ReadToEnd();

                        responseReader.Close();

                        // Text is always stored as UTF-16 bytes, so ContentString can decode
                        // document with Encoding.Unicode regardless of the charset the server
                        // used.
                        if (Encoding.Unicode.Equals(resultDocument.CharacterSet))
                        {
                            resultDocument._WasCharacterSetConverted = false;
                            resultDocument.document = Encoding.Unicode.GetBytes(responseText);
                        }
                        else
                        {
                            resultDocument._WasCharacterSetConverted = true;
                            resultDocument.document =
                                Encoding.Convert
                                (resultDocument.CharacterSet,
                                    Encoding.Unicode,
                                    resultDocument.CharacterSet.GetBytes(responseText));
                        }
                    }
                else
                {
                    resultDocument._WasCharacterSetConverted = false;

                    Stream serverResponse = response.GetResponseStream();

                    BinaryReader responseReader = new BinaryReader(serverResponse);

                    MemoryStream bytestream = new MemoryStream();

                    int chunkSize = 4096;

                    byte[] chunk;

                    // ReadBytes returns fewer than chunkSize bytes only at end of stream, so a
                    // short chunk ends the loop; an empty body yields a single zero-length chunk
                    // and an empty array.
                    do
                    {
                        chunk = responseReader.ReadBytes(chunkSize);

                        bytestream.Write(chunk, 0, chunk.Length);
                    }
                    while (chunk.Length == chunkSize);

                    responseReader.Close();

                    resultDocument.document = bytestream.ToArray();
                }

                // close correctly opened resources
                // -- serverResponse in if block
                // -- mainly response through finally block

                DateTime t2 = DateTime.Now;

                // assign the Duration
                resultDocument._Duration = t2 - t0;
            }
            catch (WebException ex)
            {
                resultDocument._LastException = ex;

                // With ProtocolError the server did answer, so ex.Response carries the status code
                // and description; other failures leave them at their defaults.
                if (WebExceptionStatus.ProtocolError == ex.Status)
                {
                    resultDocument._StatusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    resultDocument._StatusDescription = ((HttpWebResponse)ex.Response).StatusDescription;
                    ex.Response.Close();
                }
            }
            catch (Exception ex)
            {
                resultDocument._LastException = ex;
            }
            finally
            {
                // Closing the response here releases the connection on success and failure alike;
                // the response is still null when GetResponse threw.
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }

            return resultDocument;
        }
    }
}
