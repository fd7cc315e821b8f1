using System;
using System.Collections.Generic;
using System.Linq;
using L = LandscapeSuite.Core.Lay.LayMath;
using P = LandscapeSuite.Core.Lay.LayPt;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// Tight curves on an outline.  A run of edges tagged with the same
    /// arc is replaced by a fitted circle and an apex where the straight
    /// neighbours meet.  The courses are laid on the reduced outline and
    /// then trimmed round each curve.
    /// </summary>
    public static class BorderFillet
    {
        /// <summary>
        /// Finds the tight curves of an outline.  There is one for each
        /// maximal run of at least two edges carrying the same arc tag.
        /// Both neighbours of the run must be untagged and masked in, and
        /// so must every edge of the run.  A circle is fitted through the
        /// run's first, middle and last points.  The run is kept only when
        /// all of these hold:
        /// the circle's centre lies on the inner side of the middle edge;
        /// its radius is below <paramref name="width"/>;
        /// the neighbouring edges meet at an apex that is not behind
        /// either end;
        /// that apex lies within four radii plus the width plus a metre
        /// of both ends.
        /// </summary>
        public static List<TightCurve> Find(IList<P> poly, IList<bool> mask, IList<string> arc,
                                            double width, bool outward)
        {
            var result = new List<TightCurve>();
            int n = poly == null ? 0 : poly.Count;
            // Fewer than four vertices leaves no room for a run of two plus two straight
            // neighbours, so the result stays empty, as it does for a missing arc list or a
            // non-positive width.
            if (n < 4 || arc == null || arc.Count < n || width <= 0) return result;
            var nrm = BorderGeom.Normals(poly, outward);
            var dirs = new P[n];
            for (int e = 0; e < n; e++) dirs[e] = BorderGeom.Unit(poly[(e + 1) % n] - poly[e]);
            // With no mask every edge counts as in; an edge past the end of a short mask counts as
            // out.
            Func<int, bool> on = i => mask == null || (i < mask.Count && mask[i]);
            for (int e0 = 0; e0 < n; e0++)
            {
                string a = arc[e0];
                if (a == null) continue;
                int p = (e0 - 1 + n) % n;
                // Only the first edge of a run starts a search, so each run is collected once
                // however long it is.
                if (arc[p] == a) continue;     // a run starts at its first edge
                var arcEdges = new List<int>();
                int f = e0;
                // The count cap stops the walk when every edge carries the same tag, which would
                // otherwise loop forever.
                while (arc[f] == a && arcEdges.Count < n) { arcEdges.Add(f); f = (f + 1) % n; }
                int q = f;
                // A run covering all edges but one or none leaves no two distinct straight
                // neighbours to meet at an apex.
                if (arcEdges.Count < 2 || arcEdges.Count >= n - 1) continue;
                if (p == q) continue;                // nothing else touches it
                // Both neighbours straight and in the mask, and every edge of the run too.
                if (arc[p] != null || arc[q] != null || !on(p) || !on(q)) continue;
                if (arcEdges.Any(i => !on(i))) continue;
                var pts = new List<P>();
                foreach (int e in arcEdges) pts.Add(poly[e]);
                // The vertex after the last run edge closes the curve, so pts holds one more point
                // than the run has edges.
                pts.Add(poly[q]);
                P centre;
                double r;
                // The circle passes through the run's first, middle and last points; for a run of
                // two edges these are its three vertices.
                if (!Circle(pts[0], pts[pts.Count / 2], pts[pts.Count - 1], out centre, out r)) continue;
                int m = arcEdges[arcEdges.Count / 2];
                var mid = (poly[m] + poly[(m + 1) % n]) * 0.5;
                // The centre must sit on the inner side, the radius below the width.
                if ((centre - mid).Dot(nrm[m]) <= 0 || r >= width - 1e-6) continue;
                P v;
                if (!BorderGeom.LineX(poly[p], dirs[p], poly[q], dirs[q], out v)) continue;
                // The apex may not lie behind either end of the run.
                if ((v - pts[0]).Dot(dirs[p]) < -1) continue;
                if ((pts[pts.Count - 1] - v).Dot(dirs[q]) < -1) continue;
                // Example: radius 2 and width 3 allow the apex up to 4*2 + 3 + 1 = 12 from each
                // end.
                if ((v - pts[0]).Length > 4 * r + width + 1) continue;
                if ((v - pts[pts.Count - 1]).Length > 4 * r + width + 1) continue;
                result.Add(new TightCurve
                {
                    Before = p, After = q,
                    First = arcEdges[0], Last = arcEdges[arcEdges.Count - 1],
                    V = v, T1 = pts[0], T2 = pts[pts.Count - 1],
                    Mid = MidOf(pts),
                    Centre = centre, R = r, Pts = pts
                });
            }
            return result;
        }

        /// <summary>
        /// Removes each tight curve's run of vertices from the outline.
        /// The vertex after the run is moved to the curve's apex.  Returns
        /// the reduced polygon and, for each remaining vertex, its index in
        /// the original outline.
        /// </summary>
        public static List<P> Reduce(IList<P> poly, IList<TightCurve> tight, out int[] map)
        {
            int n = poly.Count;
            var cut = new HashSet<int>();
            // Keyed by the edge after the run, so that vertex takes the apex position in the
            // reduced outline.
            var apex = new Dictionary<int, P>();          // edge After → fitted vertex
            foreach (var t in tight)
            {
                int e = t.First;
                while (true)
                {
                    // The walk wraps past the last index, so a run that crosses vertex zero is cut
                    // in full.
                    cut.Add(e);
                    if (e == t.Last) break;
                    e = (e + 1) % n;
                }
                apex[t.After] = t.V;
            }
            var result = new List<P>();
            var keep = new List<int>();
            for (int e = 0; e < n; e++)
            {
                if (cut.Contains(e)) continue;
                // map records original indices for kept vertices only; callers turn reduced edge
                // numbers back through it.
                result.Add(apex.TryGetValue(e, out var a) ? a : poly[e]);
                keep.Add(e);
            }
            map = keep.ToArray();
            return result;
        }

        /// <summary>
        /// Lays an area with its tight curves:
        /// 1. reduce the outline;
        /// 2. lay the courses on it;
        /// 3. map edges, corners and sources back to the original outline;
        /// 4. trim the pieces round each curve;
        /// 5. shorten the run by what each curved corner saves.
        /// </summary>
        internal static BorderResult Lay(IList<P> poly, IList<bool> mask, IList<BorderCourse> list,
                                         BorderMakeUp rule, BorderCorner corner, bool outward,
                                         IList<string> arc, CurveLay curve, ICollection<int> swap,
                                         List<TightCurve> tight)
        {
            int[] map;
            var reduced = Reduce(poly, tight, out map);
            int rn = reduced.Count;
            var rmask = new List<bool>(rn);
            var rarc = new List<string>(rn);
            HashSet<int> rswap = null;
            for (int e = 0; e < rn; e++)
            {
                // Mask, arc tags and swaps are carried over by original index so each reduced edge
                // keeps its own settings.
                rmask.Add(mask == null || (map[e] < mask.Count && mask[map[e]]));
                rarc.Add(arc[map[e]]);
                if (swap != null && swap.Contains(map[e])) (rswap ?? (rswap = new HashSet<int>())).Add(e);
            }
            // When no reduced edge is tagged, null is passed instead of an all-null tag list.
            bool any = rarc.Any(a => a != null);
            var result = BorderEngine.CoursesCore(reduced, rmask, list, rule, corner,
                                                  outward, any ? rarc : null, curve, rswap);
            // Pieces with an edge outside the reduced range are left with the value they already
            // had.
            foreach (var pc in result.Pieces) if (pc.Edge >= 0 && pc.Edge < rn) pc.Edge = map[pc.Edge];
            // A corner at a fitted curve is placed at the curve's midpoint.
            var trn = tight.ToDictionary(t => t.After);
            for (int i = 0; i < result.Corners.Count; i++)
            {
                var bc = result.Corners[i];
                // Corner indices are reduced vertices; the vertex after a run is the moved apex,
                // so it finds its curve here.
                int e = map[bc.Index];
                var at = trn.TryGetValue(e, out var t) ? t.Mid : bc.At;
                result.Corners[i] = new ButtCorner(e, at, bc.HThrough);
            }
            if (result.Src != null)
                for (int i = 0; i < result.Src.Length; i++)
                    if (result.Src[i] >= 0 && result.Src[i] < rn) result.Src[i] = map[result.Src[i]];
            double D = 0, P = 0;
            // D sums the course depths and P takes the largest P, giving the band's full depth for
            // the keep region.
            foreach (var c in list) { D += c.D; P = Math.Max(P, c.P); }
            foreach (var t in tight)
            {
                var keep = Keep(t, poly, D, P);
                // The triangle between the tangent points and the apex.
                var clip = new List<P> { t.T1, t.V, t.T2 };
                // The loop runs backwards so RemoveAt does not shift pieces still to be visited.
                for (int g = result.Pieces.Count - 1; g >= 0; g--)
                {
                    var pc = result.Pieces[g];
                    // Only pieces that reach into the corner triangle are trimmed.
                    var made = L.ClipConvex(pc.Poly, clip);
                    // Pieces that overlap the corner triangle by under half a square unit are left
                    // untouched.
                    if (made.Count < 3 || Math.Abs(L.Area(made)) < 0.5) continue;
                    var cut = L.ClipConvex(pc.Poly, keep);
                    // A piece left with under one square unit after trimming is dropped rather
                    // than kept as a sliver.
                    if (cut.Count < 3 || Math.Abs(L.Area(cut)) < 1.0)
                    {
                        result.Pieces.RemoveAt(g);
                        continue;
                    }
                    pc.Poly = cut;
                    var lc = list[Math.Max(0, Math.Min(list.Count - 1, pc.Course))];
                    // The area threshold is at least one, whatever the course's P times D.
                    BorderLeg.Reclass(pc, Math.Max(1, lc.P * lc.D));
                }
                // Curves whose straight neighbours turn by more than 150 degrees count as Piece
                // and keep the full run.
                if (Turned(t, poly, corner) != BorderCorner.Piece)
                {
                    // Example: legs of 3 and 3 round an arc path of 5 save 1, and half of that is
                    // taken from the run.
                    double chord = (t.V - t.T1).Length + (t.T2 - t.V).Length - BorderEngine.PathLength(t.Pts);
                    result.Run -= chord / 2;
                }
            }
            return result;
        }

        static BorderCorner Turned(TightCurve t, IList<P> poly, BorderCorner corner)
        {
            var d1 = BorderGeom.Unit(t.T1 - poly[t.Before]);
            var d2 = BorderGeom.Unit(poly[(t.After + 1) % poly.Count] - t.T2);
            // The dot product is clamped to [-1, 1] so rounding cannot push Acos out of its
            // domain.
            double a = Math.Acos(Math.Max(-1, Math.Min(1, d1.Dot(d2)))) * 180 / Math.PI;
            // Below 60 degrees the corner is always a mitre and above 150 always a piece; between
            // them the caller's choice stands.
            if (a < 60) return BorderCorner.Mitre;
            if (a > 150) return BorderCorner.Piece;
            return corner;
        }

        /// <summary>
        /// The convex region kept round a tight curve.  It is the hull of
        /// the curve's points, the two tangent lines run far back, and a
        /// point well out beyond the apex.
        /// </summary>
        static List<P> Keep(TightCurve t, IList<P> poly, double D, double P)
        {
            var d1 = BorderGeom.Unit(t.T1 - poly[t.Before]);
            var d2 = BorderGeom.Unit(poly[(t.After + 1) % poly.Count] - t.T2);
            // Ten times every length involved pushes the hull's outer points well beyond any piece
            // near the curve.
            double off = 10 * (D + P + (t.V - t.T1).Length + (t.T2 - t.V).Length + t.R);
            // Each side normal is flipped to point towards the centre, so their sum points from
            // the apex into the curve.
            var px = BorderGeom.Perp(d1); if ((t.Centre - t.T1).Dot(px) < 0) px = px * -1;
            var py = BorderGeom.Perp(d2); if ((t.Centre - t.T2).Dot(py) < 0) py = py * -1;
            var away = BorderGeom.Unit(px + py);
            var pts = new List<P>(t.Pts);
            pts.Add(t.T1 - d1 * off);
            pts.Add(t.T2 + d2 * off);
            // The far point lies three times further out than the tangent ends so the hull still
            // covers the apex side.
            pts.Add(t.V + away * (3 * off));
            return BorderGeom.Hull(pts);
        }

        // A circle through three points (centre, radius).  It returns
        // false for collinear or coincident points.
        public static bool Circle(P a, P b, P d, out P c, out double r)
        {
            c = new P(0, 0); r = 0;
            double den = 2 * (a.X * (b.Y - d.Y) + b.X * (d.Y - a.Y) + d.X * (a.Y - b.Y));
            // A zero determinant means the three points lie on one line or two coincide.
            if (Math.Abs(den) < 1e-9) return false;
            double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, d2 = d.X * d.X + d.Y * d.Y;
            c = new P((a2 * (b.Y - d.Y) + b2 * (d.Y - a.Y) + d2 * (a.Y - b.Y)) / den,
                      (a2 * (d.X - b.X) + b2 * (a.X - d.X) + d2 * (b.X - a.X)) / den);
            r = (a - c).Length;
            // A radius near zero from almost coincident points is also reported as failure.
            return r > 1e-6;
        }

        static P MidOf(IList<P> pts)
        {
            double half = BorderEngine.PathLength(pts) / 2, d = 0;
            for (int k = 1; k < pts.Count; k++)
            {
                double step = (pts[k] - pts[k - 1]).Length;
                // The step > 0 test skips repeated points and so avoids dividing by zero.
                if (d + step >= half && step > 0)
                    return pts[k - 1] + (pts[k] - pts[k - 1]) * ((half - d) / step);
                d += step;
            }
            // This fallback is reached when every step is zero or the half length falls past the
            // last point.
            return pts[pts.Count / 2];
        }
    }

}
