using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>The Sheets window's right hand side as pure functions.</summary>
    public static class SheetsPicked
    {
        // How the window is sized.
        public const int ListW = 250;    // the left pane
        public const int RowH = 36;      // one list row
        public const int PicW = 400, PicH = 226; // the picked piece's picture
        public const int MapH = 214;     // the map

        // The words several views repeat, said once so they cannot drift apart.

        public const string NoNumberYet = "No number yet";
        public const string BeforeTheIssue = "Before the Issue";
        public const string AllClear = "all clear";
        public const string TypeThem = "Type Them…";
        public const string TypingDone = "Done Typing";
        public const string NoPictureYet = "No picture yet · the suite takes one when its sheet file is saved";

        /// <summary>"10 · chip": the number, or the no-number word, then the tile's chip.</summary>
        public static string RowLine(SheetsHome.Tile t)
        {
            if (t == null) return "";
            // Number must not be null; an empty number shows the shared no-number word.
            return (t.Number.Length > 0 ? t.Number : NoNumberYet) + " · " + t.Chip;
        }

        public static string ListHead(int shown, int all)
        {
            // When every sheet is shown the count stands alone, "The Set · 12"; otherwise "The Set
            // · 5 of 12".
            return "The Set · " + (shown == all ? all.ToString(CultureInfo.InvariantCulture) : shown.ToString() + " of " + all.ToString());
        }

        /// <summary>The count of things to action, or the all-clear word for none.</summary>
        public static string TodoCount(int n) { return n > 0 ? (n == 1 ? "1 thing" : n.ToString() + " things") : AllClear; }

        /// <summary>
        /// The to-do row for sheets without a number, or none when every sheet has one.
        /// </summary>
        public static SheetsPicked.Todo NoNumberRow(int empty, int typed, int all)
        {
            // None to type means no row, so callers must allow for null.
            if (empty <= 0) return null;
            return new SheetsPicked.Todo { Key = "type", Title = empty.ToString() + (empty == 1 ? " Sheet Has No Number" : " Sheets Have No Number"),
                Line = "I Type Each One · " + (typed <= 0 ? "none typed yet" : typed.ToString() + " of " + all.ToString() + " typed"), Act = TypeThem };
        }

        /// <summary>
        /// The stopping to-do row for sheets whose files were not found where they were looked for.
        /// </summary>
        public static SheetsPicked.Todo MovedRow(int sheets, string folder, bool known)
        {
            // This row always stops. ``known`` picks whether the act points to a new place or asks
            // to find them.
            return new SheetsPicked.Todo { Key = "moved", Title = sheets.ToString() + (sheets == 1 ? " Sheet's File Not Found" : " Sheets' Files Not Found"),
                Line = "they looked in " + (string.IsNullOrEmpty(folder) ? "a folder that is gone" : folder),
                Act = known ? "Point Them to the New Place" : "Find Them…", Stops = true };
        }

        /// <summary>
        /// The first act that says something, or empty.
        /// </summary>
        public static string OneAct(IList<string> acts)
        {
            return acts == null ? "" : (acts.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? "");
        }

        /// <summary>Whether the picture of the picked piece is shown.</summary>
        public static bool ShowsPicture(bool pictureKept)
        {
            return pictureKept;
        }

        /// <summary>
        /// The number after a sheet's last typed one – the last run of digits counted on by one:
        /// "A‑10" → "A‑11", "Sheet 9" → "Sheet 10". Empty when the text has no digit to count on.
        /// </summary>
        public static string NextAfter(string last)
        {
            last = (last ?? "").Trim();
            if (last.Length == 0) return "";
            // Walk back past any trailing letters to the last digit, so "A-10b" counts on to
            // "A-11b".
            int e = last.Length - 1;
            while (e >= 0 && !char.IsDigit(last[e])) e--;
            if (e < 0) return "";
            int b = e;
            while (b > 0 && char.IsDigit(last[b - 1])) b--;
            var digits = last.Substring(b, e - b + 1).ToCharArray();
            int i = digits.Length - 1;
            while (i >= 0)
            {
                // Carry from the right like hand addition, keeping leading zeros: "09" → "10".
                if (digits[i] == '9') { digits[i] = '0'; i--; }
                else { digits[i] = (char)(digits[i] + 1); break; }
            }
            string next = new string(digits);
            // A carry out of the top digit adds a new leading 1: "99" → "100".
            if (i < 0) next = "1" + next;
            return last.Substring(0, b) + next + last.Substring(e + 1);
        }

        /// <summary>The nearest typed name above ``row`` among the ones already typed, trimmed; empty for none.</summary>
        public static string LastTypedBefore(IList<string> typedInOrder, int row)
        {
            if (typedInOrder == null) return "";
            // Only names at indexes below ``row`` are looked at, so a row past the list's end
            // looks back from the last name.
            for (int i = Math.Min(row, typedInOrder.Count) - 1; i >= 0; i--)
                if (!string.IsNullOrWhiteSpace(typedInOrder[i])) return typedInOrder[i].Trim();
            return "";
        }

        /// <summary>
        /// The keys whose typed name, trimmed and ignoring case, is typed for another key as well.
        /// </summary>
        public static HashSet<string> Doubled(IDictionary<string, string> typed)
        {
            // Keys are matched exactly; only the typed names are compared trimmed and without
            // regard to case.
            var doubled = new HashSet<string>(StringComparer.Ordinal);
            if (typed == null) return doubled;
            // Blank names are left out, so two rows still without a number are never flagged as a
            // clash.
            foreach (var dup in typed.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                                     .GroupBy(kv => kv.Value.Trim(), StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Count() > 1))
                foreach (var kv in dup) doubled.Add(kv.Key);
            return doubled;
        }

        /// <summary>A picked file's right end ("holds 3 sheets ›"), empty when it holds no sheet.</summary>
        public static string HoldsWords(int n)
        {
            // Zero or fewer sheets gives no words, so the file's row shows no right end.
            return n > 0 ? "holds " + SheetsHome.Sheets(n) + " ›" : "";
        }

        /// <summary>One file's chip: "In Plans.dwg · 2 ✕".</summary>
        public static string FileChip(string fileName, int n) { return "In " + fileName + " · " + n.ToString() + " ✕"; }

        /// <summary>Sheets that live in one given file, in the model's own order (empty for no file), so a file's sheets stay together.</summary>
        public static List<SheetsHome.Tile> InFile(IEnumerable<SheetsHome.Tile> tiles, string file)
        {
            var held = new List<SheetsHome.Tile>();
            if (string.IsNullOrEmpty(file)) return held;
            foreach (var t in tiles ?? Enumerable.Empty<SheetsHome.Tile>())
                if (t != null && t.S != null && SamePath(t.S.Path, file)) held.Add(t);
            return held;
        }

        /// <summary>The detail line for a sheet's layout: "Layout1 · in its own sheet file", or "Layout1 · in Plans.dwg · 4 sheets there".</summary>
        public static string LayoutLine(string layout, string fileName, int sheetsInFile)
        {
            // One sheet or fewer counts as its own file, so the file name is left out.
            return layout + " · " + (sheetsInFile <= 1 ? "in its own sheet file"
                : "in " + fileName + " · " + SheetsHome.Sheets(sheetsInFile) + " there");
        }

        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Should the path compare throw, a plain compare ignoring case is used instead, so one
            // odd path cannot break the list.
            try { return DrawingPath.Same(a, b); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Whether a state is worth a word: changed since its issue, or one that needs a look.
        /// </summary>
        public static bool Telling(string state)
        {
            // "chg" is added on top of NeedsALook, so a changed sheet shows in the key even when
            // it needs no look.
            return state == "chg" || SheetsHome.NeedsALook(state);
        }

        /// <summary>One state's own word; empty for a state that has none.</summary>
        public static string KeyWords(string state)
        {
            switch (state)
            {
                case "chg": return "Changed Since Its Issue";
                case "miss": return "File Not Found";
                case "ghost": return "Not in a Listed Drawing";
                case "gone": return "Its Piece Is Not Cut";
                case "lost": return "Lost Its Piece";
                default: return "";
            }
        }

        /// <summary>
        /// The map's key entries for the pieces' states: one per telling state, most needed first,
        /// then one plain entry for the rest, and "No Sheet" when a piece has none.
        /// </summary>
        public static List<KeyEntry> MapKey(IEnumerable<string> pieceStates)
        {
            var seen = (pieceStates ?? Enumerable.Empty<string>()).ToList();
            var entries = new List<KeyEntry>();
            // Each telling state gets one entry, those with the highest need rank first.
            foreach (var s in seen.Where(Telling).Distinct().OrderByDescending(SheetsHome.NeedRank))
                entries.Add(new KeyEntry { State = s, Words = KeyWords(s) });
            // Nulls are left out here; they stand for pieces with no sheet and get their own entry
            // below.
            var rest = seen.Where(s => s != null && !Telling(s)).ToList();
            if (rest.Count > 0)
            {
                bool bare = entries.Count == 0;
                // The summing wording appears only when no telling state came before it and the
                // rest are all the same state; otherwise one plain entry stands for them.
                if (bare && rest.All(s => s == "new"))
                    entries.Add(new KeyEntry { State = "new", Plain = true, Words = "Never Issued · all " + rest.Count.ToString() });
                else if (bare && rest.All(s => s == "iss"))
                    entries.Add(new KeyEntry { State = "iss", Plain = true, Words = "As Issued · all " + rest.Count.ToString() });
                else
                    entries.Add(new KeyEntry { State = "new", Plain = true, Words = "Nothing to Look At" });
            }
            // "No Sheet" always comes last, whatever else the key holds.
            if (seen.Any(s => s == null)) entries.Add(new KeyEntry { State = null, Words = "No Sheet" });
            return entries;
        }

        /// <summary>The picture's hover line for one region: the plan's name then every sheet it is drawn on, most urgent first, each named by its own number and title.</summary>
        public static string PieceTip(string label, IList<SheetsHome.Tile> onPiece)
        {
            var seen = (onPiece ?? new List<SheetsHome.Tile>()).Where(t => t != null).ToList();
            if (seen.Count == 0) return label + " has no sheet · Make Their Files… puts one there";
            // Within the same need rank, sheets sort by number in ordinal order, so "10" comes
            // before "9".
            var lines = seen.OrderByDescending(x => SheetsHome.NeedRank(x.State)).ThenBy(x => x.Number ?? "", StringComparer.Ordinal)
                .Select(t => (t.Number.Length > 0 ? t.Number : NoNumberYet) + " · " + t.Title + " · " + t.Chip).ToList();
            // Each sheet gets its own line, and the label is repeated at the start of every line.
            return label + " · " + string.Join("\n" + label + " · ", lines.ToArray());
        }

        public sealed class Todo { public bool Stops; public string Key = "", Title = "", Line = "", Act = ""; }

        public sealed class KeyEntry { public string State; public bool Plain; public string Words = ""; }
    }
}
