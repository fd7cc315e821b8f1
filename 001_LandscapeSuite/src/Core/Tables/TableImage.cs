/*
 * Holds a table as plain text rows and converts it to a single string and back. Serialize writes a
 * version line, a title line, a line of key:heading pairs and one line per row. The lines are
 * joined with separator characters, and those characters are escaped inside values; Parse reverses
 * the process. ToChunks cuts the string into fixed-size pieces and FromChunks joins and parses
 * them, so the pieces must come back in their original order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>
    /// One row: a kind character, a key and its cell texts, where any cell may be null.
    /// </summary>
    public sealed class ImageRow
    {
        public char Kind = 'd';
        public string Key = "";
        public List<string> Cells = new List<string>();
    }

    public sealed class TableImage
    {
        public int Version = 1;
        public string Title = "";
        public List<string> ColKeys = new List<string>();
        public List<string> ColHeads = new List<string>();
        public List<ImageRow> Rows = new List<ImageRow>();

        public const int CurrentVersion = 1;
        public const int FirstBodyRow = 2;

        /// <summary>
        /// Field separates the values on a line, Line separates lines, and Nil marks a null value;
        /// Esc keeps all three out of real text.
        /// </summary>
        const char Field = '\u00A6';
        const char Line = '\u00B6';
        const string Nil = "\u00A4";

        /// <summary>
        /// Escapes '%' and the separator, Nil and line-break characters as percent codes. Real text
        /// therefore never contains a separator, and only null is written as Nil; "a%b" becomes
        /// "a%25b".
        /// </summary>
        static string Esc(string s)
        {
            if (s == null) return Nil;
            var sb = new StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '%') sb.Append("%25");
                else if (c == Field) sb.Append("%A6");
                else if (c == Line) sb.Append("%B6");
                else if (c == '\u00A4') sb.Append("%A4");
                else if (c == '\n') sb.Append("%0A");
                else if (c == '\r') sb.Append("%0D");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the exact Nil marker gives null. "%25" is undone last, so an escaped literal such
        /// as "%0A", stored as "%250A", comes back as "%0A" and not as a line break.
        /// </summary>
        static string Unesc(string s)
        {
            if (s == Nil) return null;
            if (s.IndexOf('%') < 0) return s;
            return s.Replace("%0D", "\r").Replace("%0A", "\n")
                    .Replace("%A4", "\u00A4").Replace("%B6", "\u00B6")
                    .Replace("%A6", "\u00A6").Replace("%25", "%");
        }

        /// <summary>
        /// A row line is "R", its kind, its key and each cell, joined by Field. Missing headings
        /// are written as empty, and a null row key is written as "".
        /// </summary>
        public string Serialize()
        {
            var lines = new List<string>();
            lines.Add("V" + Field + Version);
            lines.Add("T" + Field + Esc(Title));
            var hdr = new List<string> { "C" };
            for (int i = 0; i < ColKeys.Count; i++)
                hdr.Add(Esc(ColKeys[i]) + ":" + Esc(i < ColHeads.Count ? ColHeads[i] : ""));
            lines.Add(string.Join(Field.ToString(), hdr));
            foreach (var r in Rows)
            {
                var f = new List<string> { "R", r.Kind.ToString(), Esc(r.Key ?? "") };
                foreach (var c in r.Cells) f.Add(Esc(c));
                lines.Add(string.Join(Field.ToString(), f));
            }
            return string.Join(Line.ToString(), lines);
        }

        /// <summary>
        /// Empty lines and unknown tags are skipped. A null title or key reads back as "", while
        /// null cells stay null. Empty input or any exception gives null.
        /// </summary>
        public static TableImage Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var m = new TableImage();
            try
            {
                foreach (var ln in text.Split(Line))
                {
                    if (ln.Length == 0) continue;
                    string[] f = ln.Split(Field);
                    switch (f[0])
                    {
                        case "V":
                            int v;
                            if (f.Length > 1 && int.TryParse(f[1], out v)) m.Version = v;
                            break;
                        case "T":
                            m.Title = f.Length > 1 ? (Unesc(f[1]) ?? "") : "";
                            break;
                        case "C":
                            for (int i = 1; i < f.Length; i++)
                            {
                                string s = f[i];
                                // The first colon splits the key from its heading; with no colon
                                // the heading is empty.
                                int c = s.IndexOf(':');
                                m.ColKeys.Add(Unesc(c < 0 ? s : s.Substring(0, c)) ?? "");
                                m.ColHeads.Add(c < 0 ? "" : (Unesc(s.Substring(c + 1)) ?? ""));
                            }
                            break;
                        case "R":
                            // A missing kind falls back to 'd', and a missing key to "".
                            var r = new ImageRow
                            {
                                Kind = f.Length > 1 && f[1].Length > 0 ? f[1][0] : 'd',
                                Key = f.Length > 2 ? (Unesc(f[2]) ?? "") : ""
                            };
                            for (int i = 3; i < f.Length; i++) r.Cells.Add(Unesc(f[i]));
                            m.Rows.Add(r);
                            break;
                    }
                }
            }
            catch { return null; }
            return m;
        }

        /// <summary>
        /// Cuts the string into pieces of at most size characters: 600 characters at 250 give 250,
        /// 250 and 100. An empty string still gives one "" chunk.
        /// </summary>
        public List<string> ToChunks(int size = 250)
        {
            string s = Serialize();
            var chunks = new List<string>();
            for (int i = 0; i < s.Length; i += size)
                chunks.Add(s.Substring(i, Math.Min(size, s.Length - i)));
            if (chunks.Count == 0) chunks.Add("");
            return chunks;
        }

        /// <summary>
        /// Null chunks count as empty, and input that is entirely empty parses to null.
        /// </summary>
        public static TableImage FromChunks(IEnumerable<string> chunks)
        {
            if (chunks == null) return null;
            var sb = new StringBuilder();
            foreach (var c in chunks) sb.Append(c ?? "");
            return Parse(sb.ToString());
        }

        /// <summary>
        /// Finds the "qty" column by its key and returns null when there is no such column or the
        /// row is too short.
        /// </summary>
        public string QtyOf(ImageRow r)
        {
            int i = ColKeys.IndexOf("qty");
            return (i < 0 || r == null || i >= r.Cells.Count) ? null : r.Cells[i];
        }
    }
}
