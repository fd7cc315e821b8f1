/*
 * Builds the drawn cross-section of a coping stone: the outline polygon in mm with its drip and
 * groove notches, the LED strip, and a SectionDrawn that adds the bed, the wall block, an optional
 * DPC line and the text notes. x runs across the width from the close end and y runs upward, with
 * the coping's underside at 0, so the bed and the wall sit at negative y. LedStrip repeats the
 * groove placement that Outline uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    // THE PICTURE OF THE COPING — the section with its bed below and the WALL outlined
    // with its DPC.
    public static class CopingSection
    {
        /// <summary>
        /// Scale is used as the bed thickness under the underside and as the drip inset from each
        /// edge, and it is printed as the 1:10 ratio. WallDepth is the height of the wall block
        /// drawn under the bed.
        /// </summary>
        public const double Scale = 10, TextMm = 25, WallDepth = 240;

        // THE OUTLINE in mm
        public static List<LayPt> Outline(CopingSpec c)
        {
            // db and de are a drip notch's width and height into the underside. Each notch starts
            // s in from its edge, so with s = 10 the back drip spans x 10 to 18.
            double W = c.W, s = Scale, db = 8, de = 6;
            List<LayPt> o = new List<LayPt> { new LayPt(0, 0) };
            if (c.BackDrip) o.AddRange(new[] { new LayPt(s, 0), new LayPt(s, de), new LayPt(s + db, de), new LayPt(s + db, 0) });
            if (c.Led == CopingVals.LedUnder)
            {
                // The under groove is placed at UnderGrooveAt, clamped to clear the back drip (x ≥
                // 20, otherwise 2) and to stop 2 mm short of the front edge. With W 300, overhang
                // 25 and a 20 mm groove, UnderGrooveAt is 277 and the upper bound is 278, so the
                // groove spans 277 to 297.
                double gx = Math.Max(c.BackDrip ? s + db + 2 : 2, Math.Min(W - c.LedW.Value - 2, c.UnderGrooveAt));
                double gyBot = Math.Min(c.LedD.Value, c.T * 0.6);
                o.AddRange(new[] { new LayPt(gx, 0), new LayPt(gx, gyBot), new LayPt(gx + c.LedW.Value, gyBot), new LayPt(gx + c.LedW.Value, 0) });
            }
            if (c.FrontDrip) o.AddRange(new[] { new LayPt(W - s - db, 0), new LayPt(W - s - db, de), new LayPt(W - s, de), new LayPt(W - s, 0) });
            // The underside points run left to right, then the polygon climbs the far edge and
            // returns along the top to close at (0, TopAt(0)).
            o.Add(new LayPt(W, 0));
            o.Add(new LayPt(W, c.TopAt(W)));
            double mid = W / 2;
            if (c.Led == CopingVals.LedTop)
            {
                double gw = c.LedW.Value, gh = Math.Min(c.LedD.Value, c.T * 0.6), tm = c.TopAt(mid);
                o.AddRange(new[] { new LayPt(mid + gw / 2, c.TopAt(mid + gw / 2)), new LayPt(mid + gw / 2, tm - gh),
                                   new LayPt(mid - gw / 2, tm - gh), new LayPt(mid - gw / 2, c.TopAt(mid - gw / 2)) });
            }
            else if (c.Weather == CopingVals.Twice) o.Add(new LayPt(mid, c.T));
            o.Add(new LayPt(0, c.TopAt(0)));
            return o;
        }

        // THE LED strip inside its groove — empty when there is no groove
        public static List<LayPt> LedStrip(CopingSpec c)
        {
            if (c.Led == CopingVals.LedNone) return new List<LayPt>();
            double gw = c.LedW.Value;
            double fd = Math.Min(c.LedD.Value, c.T * 0.6);
            double x0, y0;
            if (c.Led == CopingVals.LedUnder)
            {
                // This uses the same clamp as Outline's under groove (20 equals s + db + 2). The
                // strip is then inset 2 mm and lifted 15% of the groove depth off the underside.
                x0 = Math.Max(c.BackDrip ? 20.0 : 2.0, Math.Min(c.W - gw - 2, c.UnderGrooveAt));
                x0 += 2;
                y0 = fd * 0.15;
            }
            else
            {
                // in the top
                x0 = c.W / 2 - gw / 2 + 2;
                y0 = c.TopAt(c.W / 2) - fd + 1;
            }
            // The strip is 4 mm narrower than the groove and 60% as deep, and never less than 1 mm
            // either way.
            double wd = Math.Max(1, gw - 4), dd = Math.Max(1, fd * 0.6);
            return new List<LayPt> { new LayPt(x0, y0), new LayPt(x0 + wd, y0), new LayPt(x0 + wd, y0 + dd), new LayPt(x0, y0 + dd) };
        }

        public static SectionDrawn Of(CopingSpec c, string code)
        {
            SectionDrawn d = new SectionDrawn();
            if (c == null) return d;
            // wl and wr are the wall faces: W 300 with a 25 overhang gives 25 and 275, a 250 wall.
            // An overhang past half the width collapses both faces to W/2.
            double W = c.W, ov = c.Overhang.Value, wl = Math.Min(ov, W / 2), wr = Math.Max(W / 2, W - ov), s = Scale;
            d.Closed.Add(Outline(c));
            d.Closed.Add(new List<LayPt> { new LayPt(wl, -s), new LayPt(wr, -s), new LayPt(wr, 0), new LayPt(wl, 0) });
            d.Closed.Add(new List<LayPt> { new LayPt(wl, -s - WallDepth), new LayPt(wr, -s - WallDepth), new LayPt(wr, -s), new LayPt(wl, -s) });
            if (c.HasDpc) d.Open.Add(new List<LayPt> { new LayPt(wl - 5, -s), new LayPt(wr + 5, -s) });
            // Notes stand to the right of the section at W + 60, and the title stands 75 above the
            // thickness.
            double TH = W + 60, WT = c.T + 75;
            d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(0, WT), (string.IsNullOrEmpty(code) ? "Coping" : code) + " · " + c.Words() + " · 1:" + s.ToString("0", CultureInfo.InvariantCulture)));
            if (c.Led != CopingVals.LedNone)
            {
                d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(TH, c.T / 2), "LED in a " + MadeUnits.Set(c.LedW.Value, c.LedD.Value) + " groove " + (c.Led == CopingVals.LedUnder ? "under the front overhang" : "in the top")));
            }
            d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(TH, -s / 2), CopingVals.Word(CopingVals.Fixings, CopingVals.FixingWords, c.Fixing) + " · bed " + MadeUnits.Words(s) + (c.HasDpc ? " · on the wall's DPC" : "")));
            d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(TH, -s - 120), "wall " + MadeUnits.Words(c.FitsWall) + " · overhang " + MadeUnits.Words(ov) + " each side"));
            d.Width = W + 60;
            // Depth covers the coping, bed and wall only, not the text.
            d.Depth = c.T + s + WallDepth;
            return d;
        }
    }
}
