using System.ServiceProcess;

namespace mDownloaderService
{
    internal static class Program
    {
        /// <summary>
        /// The service's start: the service control manager, or mono-service, runs it from here.
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new mDownloaderService());
        }
    }
}
