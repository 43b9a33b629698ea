/*
 * Turns bytes into lowercase hex, high nibble first, two characters per byte. Example: { 0x0A,
 * 0xFF } gives "0aff", and an empty array gives an empty string.
 */
using System.Windows.Forms;

namespace AllaTor.Util
{
	static class Misc
	{
        public static string ToHex(byte[] bytes)
        {
            var hex = new char[bytes.Length * 2];
            int point = 0;
            foreach(byte b in bytes)
            {
                hex[point++] = hexTable[b/16];
                hex[point++] = hexTable[b%16];
            }
            return new string(hex);
        }
        
        private const string hexTable = "0123456789abcdef";
	}
}
