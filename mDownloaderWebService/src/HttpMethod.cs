/*
 * Selects whether a request is sent to the command server as get or post.
 */
namespace mDownloaderWebService
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum HttpMethod
    {
        [EnumMember] Get,
        [EnumMember] Post
    };
}
