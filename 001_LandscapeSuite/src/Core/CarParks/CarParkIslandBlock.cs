using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    // Block definitions for car-park islands. The island shape is kept as a
    // canonical local ring (CCW, longest edge from the origin along +X) with
    // per-edge bulges. It is written into the def's comment and read back from
    // it, together with the look string (fillet, kerb, fill, surface).
    public static class CarParkIslandBlock
    {
        // Block name: Prefix + type word + a shape identity. A rectangle reads
        // its own size; anything else is F + a stable hash of the canonical ring.
        public const string Prefix = "SS-PK-Isl-";
        private const string Head  = "LSISL1";
        public const double SliverMm = 150d;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Coordinates round to 2dp; negative zero becomes zero.
        private static double R(double v) { double r = System.Math.Round(v, 2); return r == 0 ? 0 : r; }

        // A canonical island ring: Origin/Rot place the local points in the world.
        public sealed class Shape
        {
            public LayPt Origin;
            public double Rot;
            public List<LayPt> Pts = new List<LayPt>();
            // Parallel to Pts: edge i (Pts[i] → Pts[i+1]) carries bulge i.
            public List<double> Bulges = new List<double>();
        }

        // Closed straight ring, cleaned and made CCW; the longest edge's start
        // becomes the origin and that edge runs along +X.
        public static Shape Canon(IList<LayPt> poly)
        {
            if (poly == null || poly.Count < 3) return null;
            List<LayPt> p = CarParkGeom.Clean(poly, 1.0);
            if (p.Count < 3) return null;
            if (CarParkGeom.SignedArea(p) < 0) p.Reverse();                 // CCW: left = inside
            int n = p.Count;
            int bi = 0; double bl = -1;
            // Edges that tie within 1e-6 keep the first index, so the same ring always picks the
            // same origin edge.
            for (int i = 0; i < n; i++) { double L = CarParkGeom.Dist(p[i], p[(i + 1) % n]); if (L > bl + 1e-6) { bl = L; bi = i; } }
            // The negated comparison also catches NaN. A ring whose edges are all zero length has
            // no direction to align with +X.
            if (!(bl > 1e-6)) return null;
            LayPt o = p[bi], dXAxis = p[(bi + 1) % n] - o;
            Shape s = new Shape { Origin = o, Rot = System.Math.Atan2(dXAxis.Y, dXAxis.X) };
            double c = System.Math.Cos(s.Rot), sn = System.Math.Sin(s.Rot);
            for (int i = 0; i < n; i++)
            {
                LayPt q = p[(bi + i) % n] - o;
                // This rotates by -Rot, which puts the origin edge on +X. Rounding to 2dp keeps
                // the hash stable against floating noise. For example, 3.0000000001 and 2.9999999
                // both become 3.
                s.Pts.Add(new LayPt(R(q.X * c + q.Y * sn), R(-q.X * sn + q.Y * c)));
            }
            return s;
        }

        public static List<LayPt> World(IList<LayPt> pts, LayPt origin, double rot)
        {
            double c = System.Math.Cos(rot), s = System.Math.Sin(rot);
            List<LayPt> o = new List<LayPt>(pts.Count);
            foreach (LayPt p in pts) o.Add(new LayPt(origin.X + p.X * c - p.Y * s, origin.Y + p.X * s + p.Y * c));
            return o;
        }

        private static bool IsRect(IList<LayPt> pts)
        {
            if (pts.Count != 4) return false;
            for (int i = 0; i < 4; i++)
            {
                LayPt a = pts[i], b = pts[(i + 1) % 4], c = pts[(i + 2) % 4];
                // The dot product of consecutive edges is compared against a tolerance scaled by
                // their lengths. For edges of 2000 and 1000 mm the allowed dot is 2000, about
                // 0.06° off square. The floor of 1.0 keeps tiny edges from needing an exact zero.
                if (System.Math.Abs((b - a).Dot(c - b)) > 0.001 * System.Math.Max(1.0, (b - a).Length * (c - b).Length)) return false;
            }
            return true;
        }

        public static string Name(string typeName, IList<LayPt> pts)
            => Name(typeName, pts, null);

        public static string Name(string typeName, IList<LayPt> pts, IList<double> radii)
            => Name(typeName, pts, radii, null);

        public static string Name(string typeName, IList<LayPt> pts, IList<double> radii, IList<double> bulges)
        {
            // A rectangle without arcs reads "WxH"; anything else is the ring
            // hash. A non-uniform radius mask is appended.
            bool arcs = bulges != null && bulges.Any(b => System.Math.Abs(b) > 1e-9);
            string ident = IsRect(pts) && !arcs
                ? R(CarParkGeom.Dist(pts[0], pts[1])).ToString(Inv) + "x" + R(CarParkGeom.Dist(pts[1], pts[2])).ToString(Inv)
                : "F" + Hash(PtsWord(pts, bulges));
            string m = Mask(radii);
            // Masks of up to eight corners are written as digits. Longer ones are hashed so the
            // block name stays short.
            if (m.Length > 0) ident += "-S" + (m.Length <= 8 ? m : Hash(m));
            return Prefix + CarParkBayBlock.TypeWord(typeName) + "-" + ident;
        }

        // The radius mask: uniform positive radii render nothing; otherwise one
        // digit per corner (1 rounded, 0 sharp).
        public static string Mask(IList<double> radii)
        {
            if (radii == null || radii.Count == 0) return "";
            bool uniform = true;
            // A single zero or negative radius, or any radius more than 0.5 mm away from the
            // first, makes the set non-uniform. A mix of 0 and 0 therefore yields the mask "00",
            // not an empty string.
            foreach (double r in radii) if (System.Math.Abs(r - radii[0]) > 0.5 || r <= 0) { uniform = false; break; }
            if (uniform) return "";
            var sb = new StringBuilder();
            foreach (double r in radii) sb.Append(r > 0 ? '1' : '0');
            return sb.ToString();
        }

        // A corner takes the fillet when it is on and neither of its edges runs
        // along a bay side. A corner whose fillet alone would reach into a
        // nearby bay (beyond tol) is dropped back to sharp.
        public static double[] CornerRadii(IList<LayPt> pts, IEnumerable<IList<LayPt>> bays, double fillet, double tol = 5.0)
        {
            int n = pts == null ? 0 : pts.Count;
            double[] r = new double[n];
            if (n < 3) return r;
            var bs = new List<IList<LayPt>>();
            // Bays are prefiltered by bounding box with a slightly wider tolerance, so distant
            // bays cost nothing in the per-corner tests.
            if (bays != null) foreach (IList<LayPt> b in bays) if (b != null && b.Count >= 3 && CarParkGeom.BoxesMeet(pts, b, tol + 1)) bs.Add(b);
            var meet = new bool[n];                                          // edge i = pts[i]→pts[i+1] runs along a bay side
            for (int i = 0; i < n; i++) meet[i] = EdgeMeetsBay(pts[i], pts[(i + 1) % n], bs, tol);
            // Corner i lies between edge i-1 and edge i. It stays sharp if either of those edges
            // runs along a bay side.
            for (int i = 0; i < n; i++) r[i] = fillet > 0 && !meet[i] && !meet[(i - 1 + n) % n] ? fillet : 0.0;
            if (bs.Count == 0) return r;
            var solo = new double[n];
            for (int j = 0; j < n; j++)
            {
                if (r[j] <= 0) continue;
                // Each corner is tested with only its own fillet. Clipping is decided per corner
                // and does not depend on neighbouring fillets.
                for (int k = 0; k < n; k++) solo[k] = k == j ? r[j] : 0.0;
                var samp = Sample(Fillet(pts, solo), 10.0);
                bool clip = false;
                foreach (LayPt s in samp)
                {
                    foreach (IList<LayPt> b in bs)
                        if (CarParkGeom.InPoly(s, b) && DistToPoly(s, b) > tol) { clip = true; break; }
                    if (clip) break;
                }
                if (clip) r[j] = 0.0;
            }
            return r;
        }

        private static double DistToPoly(LayPt q, IList<LayPt> b)
        {
            double d = double.MaxValue;
            for (int k = 0; k < b.Count; k++) d = System.Math.Min(d, CarParkGeom.SegDist(q, b[k], b[(k + 1) % b.Count]));
            return d;
        }

        private static bool EdgeMeetsBay(LayPt a, LayPt b, List<IList<LayPt>> bays, double tol)
        {
            double L = CarParkGeom.Dist(a, b);
            // Edges shorter than 1 mm have no reliable direction and never count as running along
            // a bay.
            if (L < 1) return false;
            LayPt u = (b - a) * (1.0 / L);
            foreach (IList<LayPt> bay in bays)
                for (int i = 0; i < bay.Count; i++)
                {
                    LayPt c = bay[i], e = bay[(i + 1) % bay.Count];
                    double dc = System.Math.Abs((c - a).Cross(u)), de = System.Math.Abs((e - a).Cross(u));
                    if (dc > tol || de > tol) continue;                       // side not along this edge's line
                    double t0 = (c - a).Dot(u), t1 = (e - a).Dot(u);
                    // Both ends of the bay side are projected onto the edge and clamped to [0, L],
                    // so only the shared stretch is measured.
                    double lo = System.Math.Max(0, System.Math.Min(t0, t1)), hi = System.Math.Min(L, System.Math.Max(t0, t1));
                    if (hi - lo > 50) return true;                            // overlap >50 mm INSIDE the island edge
                }
            return false;
        }
        private static string Hash(string s)
        {
            uint h = 2166136261;                                            // FNV-1a (stable, no dependencies)
            // FNV-1a over UTF-16 chars, with uint arithmetic that wraps silently. The output is
            // always 8 hex digits, so names stay the same across runs and machines.
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h.ToString("x8", Inv);
        }
        private static string PtsWord(IList<LayPt> pts, IList<double> bulges = null)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(R(pts[i].X).ToString(Inv)).Append(',').Append(R(pts[i].Y).ToString(Inv));
                if (bulges != null && i < bulges.Count && System.Math.Abs(bulges[i]) > 1e-9)
                    sb.Append(',').Append(System.Math.Round(bulges[i], 6).ToString("R", Inv));   // straight edges omit the bulge field
            }
            return sb.ToString();
        }

        // Hatch placement: the longest edge's start and direction, plus the bond angle.
        public static LayPlace TilePlace(IList<LayPt> pts, double bondAngleDeg)
        {
            // With fewer than two points the placement falls back to the origin at the bond angle
            // alone.
            if (pts == null || pts.Count < 2) return new LayPlace(new LayPt(0, 0), bondAngleDeg);
            int bi = 0; double bl = -1;
            for (int i = 0; i < pts.Count; i++) { double L = (pts[(i + 1) % pts.Count] - pts[i]).Length; if (L > bl) { bl = L; bi = i; } }
            LayPt d = pts[(bi + 1) % pts.Count] - pts[bi];
            return new LayPlace(pts[bi], System.Math.Atan2(d.Y, d.X) * 180.0 / System.Math.PI + bondAngleDeg);
        }

        public static string Look(CarParkType t, double filletMm, string surfaceLook = "")
        {
            if (t == null) return "";
            // The look string encodes fillet, kerb type and width, fill, and the surface only for
            // Paving. It is part of the stored comment, so any format change alters what LookOf
            // returns for existing defs.
            return "f=" + filletMm.ToString("R", Inv) + ";k=" + t.Kerb + "/" + t.KerbMm.ToString("R", Inv)
                 + ";i=" + t.Fill + (t.Fill == "Paving"
                    ? ";s=" + (t.Surface ?? "").Replace(";", ",")
                      + (string.IsNullOrEmpty(surfaceLook) ? "" : "/" + surfaceLook.Replace(";", ","))
                    : "");
        }

        // Comment word: LSISL1;p=<x>,<y>[,<bulge>] <x>,<y>...;<look>
        public static string Comment(IList<LayPt> pts, string look) => Head + ";p=" + PtsWord(pts) + ";" + look;
        public static string Comment(IList<LayPt> pts, string look, IList<double> bulges) => Head + ";p=" + PtsWord(pts, bulges) + ";" + look;
        public static List<double> ParseBulges(string comment)
        {
            var o = new List<double>();
            if (string.IsNullOrEmpty(comment) || !comment.StartsWith(Head + ";p=", System.StringComparison.Ordinal)) return o;
            // Head plus ";p=" is 3 characters longer than Head, so st is the first character of
            // the point list.
            int st = Head.Length + 3, end = comment.IndexOf(';', st);
            foreach (string tok in (end < 0 ? comment.Substring(st) : comment.Substring(st, end - st)).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var f = tok.Split(',');
                // A malformed bulge field parses as 0, so that edge reads as straight rather than
                // failing the whole ring.
                double b = 0; if (f.Length == 3) double.TryParse(f[2], NumberStyles.Float, Inv, out b);
                o.Add(b);                 // no bulge field → 0 (straight)
            }
            return o;
        }

        public static List<LayPt> ParsePts(string comment)
        {
            if (string.IsNullOrEmpty(comment) || !comment.StartsWith(Head + ";p=", System.StringComparison.Ordinal)) return null;
            int st = Head.Length + 3, end = comment.IndexOf(';', st);
            string body = end < 0 ? comment.Substring(st) : comment.Substring(st, end - st);
            var pts = new List<LayPt>();
            foreach (string tok in body.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // A third (bulge) field is tolerated; only ParseBulges reads it.
                var f = tok.Split(',');
                double x, y;
                if ((f.Length != 2 && f.Length != 3) || !double.TryParse(f[0], NumberStyles.Float, Inv, out x)
                    || !double.TryParse(f[1], NumberStyles.Float, Inv, out y)) return null;
                pts.Add(new LayPt(x, y));
            }
            // Any token with a bad field count or an unparseable number makes the whole ring null,
            // as does a ring of fewer than 3 points.
            return pts.Count >= 3 ? pts : null;
        }

        public static string LookOf(string comment)
        {
            if (string.IsNullOrEmpty(comment) || !comment.StartsWith(Head + ";p=", System.StringComparison.Ordinal)) return "";
            int end = comment.IndexOf(';', Head.Length + 3);
            // Everything after the first ';' following the points is the look string, including
            // any further ';'. This is why Look replaces ';' in the surface parts with ','.
            return end < 0 ? "" : comment.Substring(end + 1);
        }

        // A ring of points with a bulge per outgoing edge.
        public sealed class Rounded
        {
            public List<LayPt> Pts = new List<LayPt>();
            public List<double> Bulges = new List<double>();
        }

        public sealed class IslandPlan
        {
            // Local rings describe the reusable block def; Sharp, Outline and
            // Inner are placed in the world for this instance.
            public Shape Shape;
            public double[] Radii;
            public Rounded Sharp;
            public Rounded Outline;
            public Rounded LocalOutline;
            public List<Rounded> Inner = new List<Rounded>();
            public List<Rounded> LocalInner = new List<Rounded>();
        }

        public static Rounded Fillet(IList<LayPt> pts, double radius)
        {
            double[] rs = new double[pts.Count];
            for (int i = 0; i < rs.Length; i++) rs[i] = radius;
            return Fillet(pts, rs);
        }

        public static Rounded Fillet(IList<LayPt> pts, IList<double> radii)
        {
            return CarParkArcFillet.Fillet(pts, radii, null);
        }

        public static Rounded Inner(IList<LayPt> pts, double kerbMm, double radius)
        {
            double[] rs = new double[pts.Count];
            for (int i = 0; i < rs.Length; i++) rs[i] = radius;
            return Inner(pts, kerbMm, rs);
        }

        public static Rounded Inner(IList<LayPt> pts, double kerbMm, IList<double> radiiOut)
        {
            return InnerArcs(Fillet(pts, radiiOut), kerbMm);
        }

        // Kerb lines: the outline offset inward by d and arc-fitted; pieces
        // under 10000 mm² are dropped.
        public static List<Rounded> KerbLines(Rounded outline, double d)
        {
            var output = new List<Rounded>();
            if (outline == null || outline.Pts.Count < 3 || d <= 0) return output;
            // The outline is sampled with a 0.02 mm chord so the offset follows the arcs closely
            // enough for Fit at 0.5 mm to rebuild them.
            var samples = SampleFine(outline, 0.02);
            if (CarParkGeom.SignedArea(samples) < 0) samples.Reverse();
            foreach (var area in CarParkClip.Offset(samples, -d, false, 0.02))
            {
                // Offsetting inward can split a narrow island into pieces. Pieces under 10000 mm²
                // (for example 100×100 mm) are dropped.
                if (CarParkGeom.Area(area.Outer) < 10000) continue;
                var fitted = CarParkArcs.Straighten(CarParkArcs.Fit(area.Outer, true, 0.5));
                if (fitted.Pts.Count < 3)
                {
                    // Two points are kept only when both edges are arcs.
                    if (fitted.Pts.Count != 2
                        || !fitted.Bulges.All(b => System.Math.Abs(b) > 1e-9)) continue;
                }
                output.Add(fitted);
            }
            // Largest first.
            output.Sort((x, y) => CarParkGeom.Area(SampleFine(y, 1.0)).CompareTo(CarParkGeom.Area(SampleFine(x, 1.0))));
            return output;
        }

        public static Rounded InnerArcs(Rounded outline, double d)
        {
            var lines = KerbLines(outline, d);
            return lines.Count == 0 ? null : lines[0];
        }

        // Reduces the input to one simple polygon; an already simple one is kept as is.
        public static List<LayPt> Simple(IList<LayPt> q)
        {
            if (q == null || q.Count < 3) return null;
            // CarParkClip.Open is tried first and Union is the fallback when it yields nothing.
            // Union with 0 leaves the input unchanged.
            var re = CarParkClip.Open(new[] { q }, 75);
            if (re.Count == 0) re = CarParkClip.Union(new[] { q }, 0);
            if (re.Count == 0) return null;
            bool same = re.Count == 1 && re[0].Holes.Count == 0
                && !CarParkGeom.SelfIntersects(q)
                && !CarParkGeom.SelfTouches(q, 1)
                && System.Math.Abs(CarParkGeom.Area(re[0].Outer) - CarParkGeom.Area(q)) < 100;
            if (same) return new List<LayPt>(q);
            var lobes = CarParkClip.Lobes(CarParkGeom.Clean(re[0].Outer, 0.5));
            return lobes.Count > 0 ? lobes[0] : CarParkGeom.Clean(re[0].Outer, 0.5);
        }
        public static IslandPlan Plan(IList<LayPt> q, IEnumerable<IList<LayPt>> bays, double fillet, double kerbMm)
        {
            Shape canon = CanonArcs(Simple(q));
            if (canon == null) return null;

            // The radii are computed on the ring placed in the world, because the bays are in
            // world coordinates. The fillet is then applied to the local ring, which rotation and
            // translation leave with the same corners.
            double[] worldRadii = CarParkArcFillet.Radii(World(canon.Pts, canon.Origin, canon.Rot), canon.Bulges, bays, fillet, null, null);
            IslandPlan plan = new IslandPlan { Shape = canon, Radii = worldRadii };
            plan.LocalOutline = CarParkArcFillet.Fillet(canon.Pts, worldRadii, canon.Bulges);
            plan.Sharp = CarParkArcs.World(new Rounded { Pts = canon.Pts, Bulges = canon.Bulges }, canon.Origin, canon.Rot);
            plan.Outline = CarParkArcs.World(plan.LocalOutline, canon.Origin, canon.Rot);
            if (kerbMm > 0)
                foreach (Rounded inner in KerbLines(plan.LocalOutline, kerbMm))
                {
                    plan.LocalInner.Add(inner);                    // local authoring
                    plan.Inner.Add(CarParkArcs.World(inner, canon.Origin, canon.Rot));   // world this use
                }
            return plan;
        }

        // World outline (mm) of an island reference, read from its def's
        // comment; arc edges are sampled.
        public static List<LayPt> OutlineOf(Transaction tr, BlockReference br, double mmPerU)
        {
            if (br == null) return null;
            try
            {
                var bd = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                var pts = bd == null ? null : ParsePts(bd.Comments);
                var bulges = bd == null ? null : ParseBulges(bd.Comments);
                // The bulges are used only when there is exactly one per point and at least one is
                // non-zero. Otherwise the straight points serve as the outline.
                if (pts != null && bulges != null && bulges.Count == pts.Count
                    && bulges.Any(b => System.Math.Abs(b) > 1e-9))
                    pts = Sample(new Rounded { Pts = pts, Bulges = bulges }, 5.0);
                if (pts == null) return null;     // defs without a shape comment have no outline
                // A non-positive scale falls back to 1, meaning drawing units are taken as mm.
                if (mmPerU <= 0) mmPerU = 1;
                Matrix3d m = br.BlockTransform;
                var o = new List<LayPt>();
                foreach (LayPt p in pts)
                {
                    var w = new Point3d(p.X, p.Y, 0).TransformBy(m);
                    o.Add(new LayPt(w.X * mmPerU, w.Y * mmPerU));
                }
                return o;
            }
            catch (System.Exception e) { Fault.Note("CarParkIslandBlock.OutlineOf", e); return null; }
        }

        // Bulge → arc sampler: a bulge b spans an arc of included angle
        // θ = 4·atan(b); a positive bulge puts the centre to the left of the
        // chord. Each edge emits its start vertex plus the inner arc points.
        // stepDeg is the max sweep per segment in degrees.
        public static List<LayPt> Sample(Rounded r, double stepDeg = 10.0)
        {
            var o = new List<LayPt>();
            int n = r.Pts.Count;
            for (int k = 0; k < n; k++)
            {
                LayPt a = r.Pts[k], b = r.Pts[(k + 1) % n];
                double bulge = r.Bulges[k];
                o.Add(a);
                if (System.Math.Abs(bulge) < 1e-12) continue;
                double th = 4.0 * System.Math.Atan(bulge), L = CarParkGeom.Dist(a, b);
                if (L < 1e-9) continue;
                // The chord is L = 2·r·sin(θ/2). For a semicircle, b = 1 gives θ = π and r = L/2.
                double rad = L / (2.0 * System.Math.Sin(System.Math.Abs(th) / 2.0));              // radius
                LayPt mid = (a + b) * 0.5, tn = (b - a) * (1.0 / L), nl = new LayPt(-tn.Y, tn.X); // left normal
                // This is the centre's distance from the chord midpoint. It is 0 for a semicircle
                // and negative past 180°, which correctly moves the centre to the other side.
                double sag = rad * System.Math.Cos(System.Math.Abs(th) / 2.0);                    // centre offset
                LayPt ctr = mid + (th > 0 ? nl * sag : nl * (-sag));
                double ang0 = System.Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
                // At least two segments are used, so every arc adds at least its midpoint. For
                // example, 90° at 10° per step gives 9 segments and 8 interior points.
                int seg = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(th) * 180.0 / System.Math.PI / stepDeg));
                for (int i = 1; i < seg; i++)
                {
                    double an = ang0 + th * i / seg;
                    o.Add(new LayPt(ctr.X + rad * System.Math.Cos(an), ctr.Y + rad * System.Math.Sin(an)));
                }
            }
            return o;
        }

        // Fine sampler: same math as Sample, but the step is at most 5° and
        // keeps the chordal error within chordMm. Empty for a null ring.
        public static List<LayPt> SampleFine(Rounded r, double chordMm = 0.1)
        {
            var o = new List<LayPt>();
            if (r == null) return o;
            int n = r.Pts.Count;
            for (int k = 0; k < n; k++)
            {
                LayPt a = r.Pts[k], b = r.Pts[(k + 1) % n];
                double bulge = r.Bulges[k];
                o.Add(a);
                if (System.Math.Abs(bulge) < 1e-12) continue;
                double th = 4.0 * System.Math.Atan(bulge), L = CarParkGeom.Dist(a, b);
                if (L < 1e-9) continue;
                double rad = L / (2.0 * System.Math.Sin(System.Math.Abs(th) / 2.0));
                // angular step: ≤5°, tighter where the chordal error would exceed chordMm; 45° for radii up to chordMm
                double stepA = rad <= chordMm ? System.Math.PI / 4.0
                    : System.Math.Min(System.Math.PI / 36.0, 2.0 * System.Math.Acos(1.0 - chordMm / rad));
                LayPt mid = (a + b) * 0.5, tn = (b - a) * (1.0 / L), nl = new LayPt(-tn.Y, tn.X);
                double sag = rad * System.Math.Cos(System.Math.Abs(th) / 2.0);
                LayPt ctr = mid + (th > 0 ? nl * sag : nl * (-sag));
                double ang0 = System.Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
                int seg = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(th) / stepA));
                for (int i = 1; i < seg; i++)
                {
                    double an = ang0 + th * i / seg;
                    o.Add(new LayPt(ctr.X + rad * System.Math.Cos(an), ctr.Y + rad * System.Math.Sin(an)));
                }
            }
            return o;
        }

        // The canonical form for an island with arcs: the same path drawn in
        // either direction names the SAME block def (Hash is order-sensitive).
        //   · CCW by the SAMPLED ring's signed area.
        //   · reversal maps the ring backward and each bulge onto its
        //     reversed edge with a negated sign.
        //   · start vertex = the longest edge's start; X-axis points along it.
        public static Shape CanonArcs(IList<LayPt> poly)
        {
            if (poly == null || poly.Count < 3) return null;
            // Points are cleaned at 1 mm and arcs fitted at 2 mm. Straighten, SmoothKinks and
            // AbsorbStubs then run in that order. Changing any of these tolerances changes the
            // canonical ring, and with it the hash-based block name.
            var r0 = CarParkArcs.AbsorbStubs(CarParkArcs.SmoothKinks(CarParkArcs.Straighten(CarParkArcs.Fit(CarParkGeom.Clean(poly, 1.0), true, 2.0)), 6.0), 6000.0, 6.0);
            int n0 = r0.Pts.Count;
            // Two points can still close a shape when an edge bulges, such as a circle built from
            // two arcs. Two straight points, or fewer than two points, enclose nothing.
            if (n0 < 2 || (n0 < 3 && r0.Bulges.All(b => System.Math.Abs(b) < 1e-9))) return null;
            // Mutable local ring, as straight points + bulges.
            var covpts = new List<LayPt>(r0.Pts);
            var cobul = new List<double>(r0.Bulges);
            int n = covpts.Count;
            // Orientation comes from the sampled ring, not the straight points. Arcs can enclose
            // area that the chord polygon does not, so the vertices alone may report the wrong
            // winding.
            if (CarParkGeom.SignedArea(Sample(r0, 10.0)) < 0)
            {
                // CW → CCW: reverse and negate before the canon rotation.
                var np = new List<LayPt>();
                var nb = new List<double>();
                for (int i = 0; i < n; i++) np.Add(covpts[n - 1 - i]);
                // New edge j is old edge n-2-j run backward, so its bulge is negated.
                for (int j = 0; j < n; j++) nb.Add(-cobul[((n - 2 - j) % n + n) % n]);
                covpts = np;
                cobul = nb;
            }
            int bi = 0; double bl = -1;
            // A new edge must beat the best length by more than 1e-6 to win. Ties therefore keep
            // the earliest index, which keeps the chosen origin stable for near-equal edges.
            for (int i = 0; i < n; i++) { double L = CarParkGeom.Dist(covpts[i], covpts[(i + 1) % n]); if (L > bl + 1e-6) { bl = L; bi = i; } }
            // The negated test also rejects NaN lengths. It returns null when every edge has
            // collapsed to a point.
            if (!(bl > 1e-6)) return null;
            LayPt o = covpts[bi];
            LayPt dXAxis = covpts[(bi + 1) % n] - o;
            Shape sh = new Shape { Origin = o, Rot = System.Math.Atan2(dXAxis.Y, dXAxis.X) };
            double c = System.Math.Cos(sh.Rot), sn = System.Math.Sin(sh.Rot);
            for (int i = 0; i < n; i++)
            {
                LayPt q = covpts[(bi + i) % n] - o;
                sh.Pts.Add(new LayPt(R(q.X * c + q.Y * sn), R(-q.X * sn + q.Y * c)));
                // Bulges turn with the points, so bulge i still belongs to edge Pts[i]→Pts[i+1]
                // after the start vertex moves.
                sh.Bulges.Add(cobul[(bi + i) % n]);
            }
            return sh;
        }
    }
}
