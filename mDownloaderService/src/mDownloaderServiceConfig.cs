using System;
using System.Configuration;
using System.Net.Sockets;

namespace mDownloaderService
{
    partial class mDownloaderService
    {
        protected void LoadConfiguration()
        {
            cfgPort = (ConfigurationSettings.AppSettings["port"] == null) ? (int)defaultPort : Convert.ToInt32(ConfigurationSettings.AppSettings["port"]);
            cfgUseProxy = (ConfigurationSettings.AppSettings["proxyHost"] == null) ? false : (ConfigurationSettings.AppSettings["proxyHost"].Length == 0) ? false : true;
            cfgThreadPoolSize = (ConfigurationSettings.AppSettings["maxClients"] == null) ? (int)defaultThreadPoolSize : Convert.ToInt32(ConfigurationSettings.AppSettings["maxClients"]);
            cfgRequestHandlerCount = (ConfigurationSettings.AppSettings["maxDownloaders"] == null) ? (int)defaultRequestHandlersCount : Convert.ToInt32(ConfigurationSettings.AppSettings["maxDownloaders"]);
            cfgResponseWriterCount = (ConfigurationSettings.AppSettings["maxSavers"] == null) ? (int)defaultResponseWriterCount : Convert.ToInt32(ConfigurationSettings.AppSettings["maxSavers"]);
            cfgHttpRequestTimeout = (ConfigurationSettings.AppSettings["httpTimeout"] == null) ? (int)defaultHttpRequestTimeout : Convert.ToInt32(ConfigurationSettings.AppSettings["httpTimeout"]);
            cfgBytesToReadAtOnce = (ConfigurationSettings.AppSettings["defaultBufferSize"] == null) ? (int)defaultBytesToReadAtOnce : Convert.ToInt32(ConfigurationSettings.AppSettings["defaultBufferSize"]);
            cfgHttpMaxRedirects = (ConfigurationSettings.AppSettings["maxRedirects"] == null) ? (int)defaultHttpMaxRedirects : Convert.ToInt32(ConfigurationSettings.AppSettings["maxRedirects"]);
            cfgReportStatus = (ConfigurationSettings.AppSettings["reportStatus"] == null) ? (bool)defaultReportStatus : Convert.ToBoolean(ConfigurationSettings.AppSettings["reportStatus"]);
            cfgStatusPipeName = (ConfigurationSettings.AppSettings["statusPipeName"] == null) ? (string)defaultStatusPipeName : ConfigurationSettings.AppSettings["statusPipeName"];
            cfgStatusPipeServer = (ConfigurationSettings.AppSettings["statusPipeServer"] == null) ? (string)defaultStatusPipeServer : ConfigurationSettings.AppSettings["statusPipeServer"];
            cfgDbConnectionString = (ConfigurationSettings.AppSettings["dbConnectionString"] == null) ? (string)defaultDbConnectionString : ConfigurationSettings.AppSettings["dbConnectionString"];
            cfgDbTextEncoding = (ConfigurationSettings.AppSettings["dbTextEncoding"] == null) ? (string)defaultDbTextEncoding : ConfigurationSettings.AppSettings["dbTextEncoding"];
        }
    }
}
