using System;
using System.ServiceProcess;

namespace mVideoEncoderService
{
    #region Program class
    /// <summary>
    /// Also holds the error types used to report database and encoder failures, each keeping the
    /// original exception as InnerException.
    /// </summary>
    static class Program
    {
        #region Main method
        /// <summary> Entry point of the main program </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            // This process hosts exactly one service.
            ServicesToRun = new ServiceBase[] 
            { 
                new mVideoEncoder() 
            };
            // Blocks until the service stops, and only works when the Service Control Manager
            // starts the process.
            ServiceBase.Run(ServicesToRun);
        }
        #endregion
    }
    #endregion
    #region Database exception class
    /// <summary>
    /// Extends <see cref="Exception"/> to handle exceptions related to Database errors.
    /// </summary>
    class DatabaseException : Exception
    {
        /// <summary>Constructor for this exception class</summary>
        /// <param name="message">The error message</param>
        /// <param name="e">The exception which is actually thrown</param>
        public DatabaseException(string message, Exception e)
            : base(message, e)
        {
        }
    }
    #endregion
    #region WMEncoder exception class
    /// <summary>
    /// Extends <see cref="Exception"/> to handle exceptions related to WMEncoder errors.
    /// </summary>
    class WMEncoderException : Exception
    {
        /// <summary>Constructor for this exception class</summary>
        /// <param name="message">The error message</param>
        /// <param name="e">The exception which is actually thrown</param>
        public WMEncoderException(string message, Exception e)
            : base(message, e)
        {
        }
    }
    #endregion
}
