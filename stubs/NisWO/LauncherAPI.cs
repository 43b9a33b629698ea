// Stand-in for NisWO.API.LauncherAPI (the maker's launcher/server glue): keeps the HttpClient and
// server, checks once that the server answers, and encrypts per-user/per-game play data.
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace NisWO.API
{
    public class LauncherAPI
    {
        /// <summary>Log sink set by the launcher: (level, type, text).</summary>
        public static Action<int, string, string>? AddAppLog;

        internal static void Log(string text) => AddAppLog?.Invoke(100, "NisWO", text);

        public bool IsInvalidBasic { get; private set; }
        public HttpClient? Client { get; private set; }
        public string ProductName { get; private set; } = "";
        /// <summary>"https://server/", or "http://server/" for a loopback host (the local stand-in store).</summary>
        public string BaseUrl { get; private set; } = "";

        public void Initialize(HttpClient client, string productName, string server)
        {
            Client = client;
            ProductName = productName;
            string host = server, hostPort = server;
            if (server.StartsWith("[")) host = server.Substring(1, Math.Max(0, server.IndexOf(']') - 1));
            else if (server.Count(c => c == ':') == 1) host = server.Substring(0, server.IndexOf(':'));
            else if (server.Contains(':')) hostPort = "[" + server + "]"; // bare IPv6 address
            bool loopback = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
            BaseUrl = (loopback ? "http://" : "https://") + hostPort + "/";
            Log($"Initialize {productName} -> {BaseUrl}");
        }

        /// <summary>Asks the server once; IsInvalidBasic when it cannot be reached or does not answer 200.</summary>
        public async Task SetBasic()
        {
            try
            {
                if (Client == null) throw new InvalidOperationException("not initialized");
                using var content = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");
                using var res = await Client.PostAsync(BaseUrl + "public/api/launcherVersionCheck", content).ConfigureAwait(false);
                IsInvalidBasic = res.StatusCode != HttpStatusCode.OK;
                Log($"SetBasic: {(int)res.StatusCode}");
            }
            catch (Exception ex)
            {
                IsInvalidBasic = true;
                Log("SetBasic failed: " + ex.Message);
            }
        }

        // Separate AES and HMAC keys, both bound to the user and the game.
        static byte[] Key(string purpose, string userCode, string gameId)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.UTF8.GetBytes("NisWO/" + purpose + "\0" + userCode + "\0" + gameId));
        }

        /// <summary>Base64(IV | AES-256-CBC ciphertext | HMAC-SHA256 over IV and ciphertext).</summary>
        public string encodeGameInfoData(byte[] data, string userCode, string gameId)
        {
            using var aes = Aes.Create();
            aes.Key = Key("aes", userCode, gameId);
            aes.GenerateIV();
            byte[] cipher;
            using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(data, 0, data.Length);
            var body = aes.IV.Concat(cipher).ToArray();
            using var mac = new HMACSHA256(Key("mac", userCode, gameId));
            return Convert.ToBase64String(body.Concat(mac.ComputeHash(body)).ToArray());
        }

        /// <summary>null for null/empty input; throws on non-Base64 (FormatException), wrong key or tampering (CryptographicException).</summary>
        public byte[] decodeGameInfoData(string? data, string userCode, string gameId)
        {
            if (string.IsNullOrEmpty(data)) return null!;
            var all = Convert.FromBase64String(data);
            if (all.Length < 16 + 16 + 32) throw new CryptographicException("data too short");
            int bodyLen = all.Length - 32;
            byte[] tag;
            using (var mac = new HMACSHA256(Key("mac", userCode, gameId))) tag = mac.ComputeHash(all, 0, bodyLen);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ all[bodyLen + i];
            if (diff != 0) throw new CryptographicException("authentication tag mismatch");
            using var aes = Aes.Create();
            aes.Key = Key("aes", userCode, gameId);
            aes.IV = all.Take(16).ToArray();
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(all, 16, bodyLen - 16);
        }
    }
}
