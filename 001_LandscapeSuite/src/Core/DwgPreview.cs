using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core
{
    // A drawing's own thumbnail, read straight from the .dwg's bytes.
    //
    // The pointer at 0x0D leads to the thumbnail section, which starts with a 16-byte sentinel
    // followed by a table of images: type 2 is a device-independent bitmap, type 6 a PNG.
    // A PNG is preferred; a bitmap is returned with a file header put in front of it.
    public static class DwgPreview
    {
        /// <summary>
        /// These sixteen bytes must open the thumbnail section exactly; any mismatch means there is
        /// no thumbnail to read.
        /// </summary>
        static readonly byte[] Sentinel = new byte[]
        {
            0x1F, 0x25, 0x6D, 0x07, 0xD4, 0x36, 0x28, 0x28,
            0x9D, 0x57, 0xCA, 0x3F, 0x9D, 0x44, 0x10, 0x2B
        };

        // Reads are cached, keyed by path, size and stamp: a drawing rewritten in place is read
        // again, and a file without a thumbnail is not opened again on every request.
        static readonly Dictionary<string, byte[]> Cache =
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        static readonly object Gate = new object();

        // The drawing's own thumbnail as a stream .NET can decode, or null when it holds none.
        public static byte[] Read(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key;
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return null;
                // Length and write ticks are part of the key, so a rewritten file misses the cache
                // even when its path is unchanged.
                key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { return null; }

            // The file is read outside the lock; two callers may both read the same file, and the
            // later one simply overwrites the same entry.
            lock (Gate)
            {
                byte[] hit;
                if (Cache.TryGetValue(key, out hit)) return hit;
            }

            byte[] bytes = null;
            try
            {
                // Shared access: the drawing being previewed may be open elsewhere.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    bytes = FromStream(fs);
                }
            }
            catch { bytes = null; }

            // A null (no thumbnail) is cached too: it is the answer.
            lock (Gate) { Cache[key] = bytes; }
            return bytes;
        }

        public static byte[] FromStream(Stream s)
        {
            // Seeking to fixed offsets needs a seekable stream, and a stream under 32 bytes cannot
            // hold the pointer at 0x0D.
            if (s == null || !s.CanSeek || s.Length < 32) return null;
            var r = new BinaryReader(s);
            s.Position = 0;
            byte[] magic = r.ReadBytes(6);
            if (magic.Length < 6 || magic[0] != 'A' || magic[1] != 'C') return null;

            s.Position = 0x0D;
            long th1 = r.ReadInt32();
            // The section must leave room for the 16-byte sentinel, the 4-byte size and the 1-byte
            // count, hence th1 + 21 within the stream.
            if (th1 <= 0 || th1 + 16 + 5 > s.Length) return null;
            s.Position = th1;
            byte[] sent = r.ReadBytes(16);
            for (int i = 0; i < 16; i++) if (sent[i] != Sentinel[i]) return null;
            r.ReadInt32();                                  // size of the section
            int n = r.ReadByte();                           // number of images
            // A count of zero or above 16 is taken as a damaged table rather than read further.
            if (n <= 0 || n > 16) return null;

            long bmp = -1, png = -1; int bmpN = 0, pngN = 0;
            for (int i = 0; i < n; i++)
            {
                int code = r.ReadByte();
                int start = r.ReadInt32(), size = r.ReadInt32();
                // Entries pointing outside the stream are skipped; a later entry of the same type
                // replaces an earlier one.
                if (start > 0 && size > 0 && (long)start + size <= s.Length)
                {
                    if (code == 2) { bmp = start; bmpN = size; }
                    else if (code == 6) { png = start; pngN = size; }
                }
            }
            // The PNG is accepted only when its bytes start with the PNG signature (137, 'P');
            // otherwise the bitmap is tried instead.
            if (png > 0)
            {
                s.Position = png;
                byte[] p = r.ReadBytes(pngN);
                if (p.Length > 8 && p[0] == 137 && p[1] == 80) return p;
            }
            if (bmp > 0) { s.Position = bmp; return WithFileHeader(r.ReadBytes(bmpN)); }
            return null;
        }

        // A DIB (header, colour table and pixels) is not yet a complete bitmap: it lacks the
        // 14-byte BITMAPFILEHEADER in front of it, whose pixel offset counts the header,
        // any bit-field masks and the colour table.
        public static byte[] WithFileHeader(byte[] dib)
        {
            if (dib == null || dib.Length < 40) return null;
            int headerSize = BitConverter.ToInt32(dib, 0);
            if (headerSize < 12 || headerSize > dib.Length) return null;
            // A 12-byte core header stores no bit depth at offset 14, so 24 bits is assumed.
            int bits = headerSize < 16 ? 24 : BitConverter.ToInt16(dib, 14);
            int used = headerSize >= 36 ? BitConverter.ToInt32(dib, 32) : 0;
            int comp = headerSize >= 20 ? BitConverter.ToInt32(dib, 16) : 0;
            // With no explicit colour count, a palette of 2^bits entries follows for 8 bits or
            // fewer; for example 8 bits gives 256 colours, 1024 bytes.
            int colours = used > 0 ? used : (bits <= 8 ? 1 << bits : 0);
            // BI_BITFIELDS (3) with a 40-byte header puts three 4-byte masks after the header.
            int masks = (comp == 3 && headerSize == 40) ? 12 : 0;
            // For example, a 40-byte header at 8 bits with 256 colours gives 14 + 40 + 1024 =
            // 1078.
            int offBits = 14 + headerSize + masks + colours * 4;
            if (offBits > 14 + dib.Length) return null;
            var f = new byte[14 + dib.Length];
            // The file header starts with "BM", the total file length at offset 2 and the pixel
            // offset at 10.
            f[0] = 0x42; f[1] = 0x4D;
            BitConverter.GetBytes(f.Length).CopyTo(f, 2);
            BitConverter.GetBytes(offBits).CopyTo(f, 10);
            Buffer.BlockCopy(dib, 0, f, 14, dib.Length);
            return f;
        }
    }
}
