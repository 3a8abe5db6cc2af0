/*
 * Gives each ThreadParameter a sequence number taken from a static counter, so instances can be
 * told apart.
 */
namespace ObleNo.Threading
{
    public class ThreadParameter
    {
        private sealed class UniqueLock
        {
            private object TheOnlyLockInstance;

            public static object Lock
            {
                get
                {
                    return Singleton.TheOnlyLockInstance;
                }
            }

            UniqueLock()
            {
                TheOnlyLockInstance = new object();
            }

            static readonly UniqueLock Singleton = new UniqueLock();
        }

        private static int GlobalInstanceNumber;
        private int LocalInstanceNumber;

        public int InstanceNumber
        {
            get
            {
                return LocalInstanceNumber;
            }
        }

        /// <summary>
        /// Reading and incrementing the shared counter under the lock means two concurrent
        /// constructions never get the same number; the first instance gets 0, the next 1.
        /// </summary>
        public ThreadParameter()
        {
            lock (UniqueLock.Lock)
            {
                LocalInstanceNumber = GlobalInstanceNumber++;
            }
        }

        static ThreadParameter()
        {
        }
    }
}
