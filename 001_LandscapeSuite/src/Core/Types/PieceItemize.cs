using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Types
{
    /// <summary>
    /// Itemize Every Piece — one row per piece of site furniture, read with the
    /// set-out number (its Mark) it carries, the drawing it sits in, where it
    /// stands and the way it faces.
    /// <para>
    /// This is OUTPUT, and nothing else is. It writes no code and rewrites
    /// no tag — it only lists the pieces it is given and reports how many
    /// of them have not been set out at all.
    /// </para>
    /// </summary>
    public static class PieceItemize
    {
        /// <summary>The project setting for the switch.</summary>
        public const string SettingKey = "pj_piece_itemize";

        /// <summary>The table column's key.</summary>
        public const string ColumnKey = "pieces_every";

        /// <summary>The column's header.</summary>
        public const string ColumnHeader = "Mark";

        public const string SwitchWords = "Itemize Every Piece";
        public const string SwitchHint = "Lists each piece of site furniture on its row with its Mark — its set-out number, which never changes by itself — its drawing, where it stands (E, N) and the way it faces, in the window, the table and Excel. Pieces not set out yet say so, with Number Them (LSSOP). No code moves and no tag changes.";
        public const string NumberThem = "Number Them (LSSOP)";

        /// <summary>One drawing's piece, as this treatment needs it: its drawing, its number, where it stands and the way it faces.</summary>
        public sealed class Piece
        {
            public int SetOut;
            public double X;
            public double Y;
            public double FacingDeg;
            public string Drawing = "";
        }

        // The string the pieces are packed into: pieces are separated by Sep, and each
        // piece is its drawing followed by four numeric fields, separated by F.
        // The drawing is recorded with each piece because the pieces may come from
        // a whole list of drawings, where the number alone cannot say which drawing holds it.
        private const char Sep = '\u0003';
        private const char F = '|';
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(Piece p)
        {
            if (p == null) return "";
            // Separators inside the drawing name become spaces, so a name like "A|B" reads back as
            // "A B"; without this the name would split into extra fields and shift the numbers.
            return (p.Drawing ?? "").Replace(F, ' ').Replace(Sep, ' ')
                + F + p.SetOut.ToString(Inv)
                + F + p.X.ToString("R", Inv)
                + F + p.Y.ToString("R", Inv)
                + F + p.FacingDeg.ToString("R", Inv);
        }

        public static List<Piece> Read(string text)
        {
            var r = new List<Piece>();
            if (string.IsNullOrEmpty(text)) return r;
            foreach (var item in text.Split(Sep))
            {
                var f = item.Split(F);
                // An entry with fewer than five fields is skipped rather than guessed at; extra
                // fields beyond five are ignored.
                if (f.Length < 5) continue;
                var p = new Piece { Drawing = f[0] };
                // A field that will not parse leaves its value at 0, so a bad set-out number reads
                // back as not set out.
                int.TryParse(f[1], NumberStyles.Integer, Inv, out p.SetOut);
                double.TryParse(f[2], NumberStyles.Float, Inv, out p.X);
                double.TryParse(f[3], NumberStyles.Float, Inv, out p.Y);
                double.TryParse(f[4], NumberStyles.Float, Inv, out p.FacingDeg);
                r.Add(p);
            }
            return r;
        }

        public static string Add(string a, string b)
        {
            // Adding onto an empty list returns the other side alone, so no leading separator
            // appears; a null b comes back as "".
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            return a + Sep + b;
        }

        public static string Join(IEnumerable<Piece> pieces)
        {
            // A null list joins to "", and each null piece writes as "", which Read then skips.
            return string.Join(Sep.ToString(), (pieces ?? Enumerable.Empty<Piece>()).Select(Write).ToArray());
        }

        private static string N2(double v) { return v.ToString("#,##0.00", Inv); }

        /// <summary>
        /// One line per set-out piece, with its Mark, drawing, position and facing,
        /// followed by one line per drawing that holds pieces not set out yet.
        /// </summary>
        public static List<string> Lines(string text)
        {
            var five = Read(text);
            var lines = new List<string>();
            // Set-out pieces are ordered by drawing, ignoring case, then by number, so "plan" and
            // "Plan" sort together.
            foreach (var g in five.Where(x => x.SetOut > 0)
                                  .OrderBy(x => x.Drawing, StringComparer.OrdinalIgnoreCase)
                                  .ThenBy(x => x.SetOut))
                lines.Add("Point " + g.SetOut.ToString(Inv)
                    + " · " + (string.IsNullOrEmpty(g.Drawing) ? "This Drawing" : g.Drawing)
                    + " · E " + N2(g.X) + " · N " + N2(g.Y)
                    + " · faces " + PieceProps.Norm(g.FacingDeg).ToString("0.##", Inv) + "°");
            // Un-numbered pieces carry no set-out number so cannot be listed with one, so
            // each drawing that holds them says how many it holds. Grouped by drawing,
            // case-insensitively.
            foreach (var g in five.Where(x => x.SetOut <= 0)
                                  .GroupBy(x => x.Drawing ?? "", StringComparer.OrdinalIgnoreCase)
                                  .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                lines.Add("— · " + (g.Key.Length == 0 ? "This Drawing" : g.Key)
                    + " · not set out yet (" + g.Count().ToString(Inv) + ") · " + NumberThem);
            return lines;
        }

        public static string Cell(string text)
        {
            return string.Join("\n", Lines(text).ToArray());
        }

        /// <summary>
        /// One entry per line of the cell, as TAB-joined parts: the words, the count
        /// and the Mark.
        /// </summary>
        public static List<string> SubLines(string text)
        {
            // This keeps the same order and grouping as Lines, so each entry lines up with the
            // same line of the cell.
            var five = Read(text);
            var lines = new List<string>();
            foreach (var g in five.Where(x => x.SetOut > 0)
                                  .OrderBy(x => x.Drawing, StringComparer.OrdinalIgnoreCase)
                                  .ThenBy(x => x.SetOut))
                lines.Add(Flat((string.IsNullOrEmpty(g.Drawing) ? "This Drawing" : g.Drawing)
                    + " · E " + N2(g.X) + " · N " + N2(g.Y)
                    + " · faces " + PieceProps.Norm(g.FacingDeg).ToString("0.##", Inv) + "°")
                    + "\t1\t" + MarkOf(g.SetOut));
            foreach (var g in five.Where(x => x.SetOut <= 0)
                                  .GroupBy(x => x.Drawing ?? "", StringComparer.OrdinalIgnoreCase)
                                  .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                lines.Add(Flat((g.Key.Length == 0 ? "This Drawing" : g.Key) + " · not set out yet · " + NumberThem)
                    + "\t" + g.Count().ToString(Inv) + "\t—");
            return lines;
        }

        /// <summary>The Mark word — "Point 154" — and an em-dash while the piece stands unnumbered.</summary>
        public static string MarkOf(int setOut)
        {
            // Zero and negative numbers both count as unnumbered, matching NotSetOut and the
            // grouping above.
            return setOut <= 0 ? "—" : "Point " + setOut.ToString(Inv);
        }

        // Tabs and line breaks must not survive into the part that splits a line back into columns.
        private static string Flat(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' '); }

        /// <summary>
        /// How many of the given pieces have no set-out number at all.
        /// </summary>
        public static int NotSetOut(string text)
        {
            return Read(text).Count(p => p.SetOut <= 0);
        }

        /// <summary>
        /// Add or remove the column in a selection, returning the new selection.
        /// </summary>
        public static List<string> Columns(List<string> selected, bool on, bool available)
        {
            // Any existing copy of the column is removed first, so it never appears twice and
            // turning it off removes every copy.
            var r = (selected ?? new List<string>()).Where(k => !string.Equals(k, ColumnKey, StringComparison.Ordinal)).ToList();
            // The column is only added when it is both switched on and available.
            if (!on || !available) return r;

            // After the seats column, else after the count, else at the end.
            int i = r.IndexOf("seats_all");
            if (i < 0) i = r.IndexOf("seats");
            if (i < 0) i = r.IndexOf("qty");
            // IndexOf returns -1 when the key is missing, so -1 means append at the end; otherwise
            // the column goes just after the match, e.g. with "qty" at index 2 it goes in at index
            // 3.
            r.Insert(i < 0 ? r.Count : i + 1, ColumnKey);
            return r;
        }
    }
}
