// Test fixture: starts the launcher in this process as Program.Main does (store server stand-in on a free
// port, Global.Initialize, settings, install records, the main window on its own UI thread), records
// everything printed on Console.Out (the server's request log, the WebView2 stand-in's "script: ..."
// lines), and gives the tests small helpers to call the page's handlers and sign in.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using AllaTor;
using AllaTor.API;
using AllaTor.Forms;
using AllaTor.Install;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<Launcher> { }

    /// <summary>Console.Out replacement that keeps every character written.</summary>
    public sealed class Recorder : TextWriter
    {
        readonly StringBuilder text = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string? value) { lock (text) text.Append(value); }
        public int Length { get { lock (text) return text.Length; } }
        public string Since(int mark) { lock (text) return text.ToString(mark, text.Length - mark); }
    }

    public sealed class Launcher : IDisposable
    {
        public static readonly Recorder Out = new Recorder();
        public const string AliceCode = "alice-auth-1";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "allator-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Data;
        public readonly int Port;
        public StoreServer.Server Server;
        internal MainForm Form = null!;
        internal PostScript Page => Form.postScript;

        public Launcher()
        {
            var repo = AppDomain.CurrentDomain.BaseDirectory; // tests/bin/Debug/net48/: the repo is above it
            while (!Directory.Exists(Path.Combine(repo, "stubs", "data")))
                repo = Path.GetDirectoryName(repo.TrimEnd('/')) ?? throw new DirectoryNotFoundException("stubs/data");
            Data = Path.Combine(Root, "store");
            CopyDir(Path.Combine(repo, "stubs", "data"), Data);
            // Like stubs/start-server.sh: the stand-in game goes into every game version folder.
            foreach (var dir in Directory.GetDirectories(Path.Combine(Data, "games")).Concat(Directory.GetDirectories(Path.Combine(Data, "next"))).SelectMany(Directory.GetDirectories))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe"), Path.Combine(dir, "Game.exe"));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Read once by Environment.Const / Global at type init: set before anything touches them.
            System.Environment.SetEnvironmentVariable("ALLATOR_ENVIRONMENT_URL", $"http://127.0.0.1:{Port}/");
            // As the README starts it: the Windows programs the launcher starts (dxdiag, ...) come from stubs/bin.
            System.Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH"));
            Console.SetOut(Out);
            Server = StartServer();

            Global.Initialize();
            // The machine's own install records are kept aside and put back at the end.
            savedInstallJson = File.Exists(InstallJson) ? File.ReadAllBytes(InstallJson) : null;
            File.Delete(InstallJson);
            Global.DownloadCacheDirectory = Path.Combine(Root, "cache");
            Global.LoadInstallInfomation();
            Global.Setting.Load();

            // The main window must be the first control made in this process: Mono's
            // WindowsFormsSynchronizationContext posts every await to the thread of the first control.
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Form = new MainForm();
                Global.MainForm = Form;
                ready.Set();
                Application.Run(Form);
            }) { IsBackground = true, Name = "UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            WaitFor(0, "GET /front/login.html -> 200", 60);
        }

        public StoreServer.Server StartServer(int tokenLifetimeSec = 3600)
        {
            var server = new StoreServer.Server(Port, Data, tokenLifetimeSec);
            server.Start();
            return server;
        }

        static string InstallJson => Path.Combine(Global.AppDataDirectory, "install.json");
        byte[]? savedInstallJson;

        public void Dispose()
        {
            Server.Stop();
            if (savedInstallJson != null)
                File.WriteAllBytes(InstallJson, savedInstallJson);
            else
                File.Delete(InstallJson);
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        internal WebView2 WebView => Form.Controls.OfType<WebView2>().Single();

        /// <summary>The recorded output after mark, once it holds needle (fails after the timeout).</summary>
        public static string WaitFor(int mark, string needle, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var text = Out.Since(mark);
                if (text.Contains(needle))
                    return text;
                if (DateTime.UtcNow > end)
                    throw new Xunit.Sdk.XunitException($"no \"{needle}\" within {seconds} s; output:\n" + (text.Length > 4000 ? text.Substring(text.Length - 4000) : text));
                Thread.Sleep(50);
            }
        }

        public static void Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new Xunit.Sdk.XunitException($"condition not met within {seconds} s");
                Thread.Sleep(50);
            }
        }

        /// <summary>The Send button of an open report dialog, once its collection has enabled it.</summary>
        internal Button EnabledReportSend()
        {
            Button? send = null;
            Until(() => (send = (Button?)Form.Invoke(new Func<Button?>(() => Application.OpenForms.OfType<DumpReportDialog>()
                .SelectMany(d => d.Controls.Find("btnSend", true)).OfType<Button>().FirstOrDefault(b => b.Enabled)))) != null, 30);
            return send!;
        }

        /// <summary>Runs a page handler as MainForm does (on the thread pool) and returns the output it made.</summary>
        internal static string Call(Func<Dictionary<string, string>, Task> handler, params string[] keyValues)
        {
            var param = new Dictionary<string, string>();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                param[keyValues[i]] = keyValues[i + 1];
            int mark = Out.Length;
            Assert.True(Task.Run(() => handler(param)).Wait(TimeSpan.FromSeconds(60)), "handler timed out");
            return Out.Since(mark);
        }

        public static void SignIn()
        {
            var result = Task.Run(() => Global.basicAPI.GetToken(new GetTokenParam { AuthCode = AliceCode })).Result;
            Assert.True(result?.IsSuccess == true && Global.UserCode != "", "sign-in failed");
        }

        /// <summary>A copy of sample game 1001 under a new id; its Game.cfg names that id and plays 2 s.</summary>
        public string NewGame(string id, string cfgExtra = "")
        {
            var dir = Path.Combine(Data, "games", id);
            CopyDir(Path.Combine(Data, "games", "1001", "1.0.0"), Path.Combine(dir, "1.0.0"));
            File.Copy(Path.Combine(Data, "games", "1001", "app.txt"), Path.Combine(dir, "app.txt"));
            File.WriteAllText(Path.Combine(dir, "1.0.0", "Game.cfg"), $"game_id={id}\nplay_seconds=2\n{cfgExtra}");
            return dir;
        }

        /// <summary>Installs a game into a fresh folder under Root; returns the game's install folder.</summary>
        public string Install(string id)
        {
            SignIn();
            var result = Task.Run(() => GameInstaller.Install(id, Path.Combine(Root, "install-" + id), _ => { })).Result;
            Assert.Equal(InstallResult.Complete, result);
            return Global.InstallGames.Find(x => x.GameID == id)!.InstallDirectory;
        }

        public static string CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(from))
                CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
            return to;
        }

        public static string Md5(string path)
        {
            using var md5 = MD5.Create();
            return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>"relative/path md5" of every file under dir, one a line, sorted.</summary>
        public static string Tree(string dir) => string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/') + " " + Md5(f)).OrderBy(x => x, StringComparer.Ordinal));
    }
}
