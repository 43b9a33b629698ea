// Stand-in for the game store's web server: answers the launcher's form posts to BASE/public/api/<name>,
// serves game files (and BSDIFF40 patches between versions), the launcher update zip and plain store pages.
// Everything is computed from the request and the data folder, which is re-read on every request:
//   users.txt                      "<auth_code> <user name>" per line (# comments)
//   games/<gameId>/app.txt         key=value: title, launch, timeout_sec, install_folder
//   games/<gameId>/<version>/...   the game's files of that version (versions ordered as System.Version)
//   launcher/<version>/...         the files of a launcher update (zipped on request)
//   reports/                       crash reports are saved here
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.BZip2;
using D = System.Collections.Generic.Dictionary<string, object?>;

namespace StoreServer
{
    public class Server
    {
        readonly int port;
        readonly string data;
        readonly TimeSpan lifetime;
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();    // access token -> owner
        readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(); // refresh token -> user
        readonly Dictionary<string, long> playtime = new Dictionary<string, long>();
        readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();   // launcher zips and patches
        readonly Dictionary<string, (long size, DateTime time, string md5)> md5Cache = new Dictionary<string, (long, DateTime, string)>();
        readonly Dictionary<string, Func<Form, string, Reply>> apis;
        // API calls that do not carry the access token ("code").
        static readonly HashSet<string> Open = new HashSet<string> { "launcherVersionCheck", "launcherFileInfo", "accessTokenGet",
            "userAuthCodeRefresh", "gameVersionGet", "gameDlcListPageGet", "gameDlcDetailPageGet" };
        int reportSeq;

        class Token { public string User = ""; public DateTime Issued; public bool Expired; }
        class Form : Dictionary<string, string> { public string Get(string k) => TryGetValue(k, out var v) ? v : ""; }
        class Reply
        {
            public int Status = 200; public byte[] Body; public string Type; public string? ContentRange;
            public Reply(byte[] body, string type = "application/json") { Body = body; Type = type; }
        }
        class Fail : Exception { public readonly int Status; public Fail(int status, string message) : base(message) { Status = status; } }
        class GameFile { public string Path = "", Full = "", Md5 = ""; public long Size, Id; public DateTime Time; }
        class Version
        {
            public string Name = ""; public int Vid; public string Combined = ""; public DateTime Patched;
            public SortedDictionary<string, GameFile> Files = new SortedDictionary<string, GameFile>(StringComparer.Ordinal);
        }
        class Game
        {
            public string Id = ""; public Dictionary<string, string> App = new Dictionary<string, string>();
            public List<Version> Versions = new List<Version>();
            public Version Newest => Versions.Count > 0 ? Versions[Versions.Count - 1] : throw new Fail(404, $"game {Id} has no version");
        }

        public Server(int port, string dataDir, int tokenLifetimeSec)
        {
            this.port = port;
            data = dataDir;
            lifetime = TimeSpan.FromSeconds(tokenLifetimeSec);
            apis = new Dictionary<string, Func<Form, string, Reply>>
            {
                ["launcherVersionCheck"] = (f, u) => Json(new D { ["version"] = NewestLauncher()?.Name ?? "0.0.0" }),
                ["launcherFileInfo"] = (f, u) => LauncherFileInfo(),
                ["accessTokenGet"] = (f, u) => AccessTokenGet(f.Get("auth_code")),
                ["userAuthCodeRefresh"] = (f, u) => Refresh(f.Get("refresh_token")),
                ["accessTokenForceExpired"] = (f, u) => { lock (gate) tokens[f.Get("code")].Expired = true; return Json(new D()); },
                ["gameVersionGet"] = (f, u) => GameVersionGet(LoadGame(f.Get("game_id"))),
                ["gameVersionUpdateCheck"] = (f, u) => UpdateCheck(LoadGame(f.Get("game_id")), f.Get("file_possessed")),
                ["gameFileInfoGet"] = (f, u) => GameFileInfo(LoadGame(f.Get("game_id")), f.Get("file_possessed")),
                ["downloadStatusSet"] = (f, u) => Json(new D()),
                ["machineSidRelease"] = (f, u) => Json(new D()),
                ["gameAuthFailedSet"] = (f, u) => Json(new D()),
                ["gamePlayedTimeAdd"] = (f, u) => PlayTime(u, f.Get("game_id"), f.Get("time")),
                ["appInfoGet"] = (f, u) => AppInfo(LoadGame(f.Get("game_id"))),
                ["authRsaKeyGet"] = (f, u) => RsaKey(LoadGame(f.Get("game_id"))),
                ["gameDlcListPageGet"] = (f, u) => DlcPage(f.Get("game_id"), null),
                ["gameDlcDetailPageGet"] = (f, u) => DlcPage(f.Get("game_id"), f.Get("dlc_id")),
                ["crashReportSet"] = (f, u) => CrashReport(f),
            };
        }

        string Base => $"http://127.0.0.1:{port}/";

        public void Start()
        {
            listener.Prefixes.Add(Base);
            listener.Start();
            Log($"StoreServer listening on {Base} data={data} token lifetime={lifetime.TotalSeconds}s");
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true, Name = "StoreServer" }.Start();
        }

        public void Stop()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        static void Log(string line)
        {
            lock (Open) { Console.Out.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"); Console.Out.Flush(); }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = Regex.Replace(req.RawUrl.Split('?')[0], "/+", "/");
            var form = new Form();
            Reply reply;
            try
            {
                string body;
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                if ((req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                    foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = pair.IndexOf('=');
                        string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
                        form[Dec(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Dec(pair.Substring(eq + 1));
                    }
                reply = Route(req.HttpMethod, path, form, req);
            }
            catch (Fail ex) { reply = Json(new D { ["error"] = ex.Message }); reply.Status = ex.Status; }
            catch (Exception ex) { reply = Json(new D { ["error"] = ex.GetType().Name + ": " + ex.Message }); reply.Status = 500; }
            string fields = string.Join(" ", form.Select(kv => kv.Key + "=" + (kv.Value.Length > 80 ? $"[{kv.Value.Length} chars]" : kv.Value)));
            string range = req.Headers["Range"] is string rg ? "Range:" + rg : "";
            Log(string.Join(" ", new[] { req.HttpMethod, path, fields, range, "->", reply.Status.ToString() }.Where(x => x.Length > 0)));
            try
            {
                var res = ctx.Response;
                res.StatusCode = reply.Status;
                res.ContentType = reply.Type;
                if (reply.ContentRange != null) res.AddHeader("Content-Range", reply.ContentRange);
                res.ContentLength64 = reply.Body.Length;
                res.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                res.Close();
            }
            catch (Exception ex) { Log("  response not sent: " + ex.Message); }
        }

        Reply Route(string method, string path, Form form, HttpListenerRequest req)
        {
            var parts = path.Trim('/').Split('/');
            if (method == "POST" && parts.Length == 3 && parts[0] == "public" && parts[1] == "api" && apis.TryGetValue(parts[2], out var api))
                return api(form, Open.Contains(parts[2]) ? "" : CheckToken(form.Get("code")));
            if (method == "POST" && parts.Length == 3 && parts[0] == "launcher" && parts[1] == "download" && parts[2].EndsWith(".zip"))
            {
                var dir = Path.Combine(data, "launcher", SafeName(parts[2].Substring(0, parts[2].Length - 4)));
                if (!Directory.Exists(dir)) throw new Fail(404, "no such launcher version");
                return new Reply(LauncherZip(dir), "application/zip");
            }
            if (method == "GET" && parts.Length == 4 && parts[0] == "files")
                return Download(parts[1], parts[2], parts[3], req);
            if (method == "GET" && parts[0] == "front")
                return Page(parts);
            throw new Fail(404, "not found: " + method + " " + path);
        }

        // ---- users and tokens ----

        string CheckToken(string code)
        {
            lock (gate)
            {
                if (!tokens.TryGetValue(code, out var t)) throw new Fail(401, "invalid access token");
                if (t.Expired || DateTime.UtcNow - t.Issued > lifetime) throw new Fail(419, "access token expired");
                return t.User;
            }
        }

        D Issue(string user)
        {
            string access = RandomHex(), refresh = RandomHex();
            lock (gate)
            {
                tokens[access] = new Token { User = user, Issued = DateTime.UtcNow };
                refreshTokens[refresh] = user;
            }
            return new D { ["access_token"] = access, ["refresh_token"] = refresh };
        }

        Reply AccessTokenGet(string authCode)
        {
            var users = new Dictionary<string, string>();
            var file = Path.Combine(data, "users.txt");
            if (File.Exists(file))
                foreach (var raw in File.ReadAllLines(file))
                {
                    var line = raw.Trim();
                    int sp = line.IndexOfAny(new[] { ' ', '\t' });
                    if (line.Length > 0 && !line.StartsWith("#") && sp > 0) users[line.Substring(0, sp)] = line.Substring(sp + 1).Trim();
                }
            if (authCode.Length == 0 || !users.TryGetValue(authCode, out var user)) throw new Fail(401, "invalid auth_code");
            var result = Issue(user);
            result["user_code"] = "U" + Hex(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(user))).Substring(0, 12);
            Log($"  login {user}");
            return Json(result);
        }

        Reply Refresh(string refresh)
        {
            string? user;
            lock (gate)
                if (!refreshTokens.TryGetValue(refresh, out user) || !refreshTokens.Remove(refresh)) throw new Fail(401, "invalid refresh_token");
            return Json(Issue(user!));
        }

        Reply PlayTime(string user, string gameId, string time)
        {
            long ms = long.Parse(time), total;
            lock (gate)
            {
                playtime.TryGetValue(user + "\n" + gameId, out total);
                playtime[user + "\n" + gameId] = total += ms;
            }
            Log($"  playtime {user} {gameId} +{ms} = {total}");
            return Json(new D());
        }

        // ---- launcher update ----

        DirectoryInfo? NewestLauncher()
        {
            var dir = new DirectoryInfo(Path.Combine(data, "launcher"));
            return !dir.Exists ? null : dir.GetDirectories().Where(d => System.Version.TryParse(d.Name, out _))
                .OrderBy(d => System.Version.Parse(d.Name)).LastOrDefault();
        }

        Reply LauncherFileInfo()
        {
            var dir = NewestLauncher() ?? throw new Fail(404, "no launcher version");
            var zip = LauncherZip(dir.FullName);
            return Json(new D { ["file_info"] = new[] { new D {
                ["url"] = Base + "launcher/download/" + dir.Name + ".zip", ["file_size"] = zip.Length, ["md5_checksum"] = Md5(zip) } } });
        }

        byte[] LauncherZip(string dir)
        {
            lock (blobs)
            {
                if (blobs.TryGetValue("zip:" + dir, out var cached)) return cached;
                var ms = new MemoryStream();
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                        zip.CreateEntryFromFile(file, Rel(dir, file));
                return blobs["zip:" + dir] = ms.ToArray();
            }
        }

        // ---- games ----

        static string SafeName(string name) =>
            Regex.IsMatch(name, @"^[\w.-]+$") && !name.Contains("..") ? name : throw new Fail(404, "bad name: " + name);

        Game? TryLoadGame(string id)
        {
            var dir = Path.Combine(data, "games", SafeName(id));
            if (!Directory.Exists(dir)) return null;
            var game = new Game { Id = id, App = ReadKeyValues(Path.Combine(dir, "app.txt")) };
            foreach (var vdir in Directory.GetDirectories(dir).Where(d => System.Version.TryParse(Path.GetFileName(d), out _))
                         .OrderBy(d => System.Version.Parse(Path.GetFileName(d))))
            {
                var ver = new Version { Name = Path.GetFileName(vdir), Vid = game.Versions.Count + 1 };
                foreach (var full in Directory.GetFiles(vdir, "*", SearchOption.AllDirectories))
                {
                    var info = new FileInfo(full);
                    if (info.Length == 0) continue; // the launcher rejects empty files
                    var f = new GameFile { Path = Rel(vdir, full), Full = full, Size = info.Length, Time = info.LastWriteTimeUtc, Md5 = FileMd5(info) };
                    f.Id = (BitConverter.ToUInt32(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(f.Path)), 0) & 0x7FFFFFFF) + 1L;
                    ver.Files[f.Path] = f;
                    if (f.Time > ver.Patched) ver.Patched = f.Time;
                }
                ver.Combined = Md5(Encoding.ASCII.GetBytes(string.Concat(ver.Files.Values.Select(x => x.Md5))));
                game.Versions.Add(ver);
            }
            return game;
        }

        Game LoadGame(string id) => TryLoadGame(id) ?? throw new Fail(404, "unknown game " + id);

        // The mark of a version the client holds ("file_possessed").
        static string Mark(Game g, Version v) => Convert.ToBase64String(Encoding.UTF8.GetBytes($"{g.Id}/{v.Vid}/{v.Combined}"));
        static Version? FindMark(Game g, string mark) => g.Versions.FirstOrDefault(v => Mark(g, v) == mark);
        static string Date(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss"); // UTC; the launcher reads it as UTC as is

        Reply GameVersionGet(Game g)
        {
            var v = g.Newest;
            return Json(new D { ["combined_md5_checksum"] = v.Combined, ["version_id"] = v.Vid, ["patched_date"] = Date(v.Patched),
                ["version_number"] = v.Name, ["version_order"] = v.Vid });
        }

        Reply UpdateCheck(Game g, string mark)
        {
            var held = FindMark(g, mark);
            return Json(new D { ["update"] = held == g.Newest ? 0 : held != null ? 1 : 2 });
        }

        Reply GameFileInfo(Game g, string mark)
        {
            var nv = g.Newest;
            var held = FindMark(g, mark);
            var update = new List<D>(); var addition = new List<D>(); var remove = new List<D>();
            if (held != null && held != nv)
            {
                foreach (var nf in nv.Files.Values)
                    if (!held.Files.TryGetValue(nf.Path, out var of)) addition.Add(new D { ["id"] = nf.Id });
                    else if (of.Md5 != nf.Md5)
                    {
                        var patch = Patch(of, nf);
                        update.Add(new D { ["id"] = nf.Id, ["diff_vid"] = held.Vid, ["diff_file_size"] = patch.Length,
                            ["previous_file_size"] = of.Size, ["diff_md5"] = Md5(patch), ["previous_md5"] = of.Md5 });
                    }
                remove.AddRange(held.Files.Keys.Where(p => !nv.Files.ContainsKey(p)).Select(p => new D { ["file_name"] = p }));
            }
            Log($"  file info {g.Id}: client has {held?.Name ?? "nothing"}, newest {nv.Name}: {update.Count} update, {addition.Count} addition, {remove.Count} remove");
            return Json(new D
            {
                ["base_url"] = Base + "files/" + g.Id + "/",
                ["install_forlder_name"] = Get(g.App, "install_folder") ?? Get(g.App, "title") ?? g.Id,
                ["file_possessed"] = Mark(g, nv),
                ["file_data"] = nv.Files.Values.Select(f => new D { ["id"] = f.Id, ["file_size"] = f.Size, ["dest_path"] = f.Path, ["md5"] = f.Md5 }).ToList(),
                ["file_delta"] = new D { ["update"] = update, ["addition"] = addition, ["remove"] = remove },
            });
        }

        Reply Download(string gameId, string diffVid, string id, HttpListenerRequest req)
        {
            CheckToken(req.Headers["code"] ?? "");
            var g = LoadGame(gameId);
            var nf = g.Newest.Files.Values.FirstOrDefault(f => f.Id.ToString() == id) ?? throw new Fail(404, "no file " + id);
            int vid = int.TryParse(diffVid, out var n) ? n : -1;
            byte[] bytes;
            if (vid == 0) bytes = File.ReadAllBytes(nf.Full);
            else if (vid > 0 && vid < g.Versions.Count && g.Versions[vid - 1].Files.TryGetValue(nf.Path, out var of)) bytes = Patch(of, nf);
            else throw new Fail(404, $"no diff of file {id} from version id {diffVid}");
            var m = Regex.Match(req.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
            if (!m.Success) return new Reply(bytes, "application/octet-stream");
            long from = long.Parse(m.Groups[1].Value);
            if (from >= bytes.Length) return new Reply(new byte[0]) { Status = 416, ContentRange = $"bytes */{bytes.Length}" };
            return new Reply(bytes.Skip((int)from).ToArray(), "application/octet-stream")
                { Status = 206, ContentRange = $"bytes {from}-{bytes.Length - 1}/{bytes.Length}" };
        }

        Reply AppInfo(Game g)
        {
            return Json(new D
            {
                ["Title"] = Get(g.App, "title") ?? g.Id, ["Launch"] = Get(g.App, "launch") ?? "Game.exe",
                ["timeout_sec"] = int.TryParse(Get(g.App, "timeout_sec"), out var t) ? t : 60,
                ["patched_date"] = g.Versions.Count > 0 ? Date(g.Newest.Patched) : "",
            });
        }

        Reply RsaKey(Game g)
        {
            using var rsa = new RSACryptoServiceProvider(2048);
            return Json(new D { ["server_public_key"] = rsa.ToXmlString(false), ["client_private_key"] = rsa.ToXmlString(true) });
        }

        Reply DlcPage(string gameId, string? dlcId)
        {
            if (TryLoadGame(gameId) == null) return Json(new D { ["result"] = -1, ["error"] = "unknown game " + gameId });
            var url = Base + "front/dlc/" + gameId + (dlcId == null ? "" : "/" + SafeName(dlcId)) + ".html";
            return Json(new D { ["url"] = url, ["result"] = 0 });
        }

        Reply CrashReport(Form f)
        {
            byte[] zipBytes;
            string entries;
            try
            {
                zipBytes = Convert.FromBase64String(f.Get("data"));
                using (var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
                    entries = string.Join(", ", zip.Entries.Select(e => $"{e.FullName} ({e.Length} bytes)"));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException) { throw new Fail(400, "data is not a Base64 zip: " + ex.Message); }
            var dir = Path.Combine(data, "reports", $"{DateTime.Now:yyyyMMdd_HHmmss}_{Interlocked.Increment(ref reportSeq)}");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "report.zip"), zipBytes);
            File.WriteAllLines(Path.Combine(dir, "fields.txt"), f.Where(kv => kv.Key != "data").Select(kv => kv.Key + "=" + kv.Value)
                .Concat(new[] { $"data=[{zipBytes.Length} bytes zip: {entries}]" }));
            Log($"  crash report {f.Get("game_id")} module={f.Get("module")} address=0x{(ulong.TryParse(f.Get("address"), out var a) ? a : 0):x} ex_code=0x{(int.TryParse(f.Get("ex_code"), out var x) ? x : 0):x8} flags={f.Get("flags")} message={f.Get("message")}");
            Log($"  crash report saved to {dir}: {entries}");
            return Json(new D());
        }

        // ---- pages ----

        Reply Page(string[] parts)
        {
            string Html(string title, string body) => $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>";
            string page = string.Join("/", parts.Skip(1));
            string text;
            if (page == "login.html")
            {
                var games = new StringBuilder();
                var gamesDir = new DirectoryInfo(Path.Combine(data, "games"));
                if (gamesDir.Exists)
                    foreach (var d in gamesDir.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
                        games.Append($"<li>{WebUtility.HtmlEncode(d.Name)}: {WebUtility.HtmlEncode(Get(ReadKeyValues(Path.Combine(d.FullName, "app.txt")), "title") ?? d.Name)}</li>");
                text = Html("Store (stand-in)",
                    "<p>Page messages the launcher understands (window.chrome.webview.postMessage({method: ...})): " +
                    "auth_code, game_install, game_update, game_uninstall, game_run, send_dump, check_install, check_install_files, " +
                    "get_mac_address, get_machine_sid, logout, game_playing, game_shutdown, game_download_cancel, open_web_page, " +
                    "download_cache_clear, get_download_cache_dir, set_download_cache_dir, directory_select.</p>" +
                    $"<h2>Games</h2><ul>{games}</ul>");
            }
            else if (page == "install_dir.html")
                text = Html("Choose the install folder (stand-in)",
                    "<p>Page messages the launcher's folder dialog understands: registered_directories, directory_select, " +
                    "directory_add, directory_delete, directory_choose, dialog_close.</p>");
            else if (parts.Length == 3 && parts[1] == "dlc" && page.EndsWith(".html") && TryLoadGame(parts[2].Substring(0, parts[2].Length - 5)) is Game g)
                text = Html("DLC list of game " + g.Id, $"<p>The DLCs of {WebUtility.HtmlEncode(Get(g.App, "title") ?? g.Id)} (game {g.Id}).</p>");
            else if (parts.Length == 4 && parts[1] == "dlc" && page.EndsWith(".html") && TryLoadGame(parts[2]) is Game g2)
                text = Html("DLC " + parts[3].Substring(0, parts[3].Length - 5), $"<p>DLC {WebUtility.HtmlEncode(parts[3].Substring(0, parts[3].Length - 5))} of {WebUtility.HtmlEncode(Get(g2.App, "title") ?? g2.Id)} (game {g2.Id}).</p>");
            else
                return new Reply(Encoding.UTF8.GetBytes("<html><body>404 not found</body></html>"), "text/html; charset=utf-8") { Status = 404 };
            return new Reply(Encoding.UTF8.GetBytes(text), "text/html; charset=utf-8");
        }

        // ---- BSDIFF40 patch (the plainest valid one: one control triple) ----

        byte[] Patch(GameFile from, GameFile to)
        {
            lock (blobs)
            {
                string key = "patch:" + from.Md5 + ">" + to.Md5;
                if (blobs.TryGetValue(key, out var cached)) return cached;
                return blobs[key] = BsDiff(File.ReadAllBytes(from.Full), File.ReadAllBytes(to.Full));
            }
        }

        public static byte[] BsDiff(byte[] oldBytes, byte[] newBytes)
        {
            int common = Math.Min(oldBytes.Length, newBytes.Length);
            var diff = new byte[common];
            for (int i = 0; i < common; i++) diff[i] = (byte)(newBytes[i] - oldBytes[i]);
            var extra = new byte[newBytes.Length - common];
            Array.Copy(newBytes, common, extra, 0, extra.Length);
            var ctrl = new byte[24];
            OffOut(common, ctrl, 0); OffOut(extra.Length, ctrl, 8); OffOut(0, ctrl, 16);
            byte[] c = Bz(ctrl), d = Bz(diff), e = Bz(extra);
            var header = new byte[32];
            Encoding.ASCII.GetBytes("BSDIFF40").CopyTo(header, 0);
            OffOut(c.Length, header, 8); OffOut(d.Length, header, 16); OffOut(newBytes.Length, header, 24);
            return header.Concat(c).Concat(d).Concat(e).ToArray();
        }

        static void OffOut(long x, byte[] buf, int at)
        {
            ulong y = (ulong)Math.Abs(x);
            for (int i = 0; i < 8; i++) buf[at + i] = (byte)(y >> (8 * i));
            if (x < 0) buf[at + 7] |= 0x80;
        }

        static byte[] Bz(byte[] bytes)
        {
            var ms = new MemoryStream();
            using (var bz = new BZip2OutputStream(ms) { IsStreamOwner = false }) bz.Write(bytes, 0, bytes.Length);
            return ms.ToArray();
        }

        // ---- helpers ----

        static Reply Json(object value)
        {
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) Write(w, value);
            return new Reply(ms.ToArray());
        }

        static void Write(Utf8JsonWriter w, object? v)
        {
            switch (v)
            {
                case null: w.WriteNullValue(); break;
                case string s: w.WriteStringValue(s); break;
                case int or long: w.WriteNumberValue(Convert.ToInt64(v)); break;
                case D d:
                    w.WriteStartObject();
                    foreach (var kv in d) { w.WritePropertyName(kv.Key); Write(w, kv.Value); }
                    w.WriteEndObject();
                    break;
                case System.Collections.IEnumerable list:
                    w.WriteStartArray();
                    foreach (var x in list) Write(w, x);
                    w.WriteEndArray();
                    break;
                default: throw new NotSupportedException(v.GetType().Name);
            }
        }

        static Dictionary<string, string> ReadKeyValues(string file)
        {
            var kv = new Dictionary<string, string>();
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.TrimStart().StartsWith("#")) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            return kv;
        }

        static string? Get(Dictionary<string, string> kv, string key) => kv.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
        static string Rel(string dir, string full) => full.Substring(dir.TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
        static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
        static string Md5(byte[] bytes) { using var md5 = MD5.Create(); return Hex(md5.ComputeHash(bytes)); }
        static string RandomHex() { var b = new byte[24]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b); return Hex(b); }

        string FileMd5(FileInfo info)
        {
            lock (md5Cache)
                if (md5Cache.TryGetValue(info.FullName, out var c) && c.size == info.Length && c.time == info.LastWriteTimeUtc) return c.md5;
            string md5;
            using (var h = MD5.Create()) using (var s = info.OpenRead()) md5 = Hex(h.ComputeHash(s));
            lock (md5Cache) md5Cache[info.FullName] = (info.Length, info.LastWriteTimeUtc, md5);
            return md5;
        }
    }
}
