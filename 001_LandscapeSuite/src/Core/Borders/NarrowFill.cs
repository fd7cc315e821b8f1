using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders {
  // Narrow-lot field routing. Where the field between the banded borders is too narrow to read as its own
  // course, the borders meet in the middle: their inner faces are carried to the mid-line and each border
  // course is trimmed to its half. Field loops left narrower than one course are laid as border too.
  public static class NarrowFill {
    /// <summary>
    /// Half-extent of the trimming half-planes in MeetInTheMiddle; it must exceed any drawing
    /// dimension or the clip would cut pieces short along the edge.
    /// </summary>
    const double Big = 1.0e7;

    // Meets the borders in the middle, then sorts the inner field loops into field and border fill.
    public static NarrowResult Apply(IList<LayPt> outline, IList<bool> mask, double depth, BorderCourse course, List<BorderPiece> pieces,
      IList<LayPt> inner, IList<string> arc = null) {
      var r = new NarrowResult();
      if (outline == null || outline.Count < 3 || depth <= 0) {
        if (inner != null && inner.Count > 2) r.Field.Add(new List<LayPt>(inner));
        return r;
      }
      MeetInTheMiddle(outline, mask, depth, pieces, r, arc);
      // Loops whose winding is opposite the outline's are holes or fold-backs, not field; a
      // zero-area outline is treated as positive so the comparison still has a sign.
      double sign = LoopClean.Sign(LayMath.Area(outline)); if (sign == 0) sign = 1;
      double minWidth = System.Math.Max(1.0, course.D);
      foreach (var loop in Simple(inner)) {
        double area = LayMath.Area(loop);
        // NaN, sub-unit and reverse-wound loops are dropped from the field; only a reverse loop of
        // real size marks the result as filled.
        if (double.IsNaN(area) || System.Math.Abs(area) < 1.0 || LoopClean.Sign(area) != sign) {
          if (System.Math.Abs(area) >= 1.0) r.Filled = System.Math.Max(r.Filled, 1);
          continue;
        }
        double perim = 0;
        for (int i = 0; i < loop.Count; i++) perim += (loop[(i + 1) % loop.Count] - loop[i]).Length;
        // the short side of the rectangle with this perimeter and area
        double width = (perim / 2.0 - System.Math.Sqrt(System.Math.Max(0.0, perim * perim / 4.0 - 4.0 * System.Math.Abs(area)))) / 2.0;
        if (width < minWidth) {
          // The count is measured against one course's piece area, floored at 1 so a zero pitch
          // cannot divide. A 300 by 100 course over a 15000 leftover gives a ratio of 0.5.
          double pitch = System.Math.Max(1.0, course.P * course.D);
          // Course 99 tags fill laid from a narrow field loop, as apart from a real border course.
          pieces.Add(new BorderPiece { Poly = loop, Kind = PieceKind.Cut, Ratio = System.Math.Abs(area) / pitch, Course = 99 });
          r.Filled++; r.FilledArea += System.Math.Abs(area);
        } else r.Field.Add(loop);
      }
      return r;
    }

    // ── meet-in-the-middle: the banded borders' inner faces carried to the mid-line ───────────
    static void MeetInTheMiddle(IList<LayPt> P, IList<bool> mask, double depth, List<BorderPiece> pieces, NarrowResult r,
      IList<string> arc = null) {
      int n = P.Count;
      var N = BorderGeom.Normals(P, false);
      // (i) opposite banded edges, strictly nearer than twice a band depth ⇒ the middle is border.
      var pairs = new List<int[]>(); var mid = new List<double>();
      for (int i = 0; i < n; i++) {
        if (mask != null && i < mask.Count && !mask[i]) continue;
        if (arc != null && i < arc.Count && arc[i] != null) continue;     // arc edges are never paired
        LayPt ai = P[i], bi = P[(i + 1) % n]; LayPt ui = BorderGeom.Unit(bi - ai); double le = (bi - ai).Length;
        for (int j = 0; j < n; j++) {
          if (j == i) continue;
          if (mask != null && j < mask.Count && !mask[j]) continue;
          if (arc != null && j < arc.Count && arc[j] != null) continue;
          // A dot product of −0.95 or less keeps edges within about 18° of facing each other.
          // Unmasked and arc edges were skipped above, so only straight banded edges pair.
          if (N[i].X * N[j].X + N[i].Y * N[j].Y > -0.95) continue;       // roughly anti-parallel only
          LayPt pj = P[j], qj = P[(j + 1) % n];
          double gap = Dot(pj - ai, N[i]);
          // The gap is measured from edge i along its own normal. It must be positive and over 1,
          // so edges behind or touching are ignored, and under 2·depth, where the two bands would
          // overlap.
          if (gap <= 1.0 || gap >= 2.0 * depth - 1e-6) continue;          // a real interior gap, strictly nearer than two courses
          double o = Dot(pj - ai, ui), oq = Dot(qj - ai, ui);
          double lo = System.Math.Max(0.0, System.Math.Min(o, oq));        // clip the opposite span to edge i's extent
          // The opposite edge must overlap edge i's length by at least 1 when projected onto it;
          // edges only diagonally across are not paired.
          if (System.Math.Min(le, System.Math.Max(o, oq)) - lo < 1.0) continue;
          pairs.Add(new[] { i, j }); mid.Add(gap);
        }
      }
      if (pairs.Count == 0) return;                                      // nothing narrow: pieces untouched
      r.Filled = System.Math.Max(r.Filled, 1);
      // (ii) each piece on a meeting edge is trimmed to that edge's mid-line.
      var homes = new HashSet<BorderPiece>();
      // Runs backward because pieces are removed by index during the loop.
      for (int k = pieces.Count - 1; k >= 0; k--) {
        var pc = pieces[k]; if (pc.Poly == null || pc.Poly.Count < 3) continue;
        int e = HomeEdge(P, N, pc, depth); if (e < 0) continue;
        bool meets = false; foreach (var q in pairs) if (q[0] == e) { meets = true; break; }
        if (meets) homes.Add(pc);
        var poly = pc.Poly; bool changed = false;
        for (int t = 0; t < pairs.Count; t++) {
          if (pairs[t][0] != e) continue;
          LayPt ai = P[e], ui = BorderGeom.Unit(P[(e + 1) % n] - ai);
          // The mid-line sits half the gap in from edge i. Each side of a pair keeps its own half,
          // so the two trimmed bands meet without overlap.
          LayPt keep = ai + N[e] * (mid[t] / 2.0);
          // Everything on the edge's side of the mid-line, as a huge rectangle that ClipConvex can
          // take as a convex clip.
          var band = new List<LayPt> { keep - ui * Big, keep + ui * Big, keep + ui * Big - N[e] * Big, keep - ui * Big - N[e] * Big };
          double before = System.Math.Abs(LayMath.Area(poly));
          var clipped = LayMath.ClipConvex(poly, band);
          double after = clipped.Count > 2 ? System.Math.Abs(LayMath.Area(clipped)) : 0;
          // A clip that removes less than a unit of area is ignored so float noise does not mark a
          // piece as cut.
          if (after < before - 1.0) { poly = clipped; changed = true; }
          if (after < 1.0) break;
        }
        if (!changed) continue;
        if (poly.Count < 3 || System.Math.Abs(LayMath.Area(poly)) < 1.0) { pieces.RemoveAt(k); homes.Remove(pc); }   // nothing left of this piece
        else { double full = System.Math.Abs(LayMath.Area(pc.Poly)); pc.Ratio = full > 0 ? pc.Ratio * System.Math.Abs(LayMath.Area(poly)) / full : pc.Ratio; pc.Poly = poly; if (pc.Kind == PieceKind.Full) pc.Kind = PieceKind.Cut; }
      }
      // (iii) every other piece whose centroid lies inside a trimmed meeting piece is consumed by it.
      if (homes.Count > 0) {
        for (int k = pieces.Count - 1; k >= 0; k--) {
          var pc = pieces[k];
          if (homes.Contains(pc) || pc.Poly == null || pc.Poly.Count < 3) continue;
          LayPt c = new LayPt(System.Linq.Enumerable.Average(pc.Poly, p => p.X), System.Linq.Enumerable.Average(pc.Poly, p => p.Y));
          foreach (var hb in homes) { if (hb.Poly == null || hb.Poly.Count <= 2 || !LayMath.Inside(hb.Poly, c)) continue; pieces.RemoveAt(k); break; }
        }
      }
    }
    // The edge a border piece borders: its own edge when its centroid lies in that edge's band, else the
    // nearest edge whose band holds the centroid. Corner pieces get none.
    static int HomeEdge(IList<LayPt> P, LayPt[] N, BorderPiece pc, double depth) {
      int n = P.Count;
      LayPt c = new LayPt(System.Linq.Enumerable.Average(pc.Poly, p => p.X), System.Linq.Enumerable.Average(pc.Poly, p => p.Y));
      System.Func<int, bool> ok = i => { if (i < 0 || i >= n) return false;
          LayPt a = P[i], b = P[(i + 1) % n]; LayPt u = BorderGeom.Unit(b - a);
          double aux = Dot(c - a, N[i]), axu = Dot(c - a, u);
          // A tolerance of one unit on each side so pieces lying right on the band's edge or ends
          // still belong.
          return aux >= -1 && aux <= depth + 1 && axu >= -1 && axu <= (b - a).Length + 1; };
      // Checked after building ok but before use, so corner pieces never reach the clip.
      if (pc.Kind == PieceKind.Corner) return -1;       // corners are never carved
      if (ok(pc.Edge)) return pc.Edge;
      int best = -1; double bestDist = double.MaxValue;
      for (int i = 0; i < n; i++) { if (!ok(i)) continue;
        // Among candidate edges the shallowest signed distance into the band wins.
        double d = Dot(c - P[i], N[i]); if (d < bestDist) { bestDist = d; best = i; } }
      return best;
    }
    static double Dot(LayPt a, LayPt b) { return a.X * b.X + a.Y * b.Y; }

    // ── simple-ring decomposition: a self-intersecting ring is split at its crossings ───
    public static List<List<LayPt>> Simple(IList<LayPt> poly) {
      var result = new List<List<LayPt>>();
      if (poly == null || poly.Count < 3) return result;
      var stack = new Stack<List<LayPt>>();
      stack.Push(new List<LayPt>(poly));
      // After 199 tries no more splits are attempted and whatever remains goes out as it is, which
      // bounds the work on complex rings.
      int guard = 0;
      while (stack.Count > 0) {
        var p = stack.Pop(); int n = p.Count;
        if (n < 3) continue;
        bool split = false;
        if (++guard < 200) {
          for (int i = 0; i < n && !split; i++)
            for (int j = i + 2; j < n && !split; j++) {
              // Adjacent segments, and the first against the last, share a vertex and are never
              // tested.
              if (i == 0 && j == n - 1) continue;
              LayPt x;
              if (!Cross(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n], out x)) continue;
              var One = new List<LayPt>();
              for (int k = 0; k <= i; k++) One.Add(p[k]);
              One.Add(x);
              for (int k = j + 1; k < n; k++) One.Add(p[k]);
              var Two = new List<LayPt> { x };
              for (int k = i + 1; k <= j; k++) Two.Add(p[k]);
              // A crossing splits the ring into two loops that both hold x; each goes back on the
              // stack because it may cross itself again.
              stack.Push(One); stack.Push(Two);
              split = true;
            }
        }
        if (!split) result.Add(p);
      }
      return result;
    }
    // Segment–segment intersection, strictly interior to both segments.
    static bool Cross(LayPt a, LayPt b, LayPt c, LayPt d, out LayPt x) {
      x = new LayPt(0, 0);
      LayPt r = b - a, s = d - c;
      double den = r.X * s.Y - r.Y * s.X;
      if (System.Math.Abs(den) < 1e-12) return false;
      double t = ((c.X - a.X) * s.Y - (c.Y - a.Y) * s.X) / den;
      double u = ((c.X - a.X) * r.Y - (c.Y - a.Y) * r.X) / den;
      // The ends are excluded, so touching at a vertex or a T-junction does not split the ring.
      if (t <= 1e-9 || t >= 1 - 1e-9 || u <= 1e-9 || u >= 1 - 1e-9) return false;
      x = a + r * t;
      return true;
    }
  }
}
