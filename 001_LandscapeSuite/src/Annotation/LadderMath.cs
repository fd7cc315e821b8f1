using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation
{
    /// <summary>Number series the leader ladder steps through.</summary>
    public static class LadderMath
    {
        /// <summary>
        /// The landing lengths to retry besides the set's own: each end of [landMin, landMax] and
        /// the half-steps between it and the set's own, nearest first. A bound of 0 or less is not
        /// set; a value equal to the set's own or to one already listed is dropped.
        /// </summary>
        public static List<double> LandSteps(double landing, double landMin, double landMax)
        {
            var r = new List<double>();
            double lo = landMin > 0 ? Math.Min(landMin, landing) : landing;
            double hi = landMax > 0 ? Math.Max(landMax, landing) : landing;
            foreach (double v in new[] { lo, (lo + landing) / 2, (landing + hi) / 2, hi })
            {
                if (v <= 0 || Math.Abs(v - landing) <= 1e-9) continue;
                bool dup = false;
                foreach (double w in r) if (Math.Abs(w - v) <= 1e-9) { dup = true; break; }
                if (!dup) r.Add(v);
            }
            // A stable sort by distance from the set's own landing keeps lo before hi on a tie.
            var idx = new List<KeyValuePair<int, double>>();
            for (int i = 0; i < r.Count; i++) idx.Add(new KeyValuePair<int, double>(i, r[i]));
            idx.Sort((a, b) => { int c = Math.Abs(a.Value - landing).CompareTo(Math.Abs(b.Value - landing)); return c != 0 ? c : a.Key.CompareTo(b.Key); });
            var sorted = new List<double>(idx.Count);
            foreach (var kv in idx) sorted.Add(kv.Value);
            return sorted;
        }
    }
}
