/*
 * 64-bit counterpart of Atomic: Interlocked adds, increments and decrements on a long, each
 * returning the new value; the explicit cast reads the field without Interlocked.
 */
using System.Threading;

namespace AllaTor.Util
{
    class AtomicLong
    {
        private long _value;
        public long Add( long value )
        {
            return Interlocked.Add( ref _value, value );
        }
        public long Sub( long value )
        {
            return Interlocked.Add( ref _value, -value );
        }
        public long Inc()
        {
            return Interlocked.Increment( ref _value );
        }
        public long Dec()
        {
            return Interlocked.Decrement( ref _value );
        }
        public static explicit operator long(AtomicLong atomic)
        {
            return atomic._value;
        }
    }
}
