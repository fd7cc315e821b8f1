using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>Several decisions about what the seam is about, made by the same question
    /// in several places — which runs lay over, what the prompt's defaults are, and what
    /// the printout draws.</summary>
    public static class SeamBand
    {
        /// <summary>Which border answers the seam, read from the borders on either side.</summary>
        public static SeamResolution Resolve(BorderSpec a, BorderSpec b)
        {
            // The order matters: the one-sided cases must come before SameBorder, which needs both
            // sides.
            if (a == null && b == null)
                return new SeamResolution { Bands = SeamBands.None, Why = SeamWhy.NoBorders };

            if (a != null && b == null)
                return new SeamResolution { Bands = SeamBands.One, Why = SeamWhy.OnlyA,
                    Unit = a.Unit, Lay = a.EffLay, Sits = SeamSits.InA };

            if (a == null)
                return new SeamResolution { Bands = SeamBands.One, Why = SeamWhy.OnlyB,
                    Unit = b.Unit, Lay = b.EffLay, Sits = SeamSits.InB };

            if (BorderSpec.SameBorder(a, b))
                return new SeamResolution { Bands = SeamBands.One, Why = SeamWhy.SameBorder,
                    Unit = a.Unit, Lay = a.EffLay, Sits = SeamSits.Centred };

            return new SeamResolution { Bands = SeamBands.Two, Why = SeamWhy.DifferentBorders,
                Unit = a.Unit, LayA = a.EffLay, UnitB = b.Unit, LayB = b.EffLay };
        }

        /// <summary>One setting, read from the resolution and the grip's override the
        /// same way by the prompt and by the printout. Fields that have not been
        /// changed come from the resolution, and then from the units in hand, and then
        /// from the defaults.</summary>
        public static SeamSetting Effective(SeamResolution r, SeamChoice c, BorderUnit fallback, BorderUnit fallbackB)
        {
            c = c ?? new SeamChoice();
            var s = new SeamSetting
            {
                Bands = c.Bands ?? r.Bands,
                Unit = c.Unit ?? r.Unit ?? fallback,
                UnitB = c.UnitB ?? r.UnitB ?? fallbackB,
                Lay = c.Lay ?? (c.Unit == null ? r.Lay : null) ?? BorderRules.DefaultLay(c.Unit ?? r.Unit ?? fallback),
                Sits = c.Sits ?? r.Sits ?? SeamSits.Centred,
                SetBack = c.SetBack,
                Own = c.Any
            };
            // A unit override drops the resolved lay, since that lay was chosen for the old unit.
            s.LayA = c.Unit == null && r.LayA != null ? r.LayA.Value : BorderRules.DefaultLay(s.Unit);
            s.LayB = c.UnitB == null && r.LayB != null ? r.LayB.Value : BorderRules.DefaultLay(s.UnitB);
            return s;
        }

        /// <summary>Where the band's near edge lies across the line towards A, and where
        /// its far edge lies.</summary>
        public static void Offsets(SeamSits sits, double d, double setBack, out double o0, out double o1)
        {
            switch (sits)
            {
                // InA: the band runs from the line into A, so its outer edge is d deep.
                case SeamSits.InA:
                    o0 = 0; o1 = d;
                    break;

                case SeamSits.InB:
                    o0 = -d; o1 = 0;
                    break;

                case SeamSits.SetBack:
                    // SetBack: centred at setBack into A. For setBack=700 and d=300 the band spans
                    // 550 to 850, leaving a 550 strip at the line.
                    o0 = setBack - d / 2.0; o1 = setBack + d / 2.0;
                    break;

                default:
                    // Centred and any other value: the band straddles the line, d=300 gives -150
                    // to 150.
                    o0 = -d / 2.0; o1 = d / 2.0;
                    break;
            }
        }

        /// <summary>The bands a resolution and its override make, in the order they are
        /// laid — shared by the prompt, so what it reports and what the printout shows
        /// are the same pieces.</summary>
        public static List<SeamBandSpec> Bands(SeamSetting s)
        {
            var specs = new List<SeamBandSpec>();
            if (s.Bands == SeamBands.One)
            {
                BorderCourse c = BorderRules.CourseOf(s.Unit, s.Lay);
                Offsets(s.Sits, c.D, s.SetBack, out double o0, out double o1);
                specs.Add(new SeamBandSpec { Unit = s.Unit, Course = c, O0 = o0, O1 = o1 });
            }
            else if (s.Bands == SeamBands.Two)
            {
                // Laid at the one line, back to back, never over one another.
                BorderCourse ca = BorderRules.CourseOf(s.Unit, s.LayA);
                BorderCourse cb = BorderRules.CourseOf(s.UnitB, s.LayB);
                // A takes the + side and B the - side, so they meet exactly on the line.
                specs.Add(new SeamBandSpec { Unit = s.Unit, Course = ca, O0 = 0, O1 = ca.D });
                specs.Add(new SeamBandSpec { Unit = s.UnitB, Course = cb, O0 = -cb.D, O1 = 0 });
            }
            return specs;
        }

        // ------------------------------------------------------------------ Combined laying

        /// <summary>Lays the banded seam between two sweeps. The line is not offset; the
        /// bands are placed across it.</summary>
        public static SeamResult Lay(LayPt s0, LayPt s1, LayPt intoA, IList<SeamBandSpec> bands)
        {
            var r = new SeamResult { Length = (s1 - s0).Length };
            // Both directions are made unit length so the offsets are in mm.
            LayPt u = BorderGeom.Unit(s1 - s0);
            LayPt nA = BorderGeom.Unit(intoA);

            double L = r.Length;
            double shallowA = 0, shallowB = 0;
            bool any = false;

            foreach (SeamBandSpec b in bands)
            {
                r.Bands.Add(b);
                var stripOuter = new List<LayPt>
                {
                    s0 + nA * b.O0, s1 + nA * b.O0, s1 + nA * b.O1, s0 + nA * b.O1
                };
                r.Pieces.AddRange(BorderLeg.Lay(
                    s0 + nA * b.O0, u, nA, b.O1 - b.O0, stripOuter,
                    b.Course.P, BorderRules.DefaultMakeUp(b.Unit), 0));

                // The area each field gives, this band's share of it.
                r.GivesA += L * (Math.Max(b.O1, 0) - Math.Max(b.O0, 0));
                r.GivesB += L * (Math.Max(-b.O0, 0) - Math.Max(-b.O1, 0));

                // The first band sets both extremes; after that they widen to cover every band.
                if (!any) { shallowA = b.O0; shallowB = b.O1; any = true; }
                else { shallowA = Math.Min(shallowA, b.O0); shallowB = Math.Max(shallowB, b.O1); }
            }

            // The A field is cut back to the farthest edge on the + side, and B to the farthest on
            // the - side; zero when no band reaches that side.
            r.FieldEdgeA = Math.Max(shallowB, 0);
            r.FieldEdgeB = Math.Max(-shallowA, 0);

            // The nearest edge is inside A only when the band is set back, leaving a strip between
            // the line and the band.
            if (shallowA > 0)
                r.SetBackStrip = new List<LayPt>
                {
                    s0, s1, s1 + nA * shallowA, s0 + nA * shallowA
                };

            if (bands.Count == 0) r.Site = SeamSite.FieldsMeet;
            else if (bands.Count > 1) r.Site = SeamSite.BetweenBands;
            else if (Math.Abs(bands[0].O0) < 1e-9 || Math.Abs(bands[0].O1) < 1e-9)
                r.Site = SeamSite.BandEdge;
            else if (bands[0].O0 < 0 && bands[0].O1 > 0) r.Site = SeamSite.UnderTheStone;
            else r.Site = SeamSite.FieldsMeet;

            return r;
        }
    }
}
