/*
 * Holds the settings for one delayed capture: input and output device numbers, the Scheduler entry
 * it belongs to and a date, with no checks on any of them.
 */
using System;

namespace mVideoEncoderService
{
    class CaptureDelayed
    {
        private int p_inputDevice;
        private int p_outputDevice;
        private Scheduler p_scheduleLine;
        /// <summary>
        /// Stays at DateTime.MinValue until the setter runs.
        /// </summary>
        private DateTime p_date;
        public CaptureDelayed() { }

        public int inputDevice
        {
            get { return this.p_inputDevice; }
            set { this.p_inputDevice = value; }
        }
        public int outputDevice
        {
            get { return this.p_outputDevice; }
            set { this.p_outputDevice = value; }
        }
        public Scheduler scheduleLine
        {
            get { return this.p_scheduleLine; }
            set { this.p_scheduleLine = value; }
        }

        public DateTime date
        {
            get { return this.p_date; }
            set { this.p_date = value; }
        }
    }
}
