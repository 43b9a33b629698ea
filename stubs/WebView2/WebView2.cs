// Stand-in for the WebView2 control (a browser engine): Microsoft.Web.WebView2.WinForms.WebView2 for
// Mono, where no browser engine runs. Setting Source fetches the page with an HTTP GET and shows its
// text in a read-only TextBox, raising the navigation events as the real control would. The page's
// side (window.chrome.webview.postMessage) is the process's standard input: each non-empty line is a
// web message for the active view (the newest one still shown, e.g. a modal dialog's over the main
// window's). Scripts the launcher runs on the page are printed on standard output ("script: ...").
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties { }

    public class WebView2 : Control, ISupportInitialize
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        static readonly List<WebView2> Views = new List<WebView2>(); // oldest first
        static Thread? _stdinReader;

        readonly TextBox _box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        readonly List<Action> _pending = new List<Action>(); // posted before the handle existed
        bool _ready;
        CoreWebView2? _core;
        Uri? _source;
        long _navId;
        Color _background = Color.White;

        public WebView2()
        {
            Controls.Add(_box);
            lock (Views)
            {
                Views.Add(this);
                if (_stdinReader == null)
                {
                    _stdinReader = new Thread(ReadStdin) { IsBackground = true, Name = "WebView2 stdin" };
                    _stdinReader.Start();
                }
            }
        }

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public Color DefaultBackgroundColor
        {
            get => _background;
            set { _background = value; _box.BackColor = value; }
        }

        // Null until EnsureCoreWebView2Async, like the real control.
        public CoreWebView2 CoreWebView2 => _core!;

        public Uri Source
        {
            get => _source ?? new Uri("about:blank");
            set
            {
                // Like the real control, only the UI thread may navigate it.
                if (InvokeRequired) throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread.");
                _source = value;
                Navigate();
            }
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            _core ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment(null));
            return Task.CompletedTask;
        }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }

        // NavigationStarting, then a GET off the UI thread, then (if the server answered)
        // WebResourceResponseReceived and NavigationCompleted, all raised on the UI thread.
        internal void Navigate()
        {
            var uri = _source;
            if (uri == null) return;
            var id = (ulong)Interlocked.Increment(ref _navId);
            Post(() =>
            {
                _box.Text = uri.AbsoluteUri + "\r\nloading...";
                _core?.OnStarting(new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri, NavigationId = id });
            });
            Task.Run(async () =>
            {
                int status = 0;
                string reason = "", text;
                try
                {
                    using (var response = await Http.GetAsync(uri).ConfigureAwait(false))
                    {
                        status = (int)response.StatusCode;
                        reason = response.ReasonPhrase ?? "";
                        text = PageText(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }
                catch (Exception ex)
                {
                    text = "cannot reach the page: " + (ex.InnerException ?? ex).Message;
                }
                Post(() =>
                {
                    if ((ulong)Interlocked.Read(ref _navId) != id) return; // a newer navigation replaced it
                    _box.Text = uri.AbsoluteUri + "\r\n" + (status != 0 ? status + " " + reason + "\r\n\r\n" : "") + text;
                    if (_core == null) return;
                    if (status != 0)
                    {
                        var e = new CoreWebView2WebResourceResponseReceivedEventArgs();
                        e.Request.Uri = uri.AbsoluteUri;
                        e.Response.StatusCode = status;
                        e.Response.ReasonPhrase = reason;
                        _core.OnResponse(e);
                    }
                    _core.OnCompleted(new CoreWebView2NavigationCompletedEventArgs
                    { IsSuccess = status >= 200 && status < 300, HttpStatusCode = status, NavigationId = id });
                });
            });
        }

        // The page's visible text: scripts/styles dropped, block tags as line breaks, other tags removed.
        static string PageText(string html)
        {
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"</?(br|p|div|li|tr|h\d|title|pre|ul|ol|table)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]*>", ""));
            var lines = html.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join("\r\n", lines);
        }

        // Runs the action on this control's UI thread, once its handle exists.
        void Post(Action action)
        {
            lock (_pending)
            {
                if (!_ready) { _pending.Add(action); return; }
            }
            try { BeginInvoke(action); } catch (InvalidOperationException) { } // handle gone meanwhile
        }

        // The box fills the control (laid out by hand: Mono's Dock.Fill left it one line high).
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            _box.Bounds = ClientRectangle;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            lock (_pending)
            {
                _ready = true;
                foreach (var action in _pending) BeginInvoke(action);
                _pending.Clear();
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            lock (_pending) _ready = false;
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            lock (Views) Views.Remove(this);
            base.Dispose(disposing);
        }

        // The newest view that is still on screen.
        static WebView2? ActiveView()
        {
            lock (Views)
            {
                for (int i = Views.Count - 1; i >= 0; i--)
                {
                    var v = Views[i];
                    if (!v.IsDisposed && v.IsHandleCreated && v.Visible && v.FindForm() is Form f && f.Visible) return v;
                }
            }
            return null;
        }

        static void Say(string line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buf, int size);

        // The page's side: each non-empty stdin line is a web message (JSON) posted by the active view's page.
        static void ReadStdin()
        {
            try
            {
                // With stdin closed, fd 0 is reused by a file the runtime opens (an assembly): read only
                // a pipe, socket or device.
                var buf = new byte[4096];
                int n = readlink("/proc/self/fd/0", buf, buf.Length);
                var target = n > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, n) : "";
                if (!target.StartsWith("pipe:") && !target.StartsWith("socket:") && !target.StartsWith("/dev/"))
                {
                    Say("webview: standard input (" + target + ") is not a pipe or terminal, not read");
                    return;
                }
                string? line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    var view = ActiveView();
                    if (view == null) { Say("webview: no view is shown, message dropped: " + line); continue; }
                    var json = line;
                    view.Post(() =>
                    {
                        var source = view.Source.AbsoluteUri;
                        Say($"webview: {view.FindForm()?.GetType().Name}.{view.Name} ({source}) got: {json}");
                        view.WebMessageReceived?.Invoke(view, new CoreWebView2WebMessageReceivedEventArgs(json, source));
                    });
                }
            }
            catch (Exception ex)
            {
                Say("webview: stdin reader stopped: " + ex.Message);
            }
        }
    }
}
