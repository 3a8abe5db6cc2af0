/*
 * Keeps named integer counters in a Hashtable, incrementing, decrementing or overwriting them
 * under one private lock so concurrent updates to the same name are not lost. A name absent from
 * the table reads as zero and is created by its first increment or decrement. ToString works from
 * a snapshot taken by GetCountersCopy, so formatting runs outside the lock.
 */
namespace ObleNo.Diagnostics
{
    using System;
    using System.Collections;
    using System.Text;

    [Serializable]
    public class CounterSet
    {
        private object counterLock = new object();
        volatile private Hashtable _counters = new Hashtable();

        public CounterSet()
        {
        }

        /// <summary>
        /// Stores the given table itself, not a copy, so later changes show through both
        /// references; its values must be boxed ints or the casts in the update methods throw.
        /// </summary>
        public CounterSet(Hashtable t)
        {
            _counters = t;
        }

        public Hashtable Counters
        {
            get
            {
                lock (counterLock)
                    return _counters;
            }
        }

        public void Increment(string name)
        {
            Increment(name, 1);
        }

        public void Increment(string name, int nb)
        {
            lock (counterLock)
            {
                if (Counters.ContainsKey(name))
                {
                    Counters[name] = (int)Counters[name] + nb;
                }
                else
                {
                    Counters[name] = nb;
                }
            }
        }

        public void Decrement(string name)
        {
            Decrement(name, 1);
        }

        /// <summary>
        /// For a missing name the counter starts at the negated amount, so Decrement("x", 3) on an
        /// empty set stores -3.
        /// </summary>
        public void Decrement(string name, int nb)
        {
            lock (counterLock)
            {
                if (Counters.ContainsKey(name))
                {
                    Counters[name] = (int)Counters[name] - nb;
                }
                else
                {
                    Counters[name] = -nb;
                }
            }
        }

        /// <summary>
        /// Only overwrites existing counters; a name not yet present is ignored, not added.
        /// </summary>
        public void Set(string name, int value)
        {
            lock (counterLock)
            {
                if (Counters.ContainsKey(name))
                {
                    Counters[name] = value;
                }
            }
        }

        public int Get(string name)
        {
            if (!Counters.ContainsKey(name))
            {
                return 0;
            }

            return (int)Counters[name];
        }

        public Hashtable GetCountersCopy()
        {
            Hashtable copy = new Hashtable();

            lock (counterLock)
            {
                foreach (DictionaryEntry entry in _counters)
                {
                    copy.Add(entry.Key, entry.Value);
                }
            }

            return copy;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (DictionaryEntry entry in GetCountersCopy())
            {
                builder.AppendLine(entry.Key + ": " + entry.Value);
            }
            return builder.ToString();
        }
    }
}
