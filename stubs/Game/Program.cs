// Stand-in for a store game started by the launcher. Settings: Game.cfg beside the exe (key=value:
// game_id, play_seconds (20), dlc (present = ask for that DLC page after auth; empty = the list page),
// crash (true = crash after auth and at least 2 s of play)); overrides: --launcher <pid> --play <sec>
// --dlc [id] --crash. Game side of the pipe protocol: HELLO <gameId>, ALIVE every second, waits for
// AUTH OK, plays, BYE. A crash writes CrashDump/<yyyyMMdd_HHmmss>_<pid>/dump.txt and exits 1 without BYE.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace Game
{
    internal static class Program
    {
        const string PipePrefix = "71F50354-A97B-4AA7-9597-D73987234D11-";
        static readonly object gate = new object();
        static StreamWriter? toLauncher;
        static bool finished;

        static void Say(string what) { Console.WriteLine($"{DateTime.Now:HH:mm:ss} game: {what}"); Console.Out.Flush(); }

        // Sends one line to the launcher; after BYE nothing more is sent.
        static void Send(string line, bool last = false)
        {
            lock (gate)
            {
                if (finished) return;
                finished = last;
                toLauncher!.Write(line + "\n");
                toLauncher.Flush();
                Say("-> " + line);
            }
        }

        static int Main(string[] args)
        {
            var cfg = new Dictionary<string, string>();
            var cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.cfg");
            if (File.Exists(cfgPath))
                foreach (var line in File.ReadAllLines(cfgPath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.TrimStart().StartsWith("#")) cfg[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            string gameId = cfg.TryGetValue("game_id", out var g) ? g : "0";
            int play = cfg.TryGetValue("play_seconds", out var p) && int.TryParse(p, out var ps) ? ps : 20;
            string? dlc = cfg.TryGetValue("dlc", out var d) ? d : null;
            bool crash = cfg.TryGetValue("crash", out var c) && c.Equals("true", StringComparison.OrdinalIgnoreCase);
            int launcher = ParentPid();
            for (int i = 0; i < args.Length; i++)
            {
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                switch (args[i])
                {
                    case "--launcher" when hasValue: launcher = int.Parse(args[++i]); break;
                    case "--play" when hasValue: play = int.Parse(args[++i]); break;
                    case "--dlc": dlc = hasValue ? args[++i] : ""; break;
                    case "--crash": crash = true; break;
                    default: Say("unknown argument " + args[i]); break;
                }
            }
            Say($"game {gameId}, pid {Process.GetCurrentProcess().Id}, launcher pid {launcher}, play {play} s" +
                (dlc != null ? $", dlc '{dlc}'" : "") + (crash ? ", will crash" : ""));

            var pipeW = new NamedPipeClientStream(".", PipePrefix + launcher + "W", PipeDirection.Out);
            var pipeR = new NamedPipeClientStream(".", PipePrefix + launcher + "R", PipeDirection.In);
            try { pipeW.Connect(10000); pipeR.Connect(10000); }
            catch (Exception ex) { Say("cannot reach the launcher's pipes: " + ex.Message); return 2; }
            toLauncher = new StreamWriter(pipeW, new UTF8Encoding(false));
            var authOk = new ManualResetEvent(false);

            new Thread(() =>
            {
                using var reader = new StreamReader(pipeR, new UTF8Encoding(false));
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    Say("<- " + line);
                    if (line == "AUTH OK") authOk.Set();
                    else if (line.StartsWith("AUTH NG")) Say("authentication failed; still waiting");
                    else if (line == "EXIT") { Send("BYE", true); Say("asked to quit"); Environment.Exit(0); }
                }
                Say("the launcher closed the pipe");
                Environment.Exit(3);
            }) { IsBackground = true }.Start();

            Send("HELLO " + gameId);
            using var alive = new Timer(_ => Send("ALIVE"), null, 1000, 1000);
            authOk.WaitOne();
            var started = Stopwatch.StartNew();
            Say($"authenticated; playing for {play} s");
            if (dlc != null) Send(dlc.Length == 0 ? "DLC" : "DLC " + dlc);
            if (crash)
            {
                Thread.Sleep(Math.Max(2, play) * 1000);
                lock (gate) finished = true; // a crashing game says nothing more
                WriteDump(started.ElapsedMilliseconds);
                return 1;
            }
            Thread.Sleep(play * 1000);
            Send("BYE", true);
            Say("finished");
            return 0;
        }

        // Parent pid: field 4 of /proc/self/stat (after the parenthesised command name).
        static int ParentPid()
        {
            try
            {
                var stat = File.ReadAllText("/proc/self/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception) { return 0; }
        }

        // Writes the crash dump text the launcher's crash report dialog parses.
        static void WriteDump(long playedMs)
        {
            var self = Process.GetCurrentProcess();
            ulong moduleBase;
            try { moduleBase = (ulong)self.MainModule!.BaseAddress.ToInt64(); } catch (Exception) { moduleBase = 0; }
            if (moduleBase == 0) moduleBase = 0x00007FF600000000UL + ((ulong)self.Id << 16);
            ulong address = moduleBase + 0x1000 + (ulong)(playedMs & 0xFFFF0);
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllaTor", "FenteVikPCGames", "CrashDump", $"{DateTime.Now:yyyyMMdd_HHmmss}_{self.Id}");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "dump.txt"),
                $"ExceptionAddress: 0x{address:X16}\n" +
                "ExceptionCode: 0xC0000005\n" +       // access violation
                "ExceptionFlags: 0x00000000\n" +
                $"[ExecModule]\n0x{moduleBase:X16}\n" +
                $"[Modules]\nGame.exe 0x{moduleBase:X16}\n");
            Say($"crashed at 0x{address:X16} (Game.exe+0x{address - moduleBase:x}); dump written to {dir}");
        }
    }
}
