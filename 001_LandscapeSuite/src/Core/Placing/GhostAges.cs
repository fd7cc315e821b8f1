/*
 * Sizes and describes the placing ghost. GhostAges scales a plant's mature spread to a chosen age
 * and finds the year its crown reaches a given distance. GhostDots turns many points into batches
 * of small hexagon meshes and writes the counts for the status line. GhostStandIns sorts DXF
 * entity names into kinds and sets how finely a curve is stepped.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    public static class GhostAges
    {
        public static readonly string[] Names = { "Mature", "Now", "5 Years" };
        public static readonly int[] Years = { -1, 0, 5 };

        /// <summary>
        /// Stage 0 (Mature) and out-of-range stages give 1. Now gives the installation spread over
        /// the mature spread, so 0.5 m against 2 m gives 0.25. 5 Years grows the installation
        /// spread with SpreadAtMm. A missing spread or growth rate gives 1, and the result is kept
        /// between 0.05 and 1.
        /// </summary>
        public static double Factor(PlacingType t, int stage)
        {
            if (t == null || stage <= 0 || stage >= Years.Length) return 1.0;
            double mature = t.SpreadM * 1000.0;
            double plant = t.InstallSpreadM * 1000.0;
            double growth = GrowthRates.MmPerYear(t.Growth);
            if (!(mature > 0) || !(plant > 0)) return 1.0;
            double then;
            if (Years[stage] == 0)
                then = plant;
            else
            {
                if (!(growth > 0)) return 1.0;
                then = SpacingOffers.SpreadAtMm(plant, growth, mature, Years[stage]);
            }
            return Math.Max(0.05d, Math.Min(1.0, then / mature));
        }

        public static string Words(PlacingType t, int stage, string unit)
        {
            return Words(t, stage, unit, true);
        }

        public static string Words(PlacingType t, int stage, string unit, bool tabSteps)
        {
            if (t == null || !(t.SpreadM > 0)) return null;
            if (!(t.InstallSpreadM > 0))
                return tabSteps ? "Tab grows the ghost: no installation spread on the card, so it stays mature." : "The ghost stays mature: no installation spread on the card.";
            // Names the stage that Tab moves to, wrapping from 5 Years back to Mature.
            string next = Names[(stage + 1) % Names.Length];
            string tab = tabSteps ? " · Tab: " + next : "";
            if (stage == 2 && !(GrowthRates.MmPerYear(t.Growth) > 0))
                return "Ghost: 5 Years · no growth rate on the card, shown mature" + tab;
            double mm = t.SpreadM * 1000.0 * Factor(t, stage);
            return "Ghost: " + Names[stage] + " · " + MadeUnits.SaidIn(mm, unit)
                   + " across" + tab + (stage == 0 ? "" : " (drawn mature)");
        }

        /// <summary>
        /// cross is the spread the crown needs to touch the other's edge: twice the gap to it. The
        /// result is -1 when even the mature spread falls short, -2 when it cannot tell, 0 at
        /// planting, and otherwise whole years rounded up. An installation spread of 500, growth of
        /// 200 a year, a distance of 800 and another radius of 200 give a cross of 1200 and a
        /// quotient of 3.5, so year 4. The 1e-9 stops a quotient a hair over a whole number, from
        /// rounding error, from adding a year.
        /// </summary>
        public static int YearReaches(PlacingType t, double distMm, double otherRadiusMm)
        {
            if (t == null || !(t.SpreadM > 0)) return -2;
            double mature = t.SpreadM * 1000.0;
            double plant = t.InstallSpreadM * 1000.0;
            double growth = GrowthRates.MmPerYear(t.Growth);
            double cross = 2 * (distMm - Math.Max(0, otherRadiusMm));
            if (cross > mature + 1e-6) return -1;
            if (!(plant > 0)) return -2;
            if (cross <= plant + 1e-6) return 0;
            if (!(growth > 0)) return -2;
            return (int)Math.Ceiling((cross - plant) / growth - 1e-9);
        }

        public static string ReachWords(int year, string what)
        {
            if (year == -1 || year == -2 || string.IsNullOrEmpty(what)) return null;
            return year == 0 ? "The crown already reaches " + what + " at planting."
                             : "The crown reaches " + what + " in year " + year + ".";
        }
    }

    public static class GhostDots
    {
        public sealed class Mesh
        {
            public double[] XY;
            public int[] Faces;
            public int Dots;
        }

        public const double Px = 2.0;
        public const int Batch = 4000;
        public const int Corners = 6;

        /// <summary>
        /// Turns Px screen pixels into drawing units from the view height. Without a usable view it
        /// uses a twelfth of the spacing, and 0 when neither is known.
        /// </summary>
        public static double RadiusU(double viewHeightU, double screenHeightPx, double spacingU)
        {
            if (viewHeightU > 0 && screenHeightPx > 0 && !double.IsInfinity(viewHeightU))
                return Px * viewHeightU / screenHeightPx;
            if (spacingU > 0) return spacingU / 12.0;
            return 0;
        }

        /// <summary>
        /// Each point from index from onward becomes a hexagon of radius r. Points are split into
        /// meshes of at most batch dots, so 9000 points with a batch of 4000 give meshes of 4000,
        /// 4000 and 1000.
        /// </summary>
        public static List<Mesh> Meshes(IList<double> x, IList<double> y, int from, double r, int batch = Batch)
        {
            var list = new List<Mesh>();
            if (x == null || y == null || !(r > 0)) return list;
            int n = Math.Min(x.Count, y.Count);
            batch = Math.Max(1, batch);
            var cx = new double[Corners]; var cy = new double[Corners];
            for (int j = 0; j < Corners; j++)
            {
                double a = 2 * Math.PI * j / Corners;
                cx[j] = r * Math.Cos(a); cy[j] = r * Math.Sin(a);
            }
            for (int start = Math.Max(0, from); start < n; start += batch)
            {
                int dots = Math.Min(batch, n - start);
                var m = new Mesh
                {
                    XY = new double[dots * Corners * 2],
                    Faces = new int[dots * (Corners + 1)],
                    Dots = dots
                };
                int vert = 0, face = 0;
                for (int d = 0; d < dots; d++)
                {
                    double px = x[start + d], py = y[start + d];
                    // Each face is its corner count followed by that many vertex indices. vert / 2
                    // is the vertex index because XY holds x and y in pairs.
                    m.Faces[face++] = Corners;
                    for (int j = 0; j < Corners; j++)
                    {
                        m.Faces[face++] = vert / 2;
                        m.XY[vert++] = px + cx[j];
                        m.XY[vert++] = py + cy[j];
                    }
                }
                list.Add(m);
            }
            return list;
        }

        public static string Words(int full, int dots)
        {
            if (dots <= 0) return "";
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return full.ToString("N0", c) + " shown in full · " + dots.ToString("N0", c) + " as dots";
        }

        public static string Partial(int shown, int all)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return "showing " + shown.ToString("N0", c) + " of " + all.ToString("N0", c) + " in the ghost";
        }

        /// <summary>
        /// Empty when every one is shown in full. It gives the dot count only when full and dots
        /// together cover the total; otherwise it says how many of the total are shown.
        /// </summary>
        public static string Say(int full, int dots, int total)
        {
            if (full >= total) return "";
            return full + dots >= total ? Words(full, dots) : Partial(full + dots, total);
        }
    }

    public static class GhostStandIns
    {
        public enum Kind { None, Curve, Hatch, Frame, Explode }

        public const int Depth = 6;

        /// <summary>
        /// A bad or non-positive span gets 48 steps. Otherwise it takes four steps per parameter
        /// unit, at least 48 and at most 2000.
        /// </summary>
        public static int Steps(double paramSpan)
        {
            if (double.IsNaN(paramSpan) || double.IsInfinity(paramSpan) || paramSpan <= 0) return Depth * 8;
            return (int)Math.Max(Depth * 8d, Math.Min(2000, Math.Ceiling(paramSpan) * 4d));
        }

        static readonly HashSet<string> Curves = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "ELLIPSE", "SPLINE", "HELIX", "LEADER", "POLYLINE" };
        static readonly HashSet<string> Frames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "WIPEOUT", "IMAGE" };
        static readonly HashSet<string> Exploded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "REGION", "BODY", "3DSOLID", "SURFACE", "PLANESURFACE" };

        public static Kind Of(string dxfName)
        {
            string n = (dxfName ?? "").Trim();
            if (n.Length == 0) return Kind.None;
            if (Curves.Contains(n)) return Kind.Curve;
            if (string.Equals(n, "HATCH", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(n, "MPOLYGON", StringComparison.OrdinalIgnoreCase)) return Kind.Hatch;
            if (Frames.Contains(n)) return Kind.Frame;
            if (Exploded.Contains(n)) return Kind.Explode;
            return Kind.None;
        }
    }
}
