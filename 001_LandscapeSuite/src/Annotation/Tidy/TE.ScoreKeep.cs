/*
 * Keeps running totals of leader crossings, leaders passing over other bubbles and bubble overlaps
 * for a set of placed tags, updated one tag at a time. TE.ScoreKeep caches each tag's geometry in
 * a Rec built by Make and files its bounding box in a uniform grid keyed by packed cell indices.
 * Add and Remove pair a tag only with the tags that grid lookup returns, then add or subtract the
 * pair counts. Boxes that are not finite, are huge or span more than 4096 cells go to an overflow
 * set that every lookup includes. TidyBoxIndex builds the same kind of grid once over parallel box
 * arrays and answers queries by array index.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        internal sealed partial class ScoreKeep
        {
            /// <summary>
            /// Snapshot of one tag's geometry and derived counts, built by Make; Same tells whether
            /// a tag still matches it.
            /// </summary>
            internal sealed class Rec
            {
                public double X, Y;
                public string Id;
                /// <summary>
                /// Leader is a copy of the tag's points taken in Make, while LeaderRef keeps the
                /// tag's own list, so Same can detect points edited in place in that list.
                /// </summary>
                public Pt[] Leader;
                public List<Pt> LeaderRef;
                public Tgt Target;
                public List<Pt[]> Wire;
                /// <summary>
                /// Wire count at snapshot time; Same compares the list by reference, so the count
                /// is what reveals a list that grew or shrank in place.
                /// </summary>
                public int WireN;
                public HashSet<string> Own;
                /// <summary>
                /// Sb is the bubble that leader-over tests use: the same object as Bub when c.Ch
                /// &gt; 0, otherwise a copy shrunk to 95%.
                /// </summary>
                public Bub Bub, Sb;
                public List<IList<Pt>> Lines;
                public List<BoxD> LineBoxes;
                public int OverCrowns;
                public bool OnCrown, OverPlant;
                public int Clashes;
                /// <summary>
                /// Union box used to file the record in the grid; an X0 of NaN marks it as
                /// unfileable.
                /// </summary>
                public BoxD All;

                /// <summary>
                /// Double.Equals treats NaN as equal to NaN, so a tag at a NaN position can still
                /// match its record.
                /// </summary>
                public bool Same(TTag t)
                {
                    if (!t.X.Equals(X) || !t.Y.Equals(Y) || !string.Equals(t.Id, Id, StringComparison.Ordinal))
                        return false;
                    // A null target never matches, even when the record's target is also null.
                    if (!ReferenceEquals(t.Target, Target) || t.Target == null)
                        return false;
                    if (!ReferenceEquals(t.Target.Wire, Wire) || (Wire != null && Wire.Count != WireN))
                        return false;
                    if (!ReferenceEquals(t.Target.Own, Own))
                        return false;
                    var l = t.Leader;
                    // A missing leader, or one with a different point count, makes the record
                    // stale.
                    if (l == null || l.Count != Leader.Length)
                        return false;
                    for (int i = 0; i < Leader.Length; i++)
                    {
                        if (!l[i].X.Equals(Leader[i].X) || !l[i].Y.Equals(Leader[i].Y))
                            return false;
                    }
                    return true;
                }
            }

            /// <summary>
            /// Reads the target's wires, own set and the tag's leader, and caches the bubble,
            /// lines, line boxes, crown and plant counts and the union box.
            /// </summary>
            private Rec Make(Ctx c, TTag t)
            {
                var r = new Rec
                {
                    X = t.X, Y = t.Y, Id = t.Id, Target = t.Target,
                    Wire = t.Target.Wire, WireN = t.Target.Wire != null ? t.Target.Wire.Count : 0,
                    Own = t.Target.Own, LeaderRef = t.Leader,
                };
                r.Leader = t.Leader.ToArray();
                r.Bub = BubAt(c, t.X, t.Y, t.Id);
                r.Sb = c.Ch > 0 ? r.Bub : new Bub
                {
                    X = r.Bub.X, Y = r.Bub.Y, HW = r.Bub.HW * 0.95, HH = r.Bub.HH * 0.95,
                    Round = r.Bub.Round, Owner = r.Bub.Owner,
                };
                r.Lines = new List<IList<Pt>> { r.Leader };
                if (t.Target.Wire != null)
                    foreach (var w in t.Target.Wire) r.Lines.Add(w);
                // The boxes follow the order of Lines, so PairOf can index both lists with the
                // same i.
                r.LineBoxes = r.Lines.ConvertAll(l => G.BBoxOf(l, 0));
                var own = t.Target.Own;
                foreach (var line in r.Lines)
                {
                    for (int i = 0; i + 1 < line.Count; i++)
                    {
                        var p = line[i];
                        var q = line[i + 1];
                        // Crowns near the segment's box are tested; a crown counts when its centre
                        // lies within 0.8 of its radius of the segment (under 4 for R = 5), and
                        // crowns in the target's own set are skipped. A crown near two segments
                        // counts twice.
                        foreach (var e in NearC(c, Math.Min(p.X, q.X), Math.Min(p.Y, q.Y),
                            Math.Max(p.X, q.X), Math.Max(p.Y, q.Y)))
                        {
                            if (own.Contains(e.Id)) continue;
                            if (G.SegDist(e.X, e.Y, p, q) < e.R * 0.8) r.OverCrowns++;
                        }
                    }
                }
                r.OnCrown = BubOnCrown(c, r.Bub);
                r.OverPlant = PlantsWinOn && LeaderOverPlant(c, t);
                // Clearance around Sb; 0 when c.Ch is not positive.
                double d = c.Ch > 0 ? c.Ch : 0;
                double x0, y0, x1, y1;
                r.Bub.Box(out x0, out y0, out x1, out y1);
                double X0 = x0 - _bpad, Y0 = y0 - _bpad, X1 = x1 + _bpad, Y1 = y1 + _bpad;
                var sb = r.Sb;
                X0 = Math.Min(X0, sb.X - sb.HW - d);
                X1 = Math.Max(X1, sb.X + sb.HW + d);
                // The vertical reach of Sb uses HW + HH, the same extent LeaderOver tests, so the
                // box covers every segment LeaderOver could count.
                Y0 = Math.Min(Y0, sb.Y - sb.HW - sb.HH - d);
                Y1 = Math.Max(Y1, sb.Y + sb.HW + sb.HH + d);
                foreach (var bx in r.LineBoxes)
                {
                    X0 = Math.Min(X0, bx.X0); Y0 = Math.Min(Y0, bx.Y0);
                    X1 = Math.Max(X1, bx.X1); Y1 = Math.Max(Y1, bx.Y1);
                }
                // Any non-finite input poisons X0; Cells then rejects the box, File puts the tag
                // in the overflow set, and Near on this box returns every record.
                if (Bad(x0) || Bad(y0) || Bad(x1) || Bad(y1) || Bad(sb.X) || Bad(sb.Y) ||
                    Bad(sb.HW) || Bad(sb.HH) || Bad(d))
                {
                    X0 = double.NaN;
                }
                foreach (var bx in r.LineBoxes)
                {
                    if (Bad(bx.X0) || Bad(bx.Y0) || Bad(bx.X1) || Bad(bx.Y1)) X0 = double.NaN;
                }
                r.All = new BoxD(X0, Y0, X1, Y1);
                return r;
            }

            private static bool Bad(double v)
            {
                return double.IsNaN(v) || double.IsInfinity(v);
            }

            /// <summary>
            /// Crossings are counted over every line of both tags; line pairs whose boxes are
            /// disjoint are skipped before the segment-by-segment test. For a tag with a leader and
            /// one wire against a tag with only a leader, at most two line pairs are tested.
            /// </summary>
            private void PairOf(Ctx c, TTag t, Rec rt, TTag u, Rec ru,
                out int cross, out int over, out int overlap, out bool clash)
            {
                cross = 0; over = 0;
                for (int i = 0; i < rt.Lines.Count; i++)
                    for (int j = 0; j < ru.Lines.Count; j++)
                    {
                        var bi = rt.LineBoxes[i]; var bj = ru.LineBoxes[j];
                        if (bi.X1 < bj.X0 || bj.X1 < bi.X0 || bi.Y1 < bj.Y0 || bj.Y1 < bi.Y0)
                            continue;
                        var a = rt.Lines[i]; var b = ru.Lines[j];
                        for (int p = 0; p + 1 < a.Count; p++)
                            for (int q = 0; q + 1 < b.Count; q++)
                                if (G.SegsCross(a[p], a[p + 1], b[q], b[q + 1])) cross++;
                    }
                // Counted both ways, since either leader may pass over the other tag's bubble.
                over += LeaderOver(c, rt, ru) + LeaderOver(c, ru, rt);
                BubPair(c, rt.Bub, ru.Bub, out overlap, out clash);
            }

            /// <summary>
            /// Counts the segments of from's leader that come within the clearance of onto's Sb;
            /// tags sharing an id give 0.
            /// </summary>
            private static int LeaderOver(Ctx c, Rec from, Rec onto)
            {
                if (string.Equals(from.Id, onto.Id, StringComparison.Ordinal)) return 0;
                double d = c.Ch > 0 ? c.Ch : 0;
                var b = onto.Sb;
                int n = 0;
                var l = from.Leader;
                for (int i = 0; i + 1 < l.Length; i++)
                {
                    var p = l[i]; var q = l[i + 1];
                    double lx0 = Math.Min(p.X, q.X), lx1 = Math.Max(p.X, q.X);
                    double ly0 = Math.Min(p.Y, q.Y), ly1 = Math.Max(p.Y, q.Y);
                    // Cheap rejection: the segment's box against Sb grown by the clearance, before
                    // the exact gap test.
                    if (b.X + b.HW + d < lx0 || b.X - b.HW - d > lx1 ||
                        b.Y + b.HW + b.HH + d < ly0 || b.Y - b.HW - b.HH - d > ly1)
                    {
                        continue;
                    }
                    if (G.GapSeg(b, p, q) < d) n++;
                }
                return n;
            }

            /// <summary>
            /// Neighbours are found before the record is stored or filed, so the tag is never
            /// paired with itself; a clash raises the count on both records.
            /// </summary>
            public void Add(Ctx c, TTag t)
            {
                var r = Make(c, t);
                var near = Near(r.All);
                foreach (var o in near)
                {
                    var ro = Recs[o];
                    int cr, ov, olp;
                    bool cl;
                    PairOf(c, t, r, o, ro, out cr, out ov, out olp, out cl);
                    Crossings += cr; OverTags += ov; Overlaps += olp;
                    if (cl) { r.Clashes++; ro.Clashes++; }
                }
                // The stored record is what Remove later reads, so a tag must be added before it
                // is removed.
                Recs[t] = r;
                File(t, r.All, true);
            }

            public void Remove(Ctx c, TTag t)
            {
                // Unfiled before the lookup so Near does not return the tag itself. The pair
                // values are recomputed from the stored record and the neighbours' current records
                // and subtracted; only the neighbours' clash counts drop, since this record is
                // discarded.
                var r = Recs[t];
                Recs.Remove(t);
                File(t, r.All, false);
                var near = Near(r.All);
                foreach (var o in near)
                {
                    var ro = Recs[o];
                    int cr, ov, olp;
                    bool cl;
                    PairOf(c, t, r, o, ro, out cr, out ov, out olp, out cl);
                    Crossings -= cr; OverTags -= ov; Overlaps -= olp;
                    if (cl) ro.Clashes--;
                }
            }

            /// <summary>
            /// Maps a box to an inclusive cell range: with _cs = 10, x from 5 to 25 and y from 0 to
            /// 9 give cells i 0 to 2 and j 0 to 0, three cells. Floors beyond 1e15 are refused
            /// before the cast to long.
            /// </summary>
            private bool Cells(BoxD b, out long i0, out long j0, out long i1, out long j1)
            {
                i0 = j0 = i1 = j1 = 0;
                if (Bad(b.X0) || Bad(b.Y0) || Bad(b.X1) || Bad(b.Y1) || b.X1 < b.X0 || b.Y1 < b.Y0)
                    return false;
                double fi0 = Math.Floor(b.X0 / _cs), fj0 = Math.Floor(b.Y0 / _cs);
                double fi1 = Math.Floor(b.X1 / _cs), fj1 = Math.Floor(b.Y1 / _cs);
                if (Math.Abs(fi0) > 1e15 || Math.Abs(fj0) > 1e15 ||
                    Math.Abs(fi1) > 1e15 || Math.Abs(fj1) > 1e15)
                {
                    return false;
                }
                i0 = (long)fi0; j0 = (long)fj0; i1 = (long)fi1; j1 = (long)fj1;
                // Boxes over 4096 cells return false and go to the overflow set instead of
                // thousands of cell lists.
                return (i1 - i0 + 1) * (j1 - j0 + 1) <= 4096L;
            }

            private void File(TTag t, BoxD b, bool add)
            {
                long i0, j0, i1, j1;
                if (!Cells(b, out i0, out j0, out i1, out j1))
                {
                    if (add) _big.Add(t); else _big.Remove(t);
                    return;
                }
                for (long i = i0; i <= i1; i++)
                    for (long j = j0; j <= j1; j++)
                    {
                        // Packs i into the high 32 bits and the low 32 bits of j into the low
                        // half: i = 1, j = -1 gives 0x1FFFFFFFF.
                        long k = (i << 32) ^ (j & 0xFFFFFFFFL);
                        if (add)
                        {
                            List<TTag> l;
                            if (!_cells.TryGetValue(k, out l)) { l = new List<TTag>(); _cells[k] = l; }
                            l.Add(t);
                        }
                        else
                        {
                            List<TTag> l;
                            if (_cells.TryGetValue(k, out l))
                            {
                                l.Remove(t);
                                // Empty lists are dropped so the dictionary holds only occupied
                                // cells.
                                if (l.Count == 0) _cells.Remove(k);
                            }
                        }
                    }
            }

            /// <summary>
            /// _buf and _seen are shared scratch cleared on each call, and the result is a fresh
            /// copy so it survives the next call. Overflow tags are always included. Returned tags
            /// only share a grid cell with b and need not overlap it.
            /// </summary>
            private List<TTag> Near(BoxD b)
            {
                _buf.Clear();
                _seen.Clear();
                foreach (var t in _big)
                    if (_seen.Add(t)) _buf.Add(t);
                long i0, j0, i1, j1;
                if (!Cells(b, out i0, out j0, out i1, out j1))
                {
                    foreach (var t in Recs.Keys)
                        if (_seen.Add(t)) _buf.Add(t);
                    return new List<TTag>(_buf);
                }
                for (long i = i0; i <= i1; i++)
                    for (long j = j0; j <= j1; j++)
                    {
                        List<TTag> l;
                        if (!_cells.TryGetValue((i << 32) ^ (j & 0xFFFFFFFFL), out l)) continue;
                        foreach (var t in l)
                            if (_seen.Add(t)) _buf.Add(t);
                    }
                return new List<TTag>(_buf);
            }
        }
    }

    /// <summary>Spatial bucket index over axis-aligned boxes.</summary>
    internal sealed class TidyBoxIndex
    {
        private readonly double[] _x0, _y0, _x1, _y1;
        private readonly double _cs;
        private readonly int[] _seen;
        private const long MaxCellsPerBox = 4096L;

        public TidyBoxIndex(double[] x0, double[] y0, double[] x1, double[] y1, double cell)
        {
            _x0 = x0; _y0 = y0; _x1 = x1; _y1 = y1;
            // A cell size that is not positive or not finite falls back to 1.0.
            _cs = cell > 0 && !double.IsInfinity(cell) && !double.IsNaN(cell) ? cell : 1.0;
            // One stamp slot per box: a box is already output in the current query when its slot
            // equals the query's stamp, so nothing needs clearing between queries.
            _seen = new int[x0.Length];
            for (int k = 0; k < x0.Length; k++)
            {
                long i0, j0, i1, j1;
                // Boxes that cannot be mapped or span more than MaxCellsPerBox cells go to _big
                // and are returned by every query.
                if (!Cells(x0[k], y0[k], x1[k], y1[k], out i0, out j0, out i1, out j1) ||
                    (i1 - i0 + 1) * (j1 - j0 + 1) > MaxCellsPerBox)
                {
                    _big.Add(k);
                    continue;
                }
                for (long i = i0; i <= i1; i++)
                    for (long j = j0; j <= j1; j++)
                    {
                        long key = (i << 32) ^ (j & 0xFFFFFFFFL);
                        List<int> l;
                        if (!_cells.TryGetValue(key, out l))
                        {
                            l = new List<int>();
                            _cells[key] = l;
                        }
                        l.Add(k);
                    }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these collections exist when the
        /// constructor fills them.
        /// </summary>
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        private readonly List<int> _big = new List<int>();
        private int _stamp;

        /// <summary>
        /// Unlike the ScoreKeep version, this does not cap the cell count; the constructor and Near
        /// apply their own limits.
        /// </summary>
        private bool Cells(
            double x0, double y0, double x1, double y1,
            out long i0, out long j0, out long i1, out long j1)
        {
            i0 = j0 = i1 = j1 = 0;
            if (!Finite(x0) || !Finite(y0) || !Finite(x1) || !Finite(y1) || x1 < x0 || y1 < y0)
                return false;
            double fi0 = Math.Floor(x0 / _cs), fj0 = Math.Floor(y0 / _cs);
            double fi1 = Math.Floor(x1 / _cs), fj1 = Math.Floor(y1 / _cs);
            if (Math.Abs(fi0) > 1e15 || Math.Abs(fj0) > 1e15 ||
                Math.Abs(fi1) > 1e15 || Math.Abs(fj1) > 1e15)
            {
                return false;
            }
            i0 = (long)fi0; j0 = (long)fj0; i1 = (long)fi1; j1 = (long)fj1;
            return true;
        }

        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        public void Near(double x0, double y0, double x1, double y1, List<int> outp)
        {
            outp.Clear();
            int s = ++_stamp;
            foreach (var k in _big)
            {
                _seen[k] = s;
                outp.Add(k);
            }
            long i0, j0, i1, j1;
            // When the query is unmappable or covers more cells than are occupied, scanning every
            // occupied list is cheaper. A query over 100 cells with 20 occupied scans the 20
            // lists.
            if (!Cells(x0, y0, x1, y1, out i0, out j0, out i1, out j1) ||
                (i1 - i0 + 1) * (j1 - j0 + 1) > _cells.Count)
            {
                foreach (var l in _cells.Values)
                    foreach (var k in l)
                        if (_seen[k] != s) { _seen[k] = s; outp.Add(k); }
                return;
            }
            for (long i = i0; i <= i1; i++)
                for (long j = j0; j <= j1; j++)
                {
                    List<int> l;
                    if (!_cells.TryGetValue((i << 32) ^ (j & 0xFFFFFFFFL), out l)) continue;
                    foreach (var k in l)
                        if (_seen[k] != s) { _seen[k] = s; outp.Add(k); }
                }
        }
    }

    internal sealed class HInfo
    {
        public string Id;
        public List<Pt[]> Rings, Thin;
        public double X0, Y0, X1, Y1, Area;
        public HashSet<string> Inside;
    }
}
