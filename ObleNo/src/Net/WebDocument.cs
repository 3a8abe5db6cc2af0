using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using ObleNo.Diagnostics;
using ObleNo.Xml;

namespace ObleNo.Net
{
	/// <summary>
	/// Structures containing an HTTP response, HTTP content, and HTTP headers.
	/// </summary>
	[Serializable]
	public class WebDocument
	{
		#region Properties

		private Exception _LastException;
		/// <summary/>
		public Exception LastException { get { return _LastException; } }
		/// <summary/>
		public Boolean Success { get { return (null == _LastException); } }

		private String _ContentEncoding;
		/// <summary/>
		public String ContentEncoding { get { return _ContentEncoding; } }

		private Encoding _CharacterSet;
		/// <summary/>
		public Encoding CharacterSet { get { return _CharacterSet; } }

		private String _CharacterSetName;
		/// <summary/>
		public String CharacterSetName { get { return _CharacterSetName; } }
		/// <summary/>
		public Boolean HasCharacterSet { get { return !String.IsNullOrEmpty(_CharacterSetName); } }
		/// <summary/>
		public Boolean HasSupportedCharacterSet { get { return null != _CharacterSet; } }

		private Boolean _WasCharacterSetConverted;
		/// <summary/>
		public Boolean WasCharacterSetConverted { get { return _WasCharacterSetConverted; } }

		private Int64 _ContentLength;
		/// <summary/>
		public Int64 ContentLength { get { return _ContentLength; } }


		private String _ContentType;
		/// <summary/>
		public String ContentType { get { return _ContentType; } }
		/// <summary/>
		public Boolean IsTextContentType
		{
			get
			{
				// Media types are matched case-insensitively.
				if (String.IsNullOrEmpty(_ContentType))
					return false;

				if (_ContentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
					return true;

				// The media type alone is compared, without parameters such as "; charset=".
				switch (_ContentType.Split(';')[0].Trim().ToLower())
				{
					case "application/rss+xml":
					case "application/rdf+xml":
					case "application/atom+xml":
					case "application/xml":
						return true;
				}

				return false;
			}
		}
		/// <summary/>
		public Boolean HasContentType
		{
			get
			{
				if (String.IsNullOrEmpty(_ContentType))
					return false;

				return true;
			}
		}

		private CookieCollection _Cookies;
		/// <summary/>
		public CookieCollection Cookies { get { return _Cookies; } }

		private WebHeaderCollection _Headers;
		/// <summary/>
		public WebHeaderCollection Headers { get { return _Headers; } }

		private Byte[] document;
		/// <summary/>
		public Byte[] ContentBytes { get { return document; } }

		/// <summary/>
		public Byte[] ContentBytes_Utf8Encoded { get { return Encoding.Convert(Encoding.Unicode, Encoding.UTF8, document); } }

		/// <summary/>
		public Byte[] ContentBytes_FixedFromUtf8 { get { return Encoding.Unicode.GetBytes(this.ContentString_FixedFromUTF8); } }

		/// <summary/>
		public Byte[] ContentBytes_ASCIIEncoded { get { return Encoding.Convert(Encoding.Unicode, Encoding.ASCII, document); } }

		/// <summary/>
		public Byte[] ContentBytes_FixedFromASCII { get { return Encoding.Unicode.GetBytes(this.ContentString_FixedFromASCII); } }

		/// <summary/>
		public String ContentString
		{
			get
			{
				if (null == document)
					return null;

				return Encoding.Unicode.GetString(document);
			}
		}

		/// <summary/>
		public String ContentString_FixedFromASCII
		{
			get
			{
				if (null == document)
					return null;

				return Encoding.ASCII.GetString(document);
			}
		}

		/// <summary/>
		public String ContentString_FixedFromUTF8
		{
			get
			{
				if (null == document)
					return null;

				return Encoding.UTF8.GetString(document);
			}
		}

		/// <summary/>
		public override string ToString()
		{
			return ContentString;
		}


		private TimeSpan _Duration;
		/// <summary/>
		public TimeSpan Duration { get { return _Duration; } }

		private Boolean _IsFromCache;
		/// <summary/>
		public Boolean IsFromCache { get { return _IsFromCache; } }

		private Boolean _IsMutuallyAuthenticated;
		/// <summary/>
		public Boolean IsMutuallyAuthenticated { get { return _IsMutuallyAuthenticated; } }

		private DateTime _LastModified;
		/// <summary/>
		public DateTime LastModified { get { return _LastModified; } }

		private String _Method;
		/// <summary/>
		public String Method { get { return _Method; } }

		private Version _ProtocolVersion;
		/// <summary/>
		public Version ProtocolVersion { get { return _ProtocolVersion; } }

		private Uri _ResponseUri;
		/// <summary/>
		public Uri ResponseUri { get { return _ResponseUri; } }

		private String _Server;
		/// <summary/>
		public String Server { get { return _Server; } }

		private HttpStatusCode _StatusCode;
		/// <summary/>
		public HttpStatusCode StatusCode { get { return _StatusCode; } }

		private String _StatusDescription;
		/// <summary/>
		public String StatusDescription { get { return _StatusDescription; } }

		#endregion

		#region Construction

		private WebDocument() { }
		#endregion

		#region HTTP Methods

		/// <summary/>
		protected enum method
		{
			/// <summary/>
			Get,
			/// <summary/>
			Post
		}

		/// <summary>
		/// Make an HTTP GET request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpGet(String uri)
		{
			return httpRequest(method.Get, new Uri(uri), null, null);
		}

		/// <summary>
		/// Make an HTTP POST request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpPost(String uri, Byte[] postData)
		{
			return httpRequest(method.Post, new Uri(uri), postData, null);
		}

		/// <summary>
		/// Make an HTTP GET request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpGet(Uri uri)
		{
			return httpRequest(method.Get, uri, null, null);
		}

		/// <summary>
		/// Make an HTTP POST request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpPost(Uri uri, Byte[] postData)
		{
			return httpRequest(method.Post, uri, postData, null);
		}

		/// <summary>
		/// Make an HTTP GET request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpGet(String uri, WebDocumentRequestSettings settings)
		{
			return httpRequest(method.Get, new Uri(uri), null, settings);
		}

		/// <summary>
		/// Make an HTTP POST request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpPost(String uri, Byte[] postData, WebDocumentRequestSettings settings)
		{
			return httpRequest(method.Post, new Uri(uri), postData, settings);
		}

		/// <summary>
		/// Make an HTTP GET request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpGet(Uri uri, WebDocumentRequestSettings settings)
		{
			return httpRequest(method.Get, uri, null, settings);
		}
		/// <summary>
		/// Make an HTTP POST request.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static WebDocument httpPost(Uri uri, Byte[] postData, WebDocumentRequestSettings settings)
		{
			return httpRequest(method.Post, uri, postData, settings);
		}

		/// <summary>
		/// Make an HTTP request.
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="httpMethod"></param>
		/// <returns></returns>
		protected static WebDocument httpRequest(method httpMethod, Uri uri, Byte[] requestData, WebDocumentRequestSettings settings)
		{
			WebDocument wb = new WebDocument();
			HttpWebRequest req = null;
			HttpWebResponse rsp = null;

			// DateTime.Now is used for timing, so a clock change during the request skews
			// Duration.
			DateTime t0 = DateTime.Now;
			DateTime t1;
			DateTime t2;

			wb._ResponseUri = uri;


			try
			{
				req = (HttpWebRequest)WebRequest.Create(uri);
				if (null != settings)
				{
          if (null != settings.Proxy)
            req.Proxy = settings.Proxy;

					req.MaximumAutomaticRedirections = settings.MaximumAutomaticRedirections;
					req.AllowAutoRedirect = settings.AllowAutoRedirect;
          req.Timeout = settings.Timeout;
				}

				if (method.Post == httpMethod)
				{
					req.Method = "POST";
					req.ContentType = "application/x-www-form-urlencoded";
				}
				else
				{
					req.Method = "GET";
				}

				// Data is sent for any method that supplies it, but only POST gets the form
				// content type.
				if (null != requestData)
				{
					req.ContentLength = requestData.Length;
					using (Stream requestStream = req.GetRequestStream())
					{
						requestStream.Write(requestData, 0, requestData.Length);
					}
				}

        // This is set after the request stream is written but before GetResponse, so cookies set
        // by the response are still captured into Cookies.
        req.CookieContainer = new CookieContainer();
			}
			catch (Exception err)
			{
				// Setup failures abort the request and return at once with only ResponseUri set and
				// Success false.
				if (null != req)
					req.Abort();
				wb._LastException = err;
				return wb;
			}


			try
			{
				rsp = (HttpWebResponse)req.GetResponse();
				t1 = DateTime.Now;

				wb._ContentEncoding = rsp.ContentEncoding;
				wb._ContentLength = rsp.ContentLength;
				wb._ContentType = rsp.ContentType;

				wb._Headers = rsp.Headers;
				wb._Cookies = rsp.Cookies;
        // Time to the response headers; overwritten below with the total time including the body
        // once it has been read.
        wb._Duration = t1 - t0;


				wb._CharacterSetName = rsp.CharacterSet;

				wb._Cookies = rsp.Cookies;
				wb._Headers = rsp.Headers;
				wb._IsFromCache = rsp.IsFromCache;
				// Mono does not implement IsMutuallyAuthenticated; it stays false there.
				try { wb._IsMutuallyAuthenticated = rsp.IsMutuallyAuthenticated; }
				catch (NotImplementedException) { }
				wb._LastModified = rsp.LastModified;
				wb._Method = rsp.Method;
				wb._ProtocolVersion = rsp.ProtocolVersion;
				wb._ResponseUri = rsp.ResponseUri;
				wb._Server = rsp.Server;
				wb._StatusCode = rsp.StatusCode;
				wb._StatusDescription = rsp.StatusDescription;


				// An unrecognised charset name leaves CharacterSet null, so
				// HasSupportedCharacterSet is false and the body is kept as raw bytes.
				if (!String.IsNullOrEmpty(wb._CharacterSetName))
				{
					try
					{
						wb._CharacterSet = Encoding.GetEncoding(wb._CharacterSetName);
					}
					catch (ArgumentException)
					{
					}
				}
				//		if no content type.... then it doesn't matter.
				//		if has content type, but not text... then it doesn't matter - it won't be converted
				//		if has content type and is text... it does matter, but we can fall back on UTF-8
				else if (!wb.HasContentType || wb.IsTextContentType)
					wb._CharacterSet = Encoding.UTF8;


				// Text is stored as UTF-16 LE bytes so ContentString can decode it with
				// Encoding.Unicode; anything else, including text with an unknown charset, is
				// stored raw and ContentString will misread it.
				if (wb.IsTextContentType && wb.HasSupportedCharacterSet)
				{
					Stream content = rsp.GetResponseStream();
					StreamReader contentSr = new StreamReader(content, wb.CharacterSet);

					String unicodeTxt = contentSr.ReadToEnd();
					contentSr.Close();

					// When the response charset is already UTF-16 LE, the decoded string is stored
					// directly and WasCharacterSetConverted stays false.
					if (Encoding.Unicode.Equals(wb.CharacterSet))
					{
						wb._WasCharacterSetConverted = false;
						wb.document = Encoding.Unicode.GetBytes(unicodeTxt);
					}
					else
					{
						wb._WasCharacterSetConverted = true;
						// The text was already decoded with CharacterSet, so re-encoding it with
						// CharacterSet and converting to UTF-16 yields the same bytes as
						// Encoding.Unicode.GetBytes would; characters that CharacterSet cannot
						// encode become its replacement character.
						wb.document = Encoding.Convert(wb.CharacterSet, Encoding.Unicode, wb.CharacterSet.GetBytes(unicodeTxt));
					}
				}
				else
				{
					wb._WasCharacterSetConverted = false;
					Stream content = rsp.GetResponseStream();
					BinaryReader br = new BinaryReader(content);
					MemoryStream ms = new MemoryStream();
					int sz = 4096;
					Byte[] buffer;
					do
					{
						buffer = br.ReadBytes(sz);
						ms.Write(buffer, 0, buffer.Length);
					} while (buffer.Length == sz);

					br.Close();

					wb.document = ms.ToArray();
				}


				t2 = DateTime.Now;
				wb._Duration = t2 - t0;

			}
			catch (WebException we)
			{
				wb._LastException = we;

				// On a ProtocolError the exception carries the HTTP response, so the status of a
				// 4xx or 5xx reply is still recorded even though Success is false.
				if (WebExceptionStatus.ProtocolError == we.Status)
				{
					wb._StatusCode = ((HttpWebResponse)(we.Response)).StatusCode;
					wb._StatusDescription = ((HttpWebResponse)(we.Response)).StatusDescription;
					we.Response.Close();
				}
			}
			catch (Exception err)
			{
				wb._LastException = err;
			}
			finally
			{
				// Closes the response on success and on every handled failure.
				if (null != rsp)
				{
					rsp.Close();
					rsp = null;
				}
			}

			return wb;
		}

		#endregion
	}
}
