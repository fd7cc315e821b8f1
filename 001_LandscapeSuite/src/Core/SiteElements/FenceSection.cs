using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The fence section — one bay drawn out end to end, with its posts on footings or on
    /// base plates, its rails and the infill of its kind; and the gate from above and from the front.
    /// </summary>
    public static class FenceSection
    {
        /// <summary>
        /// Corners go round in order from the lower left, so every box is one closed outline of
        /// four points.
        /// </summary>
        private static SectionPart Box(string role, double x0, double y0, double x1, double y1)
            => new SectionPart(role, true, new LayPt(x0, y0), new LayPt(x1, y0),
                                            new LayPt(x1, y1), new LayPt(x0, y1));

        /// <summary>A fence bay, from the left end to the right end of one set of posts.</summary>
        public static List<SectionPart> Bay(FenceCard f, double panelMm)
        {
            var s = new List<SectionPart>();
            if (f == null) return s;
            // Floors keep a zero or missing post, height or panel size from collapsing the
            // drawing: a 0 mm post still draws 20 mm wide and a 0 mm panel still spans 300 mm.
            double p = Math.Max(20, f.Post), h = Math.Max(100, f.H), bay = Math.Max(300, panelMm);

            // the posts, at each end of the bay
            foreach (double x in new[] { 0.0, bay })
            {
                // A plated post stands on the plate's 12 mm top; a post in a footing runs down to
                // 100 mm above the footing's bottom, so it is buried in the concrete.
                s.Add(Box("post", x - p / 2, f.Plate ? 12 : -f.FootD + 100, x + p / 2, h));
                if (f.Plate)
                {
                    s.Add(Box("plate", x - f.PlateW / 2, 0, x + f.PlateW / 2, 12));         // the base plate
                    // Each bolt is drawn 25 mm in from its plate edge, from 30 mm above the ground
                    // to 100 mm below it, through the plate into what lies underneath.
                    s.Add(new SectionPart("bolt", false, new LayPt(x - f.PlateW / 2 + 25, 30), new LayPt(x - f.PlateW / 2 + 25, -100)));
                    s.Add(new SectionPart("bolt", false, new LayPt(x + f.PlateW / 2 - 25, 30), new LayPt(x + f.PlateW / 2 - 25, -100)));
                }
                else
                    s.Add(Box("footing", x - f.FootW / 2, -f.FootD, x + f.FootW / 2, 0));
            }

            // the ground line
            s.Add(new SectionPart("ground", false, new LayPt(-p - 300, 0), new LayPt(bay + p + 300, 0)));

            // the rails run between the post faces
            double a = p / 2, b = bay - p / 2, rails = f.Rails;
            // the top rail sits 50 mm under the post top, 150 mm for railings and palisade
            double lo = 100, hi = h - (f.Kind == "railings" || f.Kind == "palisade" ? 150 : 50);
            // With no rails the loop does not run. With two or more, the rails are spread evenly
            // from 100 mm up to hi. With one, that spread would divide by zero, so the single rail
            // goes at 80% of the height instead.
            for (int i = 0; i < rails; i++)
            {
                // Example: h 1800 with three close-board rails gives hi 1750, so the rails sit at
                // 100, 925 and 1750 mm.
                double y = rails == 1 ? h * 0.8 : lo + (hi - lo) * i / (rails - 1);
                s.Add(Box("rail", a, y - 20, b, y + 20));
            }
            switch (f.Kind)
            {
                case "weldmesh":
                case "chainlink":
                    // Mesh is drawn as a 200 mm grid; the verticals start 100 mm in from the post
                    // face so no line lands on the post.
                    for (double x = a + 100; x < b; x += 200)
                        s.Add(new SectionPart("infill", false, new LayPt(x, 50), new LayPt(x, h - 50)));
                    for (double y = 100; y < h - 50; y += 200)
                        s.Add(new SectionPart("infill", false, new LayPt(a, y), new LayPt(b, y)));
                    break;
                case "closeboard":
                    // Boards are 95 mm wide on 100 mm centres, which leaves a 5 mm gap. The last
                    // board is trimmed at the far post face, and the 1 mm slack stops a sliver
                    // board from coming out of rounding.
                    for (double x = a; x < b - 1; x += 100)
                        s.Add(Box("infill", x, 50, Math.Min(b, x + 95), h - 25));
                    break;
                case "bowtop":
                    for (double x = a + 60; x < b; x += 120)
                        s.Add(new SectionPart("infill", false, new LayPt(x, 50), new LayPt(x, hi)));
                    // The bows follow a half sine rising 100 mm above hi. The last bow is not
                    // trimmed and can run past the far post face.
                    for (double x = a; x < b - 1; x += 240)                 // the bows over the top rail, one every 240 mm
                    {
                        var c = new SectionPart("infill", false);
                        for (int i = 0; i <= 8; i++) { double t = i / 8.0; c.Pts.Add(new LayPt(x + 240 * t, hi + Math.Sin(Math.PI * t) * 100)); }
                        s.Add(c);
                    }
                    break;
                case "postrail":
                    break;
                default: // palisade and the rest
                    for (double x = a + 60; x < b; x += 120)
                        s.Add(new SectionPart("infill", false, new LayPt(x, 50), new LayPt(x, h - (f.Kind == "palisade" ? 0 : 40))));
                    break;
            }
            return s;
        }

        /// <summary>The gate from above: the posts, each leaf and the quarter round of its swing.</summary>
        public static List<SectionPart> GatePlan(GateCard g)
        {
            var s = new List<SectionPart>();
            if (g == null) return s;
            // The width and the post size are floored at 300 mm and 40 mm, so a missing value
            // still draws a gate that can be read.
            double w = Math.Max(300, g.W), post = Math.Max(40, g.PostSize);
            s.Add(Box("post", -post, -post / 2, 0, post / 2));
            s.Add(Box("post", w, -post / 2, w + post, post / 2));
            s.Add(new SectionPart("ground", false, new LayPt(-post - 1500, 0), new LayPt(-post, 0)));
            s.Add(new SectionPart("ground", false, new LayPt(w + post, 0), new LayPt(w + post + 1500, 0)));
            // the swing: a quarter circle out of the open side at the leaf's length
            double side = g.SwingsOut ? -1 : 1;
            // The leaf is drawn standing open, square to the gate line at its hinge. Its arc runs
            // from that open position round to the closed position, where it reaches the gate line
            // at hinge plus dir times len.
            Action<double, double, double> swing = delegate(double hingeX, double len, double dir)
            {
                s.Add(new SectionPart("leaf", false, new LayPt(hingeX, 0), new LayPt(hingeX, side * len)));
                var arc = new SectionPart("swing", false);
                for (int i = 0; i <= 12; i++)
                {
                    double t = i / 12.0 * Math.PI / 2;
                    arc.Pts.Add(new LayPt(hingeX + dir * len * Math.Sin(t), side * len * Math.Cos(t)));
                }
                s.Add(arc);
            };
            if (g.Double)
            {
                // Two leaves of half the width each, hinged at opposite posts, meet in the middle
                // when closed.
                swing(0, w / 2, 1);
                swing(w, w / 2, -1);
            }
            else
            {
                // A single leaf spans the whole width and is hung from whichever post HingedRight
                // picks.
                if (g.HingedRight) { swing(w, w, -1); } else { swing(0, w, 1); }
            }
            return s;
        }

        /// <summary>The gate face: the leaf and the infill, hinge post and latch post.</summary>
        public static List<SectionPart> GateFace(GateCard g)
        {
            var s = new List<SectionPart>();
            if (g == null) return s;
            double w = Math.Max(300, g.W), h = Math.Max(300, g.H), post = Math.Max(40, g.PostSize);
            // Both posts are drawn 400 mm into the ground and stand 50 mm above the leaf top.
            s.Add(Box("post", -post, -400, 0, h + 50));
            s.Add(Box("post", w, -400, w + post, h + 50));
            s.Add(new SectionPart("ground", false, new LayPt(-post - 400, 0), new LayPt(w + post + 400, 0)));
            Action<double, double> leaf = delegate(double a, double b)
            {
                // The 10 mm insets leave a gap at each post and, on a double gate, between the two
                // leaves. The 50 mm base clears the ground.
                s.Add(Box("leaf", a + 10, 50, b - 10, h));                 // the leaf
                // The first bar sits 100 mm in and the last stops short of 50 mm from the leaf
                // end.
                for (double x = a + 100; x < b - 50; x += 120)              // vertical infill, 120 mm centres
                    s.Add(new SectionPart("infill", false, new LayPt(x, 50), new LayPt(x, h)));
            };
            if (g.Double) { leaf(0, w / 2); leaf(w / 2, w); }
            else leaf(0, w);
            return s;
        }
    }
}
