using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

// The .NET 5+ members that the code calls and net48 lacks, supplied as extension members so the
// calling lines stay as they are.
namespace System
{
    /// <summary>Marker only: net48 can't hold the static members of the newer interface.</summary>
    internal interface IParsable<TSelf>
    {
    }
}

namespace AllaTor
{
    internal static class NetCompat
    {
        /// <summary>
        /// Static extension members let calls such as Convert.FromHexString compile unchanged on
        /// net48.
        /// </summary>
        extension(Convert)
        {
            public static byte[] FromHexString(string s)
            {
                // Odd lengths and non-hex characters both throw FormatException.
                if (s.Length % 2 != 0)
                    throw new FormatException("odd hex length");
                var bytes = new byte[s.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = byte.Parse(s.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                return bytes;
            }

            // Uppercased to match the casing of the newer Convert.ToHexString.
            public static string ToHexString(byte[] bytes) => Util.Misc.ToHex(bytes).ToUpperInvariant();
        }

        extension(string)
        {
            public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
        }

        extension(File)
        {
            // The synchronous read runs on the thread pool; there is no cancellation.
            public static Task<string> ReadAllTextAsync(string path) => Task.Run(() => File.ReadAllText(path));
            public static Task<string> ReadAllTextAsync(string path, Encoding encoding) => Task.Run(() => File.ReadAllText(path, encoding));
        }

        extension(SHA256)
        {
            public static Task<byte[]> HashDataAsync(Stream stream)
            {
                using var sha = SHA256.Create();
                // The stream is hashed synchronously, so the returned task is already complete.
                return Task.FromResult(sha.ComputeHash(stream));
            }
        }

        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken)
            => Task.Run(() => { while (!process.WaitForExit(100) && !cancellationToken.IsCancellationRequested) { } });

        /// <summary>
        /// Blocks the caller until the stream is available.
        /// </summary>
        public static Stream ReadAsStream(this HttpContent content) => content.ReadAsStreamAsync().GetAwaiter().GetResult();

        public static int Read(this Stream stream, byte[] buffer) => stream.Read(buffer, 0, buffer.Length);

        public static Task FlushFinalBlockAsync(this CryptoStream stream, CancellationToken cancellationToken)
        {
            stream.FlushFinalBlock();
            return Task.CompletedTask;
        }

        public static bool Remove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
            => dictionary.TryRemove(key, out value!);
    }
}
