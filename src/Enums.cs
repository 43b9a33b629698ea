namespace AllaTor
{
    /// <summary>What a download in Global.NowDownloadings is for.</summary>
    internal enum DownloadType
    {
        Install,
        Update,
    }

    internal enum DownloadStatus
    {
        Downloading,
        Installing,
    }
}

namespace AllaTor.API
{
    internal enum DownloadResultStatus
    {
        Success,
        Canceled,
        InvalidHash,
        RetryOver,
        FileIOException,
        FileAccessException,
    }

    /// <summary>Sent to the server as process_code.</summary>
    internal enum DownloadProgressState
    {
        /// <summary>
        /// These numbers are the values the server receives, so renumbering or reordering them
        /// changes what is sent.
        /// </summary>
        Complete = 0,
        Start = 1,
        Canceled = 2,
        Failed = 3,
    }

    internal enum UpdateCheckResult
    {
        NoUpdate,
        HasUpdate,
        /// <summary>
        /// GameInstaller.Update turns any check result other than HasUpdate or NoUpdate into
        /// InstallResult.IliegalInfo.
        /// </summary>
        IliegalInfo,
    }
}

namespace AllaTor.Forms
{
    public enum DumpReportType
    {
        Crash,
        Timeout,
        Log,
    }
}
