using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Unpacking the project's pattern catalogue into this PC's pattern folder without reading
    /// every file back each time: one listing of the folder, and a side index recording, for
    /// each pattern written, its size, its write time and the hash of the body it was written
    /// from. A pattern whose file still has that size and time, from a body with that hash,
    /// needs no write.
    /// </summary>
    public static class PatUnpack
    {
        /// <summary>The side index's file name, in the pattern folder.</summary>
        public const string IndexName = "patterns.index";

        /// <summary>A pattern file as the disk has it.</summary>
        public sealed class OnDisk
        {
            public long Length;
            public long WriteTicks;
        }

        /// <summary>What the index recorded when the pattern was last written.</summary>
        public sealed class Seen
        {
            public long Length;
            public long WriteTicks;
            public string Hash = "";
        }

        /// <summary>The hash of a pattern's body: SHA-1 of its ASCII, in hex.</summary>
        public static string Hash(string body)
        {
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes(body ?? ""));
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Every .pat in the folder, by name without its extension (case aside).</summary>
        public static Dictionary<string, OnDisk> ListFolder(string dir)
        {
            var list = new Dictionary<string, OnDisk>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
            foreach (var f in new DirectoryInfo(dir).GetFiles("*.pat"))
                list[Path.GetFileNameWithoutExtension(f.Name)] = new OnDisk { Length = f.Length, WriteTicks = f.LastWriteTimeUtc.Ticks };
            return list;
        }

        /// <summary>One pattern's file as the disk has it; null when there is none.</summary>
        public static OnDisk Stat(string dir, string name)
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return null;
            var f = new FileInfo(Path.Combine(dir, name + ".pat"));
            if (!f.Exists) return null;
            return new OnDisk { Length = f.Length, WriteTicks = f.LastWriteTimeUtc.Ticks };
        }

        /// <summary>Whether the catalogue's body must be written: no file, nothing recorded for
        /// it, a body that changed, or a file that changed since it was written.</summary>
        public static bool NeedsWrite(string body, string hash, OnDisk meta, Seen note)
        {
            if (meta == null || note == null) return true;
            if (!string.Equals(note.Hash, hash ?? "", StringComparison.Ordinal)) return true;
            if (meta.Length != note.Length || meta.WriteTicks != note.WriteTicks) return true;
            return meta.Length != (body ?? "").Length;
        }

        /// <summary>The side index; empty when there is none or it does not read.</summary>
        public static Dictionary<string, Seen> ReadIndex(string dir)
        {
            var seen = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(dir)) return seen;
            string path = Path.Combine(dir, IndexName);
            try
            {
                if (!File.Exists(path)) return seen;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // One pattern a line: name, length, write ticks, hash — tab-separated.
                    string[] p = line.Split('\t');
                    long len, ticks;
                    if (p.Length < 4 || p[0].Length == 0) continue;
                    if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out len)) continue;
                    if (!long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                    seen[p[0]] = new Seen { Length = len, WriteTicks = ticks, Hash = p[3] };
                }
            }
            catch (Exception ex) { Fault.Note("PatUnpack.ReadIndex — every pattern is read back this time", ex); seen.Clear(); }
            return seen;
        }

        /// <summary>Writes the side index whole, through a temporary file.</summary>
        public static void WriteIndex(string dir, IDictionary<string, Seen> seen)
        {
            if (string.IsNullOrEmpty(dir) || seen == null) return;
            string path = Path.Combine(dir, IndexName), tmp = path + ".tmp";
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in seen)
                {
                    if (kv.Value == null || string.IsNullOrEmpty(kv.Key)) continue;
                    sb.Append(kv.Key).Append('\t').Append(kv.Value.Length.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(kv.Value.WriteTicks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(kv.Value.Hash ?? "").Append('\n');
                }
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                Fault.Note("PatUnpack.WriteIndex — the next unpack reads every pattern back", ex);
            }
        }
    }
}
