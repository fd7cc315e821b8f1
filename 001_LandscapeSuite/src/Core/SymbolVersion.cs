using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace LandscapeSuite.Core
{
    // The identity of a symbol FILE: a hash of its bytes, 16 hex characters wide.
    public static class SymbolVersion
    {
        private sealed class Kept { public long Len; public DateTime Mtime; public string Hash; public int Stamp; }

        // the hash of each file read so far, kept against the length and write time it had
        private static readonly Dictionary<string, Kept> _kept =
            new Dictionary<string, Kept>(StringComparer.OrdinalIgnoreCase);

        // The hash of exactly the bytes at PATH.
        private static string HashFile(string path)
        {
            // ReadWrite and Delete sharing let the hash read while another process holds the file
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))     // the drawing may be open over it
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs), 0, 8).Replace("-", "");
        }

        public static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes ?? new byte[0]), 0, 8).Replace("-", "");
        }

        // The version of the file at PATH, or null when it is missing or cannot be read.
        //
        // unchanged-file reuse: a kept hash is returned as it is for the same library stamp;
        // otherwise length + write time decide whether the file must be hashed again.
        public static string Of(string path, bool fresh)
        {
            int stamp;
            // Any failure to read the library stamp becomes 0, so versions still resolve.
            try { stamp = LandscapeSuite.Data.Db.LibraryStamp; }
            catch { stamp = 0; }
            return Of(path, fresh, stamp);
        }

        public static string Of(string path, bool fresh, int stamp)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                Kept k; lock (_kept) _kept.TryGetValue(path, out k);
                // A stamp match skips even the file check, so a file changed since then keeps its
                // old hash until the stamp moves or fresh is asked for.
                if (!fresh && k != null && k.Stamp == stamp) return k.Hash;

                var info = new FileInfo(path);
                // A vanished file drops its entry, so a later file at the same path cannot reuse
                // the old hash.
                if (!info.Exists) { lock (_kept) _kept.Remove(path); return null; }
                long len = info.Length; DateTime wt = info.LastWriteTimeUtc;
                // Length and UTC write time both have to match; a same-size rewrite with a
                // preserved write time would keep the old hash.
                if (k != null && k.Len == len && k.Mtime == wt)
                {
                    // Only the stamp moves forward, so the next call with this stamp returns at
                    // once.
                    lock (_kept) k.Stamp = stamp;
                    return k.Hash;
                }

                string hash = HashFile(path);
                // Length and time are read before hashing; a write in between changes the write
                // time, so the next check hashes again.
                lock (_kept) _kept[path] = new Kept { Len = len, Mtime = wt, Hash = hash, Stamp = stamp };
                return hash;
            }
            catch (Exception ex)    // the bytes would not read: not a version
            { Fault.Note("SymbolVersion — " + path + " could not be read", ex); return null; }
        }

        // drops every kept hash
        public static void Forget() { lock (_kept) _kept.Clear(); }

    }
}
