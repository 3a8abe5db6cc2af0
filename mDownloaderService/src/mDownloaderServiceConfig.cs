/*
 * Fills each cfg field from the application's appSettings, falling back to the matching default
 * constant when a key is absent. Numeric and boolean settings go through Convert, so a key that is
 * present but not a valid number or boolean, an empty value included, throws from OnStart.
 */
using System;
using System.Configuration;
using System.Net.Sockets;

namespace mDownloaderService
{
    partial class mDownloaderService
    {
        /// <summary>
        /// Must run before anything reads the cfg fields; OnStart calls it first.
        /// </summary>
        protected void LoadConfiguration()
        {
            cfgPort = (ConfigurationSettings.AppSettings["port"] == null) ? defaultPort : Convert.ToInt32(ConfigurationSettings.AppSettings["port"]);
            // Only records whether a non-empty proxyHost exists; Download reads the address, user,
            // password and bypass list itself on every request.
            cfgUseProxy = (ConfigurationSettings.AppSettings["proxyHost"] == null) ? false : (ConfigurationSettings.AppSettings["proxyHost"].Length == 0) ? false : true;
            // maxClients raises the thread-pool worker limit in OnStart; it is not a count of
            // connections checked anywhere.
            cfgThreadPoolSize = (ConfigurationSettings.AppSettings["maxClients"] == null) ? defaultThreadPoolSize : Convert.ToInt32(ConfigurationSettings.AppSettings["maxClients"]);
            cfgRequestHandlerCount = (ConfigurationSettings.AppSettings["maxDownloaders"] == null) ? defaultRequestHandlersCount : Convert.ToInt32(ConfigurationSettings.AppSettings["maxDownloaders"]);
            cfgResponseWriterCount = (ConfigurationSettings.AppSettings["maxSavers"] == null) ? defaultResponseWriterCount : Convert.ToInt32(ConfigurationSettings.AppSettings["maxSavers"]);
            cfgHttpRequestTimeout = (ConfigurationSettings.AppSettings["httpTimeout"] == null) ? defaultHttpRequestTimeout : Convert.ToInt32(ConfigurationSettings.AppSettings["httpTimeout"]);
            cfgBytesToReadAtOnce = (ConfigurationSettings.AppSettings["defaultBufferSize"] == null) ? defaultBytesToReadAtOnce : Convert.ToInt32(ConfigurationSettings.AppSettings["defaultBufferSize"]);
            cfgHttpMaxRedirects = (ConfigurationSettings.AppSettings["maxRedirects"] == null) ? defaultHttpMaxRedirects : Convert.ToInt32(ConfigurationSettings.AppSettings["maxRedirects"]);
            // Convert.ToBoolean accepts only 'True' or 'False' in any letter case.
            cfgReportStatus = (ConfigurationSettings.AppSettings["reportStatus"] == null) ? defaultReportStatus : Convert.ToBoolean(ConfigurationSettings.AppSettings["reportStatus"]);
            cfgStatusPipeName = (ConfigurationSettings.AppSettings["statusPipeName"] == null) ? defaultStatusPipeName : ConfigurationSettings.AppSettings["statusPipeName"];
            cfgStatusPipeServer = (ConfigurationSettings.AppSettings["statusPipeServer"] == null) ? defaultStatusPipeServer : ConfigurationSettings.AppSettings["statusPipeServer"];
            cfgDbConnectionString = (ConfigurationSettings.AppSettings["dbConnectionString"] == null) ? defaultDbConnectionString : ConfigurationSettings.AppSettings["dbConnectionString"];
            cfgDbTextEncoding = (ConfigurationSettings.AppSettings["dbTextEncoding"] == null) ? defaultDbTextEncoding : ConfigurationSettings.AppSettings["dbTextEncoding"];
        }
    }
}
