using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders {
  // The partial-field seam: along an edge shared by two areas of different surface, either area A's own
  // course is kept in line, or a seam band is laid at an offset from the edge. Each edge carries its own
  // choice of bands, unit, lay, sits and set-back. All positions are offsets from the edge.

  // A per-edge setting: bands, unit, lay, sits and set-back.
  public sealed class PartialSeamChoice {
    public SeamBands? Bands;                                          // null ⇒ one band
    public BorderUnit Unit;                                           // null ⇒ the area's own unit
    public BorderLay? Lay;                                            // null ⇒ the area's lay when the unit matches, else the unit's default lay
    public SeamSits? Sits;                                            // null ⇒ In with a rule, Out without
    /// <summary>
    /// SetBack has a default and is not counted here, so a choice that only sets a set-back still
    /// resolves as not Own.
    /// </summary>
    public bool Any { get { return Bands != null || Unit != null || Lay != null || Sits != null; } }
    public double SetBack = 700;                                      // default set-back
  }

  // The resolved setting.
  public sealed class PartialSeamSetting {
    public SeamBands Bands;
    public BorderUnit Unit;
    public BorderLay Lay;
    public SeamSits Sits;
    public double SetBack;
    public bool Own;                                                  // set when the choice named anything
  }

  public sealed class PartialSeamResult {
    public BorderResult AreaBorder;                                   // area A's own course solver output (null without a rule)
    public List<BorderPiece> AreaPieces = new List<BorderPiece>();    // area A's pieces
    public bool InLine;                                               // TRUE ⇒ the band IS area A's own course on this edge
    public List<BorderPiece> BandPieces = new List<BorderPiece>();    // the seam band's pieces (empty when In-line)
    public double Jog;                                                // the lateral step between the band and A's course; 0 in line
    public double O0, O1;                                             // band offsets from the edge
    public double FieldEdgeA, FieldEdgeB;                             // A's field edge offset / B's field set-back
    public List<LayPt> FieldA;                                        // area A's field re-cut to the seam line
    public List<LayPt> SetBackStrip;                                  // the strip between the edge and O0; null when none
    public BorderTally Tally;                                         // the band's tally, or A's pieces on this edge
  }

  public static class PartialSeam {
    // Resolve a choice against area A's rule. Without a rule (ruleA = null) the fallback unit is used.
    public static PartialSeamSetting Effective(BorderSpec ruleA, PartialSeamChoice c, BorderUnit fallback) {
      c = c ?? new PartialSeamChoice();
      var s = new PartialSeamSetting { Own = c.Any, SetBack = c.SetBack };
      s.Bands = c.Bands ?? SeamBands.One;
      s.Unit = c.Unit ?? (ruleA != null ? ruleA.Unit : fallback);
      // Area A's lay is kept only when the resolved unit is the same as A's; a different unit
      // would not match A's lay, so the unit's default is used.
      s.Lay = c.Lay ?? (ruleA != null && BorderUnit.Same(s.Unit, ruleA.Unit) ? ruleA.EffLay : BorderRules.DefaultLay(s.Unit));
      s.Sits = c.Sits ?? (ruleA != null ? SeamSits.InA : SeamSits.InB);
      return s;
    }

    // Lay the seam on edge `edge` between t0 and t1 (in A's edge frame).
    //  In-line — one band, sitting in, with A's unit and lay: A's course is kept whole and counted as the band.
    //  Otherwise A's course on this edge is cut to the parts outside [t0,t1]; with one band a seam band is
    //  laid over [O0,O1] and A's field is carried to the band.
    public static PartialSeamResult Lay(IList<LayPt> areaA, BorderSpec ruleA, int edge, double t0, double t1, PartialSeamSetting s) {
      var res = new PartialSeamResult();
      int nA = areaA.Count; LayPt V = areaA[edge], T = BorderGeom.Unit(areaA[(edge + 1) % nA] - V);
      LayPt nA_ = BorderGeom.Normals(areaA, false)[edge];
      System.Func<double, double, LayPt> P = (t, u) => V + T * t + nA_ * u;
      var fieldA = new List<LayPt>(areaA);
      double width = 0, pitchA = 0;
      if (ruleA != null) {
        var mask = new bool[nA]; for (int i = 0; i < nA; i++) mask[i] = true;
        // A's full course is laid on every edge and then cut back on this one, so corners and
        // neighbouring edges are unchanged.
        res.AreaBorder = BorderEngine.Lay(areaA, mask, ruleA, false);
        fieldA = res.AreaBorder.Inner; width = ruleA.Width; pitchA = ruleA.Course.P * ruleA.Course.D;
      }
      bool one = s.Bands == SeamBands.One;
      // In line needs all four to match A's: one band, sitting in, the same unit and the same lay.
      // Any mismatch lays a separate band.
      res.InLine = ruleA != null && one && s.Sits == SeamSits.InA && BorderUnit.Same(s.Unit, ruleA.Unit) && s.Lay == ruleA.EffLay;
      if (res.AreaBorder != null) {
        if (res.InLine) res.AreaPieces.AddRange(res.AreaBorder.Pieces);
        else {
          // keep only the parts of A's course on this edge that lie before t0 or after t1
          double far = Reach(areaA);
          // Clip windows running `far` beyond t0 and beyond t1 on both sides of the edge. Reach
          // makes them larger than the area, so only the cut along the edge matters.
          var farm1 = new List<LayPt> { P(t0 - far, -far), P(t0, -far), P(t0, far), P(t0 - far, far) };
          var farm2 = new List<LayPt> { P(t1, -far), P(t1 + far, -far), P(t1 + far, far), P(t1, far) };
          foreach (var pc in res.AreaBorder.Pieces) {
            if (pc.Edge != edge) { res.AreaPieces.Add(pc); continue; }   // other edges pass through untouched
            foreach (var farm in new[] { farm1, farm2 }) {
              var clip = LayMath.ClipConvex(pc.Poly, farm);
              // Pieces are reclassed against A's pitch because a cut at t0 or t1 can change full
              // pieces into cuts.
              if (clip.Count > 2 && System.Math.Abs(LayMath.Area(clip)) > 1) res.AreaPieces.Add(BorderLeg.Reclass(new BorderPiece { Poly = clip, Kind = pc.Kind, Edge = edge, Course = pc.Course }, pitchA));
            }
          }
        }
      }
      if (one && !res.InLine) {
        var course = BorderRules.CourseOf(s.Unit, s.Lay);
        SeamBand.Offsets(s.Sits, course.D, s.SetBack, out res.O0, out res.O1);
        var farm = new List<LayPt> { P(t0, res.O0), P(t1, res.O0), P(t1, res.O1), P(t0, res.O1) };
        res.BandPieces = BorderLeg.Lay(P(t0, res.O0), T, nA_, res.O1 - res.O0, farm, course.P, BorderRules.DefaultMakeUp(s.Unit), 0);
      }
      if (res.InLine) { res.O0 = 0; res.O1 = width; }                     // in line the band spans A's course width
      // A's field runs to the band's far offset, or to A's course width when in line; it never
      // drops below the edge.
      res.FieldEdgeA = res.InLine ? width : (one ? System.Math.Max(res.O1, 0) : 0);
      // B's set-back is a band that sits behind the edge (negative O0), given as a positive
      // distance.
      res.FieldEdgeB = one ? System.Math.Max(-res.O0, 0) : 0;
      res.FieldA = new List<LayPt>();
      for (int i = 0; i < fieldA.Count; i++) { res.FieldA.Add(fieldA[i]);
        // Four points are spliced in after the edge's start vertex, a notch from A's course width
        // to the field edge between t0 and t1. This assumes Inner keeps A's vertex order and
        // count.
        if (i == edge) { res.FieldA.Add(P(t0, width)); res.FieldA.Add(P(t0, res.FieldEdgeA)); res.FieldA.Add(P(t1, res.FieldEdgeA)); res.FieldA.Add(P(t1, width)); } }
      // the set-back strip between the edge and the band's inner offset O0
      if (one && !res.InLine && res.O0 > 0)
        res.SetBackStrip = new List<LayPt> { P(t0, 0), P(t1, 0), P(t1, res.O0), P(t0, res.O0) };
      // the lateral step: the larger of the set-back and the band's width mismatch with A's course
      res.Jog = ruleA == null || !one || res.InLine ? 0 : System.Math.Max(System.Math.Abs(res.O0), System.Math.Abs(res.O1 - width));
      if (res.BandPieces.Count > 0) res.Tally = BorderTally.Of(res.BandPieces);
      else {
        // no band: tally A's own pieces on this edge within [t0,t1]
        var own = res.AreaPieces.FindAll(pc => pc.Edge == edge && pc.Poly.TrueForAll(v => { double d = (v - V).Dot(T); return d >= t0 - 1.0 && d <= t1 + 1.0; }));
        res.Tally = BorderTally.Of(own);
      }
      return res;
    }
    static double Reach(IList<LayPt> poly) {
      double minX, minY, maxX, maxY; LayMath.Bounds(poly, out minX, out minY, out maxX, out maxY);
      // Ten times the bounding diagonal, but never under 100000, so even small areas get clip
      // windows larger than themselves.
      return System.Math.Max(100000, 10 * System.Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)));
    }
  }
}
