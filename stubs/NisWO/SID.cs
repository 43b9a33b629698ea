// Stand-in for NisWO.WinAPI.SID: the Windows machine SID. Here a stable id in the same form,
// "S-1-5-21-a-b-c", derived from this machine's own id (/etc/machine-id, dbus machine-id, host name).
using System.Security.Cryptography;
using System.Text;

namespace NisWO.WinAPI
{
    public static class SID
    {
        public static string GetMachineSid()
        {
            string id = "";
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try { id = File.ReadAllText(path).Trim(); } catch (Exception) { }
                if (id.Length > 0) break;
            }
            if (id.Length == 0) id = Environment.MachineName;
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
            return $"S-1-5-21-{BitConverter.ToUInt32(h, 0)}-{BitConverter.ToUInt32(h, 4)}-{BitConverter.ToUInt32(h, 8)}";
        }
    }
}
