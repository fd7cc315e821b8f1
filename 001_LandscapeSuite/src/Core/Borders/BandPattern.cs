using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    // A band's joints are drawn as a hatch. Each seam is one ray family
    // placed relative to the band's origin, and together they make a PAT
    // pattern that the drawing's own hatch lays. There is no AutoCAD here,
    // only the arithmetic.
    public static class BandPattern
    {
        // A spacing and a gap so large that each family draws as one lone
        // line.
        public const double Far = 1e7;

        // Every edge of the pieces that does not lie on a rim is a joint.
        // Each joint is drawn once, and joints on the same line are merged
        // into spans.
        public static List<LayPt[]> Joints(
            IEnumerable<BorderPiece> pieces,
            IEnumerable<IList<LayPt>> rims, double tol = 1)
        {
            var rs = new List<IList<LayPt>>(rims);
            var drawn = new HashSet<string>();
            var segs = new List<LayPt[]>();
            foreach (BorderPiece p in pieces) {
                List<LayPt> loop = p.Poly;
                int pn = loop.Count;
                for (int i = 0; i < pn; i++) {
                    LayPt a = loop[i], b = loop[(i + 1) % pn];
                    // Edges shorter than 1 unit are skipped as degenerate.
                    if ((b - a).Length < 1) continue;
                    LayPt mid = (a + b) * 0.5;
                    bool cut = false;
                    foreach (IList<LayPt> rim in rs)
                        if (OnPoly(rim, mid, tol)) { cut = true; break; }
                    if (cut) continue;
                    // Endpoints are rounded to 0.1, so the same edge from two neighbouring pieces
                    // is drawn once whichever way it runs.
                    string ka = Key(a) + "|" + Key(b), kb = Key(b) + "|" + Key(a);
                    if (drawn.Contains(ka) || drawn.Contains(kb)) continue;
                    drawn.Add(ka);
                    segs.Add(new[] { a, b });
                }
            }
            return Merge(segs);
        }

        // A point up to tol away from a rim still counts as on it.
        static bool OnPoly(IList<LayPt> rim, LayPt p, double tol)
        {
            for (int i = 0; i < rim.Count; i++) {
                LayPt a = rim[i];
                LayPt ab = rim[(i + 1) % rim.Count] - a;
                double ll = ab.Dot(ab);
                double t = ll < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / ll));
                if ((a + ab * t - p).Length <= tol) return true;
            }
            return false;
        }

        static string Key(LayPt p) { return Math.Round(p.X, 1).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(p.Y, 1).ToString(CultureInfo.InvariantCulture); }

        // Segments on the same line are sorted along it and joined where
        // they touch or overlap. Each separate span stays a pair of points
        // of its own.
        public static List<LayPt[]> Merge(IList<LayPt[]> segs)
        {
            var lines = new Dictionary<string, List<double[]>>();
            var dir = new Dictionary<string, LayPt[]>();
            foreach (LayPt[] seg in segs) {
                LayPt a = seg[0], b = seg[1];
                LayPt r = b - a; double L = r.Length;
                if (L < 1e-9) continue;
                LayPt u = new LayPt(r.X / L, r.Y / L);
                // Each direction is flipped to point into the right half-plane, so opposite edges
                // on one line share a key.
                if (u.X < -1e-12 || (Math.Abs(u.X) <= 1e-12 && u.Y < 0)) {
                    u = new LayPt(-u.X, -u.Y);
                    var sw = a; a = b; b = sw;
                }
                // The cross product gives the line's signed distance from the origin. Together
                // with the angle, it picks out the line.
                double cross = u.X * a.Y - u.Y * a.X;
                // Adding 0.0 turns -0 into 0 so both give the same key.
                string key = (Math.Round(Math.Atan2(u.Y, u.X), 6) + 0.0).ToString(CultureInfo.InvariantCulture)
                    + "|" + (Math.Round(cross, 2) + 0.0).ToString(CultureInfo.InvariantCulture);
                List<double[]> sp;
                // o is the foot of the origin's perpendicular on the line, and spans are measured
                // along u from there.
                if (!lines.TryGetValue(key, out sp)) { lines[key] = sp = new List<double[]>(); dir[key] = new[] { u, new LayPt(-u.Y * cross, u.X * cross) }; }
                double t0 = u.Dot(a), t1 = u.Dot(b);
                sp.Add(new[] { Math.Min(t0, t1), Math.Max(t0, t1) });
            }
            var merged = new List<LayPt[]>();
            foreach (KeyValuePair<string, List<double[]>> kv in lines) {
                List<double[]> sp = kv.Value;
                sp.Sort((p, q) => p[0].CompareTo(q[0]));
                LayPt u = dir[kv.Key][0], o = dir[kv.Key][1];
                double lo = sp[0][0], hi = sp[0][1];
                // The extra pass at i == Count flushes the last open span.
                for (int i = 1; i <= sp.Count; i++) {
                    // Spans that are within 0.01 of each other count as touching and are joined.
                    if (i < sp.Count && sp[i][0] <= hi + 0.01)
                        hi = Math.Max(hi, sp[i][1]);
                    else {
                        merged.Add(new[] { o + u * lo, o + u * hi });
                        if (i < sp.Count) { lo = sp[i][0]; hi = sp[i][1]; }
                    }
                }
            }
            return merged;
        }

        // One family per joint: its angle, its start relative to the origin,
        // and a dash as long as the joint.
        public static List<PatFamily> Families(IEnumerable<LayPt[]> joints, LayPt origin)
        {
            var fams = new List<PatFamily>();
            foreach (LayPt[] j in joints) {
                LayPt r = j[1] - j[0];
                double L = r.Length;
                if (L < 1e-6) continue;
                double ang = Math.Atan2(r.Y, r.X) * 180 / Math.PI;
                // Angles are kept in the range 0 to 360 as the pattern line is written.
                if (ang < 0) ang += 360;
                // The dash is the joint's length and the gap is too long to
                // repeat, so the family draws one line.
                var d = j[0] - origin;
                fams.Add(new PatFamily(ang, d.X, d.Y, 0, Far, new[] { L, -Far }));
            }
            return fams;
        }

        // The pattern's name comes from a hash of its families. The same
        // joints give the same name, so running it again reuses the hatch;
        // changed joints give a new name.
        public static string Name(IList<PatFamily> fams)
        {
            var sb = new StringBuilder();
            foreach (PatFamily f in fams) sb.Append(LayPattern.FamilyLine(f)).Append('\n');
            using (SHA1 sha = SHA1.Create()) {
                // SHA-1 is used here only for a stable short name. The first 6 bytes give 12 hex
                // digits after the LSB_ prefix.
                byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes(sb.ToString()));
                var s = new StringBuilder("LSB_");
                for (int i = 0; i < 6; i++) s.Append(h[i].ToString("X2", CultureInfo.InvariantCulture));
                return s.ToString();
            }
        }

        public static string Text(string name, IList<PatFamily> fams)
        {
            return LayPattern.PatText(name, "a band's joints, " + fams.Count + " (Landscape Suite)", fams);
        }
    }
}
