using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.ComTypes;
using System.Configuration;
using WMEncoderLib;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace mVideoEncoderService
{
    /** 
     * Wrapper class for the WMEncoder ENUMS 
     * - can hold WMENC_ARCHIVE_STATE or WMENC_ENCODER_STATE
     **/
    
    class EncoderState
    {
        WMENC_ARCHIVE_STATE p_ArchiveState;
        WMENC_ENCODER_STATE p_EncoderState;

        /// <summary>
        /// Null when the value held is not one of the two supported enums. The State getter then
        /// returns null, and the comparison operators would fail on the cast.
        /// </summary>
        string p_type;

        public EncoderState(Object state)
        {
            this.p_type = null;
            this.State = state;
        }

        public Object State
        {
            get
            {
                switch (p_type)
                {
                    case "WMENC_ARCHIVE_STATE":
                        return p_ArchiveState;
                    case "WMENC_ENCODER_STATE":
                        return p_EncoderState;

                }

                return null;
            }
            set
            {

                // Takes the last dot-separated part of the full type name, so
                // "WMEncoderLib.WMENC_ARCHIVE_STATE" becomes "WMENC_ARCHIVE_STATE".
                string pattern = "^[^\\.]*\\.*([^\\.]*)$";
                Regex regex = new Regex(pattern);
                // Throws a NullReferenceException when value is null.
                string typeName = regex.Replace(value.GetType().ToString(), "$1");

                this.p_type = typeName;

                switch (typeName)
                {
                    case "WMENC_ARCHIVE_STATE":
                        p_ArchiveState = (WMENC_ARCHIVE_STATE)value;
                        break;

                    case "WMENC_ENCODER_STATE":
                        p_EncoderState = (WMENC_ENCODER_STATE)value;
                        break;

                    default:
                        p_type = null;
                        break;
                }
            }
        }

        public string Type
        {
            get
            {
                return p_type;
            }
        }

        /// <summary>
        /// These operators cast State straight to the enum. They throw if the held value is of the
        /// other enum type or of neither type, so callers check Type before comparing.
        /// </summary>
        public static bool operator != (EncoderState e1, WMENC_ARCHIVE_STATE e2)
        {
            return ((WMENC_ARCHIVE_STATE)e1.State != e2);
        }

        public static bool operator == (EncoderState e1, WMENC_ARCHIVE_STATE e2)
        {
            return ((WMENC_ARCHIVE_STATE)e1.State == e2);
        }

        public static bool operator != (EncoderState e1, WMENC_ENCODER_STATE e2)
        {
            return ((WMENC_ENCODER_STATE)e1.State != e2);
        }

        public static bool operator == (EncoderState e1, WMENC_ENCODER_STATE e2)
        {
            return ((WMENC_ENCODER_STATE)e1.State == e2);
        }

        /// <summary>
        /// Defined only because the == and != overloads require these overrides. Equality stays
        /// reference-based.
        /// </summary>
        public override bool Equals(Object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// The target state and message passed to waitResult on a thread pool thread.
    /// </summary>
    class ResultParameters
    {
        EncoderState p_state;
        string p_message;

        public ResultParameters(Object state)
        {
            p_state = new EncoderState(state);
        }

        public EncoderState State
        {
            get
            {
                return p_state;
            }
            set
            {
                this.p_state = value;
            }
        }

        public string Message
        {
            get
            {
                return p_message;
            }

            set
            {
                this.p_message = value;
            }
        }
    }

    /// <summary>
    /// One wmenc.exe instance with one loaded session file. It streams live and records to a local
    /// file on demand.
    /// </summary>
    class WMESession
    {
        // OnWarning and OnError delegates
        public delegate void OnWarningDelegate(string message, ErrorCodes code, string stackTrace);
        /// <summary>
        /// Encoder attaches its handlers only after construction, so errors raised while the
        /// constructor runs reach no one; a session left without an encoder reports its failure
        /// on the first start.
        /// </summary>
        public event OnWarningDelegate OnWarning;

        public delegate void OnErrorDelegate(string message, ErrorCodes code, Exception e);
        public event OnErrorDelegate OnError;

        /// VARIABLES
        private IWMEncoder encoder;
        private string p_capturePath;
        private string p_fileName;
        private int p_outputNumber;

        private bool streaming;
        private bool capturing;

        private NameValueCollection settings;

        public WMEncoderApp app;

        private Scheduler p_schedule_line;

        // we should remember the pid of our encoding process. networkstream.exe will kill itself if its
        // pid changes  - that means he is not child of this process. but this will foce us to start
        // our service as administrator. but the networkstream.exe IS really killed :(
        private int p_pid = -1;

        /// <summary>
        /// Takes the ids of wmenc processes that exist before the encoder app is created. Any
        /// process found afterwards that is not in that list, with the latest start time, is taken
        /// to be the one this session started.
        /// </summary>
        public WMESession(StreamConfigElement stream)
        {
            settings = ConfigurationManager.AppSettings;

            try
            {
                // get running wmenc processes
                ArrayList processIds = new ArrayList();
                Process[] oldProcesses = Process.GetProcessesByName("wmenc");

                foreach (Process process in oldProcesses)
                {
                    processIds.Add(process.Id);
                }
                
#region findNewInstanceOfWmenc
                // start new instance of wmenc.exe - which will create new windows with the menu
                // then try to find it and remember its pid
                int newPid = -1;

                // set our started date
                System.DateTime latestStart = new System.DateTime(1970, 1, 1);

                // Creating the COM app starts a new wmenc.exe, which is why the process list is
                // compared before and after this line.
                app = new WMEncoderAppClass();
                encoder = app.Encoder;


                // make sure the encoder app is not show so we can hide the new "Streaming media encoder"
                // message from the users
                app.Visible = false;

                p_schedule_line = null;

                 // look for our started wmenc called instance
                oldProcesses = Process.GetProcessesByName("wmenc");
                foreach (Process process in oldProcesses)
                {
                    // new process with later start time then previous
                    if (!processIds.Contains(process.Id) && process.StartTime > latestStart)
                    {
                        // remember .. its id and its start date
                        newPid = process.Id;
                        // If several new processes appear, the one that started last wins. If none
                        // appears, p_pid stays -1 and kill will fail.
                        latestStart = process.StartTime;
                    }
                }

                // if some was found
                if (newPid != -1)
                {
                    // remeber him as our wmenc.exe
                    p_pid = newPid;
                }
#endregion
            }
            catch (Exception e)
            {
                if (OnError != null) OnError(e.Message, ErrorCodes.WMEncoderError, e);
            }
            
            // Load session file
            try
            {
                p_fileName = stream.fileName;

                p_capturePath = stream.outputPath;

                p_outputNumber = stream.outputNumber;

                // If the encoder app could not be created above, encoder is null here and this
                // throws into the catch below.
                encoder.Load(settings["sessions_path"] + "\\" + p_fileName);

            }
            catch (Exception e)
            {
                if (OnError != null) OnError("There was a problem loading the session file or staring the wmenc process.", ErrorCodes.WMEncoderError, e);
            }
        }

        #region Wait to the encoding to start
        /// <summary>
        /// Waits for the specific result to occur.
        /// - / WMENC_ENCODER_STATE or WMENC_ARCHIVE_STATE parameter is given to encoder to be compared with
        /// - / Message is given and is printed out upon receiving this state.
        ///         - / This is running in a thread
        /// </summary>
        /// <param name="parameter"></param>
        private void waitResult(Object parameter)
        {
            try
            {
                ResultParameters parameters = (ResultParameters)parameter;
                bool result = true;


                // periodically test for the change in the encoder state
                do
                {
                    if (parameters.State.Type == "WMENC_ENCODER_STATE")
                    {
                        // result stays true while the state still differs from the target.
                        result = (parameters.State != encoder.RunState);
                    }
                    if (parameters.State.Type == "WMENC_ARCHIVE_STATE")
                    {
                        result = (parameters.State != encoder.get_ArchiveState(WMENC_ARCHIVE_TYPE.WMENC_ARCHIVE_LOCAL));
                    }
                    if (result)
                    {
                        Thread.Sleep(1000);
                    }
                }
                while (result);

                OnWarning(parameters.Message, ErrorCodes.Message, "N/A");


            }
            catch (Exception e)
            {
                OnError("There was an error with the encoding application", ErrorCodes.WMEncoderError, e);
            }
        }
        #endregion 

        #region start/stop
        /**
         * Start streaming
         **/
        public void startStream()
        {
            try
            {
                // oh....
                if (streaming)
                {
                    OnError("The session is allready streaming. ", ErrorCodes.WMEncoderError, null);
                    return;
                }

                // prepare
                encoder.PrepareToEncode(true);
                // start
                encoder.Start();

                // and set boolean variable
                streaming = true;


                // wait for finish
                ResultParameters parameters = new ResultParameters(WMENC_ENCODER_STATE.WMENC_ENCODER_RUNNING);
                parameters.Message = "The session " + p_fileName + " has started streaming";

                // The wait runs on the thread pool, so startStream returns before the encoder is
                // actually running.
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(waitResult), parameters);

            }
            catch (Exception e)
            {
                OnError("There was a problem starting the streaming for the session " + p_fileName, ErrorCodes.WMEncoderError, e);
            }
        }

        /**
         * Stop streaming
         **/
        public void stopStream()
        {
            try
            {
                // oh....
                if (!streaming)
                {
                    OnError("The session is not streaming. ", ErrorCodes.WMEncoderError, null);
                }

                // stop
                encoder.Stop();

                // wait for finish
                ResultParameters parameters = new ResultParameters(WMENC_ENCODER_STATE.WMENC_ENCODER_STOPPED);
                parameters.Message = "The session " + p_fileName + " has stopped streaming.";

                // Unlike the other three operations, this one waits on the calling thread until
                // the encoder reports that it has stopped.
                waitResult(parameters);

                // and set boolean variable
                streaming = false;
            }
            catch (Exception e)
            {
                OnError("There was a problem stopping the streaming for the session " + p_fileName, ErrorCodes.WMEncoderError, e);
            }
        }

        /**
         * Start Capturing
         **/
        public void startCapture(Scheduler scheduleLine)
        {
            // The timestamp uses dashes instead of colons, which are not allowed in Windows file
            // names. For example, "news" at 12:00:05 gives "news 2024-01-01 12-00-05".
            string new_filename = scheduleLine.captureFileName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            
            try
            {
                // oh....
                if (capturing)
                {
                    OnError("The session is allready capturing.", ErrorCodes.WMEncoderError, null);
                    return;
                }

                // The file name has to be set before archiving starts.
                encoder.File.LocalFileName = p_capturePath + "\\" + new_filename + "." + settings["capture_extension"];
                
                encoder.Archive(WMENC_ARCHIVE_TYPE.WMENC_ARCHIVE_LOCAL,
                                WMENC_ARCHIVE_OPERATION.WMENC_ARCHIVE_START);

                // and set boolean variable
                capturing = true;

                // wait for finish
                ResultParameters parameters = new ResultParameters(WMENC_ARCHIVE_STATE.WMENC_ARCHIVE_RUNNING);
                parameters.Message = "The session " + p_fileName + " has started capturing. Destination file is " + encoder.File.LocalFileName;
                ThreadPool.QueueUserWorkItem(new WaitCallback(waitResult), parameters);

                // Set only after archiving started without throwing, so scheduleLine keeps the
                // previous row if the start failed.
                p_schedule_line = scheduleLine;

            }
            catch (Exception e)
            {
                OnError("There was a problem starting the capture for the session " + p_fileName, ErrorCodes.WMEncoderError, e);
            }
        }

        /**
         * Stop Capturing
         **/
        public void stopCapture()
        {
            try
            {
                // oh....
                if (!capturing)
                {
                    OnError("The session is not capturing.", ErrorCodes.WMEncoderError, null);
                }

                // stop the archive
                encoder.Archive(WMENC_ARCHIVE_TYPE.WMENC_ARCHIVE_LOCAL, WMENC_ARCHIVE_OPERATION.WMENC_ARCHIVE_STOP);
                
                // and set boolean variable
                capturing = false;
                
                // wait for finish
                ResultParameters parameters = new ResultParameters(WMENC_ARCHIVE_STATE.WMENC_ARCHIVE_STOPPED);
                parameters.Message = "The session " + p_fileName + " has stopped capturing. Destination file is " + encoder.File.LocalFileName;

                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(waitResult), parameters);
            }
            catch (Exception e)
            {
                OnError("There was a problem stopping the capture for the session " + p_fileName, ErrorCodes.WMEncoderError, e);
            }

        }
        #endregion

        /**
         * Kill button - kills the process
         **/
        public void kill()
        {
            try
            {
                // find process be its remembered pid - this really is our wmenc.exe instance
                Process process = Process.GetProcessById(p_pid);
                // kill it
                process.Kill();
            }
            catch (Exception e)
            {
                OnError("There was a problem killing the wmenc.exe process for the session id " + p_fileName, ErrorCodes.WMEncoderError, e);
            }
        }


        /// Getters
        #region Getters
         public string fileName
        {
            get { return p_fileName; }
        }

        public string capturePath
        {
            get { return p_capturePath; }
        }

        public int outputNumber
        {
            get { return p_outputNumber; }
        }

        public bool isStreaming()
        {
            return streaming;
        }

        public bool isCapturing()
        {
            return capturing;
        }

        /// <summary>
        /// Returns the process id of our wmenc.exe instance
        /// in case it was runned by this process - note that
        /// networkstream.exe (we use them in the wmenc) will
        /// commit a suicide if its process id is suddenly changed
        /// - that happens upon this processes exit.
        /// </summary>
        public int pid
        {
            get { return p_pid; }
        }

        /// <summary>
        /// if capturing is running, this one will hold the scheduler line for
        /// known device id and program name.
        /// 
        /// otherwise threr shoudl be null
        /// </summary>
        public Scheduler scheduleLine
        {
            get { return p_schedule_line; }
        }

        #endregion
    }

    /// <summary>
    /// This is our WindowsMediaEncoder interface.. with the WMESession sessions
    /// this should be a bit object orientated, so instead of calling those
    /// capturing() and so on.. execuse me. I am actually planning to make some
    /// sane interface in situ here, returning the sessions currently created
    /// etc
    /// </summary>
    class Encoder
    {
        public delegate void OnWarningDelegate(string message, ErrorCodes code, string stackTrace);
        public event OnWarningDelegate OnWarning;

        public delegate void OnErrorDelegate(string message, ErrorCodes code, Exception e);
        public event OnErrorDelegate OnError;

        /// <summary>
        /// Open adds to this list, so calling it twice creates duplicate sessions. First would then
        /// always pick the earlier one.
        /// </summary>
        private List<WMESession> sessions = new List<WMESession>();
        public Encoder()
        {
            
        }

        /// <summary>
        /// Loads the session files specified in the configuration file and prepares them.
        /// </summary>
        public void Open()
        {
            // get streams section from config file
        	StreamsSection streamsSection = 
        		(StreamsSection)ConfigurationManager.GetSection("StreamsSection");
            // for each one can be switched ON and OFF in the config file
            for (int i = 0; i < streamsSection.Streams.Count; i++)
            {
                // create new session
                WMESession session = new WMESession(streamsSection.Streams[i]);

                // add events
                session.OnWarning += new WMESession.OnWarningDelegate(session_OnWarning);
                // These handlers pass events on without a null check, so the Encoder's own events
                // need subscribers before any session raises one.
                session.OnError += new WMESession.OnErrorDelegate(session_OnError);

                // add to the sessions collection
                sessions.Add(session);
            }
        }

        void session_OnError(string message, ErrorCodes code, Exception e)
        {
            this.OnError(message, code, e);
        }

        void session_OnWarning(string message, ErrorCodes code, string stackTrace)
        {
            this.OnWarning(message, code, stackTrace);
        }

        /// <summary>
        /// Stops capturing for the session with the specific output device
        /// </summary>
        /// <param name="outputDevice">output device</param>
        public Scheduler StopCapturing(int inputDevice, int outputDevice)
        {
            // get the session
            WMESession session = sessions.First(s => s.outputNumber == outputDevice);

            // stop
            session.stopCapture();

            // return schedule line
            return session.scheduleLine;
        }

        /// <summary>
        /// Starts the capturing for the session with the specific output device
        /// </summary>
        /// <param name="outputDevice">output device</param>
        public void StartCapturing(int inputDevice, int outputDevice, Scheduler scheduleLine)
        {
            // get the session
            WMESession session = sessions.First(s => s.outputNumber == outputDevice);

            // start
            session.startCapture(scheduleLine);

        }

        /// <summary>
        /// Stops streaming for the session with the specific output device
        /// </summary>
        /// <param name="outputDevice">output device</param>
        public void StopStreaming(int outputDevice)
        {
            // Keeps "N/A" in the error message when no session matches.
            string name = "N/A";
            try
            {
                // get the session
                WMESession session = sessions.First(s => s.outputNumber == outputDevice);

                name = session.fileName;
                // stop
                session.stopStream();

            }
            catch (Exception e)
            {
                OnError("There was a problem stopping the streaming for " + name, ErrorCodes.WMEncoderError, e);
            }
        }

        /// <summary>
        /// Starts the streaming for the session with the specific output device
        /// </summary>
        /// <param name="outputDevice">output device</param>
        public void StartStreaming(int outputDevice)
        {
            string name = "N/A";
            try
            {
                // get the session
                WMESession session = sessions.First(s => s.outputNumber == outputDevice);

                name = session.fileName;
                // start
                session.startStream();
            }
            catch (Exception e)
            {
                OnError("There was a problem starting the streaming for " + name, ErrorCodes.WMEncoderError, e);
            }
        }

        /// <summary>
        /// Returns all the sessions
        /// </summary>
        /// <returns>list of sessions</returns>
        public List<WMESession> getSessions()
        {
            return sessions;
        }

        /// <summary>
        /// Closes the encoder
        /// </summary>
        public void Close()
        {
            // Capture is stopped before streaming, and only then is the process killed. stopStream
            // blocks until the encoder reports it has stopped.
            foreach (WMESession session in sessions)
            {
                if (session.isCapturing())
                {
                    session.stopCapture();
                }
                if (session.isStreaming())
                {
                    session.stopStream();
                }

                // and kill him finaly.. :(
                session.kill();
            }
        }
    }
}
