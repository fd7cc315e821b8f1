using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>One kerb-drawn row (a stretch of kerb, or a layby): the pieces to emit plus counts/lengths for the
    /// summary. <c>Run</c> is the fitted centreline between the two positions; <c>Why</c> says why nothing fits
    /// ("short") and <c>NeedMm</c> how long the row must be.</summary>
    public sealed class KerbRowPlan
    {
        public List<CarParkPiece> Pieces = new List<CarParkPiece>();
        public List<CarParkSkip>  Skips  = new List<CarParkSkip>();
        public bool               Layby;
        public List<LayPt>        CutKerb;                 // layby only: the cut-kerb polyline
        public CarParkIslandBlock.Rounded CutKerbArcs;
        public CarParkIslandBlock.Rounded Run;
        public int    Std, Par, Islands;
        public double LineMm;                            // bay-line draw length along the row
        public double LengthMm;                          // span walked (end-start)
        public double CutKerbMm;
        public string Why = "";
        public double NeedMm;                            // when the row is too short: how long it must be
        public int    Bays => Std + Par;
    }

    /// <summary>Builds a kerb-drawn row as a plan: standard bays with skips and islands along a stretch of
    /// kerb, or a layby cut out of the kerb with parallel bays along it.</summary>
    public static class KerbRow
    {
        public const string ParallelType = "cpt-bay-parallel";

        // --- centreline tools ----------------------------------------------------------------

        /// <summary>How deep a layby cuts in from the centreline.</summary>
        public static double LaybyDepth(CarParkProfile p)
        { double v = p["layby_depth"]; return v > 0 ? v : p.BayW; }

        public static double LaybyTaper(CarParkProfile p)
        { double v = p["layby_taper"]; return v > 0 ? v : p["bay_l_par"]; }

        public static double[] Cum(IList<LayPt> k)
        {
            var c = new double[k.Count];
            for (int i = 1; i < k.Count; i++) c[i] = c[i - 1] + CarParkGeom.Dist(k[i - 1], k[i]);
            return c;
        }

        /// <summary>Nearest point on a polyline: position (distance from its start), the side
        /// (±1, right positive) and the offset.</summary>
        public static double Project(IList<LayPt> k, double[] cum, LayPt p, out int side, out double off)
        {
            double best = double.MaxValue, at = 0; side = 1; off = 0;
            for (int i = 0; i + 1 < k.Count; i++)
            {
                LayPt a = k[i], v = k[i + 1] - k[i];
                // t is clamped to the segment, and a zero-length segment projects onto its start
                // point instead of dividing by zero.
                double vv = v.Dot(v), t = vv <= 0 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(v) / vv));
                LayPt q = a + v * t; double d = CarParkGeom.Dist(p, q);
                if (d < best) { best = d; at = cum[i] + Math.Sqrt(vv) * t; off = d;
                                     // The sign of the cross product gives the side of the nearest
                                     // segment; a point exactly on the line counts as side +1.
                                     double cross = v.Cross(p - q); side = cross < 0 ? -1 : 1; }
            }
            return at;
        }

        /// <summary>Point at centreline position s, plus the direction of that line.</summary>
        public static LayPt At(IList<LayPt> k, double[] cum, double s, out LayPt dir)
        {
            int n = k.Count; dir = new LayPt(1, 0);
            // An empty polyline gives the origin, and a single point gives itself, with the
            // default +X direction.
            if (n < 2) return n == 1 ? k[0] : new LayPt(0, 0);
            // Finds the segment holding s. It stops at the last segment, so positions past the end
            // extrapolate no further than the clamp on t allows.
            int i = 0; while (i < n - 2 && cum[i + 1] < s) i++;
            LayPt v = k[i + 1] - k[i]; double d = v.Length;
            if (d > 1e-9) dir = new LayPt(v.X / d, v.Y / d);
            double t = d <= 1e-9 ? 0 : Math.Max(0, Math.Min(1, (s - cum[i]) / d));
            return k[i] + v * t;
        }

        /// <summary>The part of a polyline between two centreline positions, as its own polyline.</summary>
        public static List<LayPt> Slice(IList<LayPt> k, double[] cum, double a, double b)
        {
            var sub = new List<LayPt>();
            LayPt dir; sub.Add(At(k, cum, a, out dir));
            for (int i = 0; i < k.Count; i++)
                if (cum[i] > a + 1 && cum[i] < b - 1) sub.Add(k[i]);
            LayPt z = At(k, cum, b, out dir);
            // The end point is added only when it differs from the last point, so a slice of zero
            // length stays a single point.
            if (CarParkGeom.Dist(sub[sub.Count - 1], z) > 1e-6) sub.Add(z);
            return sub;
        }

        // --- the row -------------------------------------------------------------------------

        /// <summary>One kerb-piece row: bays set independently off the kerb (square to local kerb direction via
        /// CurveBays), optionally a skip + a precise island. side = -1 puts bays on the left of the line.</summary>
        public static KerbRowPlan Row(IList<LayPt> k, double s0, double s1, int side, CarParkProfile p, int every)
        {
            var r = new KerbRowPlan();
            var cum = Cum(k);
            double a = Math.Min(s0, s1), b = Math.Max(s0, s1);
            r.LengthMm = b - a;
            r.Run = CarParkArcs.FitOpen(Slice(k, cum, a, b), 2.0);
            // A stretch narrower than one bay width returns only the fitted run, the length and
            // the "short" reason, with no pieces.
            if (b - a < p.BayW) { r.Why = "short"; r.NeedMm = p.BayW; return r; }

            var sub = Slice(k, cum, a, b);
            int s = side;
            // Bays stand square to the walk direction, so walking the slice backwards has to
            // mirror the side to keep bays on the side asked for.
            if (s1 < s0) { sub.Reverse(); s = -side; }      // bays square to the walk direction: flip the side
            int bayNo = 1;
            foreach (var slot in CurveBays.Lay(sub, p.BayL, s, p, every, follow: true))
            {
                if (slot.T == "bay")
                {
                    r.Pieces.Add(new CarParkPiece { Role = "bay", Id = "B-" + bayNo++, Q = slot.Q, Open = true }); r.Std++;
                }
                else if (slot.T == "island")
                {
                    // The bent outline is used when the layout supplies one, so islands follow a
                    // curved kerb.
                    r.Pieces.Add(new CarParkPiece { Role = "island", Q = slot.Bent ?? slot.Q });
                    r.Islands++;
                }
                else if (slot.T == "skip")
                {
                    // A skip uses up a bay number, so later bays keep their numbers and the island
                    // can carry the skipped bay's id.
                    int n = bayNo++;
                    r.Skips.Add(new CarParkSkip { BayNo = n, InsideMm = CurveBays.InsideWidth(slot, p),
                                                  NarrowMm = slot.Narrow, WideMm = slot.Wide, At = CarParkGeom.Centroid(slot.Q) });
                    r.Pieces.Add(new CarParkPiece { Role = "island", Q = slot.Bent ?? slot.Q, Id = "B-" + n });
                    r.Islands++;                                    // the precise island follows the skip
                }
            }
            r.LineMm = CarParkCount.LineMm(r.Pieces);
            return r;
        }

        /// <summary>The layby path: a cut kerb offset from the centreline by the layby depth, tapering in at each
        /// end and following every centreline vertex between. Along the full-depth stretch parallel bays are laid
        /// on their own pitch. side picks which side of the line the cut goes to. Positions are centreline
        /// distances; endpoints may lie in either order on the polyline (node-to-node drags).</summary>
        public static KerbRowPlan Layby(IList<LayPt> k, double s0, double s1, int side, CarParkProfile p)
        {
            var r = new KerbRowPlan { Layby = true };
            var cum = Cum(k);
            double a = Math.Min(s0, s1), b = Math.Max(s0, s1);
            double depth = LaybyDepth(p), taper = LaybyTaper(p);
            double plen = p["bay_l_par"]; if (plen <= 0) plen = 6000;
            r.LengthMm = b - a;
            r.Run = CarParkArcs.FitOpen(Slice(k, cum, a, b), 2.0);

            // A layby needs both tapers plus at least one parallel bay at full depth; e.g. a 3000
            // taper and 6000 bay need 12000 between the positions.
            if (b - a < 2 * taper + plen) { r.Why = "short"; r.NeedMm = 2 * taper + plen; return r; }

            // cut-kerb polyline: both ends, both taper ends and the centreline vertices between (kept as real
            // vertices so curve-fitting can't round them off)
            var at = new List<double> { a, a + taper };
            // The ±1 margin keeps centreline vertices that sit on a taper end from being added
            // twice; anything left as a near-duplicate is dropped below.
            for (int i = 0; i < k.Count; i++) if (cum[i] > a + taper + 1 && cum[i] < b - taper - 1) at.Add(cum[i]);
            at.Add(b - taper); at.Add(b);
            // Taper ends and interior vertices are added in separate passes, so they must be
            // sorted into walk order before offsetting.
            at.Sort();
            r.CutKerb = new List<LayPt>();
            foreach (double s in at)
            {
                // Depth ramps linearly from zero at each end to full at the taper ends; the clamp
                // keeps f inside 0..1 for the vertices at exactly a or b.
                double f = s < a + taper ? (s - a) / taper : s > b - taper ? (b - s) / taper : 1.0;
                LayPt dir, normal = Normal(k, cum, s) * (double)side;
                LayPt pt = At(k, cum, s, out dir) + normal * (depth * Math.Max(0, Math.Min(1, f)));
                // Consecutive points closer than 1e-6 are skipped so the arc fit never sees a
                // zero-length segment.
                if (r.CutKerb.Count == 0 || CarParkGeom.Dist(r.CutKerb[r.CutKerb.Count - 1], pt) > 1e-6) r.CutKerb.Add(pt);
            }
            r.CutKerbArcs = CarParkArcs.FitOpen(r.CutKerb, 2.0);
            r.CutKerbMm = CarParkArcs.LengthOpen(r.CutKerbArcs);

            // parallel bays between the taper ends, pitched at the parallel bay length.
            var prof = p.Copy();
            // The parallel bays reuse the standard bay layout with the bay width set to the
            // parallel bay length, so each slot along the kerb is one car long.
            prof["bay_w"] = plen;
            // The maximum width keeps the same ratio to the width as in the source profile, e.g.
            // 2400/2900 scaled onto 6000 gives about 7250; 1.44 applies only when the profile
            // width is not positive.
            prof["bay_w_max"] = plen * (p.BayW > 0 ? p.BayWMax / p.BayW : 1.44);
            int n = 1;
            var parBays = new List<CarParkPiece>();
            // Bays are laid only on the full-depth stretch between the taper ends, at the layby
            // depth, with no islands (every = 0).
            foreach (var slot in CurveBays.Lay(Slice(k, cum, a + taper, b - taper), depth, side, prof, 0, follow: false))
            {
                if (slot.T == "bay")
                {
                    r.Pieces.Add(new CarParkPiece { Role = "par", Id = "B-" + n++, Q = slot.Q, Open = true });
                    r.Par++;
                    // Parallel bays are counted for line length as role "bay", so LineMm measures
                    // them the same way as standard bays.
                    parBays.Add(new CarParkPiece { Role = "bay", Q = slot.Q });
                }
                else if (slot.T == "skip")
                {
                    int m = n++;
                    r.Skips.Add(new CarParkSkip { BayNo = m, InsideMm = CurveBays.InsideWidth(slot, prof),
                                                   NarrowMm = slot.Narrow, WideMm = slot.Wide, At = CarParkGeom.Centroid(slot.Q) });
                }
            }
            r.LineMm = CarParkCount.LineMm(parBays);
            return r;
        }

        /// <summary>Unit normal to the centreline at distance s (averaged either side, so a cusp gets a sane one).</summary>
        static LayPt Normal(IList<LayPt> k, double[] cum, double s)
        {
            LayPt d0, d1;
            // Sampling 1 mm either side and summing the two directions averages the tangent at a
            // vertex; the lower sample is clamped at the start of the line.
            At(k, cum, Math.Max(0, s - 1), out d0); At(k, cum, s + 1, out d1);
            // When the two directions cancel at a full reversal, the direction after s is used
            // instead.
            LayPt d = d0 + d1, u = d.Length < 1e-9 ? d1 : new LayPt(d.X / d.Length, d.Y / d.Length);
            // Rotates the tangent 90° anticlockwise, so side +1 offsets to the left of the walk.
            return new LayPt(-u.Y, u.X);
        }
    }

    internal sealed class CarParkHud
    {
        private readonly Autodesk.AutoCAD.EditorInput.Editor _ed;
        private double _viewH;

        public CarParkHud(Autodesk.AutoCAD.EditorInput.Editor ed) { _ed = ed; Refresh(); }
        public void Refresh()
        { try { using (var vtr = _ed.GetCurrentView()) if (vtr != null && vtr.Height > 0) _viewH = vtr.Height; } catch { } }

        public void Draw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw wd, Autodesk.AutoCAD.Geometry.Point3d cursor,
                         string title, System.Collections.Generic.IList<string> lines, string keys, bool warn)
        {
            // Nothing is drawn until a positive view height is known, because the text size
            // derives from it.
            if (_viewH <= 0) return;
            try
            {
                // Text is 1.6% of the view height, so the overlay keeps the same screen size at
                // any zoom.
                double ts = _viewH * 0.016;
                var g = _ed.CurrentUserCoordinateSystem.CoordinateSystem3d;
                var ux = g.Xaxis; var uy = g.Yaxis; var uz = g.Zaxis;
                // A degenerate UCS falls back to the world axes so the text still has a valid
                // plane.
                if (ux.Length < 1e-9) { ux = Autodesk.AutoCAD.Geometry.Vector3d.XAxis; uy = Autodesk.AutoCAD.Geometry.Vector3d.YAxis; uz = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis; }
                var pos = cursor + ux * (ts * 0.8) - uy * (ts * 1.4);

                short prev = wd.SubEntityTraits.Color;
                wd.SubEntityTraits.Color = warn ? (short)30 : (short)4;                    // warn = orange, else cyan
                wd.Geometry.Text(pos, uz, ux, ts, 1, 0, Ascii(title));
                double y = ts * 1.35;
                foreach (string ln in lines)
                { wd.Geometry.Text(pos - uy * y, uz, ux, ts * 0.70, 1, 0, Ascii(ln)); y += ts * 1.0; }
                wd.SubEntityTraits.Color = 8;                                               // grey help
                wd.Geometry.Text(pos - uy * (y + ts * 0.15), uz, ux, ts * 0.62, 1, 0, Ascii(keys));
                // The caller's colour is restored so later geometry in the same draw pass is
                // unaffected.
                wd.SubEntityTraits.Color = prev;
            }
            catch { /* overlay is best effort */ }
        }

        private static string Ascii(string s) =>
            (s ?? "").Replace("·", "|").Replace("×", "x").Replace("—", "-").Replace("–", "-").Replace("…", "...").Replace("→", "->").Replace("²", "2");
    }
}
