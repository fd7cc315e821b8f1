using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace LandscapeSuite.Core.SetOut
{
    // How <i>Set Out</i> reads and writes its mark on an object.  The mark is carried as a list of words:
    //     <c>SP:7</c>           the setting-out point number
    //     <c>K:S</c>/<c>K:C</c> what it <i>is</i> — a spot, or the centre of a bed's group
    //     <c>OF:&lt;the object's handle&gt;</c>  a spot: the thing it was set out <i>for</i>; a centre: the bed
    //     <c>SOFT:&lt;plant&gt;</c> / <c>HARD:&lt;the seam's hard&gt;</c>  a junction: which edge meets which
    //     <c>SO:&lt;word&gt;</c> what the point was set out <i>from</i>
    //
    // Everything a rule decides about numbers is a testable member here — the allocation, the reading, the
    // renumbering.
    public static class SpWords
    {
        public const string Number = "SP:";
        public const string From = "SO:";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // the point's number — single-valued: a word that reads one that is not a number is skipped, so a
        // chain's words stay readable and never throw
        public static bool IsSp(string w) { return w != null && w.StartsWith(Number, StringComparison.Ordinal); }
        public static bool IsSo(string w) { return w != null && w.StartsWith(From, StringComparison.Ordinal); }

        public static int ReadNumber(IEnumerable<string> words)
        {
            // A null list reads as unnumbered (0), the same as a list with no usable SP: word.
            if (words == null) return 0;
            foreach (string w in words)
                if (IsSp(w) && int.TryParse(w.Substring(Number.Length), NumberStyles.Integer, Inv, out int n) && n > 0)
                    return n;
            return 0;
        }

        // -- setting the point's number
        // Any other SP: word is removed first, so a re-set never leaves the old number behind; a number
        // < 1 removes the point's number
        public static List<string> WithNumber(IEnumerable<string> words, int n)
        {
            // The output keeps the input's order. The new number takes the slot of the first SP:
            // word found, or goes at the end when there was none.
            var o = new List<string>();
            bool placed = false;
            foreach (string w in words ?? Enumerable.Empty<string>())
            {
                // Every SP: word is dropped; only the first one's slot is reused. Duplicates such
                // as ["SP:4","X","SP:9"] with n = 7 become ["SP:7","X"].
                if (IsSp(w)) { if (!placed && n > 0) { o.Add(Number + n.ToString(Inv)); placed = true; } }
                else o.Add(w);
            }
            // There was no SP: word to replace, so the number is appended. With n < 1 nothing is
            // added, and the call only strips.
            if (!placed && n > 0) o.Add(Number + n.ToString(Inv));
            return o;
        }

        // -- SO: — what a point was set out from: a point id like "PW-01", else a word per kind.
        // Like SP: — single-valued: a re-run replaces it.
        public static string ReadFrom(IEnumerable<string> words)
        {
            if (words == null) return null;
            foreach (string w in words)
                if (IsSo(w)) return w.Substring(From.Length);
            return null;
        }
        public static List<string> WithFrom(IEnumerable<string> words, string from)
        {
            // Every SO: word is removed before the new one is added, so at most one SO: word ever
            // leaves here.
            var o = (words ?? Enumerable.Empty<string>()).Where(w => !IsSo(w)).ToList();
            // A null or empty source leaves the point with no SO: word. Passing "" is how the
            // source is cleared.
            if (!string.IsNullOrEmpty(from)) o.Add(From + from);
            return o;
        }
        // carried forward, never clobbered: the new words keep the old SP: and SO: words when they have none
        public static List<string> Carry(IEnumerable<string> oldWords, IEnumerable<string> newWords)
        {
            // The new words are taken whole. Old words are only added back, never merged into or
            // over the new ones.
            var o = new List<string>(newWords ?? Enumerable.Empty<string>());
            var old = (oldWords ?? Enumerable.Empty<string>()).ToList();
            // The two checks are independent: new words that bring an SP: but no SO: still inherit
            // every old SO: word.
            if (!o.Any(IsSp)) o.AddRange(old.Where(IsSp));
            if (!o.Any(IsSo)) o.AddRange(old.Where(IsSo));
            return o;
        }
    }

    // =====================================================================================================
    // Numbering — allocation and the renumber, pure.
    public static class SpNumbers
    {
        // a run may only gain numbers one past the highest ever allocated — back-filling a gap would make two
        // points print the same number.
        public static int Next(int highWater, IEnumerable<int> inUse)
        {
            // A negative stored counter is treated as 0, so the first number ever issued is 1.
            int hw = Math.Max(0, highWater);
            // Numbers already on points outrank a stale counter. With highWater 4 and inUse {2,
            // 9}, the next number is 10, not 5.
            if (inUse != null) foreach (int n in inUse) if (n > hw) hw = n;
            return hw + 1;
        }

        // reserve a block of numbers for a build — returns the numbers taken and the new high-water mark
        public static List<int> Take(int highWater, IEnumerable<int> inUse, int count, out int newHighWater)
        {
            var issued = new List<int>();
            int hw = Next(highWater, inUse);
            // The block is contiguous from the next free number. With highWater 4, inUse {2, 9}
            // and count 3, the issued numbers are 10, 11, 12.
            for (int i = 0; i < count; i++) issued.Add(hw + i);
            // The new mark is the last number issued (12 in the example above). With count <= 0
            // nothing is issued, but the mark still rises to the highest in use: max(4, 10 - 1) =
            // 9.
            newHighWater = count > 0 ? hw + count - 1 : Math.Max(highWater, hw - 1);
            return issued;
        }

        // -- LSRENUMBER — close the gaps: the used numbers reassigned 1..n in order, so no gap appears.
        public sealed class RenumberPlan
        {
            public readonly Dictionary<int, int> Map = new Dictionary<int, int>();   // old number -> new
            public int Count;          // n — the distinct numbers re-issued
            public int HighWater;      // the builder's counter's new value
            /// <summary>
            /// True when every present number already sits at its place, including when there are
            /// no numbers at all.
            /// </summary>
            public bool Nothing => Map.Count == 0;
        }
        public static RenumberPlan Renumber(IEnumerable<int> current)
        {
            var p = new RenumberPlan();
            // Zero and negative numbers are ignored, and duplicates collapse to one entry. Two
            // points sharing a number therefore both move to the same new number.
            var used = (current ?? Enumerable.Empty<int>()).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
            // only the numbers that actually change get a map entry; n counts every distinct number present,
            // mapped or not.
            for (int i = 0; i < used.Count; i++)
                if (used[i] != i + 1) p.Map[used[i]] = i + 1;
            // Example: current {3, 5, 5, 9} gives used [3, 5, 9], so Map is 3→1, 5→2, 9→3 and
            // Count is 3.
            p.Count = used.Count;
            // The counter is reset to the count, so Next after a renumber continues from n + 1.
            p.HighWater = used.Count;
            return p;
        }
        // the prompt's wording, the dictionary's order — pure because the caller must answer YES/NO on it
        public static string Question(RenumberPlan p, int show = 12)
        {
            // A null plan is worded as an empty drawing, with both counts read as 0.
            if (p == null || p.Nothing)
                return "The " + (p == null ? 0 : p.Count) + " setting-out points already run 1 to " + (p == null ? 0 : p.Count) + " with no gap — nothing to renumber.";
            // Pairs are sorted by old number so the prompt reads in drawing order, whatever the
            // dictionary's own order.
            var pairs = p.Map.OrderBy(kv => kv.Key).Select(kv => kv.Key + " → " + kv.Value).ToList();
            // At most `show` pairs are listed. With 15 changes and show = 12, twelve pairs are
            // shown and then "and 3 more".
            string shown = string.Join(", ", pairs.Take(show).ToArray()) + (pairs.Count > show ? " and " + (pairs.Count - show) + " more" : "");
            return "Renumber the " + p.Count + " setting-out point" + (p.Count == 1 ? "" : "s") + " 1 to " + p.Count + "? "
                 + p.Map.Count + (p.Map.Count == 1 ? " change: " : " changes: ") + shown + ". The tags and the table follow; one Ctrl+Z takes it back.";
        }
    }

    // =====================================================================================================
    // The report's model — one mark per setting-out object, read from and written to its words.
    public sealed class SetOutMark
    {
        public const string App = "LS_SETOUT";
        /// <summary>
        /// A mark without its K: word cannot be parsed back (Parse returns null), so Words always
        /// writes it first.
        /// </summary>
        public char Kind = 'J';                       // J junction, S spot, C group centre, L legacy
        public int Number;                            // SP: — 0 = unnumbered
        public string Of = "";                        // spot: the hosting's handle; centre: the bed's
        public string Soft = "", Hard = "";           // junction: the seam's edges, by their words
        public int Seg = -1;                          // the edge part the mark is on
        public string Point = "";                     // RP: — the point id or the word; "" when none

        // the words the mark carries
        public List<string> Words()
        {
            var ws = new List<string> { "K:" + Kind };
            // A mark numbered 0 or below writes no SP: word at all. It reads back as 0 through
            // ReadNumber.
            if (Number > 0) ws.Add("SP:" + Number.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(Of)) ws.Add("OF:" + Of);
            if (!string.IsNullOrEmpty(Soft)) ws.Add("SOFT:" + Soft);
            if (!string.IsNullOrEmpty(Hard)) ws.Add("HARD:" + Hard);
            // Seg = -1 means "not on a part", and no segment word is written for it.
            if (Seg >= 0) ws.Add(SetOutCurves.SegWord(Seg));
            if (!string.IsNullOrEmpty(Point)) ws.Add("RP:" + Point);
            return ws;
        }
        public static SetOutMark Parse(IEnumerable<string> words)
        {
            if (words == null) return null;
            // The first K: word with a letter after the colon fixes the kind. A bare "K:" is
            // skipped, and a word list with no K: word is not a mark.
            SetOutMark m = null;
            var list = words.ToList();
            foreach (string w in list)
                if (w != null && w.StartsWith("K:", StringComparison.Ordinal) && w.Length > 2) { m = new SetOutMark { Kind = w[2] }; break; }
            if (m == null) return null;
            m.Number = SpWords.ReadNumber(list);
            m.Seg = SetOutCurves.SegOf(list);
            foreach (string w in list)
            {
                if (w == null) continue;
                // When a prefix repeats, the later word overwrites the earlier one, so the last
                // OF:, SOFT:, HARD: or RP: wins.
                if (w.StartsWith("OF:", StringComparison.Ordinal)) m.Of = w.Substring(3);
                else if (w.StartsWith("SOFT:", StringComparison.Ordinal)) m.Soft = w.Substring(5);
                else if (w.StartsWith("HARD:", StringComparison.Ordinal)) m.Hard = w.Substring(5);
                else if (w.StartsWith("RP:", StringComparison.Ordinal)) m.Point = w.Substring(3);
            }
            return m;
        }
    }

    // one report row — gathered once, formatted by the shared builder
    public sealed class SetOutRow
    {
        public int Number;
        public double X, Y;            // World (metres); the builder formats for the job
        public bool Theirs;
        public char Kind = 'T';        // J junction · S spot · C centre · T tag
        public string What = "";       // the bed's name / the plant behind the dot / "Centre", "Top", "Joint"
        public string Code = "";       // the bed's construction code / ""
        public string From = "";       // the words the point was set out FROM (SO:)
        public string Handle = "";     // the mark's hosting's handle
    }

    // the schedule, built before AutoCAD is touched: every cell, rule and empty state decided by a member
    // that reads no drawing.
    public static class SetOutTable
    {
        public const string Title = "Setting-Out Points";
        public const string MassedBand = "Massed Planting · Set Out by Spacing";     // the section the spacing marks land in

        // the column keys — the Columns picker stores these, so they never change
        public const string KPoint = "point", KE = "e", KN = "n", KWhat = "what", KCode = "code", KFrom = "from", KLevel = "level";

        public static List<ScheduleBuilder.Column> Columns(string unitShort, bool ucs)
        {
            // An empty unit still labels the columns in metres, e.g. "E (m)".
            string u = string.IsNullOrEmpty(unitShort) ? "m" : unitShort;
            return new List<ScheduleBuilder.Column>
            {
                new ScheduleBuilder.Column { Key = KPoint, Header = "Point",           Kind = ScheduleBuilder.CellKind.Text, Width = 8 },
                new ScheduleBuilder.Column { Key = KE,     Header = (ucs ? "X" : "E") + " (" + u + ")", Kind = ScheduleBuilder.CellKind.Text, Width = 16 },
                new ScheduleBuilder.Column { Key = KN,     Header = (ucs ? "Y" : "N") + " (" + u + ")", Kind = ScheduleBuilder.CellKind.Text, Width = 16 },
                new ScheduleBuilder.Column { Key = KWhat,  Header = "What",            Kind = ScheduleBuilder.CellKind.Text, Width = 28 },
                new ScheduleBuilder.Column { Key = KCode,  Header = "Code",            Kind = ScheduleBuilder.CellKind.Text, Width = 10 },
                new ScheduleBuilder.Column { Key = KFrom,  Header = "Set Out From",    Kind = ScheduleBuilder.CellKind.Text, Width = 30 },
                new ScheduleBuilder.Column { Key = KLevel, Header = "Level",           Kind = ScheduleBuilder.CellKind.Text, Width = 10 },
            };
        }
        public static List<string> DefaultSelection() { return new List<string> { KPoint, KE, KN, KWhat, KCode, KFrom }; }

        // the gathered points -> the Schedule the builder paints.  Rows by number, then by handle; a
        // duplicated number prints BOTH, each with its handle in the row id.  Every E/N is read through
        // sys.Read — metre in, chosen unit out.
        // massed: the spacing marks — never numbered, listed below under their own band.
        public static ScheduleBuilder.Schedule Fill(ScheduleBuilder.Schedule s, IList<SetOutRow> rows, CoordSystem sys,
                                                    int decimals, string unitShort, string gridLine, List<string> selected,
                                                    IList<SetOutRow> massed = null)
        {
            if (s == null) s = new ScheduleBuilder.Schedule();
            s.Type = ScheduleBuilder.ScheduleType.SettingOut;
            s.Title = Title;
            CoordSystem S = sys ?? CoordSystem.World();
            bool ucs = S.Kind == ReadsIn.Ucs;
            var all = Columns(unitShort, ucs);
            // Selected keys keep the user's order. Unknown keys are dropped, not kept as blank
            // columns.
            s.Columns = selected != null && selected.Count > 0
                ? selected.Select(k => all.FirstOrDefault(c => c.Key == k)).Where(c => c != null).ToList()
                : all.Where(c => DefaultSelection().Contains(c.Key)).ToList();
            // A selection made only of unknown keys would leave no columns, so the default set is
            // used instead.
            if (s.Columns.Count == 0) s.Columns = all.Where(c => DefaultSelection().Contains(c.Key)).ToList();
            s.Rows = new List<Dictionary<string, ScheduleBuilder.Cell>>();
            s.Sections = new List<KeyValuePair<string, string>>();
            s.TotalQty = 0; s.TotalAreaM2 = 0; s.TotalLengthM = 0;
            // The grid line always opens the table as its first section row, before any point.
            string grid = string.IsNullOrEmpty(gridLine) ? "Coordinates: The Drawing's Own X, Y" : gridLine;
            s.Sections.Add(new KeyValuePair<string, string>("grid", grid));
            s.Rows.Add(new Dictionary<string, ScheduleBuilder.Cell>(StringComparer.Ordinal) { { "__section", ScheduleBuilder.Cell.T(grid) } });

            // Unnumbered rows (Number <= 0) are left out here. The handle breaks ties ordinally,
            // so the same drawing always lists shared numbers in the same order.
            var all2 = (rows ?? new List<SetOutRow>()).Where(r => r != null && r.Number > 0)
                       .OrderBy(r => r.Number).ThenBy(r => r.Handle, StringComparer.Ordinal).ToList();
            var dupNum = new HashSet<int>(); var seen = new HashSet<int>();
            // A number seen twice is marked duplicate, so every one of its rows, including the
            // first, gets the handle suffix.
            foreach (var r in all2) if (!seen.Add(r.Number)) dupNum.Add(r.Number);
            foreach (var r in all2)
            {
                S.Read(r.X, r.Y, out double e, out double n);
                // The row id is "P:7" normally. A shared 7 gives "P:7:2A1" and "P:7:2B4", so the
                // ids stay unique.
                string rowId = "P:" + r.Number.ToString(CultureInfo.InvariantCulture) + (dupNum.Contains(r.Number) ? ":" + r.Handle : "");
                s.Rows.Add(new Dictionary<string, ScheduleBuilder.Cell>(StringComparer.Ordinal)
                {
                    { "__rowid", ScheduleBuilder.Cell.T(rowId) },
                    { KPoint, ScheduleBuilder.Cell.T(r.Number.ToString(CultureInfo.InvariantCulture)) },
                    { KE, ScheduleBuilder.Cell.T(CoordFormat.Number(e, decimals)) },
                    { KN, ScheduleBuilder.Cell.T(CoordFormat.Number(n, decimals)) },
                    { KWhat, ScheduleBuilder.Cell.T(r.What ?? "") },
                    { KCode, ScheduleBuilder.Cell.T(string.IsNullOrEmpty(r.Code) ? "—" : r.Code) },
                    { KFrom, ScheduleBuilder.Cell.T(r.Theirs ? "Theirs" + (string.IsNullOrEmpty(r.From) ? "" : " · " + r.From) : (r.From ?? "")) },
                    { KLevel, ScheduleBuilder.Cell.T("") },
                });
            }
            // the spacing marks, listed under their own band with no number;
            // the numbered rows above are untouched.
            var ms = (massed ?? new List<SetOutRow>()).Where(m => m != null).ToList();
            // With no spacing marks there is no band and no section row.
            if (ms.Count > 0)
            {
                s.Sections.Add(new KeyValuePair<string, string>("massed", MassedBand));
                s.Rows.Add(new Dictionary<string, ScheduleBuilder.Cell>(StringComparer.Ordinal) { { "__section", ScheduleBuilder.Cell.T(MassedBand) } });
                // Marks without a handle are numbered F#1, F#2… in list order. Marks with a handle
                // use "F:" plus the handle and do not advance this count.
                int mn = 0;
                foreach (var m in ms)
                {
                    s.Rows.Add(new Dictionary<string, ScheduleBuilder.Cell>(StringComparer.Ordinal)
                    {
                        { "__rowid", ScheduleBuilder.Cell.T(string.IsNullOrEmpty(m.Handle) ? "F#" + (++mn).ToString(CultureInfo.InvariantCulture) : "F:" + m.Handle) },
                        { KPoint, ScheduleBuilder.Cell.T("") }, { KE, ScheduleBuilder.Cell.T("") }, { KN, ScheduleBuilder.Cell.T("") },
                        { KWhat, ScheduleBuilder.Cell.T(m.What ?? "") },
                        { KCode, ScheduleBuilder.Cell.T(string.IsNullOrEmpty(m.Code) ? "—" : m.Code) },
                        { KFrom, ScheduleBuilder.Cell.T(m.From ?? "") },
                        { KLevel, ScheduleBuilder.Cell.T("") },
                    });
                }
            }
            return s;
        }

        // the words the table's two human columns are made of — pure, so the wording is one decision.
        public static string FromWords(char kind, string hardName)
        {
            // Only junctions name a hard line; every other kind reads "Point".
            if (kind == 'J') return !string.IsNullOrEmpty(hardName) ? "On " + hardName : "Where Soft Meets Hard";
            return "Point";
        }
        public static string WhatWords(char kind, string name, string softName)
        {
            switch (kind)
            {
                case 'J': return (string.IsNullOrEmpty(softName) ? "An Area" : softName) + " · Junction";
                case 'S': return "A Spot";
                // An 'A' point shows its own name or "A Point", with no " · Centre" suffix.
                case 'A': return !string.IsNullOrEmpty(name) ? name : "A Point";   // its own word, never invented
                // Any kind not matched above, including 'C', is worded as a centre.
                default:  return (string.IsNullOrEmpty(name) ? "An Item" : name) + " · Centre";
            }
        }
    }

    // =====================================================================================================
    // Take Them Out — the numbers come off, the points stay; pure decisions and wording.
    public static class SpTakeOut
    {
        public const string Word = "Take Them Out";
        // what of the chain remains after the numbers are taken off
        public static List<string> Without(IEnumerable<string> words)
        {
            // Both the number and the source go together, so a point stripped here carries nothing
            // that Carry could restore.
            return (words ?? Enumerable.Empty<string>()).Where(w => !SpWords.IsSp(w) && !SpWords.IsSo(w)).ToList();
        }
        public static bool Carries(IEnumerable<string> words)
        {
            return (words ?? Enumerable.Empty<string>()).Any(w => SpWords.IsSp(w) || SpWords.IsSo(w));
        }
        // the OF: handle of a marker or mark drawn for a point, null when not one of ours
        public static string MarkOf(IEnumerable<string> words)
        {
            if (words == null) return null;
            var ws = words.Where(w => w != null).ToList();
            string of = null;
            // Only an OF: word with something after the colon counts. A bare "OF:" means the words
            // are not a marker's.
            foreach (string w in ws) if (w.StartsWith("OF:", StringComparison.Ordinal) && w.Length > 3) { of = w.Substring(3); break; }
            if (of == null) return null;
            // The words must also carry one of these kind words. Without one, the OF: handle is
            // ignored and null is returned.
            bool ours = ws.Contains("K:M") || ws.Contains("K:D") || ws.Contains("K:L") || ws.Contains("DK:datumx") || ws.Contains("DK:datumy");
            return ours ? of : null;
        }
        // the single warning at points + markers
        public static string Question(int points, int marks)
        {
            var c = CultureInfo.InvariantCulture;
            // Counts use invariant "N0", so 1234 prints as "1,234" on every machine.
            return "Take the setting-out numbers off " + points.ToString("N0", c) + " point" + (points == 1 ? "" : "s")
                 + (marks > 0 ? " and erase " + marks.ToString("N0", c) + " marker" + (marks == 1 ? "" : "s") + " and mark" + (marks == 1 ? "" : "s") + " drawn for them" : "")
                 + "? The points themselves stay as they are; a number taken out is never given again.";
        }
        // what the command line says once they HAVE
        public static string Line(int points, int marks)
        {
            var c = CultureInfo.InvariantCulture;
            return points.ToString("N0", c) + " point" + (points == 1 ? "" : "s") + " plain again (their setting-out numbers taken out"
                 + (marks > 0 ? ", " + marks.ToString("N0", c) + " marker" + (marks == 1 ? "" : "s") + " and mark" + (marks == 1 ? "" : "s") + " erased" : "")
                 + "); the points are untouched and no number is given again — one Ctrl+Z takes it back.";
        }
    }

    // =====================================================================================================
    // Set Out — five ways, three commands: the way is a CHOICE, never a guess, and its wording is members.
    public static class SetOutWays
    {
        /// <summary>
        /// This array fixes the order the ways are offered in.
        /// </summary>
        public static readonly SetOutWay[] Order = { SetOutWay.Hardscape, SetOutWay.Points, SetOutWay.Datum, SetOutWay.Curves, SetOutWay.Tags };

        public static string Name(SetOutWay w)
        {
            switch (w) { case SetOutWay.Points: return "Points and the Table"; case SetOutWay.Datum: return "Datum"; case SetOutWay.Curves: return "Curves"; case SetOutWay.Tags: return "Coordinate Tags"; }
            // Hardscape, and any value not listed, fall through to the default wording. The same
            // holds in the switches below.
            return "From the Hardscape";
        }
        public static string Command(SetOutWay w)
        {
            switch (w) { case SetOutWay.Points: return "LSSOP"; case SetOutWay.Tags: return "LSCOORDTAG"; }
            // Datum, Curves and Hardscape all run LSSETOUTDIM; only Points and Tags have their own
            // commands.
            return "LSSETOUTDIM";
        }
        public static string DrawWord(SetOutWay w)
        {
            switch (w) { case SetOutWay.Points: return "Mark Points"; case SetOutWay.Datum: return "Draw From the Datum"; case SetOutWay.Curves: return "Draw Radii and Offsets"; case SetOutWay.Tags: return "Tag the Points"; }
            return "Draw From the Line";
        }
        // the first line of a way's group under the buttons — beginner-phrased
        public static string Guide(SetOutWay w)
        {
            switch (w)
            {
                case SetOutWay.Points: return "Numbered points that keep their numbers: what you pick, and every place soft meets hard by itself. Draw asks for the things or spots (LSSOP); one Ctrl+Z.";
                case SetOutWay.Datum: return "Running dimensions from one point along your UCS. Draw asks for the datum, then the things (LSSETOUTDIM ▸ Datum); one Ctrl+Z.";
                case SetOutWay.Curves: return "Every arc: its R and its centre as a numbered point; a free-form curve: offsets from its chord. Draw asks for the curves; one Ctrl+Z.";
                case SetOutWay.Tags: return "A coordinate tag at each point, in this drawing's system. Draw runs LSCOORDTAG on the setting-out points without a tag, else on what you pick (Enter = every point); it never numbers a point; one Ctrl+Z.";
            }
            return "A shared edge needs nothing; a free thing is set out from the hard line it meets. Draw asks for the line, then the things (LSSETOUTDIM); one Ctrl+Z.";
        }
        // the chosen way's pick, one sentence
        public static string Asking(SetOutWay w)
        {
            switch (w)
            {
                case SetOutWay.Points: return "Pick the things or click the spots in the drawing — this window steps aside and comes back when you are done (Esc stops).";
                case SetOutWay.Datum: return "Pick the datum, then the things, in the drawing — this window steps aside and comes back when you are done (Esc stops).";
                case SetOutWay.Curves: return "Select the curves in the drawing — this window steps aside and comes back when you are done (Esc stops).";
                case SetOutWay.Tags: return "LSCOORDTAG tags the setting-out points — this window steps aside and comes back when you are done (Esc stops).";
            }
            return "Pick the hard line, then the things, in the drawing — this window steps aside and comes back when you are done (Esc stops).";
        }
        // what is said once a command came back having done nothing
        public static string NothingDrawn(SetOutWay w) { return DrawWord(w) + ": nothing was drawn — a pick was ended before the last step."; }
        // how a command ended
        public static string Ended(string command, bool cancelled)
        {
            // An empty command name means nothing was started, so no command name can be given.
            if (string.IsNullOrEmpty(command)) return "Nothing ran — the command line says why.";
            return cancelled ? command + " was ended before it finished — nothing more was drawn." : command + " has ended — the command line says what it did; the counts above are read again.";
        }
        // the window's head line: which drawing, the units and scale, and what is drawn
        public static string Head(string drawing, string project, double plotDen, string unitWord, int points, int picked)
        {
            var p = new List<string>();
            if (!string.IsNullOrEmpty(drawing)) p.Add(drawing);
            if (!string.IsNullOrEmpty(project)) p.Add(project);
            // The scale is rounded to a whole number: 99.6 shows as "1:100". A scale of 0 or below
            // is left out.
            if (plotDen > 0) p.Add("1:" + Math.Round(plotDen).ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(unitWord)) p.Add(unitWord);
            // The point count is always shown, even when it is 0. The picked count is shown only
            // above 0.
            p.Add(points.ToString() + " setting-out point" + (points == 1 ? "" : "s"));
            if (picked > 0) p.Add(picked.ToString() + " picked");
            return string.Join(" · ", p.ToArray());
        }
    }
}
