/*
 * Wraps an int so several threads can change it without locks: each method is a single Interlocked
 * operation that returns the value after the change, wrapping around on overflow.
 */
using System.Threading;

namespace AllaTor.Util
{
    class Atomic
    {
        private int _value;
        public int Add( int value )
        {
            return Interlocked.Add( ref _value, value );
        }
        public int Sub( int value )
        {
            return Interlocked.Add( ref _value, -value );
        }
        public int Inc()
        {
            return Interlocked.Increment( ref _value );
        }
        public int Dec()
        {
            return Interlocked.Decrement( ref _value );
        }
        public static explicit operator int(Atomic atomic)
        {
            return atomic._value;
        }
    }
}
