/*
 * Turns a planting rule and a drawn path into plant positions and a readable summary. Lay converts
 * the rule's millimetres to drawing units and asks LinesFor for the set-out path and its offset
 * rows. It picks distances along the set-out with BaseStations and Stations, gives each one a
 * letter through Rank, and hands the distances to OnLines. OnLines carries them onto every row and
 * drops pieces that coincide. Words and LostWords then phrase the RunResult from the counts and
 * leftovers Lay stored, and a RunLines passed back as reuse skips rebuilding lines whose settings
 * are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    public static class RunLayout
    {
        /// <summary>The cursor lays from the Start only, so the words point the user back to a whole path for the other ends.</summary>
        public const string CursorEndsNote = "Cursor lays From the Start: Both Ends and Equal Ends need the whole path (Spacing or Count).";
        /// <summary>
        /// Returns distances along a path of length L for target spacing s. alt receives the other
        /// whole-span count a Fit could have used, or 0 when there is none.
        /// </summary>
        public static List<double> Stations(double L, double s, RunEnds ends, double firstAt,
            bool neverWider, bool closed, out int alt)
        {
            alt = 0;
            var d = new List<double>();
            // A spacing that is zero, negative or NaN, or a negative length, gives no stations. A
            // path of almost no length gives a single station at 0.
            if (!(s > 0) || L < 0) return d;
            if (L < 1e-9) { d.Add(0); return d; }
            if (ends == RunEnds.Fit)
            {
                // Fit splits L into whole spans: c rounds L/s to the nearest count and w rounds it
                // up, so spans are never wider than s. For L=10, s=3 this gives c=3 (spans of
                // 3.33) and w=4 (spans of 2.5); without neverWider, go=3 and alt=4.
                int c = Math.Max(1, (int)Math.Floor(L / s + 0.5));
                int w = Math.Max(1, (int)Math.Ceiling(L / s - 1e-9));
                int go = neverWider ? w : c;
                // alt is the count not chosen, or 0 when both roundings agree, as for L=9, s=3.
                alt = (neverWider ? c : w) == go ? 0 : (neverWider ? c : w);
                // An open path gets go+1 stations, both ends included. A closed one gets go, since
                // a station at L would repeat the one at 0.
                int last = closed ? go - 1 : go;
                for (int i = 0; i <= last; i++) d.Add(L * i / go);
                return d;
            }
            if (ends == RunEnds.Start)
            {
                // Start lays from firstAt, clamped onto the path, in steps of s until it passes L.
                // The small relative tolerance keeps a step that reaches L only up to rounding
                // error.
                double f0 = Math.Max(0, Math.Min(L, firstAt));
                for (int k = 0; ; k++)
                {
                    double a = f0 + k * s;
                    if (a > L + 1e-7 * Math.Max(1, L)) break;
                    // On a closed path, a later station at or just short of L is where the loop
                    // joins its start, so the walk stops there.
                    if (closed && k > 0 && a >= L - 1e-7 * Math.Max(1, L)) break;
                    // The clamp keeps the tolerance from putting a station past the end.
                    d.Add(Math.Min(a, L));
                }
                return d;
            }
            // Any other ends setting fits as many whole spacings as L holds, at least one, and
            // centres them. L=10, s=3 gives n=3 and margin m=(10-6)/2=2, so stations at 2, 5 and
            // 8; when L<s the single station lands at L/2.
            int n = Math.Max(1, (int)Math.Floor(L / s + 1e-9));
            // On a closed path the stations start half a spacing in and are not centred. The
            // leftover lies in the gap from the last station round to the first, which for L=10,
            // s=3 is 4.
            if (closed) { for (int i = 0; i < n; i++) d.Add(s / 2 + i * s); return d; }
            double m = (L - (n - 1) * s) / 2;
            for (int i = 0; i < n; i++) d.Add(m + i * s);
            return d;
        }

        /// <summary>
        /// WHERE THE PLANTS SIT. The edge offset, then one parallel line per row gapped
        /// apart. `Both` sets out along the midline to the other edge; when that does not
        /// face this edge the two sides of the first edge are taken instead and the words
        /// say so.
        /// </summary>
        public static RunLines LinesFor(RunGeometry g, bool fromEnd, RunSides sides,
            double offU, int rows, double gapU, bool rowsStaggered, RunLines reuse)
        {
            // Returns null unless there is an edge with at least two points. Lay tests the same
            // conditions before calling, so it never gets null here.
            if (g == null || g.Edge == null || g.Edge.Count < 2) return null;
            // Rows are held to 1–3 and distances to non-negative before the key is built, so
            // inputs that clamp alike produce the same key.
            rows = Math.Max(1, Math.Min(3, rows));
            offU = Math.Max(0, offU);
            gapU = Math.Max(0, gapU);
            var cc = CultureInfo.InvariantCulture;
            // The key records every setting that shapes the lines. The "R" format with the
            // invariant culture writes each double round-trip, so any change in offset or gap
            // changes the key; only the sign of g.Side enters, as below.
            string key = (fromEnd ? "1" : "0") + "|" + ((int)sides) + "|" + (g.Side >= 0 ? 1 : -1)
                + "|" + offU.ToString("R", cc) + "|" + rows + "|" + gapU.ToString("R", cc)
                + "|" + (rowsStaggered ? 1 : 0);
            // The cached lines are returned only when the key matches and the Edge and Other paths
            // compare equal to those they were built from.
            if (reuse != null && reuse.Key == key && reuse.EdgeRef == g.Edge
                && reuse.OtherRef == g.Other) return reuse;
            var lines = new RunLines { Key = key, EdgeRef = g.Edge, OtherRef = g.Other };

            RunPath edge = g.Edge, other = g.Other != null && g.Other.Count >= 2 ? g.Other : null;
            int se = g.Side >= 0 ? 1 : -1;
            // Walking from the end reverses both paths. Left and right swap with the direction, so
            // the side sign flips too.
            if (fromEnd) { edge = edge.Reversed(); if (other != null) other = other.Reversed(); se = -se; }
            // Until a midline is found, the edge itself is the path that stations are measured
            // along.
            lines.SetOut = edge;

            bool both = sides != RunSides.One;
            RunPath t = edge, facing = null;
            // Two sides with a usable second edge set out along the midline between the edges,
            // keeping the side MidlineTo reports. t and facing then become the stretches of each
            // edge that lie across from each other.
            if (both && other != null)
            {
                int side;
                double mid;
                RunPath mx = edge.MidlineTo(other, out side, out mid);
                if (mx != null && mx.Length > 1e-9)
                {
                    lines.SetOut = mx;
                    lines.TwoEdges = true;
                    lines.OtherSide = side;
                    facing = Facing(edge, other, out t);
                }
                else lines.Warn = "the two edges do not face each other: both sides of the first edge";
            }

            // The sides, in walking order.
            var order = new List<int>();
            // One side walks only se. With two edges the side away from OtherSide comes first;
            // otherwise the drawn side comes first and its opposite second.
            if (!both) order.Add(se);
            else if (lines.TwoEdges) { order.Add(-lines.OtherSide); order.Add(lines.OtherSide); }
            else { order.Add(se); order.Add(-se); }

            for (int oi = 0; oi < order.Count; oi++)
            {
                int sideCode = order[oi];
                // With two edges, rows on OtherSide are offset from the facing part of the second
                // edge and the others from the facing part of the first. Without a second edge,
                // every row comes off the edge.
                RunPath facingSrc = lines.TwoEdges ? (sideCode == lines.OtherSide ? facing : t) : edge;
                for (int row = 0; row < rows; row++)
                {
                    // Dist grows by gapU per row, so offset 0.5 and gap 0.3 give 0.5, 0.8 and 1.1.
                    // Shifts adds one for the second side when Staggered and one for odd rows when
                    // rows zig-zag, so a line can shift twice.
                    var L = new RunLine
                    {
                        Side = sideCode, Row = row, First = oi == 0, Dist = offU + row * gapU,
                        Shifts = (sides == RunSides.Staggered && oi == 1 ? 1 : 0) + ((row % 2 == 1 && rowsStaggered) ? 1 : 0),
                        FromClosed = facingSrc.Closed, Source = facingSrc
                    };
                    // Without a second edge, a second side at zero distance and unshifted would
                    // repeat the first side's pieces exactly. It is therefore skipped and flagged
                    // for LostWords.
                    if (!lines.TwoEdges && oi == 1 && L.Dist <= 1e-12 && L.Shifts == 0)
                    {
                        lines.OneOnLine = true;   // the same line back along the drawn path
                        continue;
                    }
                    // A line lying on its source needs no offset and no Map, and OnLines reads its
                    // points off the source directly. An offset line keeps whatever parts
                    // RunOffset returns; LostWords reports an empty list as a row that does not
                    // fit.
                    if (L.Dist <= 1e-12) L.Parts = new List<RunPath> { facingSrc };
                    else { L.Parts = RunOffset.Of(facingSrc, L.Dist, sideCode); L.Map = RunOffset.MapOf(facingSrc, L.Dist, sideCode); }
                    lines.Lines.Add(L);
                }
            }
            return lines;
        }

        /// <summary>
        /// Converts the rule's millimetres to drawing units: at 1000 mm per unit, a 500 mm offset
        /// becomes 0.5. A non-positive scale is treated as 1.
        /// </summary>
        public static RunLines LinesFor(RunGeometry g, RunRule r, double mmPerUnit, RunLines reuse)
        {
            if (r == null) return null;
            double mu = mmPerUnit > 0 ? 1 / mmPerUnit : 1;
            return LinesFor(g, r.FromEnd, r.Sides, r.EdgeOffsetMm * mu, r.Rows, r.RowGapMm * mu,
                r.RowsStaggered, reuse);
        }

        /// <summary>
        /// The second edge turned so it runs the same way as the first. For two open
        /// edges both are cut back to the stretch where they face each other;
        /// edgeFacing receives this edge's part of it.
        /// </summary>
        private static RunPath Facing(RunPath edge, RunPath other, out RunPath edgeFacing)
        {
            // Until both edges are trimmed, the whole first edge counts as its facing part.
            edgeFacing = edge;
            double px, py, tx, ty;
            // The other edge is sampled at half its length and compared with the first edge's
            // direction at the nearest point there. A negative dot product means the two run
            // opposite ways.
            other.At(other.Length / 2, out px, out py, out tx, out ty);
            double from; int hit;
            double a = edge.Project(px, py, out from, out hit);
            double ax, ay, tax, tay;
            edge.At(a, out ax, out ay, out tax, out tay);
            RunPath o2 = tx * tax + ty * tay < 0 ? other.Reversed() : other;   // ran with or against the edge
            if (!edge.Closed && !o2.Closed)
            {   // Two open stretches: keep only where each faces the other's ends.
                // Each open edge is cut to the stretch between the projections of the other's two
                // ends, leaving only the overlap where they lie across from each other.
                double eFar = edge.Project(o2.X(0), o2.Y(0), out from, out hit);
                double eNear = edge.Project(o2.X(o2.Count - 1), o2.Y(o2.Count - 1), out from, out hit);
                double oFar = o2.Project(edge.X(0), edge.Y(0), out from, out hit);
                double oNear = o2.Project(edge.X(edge.Count - 1), edge.Y(edge.Count - 1), out from, out hit);
                var eT = edge.Sub(eFar, eNear);
                var oT = o2.Sub(oFar, oNear);
                // If either cut collapses to nothing, the uncut edge and the turned second edge
                // are kept.
                if (eT.Length > 1e-9 && oT.Length > 1e-9) { edgeFacing = eT; return oT; }
            }
            return o2;
        }

        /// <summary>
        /// WHERE THE PIECES STAND. Every station along each line of the set-out, a
        /// shifted line taking the midpoints of the spans once per shift. Stations that
        /// fall off a line are counted per line in lost; pieces on another piece's spot
        /// are dropped.
        /// </summary>
        public static List<RunPiece> OnLines(RunLines lines, IList<double> st, bool loop,
            out int dropped, int[] lost = null)
        {
            dropped = 0;
            var done = new List<RunPiece>();
            // Missing lines or stations give an empty list with nothing dropped.
            if (lines == null || lines.SetOut == null || st == null || st.Count == 0) return done;
            var o = lines.SetOut;
            double L = o.Length;
            // The copy leaves the caller's list as given. baseI remembers which base station each
            // distance came from, and Lay later uses that index to pick the letter.
            var baseD = st.ToList();
            var baseI = Enumerable.Range(0, baseD.Count).ToList();
            for (int li = 0; li < lines.Lines.Count; li++)
            {
                var line = lines.Lines[li];
                var d = baseD;
                var idx = baseI;
                // Each shift replaces the distances with the midpoints between neighbours (see
                // Mids), and idx keeps the earlier station's number.
                for (int s = 0; s < line.Shifts; s++) Mids(d, idx, loop, L, out d, out idx);
                // Lines made directly off the set-out share its chainage. Lines from one of two
                // edges have to find their own.
                bool onSet = line.Source == o;
                for (int i = 0; i < d.Count; i++)
                {
                    double x, y, dx, dy;
                    // The point and heading come from the set-out path, and that heading gives the
                    // piece's angle on every line.
                    o.At(d[i], out x, out y, out dx, out dy);
                    double chain = d[i];
                    if (!onSet && line.Source != null)
                    {
                        // Across to the facing edge from here, along its own where it finds it, the same chainage where it runs short.
                        double ox = -dy * line.Side, oy = dx * line.Side, u, px = x, py = y;
                        if (line.Source.Ray(x, y, ox, oy, out u)) { px = x + ox * u; py = y + oy * u; }
                        double from2; int hit2;
                        chain = line.Source.Project(px, py, out from2, out hit2);
                    }
                    double ox2, oy2;
                    // A line without a Map sits on its source, so the source gives the point. An
                    // offset line asks its Map; when the Map has no point there, the piece is
                    // skipped and counted for that line in lost, provided lost is long enough.
                    if (line.Map == null) (line.Source ?? o).At(chain, out ox2, out oy2, out _, out _);
                    else if (!line.Map.At(chain, out ox2, out oy2)) { if (lost != null && li < lost.Length) lost[li]++; continue; }
                    // Station keeps the base index, so shifted pieces take their left neighbour's
                    // letter. Chainage is the shifted distance along the set-out, and the angle is
                    // in degrees.
                    done.Add(new RunPiece
                    {
                        X = ox2, Y = oy2, Side = line.Side, Row = line.Row,
                        Station = idx[i], Chainage = d[i],
                        AngleDeg = Math.Atan2(dy, dx) * 180 / Math.PI, Mid = line.Shifts > 0
                    });
                }
            }
            // Two rows meeting on the same line hold the same station at the same spot.
            double tol = 1e-6 * (L + 1);
            // A hash grid with cells one tolerance wide means any earlier piece within tolerance
            // lies in the same or a neighbouring cell, so only that 3×3 block is searched. Cell
            // coordinates are mixed with two primes and XOR; a collision only adds candidates,
            // which the coordinate test rejects.
            var cells = new Dictionary<long, List<RunPiece>>();
            var outP = new List<RunPiece>(done.Count);
            foreach (var p in done)
            {
                long cx = (long)Math.Floor(p.X / tol), cy = (long)Math.Floor(p.Y / tol);
                bool dup = false;
                for (long ix = cx - 1; ix <= cx + 1 && !dup; ix++)
                    for (long iy = cy - 1; iy <= cy + 1 && !dup; iy++)
                    {
                        List<RunPiece> near;
                        if (!cells.TryGetValue(ix * 73856093L ^ iy * 19349663L, out near)) continue;
                        foreach (var q in near)
                            if (Math.Abs(q.X - p.X) <= tol && Math.Abs(q.Y - p.Y) <= tol) { dup = true; break; }
                    }
                // dropped counts every piece removed here. Lay stores it, and LostWords reports it
                // as pieces on another piece's spot.
                if (dup) { dropped++; continue; }
                long k = cx * 73856093L ^ cy * 19349663L;
                List<RunPiece> c;
                if (!cells.TryGetValue(k, out c)) cells[k] = c = new List<RunPiece>();
                c.Add(p);
                outP.Add(p);
            }
            return outP;
        }

        /// <summary>Plants joined when the quantity says: the spacing across the path so that n of them fit it, landing on the two ends of an open path.</summary>
        public static double CountSpacing(double L, int n, bool closed)
        {
            // A non-positive or NaN length gives 0. On an open path L=10, n=5 gives 2.5, with
            // stations at 0, 2.5 and so on up to 10; on a closed path it gives 10/5=2, because the
            // last gap wraps to the start. On an open path a count below two gives one span of L.
            if (!(L > 0)) return 0;
            return closed ? L / Math.Max(1, n) : (n < 2 ? L : L / (n - 1));
        }

        /// <summary>POINT ORDER ON THE PATH — the step a station takes in the letter pattern: from the Start, from the Middle outwards, or outwards from a Point.</summary>
        public static int Rank(int i, int n, RunCountFrom from, int pointIndex)
        {
            // Middle ranks stations by distance from the centre: n=5 gives 2,1,0,1,2 and n=4 gives
            // 1,0,0,1, with the 1e-9 guarding the floor against rounding. Point ranks by distance
            // from pointIndex, and any other setting uses i as it is.
            return from == RunCountFrom.Middle ? (int)Math.Floor(Math.Abs(i - (n - 1) / 2.0) + 1e-9)
                : (from == RunCountFrom.Point ? Math.Abs(i - pointIndex) : i);
        }

        /// <summary>
        /// The stations on the whole set-out, or, for the cursor, from the Start on the
        /// reach taken.
        /// </summary>
        private static List<double> BaseStations(RunRule r, double L, bool closed, double s,
            RunEnds ends, bool wider, double first, double reachU, out bool loop, out int alt)
        {
            alt = 0;
            loop = closed;
            // A negative reach means no cursor, so the whole path is laid with the rule's ends.
            if (reachU < 0) return Stations(L, s, ends, first, wider, closed, out alt);
            double reach = Math.Max(0, Math.Min(L, reachU));
            // A reach within a small tolerance of L counts as the whole path.
            bool toEnd = reach >= L - 1e-9 * Math.Max(1, L);
            loop = closed && toEnd;                       // a cut loop goes on round; a cut strip stops
            if (reach < first - 1e-9 * Math.Max(1, first)) return new List<double>();   // no room for one in the part taken
            int a0;
            // The cursor measures only up to the reach, from the Start, and never applies the
            // wider rule.
            return Stations(toEnd ? L : reach, s, RunEnds.Start, first, false, loop, out a0);
        }

        /// <summary>PLANT THIS — the pieces, the counts and the words' figures for one rule on one path.</summary>
        public static RunResult Lay(RunGeometry g, RunRule r, double mmPerUnit)
        {
            return Lay(g, r, mmPerUnit, null);
        }

        public static RunResult Lay(RunGeometry g, RunRule r, double mmPerUnit, RunLines reuse)
        {
            var res = new RunResult();
            // Without a path or a rule, the result holds only the warning.
            if (g == null || g.Edge == null || g.Edge.Count < 2 || r == null) { res.Warn = "no path"; return res; }
            double mu = mmPerUnit > 0 ? 1 / mmPerUnit : 1;
            // The spacing in drawing units is kept at least 1e-6, so Stations never receives zero.
            double s = Math.Max(1e-6, r.SpacingMm * mu);
            var lines = LinesFor(g, r, mmPerUnit, reuse);
            res.Lines = lines;
            var o = lines.SetOut;
            res.SetOut = o;
            var notes = new List<string>();
            if (!string.IsNullOrEmpty(lines.Warn)) notes.Add(lines.Warn);
            double L = o.Length;
            res.LengthU = L;
            // A non-negative ReachMm marks cursor laying. -1 tells BaseStations to lay the whole
            // path instead.
            bool cursor = r.ReachMm >= 0;
            double reachU = cursor ? r.ReachMm * mu : -1;
            var ends = cursor ? RunEnds.Start : r.Ends;       // the cursor lays from the Start only
            bool wider = r.NeverWider;
            // A Count: the count lands on the whole path, both ends taken.
            if (!cursor && r.Count >= 2 && L > 1e-9)
            {
                // The spacing is set so that Fit lands exactly Count stations. Open with L=10 and
                // Count=5, s=2.5 gives round(10/2.5)=4 spans and 5 stations; closed, s=2 gives 5
                // spans and 5 stations. neverWider is switched off so the round-up cannot pick
                // another count.
                s = Math.Max(1e-6, CountSpacing(L, r.Count, o.Closed));
                ends = RunEnds.Fit; wider = false;
            }
            bool loop;
            int alt;
            List<double> st = BaseStations(r, L, o.Closed, s, ends, wider, r.FirstAtMm * mu, reachU, out loop, out alt);
            if (cursor) res.ReachU = Math.Max(0, Math.Min(L, reachU));
            res.Stations = st.Count;
            if (st.Count == 0) { if (!cursor) notes.Add("nothing fits"); }
            else
            {
                // The spacing actually laid is the first gap, or the typed spacing when there is a
                // single station. An open Fit spreads L evenly over count−1 gaps.
                res.ActualU = st.Count > 1 ? st[1] - st[0] : s;
                if (ends == RunEnds.Fit && !o.Closed && st.Count > 1) res.ActualU = L / (st.Count - 1);
                // FirstEndU and LastEndU are the leftovers before the first and after the last
                // station, which Words uses for its Half and far-end texts.
                res.FirstEndU = st[0];
                res.LastEndU = L - st[st.Count - 1];
            }
            // The alternative count is given as pieces in a row: alt spans make alt+1 stations
            // when open and alt when closed. For L=10 and alt=4 that is 5 pieces with AltU=2.5;
            // Count and cursor laying leave these at 0.
            if (alt > 0 && r.Count < 2 && !cursor) { res.AltStations = o.Closed ? alt : alt + 1; res.AltU = L / alt; }
            if (L < s - 1e-9 && ends != RunEnds.Start) notes.Add("the path is shorter than one spacing");
            // LETTERS BY WALK STEP — a Point counts from the station nearest to it.
            var seq = r.Sequence();
            int pointIdx = 0;
            // The point index is the station nearest CountPointMm. On a tie the earlier station
            // wins, because only a strictly smaller distance replaces it.
            if (r.CountFrom == RunCountFrom.Point)
            {
                double need = r.CountPointMm * mu;
                double best = double.MaxValue;
                for (int i = 0; i < st.Count; i++) if (Math.Abs(st[i] - need) < best) { best = Math.Abs(st[i] - need); pointIdx = i; }
            }
            // Letters cycle through the rule's sequence by rank. With a two-entry sequence and
            // Middle on 5 stations, ranks 2,1,0,1,2 pick entries 0,1,0,1,0.
            var steps = new int[st.Count];
            for (int i = 0; i < st.Count; i++)
                steps[i] = seq[Rank(i, st.Count, r.CountFrom, pointIdx) % seq.Count];

            // There is one lost counter per line; OnLines fills them, and LostWords reads them
            // back through LineLost.
            var lineLost = new int[lines.Lines.Count];
            int dropped;
            res.Pieces = OnLines(lines, st, loop, out dropped, lineLost);
            res.Dropped = dropped;
            res.LineLost = lineLost;
            foreach (var p in res.Pieces)
            {
                // Each piece takes the letter of its base station. The index and the letter are
                // clamped, so any letter value lands in one of the four counters.
                p.Letter = steps.Length == 0 ? 0 : steps[Math.Max(0, Math.Min(steps.Length - 1, p.Station))];
                res.LetterCount[Math.Max(0, Math.Min(3, p.Letter))]++;
            }
            // Lost is set when anything was left out: a dropped piece, a merged side, a station
            // with no offset point, or a row with no parts.
            res.Lost = dropped > 0 || lines.OneOnLine || lineLost.Any(n => n > 0)
                || lines.Lines.Any(l => l.Parts.Count == 0);
            if (notes.Count > 0) res.Warn = string.Join("; ", notes);
            return res;
        }

        public static bool Broken(RunLine l)
        {
            // A line counts as broken when its offset split into several parts, or when a closed
            // source came back as one open part.
            return l != null && (l.Parts.Count > 1 || (l.FromClosed && l.Parts.Count == 1 && !l.Parts[0].Closed));
        }

        private static void Mids(List<double> d, List<int> idx, bool closed, double L,
            out List<double> od, out List<int> oi)
        {
            // Each new distance is the midpoint of two neighbours and keeps the earlier index. On
            // a loop the gap from the last round to the first adds one more, so L=12 with 0,4,8
            // gives 2, 6 and (8+0+12)/2 % 12 = 10; a lone distance is kept, so a single station
            // survives any number of shifts.
            od = new List<double>(); oi = new List<int>();
            for (int i = 0; i + 1 < d.Count; i++) { od.Add((d[i] + d[i + 1]) / 2); oi.Add(idx[i]); }
            if (closed && d.Count > 1) { od.Add(((d[d.Count - 1] + d[0] + L) / 2) % L); oi.Add(idx[d.Count - 1]); }
            if (d.Count == 1 && od.Count == 0) { od.Add(d[0]); oi.Add(idx[0]); }
        }

        public static string Pct(double actual, double target)
        {
            // Gives the signed percentage of actual over target to one decimal: 3.33 against 3
            // gives +11.1 %. Differences under 0.05 % read as typed, and a non-positive or NaN
            // target gives an empty string.
            if (!(target > 0)) return "";
            double p = (actual / target - 1) * 100;
            if (Math.Abs(p) < 0.05) return "as typed";
            return (p > 0 ? "+" : "−") + Math.Abs(p).ToString("0.#", CultureInfo.InvariantCulture) + " %";
        }

        public static string Words(RunResult res, RunRule r, double mmPerUnit, string unit,
            IList<string> letterNames)
        {
            if (res == null) return "";
            double mu = mmPerUnit > 0 ? 1 / mmPerUnit : 1;
            double s = r.SpacingMm * mu;
            Func<double, string> len = v => PlacingWords.Len(v, unit);
            var w = new System.Text.StringBuilder();
            int n = res.Pieces.Count;
            bool cursor = r.ReachMm >= 0;
            // Cursor laying shows the running count, the reach and the typed spacing, with the
            // ends note whenever the rule asks for other ends.
            if (cursor)
            {
                w.Append(n).Append(" so far · ").Append(len(Math.Max(0, res.ReachU)))
                 .Append(" · ").Append(len(s)).Append(" apart");
                if (r.Ends != RunEnds.Start) w.Append('\n').Append(CursorEndsNote);
                if (r.FromEnd) w.Append("\nFrom the end you picked the path at.");
            }
            else
            {
                // Otherwise the text gives the count and the spacing actually laid, then one
                // qualifier. That is the Count, the Fit deviation from the typed spacing, the Half
                // margin at each end, or, for the remaining ends, the far-end leftover when it
                // exceeds 1 % of the spacing.
                w.Append(n).Append(n == 1 ? " piece" : " pieces")
                 .Append(" · ").Append(len(res.ActualU)).Append(" apart");
                if (r.Count >= 2) w.Append(" · Count ").Append(r.Count).Append(", both ends taken");
                else if (r.Ends == RunEnds.Fit) w.Append(" (").Append(Pct(res.ActualU, s)).Append(") · both ends whole");
                else if (r.Ends == RunEnds.Half) w.Append(" · ").Append(len(res.FirstEndU)).Append(" at each end");
                else if (res.LastEndU > s * 0.01) w.Append(" · ").Append(len(res.LastEndU)).Append(" left at the far end");
            }
            // For Fit without a count, the Tab line offers the alternative Lay found. With
            // NeverWider the alternative is the rounded count, otherwise it is the rounded-up one,
            // hence the two labels.
            if (!cursor && r.Ends == RunEnds.Fit && r.Count < 2)
            {
                if (res.AltStations > 0)
                    w.Append("\nTab: ").Append(res.AltStations).Append(" a row · ").Append(len(res.AltU))
                     .Append(" (").Append(Pct(res.AltU, s)).Append(")")
                     .Append(r.NeverWider ? " · the nearer count" : " · never wider than typed");
                else w.Append("\nTab: the same count either way (" + res.Stations + " a row)");
            }
            string sides = r.Sides == RunSides.One ? "This side" : r.Sides == RunSides.Both ? "Both sides" : "Both, zig-zag";
            w.Append('\n').Append(sides);
            if (r.EdgeOffsetMm > 0) w.Append(" · ").Append(len(r.EdgeOffsetMm * mu)).Append(" off the line");
            else w.Append(" · on the line");
            if (r.Rows > 1) w.Append(" · ").Append(r.Rows).Append(" rows ").Append(len(r.RowGapMm * mu)).Append(" apart")
                             .Append(r.RowsStaggered ? ", zig-zag" : "");
            if (r.Rhythm != RunRhythm.None)
            {
                var r2 = new List<string>();
                // Only letters in use are tallied, named from letterNames where a non-empty name
                // is given and as A to D otherwise.
                for (int i = 0; i < 4; i++) if (res.LetterCount[i] > 0)
                    r2.Add((letterNames != null && i < letterNames.Count && !string.IsNullOrEmpty(letterNames[i]) ? letterNames[i] : ((char)('A' + i)).ToString())
                        + " " + res.LetterCount[i]);
                w.Append('\n').Append(string.Join(" · ", r2));
            }
            string lostTxt = LostWords(res.Lines, r.Rows, r.Sides, res.Dropped, unit, res.LineLost);
            if (lostTxt.Length > 0) w.Append('\n').Append(lostTxt);
            // Lay joins its notes with semicolons; the first letter is capitalised here and a full
            // stop added.
            if (!string.IsNullOrEmpty(res.Warn)) w.Append('\n').Append(Cap(res.Warn)).Append('.');
            return w.ToString();
        }

        /// <summary>A CURSOR'S SIGNATURE — the station count from the Start on the reach taken, which changes only when another spacing lands.</summary>
        public static long CursorSignature(RunLines lines, RunRule r, double mmPerUnit, double reachU)
        {
            // Returns 0 for missing input. The reach is clamped to at least 0, so BaseStations
            // always takes the cursor branch, and the count changes only when the reach passes
            // another station.
            if (lines == null || lines.SetOut == null || r == null) return 0;
            double mu = mmPerUnit > 0 ? 1 / mmPerUnit : 1;
            double s = Math.Max(1e-6, r.SpacingMm * mu);
            int a1;
            return BaseStations(r, lines.SetOut.Length, lines.SetOut.Closed, s, RunEnds.Start,
                false, r.FirstAtMm * mu, Math.Max(0, reachU), out _, out a1).Count;
        }

        public static string LostWords(RunLines lines, int rows, RunSides sides, int dropped, string unit, int[] lineLost = null)
        {
            var w = new List<string>();
            Func<double, string> len = v => PlacingWords.Len(v, unit);
            if (lines != null)
            {
                // Set when LinesFor skipped a second side that would have repeated the first.
                if (lines.OneOnLine)
                    w.Add("Both sides on the line itself: one row there, not two on the same spots "
                        + "(From the Edge above 0 makes two).");
                for (int li = 0; li < lines.Lines.Count; li++)
                {
                    var L = lines.Lines[li];
                    // Rows are numbered from 1 in the text, and the side is named only when both
                    // sides are laid.
                    string where = (rows > 1 ? "row " + (L.Row + 1) + " (" + len(L.Dist) + " from the edge)"
                                             : "the row " + len(L.Dist) + " from the edge")
                        + (sides == RunSides.One ? "" : (L.First ? " on the first side" : " on the other side"));
                    int lostHere = lineLost != null && li < lineLost.Length ? lineLost[li] : 0;
                    // A row with no parts is wholly missing. Otherwise a row is reported only when
                    // OnLines lost stations on it.
                    if (L.Parts.Count == 0) w.Add("Left out: " + where + " does not fit (the shape is narrower than that).");
                    else if (lostHere > 0) w.Add(Cap(where) + ": " + lostHere + (lostHere == 1 ? " piece" : " pieces") + " left out where the shape is narrower than that.");
                }
            }
            if (dropped > 0) w.Add(dropped + (dropped == 1 ? " piece" : " pieces") + " left out: on another piece's spot.");
            // Messages are joined by newlines. With nothing to report the result is empty, and
            // Words tests for that before appending.
            return string.Join("\n", w);
        }
        /// <summary>
        /// Upper-cases the first character with the invariant culture; null or empty input comes
        /// back unchanged.
        /// </summary>
        private static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
    }
}
