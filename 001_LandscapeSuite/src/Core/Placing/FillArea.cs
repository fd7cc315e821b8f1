using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// A planting area for pattern infilling. Outers are closed polygons in
    /// layout coordinates; islands are exclusion loops the pattern must not
    /// enter and that are punched out of the net area.
    /// </summary>
    public sealed class FillArea
    {
        public readonly List<List<LayPt>> Outers = new List<List<LayPt>>();
        public readonly List<List<LayPt>> Islands = new List<List<LayPt>>();

        public FillArea() { }

        public FillArea(IEnumerable<LayPt> outer) { Outers.Add(outer.ToList()); }

        public FillArea Island(IEnumerable<LayPt> loop)
        {
            Islands.Add(loop.ToList());
            return this;
        }

        public double GrossArea => Outers.Sum(o => Math.Abs(FillEngine.SignedArea(o)));

        public double IslandArea => Islands.Sum(i => Math.Abs(FillEngine.SignedArea(i)));

        /// <summary>
        /// Clamped at zero because islands may overlap each other or stick out past the outer, so
        /// their summed area can exceed the gross.
        /// </summary>
        public double NetArea => Math.Max(0, GrossArea - IslandArea);

        /// <summary>Inside any outer and outside every island (crossing rule).</summary>
        public bool Inside(double x, double y)
        {
            bool inOuter = false;
            foreach (var o in Outers)
                if (FillEngine.PointIn(o, x, y)) { inOuter = true; break; }
            // Islands are only tested once the point is known to be in some outer.
            if (!inOuter) return false;
            foreach (var i in Islands)
                if (FillEngine.PointIn(i, x, y)) return false;
            return true;
        }

        /// <summary>Distance to the nearest boundary edge (outer or island).</summary>
        public double EdgeDistance(double x, double y)
        {
            // With no rings at all the result stays double.MaxValue.
            double best = double.MaxValue;
            foreach (var ring in Outers.Concat(Islands))
            {
                // k starts at the last vertex so the closing edge from last back to first is
                // measured; rings are stored open.
                int k = ring.Count - 1;
                for (int i = 0; i < ring.Count; k = i++)
                    best = Math.Min(best, FillEngine.DistToSeg(x, y, ring[k], ring[i]));
            }
            return best;
        }

        public void Bounds(out double minx, out double miny, out double maxx, out double maxy)
        {
            // With no outers the extents stay inverted (min above max); callers should check
            // before using them.
            minx = miny = double.MaxValue;
            maxx = maxy = double.MinValue;
            // Islands are ignored since they cannot widen the extent of a plantable area.
            foreach (var o in Outers)
                foreach (var p in o)
                {
                    minx = Math.Min(minx, p.X);
                    miny = Math.Min(miny, p.Y);
                    maxx = Math.Max(maxx, p.X);
                    maxy = Math.Max(maxy, p.Y);
                }
        }

        /// <summary>True when <paramref name="loop"/> lies entirely inside
        /// <paramref name="outer"/> (every vertex inside, and smaller).</summary>
        public static bool LoopInside(IList<LayPt> loop, IList<LayPt> outer)
        {
            // Fewer than three points cannot enclose any area.
            if (loop == null || outer == null || loop.Count < 3) return false;
            foreach (var p in loop)
                if (!FillEngine.PointIn(outer, p.X, p.Y)) return false;
            // The area test rejects a loop equal to the outer, whose vertices may all count as
            // inside.
            return Math.Abs(FillEngine.SignedArea(loop)) < Math.Abs(FillEngine.SignedArea(outer));
        }
    }
}
