/*
 * Holds a satellite state as its string text. Equality, hashing and the implicit conversion from
 * string all go by that text, so separate instances of the same state compare equal.
 */
namespace mVideoEncoderService
{
    class SatelliteStatus
    {
        private string Value;
        private SatelliteStatus() { }
        private SatelliteStatus(string typ) { Value = typ; }
        public override string ToString() { return Value; }
        /// <summary>
        /// Null on the left equals only null. Otherwise the call goes to Equals, so status ==
        /// "Streaming" converts the string and compares by text.
        /// </summary>
        public static bool operator ==(SatelliteStatus e1, SatelliteStatus e2) { return object.ReferenceEquals(e1, null) ? object.ReferenceEquals(e2, null) : e1.Equals(e2); }
        public static bool operator !=(SatelliteStatus e1, SatelliteStatus e2) { return !(e1 == e2); }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // A status compares equal to a plain string with the same text, e.g. status ==
            // "Capturing".
            if (obj is string) return (string)(obj) == Value;
            // Any non-null argument that is neither a string nor a SatelliteStatus throws
            // InvalidCastException at this cast.
            if ((SatelliteStatus)obj == (SatelliteStatus)null) return false;
            return Value == ((SatelliteStatus)obj).Value;
        }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static implicit operator SatelliteStatus(string bt) { return new SatelliteStatus(bt); }
        /// <summary>
        /// Each read builds a new instance, so compare with == or Equals, never by reference.
        /// </summary>
        public static SatelliteStatus Waiting { get { return new SatelliteStatus("Waiting"); } }
        public static SatelliteStatus Capturing { get { return new SatelliteStatus("Capturing"); } }
        public static SatelliteStatus Streaming { get { return new SatelliteStatus("Streaming"); } }
        public static SatelliteStatus NotImportant { get { return new SatelliteStatus("NotImportant"); } }
    }
}
