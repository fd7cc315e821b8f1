/*
 * Maps edge and corner keys between a run's loop-and-index form and the shared per-area plan form.
 * Only outline edges (loop 0) translate. Corner keys are split at '>' and each side goes through
 * the edge converters. ParseEdge is the shared run-key reader, and ToRunEdge builds its result
 * through LayEdgePick.EdgeKey, so both directions stay in step with that format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Translates between a run's own edge keys and the shared plan keys:
    ///
    ///   run    e{loop}:{i}   only the outline (loop 0) has a plan counterpart
    ///   plan   {areaId}:{i}
    ///
    /// A plan corner key is "{from},{from}>{to},{to}"; a run corner key is "{from}>{to}".
    /// </summary>
    public static class LayBandKeys
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns null for a key that is null, shorter than 2 characters, unparseable, or not on
        /// loop 0. For example, "e0:3" in area "A" gives "A:3", and "e1:3" gives null.
        /// </summary>
        public static string ToPlanEdge(string runEdgeKey, string areaId)
        {
            int loop, i;
            if (runEdgeKey == null || runEdgeKey.Length < 2
                || !ParseEdge(runEdgeKey, out loop, out i) || loop != 0) return null;
            return areaId + ":" + i.ToString(Inv);
        }

        /// <summary>
        /// The ordinal prefix test needs the full areaId plus the colon, so "AB:3" is rejected for
        /// area "A". A non-integer remainder also gives null.
        /// </summary>
        public static string ToRunEdge(string planEdgeKey, string areaId)
        {
            if (string.IsNullOrEmpty(planEdgeKey) || string.IsNullOrEmpty(areaId)
                || !planEdgeKey.StartsWith(areaId + ":", StringComparison.Ordinal)) return null;
            int i;
            if (!int.TryParse(planEdgeKey.Substring(areaId.Length + 1),
                NumberStyles.Integer, Inv, out i)) return null;
            return LayEdgePick.EdgeKey(0, i);
        }

        public static bool ParseEdge(string key, out int loop, out int index)
        {
            // Both outputs start at -1, so a false returned before any parsing leaves them at -1.
            loop = index = -1;
            if (string.IsNullOrEmpty(key) || key[0] != 'e') return false;
            int sep = key.IndexOf(':');            // LayEdgePick.EdgeKey is "e{loop}:{index}"
            // Requiring sep > 1 means at least one loop digit sits between 'e' and ':', so "e:3"
            // fails.
            return sep > 1
                && int.TryParse(key.Substring(1, sep - 1), NumberStyles.Integer, Inv, out loop)
                && int.TryParse(key.Substring(sep + 1), NumberStyles.Integer, Inv, out index);
        }

        /// <summary>
        /// An exact match among the plan corners wins first. Otherwise both run edges are
        /// converted, and the first plan corner whose from-list holds the from edge and whose
        /// to-list holds the to edge is returned. For example, "e0:1&gt;e0:2" in area A matches
        /// "A:1,B:4&gt;A:2,B:5".
        /// </summary>
        public static string PlanCornerFor(string runCornerKey, string areaId,
                                           IEnumerable<string> planCorners)
        {
            if (string.IsNullOrEmpty(runCornerKey) || planCorners == null) return null;
            // The corners are materialised once because they are scanned twice, by Contains and by
            // the loop.
            List<string> all = planCorners.ToList();
            if (all.Contains(runCornerKey)) return runCornerKey;
            int gt = runCornerKey.IndexOf('>');
            if (gt < 0) return null;
            string from = ToPlanEdge(runCornerKey.Substring(0, gt), areaId);
            string to = ToPlanEdge(runCornerKey.Substring(gt + 1), areaId);
            if (from == null || to == null) return null;
            foreach (string c in all)
            {
                int g = c.IndexOf('>');
                if (g >= 0 && c.Substring(0, g).Split(',').Contains(from)
                           && c.Substring(g + 1).Split(',').Contains(to)) return c;
            }
            return null;
        }

        /// <summary>
        /// Each side takes the first comma-separated entry that belongs to areaId. For example,
        /// "B:4,A:1&gt;A:2" for area A becomes the run keys for edges 1 and 2 joined by '&gt;'.
        /// </summary>
        public static string RunCornerFor(string planCornerKey, string areaId)
        {
            if (string.IsNullOrEmpty(planCornerKey)) return null;
            int gt = planCornerKey.IndexOf('>');
            if (gt < 0) return null;
            string from = planCornerKey.Substring(0, gt).Split(',')
                                       .Select(x => ToRunEdge(x, areaId)).FirstOrDefault(x => x != null);
            string to = planCornerKey.Substring(gt + 1).Split(',')
                                     .Select(x => ToRunEdge(x, areaId)).FirstOrDefault(x => x != null);
            if (from == null || to == null) return null;        // not this area's corner
            return from + ">" + to;
        }
    }
}
