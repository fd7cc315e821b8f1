namespace LandscapeSuite.Core.Laying { using System; using System.Linq; using LandscapeSuite.Core.Lay;
    // The plan looks' hatches, by the recorded slot: each a picture behind the label — top to
    // bottom H1, optionally H2. Solids are filled (no dash pattern), the rest render as pattern pictures.
        // One band of the hatch — slot 0 is H1 (the record), 1 H2. Everything is already the title the
        // caller resolved: Solid means Pattern is "SOLID" (or empty).
        public sealed class PlanHatchLook
        {
            public int Slot;
            public string Pattern = "SOLID";
            public double Scale;
            /// <summary>
            /// Ang is stored in radians, while the dialog turns A1 and A2 are in degrees. TopAng
            /// does the conversion.
            /// </summary>
            public double Ang; // radians, absolute — H2's rotates by the dialog's degrees

            // Where this layer's pattern hangs. null = the element's own base point; a set point pins the
            // layer there instead.
            public LayPt? Origin;

            /// <summary>
            /// An empty pattern also counts as solid, matching the "SOLID at scale 0" fallback in
            /// New.
            /// </summary>
            public bool Solid => string.IsNullOrEmpty(Pattern)
                || string.Equals(Pattern, "SOLID", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// A scale of zero or less draws at 1, so a solid at scale 0 still renders.
            /// </summary>
            public double DrawnScale => Scale > 0 ? Scale : 1.0;

            // The picture-cache identity — a layer changes picture when any of these does (the slot, its
            // pattern, the scale its size, the angle its mark, the origin where it hangs).
            public string Key() => Slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Pattern + "@"
                + Scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/"
                + Ang.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/"
                + (Origin == null ? "-" : Origin.Value.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + "," + Origin.Value.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        // The pure shaping of the plan-look hatch layers. One place, so the drawing run and the gate's
        // checks share the base angle and the toward-the-top turn.
        public static class PlanHatchLooks
        {
            // H2's hatch base angle: H1's, pulled back by A1's turn (when H1 has a pattern) and turned by A2's.
            // DEGREES in, radians out.
            public static double TopAng(double h1Ang, bool hasH1, double a1Deg, double a2Deg)
                => h1Ang - (hasH1 ? a1Deg * Math.PI / 180 : 0) + a2Deg * Math.PI / 180;

            // Label branch (bonds / jointings): 1 or 2 layers — H1 from its pattern and scale (SOLID at scale 0
            // when it has none); H2 along the angle turned by A2, at its scale, dropped when it has no pattern
            // or at true size. Both at the given origin.
            public static System.Collections.Generic.List<PlanHatchLook> New(string p1, double s1, double a1Deg,
                string p2, double s2, double a2Deg, bool trueSize, double ang,
                LayPt? origin)
            {
                bool drew1 = !string.IsNullOrEmpty(p1);
                var layers = new System.Collections.Generic.List<PlanHatchLook> { new PlanHatchLook {
                    Slot = 0, Pattern = drew1 ? p1 : "SOLID", Scale = drew1 ? s1 : 0, Ang = ang,
                    Origin = origin } };
                // At true size only H1 is drawn, whatever H2 holds.
                if (!trueSize && !string.IsNullOrEmpty(p2))
                    layers.Add(new PlanHatchLook { Slot = 1, Pattern = p2, Scale = s2,
                        Ang = TopAng(ang, drew1, a1Deg, a2Deg), Origin = origin });
                return layers;
            }

            // Back of quarter (kerbing/edging): H1 from P1, else the record, at the record's base angle PLUS the
            // frame's turn, at the record's origin; H2 along that angle turned by A2, at O2, dropped when it has
            // no pattern. Empty if there is nothing to draw.
            public static System.Collections.Generic.List<PlanHatchLook> Back(string recPattern, double recScale, double recAngRad,
                LayPt recOrigin, string p1, double s1, double a1Deg,
                string p2, double s2, double a2Deg, LayPt o2, double frameDeg)
            {
                bool drew1 = !string.IsNullOrEmpty(p1);
                string pattern = drew1 ? p1 : recPattern;
                // A P1 pattern overrides the record. When neither has a pattern, the result is
                // empty rather than a solid fill.
                if (string.IsNullOrEmpty(pattern)) return new System.Collections.Generic.List<PlanHatchLook>();
                double h1Ang = recAngRad + frameDeg * Math.PI / 180;
                var layers = new System.Collections.Generic.List<PlanHatchLook> { new PlanHatchLook {
                    // A record scale of zero or less falls back to 1, but an explicit P1 scale is
                    // passed through as it is.
                    Slot = 0, Pattern = pattern, Scale = drew1 ? s1 : (recScale > 0 ? recScale : 1.0),
                    Ang = h1Ang, Origin = recOrigin } };
                if (!string.IsNullOrEmpty(p2))
                    layers.Add(new PlanHatchLook { Slot = 1, Pattern = p2, Scale = s2,
                        Ang = TopAng(h1Ang, drew1, a1Deg, a2Deg), Origin = o2 });
                return layers;
            }
        }
}
