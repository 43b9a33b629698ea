/*
 * Guards a List<T> with a one-permit semaphore so that only one operation runs at a time.
 * SemaphoreSlim is not reentrant, so a predicate or action passed in must not call back into the
 * same list, or it waits forever.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AllaTor.Util
{
    internal class ThreadSafeList<T>
    {
        /// <summary>
        /// Swaps in _list and returns the previous list; the caller then holds the old list outside
        /// the lock, and the new one is shared as it is, without a copy.
        /// </summary>
        public List<T> Set(List<T> _list)
        {
            List<T> _old;
            locker.Wait();
            {
                _old = list;
                list = _list;
            }
            locker.Release();
            return _old;
        }

        public void Clear()
        {
            locker.Wait();
            {
                list.Clear();
            }
            locker.Release();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a bad index, with the permit still released by
        /// finally.
        /// </summary>
        public T this[int index]
        {
            get
            {
                locker.Wait();
                try
                {
                    return list[index];
                }
                finally
                {
                    locker.Release();
                }
            }
        }

        public void Add(T item)
        {
            locker.Wait();
            {
                list.Add(item);
            }
            locker.Release();
        }

        public void Remove(T item)
        {
            locker.Wait();
            {
                list.Remove( item );
            }
            locker.Release();
        }
        public void RemoveAll(Predicate<T> match)
        {
            locker.Wait();
            try
            {
                list.RemoveAll(match);
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// Returns default(T) when nothing matches, so for value types a match on the default value
        /// and no match look the same.
        /// </summary>
        public T? Find(Predicate<T> match)
        {
            locker.Wait();
            try
            {
                return list.Find(match);
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// Returns -1 when nothing matches.
        /// </summary>
        public int FindIndex(Predicate<T> match)
        {
            locker.Wait();
            try
            {
                return list.FindIndex(match);
            }
            finally
            {
                locker.Release();
            }
        }

        public int Count
        {
            get
            {
                locker.Wait();
                int temp = list.Count;
                locker.Release();
                return temp;
            }
        }

        /// <summary>
        /// The action runs while the lock is held, so other threads block on every member until the
        /// loop ends.
        /// </summary>
        public void ForEach(Action<T> action)
        {
            locker.Wait();
            try
            {
                foreach(var item in list)
                {
                    action.Invoke(item);
                }
            }
            finally
            {
                locker.Release();
            }
        }
        /// <summary>
        /// The lock is held across every await; a faulted action ends the returned task.
        /// </summary>
        public async Task ForEachAsync(Func<T, Task> action)
        {
            locker.Wait();
            try
            {
                foreach(var item in list)
                {
                    await action.Invoke(item);
                }
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// A snapshot copy that can be iterated without holding the lock; later changes to the list
        /// do not show in it.
        /// </summary>
        public T[] ToArray()
        {
            locker.Wait();
            T[] temp = list.ToArray();
            locker.Release();
            return temp;
        }
        
        private List<T> list = new List<T>();
        private SemaphoreSlim locker= new SemaphoreSlim(1,1);
    }
}
