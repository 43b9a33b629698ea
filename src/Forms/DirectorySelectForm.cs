/*
 * Hosts a WebView2 page for managing and choosing an install folder. The page posts JSON messages
 * whose "method" value picks a handler from postMethods_, and the other string properties are
 * passed to it as parameters. Handlers read and change Global.Setting and answer by running named
 * JavaScript callbacks in the page. Load positions the window and starts the WebView, which sets
 * the page, subscribes to messages and shows the form. Choosing a valid folder fills SelectedPath
 * and closes the form with OK, while dialog_close closes it with Cancel.
 */
using Microsoft.Web.WebView2.Core;
using AllaTor.API;
using AllaTor.Environment;
using AllaTor.Util;
using AllaTor.Windows;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AllaTor.Forms
{
    public partial class DirectorySelectForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Minimum client size, used both for the first placement in Load and for every WM_SIZING
        /// adjustment in WndProc.
        /// </summary>
        private static readonly int MinWinWidth = 600;
        private static readonly int MinWinHeight = 510;
        /// <summary>
        /// Besides being the page to load, this URI's scheme and server are the only origin whose
        /// messages are accepted.
        /// </summary>
        private static readonly Uri PageUri = new Uri(Const.EnvironmentURL + "/front/install_dir.html");

        /// <summary>
        /// インストール先パス、ダイアログ表示後は設定される
        /// </summary>
        public string SelectedPath = "";

        /// <summary>
        /// Maps each posted method name to its handler; it is filled once in the constructor, and
        /// names not found here are ignored.
        /// </summary>
        private Dictionary<string, PostMethodInfo> postMethods_ = new Dictionary<string, PostMethodInfo>();
        public DirectorySelectForm()
        {
            InitializeComponent();

            // Each key must match the "method" string the page sends.
            postMethods_["registered_directories"] = new PostMethodInfo(OnRegisterdDirectories);
            postMethods_["directory_select"] = new PostMethodInfo(OnSelectDirectory);
            postMethods_["directory_add"] = new PostMethodInfo(OnRegisterDirectory);
            postMethods_["directory_delete"] = new PostMethodInfo(OnUnregisterDirectory);
            postMethods_["directory_choose"] = new PostMethodInfo(OnDirectoryChoose);
            postMethods_["dialog_close"] = new PostMethodInfo(OnDialogClose);

            this.Load += this.DirectorySelectForm_Load;
        }

        private async void DirectorySelectForm_Load(object? sender, EventArgs e)
        {
            // The stored size serves only as this gate: the rectangle below is built from the
            // minimum size, not from the stored width and height.
            if (Global.Setting.WindowSize.Width * Global.Setting.WindowSize.Height > 0)
            {
                var r = new RECT();
                int cx = MinWinWidth;
                int cy = MinWinHeight;
                if (Parent != null)
                {
                    // Centres the minimum-size rectangle on the parent, e.g. a parent at Left 100
                    // and 1000 wide gives 100 + 500 - 300 = 300.
                    r.Left = Parent.Left + (Parent.Width / 2) - (cx / 2);
                    r.Top = Parent.Top + (Parent.Height / 2) - (cy / 2);
                }
                else
                {
                    r.Left = Left;
                    r.Top = Top;
                }
                r.Right = r.Left + cx;
                r.Bottom = r.Top + cy;

                // Runs the same adjustment that WndProc applies while resizing, so the first size
                // obeys the same limits.
                Util.Form.AdjustWindowRect(this, CreateParams.ExStyle, MinWinWidth, MinWinHeight, ref r, 3);
                this.Size = new Size(r.Width, r.Height);
                this.Left = r.Left;
                this.Top = r.Top;
            }

            // Load returns at the first await while the WebView starts; a failure reaches the
            // application's exception handler. The form is shown once the page source is set.
            await InitializeWebView();
        }

        private async Task InitializeWebView()
        {
            // Browser data goes under Global.LocalAppDirectory; a null browser folder means the
            // installed WebView2 runtime is used.
            var env = await CoreWebView2Environment.CreateAsync(null, Global.LocalAppDirectory);

            // CoreWebView2 is null until this completes, so every setting below must follow it.
            await _webView.EnsureCoreWebView2Async(env);

            // Cancels the mouse back and forward buttons (DOM buttons 3 and 4) in the capture
            // phase, so they cannot navigate the page away.
            const string disableSideButtonsJs = @"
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

            // Each setting has its own try so that one failure doesn't skip the rest; failures are
            // ignored and the page still loads.
            try { _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false; } catch (Exception) { }
            try { _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false; } catch (Exception) { }
            try { await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(disableSideButtonsJs); } catch (Exception) { }

            // Source, the message subscription and Show run together on the UI thread.
            this.Invoke(() =>
            {
                _webView.Source = PageUri;
                _webView.WebMessageReceived += _webView_WebMessageReceived;
                Show();
                Focus();
            });
        }

        private void _webView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Scheme, host and port are compared without regard to case, and the path is ignored.
            // A message from any other origin, or with an unparsable source, is dropped.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var sourceUri) ||
                Uri.Compare(sourceUri, PageUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }

            try
            {
                // The message must be a JSON object; a missing "method" property makes GetProperty
                // throw, which ends up in the log below.
                using (JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    var root = document.RootElement;
                    var method = root.GetProperty("method").GetString();
                    if (method == null)
                    {
                        return;
                    }

                    var parameters = new Dictionary<string, string?>();
                    foreach (var item in root.EnumerateObject())
                    {
                        if (item.Name != "method")
                        {
                            // GetString throws for numbers, booleans or nested objects, so one
                            // such value drops the whole message; JSON null is stored as null.
                            parameters[item.Name] = item.Value.GetString();
                        }
                    }

                    if (postMethods_.TryGetValue(method, out var action))
                    {
                        action.Call(parameters);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from parsing or from a handler's synchronous part are logged with their
                // stack trace and never reach the page.
                Global.AddLogApiError(ex.Message + "＞" + ex.StackTrace);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // 戻り値を param に格納する
            if (m.Msg == (int)WinMsg.WM_SIZING)
            {
                // LParam points to the drag rectangle. It is adjusted in place and written back so
                // that Windows uses the corrected bounds; WParam, the edge being dragged, is
                // passed on.
                IntPtr pRect = m.LParam;
                RECT r = Marshal.PtrToStructure<RECT>(pRect);

                Util.Form.AdjustWindowRect(this, CreateParams.ExStyle, MinWinWidth, MinWinHeight, ref r, (int)m.WParam);

                Marshal.StructureToPtr(r, pRect, true);
                // The message still goes on to base.WndProc after the rectangle is changed.
                m.Result = IntPtr.Zero;
            }
            // 最大最小サイズ指定
            else if (m.Msg == (int)WinMsg.WM_GETMINMAXINFO)
            {
                // Setting the maximized size and position to the current ones makes maximizing
                // leave the window where it is; returning early keeps base.WndProc from handling
                // this message.
                var mmi = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO))!;
                mmi.ptMaxSize.x = Width;
                mmi.ptMaxSize.y = Height;
                mmi.ptMaxPosition.x = Left;
                mmi.ptMaxPosition.y = Top;
                Marshal.StructureToPtr(mmi, m.LParam, true);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// 登録インストール先パス一覧取得API
        /// </summary>
        /// <param name="parameters">API引数</param>
        /// <returns></returns>
        private Task OnRegisterdDirectories(Dictionary<string, string?> parameters)
        {
            // The last chosen folder is preselected only if it still exists. Otherwise the first
            // existing registered folder is used, or "" if none exists.
            var selectPath = Global.Setting.LastestSelectInstallDir;
            if (!Directory.Exists(selectPath)) {
                selectPath = "";
            }
            string arrayScript = "dirs = [];\n";
            foreach (string directory in Global.Setting.RegisteredInstallDir)
            {
                if ((selectPath == "") && Directory.Exists(directory))
                {
                    selectPath = directory;
                }
                // Serialize emits a quoted, escaped JavaScript string, e.g. C:\Games becomes
                // "C:\\Games".
                arrayScript += "dirs.push(" + JsonSerializer.Serialize(directory) + ");\n";
            }
            // The page must define registered_directories_callback(dirs, selected).
            var script = arrayScript + "registered_directories_callback(dirs," + JsonSerializer.Serialize(selectPath) + ");";

            return _webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// フォルダ選択ダイアログを表示するAPI
        /// </summary>
        /// <param name="parameters">API引数</param>
        /// <returns></returns>
        private Task OnSelectDirectory(Dictionary<string, string?> parameters)
        {
            // Deferred with BeginInvoke so the modal folder dialog opens after the message handler
            // returns; Cancel sends "" to the callback.
            this.BeginInvoke(() => {
                var dirName = "";

                using var dlg = new FolderBrowserDialog();

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    dirName = dlg.SelectedPath;
                }

                _webView.CoreWebView2.ExecuteScriptAsync("select_directory_callback(" + JsonSerializer.Serialize(dirName) + ");");
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// インストール先の登録API
        /// 
        /// ユーザーが指定した
        /// </summary>
        /// <param name="parameters">API引数 directory = インストール先パス</param>
        /// <returns></returns>
        private Task OnRegisterDirectory(Dictionary<string, string?> parameters)
        {
            var result = false;
            string? registerDir;
            // Only existing folders not already registered (compared without case) are added. On
            // any failure the page gets no callback, so success is always "true" when sent.
            if (parameters.TryGetValue("directory", out registerDir) && registerDir != null)
            {
                if (Directory.Exists(registerDir) &&
                    Global.Setting.RegisteredInstallDir.FindIndex((string x) => { return string.Compare(x, registerDir, true) == 0; }) < 0)
                {
                    Global.Setting.RegisteredInstallDir.Add(registerDir);
                    result = true;
                }
            }

            if (result)
            {
                var success = (result ? "true" : "false");
                var script = "directory_add_callback(" + success + ");";

                return _webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 指定パスをインストール先一覧から削除するAPI
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private Task OnUnregisterDirectory(Dictionary<string, string?> parameters)
        {
            var usingDir = false;
            string? registerDir;
            if (parameters.TryGetValue("directory", out registerDir) && registerDir != null)
            {
                // A folder counts as in use if its path appears anywhere inside any installed
                // game's InstallDirectory, ignoring case, e.g. D:\G also matches D:\Games\X.
                Global.InstallGames.ForEach((InstallInfomation game) =>
                {
                    usingDir = usingDir || (game.InstallDirectory.LastIndexOf(registerDir, StringComparison.OrdinalIgnoreCase) >= 0);
                });
                if (!usingDir)
                {
                    if (Directory.Exists(registerDir))
                    {
                        try
                        {
                            // Non-recursive, so only an empty folder is deleted; failure is
                            // ignored and the entry is still removed from the list.
                            Directory.Delete(registerDir, false);
                        }
                        catch { }
                    }
                    // Remove compares with default string equality, which is case-sensitive,
                    // unlike the check when adding.
                    Global.Setting.RegisteredInstallDir.Remove(registerDir);
                }
            }
            // A missing directory parameter also reports true.
            var success = (usingDir ? "false" : "true");
            var script = "directory_delete_callback(" + success + ");";

            return _webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// 指定パスをインストール先として決定するAPI
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private Task OnDirectoryChoose(Dictionary<string, string?> parameters)
        {
            // errorCode 1 means the folder doesn't exist and 2 means a test folder couldn't be
            // created in it. With no directory parameter the error callback gets "" and 0.
            var errorCode = 0;
            string? registerDir = null;
            var result = false;
            if (parameters.TryGetValue("directory", out registerDir) && registerDir != null)
            {
                result = Directory.Exists(registerDir);
                if (result)
                {
                    // Write probe: finds the first unused tmpN name (tmp0, tmp1, …), creates that
                    // folder and deletes it again.
                    int n = 0;
                    while (Directory.Exists(Path.Combine(registerDir, $"tmp{n}")))
                    {
                        n++;
                    }
                    try
                    {
                        var dirinfo = Directory.CreateDirectory(Path.Combine(registerDir, $"tmp{n}"));
                        if (dirinfo != null)
                        {
                            Directory.Delete(dirinfo.FullName);
                        }
                    }
                    catch (Exception)
                    {
                        result = false;
                        errorCode = 2;
                    }
                }
                else
                {
                    errorCode = 1;
                }
            }
            if (!result)
            {
                return _webView.CoreWebView2.ExecuteScriptAsync($"directory_choose_err_callback({JsonSerializer.Serialize(registerDir ?? "")}, {errorCode});");
            }
            // Stored both as the next preselection and in the public SelectedPath the caller
            // reads.
            Global.Setting.LastestSelectInstallDir = SelectedPath = registerDir ?? "";
            // DialogResult is set before Close, which BeginInvoke defers until the message handler
            // has returned.
            DialogResult = DialogResult.OK;
            this.BeginInvoke(() =>
            {
                Close();
            });
            return new Task(()=> { });
        }

        /// <summary>
        /// ダイアログを閉じるAPI
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private Task OnDialogClose(Dictionary<string, string?> parameters)
        {
            // The page's own close request ends the dialog with Cancel and leaves SelectedPath
            // unchanged.
            DialogResult = DialogResult.Cancel;
            this.BeginInvoke(() =>
            {
                Close();
            });
            return new Task(() => { });
        }
    }
}
