using System;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    public static class PaperDoors
    {
        public const string Prefix = "paper:";
        public const string OpenCommand = "LSLENS";
        public const string TagAllWords = "See Them on Their Sheet: " + OpenCommand;
        public const string LineWord = "See on Paper";
        public const string BeforePlotWord = "See It on Paper";
        public const string ShowWord = "Show";

        // Marks a door's tail as the name of a Layout rather than a spot.
        private const string SheetHead = "sheet:";

        /// <summary>
        /// A door to a spot: "paper:" + path + "|" + x + "," + y, each number round-trip ("R") and
        /// invariant so a comma decimal never splits it; e.g. path "a.dwg", 1.5, 2 gives
        /// "paper:a.dwg|1.5,2".
        /// </summary>
        public static string For(string path, double x, double y)
        {
            return Prefix + path + "|" +
                   x.ToString("R", CultureInfo.InvariantCulture) + "," +
                   y.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A door to the drawing alone: the bar with nothing after it, which Parse reads as a path
        /// with no spot.
        /// </summary>
        public static string ForView(string path)
        {
            return Prefix + path + "|";
        }

        // The same address, plus the name of the Layout the problem is
        // seen on, so the lens may go straight to it.
        public static string ForSheet(string path, string sheet)
        {
            return Prefix + path + "|" + SheetHead + sheet;
        }

        /// <summary>
        /// Reads a door and drops any Layout name it carries.
        /// </summary>
        public static bool Parse(string door, out string path, out bool hasSpot,
                                 out double x, out double y)
        {
            string sheet;
            return Parse(door, out path, out hasSpot, out x, out y, out sheet);
        }

        /// <summary>
        /// The same reading, and where the door names a Layout the lens is
        /// to be thrown open on.
        /// </summary>
        public static bool Parse(string door, out string path, out bool hasSpot,
                                 out double x, out double y, out string sheet)
        {
            // Every out is set first, so a refused door still leaves path "", no spot, 0, 0 and no
            // sheet.
            path = "";
            hasSpot = false;
            x = y = 0;
            sheet = null;
            if (door == null || !door.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            string rest = door.Substring(Prefix.Length);
            // The last bar splits path from tail, so a path that itself holds a bar still comes
            // back whole.
            int sep = rest.LastIndexOf('|');
            // No bar at all is still a door: the whole rest is the path.
            if (sep < 0) { path = rest; return true; }
            path = rest.Substring(0, sep);
            string spot = rest.Substring(sep + 1);
            if (spot.StartsWith(SheetHead, StringComparison.Ordinal))
            {
                sheet = spot.Substring(SheetHead.Length);
                // "sheet:" with nothing after it names no Layout.
                if (sheet.Length == 0) sheet = null;
                return true;
            }
            // A tail that is not exactly two invariant numbers still returns true, only with
            // hasSpot false; the view door's empty tail lands here.
            string[] xy = spot.Split(',');
            if (xy.Length == 2 &&
                double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                hasSpot = true;
            return true;
        }

        public static readonly string SeeThemWords =
            "As It Prints marks them on the sheet: its button on " + Brand.TabSheets +
            " ▸ Print, or " + OpenCommand;
    }

    /// <summary>
    /// One thing the paper has to say about the landscape: a pair of
    /// tags touching, one too close to another, a tag laid with no clear
    /// spot, a tag whose leader is drawn past its limit, a text too small
    /// to print, or a hatch that prints a grey instead of its pattern.
    ///
    /// <para><see cref="At"/> is in the drawing's own units, the same
    /// space a tag's Quad and a hatch's loops live in; a caller that
    /// wants a paper position converts it through PaperLayer.ToPaper.</para>
    /// </summary>
    public sealed class PaperProblem
    {
        public PaperProblemKind Kind;
        public Core.Lay.LayPt At;
        public System.Collections.Generic.List<Core.Lay.LayPt[]> Loops;
        public int Number;
        public SheetRow Row;
        public string Words = "";
        public string Tip = "";

        /// <summary>
        /// The number behind a problem, already in the words the reader
        /// sees - "0.7 mm High", "Lines 0.4 mm Apart" - and "" where there
        /// is no single number to give. It follows the words in
        /// <see cref="Said"/>.
        /// </summary>
        public string Measure = "";

        /// <summary>
        /// What the row says everywhere it is printed: the words, then the
        /// size where there is one.
        /// </summary>
        public string Said
        {
            get { return string.IsNullOrEmpty(Measure) ? Words : Words + " · " + Measure; }
        }

        // Red where two tags touch - nothing legible is possible - and
        // amber for everything else.
        public bool Red { get { return Kind == PaperProblemKind.Touching; } }

        // The handles of the tags or the table the problem is a matter of:
        // both tags of a pair, the one tag otherwise, a text's source, or a
        // hatch's table.
        public System.Collections.Generic.List<string> Handles =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// The stable part of a problem's answer, for telling one record
        /// from another where the words and the place are the same: a
        /// hatch sets this to its table and to its count in that table.
        /// "" everywhere else: for those the place IS the identity.
        /// </summary>
        public string Key = "";

        /// <summary>
        /// At is in drawing units here, not paper mm.
        /// </summary>
        public override string ToString() { return Words + " @ " + At; }
    }

    /// <summary>
    /// One put of a problem for the lens to draw: the paper-mm place of
    /// the mark and, for a hatch, its loops on paper. An empty
    /// <see cref="LoopsMm"/> draws a single mark.
    /// </summary>
    public sealed class PaperMark
    {
        public Core.Lay.LayPt AtMm;
        public string Words = "";
        public bool Red;
        public PaperProblem Problem;
        public System.Collections.Generic.List<Core.Lay.LayPt[]> LoopsMm;
    }

    public static class PaperProblems
    {
        // The least a legible text may be once PRINTED: ISO 3098 makes
        // 1.8 mm the smallest character size a plan uses.
        public const double SmallestTextMm = 1.8;

        // Where a hatch's lines stop reading as a pattern and print as a
        // grey.
        public const double GreyBelowMm = 0.5;

        // How close two problems of one kind must lie, in paper mm, to be
        // one and the same entry in the list.
        public const double MergeMm = 3.0;
        public const double Most = 200;

        public const string SmallTextWords = "Text Under 1.8 mm";
        public const string GreyHatchWords = "Hatch Prints Grey";

        /// <summary>
        /// Brings each problem onto paper through the first model layer that shows it, and keeps it
        /// only where its mark falls within the look rectangle, half-widths in paper mm. A problem
        /// gives at most one mark.
        /// </summary>
        public static System.Collections.Generic.List<PaperMark> Marks(
            System.Collections.Generic.IList<PaperProblem> list,
            System.Collections.Generic.IList<PaperLayer> layers,
            Core.Lay.LayPt look, double halfWmm, double halfHmm)
        {
            var marks = new System.Collections.Generic.List<PaperMark>();
            if (list == null || layers == null) return marks;
            foreach (var p in list)
            {
                if (p == null) continue;
                foreach (var l in layers)
                {
                    // Layers with no Index or not on Model cannot place a problem.
                    if (l == null || l.Index == null || !l.Model) continue;
                    Core.Lay.LayPt at = l.ToPaper(p.At);
                    if (p.Loops != null && p.Loops.Count > 0)
                    {
                        // A problem with loops is drawn with its loops, each
                        // brought onto paper; it is kept only where the loops
                        // reach into the view and, on a clipped layer, into
                        // the clip.
                        var loops = p.Loops.Where(x => x != null && x.Length >= 2)
                            .Select(x => x.Select(l.ToPaper).ToArray()).ToList();
                        double minX = double.MaxValue, minY = double.MaxValue,
                               maxX = double.MinValue, maxY = double.MinValue;
                        foreach (var loop in loops)
                            foreach (var w in loop)
                            {
                                minX = Math.Min(minX, w.X); minY = Math.Min(minY, w.Y);
                                maxX = Math.Max(maxX, w.X); maxY = Math.Max(maxY, w.Y);
                            }
                        // The loops' paper box lying wholly outside the look ends the search for
                        // this problem: no later layer is tried.
                        if (loops.Count == 0 ||
                            maxX < look.X - halfWmm || minX > look.X + halfWmm ||
                            maxY < look.Y - halfHmm) break;
                        if (minY > look.Y + halfHmm) break;
                        // A clip needs three points to be a polygon; missing the clip tries the
                        // next layer instead.
                        if (l.Clip != null && l.Clip.Count >= 3 &&
                            !loops.Any(lp => lp.Any(v => Core.Lay.LayMath.Inside(l.Clip, v)))) continue;
                        marks.Add(new PaperMark { AtMm = at, Words = p.Words, Red = p.Red,
                                                  Problem = p, LoopsMm = loops });
                        break;
                    }
                    // A point problem outside this layer's clip tries the next layer; one outside
                    // the look ends the search.
                    if (l.Clip != null && l.Clip.Count >= 3 && !Core.Lay.LayMath.Inside(l.Clip, at)) continue;
                    if (Math.Abs(at.X - look.X) > halfWmm || Math.Abs(at.Y - look.Y) > halfHmm) break;
                    marks.Add(new PaperMark { AtMm = at, Words = p.Words, Red = p.Red, Problem = p });
                    break;
                }
            }
            return marks;
        }

        private static string Mm(double v)
        {
            // Two decimals under 10 mm, one above: 0.75 gives "0.75 mm", 12.34 gives "12.3 mm".
            return v.ToString(v < 10 ? "0.##" : "0.#", Inv) + " mm";
        }

        /// <summary>
        /// The apart-spacing of a hatch: the tightest of its families'
        /// offsets between neighbouring lines, in paper mm. 0 = no
        /// readable spacing.
        /// </summary>
        public static double HatchSpacingMm(
            System.Collections.Generic.IList<Core.Lay.PatFamily> fams, double paperMmPerUnit)
        {
            // A scale that is zero, negative or NaN yields 0, read as no spacing.
            if (fams == null || fams.Count == 0 || !(paperMmPerUnit > 0)) return 0;
            double spMin = double.MaxValue;
            foreach (var f in fams)
            {
                // Dy is taken as the offset between a family's neighbouring lines; a family at or
                // near zero spacing is ignored, not counted as the tightest.
                double perp = Math.Abs(f.Dy);
                if (perp > 1e-12 && perp < spMin) spMin = perp;
            }
            // E.g. offsets 2 and 0.5 units at 0.8 mm per unit give 0.4 mm.
            return spMin != double.MaxValue ? spMin * paperMmPerUnit : 0;
        }

        /// <summary>
        /// The problems the paper shows at <paramref name="paperMmPerUnit"/>
        /// paper mm per drawing unit, merged within <see cref="MergeMm"/>
        /// paper mm.
        /// </summary>
        public static System.Collections.Generic.List<PaperProblem> From(
            System.Collections.Generic.IList<TagSpacing.Tag> tags, TagSpacing.Verdict v,
            System.Collections.Generic.IEnumerable<PaperPrim> prims, double paperMmPerUnit)
        {
            var all = new System.Collections.Generic.List<PaperProblem>();
            // A missing or non-positive scale is taken as 1 mm per unit, so sizes and the merge
            // reach stay finite.
            double s = paperMmPerUnit > 0 ? paperMmPerUnit : 1;

            if (v != null)
            {
                foreach (var p in v.Touch)
                {
                    all.Add(new PaperProblem { Kind = PaperProblemKind.Touching,
                                               At = new Core.Lay.LayPt(p.X, p.Y),
                                               Words = "Touching",
                                               Tip = Names(tags, p) + ": " + TagSpacing.Words(p),
                                               Handles = HandlesOf(tags, p.A, p.B) });
                }
                foreach (var p in v.Close)
                {
                    // The index checks keep a short Touching array from throwing; a pair whose
                    // both tags touch is already listed as Touching.
                    if (p.A < v.Touching.Length && p.B < v.Touching.Length &&
                        v.Touching[p.A] && v.Touching[p.B]) continue;   // a touch, already named
                    all.Add(new PaperProblem { Kind = PaperProblemKind.TooClose,
                                               At = new Core.Lay.LayPt(p.X, p.Y),
                                               Words = "Too Close" + (p.Mm > 0 ? " · " + Mm(p.Mm) : ""),
                                               Tip = Names(tags, p) + ": " + TagSpacing.Words(p),
                                               Measure = MeasureWords(PaperProblemKind.TooClose,
                                                                      p.Mm, p.LimitMm),
                                               Handles = HandlesOf(tags, p.A, p.B) });
                }
                // Tags with no clear spot are listed under TooClose; one with neither quad nor
                // arrow is skipped as nothing to point at.
                foreach (int i in v.Alone)
                {
                    Core.Lay.LayPt at;
                    if (!Centre(tags, i, out at)) continue;
                    all.Add(new PaperProblem { Kind = PaperProblemKind.TooClose,
                                               At = at,
                                               Words = "Too Close",
                                               Tip = Name(tags, i) + ": laid where there was no clear spot",
                                               Measure = "No Clear Spot",
                                               Handles = HandlesOf(tags, i) });
                }
                for (int i = 0; i < v.TooLong.Length; i++)
                {
                    if (!v.TooLong[i]) continue;
                    if (i < v.Touching.Length && v.Touching[i]) continue;       // the mightier fault
                    Core.Lay.LayPt at;
                    if (!Centre(tags, i, out at)) continue;
                    string why = tags[i] != null ? tags[i].LongWords : null;
                    all.Add(new PaperProblem { Kind = PaperProblemKind.LeaderTooLong,
                                               At = at,
                                               Words = "Leader Too Long",
                                               Tip = Name(tags, i) + (!string.IsNullOrEmpty(why)
                                                   ? ": " + why : ": its leader past Leader Length"),
                                               Measure = LeaderMeasure(why),
                                               Handles = HandlesOf(tags, i) });
                }
            }

            // Each drawn thing once, however many Layouts delivered it;
            // masked ones are left out.
            if (prims != null)
            {
                var count = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                var seen = new System.Collections.Generic.HashSet<PaperPrim>();
                foreach (var p in prims)
                {
                    // Masked prims and a prim already seen by reference are skipped, so a prim
                    // delivered by several Layouts counts once.
                    if (p == null || p.Mask || !seen.Add(p)) continue;
                    if (p.Kind == PaperKind.Text && p.Height > 0)
                    {
                        // E.g. 2.5 units high at 0.5 mm per unit prints 1.25 mm, under 1.8, and is
                        // flagged; the 1e-6 lets exactly 1.8 pass.
                        double high = p.Height * s;
                        if (high >= SmallestTextMm - 1e-6) continue;
                        all.Add(new PaperProblem { Kind = PaperProblemKind.SmallText,
                                                   At = p.At, Words = SmallTextWords,
                                                   Tip = "\"" + Trim(p.Text) + "\" is " + Mm(high) +
                                                         " on paper, under ISO 3098's 1.8 mm",
                                                   Measure = MeasureWords(PaperProblemKind.SmallText,
                                                                          high, SmallestTextMm),
                                                   Handles = !string.IsNullOrEmpty(p.Source)
                                                             ? new System.Collections.Generic.List<string> { p.Source }
                                                             : new System.Collections.Generic.List<string>() });
                    }
                    else if (p.Kind == PaperKind.Hatch && p.Families != null)
                    {
                        // Key: the table and the hatch's count in it, so two
                        // hatches of one table with the same words and place
                        // stay two records.
                        string table = p.Source ?? "";
                        int n;
                        // The count is bumped before the spacing test, so a hatch's number in its
                        // table stays the same whether or not earlier hatches were flagged.
                        count.TryGetValue(table, out n);
                        count[table] = n + 1;
                        double apart = HatchSpacingMm(p.Families, s);
                        // < GreyBelowMm: at exactly 0.5 mm the lines do
                        // NOT run together.
                        if (apart <= 0 || apart >= GreyBelowMm - 1e-9) continue;
                        all.Add(new PaperProblem { Kind = PaperProblemKind.GreyHatch,
                                                   At = new Core.Lay.LayPt(
                                                       (p.X0 + p.X1) / 2, (p.Y0 + p.Y1) / 2),
                                                   Words = GreyHatchWords,
                                                   Tip = p.Laid
                                                   ? "laid at true size: the real joints " + Mm(apart) +
                                                     " apart on paper — the paving as built, never scaled"
                                                   : "its lines " + Mm(apart) +
                                                     " apart on paper: they run together into a grey",
                                                   Measure = MeasureWords(PaperProblemKind.GreyHatch, apart,
                                                                          GreyBelowMm),
                                                   Loops = p.Loops == null ? null
                                                       : p.Loops.Where(l => l != null && l.Count >= 3)
                                                                .Select(l => l.ToArray()).ToList(),
                                                   Handles = p.Nested || table.Length <= 0
                                                       ? new System.Collections.Generic.List<string>()
                                                       : new System.Collections.Generic.List<string>{ table },
                                                   Key = table.Length > 0
                                                       ? table + "#" + n.ToString(Inv) : "" });
                    }
                }
            }
            // MergeMm is in paper mm and the records in drawing units: at 0.5 mm per unit, 3 mm
            // becomes a 6-unit reach.
            return Merge(all, MergeMm / s);
        }

        // Two records of one kind within reach of each other are one
        // entry; records with loops are kept once per key. Kinds go in a
        // fixed order, and the list stops at Most.
        public static System.Collections.Generic.List<PaperProblem> Merge(
            System.Collections.Generic.IList<PaperProblem> all, double reach)
        {
            var kept = new System.Collections.Generic.List<PaperProblem>();
            // This order puts Touching first, so when Most cuts the list the worst kinds survive.
            foreach (var kind in new[] { PaperProblemKind.Touching, PaperProblemKind.TooClose,
                                         PaperProblemKind.LeaderTooLong,
                                         PaperProblemKind.SmallText,
                                         PaperProblemKind.GreyHatch })
            {
                var of = new System.Collections.Generic.List<PaperProblem>();
                var keys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (var p in all)
                    if (p != null && p.Kind == kind)
                    {
                        if (p.Loops != null && p.Loops.Count > 0)
                        {
                            // A record with loops is merged by its key only,
                            // never by where it happens to lie.
                            if (p.Key.Length <= 0 || keys.Add(p.Key)) of.Add(p);
                        }
                        else if (!of.Any(x => (x.Loops == null || x.Loops.Count == 0) &&
                                              (x.At - p.At).Length <= reach)) of.Add(p);
                    }
                // Most caps the whole list across kinds, not each kind.
                foreach (var p in of)
                    if (kept.Count < Most) kept.Add(p);
            }
            return kept;
        }

        /// <summary>
        /// How many of the found problems sit inside a rectangle,
        /// inclusive.
        /// </summary>
        public static int Within(System.Collections.Generic.IList<PaperProblem> list,
                                 double x0, double y0, double x1, double y1)
        {
            if (list == null) return 0;
            int n = 0;
            foreach (var p in list)
                if (p != null && p.At.X >= x0 && p.At.X <= x1 && p.At.Y >= y0 && p.At.Y <= y1) n++;
            return n;
        }

        /// <summary>
        /// A found list with the part showing NOW in front of the rest,
        /// both in order, so the problems you can see come first.
        /// </summary>
        public static System.Collections.Generic.List<PaperProblem> HereFirst(
            System.Collections.Generic.IList<PaperProblem> list,
            double x0, double y0, double x1, double y1)
        {
            var r = new System.Collections.Generic.List<PaperProblem>();
            if (list == null) return r;
            Func<PaperProblem, bool> inside = p => p.At.X >= x0 && p.At.X <= x1 &&
                                                   p.At.Y >= y0 && p.At.Y <= y1;
            // Both passes keep the list's own order; nulls are dropped.
            r.AddRange(list.Where(p => p != null && inside(p)));
            r.AddRange(list.Where(p => p != null && !inside(p)));
            return r;
        }

        // A tag's centre: its drawn quad where it has one, else its leader
        // tip. Neither, and there is nothing to point at.
        private static bool Centre(System.Collections.Generic.IList<TagSpacing.Tag> tags, int i,
                                   out Core.Lay.LayPt at)
        {
            at = new Core.Lay.LayPt(0, 0);
            if (tags == null || i < 0 || i >= tags.Count || tags[i] == null) return false;
            var q = tags[i].Quad;
            if (q != null && q.Length >= 8)
            {
                // The quad holds four corners as x,y pairs; their mean is the centre.
                at = new Core.Lay.LayPt((q[0] + q[2] + q[4] + q[6]) / 4,
                                        (q[1] + q[3] + q[5] + q[7]) / 4);
                return true;
            }
            if (tags[i].HasArrow) { at = new Core.Lay.LayPt(tags[i].Ax, tags[i].Ay); return true; }
            return false;
        }

        private static string Name(System.Collections.Generic.IList<TagSpacing.Tag> tags, int i)
        {
            if (tags == null || i < 0 || i >= tags.Count || tags[i] == null) return "a tag";
            return string.IsNullOrEmpty(tags[i].Name) ? "a tag" : tags[i].Name;
        }

        private static string Names(System.Collections.Generic.IList<TagSpacing.Tag> tags, TagSpacing.Pair p)
        {
            return Name(tags, p.A) + " and " + Name(tags, p.B);
        }

        // The handles of a problem's tags, each once. A tag without a
        // handle is simply not offered.
        private static System.Collections.Generic.List<string> HandlesOf(
            System.Collections.Generic.IList<TagSpacing.Tag> tags, params int[] idx)
        {
            var r = new System.Collections.Generic.List<string>();
            if (tags == null) return r;
            foreach (int i in idx)
            {
                if (i < 0 || i >= tags.Count || tags[i] == null) continue;
                string h = tags[i].Handle;
                if (!string.IsNullOrEmpty(h) && !r.Contains(h)) r.Add(h);
            }
            return r;
        }

        /// <summary>
        /// The value a problem was found to be, in the words the row shows
        /// - "0.7 mm High", "Lines 0.4 mm Apart", "Under Your 1.5 mm",
        /// "242 mm Long · Past Your 135 mm" - and "" when there is no size
        /// to give.
        /// </summary>
        public static string MeasureWords(PaperProblemKind kind, double mm, double limitMm)
        {
            switch (kind)
            {
                case PaperProblemKind.GreyHatch:
                    return mm > 0 ? "Lines " + Mm(mm) + " Apart" : "";
                case PaperProblemKind.SmallText:
                    return mm > 0 ? Mm(mm) + " High" : "";
                case PaperProblemKind.TooClose:
                    return limitMm > 0 ? "Under Your " + Mm(limitMm) : "";
                case PaperProblemKind.LeaderTooLong:
                    return mm > 0 ? Mm(mm) + " Long" +
                           (limitMm > 0 ? " · Past Your " + Mm(limitMm) : "") : "";
                default:
                    return "";
            }
        }

        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        // The stored long-way sentences name their lengths in millimetres
        // - "its leader of 242 mm is beyond your 135 mm" - so the leader
        // and its limit are recovered from those words. A sentence without
        // a number carries "" through.
        public static string LeaderMeasure(string longWords)
        {
            if (string.IsNullOrEmpty(longWords)) return "";
            var m = System.Text.RegularExpressions.Regex.Matches(longWords, @"(\d+(?:\.\d+)?)\s*mm");
            if (m.Count >= 1)
            {
                double leader, limit;
                if (double.TryParse(m[0].Groups[1].Value, System.Globalization.NumberStyles.Float, Inv, out leader))
                {
                    // The second number is the limit; a sentence with one number gives the length
                    // alone, e.g. "242 mm Long".
                    double randnauf = m.Count >= 2 &&
                        double.TryParse(m[1].Groups[1].Value, System.Globalization.NumberStyles.Float, Inv, out limit)
                        ? limit : 0;
                    return MeasureWords(PaperProblemKind.LeaderTooLong, leader, randnauf);
                }
            }
            return "";
        }

        private static string Trim(string s)
        {
            s = (s ?? "").Replace("\n", " ").Trim();
            // Over 24 characters keeps 23 and an ellipsis, so the result is at most 24.
            return s.Length > 24 ? s.Substring(0, 23) + "…" : s;
        }
    }
}
