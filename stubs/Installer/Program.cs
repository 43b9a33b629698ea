// Stand-in for the launcher's updater (MeltaDexInstaller.exe). Arguments: -p<pid> -msi"<msi path>" -post"<exe path>".
// Waits for process <pid> to exit, reports the msi it was given (it cannot apply an msi) on stdout and in
// installer.log beside itself, then starts the -post program again and exits.
using System.Diagnostics;

namespace Installer
{
    internal static class Program
    {
        static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.log");

        static void Report(string line)
        {
            line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} installer: {line}";
            Console.WriteLine(line);
            try { File.AppendAllText(LogPath, line + System.Environment.NewLine); } catch (Exception) { }
        }

        static int Main(string[] args)
        {
            int pid = 0;
            string msi = "", post = "";
            foreach (var arg in args)
                if (arg.StartsWith("-msi")) msi = arg.Substring(4).Trim('"');
                else if (arg.StartsWith("-post")) post = arg.Substring(5).Trim('"');
                else if (arg.StartsWith("-p")) int.TryParse(arg.Substring(2), out pid);
            Report($"started: pid={pid} msi={msi} post={post}");
            while (pid > 0 && Alive(pid)) Thread.Sleep(250);
            Report($"process {pid} has exited");
            var info = new FileInfo(msi);
            Report(info.Exists ? $"msi {info.FullName}: {info.Length} bytes (not applied: this stand-in cannot install an msi)" : $"msi {msi}: missing");
            if (post.Length == 0) { Report("no -post program"); return 1; }
            bool mono = Type.GetType("Mono.Runtime") != null && post.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            var start = new ProcessStartInfo(mono ? "mono" : post, mono ? "\"" + post + "\"" : "")
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(post)) ?? "." };
            try
            {
                using var p = Process.Start(start);
                Report($"restarted {post} (pid {p?.Id})");
                return 0;
            }
            catch (Exception ex) { Report($"cannot start {post}: {ex.Message}"); return 2; }
        }

        // On Linux /proc tells it (a zombie counts as gone); elsewhere the Process API.
        static bool Alive(int pid)
        {
            if (Directory.Exists("/proc/self"))
            {
                try { var stat = File.ReadAllText($"/proc/{pid}/stat"); return stat.Substring(stat.LastIndexOf(')') + 2, 1) != "Z"; }
                catch (Exception) { return false; }
            }
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; } catch (Exception) { return false; }
        }
    }
}
