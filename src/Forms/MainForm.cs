/*
 * Hosts the launcher's browser window and connects the page to native launcher actions. The
 * constructor fills a table that maps message names posted by the page to PostScript handlers.
 * Load sets the window bounds and then runs InitializeWebView, which creates the WebView2
 * environment, runs VersionCheck, injects a script, navigates to the login page and subscribes to
 * navigation and message events. Page messages are JSON objects dispatched by their "method"
 * property, and navigation status codes switch between the web view and an error label. Closing
 * happens in two stages: FormClosing only hides the window until ExitApp sets _closeOk, waits for
 * PostScript work to finish and closes again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using AllaTor.API;
using AllaTor.Environment;
using AllaTor.Util;
using AllaTor.Windows;
using NisWO;

namespace AllaTor.Forms
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Created on the worker thread in the constructor and given the web view, so its handlers
		/// and GameShutdowned can run script in the page.
		/// </summary>
		internal PostScript postScript;

		/// <summary>
		/// Keyed by the "method" value the page posts; each entry pairs a PostScript handler with
		/// the flag passed to PostMethodInfo.
		/// </summary>
		private Dictionary<string, PostMethodInfo> postMethods_ = new Dictionary<string, PostMethodInfo>();
		private DebugForm _dbgForm = new DebugForm();
		/// <summary>
		/// Loaded once WebView2 is ready and again by ShowTopPage.
		/// </summary>
		private readonly Uri toppageUri = new Uri(Const.EnvironmentURL + "/front/login.html");

		public bool IsClosingApp { get { return _closeOk; } }
		/// <summary>
		/// Stays false until ExitApp runs; while it is false, FormClosing turns a close into a hide
		/// and GameShutdowned still notifies the page.
		/// </summary>
		private bool _closeOk = false;
        /// <summary>
        /// One-shot reload timer created by setError for an error status; it is disposed before
        /// each replacement and whenever a navigation starts.
        /// </summary>
        System.Threading.Timer autoReloadTimer;

		internal bool ForceUpdate;
		/// <summary>
		/// These minimums are passed to Util.Form.AdjustWindowRect both when saved bounds are
		/// restored in Load and during WM_SIZING.
		/// </summary>
		private const int MinWinWidth = 960;
		private const int MinWinHeight = 540;

        public MainForm()
		{
			InitializeComponent();

			Text = System.Windows.Forms.Application.ProductName;
			_webView.Dock = DockStyle.Fill;
			_errorLabel.Dock = DockStyle.Fill;
			_errorLabel.Visible = false;

			_tray.Icon = Icon;
			_tray.Text = System.Windows.Forms.Application.ProductName ?? "";
			_mnuExit.Text = System.Windows.Forms.Application.ProductName + _mnuExit.Text;

			// The handler table is filled on a separate MTA thread, and Join blocks the
			// constructor until it finishes, so postScript and postMethods_ are complete before
			// any event handler below is attached.
			Thread thread = new Thread(
				()=>
				{
					postScript = new PostScript() { _webView = _webView };

					//ランチャーメソッドの追加
					postMethods_["auth_code"] = new PostMethodInfo(postScript.AuthCode, true);
					postMethods_["game_install"] = new PostMethodInfo(postScript.GameInstall, true);
					postMethods_["game_update"] = new PostMethodInfo(postScript.GameUpdate, true);
					postMethods_["game_uninstall"] = new PostMethodInfo(postScript.GameUnInstall, true);
					postMethods_["game_run"] = new PostMethodInfo(postScript.GameBoot, true);
					postMethods_["send_dump"] = new PostMethodInfo(postScript.SendReport, true);
					postMethods_["check_install"] = new PostMethodInfo(postScript.CheckInstall, true);
					postMethods_["check_install_files"] = new PostMethodInfo(postScript.CheckInstallFiles, true);
					postMethods_["get_mac_address"] = new PostMethodInfo(postScript.GetMacAddress, true);
					postMethods_["get_machine_sid"] = new PostMethodInfo(postScript.GetMachineSID, true);
					postMethods_["logout"] = new PostMethodInfo(postScript.LogOut, true);
					postMethods_["game_playing"] = new PostMethodInfo(postScript.RequestGamePlaying, true);
					postMethods_["game_shutdown"] = new PostMethodInfo(postScript.GameShutdownRequest, true);
					postMethods_["game_download_cancel"] = new PostMethodInfo(postScript.GameDownloadCancel, true);
					postMethods_["open_web_page"] = new PostMethodInfo(postScript.OpenWebPage, true);
					postMethods_["download_cache_clear"] = new PostMethodInfo(postScript.ClearDownloadCache, false);
					postMethods_["get_download_cache_dir"] = new PostMethodInfo(postScript.GetDownloadCacheDir, false);
					postMethods_["set_download_cache_dir"] = new PostMethodInfo(postScript.SetDownloadCacheDir, false);
					postMethods_["directory_select"] = new PostMethodInfo(postScript.SelectDownloadCacheDir, true);
				});
			thread.SetApartmentState(ApartmentState.MTA);
			thread.Start();
            thread.Join();

			Load += MainForm_Load;
			Shown += MainForm_Shown;
			FormClosed += MainForm_FormClosed;
			FormClosing += MainForm_FormClosing;

			// Registers ShowDlcPage as the callback AuthServer uses to open a DLC page; its
			// arguments arrive as native ANSI string pointers.
			NisWO.AuthServer.SetShowDlc(ShowDlcPage);
		}

		/// <summary>
		/// Does nothing when the game id pointer yields null. A non-empty DLC id requests the DLC
		/// detail page URL, while an empty or null one requests the game's DLC list page. The
		/// navigation runs through Invoke on the UI thread, and a non-zero setForeGround also
		/// activates the window.
		/// </summary>
		internal async void ShowDlcPage(nint _gameid, nint _dlcid, int setForeGround)
		{
			var gameId = Marshal.PtrToStringAnsi(_gameid);
			var dlcId = Marshal.PtrToStringAnsi(_dlcid);
			if (gameId != null)
			{
				GetUrlResult? result;
				if(dlcId?.Length > 0)
				{
					result= await Global.basicAPI.GameDlcDetailPageURL(new DlcIdParam(gameId,dlcId));
				}
				else
				{
					result = await Global.basicAPI.GameDlcListPageURL(new GameIdParam(gameId));
				}
				// A null result fails the first comparison, so only a result that is successful
				// and not flagged as an error navigates.
				if(result?.IsSuccess == true && result?.IsError == false)
				{
					Invoke(new Action(() =>
					{
						_webView.Source = new Uri(result.URL);
						if (setForeGround != 0)
							this.Activate();
					}));
				}
			}
		}

		public void ShowTopPage()
		{
			_webView.Source = toppageUri;
		}

		/// <summary>
		/// Calls the page's game_finish_callback with the id inside single quotes, and is skipped
		/// once ExitApp has started shutting down.
		/// </summary>
		public async Task GameShutdowned(string gameid)
		{
			if(!_closeOk)
				await postScript.ExecuteScriptAsync($"game_finish_callback( '{gameid}' )");
		}

		/// <summary>
		/// Always hides the window. The close is cancelled unless _closeOk is set, so the window's
		/// close box sends the app to the tray and only the Close issued by ExitApp completes.
		/// </summary>
		private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
		{
			Hide();
			e.Cancel = !_closeOk;
		}

		private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
		{
			Global.AuthIpcServer?.ExitProcessRequest();
			_tray.Dispose();	// Mono's NotifyIcon(IContainer) doesn't join components, so Dispose wouldn't take it off the tray
		}

		private void MainForm_Shown(object? sender, EventArgs e)
		{
		}

		private async void MainForm_Load(object? sender, EventArgs e)
		{
			// A zero width or height means no size was saved, so the window takes 75% of the
			// primary screen and is centred on it. For example, a 1920x1080 screen at the origin
			// gives 1440x810 placed at (240,135).
			if (Global.Setting.WindowSize.Width * Global.Setting.WindowSize.Height == 0)
			{
				var primary = Screen.PrimaryScreen;
				if (primary != null)
				{
					Global.Setting.WindowSize.Width = (int)(primary.Bounds.Width * 0.75);
					Global.Setting.WindowSize.Height = (int)(primary.Bounds.Height * 0.75);
					Global.Setting.WindowPosition.X = (int)(primary.Bounds.X + primary.Bounds.Width * 0.25 / 2);
					Global.Setting.WindowPosition.Y = (int)(primary.Bounds.Y + primary.Bounds.Height * 0.25 / 2);
				}
			}

			// Still zero only when there is no primary screen; the designer's bounds are then
			// kept.
			if (Global.Setting.WindowSize.Width * Global.Setting.WindowSize.Height > 0)
			{
				RECT r = new RECT();
				r.Top = Global.Setting.WindowPosition.Y;
				r.Left = Global.Setting.WindowPosition.X;
				r.Right = r.Left + Global.Setting.WindowSize.Width;
				r.Bottom = r.Top + Global.Setting.WindowSize.Height;
				// Saved bounds go through the same adjustment used while sizing before they are
				// applied, so a stored rect is held to the same minimums as a dragged one.
				Util.Form.AdjustWindowRect(this, CreateParams.ExStyle, MinWinWidth, MinWinHeight, ref r, 3);
				Size = new Size(r.Width, r.Height);
				Left = r.Left;
				Top = r.Top;
			}

			// Runs after the bounds are applied; the update check and the first navigation both
			// happen inside this call.
			await InitializeWebView();
		}

		#region Version Check
		/// <summary>
		/// Gets the server's launcher version and file list, then compares the server version with
		/// Application.ProductVersion split on dots. Only major, minor and revision are compared,
		/// and a part that is missing or does not parse keeps its default value.
		/// </summary>
		private async Task VersionCheck()
		{
			var getVer = await Global.basicAPI.LauncherVersionCheck();

			Global.AddLogApiSystem($"GetVersion({getVer?.StatusCode}):{getVer}", -1);

			GetLauncherInfoResult res = await Global.basicAPI.GetLauncherInfo(new GetLauncherFileParam() { Version = getVer?.Version ?? new API.Version() });

			var ver = Application.ProductVersion.Split('.');
			API.Version localVersion = new API.Version();
			if (ver.Length > 0) int.TryParse(ver[0], out localVersion.Major);
			if (ver.Length > 1) int.TryParse(ver[1], out localVersion.Minor);
			if (ver.Length > 2) int.TryParse(ver[2], out localVersion.Revision);

			// The comparison works field by field, and an equal version counts as current. Server
			// 1.2.3 against local 1.2.3 returns here, while server 1.3.0 against local 1.2.9 goes
			// on to update.
			if (getVer.Version.Major < localVersion.Major ||
				(getVer.Version.Major == localVersion.Major && getVer.Version.Minor < localVersion.Minor) ||
				(getVer.Version.Major == localVersion.Major && getVer.Version.Minor == localVersion.Minor && getVer.Version.Revision <= localVersion.Revision))
			{
				Global.AddLogApiSystem("lastest version running.", -1);
				return;
			}

			foreach (var info in res.FileInfos)
			{
				String s = $" >{info.Url} Size:{info.FileSize} MD5:{info.MD5}\n";
				Global.AddLogApiSystem(s, -1);
			}

			if (res.StatusCode == HttpStatusCode.OK)
			{
				// An update is tried only on HTTP OK with exactly one file listed; the file is
				// downloaded into memory.
				if (res.FileInfos.Count == 1)
				{
					Stream? fileStream = null;
					bool hashOk = false;
					foreach (var fi in res.FileInfos)
					{
						fileStream = new MemoryStream();
						var download = await Global.basicAPI.DownloadLauncher(fi, fileStream);

						using (var md5 = MD5.Create())
						{
							// Rewinds the stream so the hash covers the whole download, whatever
							// position the download left it at.
							fileStream.Seek(0, SeekOrigin.Begin);
							var hash = md5.ComputeHash(fileStream);
							var md5String = Misc.ToHex(hash);
							// This is an exact string comparison, so the hex text from Misc.ToHex
							// must match the server's MD5 text, including letter case.
							hashOk = (md5String.CompareTo(fi.MD5) == 0);
						}
						Global.AddLogApiSystem($"DownloadLauncher({download.StatusCode}):{download.Stream?.Length} bytes. md5:{hashOk}", -1);
					}
					if (hashOk)
					{
						// A non-zero code reports the failing stage and exits. On success,
						// UpdateLauncher has already called ExitApp itself.
						var st = UpdateLauncher(fileStream);
						if (st != 0)
						{
							MessageBox.Show($"ランチャーのアップデートに失敗しました({st})");
							ExitApp();
						}
					}
					fileStream?.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns a code for each failing stage: 1 no stream, 2 not a readable zip, 3 neither work
		/// folder could be prepared, 4 folder missing, 5 extraction failed, 6 installer or msi
		/// missing, 7 no process returned, 8 start threw. It returns 0 after starting the installer
		/// and calling ExitApp.
		/// </summary>
		private int UpdateLauncher(Stream? installerZipStream)
		{
			if (installerZipStream == null)
				return 1;
			ZipArchive archive;
			try
			{
				installerZipStream.Seek(0, SeekOrigin.Begin);
				archive = new ZipArchive(installerZipStream);
			}
			catch
			{
				return 2;
			}

			string tmpDir = "";
			// Records dir in tmpDir, takes ownership of any existing folder through
			// FileSystem.SetOwners, deletes it recursively and recreates it empty. It returns
			// false and logs when any of these steps throws.
			bool SetDirectory(string dir)
			{
				tmpDir = dir;
				try
				{
					if (Directory.Exists(tmpDir))
					{
						FileSystem.SetOwners(tmpDir, false);
						Directory.Delete(tmpDir, true);
					}
					Directory.CreateDirectory(tmpDir);
					return true;
				}
				catch (Exception ex)
				{
					Global.AddLog(1000, "install", $"cannot delete {dir}");
					Global.AddLogApiException(ex);
					return false;
				}
			}
			tmpDir = Path.Combine(Global.LocalAppDirectory, ".Installer");
			if (!SetDirectory(tmpDir))
			{
				// Falls back to a folder under the user's temp path when the app-data location
				// cannot be prepared.
				tmpDir = Path.Combine(Path.GetTempPath(), ".RalvoTo");
				if (!SetDirectory(tmpDir))
					return 3;
			}
			if (!Directory.Exists(tmpDir))
				return 4;

			var pid = Process.GetCurrentProcess().Id;

			try
			{
				archive.ExtractToDirectory(tmpDir);
			}
			catch (Exception ex)
			{
				Global.AddLogApiException(ex);
				return 5;
			}

			var installerPath = Path.Combine(tmpDir,"MeltaDexInstaller.exe");
			var setupMsiPath = Path.Combine(tmpDir, "setup.msi");
			var msiPath = Path.Combine(tmpDir, "ElreRo.msi");

			// A package that holds setup.msi instead of the expected msi name is accepted by
			// renaming that file.
			if(!File.Exists(msiPath))
			{
				if (File.Exists(setupMsiPath))
				{
					File.Move(setupMsiPath, msiPath);
				}
			}
			if (!File.Exists(installerPath) || !File.Exists(msiPath))
				return 6;

			// Produces arguments such as -p1234 -msi"<dir>\x.msi" -post"<exe path>", passing the
			// current process id, the quoted msi path and this executable's quoted path.
			var args = string.Join(" ", new string[]
			{
				$"-p{pid}",
				@"-msi""" + msiPath + @"""",
				@"-post""" + Application.ExecutablePath + @"""",
			});
			try
			{
				MessageBox.Show($"ランチャーの更新がみつかりました。\n更新処理を行います");
				using Process? process = Process.Start(new ProcessStartInfo(installerPath, args) { CreateNoWindow = true, WorkingDirectory = tmpDir, UseShellExecute = true });
				if (process != null)
					ExitApp();
				else
					return 7;
			}
			catch
			{
				return 8;
			}
			return 0;
		}
		#endregion

		#region Form snapping

		/// <summary>
		/// For WM_SIZING, the proposed rect in lParam is adjusted in place using the dragged edge
		/// from wParam and written back. For WM_GETMINMAXINFO, the maximized size and position are
		/// set to the current bounds so that maximizing leaves the window where it is. That message
		/// returns without calling the base handler.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == (int)WinMsg.WM_SIZING)
			{
				var lParam = m.LParam;
				var rect = Marshal.PtrToStructure<RECT>(lParam);

				// ウィンドウサイズを調整
				Util.Form.AdjustWindowRect(this, CreateParams.ExStyle, MinWinWidth, MinWinHeight, ref rect, (int)m.WParam);

				Marshal.StructureToPtr(rect, lParam, true);
				m.Result = System.IntPtr.Zero;    // ウィンドウそのまま設定
			}
			else if (m.Msg == (int)WinMsg.WM_GETMINMAXINFO) // ウィンドウが大きさ変更中
			{
				object? structure = Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
				if (structure != null)
				{
					MINMAXINFO mmi = ((MINMAXINFO)(structure));
					mmi.ptMaxSize.x = Width;
					mmi.ptMaxSize.y = Height;
					mmi.ptMaxPosition.x = Left;
					mmi.ptMaxPosition.y = Top;
					Marshal.StructureToPtr(mmi, m.LParam, true);
				}
				return;
			}
			base.WndProc(ref m);
			return;
		}

		#endregion

		#region WebMessages
		/// <summary>
		/// We handle the messages sent to the document.meessage.postMessage here in C#
		/// Look in the Initialization method to see how we connect this method to the event.
		/// </summary>
		private void _webView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			try
			{
				// Expects a JSON object with a string "method"; any other string properties are
				// collected as options. A missing "method" or a non-string value throws and is
				// logged below, and an unknown method is ignored. For example,
				// {"method":"logout","a":"1"} calls the logout entry with a dictionary holding
				// a→1.
				using var document = JsonDocument.Parse(e.WebMessageAsJson);
				var root = document.RootElement;

				var method = root.GetProperty("method").GetString();
				if (method != null)
				{
					var option = new Dictionary<string, string?>();
					foreach (var item in root.EnumerateObject())
					{
						if (item.Name != "method") option[item.Name] = item.Value.GetString();
					}
					if (postMethods_.TryGetValue(method, out var minfo))
					{
						minfo.Call(option);
					}
				}
			}
			catch (Exception ex)
			{
				Global.AddLogApiError(ex.Message + "＞" + ex.StackTrace);
			}
		}
		#endregion

		#region WebVew Initializer

		public async Task InitializeWebView()
		{
			CoreWebView2Environment? env;
			// The browser's user data folder is placed under LocalAppDirectory.
			env = await CoreWebView2Environment.CreateAsync(null, Global.LocalAppDirectory);
			await _webView.EnsureCoreWebView2Async(env);

			// Runs once the browser is ready but before any page loads; if an update starts,
			// ExitApp has already been called at this point.
			await VersionCheck();

			// Mouse buttons 3 and 4 are the DOM back and forward buttons. Listening in the capture
			// phase on window stops them before page handlers see them.
			var _disableNaviMouseScript = @"
            (function() {
                function disableNaviMouseButton(e) {
                    if (e.button === 3 || e.button === 4) {
                        e.preventDefault();
                        e.stopPropagation();
                    }
                }
                window.addEventListener('mousedown', disableNaviMouseButton, true);
                window.addEventListener('mouseup', disableNaviMouseButton, true);
            })();";
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
			_webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // スクリプトを文書読み込み時に注入する
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_disableNaviMouseScript);

			// Runs on the UI thread. It sets the first page, attaches the message and navigation
			// handlers, and only then shows and focuses the form.
			Invoke(new Action(() =>
			{
				_webView.Source = toppageUri;

				_webView.WebMessageReceived += _webView_WebMessageReceived;
				_webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
				_webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
				_webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;

				Show();
				Focus();

				Global.AddLogApiSystem("WebViewProfilePath:" + _webView.CoreWebView2.Profile.ProfilePath, -1);
			}));

		}

		/// <summary>
		/// Statuses from 100 to 399 show the web view. Any other status, including 0, shows the
		/// label with the resource text HttpErrorMessage{status} (for example, 404 reads
		/// HttpErrorMessage404), falling back to HttpErrorMessage000, and schedules a single reload
		/// after 30 seconds.
		/// </summary>
		private void setError(int status)
		{
			autoReloadTimer?.Dispose();
			bool isSuccessStatus = (status >= 100 && status < 400);
            bool hasError = !isSuccessStatus;
			if (hasError)
			{
				var res = new ComponentResourceManager(typeof(MainForm));
				string? m = null;
				if (status != 0)
					m = res.GetString($"HttpErrorMessage{status}");
				if (m == null)
					m = res.GetString($"HttpErrorMessage000") ?? "";
				// Prefixes the first line and every line after a newline with four ideographic
				// spaces.
				m = "　　　　"+m.Replace("\n", "\n　　　　");

                // The timer fires on a pool thread, so the reload is marshalled to the UI thread
                // through Invoke.
                autoReloadTimer = new System.Threading.Timer((o) => {
                    Invoke(new Action(() => { _webView.CoreWebView2.Reload(); }));
                }, null, 30000, System.Threading.Timeout.Infinite);

                _errorLabel.Text = m;
			}
			else
			{
				_errorLabel.Text = "";
			}
			_webView.Visible = !hasError;
			_errorLabel.Visible = hasError;
		}
		/// <summary>
		/// Every resource response, sub-resources included, passes its status to setError, so any
		/// failing request switches to the error view.
		/// </summary>
		private void CoreWebView2_WebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
		{
			setError(e.Response.StatusCode);
		}
		private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
		{
			// A new navigation cancels a pending automatic reload.
			autoReloadTimer?.Dispose();
		}
		private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			setError(e.HttpStatusCode);
		}
		#endregion

		#region SystemTrayCommand
		private void _menuOpen_Click(object sender, EventArgs e)
		{
			Show();
		}

		private void _mnuExit_Click(object sender, EventArgs e)
		{
			ExitApp();
		}

		/// <summary>
		/// Hides the window, cancels all downloads and sets _closeOk. A background task then polls
		/// IsRunning every 200 ms, asks the auth IPC server to exit, saves play data and calls
		/// Close on the UI thread, which FormClosing now lets through.
		/// </summary>
		private void ExitApp()
		{
			Visible = false;

			postScript?.GameDownloadCancelAll();   //ダウンロード停止

			_closeOk = true;

			Task.Run(() => {
				while (postScript?.IsRunning() ?? false)
					Thread.Sleep(200);
				Global.AuthIpcServer?.ExitProcessRequest();
				Global.PlayInfoDatas?.Save();
				Invoke(new Action(() => { Close(); }));
			});
		}

		private void MainForm_SizeChanged(object sender, EventArgs e)
		{
			// Size and position are saved only in the normal, visible state, so minimized or
			// hidden bounds never overwrite what Load restores.
			if (WindowState == FormWindowState.Normal && Visible)
			{
				Global.Setting.WindowSize = Size;
			}
		}

		private void MainForm_LocationChanged(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Normal && Visible)
			{
				Global.Setting.WindowPosition = new Point(Left, Top);
			}
		}

		private void _tray_DoubleClick(object sender, EventArgs e)
		{
			Show();
		}

		private void mnuVersionInfo_Click(object sender, EventArgs e)
		{
			var info = $"{Application.ProductName}\n{Application.CompanyName}\n{Application.ProductVersion}";

			MessageBox.Show(info);
		}

		/// <summary>
		/// Opens the licenses folder next to the executable in Explorer, and shows a message when
		/// the folder is missing or no process is returned.
		/// </summary>
		private void mnuLisenceShow_Click(object sender, EventArgs e)
		{
			var dir = Path.GetDirectoryName(Application.ExecutablePath);
			if (dir != null)
			{
				dir = Path.Combine(dir, "licenses");
				if (Directory.Exists(dir))
				{
					ProcessStartInfo startInfo = new()
					{
						FileName = "explorer.exe",
						Arguments = dir,
						UseShellExecute = true,
					};
					using var process = Process.Start(startInfo);
					if (process != null)
					{
						process.Dispose();
						return;
					}
				}
			}
			MessageBox.Show("ライセンスファイルのフォルダが見つかりませんでした", "MeltaDex");
		}

		#endregion
	}
}
