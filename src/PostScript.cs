using AllaTor.API;
using AllaTor.Forms;
using AllaTor.Install;
using AllaTor.Util;
using Microsoft.Web.WebView2.WinForms;
using NisWO.WinAPI;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace AllaTor
{
    /// <summary>
    /// The launcher's side of the page: MainForm hands each page message to one of these methods,
    /// and the answer goes back as a script call "&lt;method&gt;_callback(...)". Handlers registered
    /// as async run on the thread pool, so UI work is sent to the UI thread.
    /// </summary>
    internal class PostScript
    {
        internal WebView2 _webView = null!;

        /// <summary>Install, update, uninstall or boot work still running.</summary>
        private Atomic _running = new Atomic();

        private static string Arg(Dictionary<string, string> param, string name)
        {
            // A missing key and a null value both give "".
            return param.TryGetValue(name, out var value) ? value ?? "" : "";
        }

        private Task Callback(string method, params object?[] args)
        {
            // Each argument is JSON-serialized, so strings arrive quoted and escaped. For example,
            // ("game_install", "12", "closed") runs game_install_callback("12", "closed");
            return ExecuteScriptAsync($"{method}_callback({string.Join(", ", args.Select(x => JsonSerializer.Serialize(x)))});");
        }

        public async Task ExecuteScriptAsync(string script)
        {
            // CoreWebView2 must be called on the UI thread. Invoke returns its task, which is
            // awaited here off the UI thread.
            var task = (Task<string>)_webView.Invoke(new Func<Task<string>>(() => _webView.CoreWebView2.ExecuteScriptAsync(script)));
            await task;
        }

        private T OnUiThread<T>(Func<T> func)
        {
            // Blocks the calling thread until the UI thread has run func.
            return (T)Global.MainForm.Invoke(func);
        }

        public bool IsRunning()
        {
            // True while any download or any handler holding _running is in progress.
            return Global.NowDownloadings.Count > 0 || (int)_running > 0;
        }

        public void GameDownloadCancelAll()
        {
            Global.NowDownloadings.ForEach(x => x.Cancel());
        }

        public string InstallLogString()
        {
            return File.Exists(Global.InstallLogFilePath) ? File.ReadAllText(Global.InstallLogFilePath) : "";
        }

        public Task CallTimeOut(string gameId)
        {
            return Callback("game_auth_timeout", gameId);
        }

        #region Account
        public async Task AuthCode(Dictionary<string, string> param)
        {
            var result = await Global.basicAPI.GetToken(new GetTokenParam { AuthCode = Arg(param, "code") });
            // Success also needs GetToken to have set a user code.
            await Callback("auth_code", result?.IsSuccess == true && Global.UserCode != "");
        }

        public async Task LogOut(Dictionary<string, string> param)
        {
            await Global.basicAPI.AccessTokenForceExpired();
            Global.AccessToken = "";
            Global.RefreshToken = "";
            Global.UserCode = "";
            // Returns true only so the lambda fits Func<T>.
            OnUiThread(() => { Global.MainForm.ShowTopPage(); return true; });
        }
        #endregion

        #region Machine
        public Task GetMacAddress(Dictionary<string, string> param)
        {
            // Loopback interfaces and those without an address are skipped, and interfaces that
            // are up come first. The format is "00-1A-2B-...", or "" when none is found.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderByDescending(x => x.OperationalStatus == OperationalStatus.Up)
                .Select(x => string.Join("-", x.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))))
                .FirstOrDefault() ?? "";
            return Callback("get_mac_address", mac);
        }

        public Task GetMachineSID(Dictionary<string, string> param)
        {
            return Callback("get_machine_sid", SID.GetMachineSid());
        }

        public Task OpenWebPage(Dictionary<string, string> param)
        {
            // Only absolute http or https URLs are opened; anything else is ignored without a
            // callback.
            if (Uri.TryCreate(Arg(param, "url"), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // Mono's shell execute can't open a URL: there the desktop's opener is started itself.
                var info = Type.GetType("Mono.Runtime") == null ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", uri.AbsoluteUri);
                // Disposing releases only the Process handle; the browser keeps running.
                using var process = Process.Start(info);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A log report of the launcher itself: the report dialog looks for an R-folder of this
        /// process in the crash dump folder.
        /// </summary>
        public Task SendReport(Dictionary<string, string> param)
        {
            var process = Process.GetCurrentProcess();
            // R<yyyyMMdd_HHmmss>_<pid>, created before the dialog looks for it.
            Directory.CreateDirectory(Path.Combine(Global.CrashDumpDirectory, $"R{DateTime.Now:yyyyMMdd_HHmmss}_{process.Id}"));
            DumpReportDialog.CrashReportCheck(process, Application.ExecutablePath, "", Global.MainForm, DumpReportType.Log);
            return Task.CompletedTask;
        }
        #endregion

        #region Install
        private void Progress(string gameId, double percent)
        {
            // Fire and forget from the progress timer; the percent is truncated, so 99.9 is sent
            // as 99.
            _ = Callback("game_download_progress", gameId, (int)percent);
        }

        private static string ResultName(InstallResult result)
        {
            // For example, Complete gives "complete" and NoUpdate gives "noupdate".
            return result.ToString().ToLowerInvariant();
        }

        public async Task GameInstall(Dictionary<string, string> param)
        {
            // The counter stays raised for the whole handler, including while the dialog is open.
            using var running = new AtomicReference(_running);
            var gameId = Arg(param, "game_id");
            var directory = OnUiThread(() =>
            {
                using var dialog = new DirectorySelectForm();
                return dialog.ShowDialog(Global.MainForm) == DialogResult.OK ? dialog.SelectedPath : null;
            });
            if (directory == null)
            {
                // "closed" when the folder dialog is not confirmed.
                await Callback("game_install", gameId, "closed");
                return;
            }
            Global.Setting.Save();
            var result = await GameInstaller.Install(gameId, directory, x => Progress(gameId, x));
            await Callback("game_install", gameId, ResultName(result));
        }

        public async Task GameUpdate(Dictionary<string, string> param)
        {
            using var running = new AtomicReference(_running);
            var gameId = Arg(param, "game_id");
            var result = await GameInstaller.Update(gameId, x => Progress(gameId, x));
            await Callback("game_update", gameId, ResultName(result));
        }

        public async Task GameUnInstall(Dictionary<string, string> param)
        {
            using var running = new AtomicReference(_running);
            var gameId = Arg(param, "game_id");
            await Callback("game_uninstall", gameId, GameInstaller.Uninstall(gameId));
        }

        public async Task CheckInstall(Dictionary<string, string> param)
        {
            var gameId = Arg(param, "game_id");
            var game = Global.InstallGames.Find(x => x.GameID == gameId);
            bool installed = game != null && game.IsExistDirectory;
            bool hasUpdate = false;
            if (installed)
            {
                // installed is true only when game is not null.
                var check = await Global.basicAPI.GameVersionUpdateCheck(new GameVersionUpdateCheckParam { GameId = gameId, FileInfoBin = game!.FileInfo });
                hasUpdate = check?.UpdateCheckResult == UpdateCheckResult.HasUpdate;
            }
            // The version is empty when the game is not installed.
            await Callback("check_install", gameId, installed, installed ? game!.Version : "", hasUpdate);
        }

        public async Task CheckInstallFiles(Dictionary<string, string> param)
        {
            var gameId = Arg(param, "game_id");
            var broken = await GameInstaller.CheckFiles(gameId);
            // True only for an empty list. A null result (no record, or no list from the server)
            // gives false and an empty list.
            await Callback("check_install_files", gameId, broken?.Count == 0, broken ?? new List<string>());
        }

        public Task GameDownloadCancel(Dictionary<string, string> param)
        {
            var gameId = Arg(param, "game_id");
            var download = Global.NowDownloadings.Find(x => x.GameID == gameId);
            download?.Cancel();
            return Callback("game_download_cancel", gameId, download != null);
        }
        #endregion

        #region Download cache
        public Task ClearDownloadCache(Dictionary<string, string> param)
        {
            // Cleared only while nothing downloads. A failure partway leaves earlier entries
            // already deleted.
            bool result = Global.NowDownloadings.Count == 0;
            if (result)
            {
                try
                {
                    foreach (var dir in Directory.EnumerateDirectories(Global.DownloadCacheDirectory))
                        Directory.Delete(dir, true);
                    foreach (var file in Directory.EnumerateFiles(Global.DownloadCacheDirectory))
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    Global.AddLogApiException(ex);
                    result = false;
                }
            }
            return Callback("download_cache_clear", result);
        }

        public Task GetDownloadCacheDir(Dictionary<string, string> param)
        {
            return Callback("get_download_cache_dir", Global.DownloadCacheDirectory);
        }

        public Task SetDownloadCacheDir(Dictionary<string, string> param)
        {
            var directory = Arg(param, "directory");
            // Needs a non-empty rooted path and no download running.
            bool result = directory.Length > 0 && Path.IsPathRooted(directory) && Global.NowDownloadings.Count == 0;
            if (result)
            {
                Global.DownloadCacheDirectory = directory;
                Global.CheckDownloadCacheDirectory();
                // Success only if the check left the folder set as asked. The setting is saved
                // either way.
                result = Global.DownloadCacheDirectory == directory;
                Global.Setting.Save();
            }
            return Callback("set_download_cache_dir", result, Global.DownloadCacheDirectory);
        }

        public Task SelectDownloadCacheDir(Dictionary<string, string> param)
        {
            var directory = OnUiThread(() =>
            {
                using var dialog = new FolderBrowserDialog { SelectedPath = Global.DownloadCacheDirectory };
                // "" when the dialog is canceled.
                return dialog.ShowDialog(Global.MainForm) == DialogResult.OK ? dialog.SelectedPath : "";
            });
            return Callback("directory_select", directory);
        }
        #endregion

        #region Game
        public async Task GameBoot(Dictionary<string, string> param)
        {
            using var running = new AtomicReference(_running);
            var gameId = Arg(param, "game_id");
            var game = Global.InstallGames.Find(x => x.GameID == gameId);
            bool result = false;
            if (game != null && game.IsExistDirectory)
            {
                var app = await Global.basicAPI.GetAppSetting(new GameIdTokenParam(gameId));
                // "" makes File.Exists false, so a missing app setting means no launch.
                var exe = app == null ? "" : Path.Combine(game.InstallDirectory, app.LaunchFile);
                if (File.Exists(exe))
                {
                    // Set before the start attempt, so it stays true even if the process fails to
                    // start.
                    game.BootFromLauncher = true;
                    try
                    {
                        // Without shell execute, the launch file must itself be an executable; it
                        // runs with the install folder as its working directory.
                        using var process = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = game.InstallDirectory, UseShellExecute = false });
                        result = process != null;
                    }
                    catch (Exception ex)
                    {
                        Global.AddLogApiException(ex);
                    }
                }
            }
            await Callback("game_run", gameId, result);
        }

        public Task RequestGamePlaying(Dictionary<string, string> param)
        {
            var gameId = Arg(param, "game_id");
            // null when no IPC server exists.
            return Callback("game_playing", gameId, Global.AuthIpcServer?.IsRunningGameByID(gameId));
        }

        public Task GameShutdownRequest(Dictionary<string, string> param)
        {
            Global.AuthIpcServer?.ExitProcessRequest(Arg(param, "game_id"));
            return Task.CompletedTask;
        }
        #endregion
    }
}
