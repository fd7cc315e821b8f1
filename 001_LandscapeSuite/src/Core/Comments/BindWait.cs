using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>
    /// What one person asked to bind into one drawing while the drawing was held by someone
    /// else, kept until the drawing is free.
    /// </summary>
    public static class BindWait
    {
        static readonly object Gate = new object();

        /// <summary>The drawing's name, as it shows in the line it comes back in and everywhere else.</summary>
        public static string FreeWords(string drawing)
        {
            // Only the file name shows, without its folder or extension.
            return (string.IsNullOrEmpty(drawing) ? "The drawing" : Path.GetFileNameWithoutExtension(drawing)) + " is free now";
        }

        /// <summary>The line a waiting comment's row shows, whichever way it is now.</summary>
        public static string RowWordsOf(Entry e)
        {
            if (e == null) return null;
            return e.Free ? FreeWords(e.Drawing) : RowWords(e.Holder, e.Drawing);
        }

        /// <summary>
        /// Note, per drawing, whether it is free and closed. A change is written back, and
        /// nothing else is, so a whole file can be asked without touching it for each one that
        /// has not changed.
        /// </summary>
        public static void MarkFree(string pid, Func<string, bool> freeAndClosed)
        {
            if (freeAndClosed == null) return;
            var list = ReadAll();
            bool changed = false;
            foreach (var e in list)
            {
                // A null pid matches rows saved with an empty pid.
                if (e.Pid != (pid ?? "")) continue;
                // The callback is asked about every row for this pid, and the file is written only
                // if some answer changed.
                bool say = freeAndClosed(e.Drawing);
                if (say != e.Free) { e.Free = say; changed = true; }
            }
            if (changed) WriteAll(list);
        }

        /// <summary>The <c>Waiting Binds.txt</c> file — one row per drawing wanted for binding while it is held.</summary>
        public static string FilePath;

        static string FileOf()
        {
            if (!string.IsNullOrEmpty(FilePath)) return FilePath;
            // If ThisPc.Root throws, the result is null, and reads and writes then do nothing.
            try { return Path.Combine(ThisPc.Root, "Waiting Binds.txt"); } catch { return null; }
        }

        /// <summary>The row words for the given holder and drawing.</summary>
        public static string RowWords(string holder, string drawing)
        {
            string dwg = string.IsNullOrEmpty(drawing) ? "the drawing" : Path.GetFileNameWithoutExtension(drawing);
            return "Waiting to bind: "
                + (string.IsNullOrEmpty(holder) ? "Someone" : holder) + " has " + dwg + " open."
                + " It binds the next time " + dwg + " is free";
        }

        /// <summary>Read the file whole. A missing or unreadable file is nothing saved, never an error.</summary>
        public static List<Entry> ReadAll()
        {
            var list = new List<Entry>();
            string path = FileOf();
            lock (Gate)
            {
                string[] rows;
                // The path is read outside the lock; only the file access is serialised within
                // this process.
                try { if (path == null || !File.Exists(path)) return list; rows = File.ReadAllLines(path, Encoding.UTF8); }
                catch (Exception ex) { Fault.Note("BindWait.ReadAll — the waiting binds were not read", ex); return list; }
                foreach (var r in rows)
                {
                    var f = r.Split('\t');
                    // Rows with fewer than six tab fields are skipped; a missing seventh field
                    // reads as held.
                    if (f.Length < 6) continue;
                    var e = new Entry { Pid = f[0], Drawing = f[1], Letter = f[2], Holder = f[3] };
                    DateTime w;
                    if (DateTime.TryParse(f[4], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out w)) e.WhenUtc = w;
                    foreach (var n in f[5].Split(','))
                    {
                        int v;
                        // NumberStyles.None allows no sign, so negative or padded numbers are
                        // skipped, and duplicates are dropped.
                        if (int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out v) && !e.Numbers.Contains(v)) e.Numbers.Add(v);
                    }
                    e.Free = f.Length > 6 && f[6] == "free";
                    // Rows with no drawing or no numbers are dropped, so they vanish on the next
                    // write.
                    if (e.Drawing.Length > 0 && e.Numbers.Count > 0) list.Add(e);
                }
            }
            return list;
        }

        static void WriteAll(List<Entry> list)
        {
            string path = FileOf(); if (path == null) return;
            lock (Gate)
                try
                {
                    string dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // An empty list deletes the file instead of leaving an empty one.
                    if (list.Count == 0) { if (File.Exists(path)) File.Delete(path); return; }
                    var sb = new StringBuilder();
                    foreach (var e in list)
                        sb.Append(Clean(e.Pid)).Append('\t').Append(Clean(e.Drawing)).Append('\t').Append(Clean(e.Letter)).Append('\t').Append(Clean(e.Holder)).Append('\t')
                          .Append(e.WhenUtc.ToString("o", CultureInfo.InvariantCulture)).Append('\t').Append(string.Join(",", e.Numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray())).Append('\t').Append(e.Free ? "free" : "held").Append("\r\n");
                    // Writing to a temp file and then replacing means a reader sees either the
                    // whole old file or the whole new one.
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                    if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                }
                catch (Exception ex) { Fault.Note("BindWait — the waiting binds were not written", ex); }
        }

        /// <summary>
        /// Tabs and line breaks would split a field or a row, so each one becomes a space.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>A comment by a person, asking for a drawing held by someone else. The same person asking for the same drawing a second time adds to the row already there.</summary>
        public static string Add(string pid, string drawing, string letter, string holder, IEnumerable<int> numbers)
        {
            var list = ReadAll();
            // Read-modify-write is not atomic across callers, because ReadAll and WriteAll each
            // take the lock separately.
            var e = list.FirstOrDefault(x => x.Pid == (pid ?? "") && Same(x.Drawing, drawing));
            if (e == null) { e = new Entry { Pid = pid ?? "", Drawing = drawing ?? "", WhenUtc = DateTime.UtcNow }; list.Add(e); }
            if (!string.IsNullOrEmpty(letter)) e.Letter = letter;
            if (!string.IsNullOrEmpty(holder)) e.Holder = holder;
            e.Free = false; // asked for while it is held, so not free until it is seen to be
            // Only positive numbers are kept; zero and negatives are ignored.
            foreach (var n in numbers ?? new int[0]) if (n > 0 && !e.Numbers.Contains(n)) e.Numbers.Add(n);
            WriteAll(list);
            return RowWords(e.Holder, e.Drawing);
        }

        /// <summary>
        /// The first row for this person that holds the comment number, or null.
        /// </summary>
        public static Entry For(string pid, int number)
        {
            return ReadAll().FirstOrDefault(x => x.Pid == (pid ?? "") && x.Numbers.Contains(number));
        }

        /// <summary>The row this person has waiting on the named drawing, if any.</summary>
        public static Entry OnDrawing(string pid, string drawing)
        {
            return ReadAll().FirstOrDefault(x => x.Pid == (pid ?? "") && Same(x.Drawing, drawing));
        }

        /// <summary>
        /// Rows are returned oldest first by the time they were first asked for; a null check
        /// counts every drawing as ready.
        /// </summary>
        public static List<Entry> Ready(string pid, Func<string, bool> heldElsewhere)
        {
            return ReadAll()
                .Where(x => x.Pid == (pid ?? "") && (heldElsewhere == null || !heldElsewhere(x.Drawing)))
                .OrderBy(x => x.WhenUtc).ToList();
        }

        public static void Remove(string pid, string drawing)
        {
            var list = ReadAll();
            if (list.RemoveAll(x => x.Pid == (pid ?? "") && Same(x.Drawing, drawing)) > 0) WriteAll(list);
        }

        public static void Done(string pid, string drawing, IEnumerable<int> numbers)
        {
            var list = ReadAll();
            var e = list.FirstOrDefault(x => x.Pid == (pid ?? "") && Same(x.Drawing, drawing));
            if (e == null) return;
            foreach (var n in numbers ?? new int[0]) e.Numbers.Remove(n);
            // The row is removed once no numbers are left, and the file is written even when
            // nothing matched.
            if (e.Numbers.Count == 0) list.Remove(e);
            WriteAll(list);
        }

        static bool Same(string a, string b)
        {
            // If DrawingPath.Same throws, the paths are compared as strings, ignoring case.
            try { return DrawingPath.Same(a, b); } catch { return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>One drawing a person is waiting to bind into, and the comment numbers waiting on it.</summary>
        public sealed class Entry
        {
            public DateTime WhenUtc;
            /// <summary>Whether the drawing is free and closed now.</summary>
            public bool Free;
            public string Pid = "";
            public string Drawing = "";
            public string Letter = "";
            public string Holder = "";
            public readonly List<int> Numbers = new List<int>();
        }
    }
}
