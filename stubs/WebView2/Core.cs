// Stand-in for the WebView2 control (a browser engine): the Microsoft.Web.WebView2.Core types the
// launcher uses (environment, CoreWebView2 with its settings/profile/events, event args), same names
// and signatures as the real package; no browser runs, the page is fetched as text by WebView2.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; }
        internal CoreWebView2Environment(string? userDataFolder) =>
            // The real default user data folder is "<exe name>.WebView2" beside the exe.
            UserDataFolder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                Path.GetFileName(AppDomain.CurrentDomain.FriendlyName) + ".WebView2");

        // Like the real one, it makes the user data folder (the launcher keeps its own files there too).
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            var environment = new CoreWebView2Environment(userDataFolder);
            Directory.CreateDirectory(environment.UserDataFolder);
            return Task.FromResult(environment);
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        public string ProfilePath { get; internal set; } = "";
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 _view;
        int _scripts;
        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment env)
        {
            _view = view;
            Profile.ProfilePath = Path.Combine(Path.Combine(env.UserDataFolder, "EBWebView"), "Default");
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;

        // No script engine: the id is just a counter.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult("script" + Interlocked.Increment(ref _scripts));

        // No script engine: the script is printed so a test can see what the launcher "ran".
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.Out.WriteLine("script: " + javaScript);
            Console.Out.Flush();
            return Task.FromResult("null");
        }

        public void Reload() => _view.Navigate();

        internal void OnStarting(CoreWebView2NavigationStartingEventArgs e) => NavigationStarting?.Invoke(this, e);
        internal void OnCompleted(CoreWebView2NavigationCompletedEventArgs e) => NavigationCompleted?.Invoke(this, e);
        internal void OnResponse(CoreWebView2WebResourceResponseReceivedEventArgs e) => WebResourceResponseReceived?.Invoke(this, e);
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; } = "";
        public string Method { get; internal set; } = "GET";
    }

    public class CoreWebView2WebResourceResponseView
    {
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; } = "";
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new CoreWebView2WebResourceRequest();
        public CoreWebView2WebResourceResponseView Response { get; } = new CoreWebView2WebResourceResponseView();
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source)
        {
            WebMessageAsJson = json;
            Source = source;
        }
        public string WebMessageAsJson { get; }
        public string Source { get; }

        // The message as a string when the page posted a JSON string, else null.
        public string? TryGetWebMessageAsString()
        {
            var s = WebMessageAsJson.Trim();
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"'
                ? System.Text.RegularExpressions.Regex.Unescape(s.Substring(1, s.Length - 2)) : null;
        }
    }
}
