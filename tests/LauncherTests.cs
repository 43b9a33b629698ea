// Tests of what the launcher does for the page and the user, each through the launcher's own
// code against the store server stand-in, with the launcher started in this process (Fixture.cs).
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AllaTor;
using AllaTor.API;
using AllaTor.AppCertification;
using AllaTor.Forms;
using AllaTor.Install;
using AllaTor.Windows;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public class LauncherTests
    {
        readonly Launcher l;
        public LauncherTests(Launcher launcher) { l = launcher; }

        static T Run<T>(Func<Task<T>> call) => Task.Run(call).Result;

        // The start reached the API session and the store's top page; with the server down the session is invalid.
        [Fact]
        public void Start_opens_top_page_and_fails_without_server()
        {
            Assert.False(Global.basicAPI.LauncherAPI.IsInvalidBasic);
            Assert.Equal("/front/login.html", Regex.Match(Launcher.Out.Since(0), @"GET (/front/\S+) -> 200").Groups[1].Value);

            l.Server.Stop();
            try
            {
                Assert.True(Task.Run(() => new Basic()).Result.LauncherAPI.IsInvalidBasic);
            }
            finally
            {
                l.Server = l.StartServer();
            }
            Assert.False(Task.Run(() => new Basic()).Result.LauncherAPI.IsInvalidBasic);
        }

        // The self-update's pieces: newest version, its file info, and the zip whose MD5 MainForm checks.
        [Fact]
        public void SelfUpdate_finds_and_downloads_the_newest_launcher()
        {
            var dir = Directory.CreateDirectory(Path.Combine(l.Data, "launcher", "1.2.3")).FullName;
            File.WriteAllText(Path.Combine(dir, "setup.msi"), "msi 1.2.3");
            try
            {
                var version = Run(() => Global.basicAPI.LauncherVersionCheck())!.Version;
                Assert.Equal("1.2.3.0", version.ToString());
                var info = Run(() => Global.basicAPI.GetLauncherInfo(new GetLauncherFileParam { Version = version }))!;
                var file = Assert.Single(info.FileInfos);
                var zip = new MemoryStream();
                Assert.True(Run(() => Global.basicAPI.DownloadLauncher(file, zip)).IsSuccess);
                zip.Position = 0;
                using (var md5 = MD5.Create())
                    Assert.Equal(file.MD5, AllaTor.Util.Misc.ToHex(md5.ComputeHash(zip)));
                using var archive = new ZipArchive(zip);
                Assert.Equal("msi 1.2.3", new StreamReader(archive.GetEntry("setup.msi")!.Open()).ReadToEnd());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // A page that can't be reached shows MainForm.resx's error text; the next good page hides it.
        [Fact]
        public void Unreachable_page_shows_the_error_text()
        {
            var label = l.Form.Controls.OfType<Label>().Single();
            string Text() => (string)l.Form.Invoke(new Func<string>(() => label.Text));
            var expected = new ComponentResourceManager(typeof(MainForm)).GetString("HttpErrorMessage000")!;
            l.Form.Invoke(new Action(() => l.WebView.Source = new Uri("http://127.0.0.1:1/")));
            Launcher.Until(() => Text() != "");
            Assert.Equal("　　　　" + expected.Replace("\n", "\n　　　　"), Text());
            l.Form.Invoke(new Action(l.Form.ShowTopPage));
            Launcher.Until(() => Text() == "");
        }

        // Leaving through the exit path (ExitApp, as the tray menu's Exit does) takes the tray icon away;
        // on a second main window, so the shared one stays open for the other tests.
        [Fact]
        public void Exit_takes_the_tray_icon_away()
        {
            MainForm form = null!;
            l.Form.Invoke(new Action(() => { form = new MainForm(); form.Show(); }));
            var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            try
            {
                Assert.NotNull(tray.Icon);
                l.Form.Invoke(new Action(() => typeof(MainForm).GetMethod("ExitApp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)));
                Launcher.Until(() => form.IsDisposed);
                Assert.Null(tray.Icon); // a disposed NotifyIcon is off the tray and holds no icon
            }
            finally
            {
                NisWO.AuthServer.SetShowDlc(l.Form.ShowDlcPage);
            }
        }

        // Window place and size, install folders and the cache folder survive setting.json.
        [Fact]
        public void Window_setting_survives_save_and_load()
        {
            var cache = Directory.CreateDirectory(Path.Combine(l.Root, "cache-5")).FullName;
            var before = Global.DownloadCacheDirectory;
            var saved = new Setting { WindowPosition = new Point(12, 34), WindowSize = new Size(1280, 720), LastestSelectInstallDir = "/games/b" };
            saved.RegisteredInstallDir.AddRange(new[] { "/games/a", "/games/b" });
            Global.DownloadCacheDirectory = cache;
            saved.Save();
            Global.DownloadCacheDirectory = before;
            var loaded = new Setting();
            loaded.Load();
            Assert.Equal((saved.WindowPosition, saved.WindowSize, "/games/b", cache), (loaded.WindowPosition, loaded.WindowSize, loaded.LastestSelectInstallDir, Global.DownloadCacheDirectory));
            Assert.Equal(saved.RegisteredInstallDir, loaded.RegisteredInstallDir);
            Global.DownloadCacheDirectory = before;
        }

        // A window being resized (WM_SIZING edge in WParam) snaps to a 16:9 client area of at least 960x540.
        [Theory]
        [InlineData(2, 0, 0, 1600, 800, 0, 0, 1600, 900)]      // right edge: height follows width at the bottom
        [InlineData(4, 100, 100, 1700, 900, 100, 0, 1700, 900)] // top-left corner: height follows width at the top
        [InlineData(6, 0, 0, 1000, 900, 0, 0, 1600, 900)]      // bottom edge: width follows height at the right
        [InlineData(2, 10, 20, 800, 300, 10, 20, 970, 560)]    // too small: 960x540 from the top-left corner
        public void Resized_window_snaps_to_16_9(int edge, int x1, int y1, int x2, int y2, int ex1, int ey1, int ex2, int ey2)
        {
            // On the launcher's UI thread: Mono's WinForms posts every await to the thread of the first control.
            var rect = new RECT { Left = x1, Top = y1, Right = x2, Bottom = y2 };
            l.Form.Invoke(new Action(() =>
            {
                using var form = new System.Windows.Forms.Form();
                AllaTor.Util.Form.AdjustWindowRect(form, 0, 960, 540, ref rect, edge);
            }));
            Assert.Equal((ex1, ey1, ex2, ey2), (rect.Left, rect.Top, rect.Right, rect.Bottom));
        }

        // auth_code signs in with a known code (token and user code set) and not with an unknown one.
        [Theory]
        [InlineData(Launcher.AliceCode, true)]
        [InlineData("no-such-code", false)]
        public void AuthCode_signs_in_only_with_a_known_code(string code, bool ok)
        {
            Global.AccessToken = Global.RefreshToken = Global.UserCode = ""; // signed out
            var output = Launcher.Call(l.Page.AuthCode, "code", code);
            Assert.Contains($"script: auth_code_callback({(ok ? "true" : "false")});", output);
            Assert.Equal(ok, Global.AccessToken != "" && Global.UserCode != "");
        }

        // logout expires the token at the server, forgets the tokens and the user, and shows the top page.
        [Fact]
        public void LogOut_forgets_the_session()
        {
            Launcher.SignIn();
            var token = Global.AccessToken;
            int mark = Launcher.Out.Length;
            var output = Launcher.Call(l.Page.LogOut);
            Assert.Contains($"POST /public/api/accessTokenForceExpired code={token} -> 200", output);
            Assert.Equal("", Global.AccessToken + Global.RefreshToken + Global.UserCode);
            Launcher.WaitFor(mark, "GET /front/login.html -> 200");
        }

        // A call with an expired token (419) refreshes the token and is repeated, without a failure.
        [Fact]
        public void Expired_token_is_refreshed_and_the_call_repeated()
        {
            Launcher.SignIn();
            var old = Global.AccessToken;
            Run(() => Global.basicAPI.AccessTokenForceExpired());
            int failures = 0;
            EventHandler<Basic.FailedRequestArgs> count = (s, e) => failures++;
            Global.basicAPI.OnApiFailed += count;
            int mark = Launcher.Out.Length;
            try
            {
                Assert.Equal("Game.exe", Run(() => Global.basicAPI.GetAppSetting(new GameIdTokenParam("1001")))?.LaunchFile);
            }
            finally
            {
                Global.basicAPI.OnApiFailed -= count;
            }
            Assert.Equal(0, failures);
            Assert.NotEqual(old, Global.AccessToken);
            Assert.Matches(new Regex("appInfoGet .*-> 419.*userAuthCodeRefresh .*-> 200.*appInfoGet .*-> 200", RegexOptions.Singleline), Launcher.Out.Since(mark));
        }

        // A refresh that doesn't help ends the call: the server still answers 419 after it, or refuses it
        // (then the stored tokens stay).
        [Fact]
        public void Refresh_that_does_not_help_ends_the_call()
        {
            l.Server.Stop();
            l.Server = l.StartServer(0); // every token has expired as soon as it is issued
            try
            {
                Launcher.SignIn();
                var call = Task.Run(() => Global.basicAPI.GetAppSetting(new GameIdTokenParam("1001")));
                Assert.True(call.Wait(TimeSpan.FromSeconds(30)), "the call kept refreshing");
                Assert.Equal((HttpStatusCode)419, call.Result!.StatusCode);
                var tokens = (Global.AccessToken, "unknown-refresh-token");
                Global.RefreshToken = tokens.Item2;
                Assert.False(Run(() => Global.basicAPI.RefreshToken())!.IsSuccess);
                Assert.Equal(tokens, (Global.AccessToken, Global.RefreshToken));
            }
            finally
            {
                l.Server.Stop();
                l.Server = l.StartServer();
            }
        }

        // Every file of the newest version lands with the right MD5, and install.json keeps the record.
        [Fact]
        public void Install_puts_every_file_and_records_it()
        {
            Launcher.SignIn();
            var progress = new List<double>();
            var result = Run(() => GameInstaller.Install("1001", Path.Combine(l.Root, "install-1001"), p => { lock (progress) progress.Add(p); }));
            Assert.Equal(InstallResult.Complete, result);
            var dir = Path.Combine(l.Root, "install-1001", "SampleQuest");
            Assert.Equal(Launcher.Tree(Path.Combine(l.Data, "games", "1001", "1.0.0")), Launcher.Tree(dir));
            lock (progress) Assert.Contains(100.0, progress);

            Global.InstallGames.Set(new List<AllaTor.Environment.InstallInfomation>());
            Assert.True(Global.LoadInstallInfomation());
            var record = Global.InstallGames.Find(x => x.GameID == "1001")!;
            Assert.Equal(("1.0.0", dir), (record.Version, record.InstallDirectory));
            Assert.NotEqual("", record.FileInfo);
        }

        // game_download_cancel stops a running install; the next install resumes a cut file with a Range request.
        [Fact]
        public void Install_cancelled_then_resumed_from_the_cache()
        {
            l.NewGame("2001");
            Launcher.SignIn();
            Assert.Contains("script: game_download_cancel_callback(\"2001\", false);", Launcher.Call(l.Page.GameDownloadCancel, "game_id", "2001"));
            var dir = Path.Combine(l.Root, "install-2001");
            int mark = Launcher.Out.Length;
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var install = GameInstaller.Install("2001", dir, _ => { }); // listed in NowDownloadings before it returns
                l.Page.GameDownloadCancel(new Dictionary<string, string> { ["game_id"] = "2001" }).Wait();
                Assert.Equal(InstallResult.Canceled, install.Result);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            Assert.Contains("script: game_download_cancel_callback(\"2001\", true);", Launcher.Out.Since(mark));
            Assert.Null(Global.InstallGames.Find(x => x.GameID == "2001"));

            var info = Run(() => Global.basicAPI.GetGameFileInfo(new GetGameFileInfoParam { GameId = "2001" }))!;
            var story = info.GameData.fileInfos.Single(f => f.Dest == "data/story.txt");
            var bytes = File.ReadAllBytes(Path.Combine(l.Data, "games", "2001", "1.0.0", "data", "story.txt"));
            File.WriteAllBytes(Path.Combine(Global.DownloadCacheDirectory, "2001", story.ID.ToString()), bytes.Take(20).ToArray());
            mark = Launcher.Out.Length;
            Assert.Equal(InstallResult.Complete, Run(() => GameInstaller.Install("2001", dir, _ => { })));
            Assert.Contains($"GET /files/2001/0/{story.ID} Range:bytes=20- -> 206", Launcher.Out.Since(mark));
            Assert.Equal(Launcher.Tree(Path.Combine(l.Data, "games", "2001", "1.0.0")), Launcher.Tree(Path.Combine(dir, "SampleQuest")));

            // A download cancelled before its request goes out ends as cancelled, not as retried.
            var cut = Path.Combine(l.Root, "cancelled-2001");
            Assert.Equal(DownloadResultStatus.Canceled, Run(() => Global.basicAPI.DownloadGameData(info.GameData, story, cut, cut + ".final", new DownloadProgress(story.FileSize, new DownloadProgressContainer()), new CancellationToken(true))));
        }

        // game_update patches changed files (diffs), adds new ones, removes dropped ones and records the version.
        [Fact]
        public void Update_patches_adds_and_removes_and_records_the_version()
        {
            var game = l.NewGame("2002");
            var dir = l.Install("2002");
            var next = Launcher.CopyDir(Path.Combine(l.Data, "next", "1001", "1.1.0"), Path.Combine(game, "1.1.0"));
            var output = Launcher.Call(l.Page.GameUpdate, "game_id", "2002");
            Assert.Contains("script: game_update_callback(\"2002\", \"complete\");", output);
            Assert.Matches(@"GET /files/2002/1/\d+ -> 200", output); // a diff from version id 1
            Assert.Equal(Launcher.Tree(next), Launcher.Tree(dir));
            Assert.Equal("1.1.0", Global.InstallGames.Find(x => x.GameID == "2002")!.Version);
        }

        // An update ends with the new version also when the user deleted a file it patches (whole file).
        [Fact]
        public void Update_of_a_deleted_file_ends_with_the_new_version()
        {
            var id = "2007";
            var game = l.NewGame(id);
            var story = Path.Combine(l.Install(id), "data", "story.txt");
            File.Delete(story);
            var next = Launcher.CopyDir(Path.Combine(l.Data, "next", "1001", "1.1.0"), Path.Combine(game, "1.1.0"));
            Assert.Contains($"script: game_update_callback(\"{id}\", \"complete\");", Launcher.Call(l.Page.GameUpdate, "game_id", id));
            Assert.Equal(Launcher.Tree(next), Launcher.Tree(Path.GetDirectoryName(Path.GetDirectoryName(story))!));
        }

        // A cut download resumed from a wrong start is fetched again whole; one resumed with an expired
        // token is refreshed and still completes.
        [Theory]
        [InlineData(false, "garbage!", "Range:bytes=8- -> 206")]
        [InlineData(true, "Sample", "Range:bytes=6- -> 206")]
        public void Resumed_download_ends_with_the_right_file(bool expired, string start, string step)
        {
            Launcher.SignIn();
            var info = Run(() => Global.basicAPI.GetGameFileInfo(new GetGameFileInfoParam { GameId = "1001" }))!;
            var file = info.GameData.fileInfos.Single(f => f.Dest == "data/story.txt");
            var cache = Path.Combine(l.Root, $"resume-{expired}");
            File.WriteAllText(cache, start);
            if (expired)
                Run(() => Global.basicAPI.AccessTokenForceExpired());
            int mark = Launcher.Out.Length;
            var result = Run(() => Global.basicAPI.DownloadGameData(info.GameData, file, cache, cache + ".final", new DownloadProgress(file.FileSize, new DownloadProgressContainer()), CancellationToken.None));
            Assert.Equal(DownloadResultStatus.Success, result);
            Assert.Equal(file.MD5, Launcher.Md5(cache));
            Assert.Contains(step, Launcher.Out.Since(mark));
        }

        // game_uninstall removes the folder and the record; a second one has nothing to remove.
        [Fact]
        public void Uninstall_removes_the_folder_and_the_record()
        {
            l.NewGame("2003");
            var dir = l.Install("2003");
            Assert.Contains("script: game_uninstall_callback(\"2003\", true);", Launcher.Call(l.Page.GameUnInstall, "game_id", "2003"));
            Assert.False(Directory.Exists(dir));
            Assert.True(Global.LoadInstallInfomation());
            Assert.Null(Global.InstallGames.Find(x => x.GameID == "2003"));
            Assert.Contains("script: game_uninstall_callback(\"2003\", false);", Launcher.Call(l.Page.GameUnInstall, "game_id", "2003"));
        }

        // check_install reports the installed version; check_install_files names a deleted file.
        [Fact]
        public void Check_finds_the_install_and_a_missing_file()
        {
            l.NewGame("2004");
            var dir = l.Install("2004");
            Assert.Contains("script: check_install_callback(\"2004\", true, \"1.0.0\", false);", Launcher.Call(l.Page.CheckInstall, "game_id", "2004"));
            Assert.Contains("script: check_install_files_callback(\"2004\", true, []);", Launcher.Call(l.Page.CheckInstallFiles, "game_id", "2004"));
            File.Delete(Path.Combine(dir, "data", "intro.txt"));
            Assert.Contains("script: check_install_files_callback(\"2004\", false, [\"data/intro.txt\"]);", Launcher.Call(l.Page.CheckInstallFiles, "game_id", "2004"));
        }

        // game_run starts the game, it authenticates over the pipes (game_playing), plays, and its
        // play time reaches the server before the page hears game_finish_callback.
        [Fact]
        public void Game_runs_authenticates_and_its_play_time_is_uploaded()
        {
            l.NewGame("2005");
            l.Install("2005");
            var ipc = new IpcServer();
            Global.AuthIpcServer = ipc;
            try
            {
                int mark = Launcher.Out.Length;
                Assert.Contains("script: game_run_callback(\"2005\", true);", Launcher.Call(l.Page.GameBoot, "game_id", "2005"));
                Launcher.Until(() => Launcher.Call(l.Page.RequestGamePlaying, "game_id", "2005").Contains("game_playing_callback(\"2005\", true);"), 60);
                var log = Launcher.WaitFor(mark, "script: game_finish_callback( '2005' )", 60);
                var played = Regex.Match(log, @"playtime Alice 2005 \+(\d+) = ");
                Assert.True(played.Success, log);
                Assert.InRange(long.Parse(played.Groups[1].Value), 1000, 60000);
            }
            finally
            {
                ipc.Terminate();
                Global.AuthIpcServer = null;
            }
        }

        // A game that crashes after game_run ends in the crash report dialog, each time in a row;
        // its Send reaches crashReportSet with the module of the game's dump.
        [Fact]
        public void Crashed_game_ends_in_the_crash_report_dialog()
        {
            l.NewGame("2008", "crash=true");
            l.Install("2008");
            var ipc = new IpcServer();
            Global.AuthIpcServer = ipc;
            try
            {
                for (int crash = 0; crash < 2; crash++)
                {
                    int mark = Launcher.Out.Length;
                    Assert.Contains("script: game_run_callback(\"2008\", true);", Launcher.Call(l.Page.GameBoot, "game_id", "2008"));
                    l.Form.Invoke(new Action(l.EnabledReportSend().PerformClick));
                    Launcher.WaitFor(mark, "crash report 2008 module=Game.exe+0x", 30);
                    // The sent report closes its dialog, so the next crash can't be answered by this one's Send.
                    Launcher.Until(() => !(bool)l.Form.Invoke(new Func<bool>(() => Application.OpenForms.OfType<DumpReportDialog>().Any())));
                }
            }
            finally
            {
                ipc.Terminate();
                Global.AuthIpcServer = null;
            }
        }

        // A dump.txt whose last line is a label without a line end is still read; its Send reports the value.
        [Fact]
        public void Crash_dump_ending_without_a_line_end_is_reported()
        {
            Launcher.SignIn();
            using var game = Process.Start("sleep", "1.5")!;
            game.WaitForExit();
            var dump = Directory.CreateDirectory(Path.Combine(Global.CrashDumpDirectory, $"{game.StartTime.AddSeconds(1):yyyyMMdd_HHmmss}_{game.Id}")).FullName;
            File.WriteAllText(Path.Combine(dump, "dump.txt"), "ExceptionAddress: 0x0000000000401000\nExceptionCode: 0xC0000005\nExceptionFlags: 0x00000001");
            int mark = Launcher.Out.Length;
            var check = Task.Run(() => DumpReportDialog.CrashReportCheck(game, "/games/3010/Game.exe", "3010", l.Form, DumpReportType.Crash));
            try
            {
                l.Form.Invoke(new Action(l.EnabledReportSend().PerformClick));
                Launcher.WaitFor(mark, "crash report 3010 module=/games/3010/Game.exe? address=0x401000 ex_code=0xc0000005 flags=1 ", 30);
                Assert.True(check.Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                l.Form.Invoke(new Action(() => Application.OpenForms.OfType<DumpReportDialog>().ToList().ForEach(d => d.Close())));
                Directory.Delete(dump, true);
            }
        }

        // The machine's SID and MAC address go to the page.
        [Fact]
        public void Machine_ids_go_to_the_page()
        {
            Assert.Matches(@"script: get_machine_sid_callback\(""S-1-5-21-\d+-\d+-\d+""\);", Launcher.Call(l.Page.GetMachineSID));
            bool hasNic = NetworkInterface.GetAllNetworkInterfaces().Any(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.GetPhysicalAddress().GetAddressBytes().Length > 0);
            Assert.Matches(hasNic ? @"script: get_mac_address_callback\(""[0-9A-F]{2}(-[0-9A-F]{2})+""\);" : @"script: get_mac_address_callback\(""""\);", Launcher.Call(l.Page.GetMacAddress));
        }

        // open_web_page hands http(s) addresses to the desktop's opener and nothing else.
        [Fact]
        public void Web_page_opens_in_the_browser_only_for_http()
        {
            var bin = Directory.CreateDirectory(Path.Combine(l.Root, "bin")).FullName;
            var opened = Path.Combine(l.Root, "opened.txt");
            var opener = Path.Combine(bin, "xdg-open");
            File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            Process.Start("chmod", "+x " + opener)!.WaitForExit();
            var path = System.Environment.GetEnvironmentVariable("PATH");
            System.Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Launcher.Call(l.Page.OpenWebPage, "url", "file:///etc/passwd");
                Launcher.Call(l.Page.OpenWebPage, "url", "https://store.example/news?id=1");
                Launcher.Until(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n"));
                Assert.Equal("https://store.example/news?id=1\n", File.ReadAllText(opened));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        // The download cache folder is set (made and saved), read back, refused when relative, and cleared.
        [Fact]
        public void Download_cache_folder_is_set_read_and_cleared()
        {
            var before = Global.DownloadCacheDirectory;
            var dir = Path.Combine(l.Root, "cache-15");
            var json = JsonSerializer.Serialize(dir);
            try
            {
                Assert.Contains($"script: set_download_cache_dir_callback(true, {json});", Launcher.Call(l.Page.SetDownloadCacheDir, "directory", dir));
                Assert.True(Directory.Exists(dir));
                Assert.Contains($"script: get_download_cache_dir_callback({json});", Launcher.Call(l.Page.GetDownloadCacheDir));
                Assert.Contains($"script: set_download_cache_dir_callback(false, {json});", Launcher.Call(l.Page.SetDownloadCacheDir, "directory", "relative/cache"));
                Global.DownloadCacheDirectory = before;
                new Setting().Load();
                Assert.Equal(dir, Global.DownloadCacheDirectory);

                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "1001")).FullName, "7"), "part");
                File.WriteAllText(Path.Combine(dir, "loose"), "part");
                Assert.Contains("script: download_cache_clear_callback(true);", Launcher.Call(l.Page.ClearDownloadCache));
                Assert.Empty(Directory.GetFileSystemEntries(dir));
            }
            finally
            {
                Global.DownloadCacheDirectory = before;
            }
        }

        // A running game's DLC request (AuthServer's callback) shows the DLC list or detail page.
        [Theory]
        [InlineData("", "/front/dlc/1001.html")]
        [InlineData("7", "/front/dlc/1001/7.html")]
        public void Dlc_page_shown_when_the_game_asks(string dlc, string page)
        {
            int mark = Launcher.Out.Length;
            IntPtr game = Marshal.StringToHGlobalAnsi("1001"), dlcId = Marshal.StringToHGlobalAnsi(dlc);
            Task.Run(() => l.Form.ShowDlcPage(game, dlcId, 0)).Wait(); // reads both strings before its first await
            Marshal.FreeHGlobal(game);
            Marshal.FreeHGlobal(dlcId);
            Launcher.WaitFor(mark, $"GET {page} -> 200");
            Assert.Equal(page, l.WebView.Source.AbsolutePath);
        }

        // A failed call raises OnApiFailed; ApiFailedForm (as Program wires it) shows the status and
        // body of an error reply, or the body of a 200 reply that could not be read.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Failed_call_raises_OnApiFailed_with_the_reply(bool unreadableReply)
        {
            string? shown = null;
            EventHandler<Basic.FailedRequestArgs> show = (s, e) =>
            {
                using var form = new ApiFailedForm { Alt = e.ReasonMessage, HttpResponse = e.HttpResponse };
                typeof(System.Windows.Forms.Form).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { EventArgs.Empty });
                shown = form.Controls.OfType<TextBox>().Single().Text;
            };
            Global.basicAPI.OnApiFailed += show;
            try
            {
                if (unreadableReply)
                    Assert.Null(Run(() => Global.basicAPI.CallPostAPI<GameFileInfoResult>("public/api/gameVersionGet", new GameIdParam("1001"))));
                else
                    Assert.Equal(HttpStatusCode.NotFound, Run(() => Global.basicAPI.GetGameVersion(new GameIdParam("9999")))!.StatusCode);
            }
            finally
            {
                Global.basicAPI.OnApiFailed -= show;
            }
            Assert.NotNull(shown);
            Assert.Contains(unreadableReply ? "\"version_number\":\"1.0.0\"" : "Status: 404", shown);
            Assert.Contains(unreadableReply ? "\"combined_md5_checksum\"" : "unknown game 9999", shown);
        }

        // PlayInfoDatas: play time saved for one user is read back (and uploaded) for that user only.
        [Fact]
        public void Play_data_is_readable_only_by_its_user()
        {
            Launcher.SignIn();
            var mine = new PlayInfoDatas("Uplay1");
            mine.AddPlayTime("3001", 5000);
            mine.Save();
            File.Copy(Path.Combine(Global.LocalAppDirectory, "Uplay1.json"), Path.Combine(Global.LocalAppDirectory, "Uplay2.json"), true);
            int mark = Launcher.Out.Length;
            Task.Run(() => new PlayInfoDatas("Uplay2").Load()).Wait();
            Assert.DoesNotContain("playtime Alice 3001", Launcher.Out.Since(mark));
            Task.Run(() => new PlayInfoDatas("Uplay1").Load()).Wait();
            Assert.Contains("playtime Alice 3001 +5000 = 5000", Launcher.Out.Since(mark));
        }
    }
}
