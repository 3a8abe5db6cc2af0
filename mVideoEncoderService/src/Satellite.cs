namespace mVideoEncoderService
{
    /// <summary>
    /// The class "Satellite" describes all the properties of a device streaming.
    /// This class wraps up the device data when streaming files, only can be one.
    /// </summary>
    class Satellite
    {
        public int number;
        public int group_id;
        public SatelliteStatus status;
        /// <summary>
        /// Holds -1 when free; set to the running schedule id so the stop step can find this
        /// satellite.
        /// </summary>
        public int scheduleId = -1;
        /// <summary>
        /// Starts at -1; the monitor shown here never changes it.
        /// </summary>
        public int channel = -1;
    }
}
