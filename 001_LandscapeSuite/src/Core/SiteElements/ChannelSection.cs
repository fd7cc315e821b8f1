using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// That channel's CROSS SECTION (mm, origin on the centreline at the surface, y up): the
    /// body's outline by its family, the bed under it and, but for the dish, the haunch beside it,
    /// the ground lines on both sides, and the water line. Pure geometry, as KerbSection.
    /// </summary>
    public static class ChannelSection
    {
        private static SectionPart Box(string role, double x0, double y0, double x1, double y1) => new SectionPart(role, true,
            new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1));

        public static List<SectionPart> Of(ChannelCard? c)
        {
            var p = new List<SectionPart>();
            if (c is null) return p;
            // Width and depth are clamped to 60 mm. Below that, the 20 mm walls and the cover
            // offsets would cross over.
            var w = Math.Max(60, c.W);
            var d = Math.Max(60, c.D);
            // The cover boxes below are drawn 20 mm deep from y = 0 down to y = -20, which is why
            // this lip is 20.
            var lip = 20;              //  the body's top sits this much below the surface, under the cover
            var bed = c.Bed;
            var hw = w / 2;

            if (c.Kind == "dish")
            {
                // THE DISH: no walls, no cover, no haunch: a shallow arc across its width, with the bed under it.
                var outline = new SectionPart("body", true, System.Array.Empty<LayPt>());
                outline.Pts.Add(new LayPt(-hw, 0));
                for (var i = 0; i <= 12; i++)
                {
                    var t = i / 12.0;
                    // A half sine dips 30% of the depth, but never more than 30 mm. It is zero at
                    // both ends, so it meets the edge points at the surface.
                    outline.Pts.Add(new LayPt(-hw + w * t, -Math.Sin(Math.PI * t) * Math.Min(30, d * 0.3)));   // across the width, down to at most 30 mm
                }
                outline.Pts.Add(new LayPt(hw, 0));
                // The arc is closed down to the invert depth, so the bed below sits under a
                // full-depth block and not under the shallow arc.
                outline.Pts.Add(new LayPt(hw, -d));
                outline.Pts.Add(new LayPt(-hw, -d));
                p.Add(outline);
                p.Add(Box("bed", -hw - bed, -d - bed, hw + bed, -d));
            }
            else
            {
                // A kerb drain's body reaches the surface, because the kerb sits on top of it.
                // Every other kind stops a lip below the surface, under its cover.
                var top = c.Kind == "kerb" ? 0.0 : -lip;
                p.Add(new SectionPart("body", true,            // the trench U: walls & floor
                    new LayPt(-hw, top), new LayPt(-hw + 20, top), new LayPt(-hw + 20, -d + 20),
                    new LayPt(hw - 20, -d + 20), new LayPt(hw - 20, top), new LayPt(hw, top),
                    new LayPt(hw, -d), new LayPt(-hw, -d)));
                p.Add(Box("bed", -hw - bed, -d - bed, hw + bed, -d));
                // The haunches rise from the invert to 60% of the depth and are one bed thick,
                // each sitting against the outer wall.
                p.Add(Box("haunch", -hw - bed, -d, -hw, -d * 0.6));
                p.Add(Box("haunch", hw, -d, hw + bed, -d * 0.6));
                switch (c.Kind)
                {
                    case "slot":
                        p.Add(Box("cover", -hw, -20, -10, 0));
                        p.Add(Box("cover", 10, -20, hw, 0));       //  a slot's two lids, the slot's gap between
                        break;
                    case "flush":
                        p.Add(Box("cover", -hw + 6, -20, -6, 0));
                        p.Add(Box("cover", 6, -20, hw - 6, 0));
                        break;
                    case "grated":
                        // Bars 8 mm wide at a 20 mm pitch, starting 10 mm inside each wall and
                        // stopping before the far one.
                        for (var g = -hw + 10; g < hw - 10; g += 20) p.Add(Box("grating", g, -20, g + 8, 0));
                        break;
                    case "kerb":
                        p.Add(new SectionPart("cover", true,       //  the raised kerb over the channel (a simplified profile)
                            new LayPt(-hw, 0), new LayPt(hw, 0), new LayPt(hw, 125), new LayPt(-hw + 30, 125), new LayPt(-hw, 95)));
                        p.Add(Box("water", -hw + 2, 15, -hw + 4, 60));      //  the inlet in its face
                        break;
                }
            }
            // The ground on each side, and the water line (any family but the dish).
            var edgeR = c.Kind == "kerb" ? 125.0 : 0.0;            //  a kerb's crown is above the channel's own
            // A dish has no haunch, so its ground meets the body edge. The other kinds meet the
            // ground at the haunch's outer face.
            p.Add(new SectionPart("ground", false, new LayPt(-hw - bed - 300, 0), new LayPt(-hw - (c.Kind == "dish" ? 0 : bed), 0)));
            // The right-hand ground is raised to the kerb crown at 125 mm, level with the drawn
            // profile.
            p.Add(new SectionPart("ground", false, new LayPt(hw + (c.Kind == "dish" ? 0 : bed), edgeR), new LayPt(hw + bed + 300, edgeR)));
            if (c.Kind != "dish")
            {
                // The water line sits a quarter of the depth above the inner floor, between the
                // inner wall faces.
                p.Add(new SectionPart("water", false, new LayPt(-hw + 20, -d + 20 + d * 0.25), new LayPt(hw - 20, -d + 20 + d * 0.25)));
            }
            return p;
        }
    }
}
