namespace mDownloaderWebService
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum HttpMethod
    {
        Get, Post
    };
}
