/*
 * Turns placed plaza furniture into Problem rows for three checks: seating with back and arms plus
 * seat heights, footings too close to a tree trunk, and part checks outside their range. Each
 * check runs in two steps. A finder (Mix, Trunks or Parts) filters the pieces and drops any tagged
 * Keep As Is for that check, and a row builder (MixRow, TrunkRow or PartsRow) then writes the row
 * text and its door strings. A door string is a "sizes:" verb followed by comma-joined handles,
 * and the Keep As Is door puts the keep word and a "|" ahead of the handles. The trunk check also
 * works out a move vector for each piece, packs it into its door and reads it back with
 * ParseMoves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Parts
{
    /// Three checks on the placed furniture, each read out as a Problem row: Seating for Everyone,
    /// Furniture Too Close to a Trunk, and Parts Outside Their Range. Pieces tagged Keep As Is
    /// (LSFIXKEEP) for a check are left out of it.
    public static class PlazaChecks
    {
        /// <summary>
        /// Numbers in the row text and door strings are written and parsed in the invariant
        /// culture, so a move written as 0.5 is never read back under a decimal comma.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        // LSFIXKEEP's keys
        public const string KeyMix = "sizes:mix";
        public const string KeyTrunk = "sizes:trunk";
        public const string KeyParts = "sizes:parts";
        public const string KeepMix = "mix";
        public const string KeepTrunk = "trunk";
        public const string KeepParts = "parts";

        static string N(int n) { return n.ToString(Inv); }
        /// <summary>
        /// Drops null and empty handles and repeats, keeping the first order, and joins the rest
        /// with commas; a null list gives an empty string.
        /// </summary>
        static string Join(IEnumerable<string> h)
        {
            return string.Join(",", (h ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray());
        }
        /// <summary>
        /// A zero or negative scale is treated as 1, so the model length is passed on unscaled
        /// rather than as zero.
        /// </summary>
        public static string Len(double du, double mmPerU)  // a length in model units, said in the drawing's units
        {
            return Types.MadeUnits.Said(du * (mmPerU > 0 ? mmPerU : 1));
        }
        static string Title(PlazaPiece p)  // the name and the size together, the way the rows say a kind
        {
            return (p.ItemName + " " + p.SizeWords).Trim();
        }

        // Seating for Everyone. Of the placed seating whose mix was read, the Code Profile's share asks
        // how many have back and arms; seats held to the height range that sit outside it are listed too.
        public sealed class MixFinding
        {
            /// <summary>
            /// Judged counts only pieces whose seat mix was read; NoParts counts pieces with no
            /// reading that carry SeatNoParts, and they are kept out of Judged and Asks.
            /// </summary>
            public int Judged, WithBoth, Asks, NoParts;
            public double Share;
            /// <summary>
            /// True only when fewer seats than asked have both back and arms and at least one seat
            /// without them is not kept as is.
            /// </summary>
            public bool Short;
            public bool Any { get { return Short || Heights.Count > 0; } }
            /// <summary>
            /// Holds every judged seat lacking back and arms, kept ones included; the kept filter
            /// only decides Short.
            /// </summary>
            public List<PlazaPiece> Without = new List<PlazaPiece>();
            public List<HeightLine> Heights = new List<HeightLine>();
        }
        // the seats held to the Code Profile's height range that sit outside it, one line to a size
        public sealed class HeightLine
        {
            /// <summary>
            /// Taken from the first piece of the group, since the group key is the size and its
            /// title.
            /// </summary>
            public double SeatHeightMm;
            public string Words = "";
            public List<PlazaPiece> Pieces = new List<PlazaPiece>();
        }

        // only benches and chairs (or seats of no stated kind) are held to the seated height range
        public static bool HeightJudged(SeatReading s)
        {
            // A null reading is not judged. Otherwise only a blank kind, "bench" or "chair" is
            // judged, in any letter case, so a "stool" is skipped.
            if (s == null || s.Mix == SeatMix.Perch) return false;   // a perch is not held to the seated range
            string k = (s.Kind ?? "").ToLowerInvariant();
            return k == "" || k == "bench" || k == "chair";
        }

        /// <summary>
        /// Counts the judged seats, works out how many the share asks for, and groups out-of-range
        /// seat heights by size. The share is a fraction, so 0.3 asks for 30 %. loMm and hiMm bound
        /// the allowed seat height, and a height of zero or less is not judged.
        /// </summary>
        public static MixFinding Mix(IEnumerable<PlazaPiece> pieces, double share, double loMm, double hiMm)
        {
            MixFinding f = new MixFinding { Share = share };
            List<PlazaPiece> placed = (pieces ?? Enumerable.Empty<PlazaPiece>()).ToList();
            // Counted before the judged filter, so seats with no parts still get their sentence in
            // the row text.
            f.NoParts = placed.Count(p => p.Seat == null && p.SeatNoParts);
            List<PlazaPiece> judged = placed.Where(p => p.Seat != null).ToList();
            f.Judged = judged.Count;
            // With nothing judged the finding keeps Asks at 0 and Short false, so only NoParts is
            // set and MixRow writes no row.
            if (judged.Count == 0) return f;             // no seating could be read
            f.WithBoth = judged.Count(p => p.Seat.Mix == SeatMix.BackAndArms);
            // Rounds up, so 7 seats at share 0.3 give 2.1, which becomes 3. The small epsilon
            // stops a product that lands a hair above a whole number from asking one seat more.
            f.Asks = share > 0 ? (int)Math.Ceiling(judged.Count * share - 1e-9) : 0;
            f.Without = judged.Where(p => p.Seat.Mix != SeatMix.BackAndArms).ToList();
            f.Short = f.WithBoth < f.Asks && f.Without.Any(p => !FurnRows.Keeps(p.Tags, KeepMix));
            // Heights within 1e-6 mm of a bound pass. With a range of 450 to 480, a seat at 440 is
            // listed and one at 480 is not.
            foreach (IGrouping<string, PlazaPiece> g in judged
                .Where(p => HeightJudged(p.Seat) && p.SeatHeightMm > 0
                    && ((p.SeatHeightMm < loMm - 1e-6 || p.SeatHeightMm > hiMm + 1e-6)) && !FurnRows.Keeps(p.Tags, KeepMix))
                .GroupBy(p => p.SizeId + "|" + Title(p)))   // one line per size
            {
                PlazaPiece first = g.First();
                f.Heights.Add(new HeightLine { Words = Title(first), SeatHeightMm = first.SeatHeightMm, Pieces = g.ToList() });
            }
            return f;
        }
        static string Mm(double v) { return Types.MadeUnits.Said(v); }
        static string Range(double lo, double hi)  // the range asked, in the drawing's units
        {
            // In imperial units both ends are written through Said. Otherwise the low end goes
            // through Plain and only the high end through Said.
            return Types.MadeUnits.Imperial() ? Mm(lo) + "–" + Mm(hi) : Types.MadeUnits.Plain(lo) + "–" + Mm(hi);
        }

        /// <summary>
        /// Returns null when there is nothing to report. n counts a shortfall as one thing plus one
        /// thing per height line, so a shortfall with two off-height sizes gives "3 things".
        /// </summary>
        public static Problem MixRow(string path, MixFinding f, double loMm, double hiMm)
        {
            if (f == null || !f.Any) return null;
            int n = (f.Short ? 1 : 0) + f.Heights.Count;
            List<string> parts = new List<string>();
            if (f.Short) parts.Add(N(f.WithBoth) + " of " + N(f.Judged) + (f.Judged == 1 ? " seat" : " seats")
                + " with back and arms (asks " + N(f.Asks) + ")");
            foreach (HeightLine h in f.Heights) parts.Add(h.Words + " seat height " + Mm(h.SeatHeightMm) + " (asks " + Range(loMm, hiMm) + ")");
            // Seats without back and arms come first, then the off-height pieces. Join removes a
            // handle that appears in both, so the row's doors touch each piece once.
            List<string> handles = f.Without.Select(p => p.Handle).Concat(f.Heights.SelectMany(h => h.Pieces.Select(p => p.Handle))).ToList();
            return new Problem
            {
                Producer = "sizes", Family = "style", Key = KeyMix + ":" + path,
                Sev = Severity.Decide, Rank = 52, Icon = "≡", Subject = "Seating for Everyone",
                What = n == 1 ? "1 thing" : N(n) + " things",
                Text = "Seating for Everyone · " + N(n) + (n == 1 ? " thing" : " things") + " — " + string.Join(" · ", parts.ToArray())
                    + ". Backs and arms help people sit and get up (Inclusive Mobility, BS 8300); the share and the heights are the Code Profile's (Site Use)."
                    + (f.NoParts > 0 ? " " + N(f.NoParts) + (f.NoParts == 1 ? " seat has" : " seats have") + " no parts yet, so "
                        + (f.NoParts == 1 ? "its" : "their") + " back and arms are not known." : "")
                    + " Change Size opens Change To on them; Keep As Is leaves them so (LSFIXKEEP).",
                Fix = "Change Size", FixWord = "Change Size", FixDoor = "sizes:changesize:" + Join(handles),
                Fix2Word = "Keep As Is", Fix2Door = "sizes:fixkeep:" + KeepMix + "|" + Join(handles),
                Fix2Tip = "the seats stay as they are; the row goes for these pieces",
                Go = "Show", Door = "sizes:fixshow:" + Join(handles),
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = n,
                Lines = BuildMixLines(f, loMm, hiMm)
            };
        }

        // each thing that fell short, on its own line, with its own three: show them, change them, or leave them be
        static List<ProblemLine> BuildMixLines(MixFinding f, double loMm, double hiMm)
        {
            // Builds at most one shortfall line, followed by one line per height group. Each
            // line's doors carry only that line's handles, unlike the row's doors, which carry
            // them all.
            List<ProblemLine> lines = new List<ProblemLine>();
            if (f.Short)
            {
                // The shortfall line's doors carry every seat without back and arms, including
                // kept ones, because Without is not filtered.
                string barest = Join(f.Without.Select(p => p.Handle));
                lines.Add(new ProblemLine
                {
                    Text = N(f.WithBoth) + " of " + N(f.Judged) + (f.Judged == 1 ? " seat" : " seats") + " with back and arms · asks " + N(f.Asks),
                    Detail = "at least " + Math.Round(f.Share * 100).ToString("0", Inv) + " % · without: " + string.Join(", ",
                        f.Without.GroupBy(p => SeatCount.MixWords(p.Seat.Mix)).Select(g => N(g.Count()) + " " + g.Key).ToArray()),
                    Word = "Show", Door = "sizes:fixshow:" + barest,
                    Word2 = "Change Size", Door2 = "sizes:changesize:" + barest,
                    Word3 = "Keep As Is", Door3 = "sizes:fixkeep:" + KeepMix + "|" + barest
                });
            }
            foreach (HeightLine h in f.Heights)
            {
                string group = Join(h.Pieces.Select(p => p.Handle));
                lines.Add(new ProblemLine
                {
                    Text = h.Words + " · seat height " + Mm(h.SeatHeightMm),
                    Detail = "asks " + Range(loMm, hiMm) + " · " + N(h.Pieces.Count) + (h.Pieces.Count == 1 ? " piece" : " pieces"),
                    Word = "Show", Door = "sizes:fixshow:" + group,
                    Word2 = "Change Size", Door2 = "sizes:changesize:" + group,
                    Word3 = "Keep As Is", Door3 = "sizes:fixkeep:" + KeepMix + "|" + group
                });
            }
            return lines;
        }

        // Furniture Too Close to a Trunk. Pieces fixed by root, in the ground or on a surface (or whose
        // fixing is not known) are checked against the nearest trunk; a move along the piece's own axis,
        // searched in steps of a fiftieth of the distance and then bisected, is offered where one clears.
        public static bool TrunkJudged(PlazaPiece p)
        {
            // Pieces on a tree shelf are never judged against a trunk. A piece with no fixing
            // stated is judged, as are pieces fixed by root, in the ground or on a surface.
            if (p == null || Placing.TreeGrilles.IsTreeShelf(p.Shelf)) return false;
            if (!p.Fix.HasValue) return true;            // fixing not known
            FixWay w = p.Fix.Value;
            return w == FixWay.Root || w == FixWay.InGround || w == FixWay.Surface;
        }
        /// <summary>
        /// Gives 0 for a point inside a polygon of three or more points, and double.MaxValue for an
        /// empty one. Otherwise it gives the least distance to any edge, with the closing edge
        /// included. For a 2 by 2 square at the origin and the point (3,1), the result is 1.
        /// </summary>
        public static double Dist(IList<Lay.LayPt> poly, Lay.LayPt q)  // to a footing, 0 inside it
        {
            if (poly == null || poly.Count == 0) return double.MaxValue;
            if (poly.Count >= 3 && Lay.LayMath.Inside(poly, q)) return 0;
            double best = double.MaxValue;
            // j starts at the last vertex, so the first edge checked is the closing edge from the
            // last point to the first.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double ax = poly[j].X, ay = poly[j].Y, bx = poly[i].X - ax, by = poly[i].Y - ay;
                double d2 = bx * bx + by * by;
                // Projects q onto the edge and clamps to the segment. A zero-length edge uses its
                // start point.
                double t = d2 <= 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.X - ax) * bx + (q.Y - ay) * by) / d2));
                double dx = ax + t * bx - q.X, dy = ay + t * by - q.Y;
                best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
            }
            return best;
        }
        /// <summary>
        /// Returns new points and leaves the piece's outline untouched, so each trial move starts
        /// from where the piece stands.
        /// </summary>
        static List<Lay.LayPt> Shift(IList<Lay.LayPt> poly, double dx, double dy)
        {
            return poly.Select(p => new Lay.LayPt(p.X + dx, p.Y + dy)).ToList();
        }
        /// <summary>
        /// Finds the least shift along the axis that puts the footing at least keep from the trunk,
        /// trying both directions. It steps keep/50 up to 4*keep, so a keep of 1000 steps by 20 up
        /// to 4000. Between the last failing step and the first clearing one it bisects 40 times.
        /// It returns null when neither direction clears or the inputs cannot define a move.
        /// </summary>
        public static Lay.LayPt? MoveAlong(IList<Lay.LayPt> poly, Lay.LayPt axis, Lay.LayPt trunk, double keep)
        {
            double len = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
            if (poly == null || poly.Count < 2 || len < 1e-12 || keep <= 0) return null;
            double ux = axis.X / len, uy = axis.Y / len;
            double best = double.NaN;
            foreach (int sign in new[] { 1, -1 })
            {
                double step = keep / 50, good = 0, bad = double.NaN;
                for (double L = step; L <= 4 * keep + 1e-9; L += step)
                {
                    if (Dist(Shift(poly, sign * L * ux, sign * L * uy), trunk) >= keep - 1e-9) { bad = L; good = L - step; break; }
                }
                // No clearing step in this direction within 4*keep, so only the other direction
                // can give a move.
                if (double.IsNaN(bad)) continue;
                for (int i = 0; i < 40; i++)  // bisection for the least move that clears
                {
                    double mid = (good + bad) / 2;
                    if (Dist(Shift(poly, sign * mid * ux, sign * mid * uy), trunk) >= keep - 1e-9) bad = mid; else good = mid;
                }
                // The shorter move wins, and on a tie the forward direction is kept because the
                // comparison is strict.
                if (double.IsNaN(best) || bad < Math.Abs(best)) best = sign * bad;
            }
            if (double.IsNaN(best)) return null;
            // The signed distance times the unit axis gives the move as a vector in model units.
            return new Lay.LayPt(best * ux, best * uy);
        }
        public sealed class TrunkFinding
        {
            public PlazaPiece Piece;
            public PlazaTree Tree;
            /// <summary>
            /// Measured from the footing outline to the trunk point, so 0 means the trunk stands
            /// inside the footing.
            /// </summary>
            public double Gap;                 // the footing's distance off the nearest trunk
            public Lay.LayPt? Move;            // along the piece, unturned, to where the footing keeps clear
            public double MoveLen { get { return Move.HasValue ? Math.Sqrt(Move.Value.X * Move.Value.X + Move.Value.Y * Move.Value.Y) : 0; } }
        }
        /// <summary>
        /// Gives one finding per judged piece whose nearest trunk lies closer than keep, each with
        /// the move from MoveAlong or null. Returns an empty list when there are no trees or keep
        /// is zero or less.
        /// </summary>
        public static List<TrunkFinding> Trunks(IEnumerable<PlazaPiece> pieces, IList<PlazaTree> trees, double keep)
        {
            List<TrunkFinding> found = new List<TrunkFinding>();
            if (trees == null || trees.Count == 0 || keep <= 0) return found;
            foreach (PlazaPiece p in pieces ?? Enumerable.Empty<PlazaPiece>())
            {
                // Needs at least two outline points, matching the least that Dist and MoveAlong
                // can measure.
                if (!TrunkJudged(p) || p.Outline == null || p.Outline.Count < 2 || FurnRows.Keeps(p.Tags, KeepTrunk)) continue;
                PlazaTree nearest = null;
                double gap = double.MaxValue;
                foreach (PlazaTree t in trees)
                {
                    double d = Dist(p.Outline, t.At);
                    // Strictly less, so when two trees are equally near the first one in the list
                    // is kept.
                    if (d < gap) { gap = d; nearest = t; }
                }
                // A gap equal to keep passes, within 1e-9.
                if (nearest == null || gap >= keep - 1e-9) continue;
                found.Add(new TrunkFinding { Piece = p, Tree = nearest, Gap = gap, Move = MoveAlong(p.Outline, p.Axis, nearest.At, keep) });
            }
            return found;
        }

        // the moves ride with the row's door, handle=x;y|handle=x;y, and come back out the same way
        public static string MoveArg(IEnumerable<TrunkFinding> found)
        {
            return string.Join("|", (found ?? Enumerable.Empty<TrunkFinding>()).Where(f => f.Move.HasValue)
                .Select(f => f.Piece.Handle + "=" + f.Move.Value.X.ToString("R", Inv) + ";" + f.Move.Value.Y.ToString("R", Inv)).ToArray());
        }
        /// <summary>
        /// Handles compare without regard to letter case and are trimmed. A part without exactly
        /// one "=", or without two parsable numbers, is skipped, and a repeated handle keeps its
        /// last move.
        /// </summary>
        public static Dictionary<string, Lay.LayPt> ParseMoves(string arg)
        {
            Dictionary<string, Lay.LayPt> m = new Dictionary<string, Lay.LayPt>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (arg ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split('=');
                if (kv.Length != 2) continue;
                string[] xy = kv[1].Split(';');
                double x, y;
                if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, Inv, out x) && double.TryParse(xy[1], NumberStyles.Float, Inv, out y))
                    m[kv[0].Trim()] = new Lay.LayPt(x, y);
            }
            return m;
        }

        /// <summary>
        /// The row text names only the first finding and counts the rest. The fix door is set only
        /// when at least one piece has a move, and it carries just those moves, while Show and Keep
        /// As Is carry every piece.
        /// </summary>
        public static Problem TrunkRow(string path, IList<TrunkFinding> found, double keep, double mmPerU)
        {
            if (found == null || found.Count == 0) return null;
            string arg = Join(found.Select(f => f.Piece.Handle));
            TrunkFinding one = found[0];
            List<TrunkFinding> movable = found.Where(f => f.Move.HasValue).ToList();
            Problem row = new Problem
            {
                Producer = "sizes", Family = "style", Key = KeyTrunk + ":" + path,
                Sev = Severity.Decide, Rank = 52, Icon = "≡", Subject = "Furniture Too Close to a Trunk",
                What = found.Count == 1 ? "1 piece" : N(found.Count) + " pieces",
                Text = "Furniture Too Close to a Trunk · " + N(found.Count) + " — " + Title(one.Piece) + " " + Len(one.Gap, mmPerU)
                    + " from " + (one.Tree.Name.Length > 0 ? one.Tree.Name : "a tree") + " (keep " + Len(keep, mmPerU) + "): its footing meets the root ball"
                    + (found.Count > 1 ? ", and " + N(found.Count - 1) + " more" : "")
                    + ". Checked as the trees stand; the distance is the Code Profile's (Site Use). Move Along moves "
                    + (found.Count == 1 ? "the piece" : "each piece")
                    + " along its own length by the least that clears (LSTRUNKMOVE, one Ctrl+Z); Keep As Is leaves "
                    + (found.Count == 1 ? "it" : "them") + " where " + (found.Count == 1 ? "it stands" : "they stand") + ".",
                Go = "Show", Door = "sizes:fixshow:" + arg,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = found.Count
            };
            if (movable.Count > 0)
            {
                row.Fix = "Move Them Along";
                // With a single movable piece the button states its distance. With more, each
                // piece's own line shows its own distance.
                row.FixWord = movable.Count == 1 ? "Move " + Len(movable[0].MoveLen, mmPerU) + " Along" : "Move Them Along";
                row.FixDoor = "sizes:trunkmove:" + MoveArg(movable);
            }
            row.Fix2Word = "Keep As Is";
            row.Fix2Door = "sizes:fixkeep:" + KeepTrunk + "|" + arg;
            row.Fix2Tip = "the pieces stay where they stand; the row goes for them";
            row.Lines = found.Select(f => new ProblemLine
            {
                Text = Title(f.Piece) + " · " + Len(f.Gap, mmPerU) + " from " + (f.Tree.Name.Length > 0 ? f.Tree.Name : "a tree"),
                Detail = "keep " + Len(keep, mmPerU) + (f.Move.HasValue ? " · " + Len(f.MoveLen, mmPerU) + " along its length clears it"
                    : " · no move along its length clears it within " + Len(4 * keep, mmPerU)),
                Word = "Show", Door = "sizes:fixshow:" + f.Piece.Handle,
                Word2 = f.Move.HasValue ? "Move " + Len(f.MoveLen, mmPerU) + " Along" : null,
                Door2 = f.Move.HasValue ? "sizes:trunkmove:" + MoveArg(new[] { f }) : null,
                Word3 = "Keep As Is", Door3 = "sizes:fixkeep:" + KeepTrunk + "|" + f.Piece.Handle
            }).ToList();
            return row;
        }

        // Parts Outside Their Range, from the Code Profile's Furniture Parts checks held on each piece
        // (PlazaPiece.Checks), one line to a size, with its handles.
        public sealed class PartsLine
        {
            public string ItemId = "", SizeId = "", Words = "";
            /// <summary>
            /// The text from PartChecks.Line for the first piece of the group, shared by the whole
            /// size.
            /// </summary>
            public string Checks = "";
            public List<string> Handles = new List<string>();
        }
        /// <summary>
        /// Groups pieces that carry checks by item and size and skips kept ones. A size's checks
        /// and title come from its first piece.
        /// </summary>
        public static List<PartsLine> Parts(IEnumerable<PlazaPiece> pieces)
        {
            List<PartsLine> lines = new List<PartsLine>();
            foreach (IGrouping<string, PlazaPiece> g in (pieces ?? Enumerable.Empty<PlazaPiece>())
                .Where(p => p.Checks != null && p.Checks.Count > 0 && !FurnRows.Keeps(p.Tags, KeepParts))
                .GroupBy(p => p.ItemId + "|" + p.SizeId))
            {
                PlazaPiece one = g.First();
                lines.Add(new PartsLine { ItemId = one.ItemId, SizeId = one.SizeId, Words = Title(one),
                    Checks = PartChecks.Line(one.Checks), Handles = g.Select(p => p.Handle).ToList() });
            }
            return lines;
        }
        // one row for the drawing; Open Its Construction opens the size in the library's Assembler,
        // Show and Keep As Is work as on every other row.
        public static Problem PartsRow(string path, IList<PartsLine> lines)
        {
            if (lines == null || lines.Count == 0) return null;
            string arg = Join(lines.SelectMany(l => l.Handles));
            // Summed before joining, so a handle listed under two sizes counts twice here but
            // shows once in the doors.
            int placed = lines.Sum(l => l.Handles.Count);
            PartsLine one = lines[0];
            return new Problem
            {
                Producer = "sizes", Family = "style", Key = KeyParts + ":" + path,
                Sev = Severity.Decide, Rank = 53, Icon = "≡", Subject = "Parts Outside Their Range",
                What = lines.Count == 1 ? "1 size" : N(lines.Count) + " sizes",
                Text = "Parts Outside Their Range · " + one.Words + " · " + one.Checks + " · placed " + N(one.Handles.Count)
                    + (lines.Count > 1 ? ", and " + N(lines.Count - 1) + " more sizes" : "")
                    + ". Kept, amber: it is your design; the numbers are the Code Profile's (Furniture Parts). "
                    + "Open Its Construction opens the size in the library's Assembler (Update From the Library then brings it here); "
                    + "Keep As Is leaves the pieces so (LSFIXKEEP).",
                Fix = "Open Its Construction", FixWord = "Open Its Construction",
                FixDoor = "sizes:partsopen:" + one.ItemId + "|" + one.SizeId,
                Fix2Word = "Keep As Is", Fix2Door = "sizes:fixkeep:" + KeepParts + "|" + arg,
                Fix2Tip = "the parts stay as they are; the row goes for these pieces",
                Go = "Show", Door = "sizes:fixshow:" + arg,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = placed,
                Lines = lines.Select(l => new ProblemLine
                {
                    Text = l.Words + " · " + l.Checks,
                    Detail = "placed " + N(l.Handles.Count),
                    Word = "Open Its Construction", Door = "sizes:partsopen:" + l.ItemId + "|" + l.SizeId,
                    Word2 = "Show", Door2 = "sizes:fixshow:" + Join(l.Handles),
                    Word3 = "Keep As Is", Door3 = "sizes:fixkeep:" + KeepParts + "|" + Join(l.Handles)
                }).ToList()
            };
        }
    }
}
