using System;
using System.Collections.Generic;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Candidate ladder for one tag (LeaderLadder.Build), tested against the live clash index.
    /// </summary>
    internal static class HatchTagLadder
    {
        public static LeaderLadder.Geometry Geo(CalloutPlacer.ComputedTagSession s)
        {
            return Geo(s, 0);
        }

        /// <summary>kPaper &gt; 0: the leader length cells, gap, corridor and landing limits are converted from
        /// paper mm to drawing units.</summary>
        public static LeaderLadder.Geometry Geo(CalloutPlacer.ComputedTagSession s, double kPaper)
        {
            double pref, min, max;
            try
            {
                // Keep the stored quadrant base angle in step with the panel's angle, clamped to 0–90.
                string want = Clamp(HatchTagAll.AngleDeg(), 0, 90).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                if (!string.Equals(LandscapeSuite.Data.Db.GetSetting("htag.QuadrantBaseAngle"), want, StringComparison.Ordinal))
                    AnnoSettings.Set("htag.QuadrantBaseAngle", want);
            }
            catch { }
            AnnoSettings.EnsurePlainCells();
            // Each length cell is read with 0 as the default and a range of 0 to 1e12; zero or
            // less falls back below.
            Func<string, double> lcell = k => AnnoSettings.LeaderCellDu(AnnoSettings.Num(k, 0, 0, 1e12), kPaper);
            pref = lcell("htag.LeaderLenPrefMm");
            min = lcell("htag.LeaderLenMinMm");
            max = lcell("htag.LeaderLenMaxMm");
            return new LeaderLadder.Geometry
            {
                Cfg = "htag.",                          // the hatch-tag panel's own settings, not the template's
                X = s.X, Y = s.Y, Landing = s.Dogleg, BubbleHalfW = s.BubbleHalfW, BubbleHalfH = s.BubbleHalfH, BubExt = s.BubExt, TextH = s.TextH,
                L0 = pref > 0 ? pref : s.LenPref, LenMin = min > 0 ? min : 0, LenMax = max > 0 ? max : 0,
                GapDu = kPaper > 0 ? AnnoSettings.GapMm(true) * kPaper : -1,
                CorridorDu = kPaper > 0 ? AnnoSettings.CorridorMmOf(true) * kPaper : -1,
                LandMin = kPaper > 0 ? TidyBridge.LandMinDu(s, CalloutPlacer.LoadPrefs(), kPaper) : 0,
                LandMax = kPaper > 0 ? TidyBridge.LandMaxDu(s, CalloutPlacer.LoadPrefs(), kPaper) : 0,
            };
        }

        /// <summary>Tags register their leader and landing in the clash index as well as the bubble.</summary>
        public static bool LeaderClash => true;

        public static bool OrderMostConstrained => AnnoSettings.Flag("htag.OrderMostConstrained", false);

        public static double RunSeconds => LandscapeSuite.UI.TagProgress.RunSeconds;

        public static List<LeaderLadder.Candidate> Rungs(Point2d anchor, LeaderLadder.Geometry g, int mixStart)
        {
            return Rungs(anchor, g, mixStart, false);
        }

        public static List<LeaderLadder.Candidate> Rungs(Point2d anchor, LeaderLadder.Geometry g, int mixStart, bool uncapped)
        {
            return LeaderLadder.MixFirstRound(LeaderLadder.Build(anchor, g, uncapped), g.Cfg, mixStart);
        }

        /// <summary>The occupation the index is asked with: the candidate's full footprint while leader clashes
        /// count, otherwise the bubble only, as a pin with its leader collapsed to the bubble's centre.</summary>
        public static Footprint Occupies(LeaderLadder.Candidate c)
        {
            // LeaderClash is always true, so this returns the full footprint and the pin form
            // below is never built.
            if (LeaderClash || c == null || c.Foot == null) return c == null ? null : c.Foot;
            double[] r = c.Foot.Bubble;
            var mid = new Point2d((r[0] + r[2]) * 0.5, (r[1] + r[3]) * 0.5);
            return new Footprint { Bubble = r, Quad = c.Foot.Quad, LeaderA = mid, LeaderB = mid, LandingB = mid, CorridorHalf = 0 };
        }

        /// <summary>The occupation one tag displaces when it goes down: the real bubble, then its leader and
        /// landing when leader clashes count.</summary>
        public static void Occupy(ClashIndex index, double[] realBubble, LeaderLadder.Candidate c, Point2d anchor, double textH, string tag)
        {
            if (index == null) return;
            if (realBubble != null) index.AddRect(realBubble, tag);
            else if (c != null && c.Foot != null) index.AddRect(c.Foot.Bubble, tag);
            if (!LeaderClash || c == null || c.Foot == null) return;
            // The segment half-width is a tenth of the text height, floored at 1e-9 so zero text
            // height still gives a segment.
            double dd = Math.Max(textH * 0.1, 1e-9);
            index.AddSegment(anchor, c.Foot.LeaderB, dd, tag + " leader");
            index.AddSegment(c.Foot.LeaderB, c.Foot.LandingB, dd, tag + " landing");
        }

        /// <summary>Number of clear candidates among the first rungs of the anchor's ladder.</summary>
        public static int Freedom(Point2d anchor, LeaderLadder.Geometry g, ClashIndex index,
            List<Point2d> anchors, double[] boxProbe)
        {
            int rungs = 0, checks = 0;
            // Only the first 24 rungs are tested, so the result is never above 24.
            const int CheckCap = 24;   // the tail past the cap reads as crowded
            foreach (var c in LeaderLadder.Build(anchor, g))
            {
                if (++checks > CheckCap) break;
                string blocker;
                if (index.IsClear(Occupies(c), out blocker)) rungs++;
            }
            return rungs;
        }

        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
