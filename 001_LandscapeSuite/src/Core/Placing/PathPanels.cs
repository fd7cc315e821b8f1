using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    // The panels' words and pictures. No WPF here: the answers are words, the key into a picture
    // is a string, so the UI binds and the host turns a key into a drawing.
    public static class PathPanels
    {
        public const string WhereTheyStand = "Where They Stand";
        public const string TheEnds = "The Ends";
        public const string OffTheLine = "Offset";
        public const string RowsApart = "Rows Apart";
        public const string RowsApartDead = "One row: there is no second row to keep apart "
            + "(2 Rows or 3 Rows makes it live).";
        public const string OffTheLineTip = "How far from the line you click the first row stands,"
            + " on the cursor's side (each side with Both Sides); 0: on the line.";
        public const string RowsApartTip = "How far apart the rows stand, centre to centre.";

        // ---------- where they stand: one page, one picture ----------
        public const string StandTip = "Where They Stand: the plan you get. "
            + "Press it: the pictures drop down — rows on top, sides under; a press picks.";
        public const double EndsCellWidth = 66;
        public const double EndsDropWidth = 96;
        public const double PatternDropWidth = 96;
        public const double FacingDropWidth = 82;
        public const string FixedAngle = "Fixed at";
        public const string NoFrontShort = "No front";
        public const string ToTheEnds = "To the Ends";
        public const string StartAt = "Start At";
        public const string StartAtTip = "From the Start: how far along the line the first one stands (0: on the line's start).";
        public const string CountPlantsBothEnds = "A count plants both ends: Spacing gives From the Start and Equal Ends back.";
        public const string CountFromKey = "Count From";
        public const string ClickWaits = "Click the plant the rhythm counts from";
        public const string ClickWaitsTip = "A Point I Click: Live says \"Click the plant the rhythm counts from\" until you click.";
        public const string AlongTheRun = "Along the run:";
        public const string OrderKey = "Order:";
        public const string Backspace = "⌫";
        public const string RhythmTip = "Rhythm: which plants take turns along the run. Press it: its sheet drops down — the sentence, the order along the run, each letter's plant.";
        public const string SlotTip = "Press: Project Items opens on this item's own library; pick one and it rolls back up. The run keeps waiting.";
        public const string HedgeCounts = "one band, counted by the metre · each plant: Along a Path ▸ Rows";
        public const string PathCountsShort = "Each one counted · by the metre: Hedge";
        public const string HedgeCountsShort = "One band · each plant: Along a Path";

        public static readonly string[] RowTiles = new[] { "1 Row", "2 Rows", "2, Zig-Zag", "3 Rows", "3, Zig-Zag" };
        public static readonly int[] RowTileRows = new[] { 1, 2, 2, 3, 3 };
        public static readonly bool[] RowTileZig = new[] { false, false, true, false, true };
        public static readonly string[] SideTiles = new[] { "This Side", "Both Sides", "Both, Zig-Zag" };
        public static readonly string[] EndsTiles = new[] { "From the Start", "Both Ends", "Equal Ends" };
        public static readonly string[] EndsTips = new[]
        {
            "From the Start: the first on the line's start, then one every spacing; what is left stays at the far end.",
            "Both Ends: both ends planted; the spacing moves to the nearest whole count (Tab: the other count, never wider).",
            "Equal Ends: the spacing exact; what is left is shared at both ends.",
            "To the Ends: the first and the last one pool radius in, lit end to end."
        };
        public static readonly string[] RhythmWords = new[] { "None", "Every Nth", "My Own Order" };
        public static readonly string[] CountFromWords = new[] { "The Start", "The Middle", "A Point I Click" };
        public static readonly string[] EndsKeys = new[] { "ends:start", "ends:fit", "ends:half", "ends:toends" };

        // a row is a line, a side a rule at it: the tile for rows and zig-zag
        public static int RowTile(int rows, bool zig)
        {
            // Out-of-range counts clamp, so 0 shows as 1 Row and 5 as 3 Rows; indexes match
            // RowTiles, RowTileRows and RowTileZig.
            rows = Math.Max(1, Math.Min(3, rows));
            if (rows == 1) return 0;
            if (rows == 2) return zig ? 2 : 1;
            return zig ? 4 : 3;
        }

        public static string RowsWord(int rows, bool zig)
        {
            rows = Math.Max(1, Math.Min(3, rows));
            if (rows == 1) return "1 Row";
            return rows.ToString(CultureInfo.InvariantCulture) + " Rows" + (zig ? ", Zig-Zag" : "");
        }

        public static string SidesWord(RunSides s)
        {
            // The enum value is clamped to SideTiles' three entries, so an unknown RunSides can't
            // throw.
            return SideTiles[Math.Max(0, Math.Min(2, (int)s))];
        }

        public static string StandAnswer(int rows, bool zig, RunSides sides, bool rowsToo = true)
        {
            return rowsToo ? RowsWord(rows, zig) + " · " + SidesWord(sides) : SidesWord(sides);
        }

        // the longest line the ends' field has to hold, to measure it
        public static string CloseLineSample(string unit)
        {
            return "= " + Len(9999, unit) + ", its spread · 0.29 /m² · 999 plants";
        }

        public static int EndsCell(RunEnds ends, bool byCount, bool cursor)
        {
            // Cells run 0 From the Start, 1 Both Ends, 2 Equal Ends. The cursor mode only has From
            // the Start and a count only Both Ends, in step with EndsLive.
            if (cursor) return 0;
            if (byCount) return 1;
            // Fit is Both Ends (cell 1); Start is 0 and anything else, Half included, falls to 2.
            if (ends == RunEnds.Fit) return 1;
            return ends == RunEnds.Start ? 0 : 2;
        }

        public static bool[] EndsLive(bool byCount, bool cursor)
        {
            if (cursor) return new[] { true, false, false };
            if (byCount) return new[] { false, true, false };
            return new[] { true, true, true };
        }

        // the Start At box shows with From the Start only
        public static bool StartAtShown(RunEnds ends, bool byCount, bool cursor)
        {
            return EndsCell(ends, byCount, cursor) == 0;
        }

        public static string Len(double mm, string unit)
        {
            var u = (unit ?? "").Trim().ToLowerInvariant();
            // Feet and inches get their own feet-and-inches form; every other unit gets the
            // spacing box's number plus the unit as typed.
            if (u == "in" || u == "ft") return MadeUnits.FeetInches(mm);
            return PlacingWords.SpacingBox(mm, unit) + " " + (unit ?? "").Trim();
        }

        // the cell under the End pictures: the run in plain English, whatever mode. aRow: the
        // count names one row rather than the plants.
        public static string EndsLine(int cell, bool laid, int n, double apartMm,
            double firstMm, double lastMm, string unit, bool plants, bool byCount, bool aRow = false)
        {
            // Before a run is laid the count mode has no numbers yet, so it only names its rule.
            if (byCount && !laid)
            {
                return "a count plants both ends";
            }
            if (!laid)
            {
                return cell == 2 ? "the spacing exact, the rest shared at both ends"
                    : cell == 1 ? "both ends planted, the spacing moves"
                    : cell == 0 ? "the first on the start, the rest at the end" : "lit end to end";
            }
            string first = (aRow ? n.ToString() + " a row" : n.ToString() + " " +
                (plants ? (n == 1 ? "plant" : "plants") : (n == 1 ? "piece" : "pieces")));
            string gap = n > 1 ? " · " + Len(apartMm, unit) + " apart" : "";
            // Below half a millimetre left over counts as none, so the last plant reads as on the
            // end.
            string second = byCount ? "a count plants both ends"
                : cell == 0 ? (lastMm > 0.5 ? Len(lastMm, unit) + " left at the end" : "the last on the end")
                : cell == 1 ? "both ends planted"
                : cell == 2 ? Len(firstMm, unit) + " at each end" : "lit end to end";
            return first + gap + " · " + second;
        }

        // the count mode button, both counts at once
        public static string BothCounts(int n, double apartMm, int alt, double altMm, string unit)
        {
            string left = n.ToString() + " at " + Len(apartMm, unit);
            return alt <= 0 ? left : left + " · Tab: " + alt.ToString() + " at " + Len(altMm, unit);
        }

        // the slot words: "A · Pick…"
        public static string SlotEmpty(int letter)
        {
            return Letter(letter) + " · Pick…";
        }

        public static string Letter(int l)
        {
            // Clamped to A..D: 0 gives "A", 3 gives "D", and 7 also gives "D".
            return ((char)('A' + Math.Max(0, Math.Min(3, l)))).ToString();
        }

        // the rhythm sentence's box, by name: never below the 2nd
        public static string Ordinal(int n)
        {
            return RunBins.Ordinal(Math.Max(2, n));
        }

        public static string AfterTheBox(int n)
        {
            // Cuts the digits off the ordinal to leave its ending: for 23 the ordinal "23rd" loses
            // "23" and leaves "rd plant is", which works only if Ordinal starts with those same
            // digits.
            return Ordinal(n).Substring(Math.Max(2, n)
                .ToString(CultureInfo.InvariantCulture).Length) + " plant is"; // the number's ending only
        }

        // the rhythm key's words: "A · 8S23L8" when the slot has a type, "A · Pick…" while it waits.
        public static string SlotWords(int letter, string code)
        {
            code = (code ?? "").Trim();
            return code.Length == 0 ? SlotEmpty(letter) : Letter(letter) + " · " + code;
        }

        // the rhythm answer in words: "Every 3rd · B: Pick…", "A B A B", or "My Own Order"
        // while no letters are written. codeOf: the letter's code, "" if open.
        public static string RhythmAnswer(RunRhythm r, int everyN, string pattern, Func<int, string> codeOf)
        {
            if (r == RunRhythm.EveryNth)
            {
                // Every Nth swaps in B (letter 1) every n-th plant, so B's code is what the answer
                // shows.
                string code = codeOf == null ? "" : codeOf(1) ?? "";
                return "Every " + Ordinal(everyN) + " · B: " + (code.Length > 0 ? code : "Pick…");
            }
            if (r == RunRhythm.Pattern)
            {
                var seq = OrderLetters(pattern);
                return seq.Count == 0 ? "My Own Order"
                    : string.Join(" ", seq.Select(Letter).ToArray());
            }
            return "None";
        }

        // the order's letters, hyphen-joined ("A-B-A"). A letter adds at the end, back drops
        // the last; nothing past 24 letters.
        public static string AddLetter(string pattern, int letter)
        {
            var seq = OrderLetters(pattern);
            // At 24 letters the order is given back rejoined but unchanged, so a press past the
            // limit does nothing.
            if (seq.Count >= 24)
            {
                return Join(seq);
            }
            seq.Add(Math.Max(0, Math.Min(3, letter)));
            return Join(seq);
        }

        public static string Back(string pattern)
        {
            var seq = OrderLetters(pattern);
            if (seq.Count > 0)
            {
                seq.RemoveAt(seq.Count - 1);
            }
            return Join(seq);
        }

        static string Join(List<int> seq)
        {
            return string.Join("-", seq.Select(Letter).ToArray());
        }

        // the pattern's letters A to D, in written order, anything else skipped
        public static List<int> OrderLetters(string pattern)
        {
            var seq = new List<int>();
            var text = (pattern ?? "").ToUpperInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c >= 'A' && c <= 'D')
                {
                    // Letters map A=0..D=3; hyphens, spaces and anything else are skipped, so "a-b
                    // x c" reads as A, B, C.
                    seq.Add(c - 'A');
                }
            }
            return seq;
        }

        // a strip of n past the run's start: the sequence cycles
        public static List<int> Strip(RunRhythm r, int everyN, string pattern, int n = 9)
        {
            var seq = new RunRule { Rhythm = r, EveryN = everyN, Pattern = pattern }.Sequence();
            var strip = new List<int>();
            // Wraps the sequence round: a 2-letter sequence with n = 9 gives 0,1,0,1,0,1,0,1,0. An
            // empty sequence would divide by zero.
            for (int i = 0; i < n; i++) strip.Add(seq[i % seq.Count]);
            return strip;
        }

        // which letters the rhythm touches besides A
        public static List<int> SlotsUsed(RunRhythm r, int everyN, string pattern)
        {
            return r == RunRhythm.None ? new List<int>()
                : new RunRule { Rhythm = r, EveryN = everyN, Pattern = pattern }.OtherLetters();
        }

        // one picture, by key ("kind:value")
        public static PanelPicture Picture(string key)
        {
            key = key ?? "";
            // A key without a colon has no kind, so no picture; an unknown kind is null too.
            int colon = key.IndexOf(':');
            if (colon < 0) return null;
            string kind = key.Substring(0, colon);
            string value = key.Substring(colon + 1);
            switch (kind)
            {
                case "rows":
                    return Rows(value, "one");
                case "sides":
                    return Rows("1", value);
                case "plan": // "2z|both": rows and sides in one picture
                {
                    string[] pair = value.Split('|');
                    // A plan with no "|" shows its rows on this side only.
                    return Rows(pair[0], pair.Length > 1 ? pair[1] : "one", 64, 40);
                }
                case "ends":
                    return Ends(value);
                case "grid":
                    return Grid(value);
                case "hedge":
                    return HedgePic(value);
                case "rhythm": // "0,1,0,...": the strip past the run's start, letter by colour
                    return RhythmPic(value);
                default:
                    return null;
            }
        }

        // the first six letters past the run's start, as a rhythm key
        public static string RhythmKey(RunRhythm r, int everyN, string pattern)
        {
            var strip = Strip(r, everyN, pattern, 6);
            return "rhythm:" + string.Join(",", strip.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        static PanelPicture RhythmPic(string keys)
        {
            var pic = new PanelPicture { W = 64, H = 14 };
            int i = 0;
            var letters = new List<int>(keys.Split(',').Select(x =>
            {
                // A part that won't parse draws as letter 0; only the first six are drawn, 10.4
                // apart from x = 6.
                int v; return int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
            }).Take(6));
            foreach (var l in letters)
            {
                pic.Dots.Add(new PicDot(6 + i * 10.4, 7, Math.Max(0, Math.Min(3, l)), 4));
                i++;
            }
            return pic;
        }

        public static string RowsKey(int rows, bool zig)
        {
            // "z" is written only for two or three rows; a zig-zag of a single row has nothing to
            // stagger against.
            return "rows:" + Math.Max(1, Math.Min(3, rows)).ToString() + ((zig && rows > 1) ? "z" : "");
        }

        public static string SidesKey(RunSides s)
        {
            return "sides:" + (s == RunSides.Both ? "both" : s == RunSides.Staggered ? "bothz" : "one");
        }

        public static string PlanKey(int rows, bool zig, RunSides s)
        {
            // Takes off the "rows:" (5 chars) and "sides:" (6 chars) heads, so 2, zig-zag, Both
            // Sides gives "plan:2z|both".
            return "plan:" + RowsKey(rows, zig).Substring(5) + "|" + SidesKey(s).Substring(6);
        }

        public static string PathCounts(int n)
        {
            return Math.Max(0, n).ToString() + (n == 1 ? " plant" : " plants")
                + ", each placed and counted · by the metre: Hedge";
        }

        // rows: n lines, zig zags their plants; both sides: the plants on both sides of one line,
        // zig: the other side staggered against this one
        static PanelPicture Rows(string rows, string sides, double w = 64, double h = 34)
        {
            var pic = new PanelPicture { W = w, H = h };
            int n = 1;
            // A failed parse leaves n at 0, which the clamp below lifts to one row.
            int.TryParse(rows.TrimEnd('z'), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            n = Math.Max(1, Math.Min(3, n));
            bool zz = rows.EndsWith("z", StringComparison.Ordinal);
            bool both = sides == "both" || sides == "bothz";
            bool zigs = sides == "bothz";
            double y0 = both ? h / 2 : h - 10;
            // The gap shrinks with the row count so the last row stays in the picture: at h = 34
            // on both sides, 3 rows give min(8, 12/3) = 4.
            double gap = both ? Math.Min(8, (h / 2 - 5) / Math.Max(1, n)) : Math.Min(7, (y0 - 4) / n);
            pic.Lines.Add(new double[] { 4, y0, w - 4, y0 });
            var plants = new Action<double, bool>((y, shift) =>
            {
                // A shifted row has four dots set half a step (6) off the five, which draws the
                // zig-zag.
                if (!shift) for (int k = 0; k < 5; k++) pic.Dots.Add(new PicDot(8 + k * 12, y, -1, 3.6));
                else for (int k = 0; k < 4; k++) pic.Dots.Add(new PicDot(14 + k * 12, y, -1, 3.6));
            });
            for (int r = 0; r < n; r++)
            {
                plants(y0 - 6 - r * gap, zz && r % 2 == 1);
            }
            if (both)
            {
                for (int r = 0; r < n; r++)
                {
                    // The far side's stagger is flipped when sides are "bothz", so it sits against
                    // this side's row at the same distance.
                    plants(y0 + 6 + r * gap, zigs != (zz && r % 2 == 1));
                }
            }
            return pic;
        }

        static PanelPicture Ends(string v)
        {
            var pic = new PanelPicture { W = 62, H = 14 };
            pic.Lines.Add(new double[] { 2, 7, 60, 7 });
            // Each set is four dots on the 2..60 line: start begins at the end and leaves a gap at
            // the far end, fit touches both ends, half shares the rest at both ends.
            double[][] rows = v == "start"
                ? new[] { new[] { 4.0, 18, 32, 46 } }
                : v == "fit"
                    ? new[] { new[] { 4.0, 22.7, 41.3, 58 } }
                    : v == "half"
                        ? new[] { new[] { 10.0, 24, 38, 52 } }
                        : new[] { new[] { 8.0, 23.3, 38.7, 54 } }; // "toends": lit end to end
            foreach (var nums in rows)
            {
                foreach (var x in nums) pic.Dots.Add(new PicDot(x, 7, -1, 3));
            }
            return pic;
        }

        static PanelPicture Grid(string v)
        {
            var pic = new PanelPicture { W = 40, H = 28 };
            if (v == "natural")
            {
                foreach (var p in (new[] { new[] { 6.0, 6 }, new[] { 17.0, 9 }, new[] { 30.0, 5 }, new[] { 35.0, 16 }, new[] { 22.0, 19 }, new[] { 9.0, 18 }, new[] { 14.0, 25 }, new[] { 31.0, 24 } }))
                {
                    pic.Dots.Add(new PicDot(p[0], p[1], -1, 3));
                }
                return pic;
            }
            bool tri = v != "square";
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // Odd rows move half a step (4.75) in the triangle layout; any dot past x = 37
                    // is dropped, so those rows show three dots.
                    double x = 6 + c * 9.5 + (tri && r % 2 == 1 ? 4.75 : 0);
                    if (x > 37) continue;
                    pic.Dots.Add(new PicDot(x, 5 + r * 9, -1, 3));
                }
            }
            return pic;
        }

        // band, by key: "1" one row, "wall" a band beside its line, anything else two rows
        static PanelPicture HedgePic(string v)
        {
            var pic = new PanelPicture { W = 64, H = 28 };
            bool two;
            if (v == "wall")
            {
                pic.Lines.Add(new double[] { 4, 22, 60, 22 });
                pic.Bands.Add(new[] { 4.0, 16, 60, 16, 10 });
                for (int i = 0; i < 5; i++) pic.Dots.Add(new PicDot(8 + i * 12, 16, -1, 3));
                return pic;
            }
            else
            {
                // Anything but "1" or "wall", an empty key included, draws two staggered rows in
                // an 18-wide band.
                two = v != "1";
            }
            pic.Bands.Add(new[] { 4.0, 14, 60, 14, two ? 18.0 : 10.0 });
            pic.Lines.Add(new double[] { 4, 14, 60, 14 });
            if (!two)
            {
                for (int i = 0; i < 5; i++) pic.Dots.Add(new PicDot(8 + i * 12, 14, -1, 3));
                return pic;
            }
            for (int i = 0; i < 5; i++) pic.Dots.Add(new PicDot(8 + i * 12, 10, -1, 3));
            for (int i = 0; i < 4; i++) pic.Dots.Add(new PicDot(14 + i * 12, 18, -1, 3));
            return pic;
        }
    }

    // the path panel's values: spacing, ends, rows, sides and rhythm of a run. A count plants
    // the span at both ends; the cursor mode places from a point toward the cursor.
    public sealed class PathValues : WayValues
    {
        // the cursor mode: one plant a distance from a point, toward the cursor's way
        private bool _cursor;
        public const int DefaultCount = 15;

        private double _mm;

        // while the run is even or a count holds it, the answer is Fit; otherwise the
        // remembered other choice
        public RunEnds Ends
        {
            // Fit wins whenever Even is on or a count of two or more holds the run; only then does
            // the remembered choice in _notFit show. A run set to Start answers Fit while Even
            // stays true.
            get { return Even || _run.Count >= 2 ? RunEnds.Fit : _notFit; }
        }


        public void SetEnds(RunEnds e)
        {
            if (e == RunEnds.Fit)
            {
                SetEven(true);
                return;
            }
            if (_run.Count >= 2)
            {
                // A count and any ends but Fit can't stand together, so the count drops first and
                // "bymode" tells the panel before the ends change.
                _run.Count = 0; // any other ends drop the count
                Raise("bymode");
            }
            bool wasEven = Even;
            _notFit = e;
            // Turning Even off raises "even", which already reports the new ends; raising "ends"
            // as well would announce the change twice.
            if (wasEven)
            {
                SetEven(false);
            }
            else
            {
                Raise("ends");
            }
        }

        // From the Start: how far along the line the first one stands (0: on its start)
        public double FirstAtMm { get { return _run.FirstAtMm; } }


        public void SetFirstAt(double mm)
        {
            mm = Math.Max(0, mm);
            if (Math.Abs(mm - _run.FirstAtMm) < 1e-9)
            {
                return;
            }
            _run.FirstAtMm = mm;
            Raise("first");
        }

        // Never Wider: the spacing is a ceiling for the run's gaps
        public bool NeverWider { get { return _run.NeverWider; } }


        public void SetNeverWider(bool on)
        {
            if (on == _run.NeverWider)
            {
                return;
            }
            _run.NeverWider = on;
            Raise("wider");
        }

        // this side, both sides, or both sides zig-zag
        public RunSides Sides { get { return _run.Sides; } }

        // how far from the line the first row stands; 0: on the line
        public double EdgeOffsetMm { get { return _run.EdgeOffsetMm; } }


        public void SetEdgeOffset(double mm)
        {
            mm = Math.Max(0, mm);
            if (Math.Abs(mm - _run.EdgeOffsetMm) < 1e-9)
            {
                return;
            }
            _run.EdgeOffsetMm = mm;
            Raise("offset");
        }

        public void SetSides(RunSides s)
        {
            if (s == _run.Sides)
            {
                return;
            }
            _run.Sides = s;
            Raise("sides");
        }

        // rows: one to three lines of plants, "rows apart" apart
        public int Rows { get { return _run.Rows; } }


        public void SetRows(int n)
        {
            n = Math.Max(1, Math.Min(3, n));
            if (n == _run.Rows)
            {
                return;
            }

            _run.Rows = n;
            Raise("rows");
        }

        public double RowGapMm { get { return _run.RowGapMm; } }


        public void SetRowGap(double mm)
        {
            // Also turns away zero, negative and NaN; a gap between rows must be positive, while
            // offsets clamp to 0 instead.
            if (!(mm > 0) || Math.Abs(mm - _run.RowGapMm) < 1e-9)
            {
                return;
            }
            _run.RowGapMm = mm;
            Raise("gap");
        }

        public bool RowsStaggered { get { return _run.RowsStaggered; } }


        public void SetRowsStaggered(bool on)
        {
            if (on == _run.RowsStaggered)
            {
                return;
            }
            _run.RowsStaggered = on;
            Raise("rowstag");
        }

        // the rhythm: most plants A, every n-th B, or an order of its own
        public RunRhythm Rhythm { get { return _run.Rhythm; } }


        public void SetRhythm(RunRhythm r)
        {
            if (r == _run.Rhythm)
            {
                return;
            }
            _run.Rhythm = r;
            Raise("rhythm");
        }

        public int EveryN { get { return _run.EveryN; } }


        public void SetEveryN(int n)
        {
            n = Math.Max(2, n);
            if (n == _run.EveryN)
            {
                return;
            }
            _run.EveryN = n;
            Raise("rhythm");
        }

        public string Pattern { get { return _run.Pattern; } }


        public void SetPattern(string p)
        {
            p = (p ?? "").Trim().ToUpperInvariant();
            if (p == _run.Pattern)
            {
                return;
            }
            _run.Pattern = p;
            Raise("rhythm");
        }

        // where the rhythm counts from: the run's start, its middle, or a clicked point
        public RunCountFrom CountFrom { get { return _run.CountFrom; } }


        public void SetCountFrom(RunCountFrom c)
        {
            if (c == _run.CountFrom)
            {
                return;
            }
            _run.CountFrom = c;
            Raise("countfrom");
        }

        // the panel's buttons write the pattern a letter at a time
        public void AddToOrder(int letter)
        {
            SetPattern(PathPanels.AddLetter(_run.Pattern, letter));
        }

        public void BackOrder()
        {
            SetPattern(PathPanels.Back(_run.Pattern));
        }

        // the clicked point's place along the line
        public double CountPointMm { get { return _run.CountPointMm; } }

        public void SetCountPoint(double mm)
        {
            // No equality check here: clicking the same point again must still raise "countpoint",
            // because the click ends Live's wait.
            _run.CountPointMm = mm;   // every click, no guard: a clicked plant is new news
            Raise("countpoint");
        }


        // what the letter stands for: a type's key, "" when none is picked yet
        public string LetterKey(int letter) { return _run.LetterKey(letter); }

        public void SetLetter(int letter, string typeKey)
        {
            // Letter 0 (A) is the run's own plant, so only 1..3 map onto Letters[0..2]; anything
            // else is ignored.
            if (letter < 1 || letter > 3)
            {
                return; // only B to D take a type here
            }
            typeKey = typeKey ?? "";
            if (_run.Letters[letter - 1] == typeKey)
            {
                return;
            }
            _run.Letters[letter - 1] = typeKey;
            Raise("letters");
        }

        public RunRule ToRule()
        {
            var r = _run.Copy(); // rhythm and pattern ride along
            r.SpacingMm = SpacingMm;
            r.Ends = Ends;
            if (_cursor)
            {
                // The count is cleared only in the copy: the remembered _run.Count and _countN
                // stay, so leaving the cursor mode has nothing to restore.
                r.Count = 0; // never a by-count and a cursor mode at once
                r.ReachMm = Math.Max(0, _run.ReachMm);
            }
            else
            {
                // -1 is the mark Take reads as "not in cursor mode"; 0 would read as a cursor run
                // with no reach.
                r.ReachMm = -1; // not in cursor mode
                r.FromEnd = false;
            }
            return r;
        }

        public bool ByCursor { get { return _cursor; } }

        public void SetByCursor(bool on)
        {
            if (on == _cursor) return;
            _cursor = on;
            if (on) _run.Count = 0; // one mode at a time
            Raise("bymode");
        }

        // the cursor's distance, kept in step while the cursor mode is on
        public void FollowReach(double mm)
        {
            _run.ReachMm = Math.Max(0, mm);
        }

        // the distance measured from the line's far end
        public void FollowFromEnd(bool on)
        {
            _run.FromEnd = on;
        }

        // by count: the run plants the line at both ends with that many
        public bool ByCount { get { return _run.Count >= 2; } }

        /// <summary>
        /// While no count holds the run, this gives the remembered count, so the box keeps its
        /// number: 15 until one is typed.
        /// </summary>
        public int CountN { get { return _run.Count >= 2 ? _run.Count : _countN; } }

        public void SetByCount(bool on)
        {
            // Turning the count on while the cursor mode holds must still go through, so the early
            // return needs both that ByCount already matches and that the cursor mode is off.
            if (on == ByCount && (!on || !_cursor))
            {
                return;
            }
            if (on) _cursor = false; // one mode at a time

            if (on && !Even)
            {
                // SetEven comes before the count is written, so listeners to "even" see Fit before
                // "bymode" arrives.
                SetEven(true); // a count plants both ends
            }
            // Count 0 means no count; 2 or more means the count holds the run. The typed count is
            // kept in _countN, so it comes back on the next switch on.
            _run.Count = on ? _countN : 0;
            Raise("bymode");
        }

        // a typed count: the run follows it while the count holds the line
        public void SetCountN(int n)
        {
            // Clamped to 2..9999: one plant can't plant both ends, and 9999 keeps the count box
            // within its width.
            n = Math.Max(2, Math.Min(9999, n));
            if (n == CountN)
            {
                return;
            }
            _countN = n;
            if (_run.Count >= 2)
            {
                _run.Count = n;
            }
            Raise("countn");
        }

        // a placed run's real count, without raising
        public void FollowCount(int n)
        {
            // A placed run's count below 2 can't hold both ends, so it is ignored and the
            // remembered count stays.
            if (n < 2)
            {
                return;
            }
            _countN = n;
            if (_run.Count >= 2)
            {
                _run.Count = n;
            }
        }

        // the selected run takes over the panel
        public void Take(RunRule r)
        {
            if (r == null)
            {
                return;
            }
            _run = r.Copy();
            // A ReachMm of 0 or more marks a cursor run and -1 any other, as ToRule writes it;
            // this reads that mark back.
            _cursor = r.ReachMm >= 0; // the run names its own mode
            // A count run outside the cursor mode plants both ends, so it lands on Fit whatever
            // Ends it holds.
            if (r.Ends == RunEnds.Fit || (r.Count >= 2 && !_cursor))
            {
                SetEven(true);
            }
            else
            {
                _notFit = r.Ends;
                SetEven(false);
            }
            if (r.SpacingMm > 0)
            {
                // Follow, not SetSpacing: taking a run over isn't a user edit, so it claims no
                // provenance and raises no spacing change.
                Follow(r.SpacingMm);
            }
        }

        public double SpacingMm { get { return _mm; } }
        public bool Even { get { return _even; } }
        public string From { get { return _from; } }

        // a user edit: remember where it came from
        public void SetSpacing(double mm, string from)
        {
            // Zero, negative and NaN all fail this test and are dropped, so the spacing always
            // stays positive.
            if (!(mm > 0))
            {
                return;
            }
            _from = from == null ? "" : from;
            // The same spacing from a new field still raises "from", so the panel can move its
            // provenance mark without a spacing change.
            if (Math.Abs(mm - _mm) < 1e-9)
            {
                Raise("from");
                return;
            }
            _mm = mm;
            Raise("spacing");
        }

        // a follow (like another run's spacing copied in): no provenance claimed
        public void Follow(double mm)
        {
            if (mm > 0)
            {
                _mm = mm;
                _from = "";
            }
        }

        public void SetEven(bool on)
        {
            if (on == _even)
            {
                return;
            }
            _even = on;
            Raise("even");
        }

        // the view adds or removes a plant: dir +1 or -1
        public int CountStep { get; private set; }
        public void StepCount(int dir)
        {
            CountStep = dir;
            Raise("count");
        }

        public PathValues Copy()
        {
            var c = new PathValues { _mm = _mm, _even = _even, _from = _from };
            CopyRun(c);
            return c;
        }

        /// <summary>
        /// Copies the run plus the remembered choices, so a copy's Ends and CountN answer as the
        /// source's would, even after modes change.
        /// </summary>
        void CopyRun(PathValues to)
        {
            to._run = _run.Copy();
            to._notFit = _notFit;
            to._countN = _countN;
            to._cursor = _cursor;
        }

        private RunRule _run = new RunRule();
        private RunEnds _notFit = RunEnds.Half; // the remembered ends other than Fit
        private int _countN = PathValues.DefaultCount; // the count, remembered while not in count mode
        private bool _even = true;
        private string _from = "";
    }

    // the point panel's values: where along a line, its offset, the distance and angle,
    // how it is measured, whether the base follows, which way the plants face.
    public sealed class PlaceValues : WayValues
    {
        public const double DefaultDistanceMm = 3000;

        private PlaceWhere _where;
        private double _chain;
        private double _off;
        private bool _remove;
        private double _dist = 3000;
        private double _angle = double.NaN;
        private PointMeasure _measure;
        private bool _follows;

        public PlaceWhere Where { get { return _where; } }

        public void SetWhere(PlaceWhere w)
        {
            if (w == _where)
            {
                return;
            }
            _where = w;
            Raise("where");
        }

        public double ChainageMm { get { return _chain; } }

        public void SetChainage(double mm)
        {
            mm = Math.Max(0, mm);
            if (Math.Abs(mm - _chain) < 1e-9)
            {
                return;
            }
            _chain = mm;
            Raise("chainage");
        }

        public double OffsetMm { get { return _off; } }

        public void SetOffset(double mm)
        {
            mm = Math.Max(0, mm);
            if (Math.Abs(mm - _off) < 1e-9)
            {
                return;
            }
            _off = mm;
            Raise("offset");
        }

        public bool RemoveDots { get { return _remove; } }

        public void SetRemoveDots(bool on)
        {
            if (on == _remove)
            {
                return;
            }
            _remove = on;
            Raise("dots");
        }

        public double DistanceMm { get { return _dist; } }

        public void SetDistance(double mm)
        {
            mm = Math.Max(0, mm);
            if (Math.Abs(mm - _dist) < 1e-9)
            {
                return;
            }
            _dist = mm;
            Raise("distance");
        }

        // NaN: the line's own angle
        public double AngleDeg { get { return _angle; } }
        public bool AngleTyped { get { return !double.IsNaN(_angle); } }

        public void SetAngle(double deg)
        {
            // NaN passes through un-normalised: it means "the line's own angle", so the two NaN
            // checks below stand in for ==, which never holds for NaN.
            if (!double.IsNaN(deg)) deg = FromPoint.Norm(deg);
            if (double.IsNaN(deg) && double.IsNaN(_angle)) return;
            // Compared only after normalising, so 370 and 10 count as the same angle if Norm folds
            // them together.
            if (!double.IsNaN(deg) && !double.IsNaN(_angle) && Math.Abs(deg - _angle) < 1e-9) return;
            _angle = deg;
            Raise("angle");
        }

        public PointMeasure Measure { get { return _measure; } }

        public void SetMeasure(PointMeasure m)
        {
            if (m == _measure)
            {
                return;
            }
            _measure = m;
            Raise("measure");
        }

        // whether the base symbol turns with the point too
        public bool BaseFollows { get { return _follows; } }

        public void SetBaseFollows(bool on)
        {
            if (on == _follows)
            {
                return;
            }
            _follows = on;
            Raise("base");
        }

        private PointFacing _facing;

        // which way a point's plants face
        public PointFacing Facing { get { return _facing; } }

        public void SetFacing(PointFacing f)
        {
            if (f == _facing)
            {
                return;
            }
            _facing = f;
            Raise("pfacing");
        }

        public PlaceValues Copy()
        {
            return new PlaceValues
            {
                _where = _where,
                _chain = _chain,
                _off = _off,
                _remove = _remove,
                _dist = _dist,
                _angle = _angle,
                _measure = _measure,
                _follows = _follows,
                _facing = _facing
            };
        }
    }
}
