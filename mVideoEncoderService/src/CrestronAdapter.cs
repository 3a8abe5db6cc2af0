/*
 * Drives a Crestron controller over an ActiveCNX connection to the host named in the crestron_host
 * app setting, opened once in the constructor. Public methods turn inputs, outputs and channel
 * numbers into signal and pulse numbers and send them while holding one shared lock, so commands
 * from different threads do not interleave. Connection and controller errors are reported through
 * OnWarning instead of being thrown.
 */
using ObleNo.Crestron;
using System;
using System.Collections.Generic;
using System.Threading;
namespace mVideoEncoderService
{
    class CrestronAdapter
    {
        private const int aVideoIn = 1;
        private const int aVideoOut = 2;
        private const int aAudioIn = 3;
        private const int aAudioOut = 4;
        /// <summary>
        /// stackTrace carries the caught exception's trace, or the text "Stack Trace N/A" when
        /// there is no exception.
        /// </summary>
        public delegate void OnWarningDelegate(string message, ErrorCodes code, string stackTrace);
        public event OnWarningDelegate OnWarning;

        private ActiveCNX crestron;
        private object lockCrestronObject;

        private AutoResetEvent eCrestronConn;
        public CrestronAdapter()
        {
            InitCrestronControl();
        }
        private void InitCrestronControl()
        {
            lockCrestronObject = new object();

            crestron = new ActiveCNX(System.Configuration.ConfigurationManager.AppSettings["crestron_host"], ActiveCNX.defaultCnxPort, 8);
            crestron.OnCnxError += new ActiveCNX.CnxErrorHandler(crestron_OnCnxError);

            eCrestronConn = new AutoResetEvent(false);
            if (!CrestronConnect())
            {
                if (OnWarning != null)
                    OnWarning("There was a problem connecting to the crestron", ErrorCodes.CrestronError, "Stack Trace N/A");
            }
        }

        void crestron_OnCnxError(int errorcode)
        {
            if (OnWarning != null)
                OnWarning("The error " + errorcode + " occured from the Crestron control.", ErrorCodes.CrestronError, "Stack Trace N/A");
        }

        private void LockTouchScreen()
        {
            crestron.Pulse(99);
        }
        private void UnlockTouchScreen()
        {
            crestron.Pulse(100);
        }

        /// <summary>
        /// Sends the touch-screen lock pulse, then one array made of the input selector 30 + input
        /// followed by each code in order, then the unlock pulse. For input 2 and codes 11 and 12,
        /// the sequence is 99, then [32, 11, 12], then 100.
        /// </summary>
        private void RemoteControl(Input input, RemoteControlCode[] codes)
        {
            List<int> list = new List<int>();
            list.Add(30 + (int)input);
            foreach (RemoteControlCode code in codes)
                list.Add((int)code);


            lock (lockCrestronObject)
            {
                LockTouchScreen();
                crestron.Pulse(list.ToArray());            
                UnlockTouchScreen();
            }
        }
        private void RemoteControl(Input input, RemoteControlCode code)
        {
            lock (lockCrestronObject)
            {
                LockTouchScreen();
                crestron.Pulse(30 + (int)input);
                crestron.Pulse((int)code);
                UnlockTouchScreen();

            }
        }
        public void CrestronTVRadio(Input input)
        {
            RemoteControl(input, RemoteControlCode.TvRadio);
            Thread.Sleep(100); 
        }
        public void CrestronChangeChannel(Input inputSource, string channelNumber, ChannelType type)
        {
            // RemoteControl takes this lock again, and C# locks are reentrant on the same thread,
            // so this does not block. The toggle, the digits and the 500 ms pause all run with no
            // other command in between.
            lock (lockCrestronObject)
            {
                List<RemoteControlCode> codes = new List<RemoteControlCode>();
                // Maps each digit character to a code by subtracting 48 (the char code of '0') and
                // adding 10, so "57" becomes codes 15 and 17.
                foreach (int c in channelNumber.ToCharArray())
                    codes.Add((RemoteControlCode)((c - 48) + 10));

                     if ( type == ChannelType.Radio)
                     {
                        CrestronTVRadio(inputSource);
                    }
                    RemoteControl(inputSource, codes.ToArray());
                    Thread.Sleep(500);
            }
        }

        public bool CrestronConnect()
        {
            return CrestronReconnect();
        }
        public bool CrestronReconnect()
        {
            lock (lockCrestronObject)
            {
                try
                {
                    crestron.Open();
                    // Only reached when Open does not throw.
                    crestron.pollSignals = false;
                }
                catch(Exception ex)
                {
                    if (OnWarning != null)
                        OnWarning("There was a problem connecting to the Crestron", ErrorCodes.CrestronError, ex.StackTrace);
                }
            }
            // Returns the connection flag whether or not Open threw, so a false result can come
            // with or without a warning.
            return crestron.connected;
        }
        public void CrestronSwitchSource(Input input, Output output)
        {
            lock (lockCrestronObject)
            {
                // The same input and output numbers go to both the video and the audio signals,
                // and the two pulses follow.
                crestron.Signal(aVideoIn, (int)input);
                crestron.Signal(aVideoOut, (int)output);
                crestron.Signal(aAudioIn, (int)input);
                crestron.Signal(aAudioOut, (int)output);
                crestron.Pulse(101);
                crestron.Pulse(102);
            }
        }
        public void LockIRControls(Input input)
        {
            lock (lockCrestronObject)
            {
                // The pulse number is 110 plus the input, so input 3 sends 113. UnlockIRControls
                // uses 130 plus the input, so input 3 sends 133.
                crestron.Pulse(110 + (int)input);
            }
        }
        public void UnlockIRControls(Input input)
        {
            lock (lockCrestronObject)
            {
                crestron.Pulse(130 + (int)input);            
            }
        }
    }
}
