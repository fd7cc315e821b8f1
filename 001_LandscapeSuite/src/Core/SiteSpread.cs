using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    // What Scene Snapshot blocks on, in words a person can act on: how spread the
    // picture is and which drawing lies far from the rest.
    //
    // "Your items span 1.3 km: A-08 is 700 m from the rest" says it once. The spots are
    // SheetSite's, turned into the drawing's own way up, and grouped by proper overlap.
    public static class SiteSpread
    {
        // How far across is the picture the items make, in millimetres. The larger way
        // across; 0 when there is nothing to measure. Turned into the drawing's own way up first.
        public static double SpanMm(IEnumerable<SheetSite.Spot> spots, double ucsDeg)
        {
            // Boxes merges every spot of one drawing into a single box, so this union covers all
            // drawings in the rotated frame.
            List<Box> boxes = Boxes(spots, ucsDeg);
            Box all = new Box();
            foreach (Box b in boxes) all.Add(b.U0, b.V0, b.U1, b.V1);
            // A Box nothing was added to keeps U0 = 1e300 above U1 = -1e300, so an empty input
            // lands here and gives 0.
            if (all.U1 < all.U0) return 0;
            // The larger side, not the diagonal: a 1300 by 400 box reads as 1300 mm.
            return Math.Max(all.U1 - all.U0, all.V1 - all.V0);
        }

        // The drawings the rest are apart from, with how far the gap is — so the result
        // can NAME a drawing. Drawings whose boxes are within nearMm of each other are one
        // group. Empty when there is no second group.
        public static List<Far> FarDrawings(IEnumerable<SheetSite.Spot> spots, double ucsDeg, double nearMm)
        {
            List<Box> boxes = Boxes(spots, ucsDeg);
            List<Far> called = new List<Far>();
            // With one drawing or none there is nothing to be apart from.
            if (boxes.Count < 2) return called;

            int n = boxes.Count;
            int[] group = new int[n];
            for (int i = 0; i < n; i++) group[i] = i;
            Func<int, int> root = null;
            // Union-find with path compression: each lookup points the visited entries straight at
            // their root, so later lookups are short.
            root = i => group[i] == i ? i : (group[i] = root(group[i]));
            // Every pair is compared, so n drawings cost n·(n−1)/2 gap checks; boxes chain into
            // one group even when the two ends are far apart.
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                    if (boxes[a].Gap(boxes[b]) <= nearMm) group[root(a)] = root(b);

            // The rest is the group with the most items in it; the lowest group key wins a tie.
            Dictionary<int, int> weight = new Dictionary<int, int>();
            // Groups are weighed by spots, not by drawings: one drawing with 40 items outweighs
            // three drawings with 5 each.
            for (int i = 0; i < n; i++)
            {
                int r = root(i);
                int w; weight.TryGetValue(r, out w);
                weight[r] = w + boxes[i].N;
            }
            // Everything joined into one group, so no drawing is far.
            if (weight.Count < 2) return called;
            int best = weight.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
            Box rest = new Box();
            // The rest is one box around the whole winning group, so a far drawing's gap is
            // measured to that box rather than to its nearest member.
            for (int i = 0; i < n; i++) if (root(i) == best) rest.Add(boxes[i].U0, boxes[i].V0, boxes[i].U1, boxes[i].V1);
            for (int i = 0; i < n; i++)
                if (root(i) != best)
                    called.Add(new Far { Name = NameOf(boxes[i].Key), GapMm = boxes[i].Gap(rest) });

            // Largest gap first, so the wording names the worst ones; names break ties without
            // regard to case, for a stable order.
            return called.OrderByDescending(f => f.GapMm).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The words the tool says: how spread the items are and which drawings lie far
        // from the rest.
        public static string TooBigWords(IEnumerable<SheetSite.Spot> spots, double ucsDeg, double nearMm, string unit)
        {
            // Materialised once because the spots are read twice, by SpanMm and FarDrawings.
            List<SheetSite.Spot> all = (spots ?? new List<SheetSite.Spot>()).ToList();
            string text = "Your items span " + Dist(SpanMm(all, ucsDeg), unit);
            List<Far> far = FarDrawings(all, ucsDeg, nearMm);
            if (far.Count == 1)
                text += ": " + far[0].Name + " is " + Dist(far[0].GapMm, unit) + " from the rest";
            else if (far.Count > 1)
            {
                // Only the first two are named; with five far drawings the text ends "and 3 more".
                string named = string.Join(", ", far.Take(2).Select(f => f.Name + " (" + Dist(f.GapMm, unit) + ")").ToArray());
                text += ": " + named + (far.Count > 2 ? " and " + (far.Count - 2).ToString(CultureInfo.InvariantCulture) + " more" : "") + " lie far from the rest";
            }
            else text += ", too wide for this scale";
            return text + " · Pick Another Outline…";
        }

        // A distance given in millimetres, worded in the person's own unit.
        public static string Dist(double mm, string unit)
        {
            string u = (unit ?? "").Trim().ToLowerInvariant();
            // Inches are worded in feet too. 304.8 mm is one foot, so 700000 mm gives "2,297 ft".
            if (u == "in" || u == "ft") return (mm / 304.8).ToString("#,0", CultureInfo.InvariantCulture) + " ft";
            // From 1,000,000 mm upward kilometres carry one decimal: 1300000 mm gives "1.3 km".
            if (mm >= 1000000) return (mm / 1000000).ToString("#,0.0", CultureInfo.InvariantCulture) + " km";
            // Below a kilometre the metres are whole: 700000 mm gives "700 m".
            return (mm / 1000).ToString("#,0", CultureInfo.InvariantCulture) + " m";
        }

        private static string NameOf(string path)
        {
            // A spot with no drawing still gets a name a person can read.
            if (string.IsNullOrWhiteSpace(path)) return "a drawing";
            // Path.GetFileName throws on characters a path cannot hold; the raw text is used then.
            try { string n = Path.GetFileName(path); return string.IsNullOrWhiteSpace(n) ? path : n; }
            catch { return path; }
        }

        // The drawing's own way up: (u, v) = (X·cos + Y·sin, −X·sin + Y·cos).
        //
        // Each box also remembers whose it is and how many things stand in it, so
        // FarDrawings can name the drawing and weigh the groups.
        private static List<Box> Boxes(IEnumerable<SheetSite.Spot> spots, double ucsDeg)
        {
            // Rotating by the UCS angle measures the spread along the drawing's own axes, so a
            // site drawn at an angle is not inflated by its tilt.
            double a = ucsDeg * Math.PI / 180.0, cos = Math.Cos(a), sin = Math.Sin(a);
            Dictionary<string, Box> boxes = new Dictionary<string, Box>(StringComparer.OrdinalIgnoreCase);
            List<Box> order = new List<Box>();
            foreach (SheetSite.Spot s in spots ?? new List<SheetSite.Spot>())
            {
                // A NaN coordinate would spread into Min and Max and spoil the box, so such spots
                // are skipped.
                if (s == null || Double.IsNaN(s.X) || Double.IsNaN(s.Y)) continue;
                double u = s.X * cos + s.Y * sin;
                double v = -s.X * sin + s.Y * cos;
                // A negative radius is treated as a point so it cannot shrink the box.
                double r = Math.Max(0, s.R);
                // A null drawing and an empty one share a key, and keys match without regard to
                // case, so "A-08.dwg" and "a-08.DWG" make one box.
                string key = s.Drawing ?? "";
                // The list keeps first-seen order, so group keys, and the tie-break on them,
                // follow input order.
                Box b; if (!boxes.TryGetValue(key, out b)) { b = new Box { Key = key }; boxes[key] = b; order.Add(b); }
                b.Add(u - r, v - r, u + r, v + r);
                b.N++;
            }
            return order;
        }

        public sealed class Far { public string Name = ""; public double GapMm; }
        private sealed class Box
        {
            public string Key = ""; public int N;
            /// <summary>
            /// The start values lie outside any real extent, so the first Add sets all four sides.
            /// </summary>
            public double U0 = 1e300, V0 = 1e300, U1 = -1e300, V1 = -1e300;
            public void Add(double u0, double v0, double u1, double v1)
            {
                U0 = Math.Min(U0, u0); V0 = Math.Min(V0, v0); U1 = Math.Max(U1, u1); V1 = Math.Max(V1, v1);
            }
            // The space between two boxes; 0 where they touch or overlap.
            public double Gap(Box o)
            {
                // The gap along each axis is positive only when the boxes do not overlap on that
                // axis; the distance is then from corner to corner.
                double dx = Math.Max(0, Math.Max(o.U0 - U1, U0 - o.U1));
                double dy = Math.Max(0, Math.Max(o.V0 - V1, V0 - o.V1));
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }
    }
}
