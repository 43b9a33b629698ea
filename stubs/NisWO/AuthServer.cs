// Stand-in for NisWO.AuthServer: the launcher side of the game handshake over the two named pipes
// (protocol: game writes HELLO <gameId> / ALIVE / DLC [id] / BYE; launcher writes AUTH OK /
// AUTH NG <reason> / EXIT, UTF-8 lines). Authenticates the game against the store server's
// public/api/authRsaKeyGet and measures the authenticated play time.
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace NisWO
{
    public class AuthServer
    {
        public delegate void ShowDlcHandler(nint gameId, nint dlcId, int setForeground);
        static ShowDlcHandler? showDlc;
        public static void SetShowDlc(ShowDlcHandler callback) => showDlc = callback;

        static readonly Stopwatch clock = Stopwatch.StartNew();
        readonly API.LauncherAPI api;
        readonly object gate = new object(), writeGate = new object(); // state; pipe writes
        StreamWriter? writer;
        bool authed, ended;
        long counted, endedAt; // clock ms: play time counted up to; session end

        public AuthServer(API.LauncherAPI api) { this.api = api; }

        public string GameID { get; private set; } = "";

        public bool IsAuthSuccussed() { lock (gate) return authed; }

        /// <summary>Runs the whole session, until the game's process has ended; true when the game said BYE before the pipe closed.</summary>
        public bool Run(PipeStream pipeIn, PipeStream pipeOut, Process process, string userCode, Func<IntPtr> accessToken, Action<int> progress)
        {
            lock (writeGate) writer = new StreamWriter(pipeOut, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            bool bye = false, firstAlive = true;
            try
            {
                var reader = new StreamReader(pipeIn, new UTF8Encoding(false));
                string? line;
                while (!bye && (line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    int sp = line.IndexOf(' ');
                    string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                    switch (cmd)
                    {
                        case "HELLO":
                            if (IsAuthSuccussed()) break;
                            GameID = arg;
                            API.LauncherAPI.Log($"AuthServer: HELLO {arg} (pid {SafePid(process)})");
                            string? reason = Authenticate(userCode, accessToken);
                            if (reason == null)
                            {
                                progress(100); // machine registered
                                progress(200); // complete
                                lock (gate) { authed = true; counted = clock.ElapsedMilliseconds; }
                                Send("AUTH OK");
                            }
                            else Send("AUTH NG " + reason);
                            API.LauncherAPI.Log($"AuthServer: {GameID} auth {reason ?? "ok"}");
                            break;
                        case "ALIVE":
                            if (firstAlive && !IsAuthSuccussed()) progress(1000);
                            firstAlive = false;
                            break;
                        case "DLC":
                            ShowDlc(arg);
                            break;
                        case "BYE":
                            bye = true;
                            break;
                    }
                }
            }
            catch (Exception ex) // IOException / ObjectDisposedException: the pipe is gone
            {
                API.LauncherAPI.Log("AuthServer: session error: " + ex.Message);
            }
            finally
            {
                lock (gate) { ended = true; endedAt = clock.ElapsedMilliseconds; }
            }
            API.LauncherAPI.Log($"AuthServer: session {GameID} ended, {(bye ? "normal (BYE)" : "abnormal")}");
            // The session is the game's life: the pipe's end comes before the process has ended, so wait for it (bounded).
            try { process.WaitForExit(10000); } catch (Exception) { }
            return bye;
        }

        /// <summary>Milliseconds of authenticated play since the previous call; none is counted twice.</summary>
        public ulong PlayTime()
        {
            lock (gate)
            {
                if (!authed) return 0;
                long upto = ended ? endedAt : clock.ElapsedMilliseconds;
                long d = Math.Max(0, upto - counted);
                counted = Math.Max(counted, upto);
                return (ulong)d;
            }
        }

        /// <summary>Asks the game to quit; ignored when the pipe is gone.</summary>
        public void ExitProcess() => Send("EXIT");

        void Send(string line)
        {
            lock (writeGate)
                try { writer?.WriteLine(line); }
                catch (Exception ex) { API.LauncherAPI.Log($"AuthServer: cannot send {line}: {ex.Message}"); }
        }

        static int SafePid(Process p) { try { return p.Id; } catch (Exception) { return 0; } }

        // null = authenticated, else the reason it was not.
        string? Authenticate(string userCode, Func<IntPtr> accessToken)
        {
            if (string.IsNullOrEmpty(userCode)) return "not logged in";
            string token = "";
            IntPtr p = accessToken();
            try { if (p != IntPtr.Zero) token = Marshal.PtrToStringUni(p) ?? ""; }
            finally { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
            if (token.Length == 0) return "no access token";
            if (api.Client == null) return "launcher not initialized";
            try
            {
                var form = "code=" + Uri.EscapeDataString(token) + "&game_id=" + Uri.EscapeDataString(GameID);
                using var content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
                using var res = api.Client.PostAsync(api.BaseUrl + "public/api/authRsaKeyGet", content).ConfigureAwait(false).GetAwaiter().GetResult();
                if (res.StatusCode != HttpStatusCode.OK) return "server status " + (int)res.StatusCode;
                var body = res.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(body);
                bool Has(string name) => doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0;
                return Has("server_public_key") && Has("client_private_key") ? null : "no keys in server answer";
            }
            catch (Exception ex)
            {
                return "server unreachable: " + ex.Message.Replace('\n', ' ');
            }
        }

        void ShowDlc(string dlcId)
        {
            var cb = showDlc;
            if (cb == null) return;
            IntPtr g = Marshal.StringToHGlobalAnsi(GameID), d = Marshal.StringToHGlobalAnsi(dlcId);
            try { cb(g, d, 1); }
            catch (Exception ex) { API.LauncherAPI.Log("AuthServer: DLC callback failed: " + ex.Message); }
            finally { Marshal.FreeHGlobal(g); Marshal.FreeHGlobal(d); }
        }
    }
}
