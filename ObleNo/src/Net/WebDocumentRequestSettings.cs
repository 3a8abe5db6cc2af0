using System;
using System.Net;

namespace ObleNo.Net
{
  /// <summary>
  /// The settings are copied onto each HttpWebRequest by WebDocument.httpRequest, which skips Proxy
  /// only when it is null.
  /// </summary>
  [Serializable]
  public class WebDocumentRequestSettings
  {
    /// <summary>
    /// Create a new set of request settings, using all defaults.
    /// </summary>
    public WebDocumentRequestSettings()
    {
      // Defaults: no proxy, redirects allowed up to 3, timeout of 100000 ms (100 seconds).
      this.init(null, true, 3, 100000);
    }

    /// <summary>
    /// Create a new set of request settings, using a specified AllowAutoRedirect and MaxAutoRedirect (timeout: 100,000).
    /// </summary>
    public WebDocumentRequestSettings(Boolean allowAutoRedirect, Int32 maxRedirects)
    {
      this.init(null, allowAutoRedirect, maxRedirects, 100000);
    }

    /// <summary>
    /// Create a new set of request settings, using a specified AllowAutoRedirect, MaxAutoRedirect, and timeout.
    /// </summary>
    public WebDocumentRequestSettings(Boolean allowAutoRedirect, Int32 maxRedirects, Int32 timeout)
    {
      this.init(null, allowAutoRedirect, maxRedirects, timeout);
    }

    /// <summary>
    /// Create a new set of request settings, using a specified proxy, AllowAutoRedirect, and MaxAutoRedirect, and default timeout.
    /// </summary>
    public WebDocumentRequestSettings(IWebProxy proxy, Boolean allowAutoRedirect, Int32 maxRedirects)
    {
      this.init(proxy, allowAutoRedirect, maxRedirects, 100000);
    }

    /// <summary>
    /// Create a new set of request settings, using a specified proxy, AllowAutoRedirect, MaxAutoRedirect, and timeout.
    /// </summary>
    public WebDocumentRequestSettings(IWebProxy proxy, Boolean allowAutoRedirect, Int32 maxRedirects, Int32 timeout)
    {
      this.init(proxy, allowAutoRedirect, maxRedirects, timeout);
    }

    /// <summary>
    /// A null Proxy leaves the request's default proxy in place.
    /// </summary>
    public IWebProxy Proxy;

    /// <summary>
    /// Whether or not to automatically redirect files that are mirrored in other locations. (default: true)
    /// </summary>
    public Boolean AllowAutoRedirect = true;

    /// <summary>
    /// Maximum number of auto redirects. (default: 3)
    /// </summary>
    public Int32 MaximumAutomaticRedirections = 3;

    /// <summary>
    /// Timeout, in milliseconds. value: 100000 = 100 seconds (default: 100000)
    /// </summary>
    public Int32 Timeout = 100000;

    /// <summary>
    /// Initialize all values. This implementation allows for constructor chaining in order to avoid code duplication.
    /// </summary>
    /// <param name="allowAutoRedirect"></param>
    /// <param name="maxRedirects"></param>
    /// <param name="timeout"></param>
    protected void init(IWebProxy proxy, Boolean allowAutoRedirect, Int32 maxRedirects, Int32 timeout)
    {
      this.Proxy = proxy;
      this.AllowAutoRedirect = allowAutoRedirect;
      this.MaximumAutomaticRedirections = maxRedirects;
      this.Timeout = timeout;
    }
  }
}
