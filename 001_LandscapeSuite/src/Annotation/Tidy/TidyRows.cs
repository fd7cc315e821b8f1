using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    // Rows of like objects, and checks of leaders against them. Rows come only from the objects'
    // own (PCA) direction, never the drawing axes.
    internal static class TidyRows
    {
        // "Square" test: the lean is a cosine, so 0.26 allows about 15 degrees off square either way.
        private const double SquareTol = 0.26;
        // A segment at least this close to its row's direction (about 25 degrees) runs along it.
        private const double AlongCos = 0.906;

        // Notes are placed by their centre and size 2 * R; areas by the box centre of their largest
        // ring. Candidates of the same kind and similar size that sit close together are linked, up
        // to 14 linked candidates are gathered within three hops, and those lying along an elongated
        // PCA line form a row keyed by the target's id.
        internal static Dictionary<string, TRow> Detect(IList<TidyTarget> targets)
        {
            var result = new Dictionary<string, TRow>(StringComparer.Ordinal);
            var list = new List<Info>();
            if (targets == null) return result;
            foreach (var t in targets)
            {
                if (t == null || t.Id == null) continue;
                // A note's size is its diameter, and a note with a non-positive R is left out of
                // detection.
                if (t.Kind == TidyKind.Note && t.R > 0) { list.Add(new Info { T = t, X = t.X, Y = t.Y, S = 2 * t.R }); continue; }
                if (t.Kind != TidyKind.Area || t.Rings == null || t.Rings.Count == 0) continue;
                // An area's detection position is the centre of its largest ring.
                Pt[] big = null;
                // Starting at -1 lets a ring of zero area still be chosen if it is the only valid
                // one.
                double bigA = -1;
                foreach (var ring in t.Rings)
                {
                    if (ring == null || ring.Length < 3) continue;
                    double a = G.PolyArea(ring);
                    if (a > bigA) { bigA = a; big = ring; }
                }
                if (big == null) continue;
                BoxD bx = G.BBoxOf(big, 0);
                var inf = new Info
                {
                    T = t,
                    X = (bx.X0 + bx.X1) / 2,
                    Y = (bx.Y0 + bx.Y1) / 2,
                    S = Math.Max(bx.X1 - bx.X0, bx.Y1 - bx.Y0),
                    Area = true,
                };
                // The area's own PCA gives its direction and its elongation ratio, and both are
                // used when the area ends up alone.
                Pca(big, out inf.Ux, out inf.Uy, out inf.Ratio);
                list.Add(inf);
            }
            int n = list.Count;
            var near = new List<int>[n];
            for (int a = 0; a < n; a++) near[a] = new List<int>();
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                {
                    var ya = list[a];
                    var yb = list[b];
                    // Notes and areas never link to each other.
                    if (ya.Area != yb.Area) continue;
                    double big = Math.Max(ya.S, yb.S);
                    double small = Math.Min(ya.S, yb.S);
                    // Empty-extent candidates have no honest size to compare and never link.
                    if (small <= 0) continue;
                    // Sizes may differ by at most a factor of 2.5: 4 and 10 link, but 4 and 10.1
                    // do not.
                    if (big > 2.5 * small) continue;
                    // Long narrow areas take no part in linking. They become rows of one below.
                    if (ya.Area && (ya.Ratio >= 4 || yb.Ratio >= 4)) continue;
                    double dx = ya.X - yb.X;
                    double dy = ya.Y - yb.Y;
                    // Centres must be within twice the larger size of each other, compared squared
                    // so that no root is taken.
                    if (dx * dx + dy * dy > 4 * big * big) continue;
                    near[a].Add(b);
                    near[b].Add(a);
                }
            for (int a = 0; a < n; a++)
            {
                var s = list[a];
                if (s.Area && s.Ratio >= 4)
                {
                    // A long, narrow area is kept as its own row of one along its own direction,
                    // so it never promotes itself into a row of its neighbours.
                    var one = new TRow { Ux = s.Ux, Uy = s.Uy, Size = Math.Min(s.S, s.S / s.Ratio * 2) };
                    one.Members.Add(s.T);
                    result[s.T.Id] = one;
                    continue;
                }
                if (near[a].Count == 0) continue;
                // Breadth-first over the links, at most three hops and 14 members.
                var visited = new HashSet<int> { a };
                var frontier = new List<int> { a };
                for (int depth = 0; depth < 3 && visited.Count < 14; depth++)
                {
                    var next = new List<int>();
                    foreach (int f in frontier)
                        foreach (int nb in near[f])
                            if (visited.Count < 14 && visited.Add(nb)) next.Add(nb);
                    frontier = next;
                }
                // Fewer than three candidates cannot show a direction, so no row is formed.
                if (visited.Count < 3) continue;
                var pts = new List<Pt>();
                foreach (int k in visited) pts.Add(new Pt(list[k].X, list[k].Y));
                double ux, uy, R;
                Pca(pts.ToArray(), out ux, out uy, out R);
                // Only an elongated group is a row.
                if (R < 3) continue;
                double mx = 0, my = 0;
                foreach (var p in pts) { mx += p.X; my += p.Y; }
                mx /= pts.Count;
                my /= pts.Count;
                var newRow = new TRow { Ux = ux, Uy = uy, Size = s.S };
                foreach (int k in visited)
                    // Perpendicular distance from the row line: members within 0.6 * size join.
                    if (Math.Abs((-(list[k].X - mx) * uy) + (list[k].Y - my) * ux) <= 0.6 * list[k].S + 1e-12)
                        newRow.Members.Add(list[k].T);
                // The row is stored only under the starting candidate's id, so that candidate must
                // have passed the band test itself.
                if (newRow.Members.Count < 3 || !newRow.Members.Contains(s.T)) continue;
                result[s.T.Id] = newRow;
            }
            return result;
        }

        // 2x2 covariance PCA: the principal direction and the square root of the eigenvalue ratio
        // (1e4 for collinear points).
        private static void Pca(Pt[] pts, out double ux, out double uy, out double ratio)
        {
            ux = 1; uy = 0; ratio = 1;
            int n = pts.Length;
            if (n < 2) return;
            double mx = 0, my = 0;
            foreach (var p in pts) { mx += p.X; my += p.Y; }
            mx /= n; my /= n;
            double sxx = 0, syy = 0, sxy = 0;
            foreach (var p in pts)
            {
                double dx = p.X - mx, dy = p.Y - my;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
            }
            double tr = sxx + syy;
            double det = sxx * syy - sxy * sxy;
            double disc = Math.Sqrt(Math.Max(0, tr * tr / 4 - det));
            double l1 = tr / 2 + disc;
            double l2 = Math.Max(0, tr / 2 - disc);
            // All points coincide, so the default direction (1, 0) and ratio 1 are kept.
            if (l1 <= 0) return;
            // The half-angle form gives the major-axis angle directly, with no eigenvector solve.
            double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            ux = Math.Cos(th); uy = Math.Sin(th);
            // The ratio is capped at 1e4 when the minor eigenvalue is negligible, which avoids
            // dividing by a near-zero value.
            ratio = l2 <= l1 * 1e-8 ? 1e4 : Math.Sqrt(l1 / l2);
        }

        // "The leader is roughly square": bend, arrow within 15 degrees of straight across a row
        // line, or of the nearer axis when the member belongs to no row.
        internal static bool Square(TRow row, Pt bend, Pt arrow)
        {
            double dx = arrow.X - bend.X, dy = arrow.Y - bend.Y;
            double m = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length leg has no direction and is treated as square.
            if (m < 1e-12) return true;
            dx /= m; dy /= m;
            // The dot product with the row direction is the cosine to the row, and near 0 means
            // across it.
            if (row != null) return Math.Abs(dx * row.Ux + dy * row.Uy) <= SquareTol;
            return Math.Min(Math.Abs(dx), Math.Abs(dy)) <= SquareTol;
        }

        // How far the leader leans off square: 0 = square across the row or on an axis, 1 = along
        // the row or at 45 degrees to the axes.
        internal static double Lean(TRow row, Pt bend, Pt arrow)
        {
            double dx = arrow.X - bend.X, dy = arrow.Y - bend.Y;
            double m = Math.Sqrt(dx * dx + dy * dy);
            if (m < 1e-12) return 0;
            dx /= m; dy /= m;
            // With no row, the smaller of the two components is at most sin 45, about 0.7071.
            // Dividing by 0.7072 scales that to just under 1.
            return row != null ? Math.Abs(dx * row.Ux + dy * row.Uy) : Math.Min(Math.Abs(dx), Math.Abs(dy)) / 0.7072;
        }

        // A leader runs along its row when one of its segments is within 25 degrees of the row
        // direction and another member of the row sits on that segment.
        internal static bool Along(TRow row, string selfId, IList<Pt> lines)
        {
            if (row == null || lines == null || lines.Count < 2 || row.Members.Count < 2) return false;
            for (int i = 0; i + 1 < lines.Count; i++)
            {
                var a = lines[i];
                var b = lines[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double mag = Math.Sqrt(dx * dx + dy * dy);
                if (mag < 1e-9) continue;
                // A cosine of 0.906 corresponds to about 25 degrees, and a segment in either
                // direction along the row counts.
                if (Math.Abs((dx * row.Ux + dy * row.Uy) / mag) < AlongCos) continue;
                double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
                double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
                foreach (var t in row.Members)
                {
                    // The leader's own target is skipped, so a leader cannot run along a row just
                    // by touching itself.
                    if (t.Id == selfId) continue;
                    if (t.Kind == TidyKind.Note)
                    {
                        // Bounding boxes are compared first, which rejects most members before the
                        // exact distance test.
                        if (t.X + t.R < x0 || t.X - t.R > x1 || t.Y + t.R < y0 || t.Y - t.R > y1) continue;
                        if (G.SegDist(t.X, t.Y, a, b) < t.R) return true;
                    }
                    else
                    {
                        if (t.Rings == null) continue;
                        foreach (var ring in t.Rings)
                        {
                            if (ring == null || ring.Length < 3) continue;
                            var bb = G.BBoxOf(ring, 0);
                            if (bb.X1 < x0 || bb.X0 > x1 || bb.Y1 < y0 || bb.Y0 > y1) continue;
                            if (G.SegHitsPoly(a, b, ring)) return true;
                        }
                    }
                }
            }
            return false;
        }

        // True when the leader runs past its base and its last segment is not square.
        internal static bool SlantedFar(TRow row, IList<Pt> lines, bool past)
        {
            if (!past || lines == null || lines.Count < 2) return false;
            // Only the last segment, the one ending at the arrow, is checked for squareness.
            return !Square(row, lines[lines.Count - 2], lines[lines.Count - 1]);
        }

        private sealed class Info
        {
            public TidyTarget T;
            public double X, Y, S;
            public double Ux, Uy, Ratio;
            public bool Area;
        }
    }
}
