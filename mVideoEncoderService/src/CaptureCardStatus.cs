/*
 * Represents a capture card state as a string-backed value in class form. Instances compare by
 * their text, so separately created objects count as equal when the text matches, and so do plain
 * strings.
 */
namespace mVideoEncoderService
{
    class CaptureCardStatus
    {
        private string Value;
        private CaptureCardStatus() { }
        private CaptureCardStatus(string typ) { Value = typ; }
        public override string ToString() { return Value; }
        public static bool operator ==(CaptureCardStatus e1, CaptureCardStatus e2) { return object.ReferenceEquals(e1, null) ? object.ReferenceEquals(e2, null) : e1.Equals(e2); }
        public static bool operator !=(CaptureCardStatus e1, CaptureCardStatus e2) { return !(e1 == e2); }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (obj is string) return (string)(obj) == Value;
            if ((CaptureCardStatus)obj == (CaptureCardStatus)null) return false;
            return Value == ((CaptureCardStatus)obj).Value;
        }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static implicit operator CaptureCardStatus(string bt) { return new CaptureCardStatus(bt); }
        /// <summary>
        /// Each access builds a fresh object, so compare with == or Equals and never by reference.
        /// Waiting == "Waiting" is true through the implicit string conversion.
        /// </summary>
        public static CaptureCardStatus Waiting { get { return new CaptureCardStatus("Waiting"); } }
        public static CaptureCardStatus Capturing { get { return new CaptureCardStatus("Capturing"); } }
    }
}
