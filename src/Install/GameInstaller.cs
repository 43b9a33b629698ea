using AllaTor.API;
using AllaTor.Environment;
using System.Security.Cryptography;

namespace AllaTor.Install
{
    internal enum InstallResult
    {
        Complete,
        Canceled,
        Failed,
        NoUpdate,
        IliegalInfo,
    }

    /// <summary>
    /// Installs, updates, removes and checks games: the file list from the server, downloads into
    /// the cache (resumed, MD5 checked, diffs patched), moved into the install folder, and the
    /// record in Global.InstallGames.
    /// </summary>
    internal static class GameInstaller
    {
        /// <summary>
        /// Serializes appends from downloads running at the same time, so their log lines don't
        /// interleave.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Makes the NowDownloadings check and the add in RunDownload one step, so two calls for
        /// the same game can't both start.
        /// </summary>
        private static readonly object downloadLock = new object();

        internal static void Log(string text)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Global.LocalAppDirectory);
                    File.AppendAllText(Global.InstallLogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{text}\n");
                }
            }
            catch (Exception ex)
            {
                // A logging failure is recorded and swallowed, so it never fails an install or
                // update.
                Global.AddLogApiException(ex);
            }
        }

        public static Task<InstallResult> Install(string gameId, string directory, Action<double> progress)
        {
            return RunDownload(gameId, DownloadType.Install, async status =>
            {
                var info = await Global.basicAPI.GetGameFileInfo(new GetGameFileInfoParam { GameId = gameId });
                if (info == null)
                    return InstallResult.Failed;

                string installDir = Path.Combine(directory, info.InstallDirName);
                Log($"install {gameId} to {installDir}");
                var result = await Download(status, info, info.GameData.fileInfos, installDir, progress);
                if (result == InstallResult.Complete)
                    await Record(gameId, installDir, info.FileInfoBin);
                return result;
            });
        }

        public static Task<InstallResult> Update(string gameId, Action<double> progress)
        {
            return RunDownload(gameId, DownloadType.Update, async status =>
            {
                var game = Global.InstallGames.Find(x => x.GameID == gameId);
                // An update needs both an existing record and its folder.
                if (game == null || !game.IsExistDirectory)
                    return InstallResult.Failed;

                var check = await Global.basicAPI.GameVersionUpdateCheck(new GameVersionUpdateCheckParam { GameId = gameId, FileInfoBin = game.FileInfo });
                if (check == null)
                    return InstallResult.Failed;
                if (check.UpdateCheckResult != UpdateCheckResult.HasUpdate)
                    return check.UpdateCheckResult == UpdateCheckResult.NoUpdate ? InstallResult.NoUpdate : InstallResult.IliegalInfo;

                // 参考情報: 起動ファイルのハッシュ、バージョン、ファイルから見たインストール日時
                var param = new GetGameFileInfoParam { GameId = gameId, FileInfoBin = game.FileInfo, Version = game.Version };
                param.InstallDate = game.StrictInstallDateOnFiles.ToString("o");
                var app = await Global.basicAPI.GetAppSetting(new GameIdTokenParam(gameId));
                // This is null when there is no app setting or the launch file is missing.
                param.UpdateTargetExecuteFileHash = app == null ? null : FileHash(Path.Combine(game.InstallDirectory, app.LaunchFile));

                var info = await Global.basicAPI.GetGameFileInfo(param);
                if (info == null)
                    return InstallResult.Failed;

                Log($"update {gameId} {game.Version} in {game.InstallDirectory}");
                // Files to remove are deleted only after all downloads succeed, so a failed or
                // canceled update leaves them in place.
                var files = info.GameData.update.Concat(info.GameData.additional);
                var result = await Download(status, info, files, game.InstallDirectory, progress);
                if (result != InstallResult.Complete)
                    return result;

                foreach (var remove in info.GameData.remove)
                {
                    string path = Path.Combine(game.InstallDirectory, remove.Path);
                    if (File.Exists(path))
                        File.Delete(path);
                    Log($"remove {gameId} {remove.Path}");
                }
                await Record(gameId, game.InstallDirectory, info.FileInfoBin);
                return result;
            });
        }

        public static bool Uninstall(string gameId)
        {
            var game = Global.InstallGames.Find(x => x.GameID == gameId);
            // Refused while the game is downloading.
            if (game == null || Global.NowDownloadings.Find(x => x.GameID == gameId) != null)
                return false;
            try
            {
                // A folder that is already gone still lets the record be dropped.
                if (game.IsExistDirectory)
                    Directory.Delete(game.InstallDirectory, true);
            }
            catch (Exception ex)
            {
                Global.AddLogApiException(ex);
                Log($"uninstall {gameId} failed: {ex.Message}");
                // If the delete fails, the record stays, so the game remains listed.
                return false;
            }
            Global.InstallGames.Remove(game);
            Global.SaveInstallInfomation();
            Log($"uninstall {gameId} from {game.InstallDirectory}");
            return true;
        }

        /// <summary>
        /// The files of the server's list that are missing or whose MD5 differs; null when the
        /// game is not installed or the list can't be had.
        /// </summary>
        public static async Task<List<string>?> CheckFiles(string gameId)
        {
            var game = Global.InstallGames.Find(x => x.GameID == gameId);
            if (game == null)
                return null;
            var info = await Global.basicAPI.GetGameFileInfo(new GetGameFileInfoParam { GameId = gameId, FileInfoBin = game.FileInfo });
            if (info == null)
                return null;

            var broken = new List<string>();
            // One MD5 instance serves every file; ComputeHash starts fresh on each call.
            using var md5 = MD5.Create();
            foreach (var file in info.GameData.fileInfos)
            {
                string path = Path.Combine(game.InstallDirectory, file.Dest);
                if (!File.Exists(path))
                {
                    broken.Add(file.Dest);
                    continue;
                }
                using var fs = File.OpenRead(path);
                // The compare ignores case, so the server's MD5 may be in either case.
                if (string.Compare(Util.Misc.ToHex(md5.ComputeHash(fs)), file.MD5, true) != 0)
                    broken.Add(file.Dest);
            }
            return broken;
        }

        internal static string? FileHash(string path)
        {
            if (!File.Exists(path))
                return null;
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(path);
            // Uppercase hex, on both runtimes.
            return Convert.ToHexString(sha.ComputeHash(fs));
        }

        /// <summary>
        /// One download of a game at a time: it is listed in Global.NowDownloadings while it runs,
        /// and the server hears its start and end.
        /// </summary>
        private static async Task<InstallResult> RunDownload(string gameId, DownloadType type, Func<DownloadStatusInfo, Task<InstallResult>> work)
        {
            var status = new DownloadStatusInfo { GameID = gameId, DownloadType = type, DownloadStatus = DownloadStatus.Downloading };
            lock (downloadLock)
            {
                if (Global.NowDownloadings.Find(x => x.GameID == gameId) != null)
                    return InstallResult.Failed;
                Global.NowDownloadings.Add(status);
            }
            // Stays Failed if work throws, so an exception is reported to the server as Failed.
            InstallResult result = InstallResult.Failed;
            try
            {
                // Failing to report the start counts as a failed download.
                await Global.basicAPI.SetDownloadStatus(new DownloadStatusParam { GameId = gameId, State = DownloadProgressState.Start });
                result = await work(status);
            }
            catch (Exception ex)
            {
                Global.AddLogApiException(ex);
                Log($"{type} {gameId} error: {ex.Message}");
            }
            finally
            {
                // The entry is removed even after an exception, so the game can be downloaded
                // again.
                Global.NowDownloadings.Remove(status);
                status.Dispose();
            }
            // NoUpdate and IliegalInfo are reported to the server as Failed.
            var state = result switch
            {
                InstallResult.Complete => DownloadProgressState.Complete,
                InstallResult.Canceled => DownloadProgressState.Canceled,
                _ => DownloadProgressState.Failed,
            };
            // This runs outside the try: an exception here faults the returned task after the game
            // has already left NowDownloadings.
            await Global.basicAPI.SetDownloadStatus(new DownloadStatusParam { GameId = gameId, State = state });
            Log($"{type} {gameId} {result}");
            return result;
        }

        private static async Task<InstallResult> Download(DownloadStatusInfo status, GameFileInfoResult info, IEnumerable<GameDataOneFileInfo> files, string installDir, Action<double> progress)
        {
            var container = new DownloadProgressContainer();
            // A diff counts its own bytes and then the bytes of the file it patches.
            var items = files.Select(f => (file: f, progress: new DownloadProgress(f is GameDataOneDiffFileInfo d ? d.DiffFileSize + f.FileSize : f.FileSize, container))).ToList();

            Global.CheckDownloadCacheDirectory();
            string cacheDir = Path.Combine(Global.DownloadCacheDirectory, status.GameID);
            Directory.CreateDirectory(cacheDir);
            Directory.CreateDirectory(installDir);

            // Reports on a pool thread every 500 ms, starting at once. Disposing the timer on
            // return stops new ticks.
            using var reporter = new System.Threading.Timer(_ => progress(container.ProgressPer), null, 0, 500);
            foreach (var item in items)
            {
                // Named by file ID, so a retry of the same file uses the same cache path.
                string cachePath = Path.Combine(cacheDir, $"{item.file.ID}");
                string finalPath = Path.Combine(installDir, item.file.Dest);
                var ret = await Global.basicAPI.DownloadGameData(info.GameData, item.file, cachePath, finalPath, item.progress, status.GetCancellationToken());
                Log($"download {status.GameID} {item.file.Dest} {ret}");
                // Checked before ret, so a canceled download is reported as Canceled whatever ret
                // says.
                if (status.CancelRequested)
                    return InstallResult.Canceled;
                if (ret != DownloadResultStatus.Success)
                    return InstallResult.Failed;

                Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
                // File.Move without an overwrite flag throws when the target exists.
                if (File.Exists(finalPath))
                    File.Delete(finalPath);
                File.Move(cachePath, finalPath);
                if (File.Exists(cachePath + ".diff"))
                    File.Delete(cachePath + ".diff");
            }
            // Sent after the loop because the timer may not have ticked after the last file.
            progress(100);
            return InstallResult.Complete;
        }

        private static async Task Record(string gameId, string installDir, string fileInfo)
        {
            var version = await Global.basicAPI.GetGameVersion(new GameIdParam(gameId));
            var game = Global.InstallGames.Find(x => x.GameID == gameId);
            if (game == null)
            {
                // A first install adds a record; a reinstall overwrites the existing one.
                game = new InstallInfomation { GameID = gameId };
                Global.InstallGames.Add(game);
            }
            // If the version can't be fetched, the version becomes empty and the install is still
            // recorded.
            game.Version = version?.Version ?? "";
            game.InstallDirectory = installDir;
            game.InstallDate = DateTime.UtcNow;
            game.FileInfo = fileInfo;
            Global.SaveInstallInfomation();
        }
    }
}
