/*
 * Keeps the value outside the object. Each instance takes a unique id under a lock, and Value
 * reads and writes a static dictionary that all instances of the same T share. The finalizer
 * removes that instance's entry.
 */
using System.Collections.Generic;

namespace com.ixberel.lib.core.Droid
{
    public class HiddenReference<T>
    {
        private int id;

        static readonly Dictionary<int, T> table = new Dictionary<int, T>();
        static int idgen = 0;

        public HiddenReference()
        {
            lock (table)
            {
                id = idgen++;
            }
        }

        ~HiddenReference()
        {
            lock (table)
            {
                table.Remove(id);
            }
        }

        public T Value
        {
            set
            {
                lock (table)
                {
                    table[id] = value;
                }
            }
            get
            {
                lock (table)
                {
                    // Reading before any set throws KeyNotFoundException, because the id has no
                    // entry yet.
                    return table[id];
                }
            }
        }
    }
}
