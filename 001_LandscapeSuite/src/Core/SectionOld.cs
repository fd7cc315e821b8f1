using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Sections drawn the old way: before 30 Oct a section was two marks and a cut line, tied by a shared id. The
    /// command gathers those sets and turns each into one section block. WORDS live here; pure so they test.
    /// </summary>
    public static class SectionOld
    {
        // ---- the command, its words, and the door that draws only THESE sections ------------------------------------

        public const string DrawnOnCmd = "LSSECTIONDRAWNON"; // the "Drawn On" answer: which sheets show this section
        public const string TurnCmd = "LSSECTIONTURN";
        public const string DrawnOnWords = "Drawn On…";
        public const string NotYetWords = "Not Yet · its view is not on a sheet";
        public const string Producer = "secold";
        public const string Key = "secold:old"; // the ribbon button's Key
        public const string DoorPrefix = "secold:";
        public const string Subject = "Sections Drawn the Old Way";
        public const string TurnAct = "Turn Them Into Your Block";
        public const string TurnDoor = "secold:turn";
        public const string Tip = "Drawn before 30 Oct, when a section was two marks and a cut line. Nothing else in the drawing changes.";

        public sealed class SheetRow
        {
            public bool NotYet;
            public string Words
            {
                get
                {
                    if (NotYet) return NotYetWords;
                    return (Number.Length > 0 ? Number : "No Number") + (Title.Length > 0 ? " · " + Title : "");
                }
            }
            public string Id = "", Number = "", Title = "";
        }

        // "Not Yet" first, then each sheet as Words reads it; sheets without an id are skipped.
        public static List<SheetRow> DrawnOnRows(IEnumerable<KeyValuePair<string, string[]>> sheets)
        {
            // The "Not Yet" row always comes first, even when no sheets are given.
            var rows = new List<SheetRow> { new SheetRow { NotYet = true } };
            foreach (var s in sheets ?? Enumerable.Empty<KeyValuePair<string, string[]>>())
            {
                if (string.IsNullOrEmpty(s.Key)) continue;
                // A missing field array gives a row with no number and no title, which Words shows
                // as "No Number".
                var f = s.Value ?? new string[0];
                rows.Add(new SheetRow { Id = s.Key, Number = f.Length > 0 ? f[0] ?? "" : "", Title = f.Length > 1 ? f[1] ?? "" : "" });
            }
            return rows;
        }

        /// <summary>The head of the "Drawn On" answer: "Section A · Drawn On", or "Section Drawn On" without a letter.</summary>
        public static string DrawnOnHead(string letter)
        {
            return "Section " + (string.IsNullOrEmpty(letter) ? "" : letter + " · ") + "Drawn On";
        }

        /// <summary>
        /// The sets: pieces grouped by their shared id, each needing at least two marks at different points. The first
        /// and last mark (by handle) give the ends, letter and sheet; the side it looks to comes off an arrow when there
        /// is one, else off the cut-line direction against UCS-X.
        /// </summary>
        public static List<Old> Gather(IEnumerable<Piece> pieces, double ucsRad)
        {
            var old = new List<Old>();
            foreach (var set in (pieces ?? Enumerable.Empty<Piece>()).Where(p => p != null && p.Id.Length > 0).GroupBy(p => p.Id))
            {
                // Marks are ordered by their handle read as a hex number, so the first and last
                // mark keep the order they were drawn in. A handle that does not parse sorts last.
                var marks = set.Where(p => p.Part == "mark").OrderBy(p => Hex(p.Handle)).ToList();
                // A set needs two marks to have two ends. A set of only a cut line, or only an
                // arrow, is skipped.
                if (marks.Count < 2) continue; // the line alone, or an arrow alone: nothing to turn
                var from = marks[0]; var to = marks[marks.Count - 1];
                // Two marks at the same point give no length and no direction, so the set is
                // skipped rather than turned into a zero-length section.
                if (Math.Abs(from.X - to.X) < 1e-9 && Math.Abs(from.Y - to.Y) < 1e-9) continue;
                var o = new Old
                {
                    Id = set.Key, Letter = from.Letter, SheetId = from.SheetId,
                    Hx = from.X, Hy = from.Y, Ex = to.X, Ey = to.Y,
                    Handles = set.OrderBy(p => Hex(p.Handle)).Select(p => p.Handle).ToList()
                };
                double lx, ly; SectionCallout.LookVector(from.X, from.Y, to.X, to.Y, 1, out lx, out ly);
                var arrow = set.FirstOrDefault(p => p.Part == "arrow" && !double.IsNaN(p.ArrowRad));
                if (arrow != null)
                    o.Side = Math.Cos(arrow.ArrowRad) * lx + Math.Sin(arrow.ArrowRad) * ly >= 0 ? 1 : -1;
                else
                {
                    // No arrow: project the look onto UCS-X; a flipped mark turns the answer round.
                    var ox = Math.Cos(ucsRad); var oy = Math.Sin(ucsRad);
                    var dot = lx * ox + ly * oy;
                    // When the look vector is at a right angle to UCS-X there is nothing to go by,
                    // so the side is +1.
                    if (Math.Abs(dot) < 1e-9) o.Side = 1;
                    else o.Side = (dot < 0) == from.Flipped ? 1 : -1;
                }
                old.Add(o);
            }
            // The result is sorted by letter, ignoring case, then by id, so the same drawing
            // always lists the same way.
            return old.OrderBy(o => o.Letter, StringComparer.OrdinalIgnoreCase).ThenBy(o => o.Id, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// long.MaxValue sends unreadable handles to the end rather than failing the sort.
        /// </summary>
        private static long Hex(string h) { return long.TryParse(h ?? "", NumberStyles.HexNumber, Inv, out var v) ? v : long.MaxValue; }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---- the door: one click from the list into CAD, on ONLY those marks ---------------------------------------

        public sealed class Piece
        {
            public double X, Y, X2, Y2, ArrowRad = double.NaN;
            public bool Flipped;
            public string Id = "", Part = "", Letter = "", SheetId = "", Handle = "";
        }
        /// <summary>One old section: its two ends, letter, sheet, the side it looks to, and every handle of its set.</summary>
        public sealed class Old
        {
            public double Hx, Hy, Ex, Ey;
            public string Id = "", Letter = "", SheetId = "";
            public int Side = 1; // the side it looks to (+1 / -1)
            public List<string> Handles = new List<string>();
        }

        /// <summary>
        /// The handles are joined into the door as given. ReadDoor keeps everything after the
        /// second colon as the argument.
        /// </summary>
        public static string ShowDoor(string handles) { return DoorPrefix + "show:" + handles; }
        /// <summary>The list row, "Sections Drawn the Old Way · N".</summary>
        public static string Row(int n) { return Subject + " · " + n.ToString(Inv); }

        /// <summary>The page's "What we found".</summary>
        public static string What(int n, bool officeSet)
        {
            var noun = n == 1 ? "a section is" : n.ToString(Inv) + " sections are";
            return noun + " still two bubbles and three loose lines tied by a hidden id: picked, the rest stays behind. "
                 + TurnAct + " makes each ONE " + (officeSet ? "of your office's blocks" : "section block")
                 + " from its first bubble to the other, keeping its letter, its sheet and the side it looks to (one Ctrl+Z).";
        }

        /// <summary>One door's line, "Section A · on A1 Sheet 1".</summary>
        public static string Line(string letter, string sheetWords)
        {
            return "Section " + (string.IsNullOrEmpty(letter) ? "?" : letter) + " · "
                 + (string.IsNullOrEmpty(sheetWords) ? "no sheet yet" : "on " + sheetWords);
        }

        /// <summary>
        /// For "secold:show:a:b", act is "show" and arg is "a:b". For "secold:turn", arg is null.
        /// "secold:" alone gives false.
        /// </summary>
        public static bool ReadDoor(string door, out string act, out string arg)
        {
            act = null; arg = null;
            // The prefix is matched by ordinal comparison, so a door in another case belongs to
            // some other producer.
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, StringComparison.Ordinal)) return false;
            var tail = door.Substring(DoorPrefix.Length);
            var i = tail.IndexOf(':');
            act = i < 0 ? tail : tail.Substring(0, i);
            arg = i < 0 ? null : tail.Substring(i + 1);
            return act.Length > 0;
        }
    }
}
