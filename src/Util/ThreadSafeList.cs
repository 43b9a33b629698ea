using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AllaTor.Util
{
    /// <summary>
    /// List wrapper where each call holds a one-slot semaphore. A sequence of calls is not atomic
    /// as a whole.
    /// </summary>
    internal class ThreadSafeList<T>
    {
        public List<T> Set(List<T> _list)
        {
            // The old list is read before the lock is taken.
            var _old = list;
            locker.Wait();
            {
                list = _list;
            }
            locker.Release();
            return _old;
        }

        public void Clear()
        {
            locker.Wait();
            {
                // Items are removed from the shared list itself. A list returned earlier by Set is
                // not affected.
                list.Clear();
            }
            locker.Release();
        }

        public T this[int index]
        {
            get
            {
                T temp;
                locker.Wait();
                temp = list[index];
                locker.Release();
                return temp;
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
            {
                list.RemoveAll(match);
            }
            locker.Release();
        }

        public T? Find(Predicate<T> match)
        {
            locker.Wait();
            T? temp = list.Find(match);
            locker.Release();
            return temp;
        }

        public int FindIndex(Predicate<T> match)
        {
            locker.Wait();
            int temp = list.FindIndex(match);
            locker.Release();
            return temp;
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
        /// The action runs under the lock. Calling another method on this list from inside it
        /// deadlocks, since the semaphore is not reentrant.
        /// </summary>
        public void ForEach(Action<T> action)
        {
            locker.Wait();
            {
                foreach(var item in list)
                {
                    action.Invoke(item);
                }
            }
            locker.Release();
        }
        /// <summary>
        /// async void: the caller cannot await completion, and exceptions are not returned. The
        /// lock is held across every await.
        /// </summary>
        public async void ForEachAsync(Func<T, Task> action)
        {
            locker.Wait();
            {
                foreach(var item in list)
                {
                    await action.Invoke(item);
                }
            }
            locker.Release();
        }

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
