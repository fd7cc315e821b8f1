using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The revision-cloud arithmetic, pure, reached from the LSRevCloud command.
    /// One layer per revision letter; where the drawing changed; the boxes the clouds
    /// go around; and the points along each cloud's outline.
    /// </summary>
    public static class RevCloudPlan
    {
        /// <summary>The letter's layer (X when no letter is given).</summary>
        public static string Layer(string letter)
        {
            var L = (letter ?? "").Trim().ToUpperInvariant();
            return ToolLayers.Named(ToolLayers.RevisionClouds, L.Length > 0 ? L : "X");
        }

        /// <summary>
        /// Where the drawing changed between the two lists: points that were added or removed,
        /// and for a point that moved both its new and its old position.
        /// </summary>
        public static List<double[]> ChangedSpots(List<string[]> then, List<string[]> now)
        {
            var a = Index(then);
            var b = Index(now);
            var spots = new List<double[]>();
            foreach (var kv in b)
            {
                a.TryGetValue(kv.Key, out var old);
                foreach (var item in kv.Value)
                {
                    if (old == null || !old.TryGetValue(item.Key, out var from) || from == null)
                    { if (item.Value != null) spots.Add(item.Value); continue; }
                    if (item.Value == null) continue;
                    // The tolerance is 1% of the old third value, at least 0.001; with from[2] = 2
                    // a shift over 0.02 on either axis counts as moved.
                    var tol = Math.Max(0.001, from[2] * 0.01);
                    if (Math.Abs(from[0] - item.Value[0]) > tol || Math.Abs(from[1] - item.Value[1]) > tol)
                    { spots.Add(item.Value); spots.Add(from); }
                }
            }
            // This second pass adds points present before but gone now, which the first pass
            // cannot see.
            foreach (var kv in a)
            {
                b.TryGetValue(kv.Key, out var yet);
                foreach (var item in kv.Value)
                    if (item.Value != null && (yet == null || !yet.ContainsKey(item.Key))) spots.Add(item.Value);
            }
            return spots;
        }

        /// <summary>
        /// Each row's positions, keyed by the row's first column, then by the position's own key.
        /// </summary>
        static Dictionary<string, Dictionary<string, double[]>> Index(List<string[]> items)
        {
            var all = new Dictionary<string, Dictionary<string, double[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in items ?? new List<string[]>())
            {
                if (row == null || row.Length < 2) continue;
                // A null first column files under the empty key; keys match ignoring case.
                if (!all.TryGetValue(row[0] ?? "", out var one)) all[row[0] ?? ""] = one = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                // A later row with the same first column adds to that group, and a repeated
                // position key overwrites the earlier one.
                foreach (var p in XrefPaths.Positions(row[1])) one[p.Key] = p.Value;
            }
            return all;
        }

        /// <summary>Where the clouds belong to: every spot, grown by its margin, and the boxes whose grown rectangles touch, merged until none touch.</summary>
        public static List<double[]> Boxes(IEnumerable<double[]> spots, double margin)
        {
            var boxes = new List<double[]>();
            foreach (var s in spots ?? new double[0][])
            {
                if (s == null || s.Length < 2) continue;
                // Negative radius and negative margin both count as 0; spot (5,5,1) with margin 2
                // gives box (2,2,8,8).
                double r = (s.Length > 2 ? Math.Max(0, s[2]) : 0) + Math.Max(0, margin);
                boxes.Add(new[] { s[0] - r, s[1] - r, s[0] + r, s[1] + r });
            }
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int i = 0; i < boxes.Count && !grew; i++)
                    for (int j = i + 1; j < boxes.Count; j++)
                    {
                        var x = boxes[i]; var y = boxes[j];
                        // Boxes that only share an edge count as touching and are merged.
                        if (x[0] > y[2] || y[0] > x[2] || x[1] > y[3] || y[1] > x[3]) continue;
                        boxes[i] = new[] { Math.Min(x[0], y[0]), Math.Min(x[1], y[1]), Math.Max(x[2], y[2]), Math.Max(x[3], y[3]) };
                        // After each merge the scan restarts, because the grown box may now touch
                        // one that was checked before.
                        boxes.RemoveAt(j); grew = true; break;
                    }
            }
            return boxes;
        }

        /// <summary>
        /// Evenly spaced points along a cloud's rectangle — x, y and 0.5 — spaced at `arc` or at a quarter
        /// of the short side, each side starting at its corner.  Nothing when the rectangle has no area.
        /// </summary>
        public static List<double[]> Outline(double[] box, double arc)
        {
            var pts = new List<double[]>();
            if (box == null || box.Length < 4) return pts;
            double w = box[2] - box[0], h = box[3] - box[1];
            if (!(w > 0) || !(h > 0)) return pts;
            // Zero or negative arc falls back to a quarter of the short side; a 10 by 4 box spaces
            // points 1 apart.
            double spacing = arc > 0 ? arc : Math.Min(w, h) / 4;
            var corner = new[] { new[] { box[0], box[1] }, new[] { box[2], box[1] }, new[] { box[2], box[3] }, new[] { box[0], box[3] } };
            for (int k = 0; k < 4; k++)
            {
                var from = corner[k]; var to = corner[(k + 1) % 4];
                double len = Math.Sqrt((to[0] - from[0]) * (to[0] - from[0]) + (to[1] - from[1]) * (to[1] - from[1]));
                // Each side gets at least one point; a 10-long side at spacing 3 gets 3 parts.
                int parts = Math.Max(1, (int)Math.Round(len / spacing));
                for (int i = 0; i < parts; i++)
                {
                    // f stays below 1, so each corner is emitted once, as the start of its side.
                    double f = (double)i / parts;
                    pts.Add(new[] { from[0] + (to[0] - from[0]) * f, from[1] + (to[1] - from[1]) * f, 0.5 });
                }
            }
            return pts;
        }
    }
}
