using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    public static class BorderFields
    {
        /// <summary>The rings that bound an area's region, outer ring first.</summary>
        public static List<IList<LayPt>> Loops(PlanScene sc, string id)
        {
            BorderField bf = BorderPlan.Region(sc, id);
            List<IList<LayPt>> loops = new List<IList<LayPt>>();
            // Fewer than three points cannot bound an area, so a missing or degenerate outer ring
            // yields no loops at all, and its holes are dropped with it.
            if (bf.Outer == null || bf.Outer.Count < 3) return loops;
            loops.Add(bf.Outer);
            foreach (IList<LayPt> h in bf.Holes) if (h != null && h.Count >= 3) loops.Add(h);
            return loops;
        }

        /// <summary>
        /// Is the area's boundary exactly its outer ring less its stored holes? True when the
        /// region has as many holes as the area and its area matches the outer ring less the holes.
        /// </summary>
        public static bool IsOutline(PlanScene sc, string id)
        {
            PlanArea a = sc.Area(id);
            // An unknown area has nothing to compare against, so it counts as an outline.
            if (a == null) return true;
            BorderField bf = BorderPlan.Region(sc, id);
            if (bf.Holes.Count != a.Holes.Count) return false;
            double carved = System.Math.Abs(LayMath.Area(a.Outer));
            foreach (List<LayPt> h in a.Holes) carved -= System.Math.Abs(LayMath.Area(h));
            // The tolerance is relative for large areas and never below one square unit, so float
            // noise in the region's area does not flip the result.
            return System.Math.Abs(bf.Area - carved) <= System.Math.Max(1.0, carved * 1e-9);
        }
    }
}
