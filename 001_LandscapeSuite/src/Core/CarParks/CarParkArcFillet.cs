using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.CarParks
{
    public static class CarParkArcFillet
    {
        public const double Beyond = 600.0;  // distance out along a corner's bisector at which its test point is taken

        /// <summary>Per-corner fillet radius that clears the bays. A corner between two arcs keeps no fillet, nor
        /// does one whose bisector point lands in a bay or in one of <paramref name="others"/>. When
        /// <paramref name="inSite"/> is given, a corner also loses its fillet where that point, or any part of
        /// its curve, falls outside the site.</summary>
        public static double[] Radii(IList<LayPt> worldPts, IList<double> bulges,
                                     IEnumerable<IList<LayPt>> bays, double fillet,
                                     Func<LayPt, bool> inSite = null, IEnumerable<IList<LayPt>> others = null)
        {
            // Radii start from the bay clearance with 5.0 used as the sampling step; the steps
            // below only ever set a radius to zero.
            var radii = CarParkIslandBlock.CornerRadii(worldPts, bays, fillet, 5.0);
            int n = radii.Length;
            // Arc tests run only when there is one bulge per point; otherwise every side is
            // treated as straight.
            if (bulges != null && bulges.Count == n)
                for (int i = 0; i < n; i++)
                    if (Arc(bulges[i]) && Arc(bulges[(i - 1 + n) % n]))
                        radii[i] = 0;  // arc into an arc: nothing left to bend the corner round
            FacesNoAisle(worldPts, bulges, radii, bays, others, inSite);
            if (inSite != null)
            {
                // Each corner is filleted on its own and its curve sampled; a curve that strays outside the
                // site takes the fillet off that corner.
                var clear = new double[n];
                for (int i = 0; i < n; i++)
                {
                    if (radii[i] <= 0) continue;
                    // Only corner i is filleted, so its sampled arc is checked apart from its
                    // neighbours' fillets.
                    for (int j = 0; j < n; j++) clear[j] = j == i ? radii[i] : 0;
                    var f = CarParkArcFillet.Fillet(worldPts, clear, bulges);
                    for (int k = 0; k < f.Pts.Count; k++)
                    {
                        // Only arc segments are sampled; straight pieces run between points of the
                        // outline that are already accepted.
                        if (!Arc(f.Bulges[k])) continue;
                        var seg = new CarParkIslandBlock.Rounded {
                            Pts = new List<LayPt> { f.Pts[k], f.Pts[(k + 1) % f.Pts.Count] },
                            Bulges = new List<double> { f.Bulges[k], 0 } };
                        if (CarParkIslandBlock.Sample(seg, 5.0).Any(p => !inSite(p)))
                        { radii[i] = 0; break; }
                    }
                }
            }
            return radii;
        }

        /// <summary>True where the bulge makes the segment an arc.</summary>
        static bool Arc(double b) => Math.Abs(b) > 1e-9;

        /// <summary>A corner between two straight sides that turns, in the polygon's own sense, by more than
        /// thirty degrees.</summary>
        static bool Square(IList<LayPt> pts, IList<double> bulges, int k, double orient)
        {
            int n = pts.Count;
            if (bulges != null && bulges.Count == n && (Arc(bulges[(k - 1 + n) % n]) || Arc(bulges[k]))) return false;
            var a = pts[k] - pts[(k - 1 + n) % n];
            var b = pts[(k + 1) % n] - pts[k];
            if (a.Length < 1e-6 || b.Length < 1e-6) return false;
            // The signed turn, multiplied by the orientation, counts only convex turns of more
            // than π/6.
            return Math.Atan2(a.Cross(b), a.Dot(b)) * orient > Math.PI / 6.0;
        }

        static void FacesNoAisle(IList<LayPt> pts, IList<double> bulges, double[] r, IEnumerable<IList<LayPt>> bays, IEnumerable<IList<LayPt>> others, Func<LayPt, bool> inSite)
        {
            int n = r.Length;
            if (n < 3) return;
            var boxes = new List<IList<LayPt>>();
            // One box round the polygon, grown far enough to hold every corner's test point; only the boxes
            // that meet it are checked.
            var beyond = new LayPt(pts.Min(p => p.X) - Beyond - 10, pts.Min(p => p.Y) - Beyond - 10);
            var far    = new LayPt(pts.Max(p => p.X) + Beyond + 10, pts.Max(p => p.Y) + Beyond + 10);
            var wide = new List<LayPt> { beyond, new LayPt(far.X, beyond.Y), far, new LayPt(beyond.X, far.Y) };
            foreach (var group in new[] { bays, others })
            {
                if (group == null) continue;
                foreach (var box in group)
                    if (box != null && box.Count >= 3 && CarParkGeom.BoxesMeet(wide, box, 1.0)) boxes.Add(box);
            }
            // With no nearby boxes and no site test, no corner could be removed.
            if (boxes.Count == 0 && inSite == null) return;

            double orient = CarParkGeom.SignedArea(pts);
            for (int i = 0; i < n; i++)
            {
                if (r[i] <= 0) continue;
                var prev = pts[(i - 1 + n) % n];
                var cur = pts[i];
                var next = pts[(i + 1) % n];
                // Sides shorter than 1 unit give no reliable bisector, so those corners keep their
                // radius.
                if ((cur - prev).Length < 1.0 || (next - cur).Length < 1.0) continue;
                // The test point lies out along the corner's bisector, away from the polygon; the fillet goes
                // where that point is off the site or inside a box.
                var tPrev = Tangent(prev, cur, bulges != null && bulges.Count == n ? bulges[(i - 1 + n) % n] : 0, cur);
                var tNext = Tangent(cur, next, bulges != null && bulges.Count == n ? bulges[i] : 0, cur);
                // A corner turning against the polygon's orientation is re-entrant and keeps its
                // fillet without a test.
                if (tPrev.Cross(tNext) * orient <= 0) continue;   // re-entrant: holds no inside wall
                // The difference of the unit tangents points outward along the bisector; a 180°
                // reversal has no usable bisector.
                var w = tPrev - tNext;
                if (w.Length < 1e-9) continue;
                w *= 1.0 / w.Length;
                var point = cur + w * Beyond;
                // Off the site or inside a bay or other box means the corner faces no aisle, so
                // its fillet is removed.
                if (inSite != null && !inSite(point) || boxes.Any(box => CarParkGeom.InPoly(point, box))) r[i] = 0;
            }
        }

        /// <summary>Centre and radius of an arc segment.</summary>
        static void Circle(LayPt a, LayPt b, double bulge, out LayPt c, out double rad)
        {
            // Bulge is the tangent of a quarter of the arc's included angle, so the sweep is
            // 4·atan(bulge); bulge 1 gives a half circle (π), and the sign gives the turning
            // sense.
            double d = 4 * Math.Atan(bulge);
            double chord = CarParkGeom.Dist(a, b);
            // Radius from the chord and half the sweep: a 200 chord with bulge 1 has sin(π/2) = 1,
            // so the radius is 100.
            rad = chord / (2 * Math.Sin(Math.Abs(d) / 2));
            var mid = (a + b) * 0.5;
            var chordDir = (b - a) * (1.0 / chord);
            var nrm = new LayPt(-chordDir.Y, chordDir.X);
            // The distance from the chord midpoint to the centre; it is zero for a half circle,
            // and for a positive bulge the centre lies to the left of a→b.
            double pull = rad * Math.Cos(Math.Abs(d) / 2);
            c = mid + nrm * (d > 0 ? pull : -pull);
        }

        /// <summary>The direction of travel at <paramref name="p"/> along a segment.</summary>
        static LayPt Tangent(LayPt a, LayPt b, double bulge, LayPt p)
        {
            if (!Arc(bulge)) { var d = b - a; return d * (1.0 / d.Length); }
            Circle(a, b, bulge, out var c, out var rad);
            var r = (p - c) * (1.0 / rad);
            // For a positive bulge (counter-clockwise) the tangent is the radius turned left, and
            // for a negative one it is turned right.
            return bulge > 0 ? new LayPt(-r.Y, r.X) : new LayPt(r.Y, -r.X);
        }

        static double Ang(LayPt v) => Math.Atan2(v.Y, v.X);

        /// <summary>The angle about <paramref name="c"/> from <paramref name="s"/> to <paramref name="e"/>,
        /// taken in the direction of <paramref name="sign"/>.</summary>
        static double Sweep(LayPt c, LayPt s, LayPt e, double sign)
        {
            double a = Ang(e - c) - Ang(s - c);
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            // Forces the angle to the side of sign, so a short step the wrong way becomes the long
            // way round; a zero angle keeps its value.
            if (Math.Abs(a) > 1e-12 && Math.Sign(a) != Math.Sign(sign)) a += Math.Sign(sign) * 2 * Math.PI;
            return a;
        }
        /// <summary>Fillets the polygon by radius. radii[i] is corner i's radius (≤ 0 = leave the corner
        /// square) and bulges are the sides' own bulges. A corner between two straight sides gets a tangent arc,
        /// one where a straight side meets an arc gets an arc tangent to both, and one between two arcs is left
        /// as it is. Tangent lengths are cut back wherever neighbouring fillets would overlap on a side.</summary>
        public static CarParkIslandBlock.Rounded Fillet(IList<LayPt> pts, IList<double> radii, IList<double> bulges)
        {
            var outRounded = new CarParkIslandBlock.Rounded();
            int n = pts == null ? 0 : pts.Count;
            // Missing or short bulge lists read as straight sides.
            Func<int, double> B = k => bulges != null && k >= 0 && k < bulges.Count ? bulges[k] : 0;
            // With fewer than three points there are no corners, so the input is copied through
            // unchanged.
            if (n < 3)
            {
                if (n > 0) outRounded.Pts.AddRange(pts);
                for (int i = 0; i < n; i++) outRounded.Bulges.Add(B(i));
                return outRounded;
            }
            var tA = new LayPt[n]; var tB = new LayPt[n]; var bl = new double[n];
            var has = new bool[n];
            var len = new double[n]; var delta = new double[n];
            var di = new LayPt[n]; var dj = new LayPt[n];
            var tanStart = new double[n]; var tanEnd = new double[n];
            // The tangent length a corner's fillet would take along its sides.
            Func<int, double> widen = k => {
                var rk = radii != null && k < radii.Count ? radii[k] : 0.0;
                if (rk <= 0) return 0;
                int p = (k - 1 + n) % n;
                if (Arc(B(p)) && Arc(B(k))) return 0;
                var u = pts[p]; var c = pts[k]; var v = pts[(k + 1) % n];
                if ((c - u).Length < 1e-6 || (v - c).Length < 1e-6) return 0;
                var tu = Tangent(u, c, B(p), c);
                var tv = Tangent(c, v, B(k), c);
                var ang = Math.Atan2(tu.Cross(tv), tu.Dot(tv));
                // Turns under one degree count as straight and take no length.
                if (Math.Abs(ang) < Math.PI / 180) return 0;
                return rk * Math.Tan(Math.Abs(ang) / 2);
            };

            for (int i = 0; i < n; i++)
            {
                tA[i] = tB[i] = pts[i];
                bl[i] = 0;
                double rad = radii != null && i < radii.Count ? radii[i] : 0;
                if (rad <= 0) continue;
                int p = (i - 1 + n) % n;
                var u = pts[p]; var c = pts[i]; var v = pts[(i + 1) % n];
                double b0 = B(p), b1 = B(i);
                // Corners between two arcs are skipped.
                if (Arc(b0) && Arc(b1)) continue;  // into one arc and out of another: there is no single tangent line on either
                if (!Arc(b0) && !Arc(b1))
                {
                    var d0 = c - u; var d1 = v - c;
                    double l0 = d0.Length, l1 = d1.Length;
                    if (l0 < 1e-6 || l1 < 1e-6) continue;
                    d0 = d0 * (1.0 / l0); d1 = d1 * (1.0 / l1);
                    double ang = Math.Atan2(d0.Cross(d1), d0.Dot(d1));
                    if (Math.Abs(ang) < Math.PI / 180) continue;  // straight
                    di[i] = d0;
                    dj[i] = d1;
                    delta[i] = ang;
                    len[i] = rad * Math.Tan(Math.Abs(ang) / 2);
                    continue;
                }
                // Only mixed corners, one straight side and one arc, reach this point.
                var doA = Tangent(u, c, b0, c);   // direction of travel into the corner
                var doB = Tangent(c, v, b1, c);   // direction of travel leaving it
                double turn = Math.Atan2(doA.Cross(doB), doA.Dot(doB));
                if (double.IsNaN(turn) || Math.Abs(turn) < Math.PI / 180) continue;  // straight
                double sign = Math.Sign(turn);

                bool straightIn = !Arc(b0);
                double rem0 = straightIn ? CarParkGeom.Dist(u, c) : CarParkGeom.Dist(c, v);
                int widen0 = straightIn ? p : (i + 1) % n;
                int widen1 = straightIn ? (i + 1) % n : p;
                // How far along the straight side the fillet may reach, leaving room for the corner at its far end.
                double kappaFar = Math.Max(0.5, 1.0 - 1.25 * widen(widen0) / Math.Max(1e-9, rem0));
                // Length of the arc side, and the least share of its sweep the fillet has to leave standing.
                double wrapFarR;
                if (straightIn)
                {
                    Circle(c, v, b1, out _, out double roundRad);
                    wrapFarR = roundRad * Math.Abs(4 * Math.Atan(b1));
                }
                else
                {
                    Circle(u, c, b0, out _, out double roundRad);
                    wrapFarR = roundRad * Math.Abs(4 * Math.Atan(b0));
                }
                // The arc must keep between 5% and 50% of its length, scaled by the neighbouring
                // corner's tangent length.
                double kappaNear = Math.Max(0.05, Math.Min(0.5, 1.25 * widen(widen1) / Math.Max(1e-9, wrapFarR)));

                // Shrinks the radius by a fifth per try until a placement fits or the radius drops
                // below 100; has[i] ends the loop at the first fit, so the largest radius that
                // fits wins.
                for (double r = rad; !has[i] && r >= 100; r *= 0.8)
                {
                    var run = straightIn ? doA : doB;           // along the straight side
                    double runLen = straightIn ? CarParkGeom.Dist(u, c) : CarParkGeom.Dist(c, v);
                    LayPt arcC;
                    double arcR;
                    if (straightIn) Circle(c, v, b1, out arcC, out arcR);
                    else            Circle(u, c, b0, out arcC, out arcR);
                    var arcDir = straightIn ? doB : doA;        // along the arc at the corner
                    var runNormal = new LayPt(-run.Y, run.X) * sign;
                    var arcNormal = new LayPt(-arcDir.Y, arcDir.X) * sign;
                    // Distance from the arc's centre to the fillet's centre: inside the arc or outside it.
                    double reach = (arcC - c).Dot(arcNormal) > 0 ? arcR - r : arcR + r;
                    if (reach <= 1) continue;
                    // The fillet's centre slides along the straight side at its radius off it; solve for where
                    // it lies at that reach from the arc's centre.
                    var rel = c + runNormal * r - arcC;
                    double half = rel.Dot(run);
                    double cst = rel.Dot(rel) - reach * reach;
                    double disc = half * half - cst;
                    if (disc < 0) continue;
                    double root = Math.Sqrt(disc);
                    double best = double.NaN;
                    // Only roots that lie back along the straight side, within kappaFar of its
                    // length, are kept, and the one nearer the corner is taken.
                    foreach (double t in new[] { -half - root, -half + root })
                        if (straightIn ? t <= 1e-6 && t >= -runLen * kappaFar : t >= -1e-6 && t <= runLen * kappaFar)
                            if (double.IsNaN(best) || Math.Abs(t) < Math.Abs(best)) best = t;
                    if (double.IsNaN(best)) continue;
                    var centre = c + runNormal * r + run * best;
                    var onRun = c + run * best;
                    var toCentre = centre - arcC;
                    double dist = toCentre.Length;
                    if (dist < 1e-9) continue;
                    var onArc = arcC + toCentre * (arcR / dist);
                    double arcSweep = 4 * Math.Atan(straightIn ? b1 : b0);
                    double kept = straightIn ? Sweep(arcC, onArc, v, arcSweep) : Sweep(arcC, u, onArc, arcSweep);
                    // The arc must keep part of its sweep in its own sense, lose some of it, and
                    // keep at least kappaNear of it standing, or this radius is refused.
                    if (Math.Sign(kept) != Math.Sign(arcSweep) || Math.Abs(kept) >= Math.Abs(arcSweep) - 1e-9
                        || Math.Abs(kept) < kappaNear * Math.Abs(arcSweep)) continue;
                    var start = straightIn ? onRun : onArc;
                    var end = straightIn ? onArc : onRun;
                    double bulgeSweep = Sweep(centre, start, end, sign);
                    // An arc sweeping more than a half turn would wrap round the corner, so that
                    // radius is refused.
                    if (Math.Abs(bulgeSweep) > Math.PI) continue;
                    tA[i] = start;
                    tB[i] = end;
                    bl[i] = Math.Tan(bulgeSweep / 4);
                    has[i] = true;
                    if (straightIn) tanStart[i] = Math.Abs(best);
                    else            tanEnd[i] = Math.Abs(best);
                }
            }
            // Trimmed tangent lengths start from the untrimmed ones and are only ever lowered.
            var radii2 = (double[])len.Clone();
            double area = CarParkGeom.SignedArea(pts);
            double orient2 = Math.Sign(area);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (Arc(B(i))) continue;
                if (len[i] <= 0 && len[j] <= 0) continue;
                double L  = CarParkGeom.Dist(pts[i], pts[j]);
                double kA = tanEnd[i] + tanStart[j];  // taken by mixed fillets at either end
                double sum = len[i] + len[j];
                // When the far corner has no fillet but turns more than thirty degrees, this
                // corner may take at most half of what the side has left.
                if (len[j] <= 0 && tanStart[j] <= 0 && Square(pts, bulges, j, orient2))
                    radii2[i] = Math.Min(radii2[i], Math.Max(0, L - kA) / 2);
                if (len[i] <= 0 && tanEnd[i] <= 0 && Square(pts, bulges, i, orient2))
                    radii2[j] = Math.Min(radii2[j], Math.Max(0, L - kA) / 2);
                // If both tangent lengths and the mixed-fillet lengths together fit on the side,
                // nothing is trimmed; otherwise what is left is shared in proportion to each
                // tangent length.
                if (sum + kA <= L) continue;
                double scale = Math.Max(0, L - kA);
                radii2[i] = Math.Min(radii2[i], scale * len[i] / sum);
                radii2[j] = Math.Min(radii2[j], scale * len[j] / sum);
            }
            // Where every side is straight and wholly taken up by its two fillets, all of them are cut to two thirds.
            bool usefit = n >= 3;
            // Any arc side, or any side with more than 1 unit to spare, turns the two-thirds cut
            // off.
            if (n >= 3) { bool anyFit = false; for (int i = 0; usefit && i < n; i++) { int j2 = (i+1)%n; if (Arc(B(i))) { usefit=false;break; } double L=CarParkGeom.Dist(pts[i],pts[j2]); if(radii2[i]+radii2[j2]<L-1.0){usefit=false;break;} anyFit=true;} if(usefit&&anyFit){ for(int i=0;i<n;i++)radii2[i]*=2.0/3.0; } }
            for (int i = 0; i < n; i++)
            {
                if (!(len[i] <= 0) && !(radii2[i] <= 1e-6))
                {
                    // The straight-straight fillet runs from the tangent point on the incoming
                    // side to the one on the outgoing side; its bulge is a quarter of the turn, so
                    // a 90° turn gives tan(π/8).
                    tA[i] = pts[i] - di[i] * radii2[i];
                    tB[i] = pts[i] + dj[i] * radii2[i];
                    bl[i] = Math.Tan(delta[i] / 4); has[i] = true;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (has[i]) { outRounded.Pts.Add(tA[i]); outRounded.Bulges.Add(bl[i]); }
                var o = tB[i];
                var nA = tA[(i + 1) % n];
                double originBulge = B(i);
                // An original arc side now runs between trimmed end points, so its bulge is
                // recomputed from the part of the sweep that is left, in its original sense.
                if (Arc(originBulge)) { Circle(pts[i], pts[(i + 1) % n], originBulge, out var centre, out _); originBulge = Math.Tan(Sweep(centre, o, nA, originBulge) / 4); }
                outRounded.Pts.Add(o); outRounded.Bulges.Add(originBulge);
            }
            // Drops zero-length straight segments left where fillets meet exactly, and stops
            // before the outline falls below three points.
            for (int i = 0; i < outRounded.Pts.Count && outRounded.Pts.Count > 3; i++)
            {
                int ip = (i + 1) % outRounded.Pts.Count;
                if (CarParkGeom.Dist(outRounded.Pts[i], outRounded.Pts[ip]) < 0.001 && Math.Abs(outRounded.Bulges[i]) < 1e-12) { outRounded.Pts.RemoveAt(i); outRounded.Bulges.RemoveAt(i); i--; }
            }
            return outRounded;
        }
    }
}
