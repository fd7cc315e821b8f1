using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>One walk found on a walk field, in millimetres.</summary>
    public sealed class WalkPath
    {
        public bool Reached;             // the two are in cells joined by a walk
        public bool Found;
        public double LengthMm;
        public List<LayPt> Path = new List<LayPt>();
        public int Source = -1;          // the bin or gate the walk ends at, on a sweep
    }

    /// <summary>
    /// Site Use's own ground for its walks, shaped for what the Code Profile asks.
    /// A blocker is drawn at its own size, but a person needs room past it: every closed
    /// blocker is grown by half the clear distance.  The grow is measured in millimetres,
    /// so the Code Profile's distance is the real thing and not a fraction of cells.
    /// What is left out (a Service / Delivery Yard that is not the suite's own) is
    /// dropped whole.
    /// </summary>
    public static class WalkGround
    {
        /// <summary>The walk-ready ground: the areas, walls and cuts are kept, the closed
        /// blockers are grown by half the clear distance, and what is left out is dropped
        /// whole.</summary>
        public static RouteSite Prepare(RouteSite src, ICollection<string> leaveOut, double clearMm)
        {
            var o = new RouteSite();
            if (src == null) return o;
            // A negative clear width grows nothing.
            double half = Math.Max(0, clearMm) / 2;
            foreach (var a in src.Areas)
            {
                // A null Id matches as an empty string, so leaveOut can never be handed a null.
                if (leaveOut != null && leaveOut.Contains(a.Id ?? "")) continue;
                o.Areas.Add(a);
            }
            foreach (var b in src.Blocks)
            {
                // Only closed shapes of three or more points can be grown; any other blocker is
                // left out of the ground altogether.
                if (b == null || b.Pts.Count < 3 || !b.Closed) continue;
                o.Blocks.Add(new RouteSite.Shape { Name = b.Name, Id = b.Id, Closed = true,
                    Pts = half > 0 ? Grow(b.Pts, half) : new List<LayPt>(b.Pts) });
            }
            o.Walls.AddRange(src.Walls);
            o.Cuts.AddRange(src.Cuts);
            o.Said.AddRange(src.Said);
            return o;
        }

        /// <summary>Each corner offset by the radius in sixteen directions and the hull
        /// taken: a rounded grow.</summary>
        public static List<LayPt> Grow(IList<LayPt> pts, double r)
        {
            // Sixteen directions put the hull within r·(1 − cos 11.25°), about 2% of r, inside the
            // true rounded offset.
            const int steps = 16;
            var big = new List<LayPt>();
            foreach (var p in pts)
                for (int i = 0; i < steps; i++)
                {
                    double a = 2 * Math.PI * i / steps;
                    big.Add(new LayPt(p.X + r * Math.Cos(a), p.Y + r * Math.Sin(a)));
                }
            return Hull(big);
        }

        /// <summary>Convex hull (monotone chain), counter-clockwise with the x grid up.</summary>
        public static List<LayPt> Hull(List<LayPt> pts)
        {
            var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            // With fewer than three points there is nothing to wrap, and the sorted points come
            // back as they are.
            if (p.Count < 3) return p;
            var h = new List<LayPt>();
            for (int side = 0; side < 2; side++)            // lower, then upper
            {
                int from = h.Count;
                foreach (var q in p)
                {
                    // A zero cross product pops the point too, so collinear points never stay on
                    // the hull.
                    while (h.Count >= from + 2 && (h[h.Count - 1] - h[h.Count - 2]).Cross(q - h[h.Count - 2]) <= 0)
                        h.RemoveAt(h.Count - 1);
                    h.Add(q);
                }
                // The last point of each chain starts the next one, so it is dropped here to avoid
                // a repeat.
                h.RemoveAt(h.Count - 1);
                // Reversing the sorted points lets the same pass build the upper chain on the
                // second turn.
                p.Reverse();
            }
            return h;
        }

        /// <summary>The grid cell for a clear width: a sixth of it, never under 100 mm.</summary>
        public static double CellMm(double clearMm)
        {
            // A 1500 mm width gives 250 mm; any width up to 600 mm gives the 100 mm floor.
            return Math.Max(100, (clearMm > 0 ? clearMm : 1500) / 6);
        }

        /// <summary>The walking graph for the Code Profile's clear width, built on the
        /// prepared ground.</summary>
        public static RouteGraph Graph(RouteSite s, double clearMm, out string why)
        {
            // The route width is three cells, half the clear width: 750 mm for a 1500 mm clear
            // width.
            var rules = new RouteRules { W = CellMm(clearMm) * 3 };
            return RouteGraph.Build(s, rules, out why);
        }
    }
}
