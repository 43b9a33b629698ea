using System;
using System.Threading;

namespace AllaTor
{
    /// <summary>
    /// Wraps the cancellation source for one game's download. Once disposed, Cancel and
    /// GetCancellationToken throw.
    /// </summary>
    internal class DownloadStatusInfo : IDisposable
    {
        public string GameID = "";
        private CancellationTokenSource cancelSouce = new CancellationTokenSource();
        public bool CancelRequested { get { return cancelSouce.IsCancellationRequested; } }
        public DownloadType DownloadType;
        public DownloadStatus DownloadStatus;

        /// <summary>
        /// Cancelling is one-way. CancelRequested stays true for the life of this instance.
        /// </summary>
        public void Cancel()
        {
            cancelSouce.Cancel();
        }

        public CancellationToken GetCancellationToken()
        {
            return cancelSouce.Token;
        }

        public void Dispose()
        {
            cancelSouce.Dispose();
        }
    }
}
