using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>Where a walking path crosses an aisle edge, and the layer that plans the crossing.</summary>
    public static class CrossingApi
    {
        static ICrossingLayer _layer;
        public static ICrossingLayer Layer { get { return _layer ?? (_layer = new LandscapeSuite.Drawing.Access.CrossingLayer()); } }

        /// <summary>The first point where the path crosses the aisle edge from a to b, the edge's
        /// direction, and the side of the edge the path goes on to.</summary>
        public static CrossingSite SiteFromPath(LayPt a, LayPt b, IList<LayPt> path, double aisleMm, out string why)
        {
            why = "";
            LayPt edge = b - a;
            double edgeLen = edge.Length;
            // Edges under one unit long are refused, since the direction below divides by the
            // length.
            if (edgeLen < 1) { why = "the aisle edge has no length"; return null; }
            if (path == null || path.Count < 2) { why = "the path has fewer than two points"; return null; }
            for (int i = 0; i + 1 < path.Count; i++)
            {
                LayPt p0 = path[i], p1 = path[i + 1];
                LayPt seg = p1 - p0;
                double den = seg.Cross(edge);
                // Parallel or zero-length path pieces are skipped because the crossing solve
                // divides by their cross product.
                if (Math.Abs(den) < 1e-9 || seg.Length < 1e-6) continue;
                LayPt off = a - p0;
                // t is the fraction along the path piece and u along the edge; both must lie in
                // 0..1 (with a small tolerance) to count.
                double t = off.Cross(edge) / den;
                double u = off.Cross(seg) / den;
                if (t < -1e-9 || t > 1.000000001 || u < -1e-9 || u > 1.000000001) continue;
                LayPt hit = p0 + seg * t;
                LayPt next = p1;
                // When the hit lands on a vertex, the side is read from the point after it, so a
                // crossing at a corner still gets a direction.
                if ((p1 - hit).Length < 1 && i + 2 < path.Count) next = path[i + 2];
                // Side is +1 when the path goes on to the left of a→b and -1 to the right; a zero
                // cross product counts as +1.
                int side = (next - hit).Length < 1
                    ? (edge.Cross(seg) >= 0 ? 1 : -1)
                    : (edge.Cross(next - hit) >= 0 ? 1 : -1);
                return new CrossingSite { A = hit, Dir = edge * (1.0 / edgeLen), Side = side, AisleMm = aisleMm, PathDir = seg };
            }
            why = "the path does not cross that aisle edge";
            return null;
        }
    }
}
