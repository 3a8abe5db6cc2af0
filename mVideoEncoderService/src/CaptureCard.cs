namespace mVideoEncoderService
{
    /// <summary>
    /// The class "CaptureCard" describes all the properties of a device capture.
    /// This class wraps up the device capture data when capturing files, only one file at a time.
    /// </summary>
    class CaptureCard
    {
        public int number;
        public CaptureCardStatus status;
        /// <summary>
        /// Holds -1 while the card is free; set to the schedule id while capturing so the stop step
        /// can find the card again.
        /// </summary>
        public int scheduleId = -1;
    }
}
