// Stand-in for WMEncoderLib, the COM library of the Windows Media Encoder, a host program these
// machines lack. It encodes nothing: it keeps the states the calls set (Start running, Stop
// stopped, Archive start and stop) and an archive writes the file LocalFileName names, so a
// capture leaves a file. Only the members mVideoEncoderService calls are here.
using System;
using System.IO;

namespace WMEncoderLib
{
    public enum WMENC_ENCODER_STATE { WMENC_ENCODER_RUNNING, WMENC_ENCODER_STOPPED }

    public enum WMENC_ARCHIVE_STATE { WMENC_ARCHIVE_RUNNING, WMENC_ARCHIVE_STOPPED }

    public enum WMENC_ARCHIVE_TYPE { WMENC_ARCHIVE_LOCAL }

    public enum WMENC_ARCHIVE_OPERATION { WMENC_ARCHIVE_START, WMENC_ARCHIVE_STOP }

    public interface IWMEncFile
    {
        string LocalFileName { get; set; }
    }

    public interface IWMEncoder
    {
        IWMEncFile File { get; }
        WMENC_ENCODER_STATE RunState { get; }
        void Load(string sessionFile);
        void PrepareToEncode(bool prepare);
        void Start();
        void Stop();
        WMENC_ARCHIVE_STATE get_ArchiveState(WMENC_ARCHIVE_TYPE type);
        void Archive(WMENC_ARCHIVE_TYPE type, WMENC_ARCHIVE_OPERATION operation);
    }

    public interface WMEncoderApp
    {
        IWMEncoder Encoder { get; }
        bool Visible { get; set; }
    }

    public class WMEncoderAppClass : WMEncoderApp
    {
        private readonly IWMEncoder encoder = new StandInEncoder();

        public IWMEncoder Encoder { get { return encoder; } }

        public bool Visible { get; set; }

        private sealed class StandInFile : IWMEncFile
        {
            public string LocalFileName { get; set; }
        }

        private sealed class StandInEncoder : IWMEncoder
        {
            private readonly StandInFile file = new StandInFile();
            private WMENC_ENCODER_STATE runState = WMENC_ENCODER_STATE.WMENC_ENCODER_STOPPED;
            private WMENC_ARCHIVE_STATE archiveState = WMENC_ARCHIVE_STATE.WMENC_ARCHIVE_STOPPED;
            private string session;

            public IWMEncFile File { get { return file; } }

            public WMENC_ENCODER_STATE RunState { get { return runState; } }

            public void Load(string sessionFile)
            {
                // Only the path is kept, for the archive text; the encoder's Load applies the
                // session file's settings, while here the file is never opened.
                session = sessionFile;
            }

            /// <summary>
            /// Empty here, whereas the encoder's PrepareToEncode readies sources and profile before
            /// Start.
            /// </summary>
            public void PrepareToEncode(bool prepare)
            {
            }

            public void Start()
            {
                // Running at once; the encoder passes through a starting state first.
                runState = WMENC_ENCODER_STATE.WMENC_ENCODER_RUNNING;
            }

            public void Stop()
            {
                runState = WMENC_ENCODER_STATE.WMENC_ENCODER_STOPPED;
            }

            public WMENC_ARCHIVE_STATE get_ArchiveState(WMENC_ARCHIVE_TYPE type)
            {
                return archiveState;
            }

            public void Archive(WMENC_ARCHIVE_TYPE type, WMENC_ARCHIVE_OPERATION operation)
            {
                // Any operation other than start counts as stop; the type argument is ignored.
                if (WMENC_ARCHIVE_OPERATION.WMENC_ARCHIVE_START == operation)
                {
                    System.IO.File.WriteAllText(file.LocalFileName, "capture of " + session + " started " + DateTime.Now.ToString("s") + Environment.NewLine);
                    archiveState = WMENC_ARCHIVE_STATE.WMENC_ARCHIVE_RUNNING;
                }
                else
                {
                    System.IO.File.AppendAllText(file.LocalFileName, "capture stopped " + DateTime.Now.ToString("s") + Environment.NewLine);
                    archiveState = WMENC_ARCHIVE_STATE.WMENC_ARCHIVE_STOPPED;
                }
            }
        }
    }
}
