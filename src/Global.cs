using AllaTor.API;
using AllaTor.AppCertification;
using AllaTor.Environment;
using AllaTor.Forms;
using AllaTor.Install;
using AllaTor.Util;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace AllaTor
{
    /// <summary>
    /// Fixed-size ring of the most recent log lines; once full, each new line overwrites the oldest
    /// slot. Slots start as empty arrays so ToString can skip lines that were never written.
    /// </summary>
    internal class LineStringBuffer
    {
        private int _lines;
        private int _current;
        private char[][] _list;

        public LineStringBuffer(int lines)
        {
            _lines = lines;
            _current = 0;
            _list = new char[lines][];
            for (int i = 0; i < lines; i++)
            {
                _list[i] = new char[0];
            }
        }

        public void AddString(string str)
        {
            // Interlocked gives each concurrent caller its own slot index, so the first line lands
            // in slot 1, not 0. After int.MaxValue calls the counter wraps negative and n % _lines
            // becomes negative, which is not a valid array index.
            int n = Interlocked.Increment(ref _current);
            // The string is copied into its own char array, so a slot is replaced as a whole and
            // never edited in place.
            _list[n % _lines] = str.ToArray();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The slot after the newest one holds the oldest line. For example, with 4 slots and
            // _current = 6, reading starts at slot 3 and goes 3, 0, 1, 2, ending on the newest
            // line in slot 2.
            int nxt = _current + 1;
            for (int i = 0; i < _lines; i++)
            {
                char[] arr = _list[(nxt + i) % _lines];
                // Empty slots have never been written and are skipped, so a buffer that is not yet
                // full prints only real lines. An empty string that was logged is skipped in the
                // same way.
                if (arr.Length != 0)
                {
                    sb.AppendLine(new string(arr));
                }
            }
            return sb.ToString();
        }
    }

    internal static class Global
    {
        public delegate void AddLogHandler(int level, string type, string text);

        public const string ProductEngName = "FenteVikPCGames";
        private const string SettingFile = "setting.json";
        /// <summary>
        /// For example, a company name of "Foo, Inc." becomes "Foo, Inc" once the dot is removed,
        /// and then "Foo" once ", Inc" is removed. A null company name gives an empty folder, so
        /// the paths then point straight at ProductEngName.
        /// </summary>
        private static readonly string CompanyDirectoryName = (Application.CompanyName?.Replace(".", "") ?? "").Replace(", Inc", "");

        public static readonly string AppDataDirectory = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), CompanyDirectoryName), ProductEngName);
        public static readonly string DefaultDownloadCacheDirectory = Path.Combine(AppDataDirectory, "DLCache");
        public static readonly string LocalAppDirectory = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), CompanyDirectoryName), ProductEngName);
        public static readonly string InstallLogFilePath = Path.Combine(LocalAppDirectory, "Install.log");
        public static readonly string LogFilePath = Path.Combine(LocalAppDirectory, "FenteVik.log");
        public static readonly string CrashDumpDirectory = Path.Combine(LocalAppDirectory, "CrashDump");
        public static string DownloadCacheDirectory = DefaultDownloadCacheDirectory;

        /// <summary>
        /// The settings file moved from the machine-wide folder to the per-user folder. The old
        /// path is kept so existing files can be moved over.
        /// </summary>
        public static readonly string OldSettingFilePath = Path.Combine(AppDataDirectory, SettingFile);
        public static readonly string SettingFilePath = Path.Combine(LocalAppDirectory, SettingFile);

        public static Setting Setting = new Setting();
        private static StreamWriter? dbgLog = null!;
        /// <summary>
        /// Holds as many lines as the debug log file keeps, 65535 in each case.
        /// </summary>
        private static LineStringBuffer logBuffer = new LineStringBuffer(65535);

        public static AddLogHandler OnAddLog = (level, type, text) => { };

        public static API.Basic basicAPI = null!;
        public static IpcServer? AuthIpcServer = null;
        public static MainForm MainForm = null!;

        public static string AccessToken = "";
        public static string RefreshToken = "";

        public static PlayInfoDatas? PlayInfoDatas = null;

        /// <summary>
        /// An empty string means no user is logged in. Any other value has a PlayInfoDatas loaded
        /// for it.
        /// </summary>
        public static string _usercode = ""; // "": Not Login
        public static string UserCode
        {
            get
            {
                return _usercode;
            }
            set
            {
                // Setting the same code again does nothing, so play data is not reloaded and
                // in-memory progress is not thrown away.
                if (_usercode != value)
                {
                    // The outgoing user's data is saved before the instance is replaced. Otherwise
                    // their unsaved play time would be lost.
                    if (_usercode != "")
                    {
                        PlayInfoDatas?.Save();
                    }
                    _usercode = value;
                    if (_usercode != "")
                    {
                        PlayInfoDatas = new PlayInfoDatas(_usercode);
                        // Load may upload play time and call the API to unregister machines, so
                        // changing the user can block on network calls.
                        PlayInfoDatas.Load();
                    }
                }
            }
        }

        public static string LogString()
        {
            return logBuffer.ToString();
        }

        public static void Initialize()
        {
            if (!Directory.Exists(AppDataDirectory))
            {
                Directory.CreateDirectory(AppDataDirectory);
            }
            basicAPI = new API.Basic();
        }

        // $DEBUG
        [Conditional("DEBUGMODE")]
        private static void SetupLogFile()
        {
            string logFilePath = LogFilePath;

            string? activeDir = Path.GetDirectoryName(logFilePath);

            if (activeDir != null)
            {
                Directory.CreateDirectory(activeDir);
            }
            if (File.Exists(logFilePath))
            {
                const int maxLineCount = 65535;
                string[] allLines = File.ReadAllLines(logFilePath);
                // Old lines are trimmed only at startup. The file can grow past the limit while
                // the app runs, until the next launch.
                if (allLines.Length > maxLineCount)
                {
                    string[] recentLines = allLines.Skip(allLines.Length - maxLineCount).ToArray();
                    File.WriteAllLines(logFilePath, recentLines);
                }
            }
            // Append mode creates the file if it is missing, and earlier runs stay at the start of
            // the file.
            FileStream logFile = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
            dbgLog = new StreamWriter(logFile);
            dbgLog.AutoFlush = true;

            AddLog(0, "Boot", "Startup " + ProductEngName);
        }
        
        public static void CheckDownloadCacheDirectory()
        {
            if (!Directory.Exists(DownloadCacheDirectory))
            {
                try
                {
                    Directory.CreateDirectory(DownloadCacheDirectory);
                }
                catch
                {
                    // とりあえずデフォルトに戻す
                    DownloadCacheDirectory = DefaultDownloadCacheDirectory;
                    if (!Directory.Exists(DownloadCacheDirectory))
                    {
                        try
                        {
                            Directory.CreateDirectory(DownloadCacheDirectory);
                        }
                        catch { /* 大人しくしておこう */ }
                    }
                }
            }
        }

        internal static void MoveDataEnvironment(string newPath, string OldPath)
        {
            // Nothing happens if the new file already exists, so data already at the new location
            // is never overwritten by an old copy.
            if (!File.Exists(newPath) && File.Exists(OldPath))
            {
                AddLog(10, "Launcher", "convert data path " + OldPath + " to " + newPath);
                // Three fallbacks, from outermost to innermost: copy the bytes then delete the old
                // file, then move the file, then copy it. Each failure is logged before the next
                // attempt. If the write succeeded but the delete failed, the old file stays where
                // it was.
                try
                {
                    try
                    {
                        try
                        {
                            byte[] data = System.IO.File.ReadAllBytes(OldPath);
                            File.WriteAllBytes(newPath, data);
                            File.Delete(OldPath);
                        }
                        catch (Exception ex)
                        {
                            AddLogApiException(ex);
                            // The write may have created the new file before it failed. In that
                            // case File.Move would throw, so the move is skipped.
                            if (!File.Exists(newPath))
                            {
                                File.Move(OldPath, newPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AddLogApiException(ex);
                        File.Copy(OldPath, newPath);
                    }
                }
                catch (Exception ex)
                {
                    AddLogApiException(ex);
                }
            }
        }

        // $DEBUG
        [Conditional("DEBUGMODE")]
        public static void AddLogDbg(int level, string type, string text)
        {
            OnAddLog(level, type, text);
            dbgLog?.WriteLine($"{DateTime.Now}\t{level}\t{type}\t{text}");
        }

        /// <summary>
        /// Writes to the in-memory ring buffer; a debug build also raises OnAddLog and writes the
        /// debug file.
        /// </summary>
        public static void AddLog(int level, string type, string text)
        {
            logBuffer.AddString($"{DateTime.Now}\t{level}\t{type}\t{text}");
            AddLogDbg(level, type, text);
        }

        // $DEBUG
            [Conditional("DEBUGMODE")]
            public static void AddLogApiCall(string text, int level = -1)
            {
                AddLog(level >= 0 ? level : 2, "API_CALL", text);
            }
        // $DEBUG
            [Conditional("DEBUGMODE")]
            public static void AddLogApiResult(string text, int level = -1)
            {
                AddLog(level >= 0 ? level : 20, "API_CALL", text);
            }

        public static void AddLogApiSystem(string text, int level = -1)
        {
            AddLog(level >= 0 ? level : 1, "System", text);
        }

        public static void AddLogApiError(string text)
        {
            AddLog(0, "Error", text);
        }

        /// <summary>
        /// Logs the inner exceptions one level at a time, so one exception can take several buffer
        /// slots.
        /// </summary>
        public static void AddLogApiException(Exception e)
        {
            AddLog(0, "Exception", e.Message + "(" + e.Source + ")");
            if (e.StackTrace != null)
            {
                AddLog(0, "Exception", e.StackTrace ?? "");
            }
            if (e.InnerException != null)
            {
                AddLog(0, "Exception", "Has Inner Exception");
                AddLogApiException(e.InnerException);
            }
        }

        // $DEBUG
            [Conditional("DEBUGMODE")]
            public static void AddLogDebug(string text)
            {
                AddLog(99, "Debug", text);
            }

        public static Util.ThreadSafeList<InstallInfomation> InstallGames = new Util.ThreadSafeList<InstallInfomation>();
        public static Util.ThreadSafeList<DownloadStatusInfo> NowDownloadings = new Util.ThreadSafeList<DownloadStatusInfo>();
        private static readonly string InstallInfomationFile = System.IO.Path.Combine(AppDataDirectory, "install.json");

        /// <summary>
        /// Returns false when the file is missing, has no Games array, or fails to read or parse.
        /// In those cases InstallGames is left as it was.
        /// </summary>
        public static bool LoadInstallInfomation()
        {
            try
            {
                if (!File.Exists(InstallInfomationFile))
                {
                    return false;
                }

                FileSystem.SetOwners(InstallInfomationFile, false);

                using (FileStream s = new FileStream(InstallInfomationFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (JsonDocument? doc = JsonDocument.Parse(s))
                {
                    if (doc == null)
                    {
                        return false;
                    }
                    List<InstallInfomation> newList = new List<InstallInfomation>();
                    System.Text.Json.JsonElement root = doc.RootElement;

                    if (!root.TryGetProperty("Games", out System.Text.Json.JsonElement games))
                    {
                        return false;
                    }
                    foreach (var item in games.EnumerateArray())
                    {
                        // Entries missing any of the four required fields are dropped without
                        // notice. FileInfo is optional.
                        if (item.TryGetProperty("ID", out System.Text.Json.JsonElement id) &&
                            item.TryGetProperty("Version", out System.Text.Json.JsonElement ver) &&
                            item.TryGetProperty("InstallDate", out System.Text.Json.JsonElement idate) &&
                            item.TryGetProperty("Directory", out System.Text.Json.JsonElement dir))
                        {
                            InstallInfomation info = new InstallInfomation();
                            info.GameID = id.ToString();
                            info.Version = ver.ToString();
                            info.InstallDate = idate.GetDateTime();
                            info.InstallDirectory = dir.ToString();
                            // The file stores local time, written by SaveInstallInfomation. In
                            // memory the date is always kept in UTC.
                            info.InstallDate = info.InstallDate.ToUniversalTime();

                            if (item.TryGetProperty("FileInfo", out System.Text.Json.JsonElement fileInfo))
                            {
                                info.FileInfo = fileInfo.ToString();
                            }

                            newList.Add(info);
                        }
                    }

                    // The list is replaced all at once only after the whole file has been parsed.
                    // An exception part way through leaves the old list in place.
                    InstallGames.Set(newList);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public static bool SaveInstallInfomation()
        {
            try
            {
                FileSystem.SetOwners(InstallInfomationFile, false);

                // FileMode.Create truncates the file first, so an exception while writing can
                // leave a partial or empty install.json.
                using (var s = new FileStream(InstallInfomationFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var w = new Utf8JsonWriter(s, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    w.WriteStartArray("Games");

                    InstallGames.ForEach((info) =>
                    {
                        w.WriteStartObject();
                        w.WritePropertyName("ID");
                        w.WriteStringValue(info.GameID);
                        w.WritePropertyName("Version");
                        w.WriteStringValue(info.Version);
                        w.WritePropertyName("InstallDate");
                        w.WriteStringValue(info.InstallDate.ToLocalTime());
                        w.WritePropertyName("Directory");
                        w.WriteStringValue(info.InstallDirectory);
                        w.WritePropertyName("FileInfo");
                        w.WriteStringValue(info.FileInfo);
                        w.WriteEndObject();
                    });

                    w.WriteEndArray();
                    w.WriteEndObject();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        internal static void AddDirectoryInfomationLog(string path, string name)
        {
            // All lines here use level 100, so they can be told apart from normal logging.
            AddLog(100, "FileSystem", "===" + name + "====");
            AddLog(100, "FileSystem", "[" + path + "]");
            int depth = 1;
            var User = System.Security.Principal.WindowsIdentity.GetCurrent().User;

            void RecursiveLog(string entryPath)
            {
                // depth sets how far the entry is indented. It starts at 1 and is 2 for the root
                // entry. Each level adds one full-width space.
                depth++;
                try
                {
                    if (File.Exists(entryPath))
                    {
                        FileInfo fi = new FileInfo(entryPath);
                        System.Security.AccessControl.FileSecurity sec = fi.GetAccessControl();
                        System.Security.Principal.IdentityReference? owner = sec?.GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
                        // Entries not owned by the current Windows user are marked with
                        // *[NotOwner].
                        bool isOwned = owner?.Value == User?.Value;
                        string ownedStr = isOwned ? "" : "*[NotOwner]";
                        string indent = "";
                        for (int i = 0; i < depth; i++)
                        {
                            indent += "　";
                        }

                        Global.AddLog(100, "FileSystem", indent + Path.GetFileName(entryPath) + " " + ownedStr);
                    }
                    else if (Directory.Exists(entryPath))
                    {
                        DirectoryInfo di = new DirectoryInfo(entryPath);
                        System.Security.AccessControl.DirectorySecurity sec = di.GetAccessControl();
                        System.Security.Principal.IdentityReference? owner = sec?.GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
                        bool isOwned = owner?.Value == User?.Value;
                        string ownedStr = isOwned ? "" : "*[NotOwner]";
                        string indent = "";
                        for (int i = 0; i < depth; i++)
                        {
                            indent += "　";
                        }

                        Global.AddLog(100, "FileSystem", indent + Path.GetFileName(entryPath) + " " + ownedStr);
                        var files = Directory.EnumerateFileSystemEntries(entryPath);
                        foreach (string each in files)
                        {
                            RecursiveLog(each);
                        }
                    }
                }
                catch (Exception e)
                {
                    Global.AddLog(100, "FileSystem", "(Exception!)");
                    Global.AddLogApiException(e);
                }
                depth--;
            }

            RecursiveLog(path);
        }
        
        internal static void AddDirectoryInfomationLog()
        {
            try
            {
                Global.AddLog(100, "FileSystem", "Directory Info");
                AddDirectoryInfomationLog(AppDataDirectory, "App");
                AddDirectoryInfomationLog(DefaultDownloadCacheDirectory, "Download");
                AddDirectoryInfomationLog(LocalAppDirectory, "Local");
                AddDirectoryInfomationLog(DownloadCacheDirectory, "Cache");

                Global.AddLog(100, "FileSystem", "Install Directory Info");

                InstallGames.ForEach((x) =>
                {
                    Global.AddLog(100, "FileSystem(Install)", "[" + x.GameID + "] " + x.Version);
                    Global.AddLog(100, "FileSystem(Install)", "FileInfo " + x.FileInfo);
                    Global.AddLog(100, "FileSystem(Install)", $"InstallDate {x.InstallDate}");
                    Global.AddLog(100, "FileSystem(Install)", "Directory " + x.InstallDirectory);

                    AddDirectoryInfomationLog(x.InstallDirectory, x.GameID);
                });
            }
            catch { }
        }
    }
}
