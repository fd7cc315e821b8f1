/*
 * Draws a planter's standing cross-section as a list of SectionPart shapes in millimetres and
 * writes two one-line descriptions of how it is built. Of sets its levels by working down from the
 * wall height: soil top, soil bottom, drainage bottom, then a slab or footing below the lower of
 * that and the ground. The walls, coping, soil, fill, fabric, membrane, slab, ground, weeps and
 * outlet are then added in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The standing cross-section of a planter.</summary>
    public static class PlanterSection
    {
        private static SectionPart Box(string role, double x0, double y0, double x1, double y1)
        {
            return new SectionPart(role, true, new Lay.LayPt(x0, y0), new Lay.LayPt(x1, y0), new Lay.LayPt(x1, y1), new Lay.LayPt(x0, y1));
        }

        /// <summary>From the outer face of the wall on X, in millimetres, ground at zero.</summary>
        public static List<SectionPart> Of(PlanterCard p)
        {
            var parts = new List<SectionPart>();
            if (p == null) return parts;
            // The section width is the diameter for a round planter, the leg width for an L, a
            // fixed 1600 mm for a drawn one, and otherwise the shorter side.
            double w = p.Shape == "round" ? p.Dia : p.Shape == "l" ? p.LegW : p.Shape == "drawn" ? 1600.0 : Math.Min(p.L, p.Wd);
            double t = Math.Max(1, p.T), h = Math.Max(1, p.H), top = p.TopT, bodyTop = h - top;
            double soilTopY = h - p.SoilTop;
            double soilLow = soilTopY - p.SoilInForce;
            double drainLow = soilLow - p.DrainD;
            // With h 800, SoilTop 50, soil 450 and drainage 100, the soil spans 300 to 750 and the
            // fill 200 to 300; bottom stays 0, and the base top is at -20 on a slab or -150
            // otherwise. Drainage that reaches below ground pulls bottom down with it.
            double bottom = Math.Min(0, drainLow);
            double slabTop = p.OnSlab ? bottom - 20 : bottom - 150;

            parts.Add(Box("body", 0, slabTop, t, bodyTop));
            parts.Add(Box("body", w - t, slabTop, w, bodyTop));
            if (top > 0)
            {
                double ov = p.Overhang;
                // Coping or seat spans the wall plus the overhang on each side, from the body top
                // to the full height, and is drawn only when TopT is above zero.
                parts.Add(Box(p.Seat ? "seat" : "coping", -ov, bodyTop, t + ov, h));
                parts.Add(Box(p.Seat ? "seat" : "coping", w - t - ov, bodyTop, w + ov, h));
            }
            if (p.SoilInForce > 0) parts.Add(Box("soil", t, soilLow, w - t, soilTopY));
            if (p.DrainD > 0) parts.Add(Box("fill", t, drainLow, w - t, soilLow));
            if (p.HasFabric) parts.Add(new SectionPart("fabric", false, new Lay.LayPt(t, soilLow), new Lay.LayPt(w - t, soilLow)));
            if (p.HasMembrane)
            {
                // Membrane lines run 3 mm inside each wall face from the drainage bottom to the
                // soil top; on a slab another runs 3 mm under the fill.
                parts.Add(new SectionPart("membrane", false, new Lay.LayPt(t + 3, drainLow), new Lay.LayPt(t + 3, soilTopY)));
                parts.Add(new SectionPart("membrane", false, new Lay.LayPt(w - t - 3, drainLow), new Lay.LayPt(w - t - 3, soilTopY)));
                if (p.OnSlab) parts.Add(new SectionPart("membrane", false, new Lay.LayPt(t, drainLow - 3), new Lay.LayPt(w - t, drainLow - 3)));
            }
            // The slab is drawn 250 mm thick, reaching 400 mm past each wall.
            if (p.OnSlab) parts.Add(Box("slab", -400, slabTop - 250, w + 400, slabTop));
            parts.Add(new SectionPart("ground", false, new Lay.LayPt(-400, 0), new Lay.LayPt(0, 0)));
            parts.Add(new SectionPart("ground", false, new Lay.LayPt(w, 0), new Lay.LayPt(w + 400, 0)));
            if (p.Water == "weeps")
                parts.Add(new SectionPart("weep", false, new Lay.LayPt(-5, Math.Max(25, drainLow + 25)), new Lay.LayPt(t + 5, Math.Max(25, drainLow + 25))));
            if (p.Water == "outlet")
                parts.Add(Box("outlet", w / 2 - 50, (p.OnSlab ? slabTop : drainLow) - 120, w / 2 + 50, p.OnSlab ? slabTop : drainLow));
            return parts;
        }

        /// <summary>
        /// Gives material, wall thickness, height and soil depth, adding the drainage layer only
        /// when DrainD is above zero.
        /// </summary>
        public static string Words(PlanterCard p)
        {
            if (p == null) return "";
            return SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, p.BuiltOf) + " " + Types.MadeUnits.Box(p.T)
                + " · " + Types.MadeUnits.Words(p.H) + " high · soil " + Types.MadeUnits.Box(p.SoilInForce)
                + (p.DrainD > 0 ? " over " + Types.MadeUnits.Box(p.DrainD) + " " + SiteVals.Word(PlanterVals.Drains, PlanterVals.DrainWords, p.Drain).ToLowerInvariant() : "");
        }

        /// <summary>
        /// Gives the base and the way water leaves, adding the dug depth only when DugBelow is
        /// above zero.
        /// </summary>
        public static string Words2(PlanterCard p)
        {
            if (p == null) return "";
            return SiteVals.Word(PlanterVals.Bases, PlanterVals.BaseWords, p.Base) + " · water leaves by "
                + SiteVals.Word(PlanterVals.Waters, PlanterVals.WaterWords, p.Water).ToLowerInvariant()
                + (p.DugBelow > 0 ? " · dug " + Types.MadeUnits.Words(p.DugBelow) + " below the paving" : "");
        }
    }
}
