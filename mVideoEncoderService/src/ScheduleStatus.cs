/*
 * Holds a schedule state as its string text. The named properties give Waiting, Capturing, Done,
 * Error, Aborted and NotSet, and any other string converts implicitly into a status that compares
 * only by its text.
 */
namespace mVideoEncoderService
{
    /// <summary>
    /// Same value-by-string pattern as the other status classes, with null-aware equality.
    /// </summary>
    class ScheduleStatus
    {
        private string Value;
        private ScheduleStatus() { }
        private ScheduleStatus(string typ) { Value = typ; }
        public override string ToString() { return Value; }
        /// <summary>
        /// Handles null on either side, so status == null and status != null are safe.
        /// </summary>
        public static bool operator ==(ScheduleStatus e1, ScheduleStatus e2) 
        {
            // Checks the reference first, which covers both sides being null and the same
            // instance, before Equals is reached.
            if (object.ReferenceEquals(e1, e2))
            {
                return true;
            }
            if (((object)e1 == null) || ((object)e2 == null))
            {
                return false;
            }
             return e1.Equals(e2);
        }
        public static bool operator !=(ScheduleStatus e1, ScheduleStatus e2) { return !(e1 == e2); }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // The string comparison is ordinal and case-sensitive, so "done" does not equal Done.
            if (obj is string) return (string)(obj) == Value;
            // Any non-null argument that is neither a string nor a ScheduleStatus throws
            // InvalidCastException here.
            if ((ScheduleStatus)obj == (ScheduleStatus)null) return false;
            return Value == ((ScheduleStatus)obj).Value;
        }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static implicit operator ScheduleStatus(string bt) { return new ScheduleStatus(bt); }
        /// <summary>
        /// Each property read returns a fresh instance, so two reads of Waiting are different
        /// references and must be compared with == or Equals.
        /// </summary>
        public static ScheduleStatus Waiting { get { return new ScheduleStatus("Waiting"); } }
        public static ScheduleStatus Capturing { get { return new ScheduleStatus("Capturing"); } }
        public static ScheduleStatus Done { get { return new ScheduleStatus("Done"); } }
        public static ScheduleStatus Error { get { return new ScheduleStatus("Error"); } }
        public static ScheduleStatus Aborted { get { return new ScheduleStatus("Aborted"); } }
        public static ScheduleStatus NotSet { get { return new ScheduleStatus("NotSet"); } }
    }
}
