using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The spacing of a drawing's tags, judged: two bubbles that touch or stand closer than the
    /// Gap Between Tags, a leader that runs through or too near another tag's bubble or leader
    /// (the Leader Corridor), a leader past its length. Everything is in drawing units; the rules'
    /// K turns paper millimetres into them, so what is said is said in paper mm.
    /// </summary>
    public static class TagSpacing
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>One tag as judged: its bubble's four corners (x, y pairs, anticlockwise), its
        /// leader's segments {x0, y0, x1, y1} from the arrow towards the bubble, and its own limits.
        /// A drawn obstacle may carry only a bubble or only a segment.</summary>
        public sealed class Tag
        {
            public object Key;
            public string Handle;
            public string Name;
            public string Layer;
            public double[] Quad;
            public List<double[]> Segs = new List<double[]>();
            public List<bool> FromArrow = new List<bool>();
            public double Ax, Ay;
            public bool HasArrow;
            public double Gap;              // 0 = the rules' gap
            public double Corridor;         // 0 = the rules' corridor
            public bool Area;
            public bool NoRoom;             // laid where there was no clear spot
            public bool LongLeader;
            public string LongWords;
            public bool Stack;              // one of a stack laid touching on purpose
        }

        /// <summary>The limits in drawing units, and K, drawing units per paper mm.</summary>
        public sealed class Rules
        {
            public double K = 1;
            public double Gap;
            public double Corridor;
        }

        public enum Reason { BubbleByBubble, LeaderByBubble, LeaderByLeader }

        /// <summary>Two tags that clash, by their index in the judged list: where (X, Y), how far
        /// apart in paper mm, against what limit, and the nearest points when there are two.</summary>
        public sealed class Pair
        {
            public int A, B;
            public Reason Why;
            public double X, Y;
            public double Mm;
            public double LimitMm;
            public bool HasEnds;
            public double P0X, P0Y, P1X, P1Y;
        }

        public sealed class Verdict
        {
            public List<Pair> Touch = new List<Pair>();
            public List<Pair> Close = new List<Pair>();
            public bool[] Touching = new bool[0];
            public bool[] TooClose = new bool[0];
            public bool[] TooLong = new bool[0];
            public List<int> Alone = new List<int>();
            public int TouchingCount;
            public int TooCloseCount;
            public int TooLongCount;
            /// <summary>Each tag's reason in words, by its index; null for a tag that fits.</summary>
            public string[] Why = new string[0];

            /// <summary>The tags lit red: those that touch.</summary>
            public List<int> Red()
            {
                var l = new List<int>();
                for (int i = 0; i < Touching.Length; i++) if (Touching[i]) l.Add(i);
                return l;
            }

            /// <summary>The tags lit amber: too close or past their leader length, and not touching.</summary>
            public List<int> Amber()
            {
                var l = new List<int>();
                for (int i = 0; i < TooClose.Length || i < TooLong.Length; i++)
                {
                    bool touch = i < Touching.Length && Touching[i];
                    if (!touch && ((i < TooClose.Length && TooClose[i]) || (i < TooLong.Length && TooLong[i]))) l.Add(i);
                }
                return l;
            }
        }

        /// <summary>Whether a leader is judged at all: a callout, an area tag or a coordinate tag.</summary>
        public static bool Judged(bool callout, bool areaTag, bool coordTag)
        {
            return callout || areaTag || coordTag;
        }

        /// <summary>A coordinate tag named by what it reads.</summary>
        public static string CoordName(string east, string north)
        {
            return "E " + (east ?? "").Trim() + " N " + (north ?? "").Trim();
        }

        /// <summary>Why a leader is too long — its length from the bubble's edge past the maximum
        /// (a ray's end allowed) — in paper mm; null when it is not.</summary>
        public static string LongBy(double stub, double max, double allowance, double k, bool area)
        {
            if (!(max > 0) || !(stub > max + Math.Max(0, allowance))) return null;
            double kk = k > 0 ? k : 1;
            return (area ? "the area tag's leader is " : "its leader is ") + Mm(stub / kk) + ", past the " + Mm(max / kk) + " Leader Length";
        }

        static string Mm(double v) { return Math.Round(v, 1).ToString("0.#", Inv) + " mm"; }

        /// <summary>A leader's last segment cut where it enters the bubble, so it ends at the bubble's
        /// edge rather than its middle. Unchanged where it does not enter it.</summary>
        public static double[] TrimToBubble(double[] seg, double[] quad)
        {
            if (seg == null || seg.Length < 4 || quad == null || quad.Length < 8) return seg;
            if (!InQuad(seg[2], seg[3], quad)) return seg;
            double best = double.MaxValue, bx = seg[2], by = seg[3];
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                double t;
                if (Cross(seg[0], seg[1], seg[2], seg[3], quad[2 * i], quad[2 * i + 1], quad[2 * j], quad[2 * j + 1], out t) && t < best)
                {
                    best = t;
                    bx = seg[0] + (seg[2] - seg[0]) * t; by = seg[1] + (seg[3] - seg[1]) * t;
                }
            }
            return best == double.MaxValue ? seg : new[] { seg[0], seg[1], bx, by };
        }

        #region Judging

        /// <summary>Judges the tags. With focus, only the pairs that hold a focus tag are judged (each
        /// against all the others), and only focus tags are flagged on their own.</summary>
        public static Verdict Judge(IList<Tag> tags, Rules rules, IEnumerable<int> focus)
        {
            var v = new Verdict();
            int n = tags == null ? 0 : tags.Count;
            v.Touching = new bool[n]; v.TooClose = new bool[n]; v.TooLong = new bool[n];
            if (n == 0) return v;
            if (rules == null) rules = new Rules();
            double k = rules.K > 0 ? rules.K : 1;
            HashSet<int> f = focus == null ? null : new HashSet<int>(focus);
            Func<int, bool> inFocus = i => f == null || f.Contains(i);

            for (int i = 0; i < n; i++)
            {
                var a = tags[i];
                if (a == null) continue;
                for (int j = i + 1; j < n; j++)
                {
                    var b = tags[j];
                    if (b == null || (!inFocus(i) && !inFocus(j))) continue;
                    if (a.Stack && b.Stack) continue;            // a stack touches on purpose
                    JudgePair(v, i, a, j, b, rules, k);
                }
            }
            foreach (var p in v.Touch) { v.Touching[p.A] = true; v.Touching[p.B] = true; }
            foreach (var p in v.Close) { v.TooClose[p.A] = true; v.TooClose[p.B] = true; }
            for (int i = 0; i < n; i++)
            {
                var t = tags[i];
                if (t == null || !inFocus(i)) continue;
                if (t.LongLeader) v.TooLong[i] = true;
                if (t.NoRoom) { v.Alone.Add(i); v.TooClose[i] = true; }
            }
            v.Why = new string[n];
            foreach (var p in v.Close) { Word(v.Why, p.A, tags, p); Word(v.Why, p.B, tags, p); }
            foreach (var p in v.Touch) { Word(v.Why, p.A, tags, p); Word(v.Why, p.B, tags, p); }
            for (int i = 0; i < n; i++)
            {
                if (v.Why[i] != null || tags[i] == null) continue;
                if (v.TooLong[i]) v.Why[i] = string.IsNullOrEmpty(tags[i].LongWords) ? "its leader is past the Leader Length" : tags[i].LongWords;
                else if (v.Alone.Contains(i)) v.Why[i] = "laid where there was no clear spot";
            }
            v.TouchingCount = v.Touch.Count;
            v.TooCloseCount = Enumerable.Range(0, n).Count(i => v.TooClose[i] && !v.Touching[i]);
            v.TooLongCount = v.TooLong.Count(x => x);
            return v;
        }

        // A tag's reason: the other tag's name and what the pair is; a touch overrides a closeness.
        static void Word(string[] why, int i, IList<Tag> tags, Pair p)
        {
            int other = i == p.A ? p.B : p.A;
            string name = other >= 0 && other < tags.Count && tags[other] != null && !string.IsNullOrEmpty(tags[other].Name) ? tags[other].Name : "a tag";
            why[i] = "with " + name + ": " + Words(p);
        }

        static void JudgePair(Verdict v, int i, Tag a, int j, Tag b, Rules rules, double k)
        {
            double gap = Math.Max(Lim(a.Gap, rules.Gap), Lim(b.Gap, rules.Gap));
            double cor = Math.Max(Lim(a.Corridor, rules.Corridor), Lim(b.Corridor, rules.Corridor));
            bool qa = a.Quad != null && a.Quad.Length >= 8, qb = b.Quad != null && b.Quad.Length >= 8;

            // Bubble by bubble.
            if (qa && qb)
            {
                double d, x0, y0, x1, y1;
                QuadQuad(a.Quad, b.Quad, out d, out x0, out y0, out x1, out y1);
                if (d <= 1e-9) { Add(v.Touch, i, j, Reason.BubbleByBubble, 0, gap / k, x0, y0, x1, y1); return; }
                if (d < gap) { Add(v.Close, i, j, Reason.BubbleByBubble, d / k, gap / k, x0, y0, x1, y1); return; }
            }
            // A leader by the other's bubble: half the corridor is kept clear either side.
            if (LeaderByBubble(v, i, a, j, b, qb, cor, k)) return;
            if (LeaderByBubble(v, j, b, i, a, qa, cor, k)) return;
            // Leader by leader.
            double best = double.MaxValue, bx0 = 0, by0 = 0, bx1 = 0, by1 = 0;
            for (int s = 0; s < a.Segs.Count; s++)
                for (int t = 0; t < b.Segs.Count; t++)
                {
                    // Two leaders may meet where both leave their arrows (two tags on one thing).
                    if (Flag(a, s) && Flag(b, t)) continue;
                    double[] p = a.Segs[s], q = b.Segs[t];
                    if (p == null || q == null || p.Length < 4 || q.Length < 4) continue;
                    double d, x0, y0, x1, y1;
                    SegSeg(p, q, out d, out x0, out y0, out x1, out y1);
                    if (d < best) { best = d; bx0 = x0; by0 = y0; bx1 = x1; by1 = y1; }
                }
            if (best == double.MaxValue) return;
            if (best <= 1e-9) Add(v.Touch, i, j, Reason.LeaderByLeader, 0, cor / k, bx0, by0, bx1, by1);
            else if (best < cor) Add(v.Close, i, j, Reason.LeaderByLeader, best / k, cor / k, bx0, by0, bx1, by1);
        }

        static bool Flag(Tag t, int s) { return t.FromArrow != null && s < t.FromArrow.Count && t.FromArrow[s]; }

        static double Lim(double own, double rule) { return own > 0 ? own : Math.Max(0, rule); }

        static bool LeaderByBubble(Verdict v, int li, Tag leader, int bi, Tag bubble, bool hasQuad, double cor, double k)
        {
            if (!hasQuad || leader.Segs.Count == 0) return false;
            double best = double.MaxValue, bx0 = 0, by0 = 0, bx1 = 0, by1 = 0;
            foreach (var s in leader.Segs)
            {
                if (s == null || s.Length < 4) continue;
                double d, x0, y0, x1, y1;
                SegQuad(s, bubble.Quad, out d, out x0, out y0, out x1, out y1);
                if (d < best) { best = d; bx0 = x0; by0 = y0; bx1 = x1; by1 = y1; }
            }
            if (best == double.MaxValue) return false;
            int a = Math.Min(li, bi), b = Math.Max(li, bi);
            if (best <= 1e-9) { Add(v.Touch, a, b, Reason.LeaderByBubble, 0, cor / k, bx0, by0, bx1, by1); return true; }
            if (best < cor / 2) { Add(v.Close, a, b, Reason.LeaderByBubble, best / k, cor / k, bx0, by0, bx1, by1); return true; }
            return false;
        }

        static void Add(List<Pair> to, int a, int b, Reason why, double mm, double limitMm, double x0, double y0, double x1, double y1)
        {
            bool ends = Math.Abs(x0 - x1) > 1e-12 || Math.Abs(y0 - y1) > 1e-12;
            to.Add(new Pair
            {
                A = a, B = b, Why = why, Mm = mm, LimitMm = limitMm,
                X = (x0 + x1) / 2, Y = (y0 + y1) / 2,
                HasEnds = ends, P0X = x0, P0Y = y0, P1X = x1, P1Y = y1
            });
        }

        #endregion

        #region Geometry

        static bool InQuad(double x, double y, double[] q)
        {
            // Even-odd over the four edges.
            bool inside = false;
            for (int i = 0, j = 3; i < 4; j = i++)
            {
                double xi = q[2 * i], yi = q[2 * i + 1], xj = q[2 * j], yj = q[2 * j + 1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        // Where p0-p1 crosses q0-q1, as the fraction t along p; false where they do not cross.
        static bool Cross(double p0x, double p0y, double p1x, double p1y, double q0x, double q0y, double q1x, double q1y, out double t)
        {
            t = 0;
            double rx = p1x - p0x, ry = p1y - p0y, sx = q1x - q0x, sy = q1y - q0y;
            double den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-18) return false;
            double qpx = q0x - p0x, qpy = q0y - p0y;
            t = (qpx * sy - qpy * sx) / den;
            double u = (qpx * ry - qpy * rx) / den;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        static void PtSeg(double px, double py, double[] s, out double d, out double cx, out double cy)
        {
            double dx = s[2] - s[0], dy = s[3] - s[1], l2 = dx * dx + dy * dy;
            double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((px - s[0]) * dx + (py - s[1]) * dy) / l2));
            cx = s[0] + dx * t; cy = s[1] + dy * t;
            d = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
        }

        // The nearest points of two segments (0 and the crossing where they cross).
        static void SegSeg(double[] p, double[] q, out double d, out double x0, out double y0, out double x1, out double y1)
        {
            double t;
            if (Cross(p[0], p[1], p[2], p[3], q[0], q[1], q[2], q[3], out t))
            {
                x0 = x1 = p[0] + (p[2] - p[0]) * t; y0 = y1 = p[1] + (p[3] - p[1]) * t; d = 0; return;
            }
            d = double.MaxValue; x0 = y0 = x1 = y1 = 0;
            double dd, cx, cy;
            PtSeg(p[0], p[1], q, out dd, out cx, out cy); if (dd < d) { d = dd; x0 = p[0]; y0 = p[1]; x1 = cx; y1 = cy; }
            PtSeg(p[2], p[3], q, out dd, out cx, out cy); if (dd < d) { d = dd; x0 = p[2]; y0 = p[3]; x1 = cx; y1 = cy; }
            PtSeg(q[0], q[1], p, out dd, out cx, out cy); if (dd < d) { d = dd; x0 = cx; y0 = cy; x1 = q[0]; y1 = q[1]; }
            PtSeg(q[2], q[3], p, out dd, out cx, out cy); if (dd < d) { d = dd; x0 = cx; y0 = cy; x1 = q[2]; y1 = q[3]; }
        }

        static double[] Edge(double[] q, int i)
        {
            int j = (i + 1) % 4;
            return new[] { q[2 * i], q[2 * i + 1], q[2 * j], q[2 * j + 1] };
        }

        static void SegQuad(double[] s, double[] q, out double d, out double x0, out double y0, out double x1, out double y1)
        {
            if (InQuad(s[0], s[1], q)) { d = 0; x0 = x1 = s[0]; y0 = y1 = s[1]; return; }
            if (InQuad(s[2], s[3], q)) { d = 0; x0 = x1 = s[2]; y0 = y1 = s[3]; return; }
            d = double.MaxValue; x0 = y0 = x1 = y1 = 0;
            for (int i = 0; i < 4; i++)
            {
                double dd, a, b, c, e;
                SegSeg(s, Edge(q, i), out dd, out a, out b, out c, out e);
                if (dd < d) { d = dd; x0 = a; y0 = b; x1 = c; y1 = e; }
            }
        }

        static void QuadQuad(double[] p, double[] q, out double d, out double x0, out double y0, out double x1, out double y1)
        {
            // One inside the other touches.
            if (InQuad(p[0], p[1], q)) { d = 0; x0 = x1 = p[0]; y0 = y1 = p[1]; return; }
            if (InQuad(q[0], q[1], p)) { d = 0; x0 = x1 = q[0]; y0 = y1 = q[1]; return; }
            d = double.MaxValue; x0 = y0 = x1 = y1 = 0;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double dd, a, b, c, e;
                    SegSeg(Edge(p, i), Edge(q, j), out dd, out a, out b, out c, out e);
                    if (dd < d) { d = dd; x0 = a; y0 = b; x1 = c; y1 = e; }
                }
        }

        #endregion

        #region Words

        /// <summary>What one pair is, in words.</summary>
        public static string Words(Pair p)
        {
            if (p == null) return "";
            bool touch = p.Mm <= 0;
            switch (p.Why)
            {
                case Reason.LeaderByBubble:
                    return touch ? "a leader runs through a bubble"
                        : "a leader " + Mm(p.Mm) + " from a bubble · the Leader Corridor asks " + Mm(p.LimitMm / 2);
                case Reason.LeaderByLeader:
                    return touch ? "the leaders cross" : "leaders " + Mm(p.Mm) + " apart · the Leader Corridor asks " + Mm(p.LimitMm);
                default:
                    return touch ? "the bubbles touch" : Mm(p.Mm) + " apart · Gap Between Tags asks " + Mm(p.LimitMm);
            }
        }

        /// <summary>The spacing counts in one clause; null when there is nothing to say.</summary>
        public static string Counts(int touching, int tooClose, int tooLong)
        {
            var parts = new List<string>();
            if (touching > 0) parts.Add(touching + " touching");
            if (tooClose > 0) parts.Add(tooClose + " too close");
            if (tooLong > 0) parts.Add(tooLong + (tooLong == 1 ? " leader" : " leaders") + " too long");
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }

        /// <summary>The line Check for a Clash prints.</summary>
        public static string CheckLine(Verdict v)
        {
            if (v == null) return "Check for a clash: the tags could not be read.";
            string c = Counts(v.TouchingCount, v.TooCloseCount, v.TooLongCount);
            return c == null ? "Check for a clash: every tag fits." : "Check for a clash: " + c + " · Esc clears the marks.";
        }

        /// <summary>The drawing's spacing findings as Project Health rows: touching pairs, tags too
        /// close, leaders too long.</summary>
        public static List<Problem> HealthRows(string path, IList<Tag> tags, Verdict v, bool canFix)
        {
            var rows = new List<Problem>();
            if (v == null || tags == null) return rows;
            string file = System.IO.Path.GetFileName(path ?? "");
            Func<IEnumerable<int>, List<string>> handles = idx => idx
                .Where(i => i >= 0 && i < tags.Count && tags[i] != null && !string.IsNullOrEmpty(tags[i].Handle))
                .Select(i => tags[i].Handle).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Func<string, string, string, List<string>, int, string, Problem> row = (kind, keyHead, what, hs, n, text) => new Problem
            {
                Producer = "tag spacing", Key = keyHead + (path ?? ""), Kind = kind, Family = HealthPlan.Spacing,
                Path = path, Paths = new List<string> { path ?? "" }, Locates = Locates.Entity,
                Subject = "Tags", What = what, Text = text, Icon = "Δ", Sev = Severity.Decide, AsOf = DateTime.Now,
                Drawings = new List<DeltaLeg> { new DeltaLeg { Path = path, Count = n, IsOpen = true, AsOf = DateTime.Now, CanShow = true, CanFix = canFix, Handles = hs } }
            };
            if (v.Touch.Count > 0)
            {
                int n = v.Touch.Count;
                string what = n + (n == 1 ? " pair" : " pairs") + " touching";
                rows.Add(row("tagtouch", "tagtouch:", what,
                    handles(v.Touch.SelectMany(p => new[] { p.A, p.B })), n, what + " in " + file + "."));
            }
            if (v.TooCloseCount > 0)
            {
                int n = v.TooCloseCount;
                string what = n + (n == 1 ? " tag" : " tags") + " too close" + (v.Alone.Count > 0 ? " · " + v.Alone.Count + " with no clear spot" : "");
                var idx = Enumerable.Range(0, v.TooClose.Length).Where(i => v.TooClose[i] && !v.Touching[i]);
                rows.Add(row("tagclose", "tagclose:", what, handles(idx), n, what + " in " + file + "."));
            }
            if (v.TooLongCount > 0)
            {
                int n = v.TooLongCount;
                string what = n + (n == 1 ? " leader" : " leaders") + " too long";
                var idx = Enumerable.Range(0, v.TooLong.Length).Where(i => v.TooLong[i]);
                rows.Add(row("tagleaders", TagRuns.LeadersKeyHead, what, handles(idx), n, what + " in " + file + "."));
            }
            return rows;
        }

        #endregion
    }
}
