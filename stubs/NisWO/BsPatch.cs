// Stand-in for NisWO.BsPatch (the maker's bspatch binding): applies a BSDIFF40 patch.
// Layout: "BSDIFF40", then three 8-byte sign-magnitude ints (control block length, diff block
// length, new file size), then three bzip2 blocks: control triples (diff len, extra len, old seek),
// diff bytes (added to old bytes), extra bytes (copied). Streams the new file; the old file is read by seeking.
using ICSharpCode.SharpZipLib.BZip2;

namespace NisWO
{
    public static class BsPatch
    {
        /// <summary>Writes newPath from oldPath + patchPath; 0 on success, non-zero on any error. progress(n) = new-file bytes written.</summary>
        public static int Patch(string newPath, string oldPath, string patchPath, Action<long> progress)
        {
            try
            {
                using (var old = File.OpenRead(oldPath))
                using (var output = new FileStream(newPath, FileMode.Create, FileAccess.Write))
                {
                    var header = new byte[32];
                    using (var p = File.OpenRead(patchPath))
                        if (p.Read(header, 0, 32) != 32 || System.Text.Encoding.ASCII.GetString(header, 0, 8) != "BSDIFF40")
                            throw new InvalidDataException("not a BSDIFF40 patch");
                    long ctrlLen = OffTin(header, 8), diffLen = OffTin(header, 16), newSize = OffTin(header, 24);
                    long patchLen = new FileInfo(patchPath).Length;
                    if (ctrlLen < 0 || diffLen < 0 || newSize < 0 || 32 + ctrlLen + diffLen > patchLen)
                        throw new InvalidDataException("bad header");
                    using var ctrl = Block(patchPath, 32, ctrlLen);
                    using var diff = Block(patchPath, 32 + ctrlLen, diffLen);
                    using var extra = Block(patchPath, 32 + ctrlLen + diffLen, patchLen - 32 - ctrlLen - diffLen);
                    long oldSize = old.Length, newPos = 0, oldPos = 0;
                    var buf = new byte[65536];
                    var oldBuf = new byte[65536];
                    var t = new byte[24];
                    while (newPos < newSize)
                    {
                        ReadFully(ctrl, t, 24);
                        long x = OffTin(t, 0), y = OffTin(t, 8), z = OffTin(t, 16);
                        if (x < 0 || y < 0 || newPos + x + y > newSize) throw new InvalidDataException("corrupt control data");
                        for (long done = 0; done < x;)
                        {
                            int n = (int)Math.Min(buf.Length, x - done);
                            ReadFully(diff, buf, n);
                            // Add the old bytes that lie inside the old file (outside counts as 0).
                            long from = Math.Max(oldPos, 0), to = Math.Min(oldPos + n, oldSize);
                            if (from < to)
                            {
                                old.Position = from;
                                ReadFully(old, oldBuf, (int)(to - from));
                                for (long i = from; i < to; i++) buf[i - oldPos] += oldBuf[i - from];
                            }
                            output.Write(buf, 0, n);
                            progress(n);
                            done += n; oldPos += n; newPos += n;
                        }
                        for (long done = 0; done < y;)
                        {
                            int n = (int)Math.Min(buf.Length, y - done);
                            ReadFully(extra, buf, n);
                            output.Write(buf, 0, n);
                            progress(n);
                            done += n; newPos += n;
                        }
                        oldPos += z;
                    }
                }
                API.LauncherAPI.Log($"BsPatch ok: {newPath}");
                return 0;
            }
            catch (Exception ex)
            {
                API.LauncherAPI.Log($"BsPatch failed ({patchPath}): {ex.Message}");
                try { File.Delete(newPath); } catch (Exception) { }
                return 1;
            }
        }

        // 8-byte little-endian magnitude, top bit of the last byte = sign.
        static long OffTin(byte[] b, int at)
        {
            long v = BitConverter.ToInt64(b, at) & long.MaxValue;
            return (b[at + 7] & 0x80) != 0 ? -v : v;
        }

        static Stream Block(string path, long offset, long length)
        {
            var fs = File.OpenRead(path);
            fs.Position = offset;
            return new BZip2InputStream(new Window(fs, length));
        }

        static void ReadFully(Stream s, byte[] buf, int count)
        {
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buf, got, count - got)) <= 0) throw new EndOfStreamException("patch data ended early");
        }

        /// <summary>Read-only view of the next `left` bytes of a stream (one block of the patch).</summary>
        sealed class Window : Stream
        {
            readonly Stream inner; long left;
            public Window(Stream inner, long length) { this.inner = inner; left = length; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = inner.Read(buffer, offset, (int)Math.Min(count, left));
                left -= n;
                return n;
            }
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
            public override void SetLength(long v) => throw new NotSupportedException();
            public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        }
    }
}
