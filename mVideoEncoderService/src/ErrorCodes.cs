/*
 * Names error categories as string-backed values that compare by text. A code built from a literal
 * string, or the plain string itself, matches the predefined member with the same text.
 */
namespace mVideoEncoderService
{
    class ErrorCodes
    {
        private string Value;
        private ErrorCodes() { }
        private ErrorCodes(string typ) { Value = typ; }
        public override string ToString() { return Value; }
        /// <summary>
        /// Two nulls are equal, while a null and a non-null are not.
        /// </summary>
        public static bool operator ==(ErrorCodes e1, ErrorCodes e2) { return object.ReferenceEquals(e1, null) ? object.ReferenceEquals(e2, null) : e1.Equals(e2); }
        public static bool operator !=(ErrorCodes e1, ErrorCodes e2) { return !(e1 == e2); }
        public override bool Equals(object obj) 
        {
            if (obj == null) return false;
            // Uses string.CompareTo, a culture-aware comparison, rather than ordinal ==, and
            // counts a result of 0 as equal.
            if (obj is string) return ((string)obj).CompareTo(Value) == 0;
            if ((ErrorCodes)obj == (ErrorCodes)null) return false;
            return Value.CompareTo(((ErrorCodes)obj).Value) == 0;
        }
        /// <summary>
        /// Equal codes hash alike, so they serve as dictionary keys.
        /// </summary>
        public override int GetHashCode() { return Value.GetHashCode(); }
        /// <summary>
        /// Any string becomes a code, so categories not listed below can still be passed around.
        /// </summary>
        public static implicit operator ErrorCodes(string bt) { return new ErrorCodes(bt); }
        /// <summary>
        /// The integer comes from GetHashCode, so equal codes give the same integer.
        /// </summary>
        public static explicit operator int(ErrorCodes bt) { return bt.GetHashCode(); }
        /// <summary>
        /// Each property returns a new instance, so equality rests on the text and not on the
        /// reference.
        /// </summary>
        public static ErrorCodes DatabaseError { get { return new ErrorCodes("DatabaseError"); } }
        public static ErrorCodes ApplicationError { get { return new ErrorCodes("ApplicationError"); } }
        public static ErrorCodes WMEncoderError { get { return new ErrorCodes("WMEncoderError"); } }
        public static ErrorCodes ScheduleErrors { get { return new ErrorCodes("ScheduleErrors"); } }
        public static ErrorCodes NoCapturingError { get { return new ErrorCodes("NoCapturingError"); } }
        public static ErrorCodes Message { get { return new ErrorCodes("Message"); } }
        public static ErrorCodes CrestronError { get { return new ErrorCodes("CrestronError"); } }
        public static ErrorCodes MailError { get { return new ErrorCodes("MailError"); } }
    }
}
