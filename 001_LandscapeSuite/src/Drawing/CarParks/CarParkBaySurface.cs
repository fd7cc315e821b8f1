using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>The run of a bay's paving and the field its surface covers.</summary>
    public static class CarParkBaySurface
    {
        /// <summary>The angle of the bay's head, D to C, folded into [0, π).</summary>
        public static double HeadAngle(IList<LayPt> abcd)
        {
            // Points are in A, B, C, D order, so index 3 is D and index 2 is C; the caller must
            // pass at least four points.
            return Fold(Math.Atan2(abcd[2].Y - abcd[3].Y, abcd[2].X - abcd[3].X));
        }

        /// <summary>The part of the bay the surface covers: the whole bay when
        /// it has no band or the band cannot be planned, else the band plan's
        /// field.</summary>
        public static List<LayPt> Field(IList<LayPt> abcd, CarParkType t,
            BorderItem borderItem)
        {
            if (abcd == null || abcd.Count < 4) return null;
            List<LayPt> whole = new List<LayPt>(abcd);
            // Only the "Head" and "Around" borders carve a band out of the bay; any other value,
            // or no type, leaves the whole bay as the surface.
            if (t == null || (t.Border != "Head" && t.Border != "Around")) return whole;
            BorderSpec spec = CarParkBorderPlan.SpecOf(borderItem, t);
            if (spec == null) return whole;
            CarParkBorderResult res = t.Border == "Head"
                ? CarParkBorderPlan.Along(new List<IList<LayPt>> { whole }, spec)
                : CarParkBorderPlan.Around(whole, spec);
            // A band plan that gives a reason is treated as no band, so the surface falls back to
            // the whole bay rather than leaving a gap.
            if (res.Why != "") return whole;
            // A plan that succeeds but yields no field returns null, which callers must treat as
            // no surface.
            return res.Fields.Count > 0 ? res.Fields[0] : null;
        }

        /// <summary>The angle the bay's paving runs at: the head for a square
        /// bay, the long side (A to D) for a skew one.</summary>
        public static double RunAngle(IList<LayPt> abcd)
        {
            if (abcd == null || abcd.Count < 4) return 0;
            // Any kind other than "skew" runs along the head.
            if (CarParkBayBlock.Kind(abcd) != "skew") return HeadAngle(abcd);
            return Fold(Math.Atan2(abcd[3].Y - abcd[0].Y, abcd[3].X - abcd[0].X));
        }

        /// <summary>Where a tiled surface starts and the angle, in degrees, it
        /// is laid at.</summary>
        public static LayPlace TilePlace(IList<LayPt> abcd, double bondAngleDeg)
        {
            // The surface starts at D; the bond angle in degrees is added on top of the run angle,
            // for example a run of π/2 with a 45 degree bond gives 135.
            return new LayPlace(abcd[3], RunAngle(abcd) * 180 / Math.PI + bondAngleDeg);
        }

        private static double Fold(double a)
        {
            // The C# remainder keeps the sign of the dividend, so a negative angle needs π added
            // to land in [0, π).
            a %= Math.PI;
            if (a < 0) a += Math.PI;
            // An angle within 1e-9 of π is the same direction as 0, and is snapped to 0 so that
            // nearly equal runs compare equal.
            if (Math.PI - a < 1e-9) a = 0;
            return a;
        }
    }
}
