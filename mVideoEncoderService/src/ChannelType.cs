/*
 * Wraps an integer channel kind so that TV and Radio behave like enum members that compare by
 * number. A bare int converts implicitly and compares equal to the matching member.
 */
namespace mVideoEncoderService
{
    class ChannelType
    {
        private int Value;
        private ChannelType() { }
        private ChannelType(int typ) { Value = typ; }
        /// <summary>
        /// Gives the number as text, so Radio prints "2", not its name.
        /// </summary>
        public override string ToString() { return Value.ToString(); }
        public static bool operator ==(ChannelType e1, ChannelType e2) { return object.ReferenceEquals(e1, null) ? object.ReferenceEquals(e2, null) : e1.Equals(e2); }
        public static bool operator !=(ChannelType e1, ChannelType e2) { return !(e1 == e2); }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // A boxed int is compared directly, so Radio.Equals(2) is true.
            if (obj is int) return (int)(obj) == Value;
            if ((ChannelType)obj == (ChannelType)null) return false;
            return Value == ((ChannelType)obj).Value;
        }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static implicit operator ChannelType(int bt) { return new ChannelType(bt); }
        public static ChannelType TV { get { return new ChannelType(1); } }
        public static ChannelType Radio { get { return new ChannelType(2); } }
    }
}
