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
        private CancellationTokenSource cancelSource = new CancellationTokenSource();
        public bool CancelRequested { get { return cancelSource.IsCancellationRequested; } }
        public DownloadType DownloadType;
        public DownloadStatus DownloadStatus;

        /// <summary>
        /// Cancelling is one-way. CancelRequested stays true for the life of this instance.
        /// </summary>
        public void Cancel()
        {
            cancelSource.Cancel();
        }

        public CancellationToken GetCancellationToken()
        {
            return cancelSource.Token;
        }

        public void Dispose()
        {
            cancelSource.Dispose();
        }
    }
}
