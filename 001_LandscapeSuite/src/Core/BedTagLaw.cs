/*
 * Decides how plant beds are labelled on a drawing, as either one leader line per species cluster
 * or one box listing a bed's species with counts, and works out where such labels go. A label's
 * stamp is a short list of prefixed strings: Read and Write convert it to and from a Stamp, and
 * Key turns a bed and item into the string that Groups looks up in its standing set. Groups takes
 * plants with their bed, pid and tag flags and returns the leader clusters, boxes, credited plants
 * and taken plants. For a box, BoxRows and BoxSize give its rows and size, EdgeAnchors picks the
 * edge plants the leader may reach, and BoxSpot picks one of eight spots around the bed's
 * rectangle. The geometry uses plain value structs and shares no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    public enum BedLook { Leader, Box }

    /// <summary>
    /// The bed-tag law in pure C#: the stamp a bed label carries, the
    /// leader-clustering rule, and the placement geometry of leaders and
    /// boxes. Host-free.
    /// </summary>
    public static class BedTagLaw
    {
        public const string SettingKey = "pj_bed_tag_look";
        public const string LeaderWord = "leader";
        public const string BoxWord = "box";
        /// <summary>
        /// A stamp value is one of these prefixes followed by its payload, for example "BED:" plus
        /// the bed name; IsStampValue and Read match the prefixes ordinally, so case matters.
        /// </summary>
        public const string BedPrefix = "BED:";
        public const string ItemPrefix = "BK:";
        public const string LookPrefix = "LOOK:";
        /// <summary>A box's rows as painted, stored verbatim.</summary>
        public const string ShownPrefix = "ROWS:";

        /// <summary>
        /// Listed in the same order as the members of BedLook, Leader first and Box second.
        /// </summary>
        public static readonly string[] LookWords = { "One Leader", "One Box" };

        /// <summary>Stamp kinds that carry a bed stamp: a fill and a bed tag.</summary>
        public static bool IsBedKind(string kind)
        {
            return kind == "fill" || kind == "bed";
        }

        // ---------- stamp codec ----------

        public static BedLook ParseLook(string s)
        {
            // Only "box", after trimming and ignoring case, gives Box; null, empty, "leader" and
            // any other text all read as Leader, so an unknown look never fails.
            return string.Equals((s ?? "").Trim(), BoxWord, StringComparison.OrdinalIgnoreCase)
                ? BedLook.Box : BedLook.Leader;
        }

        /// <summary>
        /// Maps back to the words ParseLook accepts, so ParseLook(Word(l)) returns l for both
        /// looks.
        /// </summary>
        public static string Word(BedLook l) { return l == BedLook.Box ? BoxWord : LeaderWord; }

        public static bool IsStampValue(string v)
        {
            // True only for strings that begin with one of the four prefixes, so Read would assign
            // such a string to some field and skip any other.
            return v != null && (v.StartsWith(BedPrefix, StringComparison.Ordinal)
                || v.StartsWith(ItemPrefix, StringComparison.Ordinal)
                || v.StartsWith(LookPrefix, StringComparison.Ordinal)
                || v.StartsWith(ShownPrefix, StringComparison.Ordinal));
        }

        public sealed class Stamp
        {
            /// <summary>
            /// An empty Bed marks the stamp as not a bed stamp; IsBed and IsBox both depend on it,
            /// and Write emits nothing for it.
            /// </summary>
            public string Bed = "";
            public string Item = "";   // code of a LEADER-tagged item; "" on a box
            public BedLook Look = BedLook.Leader;
            /// <summary>A box's promised rows — verbatim, never re-derived.</summary>
            public string Shown = "";
            public bool IsBed { get { return !string.IsNullOrEmpty(Bed); } }
            public bool IsBox { get { return IsBed && Look == BedLook.Box; } }
            /// <summary>What the preview diff compares: BOX = the bed alone,
            /// a leader = its bed + item.</summary>
            public string Key { get { return BedTagLaw.Key(Bed, IsBox ? null : Item); } }
        }

        /// <summary>Read a label's stamps; missing LOOK reads as Leader.</summary>
        public static Stamp Read(IEnumerable<string> values)
        {
            // Values are read in order, so when a prefix repeats the last value wins; values with
            // no known prefix are ignored, and a null list yields an empty non-bed stamp.
            var s = new Stamp();
            if (values == null) return s;
            foreach (var v0 in values)
            {
                if (v0 == null) continue;
                if (v0.StartsWith(BedPrefix, StringComparison.Ordinal)) s.Bed = v0.Substring(BedPrefix.Length);
                else if (v0.StartsWith(ItemPrefix, StringComparison.Ordinal)) s.Item = v0.Substring(ItemPrefix.Length);
                else if (v0.StartsWith(LookPrefix, StringComparison.Ordinal)) s.Look = ParseLook(v0.Substring(LookPrefix.Length));
                else if (v0.StartsWith(ShownPrefix, StringComparison.Ordinal)) s.Shown = v0.Substring(ShownPrefix.Length);
            }
            return s;
        }

        /// <summary>The stamp values a label carries: the bed, a leader's
        /// item, the look, and a box's rows only when non-empty.</summary>
        public static List<string> Write(Stamp s)
        {
            var vals = new List<string>();
            // The output order is always bed, then item, then look, then rows, and each field that
            // Read does not need is left out; writing a box and reading it back loses Item, and
            // doing the same with a leader loses Shown.
            if (s == null || !s.IsBed) return vals;
            vals.Add(BedPrefix + s.Bed);
            if (!s.IsBox && !string.IsNullOrEmpty(s.Item)) vals.Add(ItemPrefix + s.Item);
            vals.Add(LookPrefix + Word(s.Look));
            if (s.IsBox && !string.IsNullOrEmpty(s.Shown)) vals.Add(ShownPrefix + s.Shown);
            return vals;
        }

        /// <summary>The preview key: bed + item, "*" for a bed-only stamp.</summary>
        public static string Key(string bed, string item)
        {
            // For example, Key("B1", null) gives "B1|*" and Key("B1", "X") gives "B1|X"; Groups
            // looks keys of this form up in its standing set.
            return bed + "|" + (string.IsNullOrEmpty(item) ? "*" : item);
        }

        // ---------- the leader law (pure) ----------

        /// <summary>A plant as the leader law sees it.</summary>
        public sealed class Plant
        {
            /// <summary>
            /// Handle identifies the plant in the sets of the Plan; plants with no Bed or Handle
            /// are skipped by Groups. Untagged marks a plant that still needs a label, and Claimed
            /// marks one that cannot join a new leader or box.
            /// </summary>
            public string Handle, Pid, Bed;
            public bool Untagged, Claimed;
        }

        public sealed class Group
        {
            public string Bed, Pid;
            /// <summary>
            /// Members holds every handle in the group. For a box, Items splits the same handles by
            /// pid in first-seen order; for a leader, Items stays empty and Pid names the cluster.
            /// </summary>
            public readonly List<string> Members = new List<string>();
            /// <summary>A box's members by species, in bed order.</summary>
            public readonly List<KeyValuePair<string, List<string>>> Items = new List<KeyValuePair<string, List<string>>>();
        }

        public sealed class Plan
        {
            /// <summary>Clustered by species — two or more unclaimed plants
            /// of one species in a bed: one leader line to this, one item.</summary>
            public readonly List<Group> Leaders = new List<Group>();
            /// <summary>Beds read as one box: every unclaimed plant, listed
            /// by species.</summary>
            public readonly List<Group> Boxes = new List<Group>();
            /// <summary>Untagged plants a standing stamp already covers.</summary>
            public readonly HashSet<string> Credited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>Plants committed to a leader cluster or a box.</summary>
            public readonly HashSet<string> Taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Per bed with untagged plants: a bed-only stamp credits
        /// them; the box look without a covering stamp boxes the bed when it
        /// has two or more unclaimed plants; otherwise a species stamp
        /// credits its plants and each species with two or more unclaimed
        /// plants gets one leader. Bedless plants are left out.</summary>
        public static Plan Groups(IList<Plant> plants, ICollection<string> standing, BedLook look)
        {
            // A null or empty list, or one whose plants all lack a bed or handle, returns an empty
            // plan.
            var p = new Plan();
            if (plants == null || plants.Count == 0) return p;
            // Standing keys are compared ordinally, so they must match Key's output exactly,
            // casing included.
            var have = new HashSet<string>(standing ?? new string[0], StringComparer.Ordinal);
            var bedOrder = new List<string>();
            var byBed = new Dictionary<string, List<Plant>>(StringComparer.Ordinal);
            foreach (var pl in plants)
            {
                if (pl == null || string.IsNullOrEmpty(pl.Bed) || string.IsNullOrEmpty(pl.Handle)) continue;
                List<Plant> l;
                // Beds and, further down, pids are processed in the order they first appear in the
                // input, which makes the plan's lists deterministic for a given input order.
                if (!byBed.TryGetValue(pl.Bed, out l)) { byBed[pl.Bed] = l = new List<Plant>(); bedOrder.Add(pl.Bed); }
                l.Add(pl);
            }
            foreach (var bed in bedOrder)
            {
                var items = byBed[bed];
                var pidOrder = new List<string>();
                var byPid = new Dictionary<string, List<Plant>>(StringComparer.Ordinal);
                foreach (var pl in items)
                {
                    // A null pid is grouped under "", so all plants without a pid in a bed form
                    // one cluster.
                    var pid = pl.Pid ?? "";
                    List<Plant> l;
                    if (!byPid.TryGetValue(pid, out l)) { byPid[pid] = l = new List<Plant>(); pidOrder.Add(pid); }
                    l.Add(pl);
                }
                // A bed with no untagged plant produces nothing at all, even when some of its
                // plants are unclaimed.
                if (!items.Any(q => q.Untagged)) continue;
                bool leaderBedOnly = have.Contains(BedTagLaw.Key(bed, null));
                bool covered = leaderBedOnly || pidOrder.Any(pid => have.Contains(BedTagLaw.Key(bed, pid)));
                // A bed-only stamp "bed|*" already covers the whole bed, so every untagged plant
                // there is credited and nothing new is planned, whatever the look.
                if (leaderBedOnly)
                {
                    foreach (var x in items) if (x.Untagged) p.Credited.Add(x.Handle);
                    continue;
                }
                // Boxing needs the Box look, no standing stamp for the bed or any of its pids, and
                // at least two unclaimed plants. For example, with unclaimed a and b of pid X and
                // c of pid Y, the box lists X:[a,b] then Y:[c]; it takes tagged plants as well as
                // untagged ones, as long as they are unclaimed.
                if (look == BedLook.Box && !covered && items.Count(q => !q.Claimed) >= 2)
                {
                    var g = new Group { Bed = bed };
                    foreach (var pid in pidOrder)
                    {
                        var m = byPid[pid].Where(x => !x.Claimed).Select(x => x.Handle).ToList();
                        if (m.Count == 0) continue;
                        g.Items.Add(new KeyValuePair<string, List<string>>(pid, m));
                        g.Members.AddRange(m);
                    }
                    foreach (var h in g.Members) p.Taken.Add(h);
                    p.Boxes.Add(g);
                    continue;
                }
                // This leader path also runs under the Box look when a box was not allowed because
                // a species stamp exists or too few plants are unclaimed.
                foreach (var pid in pidOrder)
                {
                    var group = byPid[pid];
                    if (!group.Any(q => q.Untagged)) continue; // nothing to name here
                    if (have.Contains(BedTagLaw.Key(bed, pid))) // item-level stamp: exit code only
                    {
                        foreach (var x in group) if (x.Untagged) p.Credited.Add(x.Handle);
                        continue;
                    }
                    var own = group.Where(x => !x.Claimed).ToList();
                    // A lone unclaimed plant of a pid gets no leader and is neither credited nor
                    // taken. For example, in the Leader look two unclaimed X plants become one
                    // leader group, while a single Y plant is left out of every list.
                    if (own.Count >= 2)
                    {
                        var g = new Group { Bed = bed, Pid = pid };
                        foreach (var q in own) { g.Members.Add(q.Handle); p.Taken.Add(q.Handle); }
                        p.Leaders.Add(g);
                    }
                }
            }
            return p;
        }

        /// <summary>The record handles a stamp should cover: every live record
        /// for a box, only the stamp's item for a leader; claimed handles and
        /// repeats left out.</summary>
        public static List<string> Expected(Stamp s, IEnumerable<KeyValuePair<string, string>> recordAlive,
            ICollection<string> claimed = null)
        {
            var res = new List<string>();
            // Without a bed stamp or any records, the result is empty.
            if (s == null || !s.IsBed || recordAlive == null) return res;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in recordAlive)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // Each pair is a record handle and a value that must equal the stamp's Item for a
                // leader, with null treated as ""; a box accepts every record.
                if (!s.IsBox && !string.Equals(kv.Value ?? "", s.Item ?? "", StringComparison.Ordinal)) continue;
                if (claimed != null && claimed.Contains(kv.Key)) continue;
                // Repeats are removed ignoring case, and the first spelling seen is the one kept;
                // claimed handles are tested with the collection's own comparer.
                if (seen.Add(kv.Key)) res.Add(kv.Key);
            }
            return res;
        }

        /// <summary>Same handle sets, case-insensitive, empties ignored.</summary>
        public static bool SameMembers(IList<string> a, IList<string> b)
        {
            // Null lists count as empty, and duplicates collapse, so ["a","A",""] and ["a"] are
            // the same set.
            var left = new HashSet<string>((a ?? new string[0]).Where(h => !string.IsNullOrEmpty(h)), StringComparer.OrdinalIgnoreCase);
            var right = new HashSet<string>((b ?? new string[0]).Where(h => !string.IsNullOrEmpty(h)), StringComparer.OrdinalIgnoreCase);
            return left.SetEquals(right);
        }

        // ---------- placement geometry ----------

        public struct P
        {
            public double X, Y;
            public P(double x, double y) { X = x; Y = y; }
        }

        public struct Rect
        {
            public double X0, Y0, X1, Y1;
            public Rect(double x0, double y0, double x1, double y1)
            {
                // The constructor puts the corners in order, so corners can be given in any order
                // and X0 <= X1, Y0 <= Y1 always holds.
                X0 = Math.Min(x0, x1);
                Y0 = Math.Min(y0, y1);
                X1 = Math.Max(x0, x1);
                Y1 = Math.Max(y0, y1);
            }
            public bool Hits(Rect o)
            {
                // The comparisons are strict, so rectangles that only share an edge or a corner do
                // not hit.
                return X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1;
            }
        }

        public struct Seg
        {
            public double X0, Y0, X1, Y1;
            public Seg(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
        }

        /// <summary>A box placement: its top-left corner, the point the
        /// leader leaves from, the plant it goes to and what it crosses.</summary>
        public sealed class Spot
        {
            /// <summary>
            /// X and Y are the box's left and top edges, where Y1 is the top because "above" spots
            /// are placed at larger Y. Clear is the same as Hits being zero, Side is the
            /// candidate's name, and Plant indexes the edge list passed to BoxSpot, or is -1 when
            /// that list is empty.
            /// </summary>
            public double X, Y, AttachX, AttachY;
            public bool Clear;
            public int Hits;
            public string Side;
            public int Plant = -1;
        }

        public sealed class BoxRow
        {
            public string Pid, Code;
            public int Count;
            /// <summary>
            /// For example, code "AB" with count 3 gives "AB ×3"; a null code shows as "?".
            /// ShownTotal reads the number after the last ×.
            /// </summary>
            public string Text { get { return (Code ?? "?") + " ×" + Count.ToString(CultureInfo.InvariantCulture); } }
        }

        public static List<int> EdgeAnchors(IList<P> pts, int cap)
        {
            // Passes no outline, so the convex hull of the plants stands in for the bed's edge.
            return EdgeAnchors(pts, null, cap);
        }

        /// <summary>The plants on the bed's edge — those within 0.6 spacing
        /// of the closest one to the outline (the hull when none is given) —
        /// in angular order around the centroid, at most cap spread evenly.</summary>
        public static List<int> EdgeAnchors(IList<P> pts, IList<P[]> outline, int cap)
        {
            var res = new List<int>();
            int n = pts == null ? 0 : pts.Count;
            if (n == 0) return res;
            // With one or two plants each of them is on the edge, and they are returned without
            // measuring anything.
            if (n <= 2)
            {
                for (int i = 0; i < n; i++) res.Add(i);
                return res;
            }
            var rings = new List<P[]>();
            if (outline != null)
                foreach (var ring in outline)
                    if (ring != null && ring.Length >= 2) rings.Add(ring);
            if (rings.Count == 0)
            {
                var hull = Hull(pts);
                // Hull drops collinear points, so a row of three or more points in a line returns
                // just its two end points, and those two are returned.
                if (hull.Count < 3) { res.AddRange(hull); return res; }
                rings.Add(hull.Select(i => pts[i]).ToArray());
            }
            var dist = new double[n];
            double closest = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double m = double.MaxValue;
                foreach (var ring in rings)
                    for (int k = 0; k < ring.Length; k++)
                    {
                        var a = ring[k];
                        var b = ring[(k + 1) % ring.Length];
                        m = Math.Min(m, SegDist(pts[i].X, pts[i].Y, a.X, a.Y, b.X, b.Y));
                    }
                dist[i] = m;
                if (m < closest) closest = m;
            }
            // For example, if the closest plant is 0.2 from the outline and the spacing is 1.0,
            // every plant within 0.8 counts as on the edge. The small extra term keeps plants
            // exactly at the limit.
            double tol = closest + 0.6 * Spacing(pts) + 1e-9;
            double cx = 0, cy = 0;
            foreach (var t in pts) { cx += t.X; cy += t.Y; }
            cx /= n; cy /= n;
            var edge = Enumerable.Range(0, n).Where(i => dist[i] <= tol)
                .OrderBy(i => Math.Atan2(pts[i].Y - cy, pts[i].X - cx)).ThenBy(i => i).ToList();
            if (cap <= 0 || edge.Count <= cap) return edge;
            for (int u = 0; u < cap; u++)
            {
                // Picks evenly spaced positions. For example, 10 edge plants with cap 4 take
                // positions 0, 2, 5 and 7; a cap of zero or less means no limit.
                int v = (int)Math.Floor((double)(u * edge.Count) / cap);
                if (!res.Contains(edge[v])) res.Add(edge[v]);
            }
            return res;
        }

        /// <summary>Convex hull indices (monotone chain), collinear points dropped.</summary>
        public static List<int> Hull(IList<P> pts)
        {
            int n = pts == null ? 0 : pts.Count;
            var hull = new List<int>();
            if (n == 0) return hull;
            // Sorting by X and then Y lets the lower chain be built left to right and the upper
            // chain right to left.
            var order = Enumerable.Range(0, n).OrderBy(i => pts[i].X).ThenBy(i => pts[i].Y).ToList();
            if (n <= 2) return order;
            Func<int, int, int, double> cross = (a, b, c) =>
                (pts[b].X - pts[a].X) * (pts[c].Y - pts[a].Y) - (pts[b].Y - pts[a].Y) * (pts[c].X - pts[a].X);
            foreach (var k in order)
            {
                while (hull.Count >= 2 && cross(hull[hull.Count - 2], hull[hull.Count - 1], k) <= 1e-12) hull.RemoveAt(hull.Count - 1);
                hull.Add(k);
            }
            // While the upper chain is built, points of the lower chain are never popped.
            int lower = hull.Count + 1;
            for (int i = order.Count - 2; i >= 0; i--)
            {
                int m = order[i];
                while (hull.Count >= lower && cross(hull[hull.Count - 2], hull[hull.Count - 1], m) <= 1e-12) hull.RemoveAt(hull.Count - 1);
                hull.Add(m);
            }
            // The upper chain ends back at the first point, which is already the first entry, so
            // the repeat is removed.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        /// <summary>Median nearest-neighbour distance, sampling at most ~64 plants.</summary>
        public static double Spacing(IList<P> pts)
        {
            int n = pts == null ? 0 : pts.Count;
            if (n < 2) return 0;
            // Sampling every step-th plant keeps the cost near 64 × n. For example, 200 plants
            // give step 3 and 67 samples.
            int step = Math.Max(1, n / 64);
            var near = new List<double>();
            for (int i = 0; i < n; i += step)
            {
                double best = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    double dx = pts[j].X - pts[i].X;
                    double dy = pts[j].Y - pts[i].Y;
                    double d2 = dx * dx + dy * dy;
                    // Points that coincide (squared distance 1e-18 or less) are not counted as
                    // neighbours, and a sample whose neighbours all coincide with it adds nothing.
                    if (d2 > 1e-18 && d2 < best) best = d2;
                }
                if (best < double.MaxValue) near.Add(Math.Sqrt(best));
            }
            if (near.Count == 0) return 0;
            near.Sort();
            // With an even count this takes the upper of the two middle values.
            return near[near.Count / 2];
        }

        static double SegDist(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // Projects the point onto the line through a and b and clamps the result to the
            // segment, so points beyond an end measure to that end point. A zero-length segment
            // measures to a.
            double t = len2 <= 1e-18 ? 0 : ((px - ax) * dx + (py - ay) * dy) / len2;
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            double ex = ax + t * dx - px, ey = ay + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>The index among the given ones closest to (x, y); -1 when none.</summary>
        public static int Nearest(IList<P> pts, IList<int> among, double x, double y)
        {
            int best = -1;
            double bestD = double.MaxValue;
            if (pts == null || among == null) return best;
            foreach (var i in among)
            {
                if (i < 0 || i >= pts.Count) continue;
                double dx = pts[i].X - x, dy = pts[i].Y - y;
                double d2 = dx * dx + dy * dy;
                // A later index must be closer by more than 1e-12 to win, so ties go to the first
                // index in among; indices out of range are skipped.
                if (d2 < bestD - 1e-12) { bestD = d2; best = i; }
            }
            return best;
        }

        /// <summary>A box's rows: one per species with a positive count, its
        /// code (the pid when unknown), sorted by code then pid.</summary>
        public static List<BoxRow> BoxRows(IEnumerable<KeyValuePair<string, int>> countByPid, Func<string, string> codeOf)
        {
            var rows = new List<BoxRow>();
            if (countByPid == null) return rows;
            foreach (var kv in countByPid)
            {
                // Pids with a zero or negative count get no row.
                if (kv.Value <= 0) continue;
                string code = null;
                // If codeOf throws or returns an empty code, the pid is used in its place, so a
                // lookup failure never stops the rows being built.
                try { code = codeOf != null ? codeOf(kv.Key) : null; }
                catch { code = null; }
                rows.Add(new BoxRow { Pid = kv.Key, Code = string.IsNullOrEmpty(code) ? kv.Key : code, Count = kv.Value });
            }
            rows.Sort((a, b) =>
            {
                // Codes are compared ignoring case, and rows with equal codes are ordered by pid,
                // so the result does not depend on the input order.
                int c = string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.CompareOrdinal(a.Pid ?? "", b.Pid ?? "");
            });
            return rows;
        }

        public static string BoxShown(IEnumerable<BoxRow> rows)
        {
            // For example, rows "AB ×3" and "CD ×2" give "AB ×3;CD ×2", the text that ShownTotal
            // reads back as 5.
            return rows == null ? "" : string.Join(";", rows.Select(r => r.Text).ToArray());
        }

        /// <summary>The sum of the counts a box's rows state.</summary>
        public static int ShownTotal(string shown)
        {
            int total = 0;
            if (string.IsNullOrEmpty(shown)) return 0;
            foreach (var part in shown.Split(';'))
            {
                // A part without × or with a number that does not parse adds nothing; the space
                // before × stays on the code's side of the split.
                int at = part.LastIndexOf('×');
                int n;
                if (at >= 0 && int.TryParse(part.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    total += n;
            }
            return total;
        }

        public static void BoxSize(IList<BoxRow> rows, double rowH, double textH, out double w, out double h)
        {
            int longest = 1;
            if (rows != null)
                foreach (var r in rows) longest = Math.Max(longest, r.Text.Length);
            // The width is row-height padding plus text about 0.8 of textH wide per character. For
            // example, rowH 2, textH 1 and a longest row of 5 characters give 2.8 + 4 + 0.8 = 7.6.
            // With no rows the box is still one character wide and one row tall.
            w = rowH * 1.4 + longest * textH * 0.8 + rowH * 0.4;
            h = Math.Max(1, rows == null ? 1 : rows.Count) * rowH;
        }

        /// <summary>The best of eight spots around the bed: clear first, then
        /// fewest hits (box on obstacles, leader across lines or obstacles),
        /// then shortest leader to the nearest edge plant.</summary>
        public static Spot BoxSpot(Rect bed, double w, double h, double gap,
            IList<Rect> obstacles, IList<Seg> lines, IList<P> edge)
        {
            double mx = (bed.X0 + bed.X1) / 2;
            double my = (bed.Y0 + bed.Y1) / 2;
            // The candidates are tried in this order, and on a full tie the earlier one is kept,
            // so right beats left, above and below, and the corner spots come last.
            var candidates = new List<KeyValuePair<string, Rect>>
            {
                new KeyValuePair<string, Rect>("right", new Rect(bed.X1 + gap, my - h / 2, bed.X1 + gap + w, my + h / 2)),
                new KeyValuePair<string, Rect>("left", new Rect(bed.X0 - gap - w, my - h / 2, bed.X0 - gap, my + h / 2)),
                new KeyValuePair<string, Rect>("above", new Rect(mx - w / 2, bed.Y1 + gap, mx + w / 2, bed.Y1 + gap + h)),
                new KeyValuePair<string, Rect>("below", new Rect(mx - w / 2, bed.Y0 - gap - h, mx + w / 2, bed.Y0 - gap)),
                new KeyValuePair<string, Rect>("above right", new Rect(bed.X1 + gap, bed.Y1 + gap, bed.X1 + gap + w, bed.Y1 + gap + h)),
                new KeyValuePair<string, Rect>("above left", new Rect(bed.X0 - gap - w, bed.Y1 + gap, bed.X0 - gap, bed.Y1 + gap + h)),
                new KeyValuePair<string, Rect>("below right", new Rect(bed.X1 + gap, bed.Y0 - gap - h, bed.X1 + gap + w, bed.Y0 - gap)),
                new KeyValuePair<string, Rect>("below left", new Rect(bed.X0 - gap - w, bed.Y0 - gap - h, bed.X0 - gap, bed.Y0 - gap))
            };
            var all = new List<int>();
            // Every edge plant may be chosen; the nearest one to the attach point becomes the
            // leader's target.
            for (int i = 0; edge != null && i < edge.Count; i++) all.Add(i);
            Spot best = null;
            double bestLen = double.MaxValue;
            foreach (var cand in candidates)
            {
                var r = cand.Value;
                double ax, ay;
                // The attach point is on the box side facing the bed. The first test that matches
                // decides, so with a gap of zero or more a corner box to the right or left
                // attaches on its vertical side, at the end nearest the bed's middle.
                if (r.X0 >= bed.X1) { ax = r.X0; ay = Clamp(my, r.Y0, r.Y1); }
                else if (r.X1 <= bed.X0) { ax = r.X1; ay = Clamp(my, r.Y0, r.Y1); }
                else if (r.Y0 >= bed.Y1) { ax = Clamp(mx, r.X0, r.X1); ay = r.Y0; }
                else { ax = Clamp(mx, r.X0, r.X1); ay = r.Y1; }
                int plant = Nearest(edge, all, ax, ay);
                int hits = 0;
                if (obstacles != null)
                    foreach (var o in obstacles) if (r.Hits(o)) hits++;
                // With no edge plants the leader runs to the bed's centre.
                double tx = plant >= 0 ? edge[plant].X : mx;
                double ty = plant >= 0 ? edge[plant].Y : my;
                if (lines != null)
                    foreach (var s in lines) if (SegmentsCross(ax, ay, tx, ty, s.X0, s.Y0, s.X1, s.Y1)) hits++;
                if (obstacles != null)
                    foreach (var o in obstacles) if (SegmentHitsRect(ax, ay, tx, ty, o)) hits++;
                double len = Math.Sqrt((ax - tx) * (ax - tx) + (ay - ty) * (ay - ty));
                var spot = new Spot { X = r.X0, Y = r.Y1, AttachX = ax, AttachY = ay, Plant = plant, Hits = hits, Clear = hits == 0, Side = cand.Key };
                // Hits alone decide before length does, and since Clear means zero hits, a clear
                // spot always wins. Lengths must differ by more than 1e-9 to break a tie.
                if (best == null || (spot.Clear && !best.Clear)
                    || (spot.Clear == best.Clear && (spot.Hits < best.Hits || (spot.Hits == best.Hits && len < bestLen - 1e-9))))
                {
                    best = spot;
                    bestLen = len;
                }
            }
            return best;
        }

        static double Clamp(double v, double a, double b)
        {
            return v < a ? a : v > b ? b : v;
        }

        /// <summary>Proper crossing of two segments; touching does not count.</summary>
        public static bool SegmentsCross(double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy)
        {
            double o1 = Orient(cx, cy, dx, dy, ax, ay);
            double o2 = Orient(cx, cy, dx, dy, bx, by);
            double o3 = Orient(ax, ay, bx, by, cx, cy);
            double o4 = Orient(ax, ay, bx, by, dx, dy);
            // Each end of one segment must lie strictly on opposite sides of the other segment's
            // line, beyond 1e-12. Collinear overlaps, shared end points and touching therefore do
            // not count.
            return ((o1 > 1e-12 && o2 < -1e-12) || (o1 < -1e-12 && o2 > 1e-12))
                && ((o3 > 1e-12 && o4 < -1e-12) || (o3 < -1e-12 && o4 > 1e-12));
        }

        static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        {
            // Twice the signed area of triangle abc: positive when c lies to the left of the
            // direction from a to b.
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        /// <summary>Does the segment run through the rectangle's inside (Liang–Barsky)?</summary>
        public static bool SegmentHitsRect(double ax, double ay, double bx, double by, Rect r)
        {
            double t0 = 0, t1 = 1;
            double dx = bx - ax, dy = by - ay;
            // Each pair of entries clips the segment's parameter range against one side of the
            // rectangle: left, right, bottom, then top.
            double[] pv = { -dx, dx, -dy, dy };
            double[] qv = { ax - r.X0, r.X1 - ax, ay - r.Y0, r.Y1 - ay };
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(pv[i]) < 1e-15)
                {
                    // A segment parallel to a side that lies on or outside that side's line never
                    // reaches the inside, so a leader running along an edge does not count.
                    if (qv[i] <= 0) return false;
                    continue;
                }
                double t = qv[i] / pv[i];
                if (pv[i] < 0) { if (t > t0) t0 = t; }
                else if (t < t1) t1 = t;
                if (t0 >= t1) return false;
            }
            // The part that remains inside must be longer than 1e-9 in parameter, so passing
            // exactly through a corner does not count.
            return t1 - t0 > 1e-9;
        }
    }
}
