/*
 * Tracks download progress across several files. Each DownloadProgress keeps one file's byte
 * counts and passes every size and progress change to a shared DownloadProgressContainer, whose
 * thread-safe counters hold the totals.
 */
using AllaTor.Util;

namespace AllaTor.API
{

    class DownloadProgressContainer
    {
        AtomicLong progress = new AtomicLong();
        AtomicLong size = new AtomicLong();

        public void AddSize(long _size) => size.Add(_size);
        public void AddProgress(long _size) => progress.Add(_size);
        /// <summary>
        /// Gives 0 while no size is registered, so it never divides by zero. For example, 25 bytes
        /// of 200 gives 12.5.
        /// </summary>
        public double ProgressPer => Size == 0 ? 0 : ((double)Progress * 100) / Size;
        public long Progress => (long)progress;
        public long Size => (long)size;
        internal bool IsFinish => (long)progress == (long)size;
    }

    class DownloadProgress
    {
        private DownloadProgressContainer _container;

        long progress;
        long size;

        Action<DownloadProgress>? finishCallback;

        public DownloadProgress(long _size, DownloadProgressContainer container, Action<DownloadProgress>? _finishCallback = null)
        {
            _container = container;
            size = _size;
            finishCallback = _finishCallback;

            container.AddSize(_size);
        }

        public void Reset()
        {
            // Subtracts only this item's own bytes from the shared total, so the other items'
            // progress stays counted.
            _container.AddProgress(-progress);
            progress = 0;
        }

        /// <summary>
        /// The callback fires only on the call that moves progress from unfinished to exactly Size.
        /// With Size 100 at 60, adding 40 fires it once. A zero-size item counts as finished from
        /// the start, so it never fires.
        /// </summary>
        public void AddProgress(long add)
        {
            var lastState = IsFinish;

            _container.AddProgress(add);
            progress += add;

            if (IsFinish && !lastState)
            {
                finishCallback?.Invoke(this);
            }
        }

        public long Progress => progress;
        public long Size => size;

        internal bool IsFinish => Size == Progress;
    }
}
