/*
 * Holds one scheduler record as plain properties with no logic. ScheduleMonitor reads session,
 * channelGroup, date and scheduleId to reserve devices and writes satelliteNumber once a satellite
 * is assigned.
 */
namespace mVideoEncoderService
{
    /// <summary>
    /// The class "Scheduler" describes all the properties of a record of the scheduler.
    /// This class wraps up the data of a record in the Scheduler.
    /// 
    /// </summary>
    class Scheduler
    {
        private int schedule_id;
        private int channel_type_id;
        private int channel_number;
        private int session_number;
        private string capture_filemame;
        private int satellite_number;
        private System.DateTime p_date;
        private System.TimeSpan p_length;
        private string p_title;
        private string p_description;
        private int p_channel_group;
        private ScheduleStatus p_status;

        public Scheduler()
        {
        }


        public string title
        {
            get { return p_title; }
            set { p_title = value; }
        }

        public string description
        {
            get { return p_description; }
            set { p_description = value; }
        }

        public System.TimeSpan length
        {
            get { return p_length; }
            set { p_length = value; }
        }
        /// <summary>
        /// Limits the free-satellite search to satellites with this group id when session is -1.
        /// </summary>
        public int channelGroup
        {
            get { return p_channel_group; }
            set { p_channel_group = value; }
        }

        public ScheduleStatus captureStatus
        {
            get { return p_status; }
            set { p_status = value; }
        }


        /// <summary>
        /// ScheduleMonitor copies this id onto the card and satellite it reserves, and later
        /// matches it against them to free them again.
        /// </summary>
        public int scheduleId
        {
            get
            {
                return schedule_id;
            }
            set
            {
                schedule_id = value;
            }
        }

        public int channelTypeId
        {
            get
            {
                return channel_type_id;
            }
            set
            {
                channel_type_id = value;
            }
        }

        public int channelNumber
        {
            get
            {
                return channel_number;
            }
            set
            {
                channel_number = value;
            }
        }

        public string captureFileName
        {
            get
            {
                return capture_filemame;
            }
            set
            {
                capture_filemame = value;
            }
        }

        /// <summary>
        /// Filled in by ScheduleMonitor when a satellite is reserved, before the channel-change and
        /// capture-start events are raised.
        /// </summary>
        public int satelliteNumber
        {
            get { return satellite_number; }
            set { satellite_number = value; }
        }
        /// <summary>
        /// A value of -1 lets ScheduleMonitor pick any free device; any other value is matched
        /// against card and satellite numbers.
        /// </summary>
        public int session
        {
            get
            {
                return session_number;
            }
            set
            {
                session_number = value;
            }
        }

        /// <summary>
        /// Date and time of day at which the capture starts.
        /// </summary>

        public System.DateTime date
        {
            get
            {
                return p_date;
            }
            set
            {
                p_date = value;
            }
        }
    }
}
