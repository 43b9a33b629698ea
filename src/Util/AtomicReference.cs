/*
 * Counts live holders: construction increments the shared Atomic and each Dispose call decrements
 * it.
 */
namespace AllaTor.Util
{
    class AtomicReference : System.IDisposable
    {
        Atomic _atomic;
        public AtomicReference( Atomic atomic )
        {
            _atomic = atomic;
            _atomic.Inc();
        }

        public void Dispose()
        {
            _atomic.Dec();
        }
    }
}
